/*
 * Integration tests drive the version uploader against a live test server supplied by a class
 * fixture. Each test signs in, takes the first listed asset of a given type, uploads a version and
 * reads the result back through the project backend and the storage endpoint. The static Backend
 * and Storage clients and SignInWithAssetAsync are shared with the grant tests at the end, whose
 * server issues upload grants that expire after one second so the renew path can be forced. A
 * table-driven theory checks the uploader's retry decision on its own, with no server.
 */
using System.Text;
using ShalePlugin.Auth;
using ShalePlugin.Capture;
using ShalePlugin.Core;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using ShalePlugin.Upload;
using Xunit;

namespace ShalePlugin.Tests;

public class UploadTests : IClassFixture<ShaleServerFixture>
{
    private readonly ShaleServerFixture _server;

    /// <summary>
    /// xUnit builds the fixture once for this class and hands the same instance to every test, so
    /// all tests here talk to one server.
    /// </summary>
    public UploadTests(ShaleServerFixture server) => _server = server;

    [Fact]
    public async Task UploadedVersionIsCompleteLatestAndItsFilesAreServed()
    {
        var (credentials, asset) = await SignInWithAssetAsync(_server, "environment");
        // A fresh version id per test keeps versions from earlier tests on the shared server out
        // of the way.
        var versionId = Guid.NewGuid().ToString();
        // The second name includes a subfolder, and the storage check below shows it is kept as a
        // path relative to the version folder.
        var files = new List<(string Name, byte[] Content)>
        {
            ("abc_environment.json", Encoding.UTF8.GetBytes("{\"grids\":[]}")),
            ("grid_0/abc_preview.jpg", new byte[] { 0xFF, 0xD8, 0x00, 0x0D, 0x0A, 0xFF, 0xD9 }),
        };
        IShaleVersionUpload uploader = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);

        // The environment descriptor names the manifest and the thumbnail, and both must be among
        // the uploaded names for the asserts below to hold.
        var result = await uploader.UploadAsync(credentials.ServerUrl, credentials.SessionId, asset.Id, versionId, files,
            ShaleVersionFiles.Environment("abc_environment.json", "grid_0/abc_preview.jpg"), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        // The completed version is numbered one past the asset's latest before the upload, e.g.
        // latest 4 gives 5.
        Assert.Equal(asset.LatestVersion + 1, result.Version!.Number);
        Assert.Equal(("environment", "abc_environment.json", "grid_0/abc_preview.jpg"),
            (result.Version.Kind, result.Version.Manifest, result.Version.Thumbnail));
        var after = (await Backend.GetAssetAsync(credentials.ServerUrl, credentials.SessionId, asset.Id)).Asset;
        Assert.Equal(result.Version.Number, after.LatestVersion);
        // The asset's thumbnail path is project/asset/version/name, so the version's thumbnail is
        // carried onto the asset once the version completes.
        Assert.Equal($"{asset.ProjectId}/{asset.Id}/{versionId}/grid_0/abc_preview.jpg", after.ThumbnailPath);
        foreach (var (name, content) in files)
        {
            // Each stored file must match the sent bytes exactly, fetched under the asset's
            // organisation.
            Assert.Equal(content, await Storage.FetchStorageBytesAsync(credentials.ServerUrl, credentials.SessionId,
                asset.OrganisationId, $"{asset.ProjectId}/{asset.Id}/{versionId}/{name}"));
        }
    }

    [Fact]
    public async Task SameVersionIdSentAgainCompletesOnce()
    {
        var (credentials, asset) = await SignInWithAssetAsync(_server, "model");
        IShaleVersionUpload uploader = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);
        var versionId = Guid.NewGuid().ToString();
        var glb = Encoding.ASCII.GetBytes("glTF model");
        // The content hash serves as both the file name and the version's hash, so the second call
        // sends byte-identical input.
        var hash = ShaleHash.ContentHash(glb);

        var first = await uploader.UploadAsync(credentials.ServerUrl, credentials.SessionId, asset.Id, versionId,
            [($"{hash}.glb", glb)], ShaleVersionFiles.Model($"{hash}.glb", hash), CancellationToken.None);
        // Same version id sent a second time, after the first has completed.
        var second = await uploader.UploadAsync(credentials.ServerUrl, credentials.SessionId, asset.Id, versionId,
            [($"{hash}.glb", glb)], ShaleVersionFiles.Model($"{hash}.glb", hash), CancellationToken.None);

        Assert.True(second.Success, second.Error);
        // Equal number and hash show the second call returned the version already completed rather
        // than numbering a new one.
        Assert.Equal((first.Version!.Number, hash), (second.Version!.Number, second.Version.Hash));
        var versions = (await Backend.GetVersionsAsync(credentials.ServerUrl, credentials.SessionId, asset.Id)).Versions;
        Assert.Single(versions, v => v.Id == versionId);
        // No version numbered above the first exists, so the repeat did not add one.
        Assert.Equal(first.Version.Number, versions.Max(v => v.Number));
    }

    [Fact]
    public async Task LibraryErrorIsReportedWithItsMessage()
    {
        var (credentials, asset) = await SignInWithAssetAsync(_server, "video");
        // A random name under the temp folder that is never created, so reading the directory
        // fails inside the library.
        var missingFolder = Path.Combine(Path.GetTempPath(), "shale-missing-" + Guid.NewGuid());

        var result = await ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport).UploadDirectoryAsync(
            credentials.ServerUrl, credentials.SessionId, asset.Id, Guid.NewGuid().ToString(), missingFolder,
            ShaleVersionFiles.Video("clip.mp4", null, null), CancellationToken.None);

        // The library's status and message, as the plug-in words them; the version it had created stays unpublished.
        Assert.False(result.Success);
        // Needs a positive status without a leading zero, then a colon, a space and at least one
        // character of message; status 0 would not match.
        Assert.Matches(@"^shale-lib error [1-9][0-9]*: .", result.Error);
        // The asset's latest version is unchanged, so the version created before the failure was
        // never completed.
        Assert.Equal(asset.LatestVersion, (await Backend.GetAssetAsync(credentials.ServerUrl, credentials.SessionId, asset.Id)).Asset.LatestVersion);
    }

    [Fact]
    public async Task EmbedsLinkTheTaggedModelToTheEnvironmentVersion()
    {
        var (credentials, environment) = await SignInWithAssetAsync(_server, "environment");
        var model = await FirstAssetAsync(credentials, "model");
        // Versions[^1] is the last version the server lists for the model; the embed tag points at
        // its id.
        var modelVersion = (await Backend.GetVersionsAsync(credentials.ServerUrl, credentials.SessionId, model.Id)).Versions[^1];
        IShaleVersionUpload uploader = ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport);
        var versionId = Guid.NewGuid().ToString();
        // The environment version is uploaded first and its result is not checked; embeds are then
        // set on that existing version.
        await uploader.UploadAsync(credentials.ServerUrl, credentials.SessionId, environment.Id, versionId,
            [("e_environment.json", Encoding.UTF8.GetBytes("{}"))], ShaleVersionFiles.Environment("e_environment.json", null), CancellationToken.None);
        var objectId = Guid.NewGuid();

        // The scene graph keys the object's node hash, as eight lowercase hex digits, to a name,
        // and the tags pair the same object id with the model version; the link needs both built
        // from one object id.
        var error = await uploader.SetEmbedsAsync(credentials.ServerUrl, credentials.SessionId, environment.Id, versionId,
            ShaleCaptureSceneGraph.BuildSceneGraphJson(new Dictionary<string, string> { [ShaleMurmurHash3.ObjectNode(objectId).ToString("x8")] = "Chair" }),
            ShaleCaptureSceneGraph.BuildEmbedTagsJson([(objectId, modelVersion.Id)]));

        Assert.Null(error);
        var embedded = await Backend.GetEmbeddedModelsAsync(credentials.ServerUrl, credentials.SessionId, environment.Id, versionId);
        // Exactly one embedded asset comes back, and it is the model.
        Assert.Equal(model.Id, Assert.Single(embedded.Assets).Id);
    }

    /// <summary>
    /// Columns are HTTP status, whether the grant has expired, the post attempt, and the expected
    /// step. Success is Done even on attempt 3; 403 renews only when expired and otherwise retries;
    /// status 0 with an expired grant still retries, so expiry alone does not renew; attempt 3
    /// gives up on any failure.
    /// </summary>
    [Theory]
    [InlineData(204, false, 1, ShaleUploadStep.Done)]
    [InlineData(200, true, 3, ShaleUploadStep.Done)]
    [InlineData(403, true, 1, ShaleUploadStep.Renew)]
    [InlineData(403, false, 1, ShaleUploadStep.Retry)]
    [InlineData(0, true, 2, ShaleUploadStep.Retry)]
    [InlineData(403, true, 3, ShaleUploadStep.GiveUp)]
    [InlineData(500, false, 3, ShaleUploadStep.GiveUp)]
    public void DecideRenewsOnlyAnExpiredGrantAndGivesUpAfterThreePosts(int status, bool expired, int attempt, ShaleUploadStep step)
        => Assert.Equal(step, ShaleVersionUploader.Decide(status, expired, attempt));

    /// <summary>
    /// Each static client has its own default HttpClient and is internal so the grant tests can
    /// reuse them.
    /// </summary>
    internal static readonly ShaleHttpProjectBackend Backend = new(new HttpClient());
    internal static readonly ShaleHttpClient Storage = new(new HttpClient());

    /// <summary>A signed-in session and the first asset of the type the server lists to it.</summary>
    internal static async Task<(ShaleCredentials Credentials, ShaleAsset Asset)> SignInWithAssetAsync(ShaleServerFixture server, string type)
    {
        // Signs in on every call rather than caching credentials.
        var credentials = (await server.SignInAsync()).Credentials;
        return (credentials, await FirstAssetAsync(credentials, type));
    }

    /// <summary>
    /// Walks organisations, then their projects, in the order the server lists them and returns the
    /// first asset of the type; throws when none exists, so the server must be seeded with every
    /// type the tests ask for.
    /// </summary>
    private static async Task<ShaleAsset> FirstAssetAsync(ShaleCredentials credentials, string type)
    {
        foreach (var organisation in (await Backend.GetOrganisationsAsync(credentials.ServerUrl, credentials.SessionId)).Organisations)
        {
            foreach (var project in (await Backend.GetProjectsAsync(credentials.ServerUrl, credentials.SessionId, organisation.Id)).Projects)
            {
                var assets = (await Backend.GetAssetsAsync(credentials.ServerUrl, credentials.SessionId, project.Id, type)).Assets;
                if (assets.Count > 0) return assets[0];
            }
        }
        throw new InvalidOperationException($"The server lists no {type} asset.");
    }
}

/// <summary>The server with upload grants that last one second.</summary>
public class ShortGrantServerFixture() : ShaleServerFixture(new Dictionary<string, string> { ["SHALE_GRANT_SECONDS"] = "1" });

public class UploadGrantTests : IClassFixture<ShortGrantServerFixture>
{
    private readonly ShortGrantServerFixture _server;

    public UploadGrantTests(ShortGrantServerFixture server) => _server = server;

    [Fact]
    public async Task ExpiredGrantIsRenewedAndTheFilePostedAgain()
    {
        var (credentials, asset) = await UploadTests.SignInWithAssetAsync(_server, "video");
        // Built on the upload transport so the hand-made posts use the same transport as the
        // uploader's backend.
        var client = new ShaleHttpClient(ShaleHttpClient.UploadTransport);
        var statuses = new List<int>();
        // The first post waits past the grant's lifetime.
        IShaleVersionUpload uploader = new ShaleVersionUploader(
            new ShaleHttpVersionBackend(ShaleHttpClient.UploadTransport),
            new ShaleLibUploadBodies(),
            async (url, bodyPath, contentType) =>
            {
                // Only the first post sleeps 1.2 seconds, past the one-second grant, so the server
                // refuses it and Decide picks Renew.
                if (statuses.Count == 0) await Task.Delay(1200);
                // Each status is recorded in order before being handed back to the uploader.
                statuses.Add(await client.PostUploadFormAsync(url, bodyPath, contentType));
                return statuses[^1];
            });
        var versionId = Guid.NewGuid().ToString();
        var clip = Encoding.ASCII.GetBytes("clip");

        var result = await uploader.UploadAsync(credentials.ServerUrl, credentials.SessionId, asset.Id, versionId,
            [("clip.mp4", clip)], ShaleVersionFiles.Video("clip.mp4", null, null), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        // Exactly one refused post and one accepted post, so the grant was renewed once and
        // nothing was retried without renewal.
        Assert.Equal(new[] { 403, 204 }, statuses);
        Assert.Equal(clip, await UploadTests.Storage.FetchStorageBytesAsync(credentials.ServerUrl, credentials.SessionId,
            asset.OrganisationId, $"{asset.ProjectId}/{asset.Id}/{versionId}/clip.mp4"));
    }
}
