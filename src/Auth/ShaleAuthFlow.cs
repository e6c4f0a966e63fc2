using System;
using System.Security.Cryptography;
using System.Text;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// Pure pieces of the login handoff: generating the PKCE verifier and challenge,
    /// interpreting the one request the loopback listener receives, building the login URL
    /// and building the HTTP response.
    /// </summary>
    public static class ShaleAuthFlow
    {
        public const string SuccessPageHtml =
            "<!doctype html><meta charset=\"utf-8\"><title>Signed in to Shale</title>" +
            "<style>body{font:16px -apple-system,Segoe UI,Roboto,sans-serif;color:#222;display:grid;place-content:center;height:100vh;margin:0}" +
            "p{max-width:24rem;text-align:center}</style>" +
            "<p><strong>You're signed in.</strong><br>You can close this tab and go back to Rhino.</p>";

        public const string FailurePageHtml =
            "<!doctype html><meta charset=\"utf-8\"><title>Sign-in failed</title>" +
            "<style>body{font:16px -apple-system,Segoe UI,Roboto,sans-serif;color:#222;display:grid;place-content:center;height:100vh;margin:0}" +
            "p{max-width:24rem;text-align:center}</style>" +
            "<p><strong>Sign-in didn't complete.</strong><br>You can close this tab and try again from Rhino.</p>";

        /// <summary>Base64url encoding, which is unpadded and URL-safe.</summary>
        public static string Base64Url(byte[] bytes)
        {
            // Example: standard Base64 "ab+/cd==" becomes "ab-_cd". Padding is dropped, and '+'
            // and '/' are replaced with URL-safe characters.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>A random base64url secret, 32 bytes of entropy.</summary>
        public static string GenerateSecret()
        {
            // 32 bytes encode to 43 characters once padding is dropped (32 * 4 / 3 rounded up).
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url(bytes);
        }

        /// <summary>The PKCE S256 challenge for a verifier: base64url(sha256(verifier)).</summary>
        public static string ChallengeFor(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                // ASCII is enough because the verifier is base64url text. The server must hash the
                // same bytes for the challenge to match.
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
        }

        /// <summary>The login URL the browser is sent to, with the listener port and state.</summary>
        public static string BuildLoginUrl(string serverUrl, int port, string challenge, string state)
        {
            // Every trailing '/' is dropped, so the path never contains '//'.
            var baseUrl = serverUrl.TrimEnd('/');
            return baseUrl + "/shale/auth/plugin_login"
                + "?port=" + port
                + "&challenge=" + Uri.EscapeDataString(challenge)
                + "&state=" + Uri.EscapeDataString(state);
        }

        /// <summary>
        /// Classifies the request line the loopback listener received. Anything that is not a
        /// GET, has no query, or does not carry the expected state is ignored, so stray requests
        /// to the port cannot satisfy the sign-in.
        /// </summary>
        public static ShaleLoopbackRequest ParseLoopbackRequest(string requestLine, string expectedState)
        {
            // A request line looks like "GET /?code=..&state=.. HTTP/1.1", and the target is the
            // second token.
            var tokens = requestLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2 || tokens[0] != "GET")
            {
                return ShaleLoopbackRequest.Ignored;
            }

            var target = tokens[1];
            var queryStart = target.IndexOf('?');
            if (queryStart < 0)
            {
                return ShaleLoopbackRequest.Ignored;
            }

            string code = string.Empty, state = string.Empty, error = string.Empty;
            // Keys are matched case-sensitively and are not unescaped. A repeated key keeps its
            // last value, and parts without '=' are skipped.
            foreach (var part in target.Substring(queryStart + 1).Split('&'))
            {
                var eq = part.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }

                var key = part.Substring(0, eq);
                // UnescapeDataString does not turn '+' into a space, so values are decoded as
                // percent-encoding only.
                var value = Uri.UnescapeDataString(part.Substring(eq + 1));
                switch (key)
                {
                    case "code": code = value; break;
                    case "state": state = value; break;
                    case "error": error = value; break;
                }
            }

            // An empty expected state never matches. State is checked before error, so an error
            // report with the wrong state is ignored rather than ending the sign-in.
            if (string.IsNullOrEmpty(expectedState) || state != expectedState)
            {
                return ShaleLoopbackRequest.Ignored;
            }

            if (!string.IsNullOrEmpty(error))
            {
                return ShaleLoopbackRequest.Failed(error);
            }

            // A matching redirect with neither error nor code counts as a failure, not as ignored.
            return string.IsNullOrEmpty(code)
                ? ShaleLoopbackRequest.Failed("no_code")
                : ShaleLoopbackRequest.Ticket(code);
        }

        /// <summary>A single HTTP/1.1 response carrying an HTML page, which the loopback writes back.</summary>
        public static string BuildHttpResponse(int statusCode, string html)
        {
            // Every status other than 200 is labelled Bad Request, and the listener only ever
            // passes 200 or 400.
            var reason = statusCode == 200 ? "OK" : "Bad Request";
            // Content-Length must be the UTF-8 byte count, not the character count, because the
            // body is written as UTF-8.
            var bodyLength = Encoding.UTF8.GetByteCount(html);
            // Connection: close tells the browser the socket ends after this response, since the
            // listener serves one request per connection. no-referrer keeps the loopback URL out
            // of any Referer header.
            return $"HTTP/1.1 {statusCode} {reason}\r\n"
                + "Content-Type: text/html; charset=utf-8\r\n"
                + $"Content-Length: {bodyLength}\r\n"
                + "Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n" + html;
        }
    }

    /// <summary>
    /// How a request received on the loopback listener is classified. <see cref="ShaleLoopbackListener"/>
    /// serves one request at a time and keeps waiting on <see cref="Ignored"/>, so a stray
    /// request (a browser preflight, the tab's favicon request, a port scan) cannot end a sign-in
    /// by accident, and the verdict is known before the tab is told what happened.
    /// </summary>
    public enum ShaleLoopbackOutcome
    {
        /// <summary>
        /// When WaitForTicketAsync returns this value, the wait ended with no verdict: it timed out
        /// or the listener was stopped.
        /// </summary>
        Ignored,
        Ticket,
        Failed,
    }
}
