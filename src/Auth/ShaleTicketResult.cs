/*
 * Holds the result of redeeming a login code: either success with a session id and an empty error,
 * or failure with a message and an empty session id, built only through the two factories.
 */
namespace ShalePlugin.Auth
{
    /// <summary>Outcome of redeeming a plugin login ticket.</summary>
    public sealed class ShaleTicketResult
    {
        private ShaleTicketResult(bool success, string error, string sessionId)
        {
            Success = success;
            Error = error;
            SessionId = sessionId;
        }

        public bool Success { get; }
        public string Error { get; }
        public string SessionId { get; }

        public static ShaleTicketResult Ok(string sessionId)
            => new ShaleTicketResult(true, string.Empty, sessionId);

        public static ShaleTicketResult Fail(string error)
            => new ShaleTicketResult(false, error, string.Empty);
    }
}
