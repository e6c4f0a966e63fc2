/*
 * Keeps one signed-in state for the plug-in and drives the browser sign-in. LoginAsync reads the
 * server address from the environment and opens a loopback listener. It sends the browser to a
 * login URL built from the listener's port, challenge and state, then waits for a ticket. The
 * ticket and the listener's verifier are redeemed for a session, the user is read with that
 * session, and only then are the credentials stored and AuthStateChanged raised. Sign-out happens
 * through LogoutAsync or whenever ShaleHttpClient reports Unauthorized. Both routes end in
 * SignOutLocally, which clears the store and raises the same event.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;

namespace ShalePlugin.Auth
{
    /// <summary>
    /// The signed-in state, shared by every view and outliving the panel. Signing in goes through
    /// the browser: a loopback listener receives the login ticket, which is redeemed for a session.
    /// </summary>
    public class ShaleSession
    {
        /// <summary>The one setting that names the server.</summary>
        public const string ServerUrlVariable = "SHALE_SERVER_URL";

        /// <summary>
        /// Built on the first read of Instance; every later read returns the same session.
        /// </summary>
        private static ShaleSession _instance;

        /// <summary>
        /// The browser action hands the URL to the shell so the default browser opens it, then
        /// disposes the returned Process handle at once, since nothing waits on it; the null check
        /// covers a start that yields no process.
        /// </summary>
        public static ShaleSession Instance => _instance ??= new ShaleSession(
            new ShaleHttpAuthBackend(ShaleHttpClient.SharedTransport),
            new ShaleFileCredentialStore(
                ShaleUserData.GetPath(ShaleFileCredentialStore.FileName),
                new RhinoSettingsCredentialStore(ShalePlugin.Instance),
                ShaleLogSession.Instance.Log),
            () => new ShaleLoopbackListener(),
            url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose());

        private readonly IShaleAuthBackend _backend;
        private readonly IShaleCredentialStore _store;
        private readonly Func<IShaleLoopbackListener> _listenerFactory;
        private readonly Action<string> _openBrowser;
        /// <summary>
        /// Set only while LoginAsync is waiting, so that CancelLogin can dispose the listener; it
        /// is null at other times, and then CancelLogin does nothing.
        /// </summary>
        private IShaleLoopbackListener _pendingListener;

        /// <summary>Raised on the UI thread whenever the user signs in or out.</summary>
        public event Action AuthStateChanged;

        /// <summary>Never null: empty credentials when signed out.</summary>
        public ShaleCredentials Credentials { get; private set; }

        public bool IsAuthenticated => Credentials.IsValid;

        public ShaleSession(
            IShaleAuthBackend backend,
            IShaleCredentialStore store,
            Func<IShaleLoopbackListener> listenerFactory,
            Action<string> openBrowser)
        {
            _backend = backend;
            _store = store;
            _listenerFactory = listenerFactory;
            _openBrowser = openBrowser;
            // A store that holds nothing gives null, which becomes empty credentials, so
            // Credentials is never null even on first run.
            Credentials = _store.Load() ?? new ShaleCredentials();
            // A 401 means the server no longer knows the session, so it is dropped here only.
            ShaleHttpClient.Unauthorized += () =>
            {
                // The guard means a burst of 401s, or a 401 after sign-out, clears the store and
                // raises AuthStateChanged only once.
                if (IsAuthenticated)
                {
                    SignOutLocally();
                }
            };
        }

        public async Task<(bool Success, string Error)> LoginAsync()
        {
            // The address is read anew on every sign-in, so a changed variable takes effect at the
            // next login; an existing session keeps the address saved in its credentials.
            var serverUrl = Environment.GetEnvironmentVariable(ServerUrlVariable);
            if (string.IsNullOrEmpty(serverUrl))
            {
                return (false, $"No Shale server is set. Set {ServerUrlVariable} to the server's address.");
            }

            // The using declaration disposes the listener when the method returns, which is after
            // the finally block has cleared _pendingListener.
            using var listener = _listenerFactory();
            _pendingListener = listener;
            try
            {
                // Only the port, challenge and state go into the browser URL; the listener keeps
                // the verifier, and the verifier leaves the process only in the redemption call
                // below.
                _openBrowser(ShaleAuthFlow.BuildLoginUrl(serverUrl, listener.Port, listener.Challenge, listener.State));
                var request = await listener.WaitForTicketAsync(ShaleLoopbackListener.DefaultTimeout);
                // Failed carries the listener's own error text; every other non-Ticket outcome,
                // such as a CancelLogin during the wait or the timeout, gets the generic message.
                if (request.Outcome == ShaleLoopbackOutcome.Failed)
                {
                    return (false, "Sign-in failed: " + request.Error);
                }
                if (request.Outcome != ShaleLoopbackOutcome.Ticket)
                {
                    return (false, "Sign-in was cancelled or timed out.");
                }

                var ticket = await _backend.RedeemTicketAsync(serverUrl, request.Code, listener.Verifier);
                if (!ticket.Success)
                {
                    return (false, ticket.Error);
                }
                // The user is read with the session just issued; if this fails, the earlier
                // credentials stay in place and nothing is saved.
                var user = await _backend.GetCurrentUserAsync(serverUrl, ticket.SessionId);
                if (!user.Success)
                {
                    return (false, user.Error);
                }

                Credentials = new ShaleCredentials
                {
                    ServerUrl = serverUrl,
                    SessionId = ticket.SessionId,
                    UserId = user.UserId,
                    OrganisationId = user.OrganisationId,
                    DisplayName = user.DisplayName,
                    Email = user.Email,
                };
                // Credentials are replaced and persisted before the event, so handlers already see
                // the new signed-in state.
                _store.Save(Credentials);
                RaiseAuthStateChanged();
                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                // Exceptions from opening the browser, waiting or either backend call become error
                // text, so callers get the tuple and not an exception.
                return (false, "Sign-in failed: " + ex.Message);
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so that a later
                // CancelLogin cannot reach this listener.
                _pendingListener = null;
            }
        }

        /// <summary>Ends a pending sign-in: its wait returns as cancelled.</summary>
        public void CancelLogin() => _pendingListener?.Dispose();

        public async Task LogoutAsync()
        {
            if (!IsAuthenticated)
            {
                // Nothing to end: no server call is made and no event is raised.
                return;
            }
            // The address comes from the stored credentials, not the environment, so the session
            // is ended on the server that issued it.
            await _backend.LogoutAsync(Credentials.ServerUrl, Credentials.SessionId);
            // A 401 from the server has already signed out through Unauthorized.
            if (IsAuthenticated)
            {
                SignOutLocally();
            }
        }

        /// <summary>
        /// The store is cleared first, then the in-memory credentials, and the event comes last, so
        /// handlers find both already empty.
        /// </summary>
        private void SignOutLocally()
        {
            _store.Clear();
            Credentials = new ShaleCredentials();
            RaiseAuthStateChanged();
        }

        /// <summary>
        /// With no Eto application running, handlers run on the calling thread; otherwise
        /// Application.Invoke runs them on the UI thread and waits for them to finish.
        /// </summary>
        private void RaiseAuthStateChanged()
        {
            var application = Eto.Forms.Application.Instance;
            if (application is null)
            {
                AuthStateChanged?.Invoke();
            }
            else
            {
                application.Invoke(() => AuthStateChanged?.Invoke());
            }
        }
    }
}
