/*
 * Sends license requests as JSON to a base URL and returns the parsed answers, blocking the
 * calling thread. Activate and Validate post anonymous objects whose property names become the
 * JSON field names, and deserialize a success body into ApiLicenseResponse. DownloadPublicKey
 * returns the raw body. Every call goes through Send, which turns transport failures and
 * non-success statuses into LicenseApiException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorriZa.Licensing
{
    /// <summary>
    /// Synchronous client of the license web API. The constructor does no I/O.
    /// </summary>
    public class LicenseApiClient
    {
        private readonly string _baseUrl;
        private readonly HttpClient _http;

        public LicenseApiClient(string baseUrl)
        {
            // Trailing slashes are trimmed, so a base ending in "/" joined with "/v1/activate" has
            // one slash there, not two.
            _baseUrl = baseUrl.TrimEnd('/');
            // One HttpClient per instance is reused for every call, and the 15-second limit
            // applies to each request.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        public ApiLicenseResponse Activate(string licenseKey, string email, string machineId, string appVersion)
        {
            // The anonymous object's property names are sent as written, so a null email goes out
            // as a JSON null.
            string json = Send(HttpMethod.Post, "/v1/activate", new { licenseKey, email, machineId, appVersion });
            // With default options, System.Text.Json matches names case-sensitively, so the
            // lower-case properties of ApiLicenseResponse must equal the JSON field names.
            return JsonSerializer.Deserialize<ApiLicenseResponse>(json);
        }

        public ApiLicenseResponse Validate(string licenseKey, string machineId, string token)
        {
            string json = Send(HttpMethod.Post, "/v1/validate", new { licenseKey, machineId, token });
            return JsonSerializer.Deserialize<ApiLicenseResponse>(json);
        }

        /// <summary>The API's public key as PEM text.</summary>
        public string DownloadPublicKey()
        {
            return Send(HttpMethod.Get, "/v1/public-key", null);
        }

        private string Send(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                // The synchronous Send blocks until the whole response has arrived or the timeout
                // has passed.
                response = _http.Send(request);
            }
            catch (HttpRequestException ex)
            {
                // Status code 0 means no HTTP answer arrived, and WebStatus carries the name of
                // the HttpRequestError.
                throw new LicenseApiException("network", ex.Message, 0, ex.HttpRequestError.ToString());
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as TaskCanceledException.
                throw new LicenseApiException("network", ex.Message, 0, "Timeout");
            }

            using (response)
            {
                string text;
                // The body is read before the status check so that both the success path and the
                // error path can use it.
                using (var reader = new StreamReader(response.Content.ReadAsStream()))
                    text = reader.ReadToEnd();

                if (response.IsSuccessStatusCode)
                    return text;

                ApiError error = null;
                try
                {
                    // A body that is not JSON is ignored here, error stays null, and the raw text
                    // becomes the message.
                    error = JsonSerializer.Deserialize<ApiError>(text);
                }
                catch (JsonException)
                {
                }

                // A 404 with an empty body gives Code null, an empty message and StatusCode 404,
                // with WebStatus always null on this path.
                throw new LicenseApiException(error?.code, error?.message ?? text, (int)response.StatusCode, null);
            }
        }

        /// <summary>
        /// The lower-case names match the error body's JSON fields case-sensitively.
        /// </summary>
        private class ApiError
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }
}
