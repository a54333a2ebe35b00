using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace NotDefteri.Services
{
    /// <summary>
    /// Translates over the MyMemory-shaped HTTP API; NOTDEFTERI_TRANSLATION_URL points it at
    /// another server of that shape.
    /// </summary>
    public class TranslationService
    {
        private const string DefaultBaseAddress = "https://api.mymemory.translated.net/get";
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public async Task<string> TranslateAsync(string text, string sourceCode, string targetCode)
        {
            var baseAddress = Environment.GetEnvironmentVariable("NOTDEFTERI_TRANSLATION_URL");
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                baseAddress = DefaultBaseAddress;
            }

            var requestUri = baseAddress
                + "?q=" + Uri.EscapeDataString(text ?? string.Empty)
                + "&langpair=" + Uri.EscapeDataString(sourceCode + "|" + targetCode);
            using (var response = await Client.GetAsync(requestUri))
            {
                response.EnsureSuccessStatusCode();
                using (var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                {
                    // Some failures come in a 200 answer, whose responseStatus (a number or a
                    // string) is then not 200 and whose responseDetails holds the error message.
                    if (json.RootElement.GetProperty("responseStatus").ToString() != "200")
                    {
                        throw new HttpRequestException(json.RootElement.GetProperty("responseDetails").ToString());
                    }

                    // A missing responseData or translatedText throws, and the caller reports it.
                    return json.RootElement.GetProperty("responseData").GetProperty("translatedText").GetString() ?? string.Empty;
                }
            }
        }
    }
}
