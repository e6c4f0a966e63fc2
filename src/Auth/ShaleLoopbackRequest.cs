/*
 * Carries the verdict on one loopback request as an outcome plus either a code or an error, never
 * both. The private constructor leaves the shared Ignored instance and the two factories as the
 * only ways to build one.
 */
namespace ShalePlugin.Auth
{
    /// <summary>Interprets one request received on the loopback listener.</summary>
    public sealed class ShaleLoopbackRequest
    {
        private ShaleLoopbackRequest(ShaleLoopbackOutcome outcome, string code, string error)
        {
            Outcome = outcome;
            Code = code;
            Error = error;
        }

        public ShaleLoopbackOutcome Outcome { get; }
        public string Code { get; }
        public string Error { get; }

        /// <summary>
        /// A single immutable instance serves every ignored request.
        /// </summary>
        public static readonly ShaleLoopbackRequest Ignored = new(ShaleLoopbackOutcome.Ignored, string.Empty, string.Empty);

        public static ShaleLoopbackRequest Ticket(string code)
            => new(ShaleLoopbackOutcome.Ticket, code, string.Empty);

        public static ShaleLoopbackRequest Failed(string error)
            => new(ShaleLoopbackOutcome.Failed, string.Empty, error);
    }
}
