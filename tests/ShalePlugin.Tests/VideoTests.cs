/*
 * Tests cover video camera math (frame counts, keyframe blending, turntable orbit, travel along
 * curves), the video tab's failure path in a live Rhino document, and the video upload runner
 * against a test server. Camera results are compared through AssertKey, which allows 1e-9 on
 * location, target and up and nine decimals on lens length. The curve test reaches the renderer's
 * private BuildCameraMove by reflection, and document and UI work is wrapped in EtoUi.Run. The
 * upload tests create video assets by name and check stored files named by SHA-256 hashes.
 */
using System.Reflection;
using System.Security.Cryptography;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Auth;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using ShalePlugin.Upload;
using ShalePlugin.Video;
using ShalePlugin.Video.Views;
using Xunit;

namespace ShalePlugin.Tests;

public class VideoCameraPathTests
{
    /// <summary>
    /// 2.5 s at 30 fps is exactly 75; 1.03 × 24 = 24.72 rounds up to 25; 1.01 × 24 = 24.24 rounds
    /// down to 24; zero seconds still gives one frame.
    /// </summary>
    [Theory]
    [InlineData(2.5, 30, 75)]
    [InlineData(1.03, 24, 25)]
    [InlineData(1.01, 24, 24)]
    [InlineData(0, 30, 1)]
    public void FrameCountRoundsToTheNearestFrameAndIsNeverBelowOne(double seconds, int fps, int expected)
    {
        Assert.Equal(expected, ShaleVideoCameraPath.FrameCount(seconds, fps));
    }

    [Fact]
    public void NamedViewsBlendWithEasingAndTheClipStartsAndEndsOnTheFirstAndLastView()
    {
        // Each key differs in location, target, up and lens, so every blended field is checked.
        var keys = new[]
        {
            new ShaleVideoCameraKey(new Point3d(0, 0, 0), new Point3d(0, 10, 0), Vector3d.ZAxis, 50),
            new ShaleVideoCameraKey(new Point3d(16, 0, 0), new Point3d(16, 10, 0), Vector3d.XAxis, 100),
            new ShaleVideoCameraKey(new Point3d(16, 16, 0), new Point3d(0, 0, 0), Vector3d.ZAxis, 20),
        };

        // With 9 frames over 3 keys there are 4 frames per span, so frames 0, 4 and 8 land exactly
        // on the keys; a one-frame clip shows the first key.
        AssertKey(keys[0], ShaleVideoCameraPath.EvaluateFrame(keys, 0, 9));
        AssertKey(keys[1], ShaleVideoCameraPath.EvaluateFrame(keys, 4, 9));
        AssertKey(keys[2], ShaleVideoCameraPath.EvaluateFrame(keys, 8, 9));
        AssertKey(keys[0], ShaleVideoCameraPath.EvaluateFrame(keys, 0, 1));

        // Frame 1 of 9 is a quarter of the way to the second view, eased to 0.15625; the up vector
        // is blended and made unit length again.
        var up = new Vector3d(0.15625, 0, 0.84375);
        up.Unitize();
        AssertKey(new ShaleVideoCameraKey(new Point3d(2.5, 0, 0), new Point3d(2.5, 10, 0), up, 57.8125),
            ShaleVideoCameraPath.EvaluateFrame(keys, 1, 9));
    }

    [Fact]
    public void TurntableOrbitsTheTargetOnceAndStopsOneStepShortOfTheStart()
    {
        var up = new Vector3d(-1, 0, 2);
        up.Unitize();
        // Location sits (10, 0, 5) from the target, and up leans toward −X.
        var start = new ShaleVideoCameraKey(new Point3d(11, 2, 8), new Point3d(1, 2, 3), up, 35);

        AssertKey(start, ShaleVideoCameraPath.Turntable(start, 0, 4));
        // Step 1 of 4 is a quarter turn about Z through the target: (10, 0) becomes (0, 10),
        // giving (1, 12, 8), and up turns the same way to (0, up.X, up.Z).
        AssertKey(new ShaleVideoCameraKey(new Point3d(1, 12, 8), new Point3d(1, 2, 3), new Vector3d(0, up.X, up.Z), 35),
            ShaleVideoCameraPath.Turntable(start, 1, 4));
        // Step 3 is three quarter turns: (10, 0) becomes (0, −10), giving (1, −8, 8); a step 4
        // would land back on the start, so the clip stops one step short.
        AssertKey(new ShaleVideoCameraKey(new Point3d(1, -8, 8), new Point3d(1, 2, 3), new Vector3d(0, -up.X, up.Z), 35),
            ShaleVideoCameraPath.Turntable(start, 3, 4));
    }

    [Fact]
    public void CurveFramesAreSpacedByLengthAndLookAlongTheTravelOrAtTheLookAtCurve()
    {
        // Instance is read and discarded before Doc is taken, so the host is set up first.
        _ = PluginHost.Instance;
        var doc = PluginHost.Doc;
        var (lens, along, lookingAt) = EtoUi.Run(() =>
        {
            // Spans of 10 and 30: half the length is a third of the way along the second span.
            var pathId = doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 30, 0) }), null);
            // The look-at curve, 40 long at height 20, is sampled at the same length fraction as
            // the path: halfway gives (5, 15, 20).
            var lookAtId = doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 0, 20), new Point3d(10, 30, 20) }), null);
            var alongMove = CameraMove(doc, new ShaleVideoRenderSettings { CameraMove = ShaleVideoCameraMove.Curve, CameraCurveId = pathId });
            var lookingAtMove = CameraMove(doc, new ShaleVideoRenderSettings
            {
                CameraMove = ShaleVideoCameraMove.Curve, CameraCurveId = pathId, TargetCurveId = lookAtId,
            });
            // The curves are deleted here, yet the returned moves are still evaluated below.
            doc.Objects.Delete(pathId, true);
            doc.Objects.Delete(lookAtId, true);
            return (doc.Views.ActiveView.ActiveViewport.Camera35mmLensLength, alongMove, lookingAtMove);
        });

        // Frames 0, 2 and 4 of 5 sit at 0, 20 and 40 along the 40-long path; each target is one
        // unit ahead along travel, +X on the first span and +Y on the second; the lens stays the
        // viewport's.
        AssertKey(new ShaleVideoCameraKey(new Point3d(0, 0, 0), new Point3d(1, 0, 0), Vector3d.ZAxis, lens), along(0, 5));
        AssertKey(new ShaleVideoCameraKey(new Point3d(10, 10, 0), new Point3d(10, 11, 0), Vector3d.ZAxis, lens), along(2, 5));
        AssertKey(new ShaleVideoCameraKey(new Point3d(10, 30, 0), new Point3d(10, 31, 0), Vector3d.ZAxis, lens), along(4, 5));
        AssertKey(new ShaleVideoCameraKey(new Point3d(10, 10, 0), new Point3d(5, 15, 20), Vector3d.ZAxis, lens), lookingAt(2, 5));
        // Looking straight up at the end, up turns to Y.
        AssertKey(new ShaleVideoCameraKey(new Point3d(10, 30, 0), new Point3d(10, 30, 20), Vector3d.YAxis, lens), lookingAt(4, 5));
    }

    /// <summary>The camera move the renderer builds before its first frame.</summary>
    private static Func<int, int, ShaleVideoCameraKey> CameraMove(RhinoDoc doc, ShaleVideoRenderSettings settings) =>
        (Func<int, int, ShaleVideoCameraKey>)typeof(ShaleVideoRenderSettings).Assembly
            .GetType("ShalePlugin.Video.ShaleVideoRenderer")!
            .GetMethod("BuildCameraMove", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { doc, doc.Views.ActiveView.ActiveViewport, settings });

    private static void AssertKey(ShaleVideoCameraKey expected, ShaleVideoCameraKey actual)
    {
        // Points become vectors from the origin so one tolerance check covers points and vectors
        // alike.
        AssertNear(expected.Location - Point3d.Origin, actual.Location - Point3d.Origin);
        AssertNear(expected.Target - Point3d.Origin, actual.Target - Point3d.Origin);
        AssertNear(expected.Up, actual.Up);
        Assert.Equal(expected.LensLength, actual.LensLength, 9);
    }

    private static void AssertNear(Vector3d expected, Vector3d actual) =>
        Assert.True((expected - actual).Length < 1e-9, $"expected {expected}, got {actual}");
}

public class VideoTabTests
{
    [Fact]
    public void RenderVideoStopsWithThePlatformMessageLeavesNoFileAndPutsTheViewBack()
    {
        _ = PluginHost.Instance;
        var doc = PluginHost.Doc;
        // An eight-character random suffix keeps named views, checkbox texts and output files
        // apart from earlier runs.
        var name = "Clip " + Guid.NewGuid().ToString("N")[..8];
        var viewport = doc.Views.ActiveView.ActiveViewport;
        // Snapshots the view and render size before anything changes, to put the view back and
        // compare the size afterwards.
        var (original, originalSize) = EtoUi.Run(() => (new ViewportInfo(viewport), doc.RenderSettings.ImageSize));
        var (before, after, settings, status, button) = EtoUi.Run(() =>
        {
            // Two named views saved as the host's NamedView command saves them.
            viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(20, -20, 10));
            doc.NamedViews.Add(name + " A", viewport.Id);
            viewport.SetCameraLocations(new Point3d(0, 0, 0), new Point3d(-20, -20, 10));
            doc.NamedViews.Add(name + " B", viewport.Id);
            // The render switches a parallel view to perspective and sets its own render size; both
            // must come back when it stops.
            viewport.ChangeToParallelProjection(true);
            // Taken after the switch to parallel, so this parallel state is what the failed render
            // must leave behind.
            var saved = new ViewportInfo(viewport);

            var view = new ShaleVideoView();
            var window = new Form { Content = view };
            window.Show();
            var controls = view.Children.ToList();
            // Ticks only the checkboxes for the two named views just added.
            foreach (var check in controls.OfType<CheckBox>().Where(c => c.Text?.StartsWith(name) == true)) check.Checked = true;
            // Upload is off so the outcome comes from the render alone.
            controls.OfType<CheckBox>().Single(c => c.Text == "Upload to Shale when finished").Checked = false;
            controls.OfType<TextBox>().Single().Text = name;
            controls.OfType<DropDown>().Single(d => d.Items.Any(i => i.Text == "Rendered (render engine)")).SelectedIndex = 1;
            var render = controls.OfType<Button>().Single(b => b.Text == "Render Video");

            // The status line is read straight after the click, so the failure must already be
            // shown when the click returns.
            render.PerformClick();

            var statusLine = controls.OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t?.StartsWith("Video render") == true);
            window.Close();
            var restored = new ViewportInfo(viewport);
            // The original view is put back only after the restored state has been captured.
            viewport.SetViewProjection(original, false);
            return (saved, restored, doc.RenderSettings, statusLine, render.Text);
        });

        Assert.Equal("Video render failed: Rendering video isn't supported on this operating system.", status);
        Assert.Equal("Render Video", button);
        // Directory.GetFiles throws when the folder does not exist, so this check needs the videos
        // folder to be present.
        var videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shale", "Videos");
        Assert.Empty(Directory.GetFiles(videos, name + "_*"));
        // The view is still parallel and the camera unchanged, the render size is back and
        // viewport sizing is on again.
        Assert.False(after.IsPerspectiveProjection);
        Assert.Equal(before.CameraLocation, after.CameraLocation);
        Assert.Equal(originalSize, settings.ImageSize);
        Assert.True(settings.UseViewportSize);
    }
}

public class VideoUploadTests : IClassFixture<ShaleServerFixture>
{
    private readonly ShaleServerFixture _server;

    public VideoUploadTests(ShaleServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task UploadCreatesTheVideoAssetOnceReusesItByNameAndCompletesEachVersion()
    {
        var (url, token, projectId) = await SignInToAProjectAsync();
        var backend = new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport);
        // The runner gets a project backend, a version uploader and a file reader, here the real
        // File.ReadAllBytes.
        var runner = new ShaleVideoUploadRunner(backend, ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport), File.ReadAllBytes);
        var folder = Directory.CreateTempSubdirectory("shale-video-test-").FullName;
        // Random contents give each clip a different hash on every run.
        var firstClip = WriteFile(folder, "first.mp4", RandomNumberGenerator.GetBytes(3000));
        var thumbnail = WriteFile(folder, "thumb.jpg", RandomNumberGenerator.GetBytes(500));
        var secondClip = WriteFile(folder, "second.mp4", RandomNumberGenerator.GetBytes(2000));

        var first = await runner.UploadAsync(firstClip, thumbnail, "Walkthrough", url, token, projectId);
        // The same asset name a second time, now without a thumbnail.
        var second = await runner.UploadAsync(secondClip, null, "Walkthrough", url, token, projectId);

        Assert.True(first.Success, first.Error);
        Assert.True(second.Success, second.Error);
        Assert.Equal(first.AssetId, second.AssetId);
        var assets = await backend.GetAssetsAsync(url, token, projectId, "video");
        // Only one asset with the name exists, so the second upload reused the first asset.
        Assert.Single(assets.Assets, a => a.Name == "Walkthrough");

        var versions = (await backend.GetVersionsAsync(url, token, first.AssetId)).Versions.OrderBy(v => v.Number).ToList();
        Assert.Equal(new[] { 1, 2 }, versions.Select(v => v.Number));
        var firstHash = Sha256Hex(File.ReadAllBytes(firstClip));
        // File names are the clip's lowercase SHA-256 hex plus ".mp4", the thumbnail is the same
        // hex plus "_thumb.jpg", and the version hash is that hex.
        Assert.Equal(("video", firstHash + ".mp4", firstHash + "_thumb.jpg", firstHash),
            (versions[0].Kind, versions[0].File, versions[0].Thumbnail, versions[0].Hash));
        var secondHash = Sha256Hex(File.ReadAllBytes(secondClip));
        // With no thumbnail the version's thumbnail is an empty string, not null.
        Assert.Equal(("video", secondHash + ".mp4", string.Empty, secondHash),
            (versions[1].Kind, versions[1].File, versions[1].Thumbnail, versions[1].Hash));

        // Stored files live under organisation/project/asset/version.
        var versionFolder = $"{versions[0].OrganisationId}/{projectId}/{first.AssetId}/{versions[0].Id}";
        Assert.Equal(File.ReadAllBytes(firstClip), await StoredAsync(url, token, $"{versionFolder}/{firstHash}.mp4"));
        Assert.Equal(File.ReadAllBytes(thumbnail), await StoredAsync(url, token, $"{versionFolder}/{firstHash}_thumb.jpg"));
    }

    [Fact]
    public async Task UploadFailsWithTheAssetMessageWhenTheProjectCannotBeListed()
    {
        var (url, _, projectId) = await SignInToAProjectAsync();
        var runner = new ShaleVideoUploadRunner(
            new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport), ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport), _ => new byte[] { 1, 2, 3 });

        // An invalid session makes the asset lookup fail, reported as a failure to create the
        // asset; the reader returns fixed bytes so no file is needed.
        var result = await runner.UploadAsync("clip.mp4", null, "Clip", url, "not-a-session", projectId);

        Assert.False(result.Success);
        Assert.Equal("Could not create the 'Clip' video asset on Shale.", result.Error);
    }

    /// <summary>
    /// Uses the first project of the first organisation the server lists.
    /// </summary>
    private async Task<(string Url, string Token, string ProjectId)> SignInToAProjectAsync()
    {
        var credentials = (await _server.SignInAsync()).Credentials;
        var backend = new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport);
        var organisations = await backend.GetOrganisationsAsync(credentials.ServerUrl, credentials.SessionId);
        var projects = await backend.GetProjectsAsync(credentials.ServerUrl, credentials.SessionId, organisations.Organisations[0].Id);
        return (credentials.ServerUrl, credentials.SessionId, projects.Projects[0].Id);
    }

    private static string WriteFile(string folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Lowercase hex, matching the names the runner gives uploaded files.
    /// </summary>
    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Reads straight from the storage endpoint, sending the raw session token as the Authorization
    /// header with no scheme.
    /// </summary>
    private static async Task<byte[]> StoredAsync(string url, string token, string path)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
        return await client.GetByteArrayAsync($"{url}/storage/{path}");
    }
}
