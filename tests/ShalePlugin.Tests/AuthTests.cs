/*
 * Exercises the Shale sign-in against a local test server: a full browser round trip through a
 * loopback listener, each way that round trip can fail, restoring a session from its file or from
 * older Rhino settings, signing out from the dashboard header or the logout command, and the local
 * sign-out on a 401. The smaller parts are also tested on their own: loopback request parsing, the
 * listener's stray-request and deadline handling, the challenge derivation and paged list
 * fetching. Each test gets a fresh credentials path, and the server address reaches the session
 * through a process-wide environment variable that each login test sets before it logs in. Eto
 * controls and dialogs are touched only through EtoUi.Run or Application.Instance, so that work
 * happens on the UI thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Eto.Forms;
using Rhino.Commands;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Dashboard.Views;
using ShalePlugin.Tests.Support;
using Xunit;

namespace ShalePlugin.Tests;

public class AuthTests : IClassFixture<ShaleServerFixture>
{
    /// <summary>
    /// Redirects are not followed, so a test can read the login response's Location header itself
    /// and see the status code the loopback listener answers with.
    /// </summary>
    private static readonly HttpClient NoRedirects = new(new HttpClientHandler { AllowAutoRedirect = false });

    private readonly ShaleServerFixture _server;

    public AuthTests(ShaleServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task SignInThroughTheBrowserSavesTheSessionAndTellsTheUiThread()
    {
        // Records the Eto UI thread's id by running on it, so the event assertion below can check
        // where AuthStateChanged was raised.
        var uiThread = EtoUi.Run(() => Environment.CurrentManagedThreadId);
        var path = NewCredentialsPath();
        var session = NewSession(path, new MemoryCredentialStore(), Browser.Open);
        var raisedOn = new List<int>();
        session.AuthStateChanged += () => raisedOn.Add(Environment.CurrentManagedThreadId);
        // The URL is given with a trailing slash here and without one in the failure test, so both
        // forms are exercised.
        Environment.SetEnvironmentVariable(ShaleSession.ServerUrlVariable, _server.Url + "/");

        var (success, error) = await session.LoginAsync();

        Assert.True(success, error);
        // Exactly one change event, raised on the UI thread even though LoginAsync was awaited
        // from the test thread.
        Assert.Equal(new[] { uiThread }, raisedOn);
        Assert.Equal("Ada Lovelace", session.Credentials.DisplayName);
        Assert.Equal("ada@example.test", session.Credentials.Email);
        Assert.NotEmpty(session.Credentials.OrganisationId);
        // A second session on the same path, with an empty memory store, can only find the session
        // id in the file, so this proves the login saved it there.
        Assert.Equal(session.Credentials.SessionId, NewSession(path, new MemoryCredentialStore(), Browser.Open).Credentials.SessionId);
    }

    [Theory]
    [InlineData("state", "Sign-in was cancelled or timed out.")]
    [InlineData("error", "Sign-in failed: access_denied")]
    [InlineData("verifier", "Server error (400).")]
    [InlineData("no server", ShaleSession.ServerUrlVariable)]
    public async Task AFailedSignInReturnsItsMessageStaysSignedOutAndClosesTheListener(string fault, string message)
    {
        var path = NewCredentialsPath();
        var port = 0;
        // Starts out as an already finished OK so that it can still be awaited when the session
        // never opens a browser, as in the no-server case.
        var browsing = Task.FromResult(HttpStatusCode.OK);
        var session = NewSession(path, new MemoryCredentialStore(), url =>
        {
            // The listener's port is taken from the login URL's port parameter, so the end of the
            // test can check that nothing listens there any more.
            port = int.Parse(Regex.Match(url, @"port=(\d+)").Groups[1].Value);
            browsing = BrowseWithAFaultAsync(url, fault);
        });
        // Clearing the variable makes the login fail before any browser is opened, and the
        // expected error then contains the variable's name.
        Environment.SetEnvironmentVariable(ShaleSession.ServerUrlVariable, fault == "no server" ? null : _server.Url);

        var login = session.LoginAsync();
        if (fault == "state")
        {
            // The loopback refuses a redirect with a wrong state and goes on waiting.
            Assert.Equal(HttpStatusCode.BadRequest, await browsing);
            Assert.False(login.IsCompleted);
            // Only the cancel ends this login, so the error it returns is the cancelled or
            // timed-out message.
            session.CancelLogin();
        }
        var (success, error) = await login;
        // Awaits the fake browser so that its requests have finished before the listener's port is
        // probed.
        await browsing;

        Assert.False(success);
        Assert.Contains(message, error);
        Assert.False(session.IsAuthenticated);
        Assert.False(File.Exists(path));
        if (port != 0)
        {
            // A refused connection shows the listener released its port; port stays 0 when the
            // browser was never opened.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ANewSessionOpensSignedInFromTheSavedFileOrTheLegacySettings(bool legacy)
    {
        var path = NewCredentialsPath();
        var settings = new RhinoSettingsCredentialStore(PluginHost.Instance);
        // In the legacy case no credentials path is given to the server sign-in, so the restore
        // below can draw only on the Rhino settings.
        var signedIn = await _server.SignInAsync(legacy ? null : path);
        if (legacy)
        {
            // An earlier version of the plug-in kept the session in its Rhino settings.
            settings.Save(signedIn.Credentials);
        }

        var restored = NewSession(path, settings, Browser.Open);

        Assert.True(restored.IsAuthenticated);
        Assert.Equal(signedIn.Credentials.SessionId, restored.Credentials.SessionId);
        Assert.Equal("Ada Lovelace", restored.Credentials.DisplayName);
        // The path is new and first handed over when the session is built, so in the legacy case
        // the file exists only because the restore wrote it; the empty settings session then shows
        // the old copy was moved, not copied.
        Assert.True(File.Exists(path));
        Assert.Empty(settings.Load().SessionId);
    }

    [Theory]
    [InlineData("header")]
    [InlineData("command")]
    public async Task SignOutEndsTheSessionOnTheServerAndForgetsIt(string way)
    {
        // The plug-in's own sign-in; its projects have loaded before the sign-out.
        await _server.SignInPluginAsync("Ada Lovelace's Workspace");
        var shared = ShaleSession.Instance;
        var sessionId = shared.Credentials.SessionId;

        if (way == "header")
        {
            // The header and its window are created and shown on the UI thread, as Eto requires.
            var header = EtoUi.Run(() => new ShaleDashboardHeaderView());
            var window = EtoUi.Run(() => new Form { Content = header });
            EtoUi.Run(window.Show);
            Assert.Contains(EtoUi.Run(() => header.Children.OfType<Label>().Select(l => l.Text).ToList()), t => t == "Welcome, Ada Lovelace");
            // Cancelling the dialog must leave the shared session signed in; confirming it next
            // does the sign-out.
            await ClickSignOutAndAnswerAsync(header, d => d.AbortButton);
            Assert.True(shared.IsAuthenticated);
            await ClickSignOutAndAnswerAsync(header, d => d.DefaultButton);
            EtoUi.Run(window.Close);
        }
        else
        {
            Assert.Equal(Result.Success, PluginHost.RunCommand("ShaleLogout"));
        }

        // The sign-out may finish after the click or the command returns, so it is polled for.
        await WaitUntilAsync(() => !shared.IsAuthenticated);
        // The server now rejects the old session id, so the sign-out reached the server and did
        // not only forget the session locally.
        Assert.Equal(HttpStatusCode.Unauthorized, await MeStatusAsync(sessionId));
        // Checks the default credentials file under the user data folder, the one that the
        // plug-in's own session uses.
        Assert.False(File.Exists(ShaleUserData.GetPath(ShaleFileCredentialStore.FileName)));
    }

    [Fact]
    public async Task A401OnAnAuthenticatedCallSignsOutLocally()
    {
        var path = NewCredentialsPath();
        var session = await _server.SignInAsync(path);
        var sessionId = session.Credentials.SessionId;
        var changes = 0;
        session.AuthStateChanged += () => changes++;
        // The server forgets the session, as when it expires.
        using (var logout = new HttpRequestMessage(HttpMethod.Post, _server.Url + "/shale/auth/logout"))
        {
            // The session id goes into the Authorization header as it is, with no scheme, the same
            // form MeStatusAsync uses.
            logout.Headers.TryAddWithoutValidation("Authorization", sessionId);
            (await NoRedirects.SendAsync(logout)).Dispose();
        }

        // This backend is a fresh one that was never given to the session, yet the asserts below
        // require the 401 to sign that session out, raise one change and delete its file.
        var user = await new ShaleHttpAuthBackend(new HttpClient()).GetCurrentUserAsync(_server.Url, sessionId);

        Assert.Equal("Your Shale session ended. Please sign in again.", user.Error);
        Assert.False(session.IsAuthenticated);
        Assert.Equal(1, changes);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Only a GET whose state equals "S" ends the wait, whatever its path; parameter names are
    /// case-sensitive ("Code" counts as no code), the code is URL-decoded but "+" stays a plus
    /// ("a%2Fb+c" gives "a/b+c"), and an error with the wrong state is ignored like any stray
    /// request.
    /// </summary>
    [Theory]
    [InlineData("GET /?code=abc&state=S HTTP/1.1", ShaleLoopbackOutcome.Ticket, "abc")]
    [InlineData("GET /done?state=S&code=a%2Fb+c HTTP/1.1", ShaleLoopbackOutcome.Ticket, "a/b+c")]
    [InlineData("GET /?error=access_denied&state=S HTTP/1.1", ShaleLoopbackOutcome.Failed, "access_denied")]
    [InlineData("GET /?state=S HTTP/1.1", ShaleLoopbackOutcome.Failed, "no_code")]
    [InlineData("GET /?Code=abc&state=S HTTP/1.1", ShaleLoopbackOutcome.Failed, "no_code")]
    [InlineData("GET /?code=abc&state=T HTTP/1.1", ShaleLoopbackOutcome.Ignored, "")]
    [InlineData("GET /?error=access_denied&state=T HTTP/1.1", ShaleLoopbackOutcome.Ignored, "")]
    [InlineData("GET /?code=abc HTTP/1.1", ShaleLoopbackOutcome.Ignored, "")]
    [InlineData("POST /?code=abc&state=S HTTP/1.1", ShaleLoopbackOutcome.Ignored, "")]
    [InlineData("GET /favicon.ico HTTP/1.1", ShaleLoopbackOutcome.Ignored, "")]
    public void OnlyARedirectCarryingTheStateEndsTheWait(string requestLine, ShaleLoopbackOutcome outcome, string value)
    {
        var request = ShaleAuthFlow.ParseLoopbackRequest(requestLine, "S");

        Assert.Equal(outcome, request.Outcome);
        // A failure is checked by its error and the other outcomes by their code, which must be
        // empty when the request is ignored.
        Assert.Equal(value, outcome == ShaleLoopbackOutcome.Failed ? request.Error : request.Code);
    }

    [Fact]
    public async Task TheListenerAnswersStrayRequestsAndWaitsOnForTheRedirect()
    {
        using var listener = new ShaleLoopbackListener();
        var wait = listener.WaitForTicketAsync(TimeSpan.FromSeconds(10));

        using var stray = await NoRedirects.GetAsync($"http://127.0.0.1:{listener.Port}/favicon.ico");
        // The state is escaped because the listener's generated value may hold characters that are
        // not safe in a URL.
        using var redirect = await NoRedirects.GetAsync($"http://127.0.0.1:{listener.Port}/?code=abc&state={Uri.EscapeDataString(listener.State)}");

        // The stray request gets a 400 and the wait goes on, so the redirect that follows still
        // completes it.
        Assert.Equal(HttpStatusCode.BadRequest, stray.StatusCode);
        Assert.Equal(HttpStatusCode.OK, redirect.StatusCode);
        Assert.Equal(ShaleAuthFlow.SuccessPageHtml, await redirect.Content.ReadAsStringAsync());
        Assert.Equal("abc", (await wait).Code);
    }

    [Fact]
    public async Task ASilentConnectionCannotHoldTheWaitPastItsDeadline()
    {
        using var listener = new ShaleLoopbackListener();
        using var silent = new TcpClient();
        // The client connects and never sends a byte, so only the one-second deadline can end the
        // wait; the five-second bound leaves slack for a slow machine.
        await silent.ConnectAsync(IPAddress.Loopback, listener.Port);
        var started = DateTime.UtcNow;

        var request = await listener.WaitForTicketAsync(TimeSpan.FromSeconds(1));

        Assert.Equal(ShaleLoopbackOutcome.Ignored, request.Outcome);
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void TheChallengeIsTheS256OfTheVerifier()
    {
        // The example of RFC 7636, appendix B.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", ShaleAuthFlow.ChallengeFor("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
    }

    [Theory]
    [InlineData("items?kind=a", "items?kind=a&limit=100", "items?kind=a&limit=100&after=c%20d", 200, "{\"items\":[3]}", true, 200, "1,2,3")]
    [InlineData("items", "items?limit=100", "items?limit=100&after=c%20d", 200, "{\"items\":[3],\"next\":5}", true, 200, "1,2,3")]
    [InlineData("items", "items?limit=100", "items?limit=100&after=c%20d", 200, "{\"items\":{}}", false, -1, "")]
    [InlineData("items", "items?limit=100", "items?limit=100&after=c%20d", 500, "", false, 500, "")]
    public async Task PagedListsFollowNextToTheEndAndFailWhole(
        string endpoint, string firstUrl, string secondUrl, int secondStatus, string secondBody, bool ok, int status, string items)
    {
        // A fake fetch: the first page gives items 1 and 2 with cursor "c d", which must come back
        // escaped as after=c%20d, with limit=100 joined by "&" or "?" depending on whether the
        // endpoint already has a query, and any other URL gives a 404.
        Task<(bool ok, int status, string body)> Get(string url) => Task.FromResult(
            url == firstUrl ? (true, 200, "{\"items\":[1,2],\"next\":\"c d\"}")
            : url == secondUrl ? (secondStatus == 200, secondStatus, secondBody)
            : (false, 404, string.Empty));

        // The rows trace this: a last page without next gives 1,2,3; a numeric next also ends
        // paging, because following it would hit the 404; a non-array items gives failure with
        // status -1; a 500 fails the whole list, keeping none of the first page.
        var result = await ShalePages.GetAllAsync(Get, endpoint);

        Assert.Equal((ok, status), (result.ok, result.status));
        Assert.Equal(items, string.Join(",", result.items.Select(i => i.GetRawText())));
    }

    /// <summary>
    /// A new folder per call keeps tests from sharing credential files.
    /// </summary>
    private static string NewCredentialsPath()
        => Path.Combine(Path.GetTempPath(), "shale-auth-" + Guid.NewGuid().ToString("N"), ShaleFileCredentialStore.FileName);

    /// <summary>
    /// Each login gets a new loopback listener from the factory, and the file store is given the
    /// settings store that the legacy test checks for an older saved session.
    /// </summary>
    private static ShaleSession NewSession(string path, IShaleCredentialStore settings, Action<string> openBrowser)
        => new(new ShaleHttpAuthBackend(new HttpClient()), new ShaleFileCredentialStore(path, settings, _ => { }),
            () => new ShaleLoopbackListener(), openBrowser);

    /// <summary>
    /// A browser that follows the login URL with one thing changed on the way: the challenge (so the
    /// plug-in's verifier no longer matches it), the state, or the ticket swapped for an error.
    /// </summary>
    private static async Task<HttpStatusCode> BrowseWithAFaultAsync(string loginUrl, string fault)
    {
        if (fault == "verifier")
        {
            // A challenge made from an unrelated secret means the session's own verifier no longer
            // matches it, so the server answers 400.
            loginUrl = Regex.Replace(loginUrl, "challenge=[^&]+", "challenge=" + ShaleAuthFlow.ChallengeFor(ShaleAuthFlow.GenerateSecret()));
        }
        using var login = await NoRedirects.GetAsync(loginUrl);
        // The server answers the login with a redirect whose Location is the loopback URL carrying
        // the ticket and state.
        var redirect = login.Headers.Location!.ToString();
        if (fault == "state")
        {
            // Prefixing "x" makes the returned state differ from the one the listener expects.
            redirect = redirect.Replace("state=", "state=x");
        }
        if (fault == "error")
        {
            // Swaps the ticket parameter for an error, as when the user refuses access.
            redirect = Regex.Replace(redirect, "code=[^&]+", "error=access_denied");
        }
        using var back = await NoRedirects.GetAsync(redirect);
        return back.StatusCode;
    }

    /// <summary>Clicks the header's sign-out button and answers its modal confirm dialog.</summary>
    private static async Task ClickSignOutAndAnswerAsync(ShaleDashboardHeaderView header, Func<ShaleSignOutConfirmDialog, Button> answer)
    {
        // The sign-out button is found by its tooltip, and there must be exactly one.
        var signOut = EtoUi.Run(() => header.Children.OfType<Button>().Single(b => b.ToolTip == "Sign Out"));
        // The dialog is modal, so the click is queued and the dialog answered while it is open.
        Application.Instance.AsyncInvoke(signOut.PerformClick);
        ShaleSignOutConfirmDialog dialog = null;
        // Polls the open windows until the confirm dialog shows up.
        await WaitUntilAsync(() => (dialog = EtoUi.Run(() => Application.Instance.Windows.OfType<ShaleSignOutConfirmDialog>().FirstOrDefault())) != null);
        EtoUi.Run(() => answer(dialog).PerformClick());
        // Waiting for the dialog to close makes sure the click's handler has run before the caller
        // asserts.
        await WaitUntilAsync(() => EtoUi.Run(() => !Application.Instance.Windows.Contains(dialog)));
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // At most 100 checks 50 ms apart, so about five seconds before the test fails.
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 100, "Timed out.");
            await Task.Delay(50);
        }
    }

    private async Task<HttpStatusCode> MeStatusAsync(string sessionId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _server.Url + "/shale/me");
        request.Headers.TryAddWithoutValidation("Authorization", sessionId);
        using var response = await NoRedirects.SendAsync(request);
        return response.StatusCode;
    }
}
