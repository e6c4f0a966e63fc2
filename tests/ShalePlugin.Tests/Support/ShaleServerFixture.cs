using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ShalePlugin.Auth;
using ShalePlugin.Projects;

namespace ShalePlugin.Tests.Support;

/// <summary>
/// The Shale server stand-in, started as its own process on a free loopback port with the seed
/// file, for one test class.
/// </summary>
public class ShaleServerFixture : IDisposable
{
    private static readonly SemaphoreSlim SignInGate = new(1);
    private readonly Process _process;

    static ShaleServerFixture()
    {
        // The plug-in's own session opens the default browser: the browser stand-in, copied next to the tests.
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public ShaleServerFixture() : this(new Dictionary<string, string>())
    {
    }

    protected ShaleServerFixture(IDictionary<string, string> environment)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { "ShaleServer.dll", Url, "shale-seed.json" }) startInfo.ArgumentList.Add(argument);
        foreach (var (key, value) in environment) startInfo.Environment[key] = value;
        _process = Process.Start(startInfo)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Url { get; }

    /// <summary>
    /// A session signed in through the real browser flow against this server, the test following
    /// the login URL as the browser would; its saved credentials go to a file of its own.
    /// </summary>
    public async Task<ShaleSession> SignInAsync(string credentialsPath = null)
    {
        credentialsPath ??= Path.Combine(Path.GetTempPath(), "shale-test-" + Guid.NewGuid().ToString("N"), "credentials.dat");
        var session = new ShaleSession(
            new ShaleHttpAuthBackend(new HttpClient()),
            new ShaleFileCredentialStore(credentialsPath, new MemoryCredentialStore(), _ => { }),
            () => new ShaleLoopbackListener(),
            Browser.Open);
        // The server comes from one process-wide setting, so sign-ins to different servers take turns.
        await SignInGate.WaitAsync();
        try
        {
            Environment.SetEnvironmentVariable(ShaleSession.ServerUrlVariable, Url);
            var (success, error) = await session.LoginAsync();
            if (!success) throw new InvalidOperationException(error);
            return session;
        }
        finally
        {
            SignInGate.Release();
        }
    }

    /// <summary>
    /// The plug-in's own sign-in, ShaleSession.Instance, against this server; once the project
    /// session that every tab reads has loaded, the named workspace, project and environment are
    /// chosen as the Project tab's pickers choose them.
    /// </summary>
    public async Task<ShaleProjectSession> SignInPluginAsync(string workspace, string project = null, string asset = null)
    {
        _ = PluginHost.Instance;
        var projects = ShaleProjectSession.Instance;
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnAssetsChanged()
        {
            if (projects.ActiveAsset != null) loaded.TrySetResult();
        }
        projects.AssetsChanged += OnAssetsChanged;
        await SignInGate.WaitAsync();
        try
        {
            Environment.SetEnvironmentVariable(ShaleSession.ServerUrlVariable, Url);
            var (success, error) = await ShaleSession.Instance.LoginAsync();
            if (!success) throw new InvalidOperationException(error);
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            projects.AssetsChanged -= OnAssetsChanged;
            SignInGate.Release();
        }
        await EtoUi.Run(() => projects.SetActiveOrganisationAsync(projects.CachedOrganisations.Single(o => o.Name == workspace)));
        if (project != null) await EtoUi.Run(() => projects.SetActiveProjectAsync(projects.CachedProjects.Single(p => p.Name == project)));
        if (asset != null) await EtoUi.Run(() => projects.SetActiveAssetAsync(projects.CachedAssets.Single(a => a.Name == asset)));
        return projects;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}

/// <summary>Plays the web browser: fetches a URL and follows its redirects.</summary>
public static class Browser
{
    private static readonly HttpClient Client = new();

    public static void Open(string url) => _ = Client.GetAsync(url);
}

/// <summary>The legacy settings store, in memory.</summary>
public class MemoryCredentialStore : IShaleCredentialStore
{
    public ShaleCredentials Saved { get; set; } = new();
    public bool DeveloperMode { get; set; }

    public ShaleCredentials Load() => Saved;

    public void Save(ShaleCredentials credentials) => Saved = credentials;

    public void Clear() => Saved = new ShaleCredentials();

    public bool LoadDeveloperMode() => DeveloperMode;

    public void SaveDeveloperMode(bool developerMode) => DeveloperMode = developerMode;
}

/// <summary>The chosen workspace, project and asset, in memory.</summary>
public class MemoryProjectStore : IShaleProjectStore
{
    private ShaleProjectSelection _selection = new();

    public ShaleProjectSelection Load() => _selection;

    public void Save(ShaleProjectSelection selection) => _selection = selection;

    public void Clear() => _selection = new ShaleProjectSelection();
}
