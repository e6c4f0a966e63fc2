/*
 * Runs the three auth calls through ShaleHttpClient under the shale path prefix. The first is a
 * POST exchanging a code and its verifier for a session id, the second a GET of the current user
 * sent with that session id, and the third a logout POST. Non-2xx statuses become user-facing
 * messages through MapError, and replies that lack the expected JSON become a generic failure
 * rather than an exception.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// `/shale/*` calls: redeeming a login ticket for a plugin session, fetching the current user
    /// and logout.
    /// </summary>
    public class ShaleHttpAuthBackend : IShaleAuthBackend
    {
        private const string PathPrefix = "shale";
        private readonly ShaleHttpClient _httpClient;

        public ShaleHttpAuthBackend(HttpClient httpClient)
        {
            _httpClient = new ShaleHttpClient(httpClient);
        }

        public async Task<ShaleTicketResult> RedeemTicketAsync(string serverUrl, string code, string verifier)
        {
            // The body is snake-case JSON, for example {"code":"abc","code_verifier":"xyz"}. No
            // session token is passed because none exists yet, so a 401 here does not raise
            // Unauthorized.
            var body = JsonSerializer.Serialize(new { code, code_verifier = verifier });
            var (ok, status, payload) = await SendAsync(HttpMethod.Post, serverUrl, "auth/plugin_token", body, null);
            if (!ok)
            {
                return ShaleTicketResult.Fail(MapError(status));
            }

            if (!TryParseJson(payload, out var root))
            {
                return ShaleTicketResult.Fail("Unexpected response from server.");
            }

            var sessionId = GetStringOrEmpty(root, "session_id");
            // A 2xx reply without a non-empty string session_id still counts as a failure.
            return string.IsNullOrEmpty(sessionId)
                ? ShaleTicketResult.Fail("The server returned no session.")
                : ShaleTicketResult.Ok(sessionId);
        }

        public async Task<ShaleUserResult> GetCurrentUserAsync(string serverUrl, string sessionId)
        {
            var (ok, status, payload) = await SendAsync(HttpMethod.Get, serverUrl, "me", null, sessionId);
            if (!ok)
            {
                return ShaleUserResult.Fail(MapError(status));
            }

            // Only the nested user object is required; missing or non-string fields inside it
            // become empty strings rather than a failure.
            if (!TryParseJson(payload, out var root) || !root.TryGetProperty("user", out var user) ||
                user.ValueKind != JsonValueKind.Object)
            {
                return ShaleUserResult.Fail("Unexpected response from server.");
            }

            return ShaleUserResult.Ok(
                GetStringOrEmpty(user, "id"),
                GetStringOrEmpty(user, "organisation_id"),
                GetStringOrEmpty(user, "name"),
                GetStringOrEmpty(user, "email"));
        }

        public Task LogoutAsync(string serverUrl, string sessionId)
            => SendAsync(HttpMethod.Post, serverUrl, "auth/logout", null, sessionId);

        private Task<(bool ok, int status, string body)> SendAsync(HttpMethod method, string serverUrl, string endpoint, string? body, string? authToken)
            => _httpClient.SendAsync(method, serverUrl, PathPrefix, endpoint, body, authToken);

        private static string GetStringOrEmpty(JsonElement element, string propertyName)
            => ShaleHttpClient.GetStringOrEmpty(element, propertyName);

        /// <summary>
        /// Here 401 and 403 both read as an ended session.
        /// </summary>
        private static string MapError(int statusCode)
            => ShaleHttpClient.MapError(statusCode, "Your Shale session ended. Please sign in again.");

        private static bool TryParseJson(string body, out JsonElement root)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                // The root is cloned because the document is disposed when this block ends, and
                // the element would otherwise refer to released memory.
                root = document.RootElement.Clone();
                return true;
            }
            catch (Exception)
            {
                root = default;
                return false;
            }
        }
    }
}
