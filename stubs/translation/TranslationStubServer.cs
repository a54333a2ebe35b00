// Stand-in for the public MyMemory translation API, for tests and for trying the app without the
// network. It cannot translate: it answers GET /get?q=<text>&langpair=<src>|<tgt> in the API's
// JSON shape with the text marked by the language pair, e.g. "[tr|en] merhaba", and refuses a pair
// of one language as the API does.
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NotDefteri.Stubs
{
    public sealed class TranslationStubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TranslationStubServer(int port)
        {
            BaseAddress = $"http://127.0.0.1:{port}/get";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// The address to put into NOTDEFTERI_TRANSLATION_URL.
        /// </summary>
        public string BaseAddress { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception exception) when (exception is HttpListenerException || exception is ObjectDisposedException)
                {
                    return;
                }

                var text = context.Request.QueryString["q"];
                var languagePair = context.Request.QueryString["langpair"];
                // Only /get with both parameters is answered, as the real API; anything else is a 404.
                var found = context.Request.Url?.AbsolutePath == "/get" && text != null && languagePair != null;
                // A pair of one language is refused inside a 200 answer, as the real API does.
                var languages = languagePair?.Split('|');
                var refusal = languages?.Length == 2 && string.Equals(languages[0], languages[1], StringComparison.OrdinalIgnoreCase)
                    ? "please select two distinct languages"
                    : null;
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentType = "application/json; charset=utf-8";
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    responseData = new { translatedText = refusal ?? (found ? $"[{languagePair}] {text}" : string.Empty) },
                    responseDetails = refusal ?? string.Empty,
                    responseStatus = refusal == null ? context.Response.StatusCode : 403
                }));
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }
}
