/*
 * Server calls for signing in: redeem a ticket and verifier for a session, read the session's
 * user, and end the session.
 */
using System.Threading.Tasks;

namespace ShalePlugin.Auth
{
    public interface IShaleAuthBackend
    {
        Task<ShaleTicketResult> RedeemTicketAsync(string serverUrl, string code, string verifier);

        Task<ShaleUserResult> GetCurrentUserAsync(string serverUrl, string sessionId);

        Task LogoutAsync(string serverUrl, string sessionId);
    }
}
