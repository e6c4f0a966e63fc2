/*
 * Sends requests to the server and returns an (ok, status, body) triple instead of throwing on
 * HTTP or network failure, with status 0 meaning no response arrived. Every request carries the
 * plugin release header. Requests carrying a session token also raise the static Unauthorized
 * event on a 401, so one subscriber can react to an expired session whichever backend made the
 * call. Storage downloads may take a second hop to a signed URL, and the static helpers build
 * URLs, map statuses to messages and read typed JSON fields with fallbacks.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ShalePlugin.Core;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// The shared HTTP surface the plugin uses to talk to a Shale server. Holds the one
    /// <see cref="HttpClient"/>, the request lifecycle (auth header, plugin header, error
    /// mapping) and the JSON/URL/value helpers the per-resource backends build on.
    /// </summary>
    public class ShaleHttpClient
    {
        private const string JsonMediaType = "application/json";

        /// <summary>
        /// Raised when an authenticated request is refused with 401, meaning the session token
        /// is no longer valid.
        /// </summary>
        public static event Action? Unauthorized;

        /// <summary>
        /// Only 401 raises the event; 403 gets the same message from MapError but does not signal
        /// an expired session.
        /// </summary>
        private static void RaiseUnauthorizedIfNeeded(int statusCode)
        {
            if (statusCode == 401)
            {
                Unauthorized?.Invoke();
            }
        }

        // HttpClient is designed to be reused across requests; a fresh instance per call
        // exhausts sockets under load. One process-wide transport is shared by every caller.
        public static readonly HttpClient SharedTransport = new HttpClient();

        // Separate transport with a long timeout for uploads, whose bodies can be large.
        public static readonly HttpClient UploadTransport = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
        };

        private readonly HttpClient _httpClient;

        public ShaleHttpClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<(bool ok, int status, string body)> SendAsync(
            HttpMethod method, string serverUrl, string pathPrefix, string endpoint, string? body, string? authToken)
        {
            var url = BuildUrl(serverUrl, pathPrefix, endpoint);

            var request = new HttpRequestMessage(method, url);
            // A null body sends no content at all, while an empty string still sends an empty
            // JSON-typed body.
            if (body is not null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
            }
            if (authToken is not null)
            {
                // The token becomes the whole header value as given; TryAddWithoutValidation skips
                // the header-format check.
                request.Headers.TryAddWithoutValidation("Authorization", authToken);
            }
            AddPluginHeader(request);

            try
            {
                using var response = await _httpClient.SendAsync(request);
                var payload = await response.Content.ReadAsStringAsync();
                int status = (int)response.StatusCode;
                // Calls made without a token, such as ticket redemption, never raise the event,
                // even on 401.
                if (authToken is not null)
                {
                    RaiseUnauthorizedIfNeeded(status);
                }
                // ok is true only for 2xx, and the body is returned for every status.
                return (status >= 200 && status < 300, status, payload);
            }
            catch (HttpRequestException)
            {
                // Network failures and timeouts (HttpClient reports a timeout as
                // TaskCanceledException) collapse to status 0, which MapError turns into the
                // connection message.
                return (false, 0, string.Empty);
            }
            catch (TaskCanceledException)
            {
                return (false, 0, string.Empty);
            }
        }

        /// <summary>
        /// Returns null on a non-success status or an empty signed link. Network exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public async Task<byte[]?> FetchStorageBytesAsync(string serverUrl, string token, string organisationId, string path)
        {
            var url = BuildStorageUrl(serverUrl, organisationId, path);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Authorization", token);
            AddPluginHeader(request);

            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // A 401 here always raises the event, because this request always carries a token.
                RaiseUnauthorizedIfNeeded((int)response.StatusCode);
                return null;
            }

            // The media type picks the branch: exactly application/json means a link object, and
            // anything else is taken as the file bytes themselves.
            if (response.Content.Headers.ContentType?.MediaType == JsonMediaType)
            {
                // The server may answer with `{ "url": "..." }`, a signed link to the bytes,
                // which is then fetched without the session header.
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var presignedUrl = GetStringOrEmpty(doc.RootElement, "url");
                if (string.IsNullOrEmpty(presignedUrl))
                {
                    return null;
                }

                // The signed link is requested without the Authorization or plugin headers.
                using var signedRequest = new HttpRequestMessage(HttpMethod.Get, presignedUrl);
                using var signedResponse = await _httpClient.SendAsync(signedRequest);
                return signedResponse.IsSuccessStatusCode
                    ? await signedResponse.Content.ReadAsByteArrayAsync()
                    : null;
            }

            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Streams the file at bodyPath as the POST body and returns only the status code, or 0 on
        /// a network failure or timeout. The content type is added without validation, so a value
        /// with parameters passes as given.
        /// </summary>
        public async Task<int> PostUploadFormAsync(string url, string bodyPath, string contentType)
        {
            try
            {
                using var body = System.IO.File.OpenRead(bodyPath);
                using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StreamContent(body) };
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                using var response = await _httpClient.SendAsync(request);
                return (int)response.StatusCode;
            }
            catch (HttpRequestException)
            {
                return 0;
            }
            catch (TaskCanceledException)
            {
                return 0;
            }
        }

        private static void AddPluginHeader(HttpRequestMessage request)
        {
            request.Headers.TryAddWithoutValidation(ShalePluginRelease.HeaderName, ShalePluginRelease.HeaderValue);
        }

        public static string BuildUrl(string serverUrl, string pathPrefix, string endpoint)
        {
            var baseUrl = serverUrl.TrimEnd('/');
            return string.IsNullOrEmpty(pathPrefix)
                ? baseUrl + "/" + endpoint
                : $"{baseUrl}/{pathPrefix.Trim('/')}/{endpoint}";
        }

        private static string BuildStorageUrl(string serverUrl, string organisationId, string path)
        {
            // Only spaces are escaped; for example, path "a b.3dm" under organisation 7 gives
            // .../storage/7/a%20b.3dm.
            var escapedPath = path.Replace(" ", "%20");
            return BuildUrl(serverUrl, string.Empty, "storage/" + organisationId + "/" + escapedPath);
        }

        public static string MapError(int statusCode, string unauthorizedMessage)
        {
            // Status 0 is the no-response code from SendAsync and PostUploadFormAsync; any other
            // unlisted status, such as 500, reads "Server error (500)."
            return statusCode switch
            {
                ShalePluginRelease.UpgradeRequiredStatusCode => ShalePluginRelease.UpgradeRequiredMessage,
                401 or 403 => unauthorizedMessage,
                0 => "Could not connect to the server. Check your connection and try again.",
                _ => $"Server error ({statusCode}).",
            };
        }

        public static string GetStringOrEmpty(JsonElement element, string propertyName)
        {
            // A value of the wrong kind, such as a number or a JSON null, counts as missing and
            // returns the empty string.
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
            {
                return string.Empty;
            }
            return value.GetString() ?? string.Empty;
        }

        public static string GetStringOrDefault(JsonElement element, string propertyName, string fallback)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }
            return value.GetString() ?? fallback;
        }

        public static int GetIntOrDefault(JsonElement element, string propertyName, int fallback = 0)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                return fallback;
            }
            // Only the kind is checked first, so a fractional number or one outside Int32 range
            // makes GetInt32 throw instead of returning the fallback.
            return value.GetInt32();
        }

        public static double GetDoubleOrDefault(JsonElement element, string propertyName, double fallback = 0d)
        {
            if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                return fallback;
            }
            return value.GetDouble();
        }
    }
}
