/*
 * Runs TranslationService against a local TranslationStubServer by pointing
 * NOTDEFTERI_TRANSLATION_URL at it. The tests cover a normal answer, an HTTP error status, and a
 * refusal sent inside a 200 answer.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using NotDefteri.Services;
using NotDefteri.Stubs;
using Xunit;

namespace NotDefteri.Tests
{
    public sealed class TranslationServiceTests : IDisposable
    {
        private readonly TranslationStubServer _server;

        public TranslationServiceTests()
        {
            // Port 0 makes the operating system choose a free port. The listener is stopped
            // straight away so that the stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new TranslationStubServer(port);
        }

        public void Dispose()
        {
            // Clears the variable so that code running later falls back to the default address.
            Environment.SetEnvironmentVariable("NOTDEFTERI_TRANSLATION_URL", null);
            _server.Dispose();
        }

        [Fact]
        public async Task TranslateAsync_ReturnsServerTranslation()
        {
            Environment.SetEnvironmentVariable("NOTDEFTERI_TRANSLATION_URL", _server.BaseAddress);

            // The "&" and "?" in the text are escaped in the query and arrive intact, so the stub
            // echoes them after its "[tr|en]" prefix.
            var translated = await new TranslationService().TranslateAsync("merhaba & dünya?", "tr", "en");

            Assert.Equal("[tr|en] merhaba & dünya?", translated);
        }

        [Fact]
        public async Task TranslateAsync_ErrorStatus_Throws()
        {
            // The stub answers any path other than /get with 404, so EnsureSuccessStatusCode
            // throws HttpRequestException.
            Environment.SetEnvironmentVariable("NOTDEFTERI_TRANSLATION_URL", _server.BaseAddress.Replace("/get", "/missing"));

            await Assert.ThrowsAsync<HttpRequestException>(() => new TranslationService().TranslateAsync("merhaba", "tr", "en"));
        }

        [Fact]
        public async Task TranslateAsync_RefusalInOkAnswer_ThrowsWithReason()
        {
            Environment.SetEnvironmentVariable("NOTDEFTERI_TRANSLATION_URL", _server.BaseAddress);

            // Source and target are the same language, so the stub returns 200 with responseStatus
            // 403. TranslationService then throws with the responseDetails text as the message.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => new TranslationService().TranslateAsync("hello", "en", "en"));

            Assert.Equal("please select two distinct languages", error.Message);
        }
    }
}
