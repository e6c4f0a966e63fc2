/*
 * Tests the project session's workspace, project and asset cascade against the server. StartAsync
 * builds a ShaleProjectSession and waits for its first AssetsChanged, failing on any non-empty
 * status message. The tests cover the initial choices, and persistence through
 * RhinoSettingsProjectStore so that a second session restores them. They also cover creating
 * projects and assets, recovering when a create's answer is lost (ResendingHandler sends each POST
 * twice), paging past ShalePages.PageSize, and thumbnails, including from a server whose storage
 * answers with signed links. A private ShaleProjectView rule is reached by reflection to check
 * workspace tags.
 */
using System.Reflection;
using Eto.Drawing;
using ShalePlugin.Auth;
using ShalePlugin.Projects;
using ShalePlugin.Projects.Views;
using ShalePlugin.Tests.Support;
using Xunit;

namespace ShalePlugin.Tests;

public class ProjectTabTests : IClassFixture<ShaleServerFixture>
{
    private readonly ShaleServerFixture _server;

    public ProjectTabTests(ShaleServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task AfterSignInTheWorkspaceProjectAndAssetListsFillInCascade()
    {
        // A store in the plug-in's settings, shared by every test here. It is cleared so the
        // session starts without saved choices.
        var store = new RhinoSettingsProjectStore(PluginHost.Instance);
        store.Clear();

        var session = await StartAsync(await _server.SignInAsync(), store);

        // The personal workspace is listed first and chosen by default, along with its first
        // project and asset.
        Assert.Equal(new[] { "Ada Lovelace's Workspace", "Studio North" }, session.CachedOrganisations.Select(o => o.Name));
        Assert.Equal("Ada Lovelace's Workspace", session.ActiveOrganisation.Name);
        Assert.Equal("Sketches", session.ActiveProject.Name);
        Assert.Equal("Garden Room", session.ActiveAsset.Name);

        // Picking the shared workspace lists its open projects and the environments that are not archived.
        await session.SetActiveOrganisationAsync(session.CachedOrganisations[1]);
        Assert.Equal(new[] { "Harbour Pavilion" }, session.CachedProjects.Select(p => p.Name));
        Assert.Equal(new[] { "Pavilion Interior", "Empty Room" }, session.CachedAssets.Select(a => a.Name));
        Assert.Equal("Pavilion Interior", session.ActiveAsset.Name);
        // The chosen environment reports its latest version as 1.
        Assert.Equal(1, session.ActiveAsset.LatestVersion);
    }

    [Fact]
    public async Task EachChoiceIsKeptAndANewSessionRestoresIt()
    {
        var auth = await _server.SignInAsync();
        // This store writes to the plug-in's settings, so these choices carry over to the session
        // built below and to later tests.
        var session = await StartAsync(auth, new RhinoSettingsProjectStore(PluginHost.Instance));
        await session.SetActiveOrganisationAsync(session.CachedOrganisations.Single(o => o.Name == "Studio North"));
        await session.SetActiveAssetAsync(session.CachedAssets.Single(a => a.Name == "Empty Room"));

        // A new session over a new store on the same settings must restore all three choices.
        var restored = await StartAsync(auth, new RhinoSettingsProjectStore(PluginHost.Instance));

        Assert.Equal("Studio North", restored.ActiveOrganisation.Name);
        Assert.Equal("Harbour Pavilion", restored.ActiveProject.Name);
        Assert.Equal("Empty Room", restored.ActiveAsset.Name);
    }

    [Fact]
    public async Task CreatedProjectAndAssetBecomeSelected()
    {
        var store = new RhinoSettingsProjectStore(PluginHost.Instance);
        var session = await StartAsync(await _server.SignInAsync(), store);
        await session.SetActiveOrganisationAsync(session.CachedOrganisations[0]);

        // A created project becomes active and starts with no assets.
        Assert.Equal((true, ""), await session.CreateProjectAsync("Boathouse"));
        Assert.Equal("Boathouse", session.ActiveProject.Name);
        Assert.Empty(session.CachedAssets);
        Assert.Equal((true, ""), await session.CreateAssetAsync("Slipway"));

        Assert.Equal("Slipway", session.ActiveAsset.Name);
        Assert.Equal(session.ActiveProject.Id, session.ActiveAsset.ProjectId);
        // Both ids were written to the store.
        Assert.Equal((session.ActiveProject.Id, session.ActiveAsset.Id), (store.Load().ProjectId, store.Load().AssetId));
    }

    [Fact]
    public async Task ACreateWhoseAnswerWasLostIsFoundByItsIdAfterThe409()
    {
        var auth = await _server.SignInAsync();
        // Every POST goes out twice, so each create meets its own duplicate, answered with a 409.
        var backend = new ShaleHttpProjectBackend(new HttpClient(new ResendingHandler()));
        var session = await StartAsync(auth, new RhinoSettingsProjectStore(PluginHost.Instance), backend);
        await session.SetActiveOrganisationAsync(session.CachedOrganisations[0]);

        // The session must still report success and select what it created.
        Assert.Equal((true, ""), await session.CreateProjectAsync("Resent Project"));
        Assert.Equal((true, ""), await session.CreateAssetAsync("Resent Asset"));

        Assert.Equal("Resent Project", session.ActiveProject.Name);
        Assert.Equal("Resent Asset", session.ActiveAsset.Name);
        var projects = await backend.GetProjectsAsync(_server.Url, auth.Credentials.SessionId, session.ActiveOrganisation.Id);
        // Exactly one project with the name exists, so the duplicate POST created nothing new.
        Assert.Single(projects.Projects, p => p.Name == "Resent Project");
    }

    [Fact]
    public async Task AssetListsAreReadPastOneHundredRows()
    {
        var sessionId = (await _server.SignInAsync()).Credentials.SessionId;
        var backend = new ShaleHttpProjectBackend(new HttpClient());
        var organisation = (await backend.GetOrganisationsAsync(_server.Url, sessionId)).Organisations[0];
        var project = (await backend.CreateProjectAsync(_server.Url, sessionId, "Many Rooms", organisation.Id)).Project;
        var created = new List<string>();
        // PageSize + 5 assets, so the list spans two pages.
        for (var i = 0; i < ShalePages.PageSize + 5; i++)
        {
            created.Add((await backend.CreateAssetAsync(_server.Url, sessionId, project.Id, $"Room {i}", "environment")).Asset.Id);
        }

        var listed = await backend.GetAssetsAsync(_server.Url, sessionId, project.Id, "environment");

        // Every created id comes back, in creation order.
        Assert.Equal(created, listed.Assets.Select(a => a.Id));
    }

    [Fact]
    public async Task ThumbnailComesFromStorageOrIsThePlaceholder()
    {
        var bitmaps = await ThumbnailsAsync(_server, "Garden Room", "Empty Room");

        // The stored thumbnail is 16 by 16 with the seeded colour at its corner.
        Assert.Equal((new Size(16, 16), Color.FromRgb(0x6a994e)), bitmaps[0]);
        // The asset without a stored thumbnail gets a 64 by 64 placeholder.
        Assert.Equal(new Size(64, 64), bitmaps[1].Size);
    }

    [Theory]
    [InlineData("Ada Lovelace's Workspace", "PERSONAL")]
    [InlineData("BEN OKAFOR'S WORKSPACE", "PERSONAL")]
    [InlineData("Studio North", "SHARED")]
    [InlineData("Workspace of Ada", "SHARED")]
    public void WorkspacesNamedAfterTheirOwnerAreTaggedPersonal(string name, string tag)
    {
        // The rule is private and static, so it is reached by reflection; the ! lets a renamed
        // rule fail on the null method.
        var rule = typeof(ShaleProjectView).GetMethod("GetWorkspaceKindTag", BindingFlags.NonPublic | BindingFlags.Static)!;

        // From the cases: a name ending in "'s Workspace" is PERSONAL in any case, while a name
        // that only contains "Workspace" is SHARED.
        Assert.Equal(tag, rule.Invoke(null, new object[] { new ShaleOrganisation { Name = name } }));
    }

    /// <summary>
    /// A project session over the given sign-in and store, constructed as its Instance is, once its
    /// first cascade has ended.
    /// </summary>
    internal static async Task<ShaleProjectSession> StartAsync(ShaleSession auth, IShaleProjectStore store, IShaleProjectBackend backend = null)
    {
        // Continuations run asynchronously so they do not run inside the session's event handlers.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var session = new ShaleProjectSession(backend ?? new ShaleHttpProjectBackend(new HttpClient()), store, auth);
        // The first AssetsChanged marks the end of the first cascade.
        session.AssetsChanged += () => loaded.TrySetResult();
        session.StatusMessage += message =>
        {
            // An empty message is skipped; any other message fails the start with its text.
            if (message != "") loaded.TrySetException(new InvalidOperationException(message));
        };
        // Throws a TimeoutException if the cascade does not end within ten seconds.
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return session;
    }

    /// <summary>The thumbnails of the named assets, fetched on the UI thread as the asset cards do.</summary>
    internal static async Task<(Size Size, Color Corner)[]> ThumbnailsAsync(ShaleServerFixture server, params string[] assetNames)
    {
        var credentials = (await server.SignInAsync()).Credentials;
        var backend = new ShaleHttpProjectBackend(new HttpClient());
        var assets = new List<ShaleAsset>();
        // Collects every asset in every project of every workspace, so names can be looked up
        // across workspaces.
        foreach (var organisation in (await backend.GetOrganisationsAsync(credentials.ServerUrl, credentials.SessionId)).Organisations)
        {
            foreach (var project in (await backend.GetProjectsAsync(credentials.ServerUrl, credentials.SessionId, organisation.Id)).Projects)
            {
                assets.AddRange((await backend.GetAssetsAsync(credentials.ServerUrl, credentials.SessionId, project.Id)).Assets);
            }
        }

        var cache = new ShaleAssetThumbnailCache(new HttpClient());
        var results = new List<(Size, Color)>();
        foreach (var name in assetNames)
        {
            var asset = assets.Single(a => a.Name == name);
            // Fetched on the UI thread, as the asset cards fetch them.
            var bitmap = await EtoUi.Run(() => cache.GetThumbnailAsync(credentials.ServerUrl, credentials.SessionId, asset));
            // Size and the pixel at (0,0) are also read on the UI thread.
            results.Add(EtoUi.Run(() => (bitmap.Size, bitmap.GetPixel(0, 0))));
        }
        return results.ToArray();
    }

    /// <summary>Plays a lost answer: each POST reaches the server, and is sent again, whose answer is the one returned.</summary>
    private class ResendingHandler : DelegatingHandler
    {
        /// <summary>
        /// Sends through a plain HttpClientHandler.
        /// </summary>
        public ResendingHandler() : base(new HttpClientHandler())
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only POSTs are doubled; other requests pass through unchanged.
            if (request.Method != HttpMethod.Post)
            {
                return await base.SendAsync(request, cancellationToken);
            }
            // The body is read first because a request message can't be sent twice; the copy needs
            // its own content.
            var body = await request.Content!.ReadAsStringAsync(cancellationToken);
            var again = new HttpRequestMessage(request.Method, request.RequestUri) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
            // Headers are copied, including the session, so the second request is authorised like
            // the first.
            foreach (var header in request.Headers) again.Headers.TryAddWithoutValidation(header.Key, header.Value);
            (await base.SendAsync(request, cancellationToken)).Dispose();
            return await base.SendAsync(again, cancellationToken);
        }
    }
}

/// <summary>The server with storage answering signed links ({"url"}) instead of the bytes.</summary>
public class SignedStorageServerFixture : ShaleServerFixture
{
    /// <summary>
    /// The fixture's base is given SHALE_STORAGE_SIGNED=1, so this server's storage answers with
    /// signed links.
    /// </summary>
    public SignedStorageServerFixture() : base(new Dictionary<string, string> { ["SHALE_STORAGE_SIGNED"] = "1" })
    {
    }
}

public class SignedStorageThumbnailTests : IClassFixture<SignedStorageServerFixture>
{
    private readonly SignedStorageServerFixture _server;

    public SignedStorageThumbnailTests(SignedStorageServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task ThumbnailIsFetchedThroughTheSignedLinkStorageAnswers()
    {
        var bitmaps = await ProjectTabTests.ThumbnailsAsync(_server, "Pavilion Interior");

        // The thumbnail reached through the signed link has the expected size and corner colour.
        Assert.Equal((new Size(16, 16), Color.FromRgb(0x3a6ea5)), bitmaps[0]);
    }
}
