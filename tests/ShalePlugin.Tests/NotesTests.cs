/*
 * Checks the Notes tab against the server's seeded notes. NotesTab builds an auth session, a
 * project session moved to the shared workspace's environment, and a note session over the HTTP
 * backend, refreshed once. The tests read grouped notes through the filters, post replies and
 * status changes and confirm them with direct backend reads, and check that a refused reply is
 * reported. They also place note markers in a private Rhino document, launch the panorama viewer
 * with a log path set through an environment variable, and build a legacy note's detail view. Quad
 * and Box build the meshes the marker test places markers against.
 */
using System.Text.Json.Nodes;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Auth;
using ShalePlugin.Capture;
using ShalePlugin.Core;
using ShalePlugin.Model;
using ShalePlugin.Notes;
using ShalePlugin.Notes.Views;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using Xunit;

namespace ShalePlugin.Tests;

/// <summary>
/// One server is shared by all tests here, so the reply and the status toggles are made on the same
/// seeded notes other tests read.
/// </summary>
public class NotesTests : IClassFixture<ShaleServerFixture>
{
    private readonly ShaleServerFixture _server;

    public NotesTests(ShaleServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task TheEnvironmentsNotesListInTheirGroupsAndTheFiltersNarrowThem()
    {
        var tab = await NotesTab.OpenAsync(_server);
        var notes = tab.Notes;

        // Camera notes are grouped by node id. The resolved note is missing here and appears only
        // after SetShowResolved, so the default view hides resolved notes.
        Assert.Equal(new[] { ("[0,0,0]", "Handrail height by the stair"), ("[1,0,0]", "View from the window") },
            notes.CameraGroups.SelectMany(g => g.Notes.Select(n => (g.NodeId, n.DisplayTitle))));
        var model = Assert.Single(notes.ModelNoteGroups);
        // A model group carries the tagged object name, and each note carries a version label.
        Assert.Equal(("Lounge Chair", "Seat looks too deep", "Ben Okafor", "v1"),
            (model.SceneObjectName, model.Notes.Single().DisplayTitle, model.Notes.Single().AuthorName, ShaleNoteVersion.GetVersionLabel(model.Notes.Single())));
        var image = Assert.Single(notes.ImageNoteGroups);
        Assert.Equal(("Facade Sketch", "Mullions need a rhythm"), (image.AssetName, image.Notes.Single().DisplayTitle));

        // Showing resolved notes adds the resolved one after the open one in its node's group.
        notes.SetShowResolved(true);
        Assert.Equal(new[] { "View from the window", "Lighting too warm" }, notes.CameraGroups.Single(g => g.NodeId == "[1,0,0]").Notes.Select(n => n.DisplayTitle));

        // Ada is signed in; Ben assigned her the handrail and the seat.
        notes.SetAssignedToMeOnly(true);
        // Titles lists camera groups first, then model groups, then image groups, which fixes the
        // order these arrays are written in.
        Assert.Equal(new[] { "Handrail height by the stair", "Seat looks too deep" }, Titles(notes));

        notes.SetAssignedToMeOnly(false);
        // A lowercase query matches the capitalised author name, so search ignores case and covers
        // authors.
        notes.SetSearchQuery("okafor");
        Assert.Equal(new[] { "Handrail height by the stair", "Lighting too warm", "Seat looks too deep", "Mullions need a rhythm" }, Titles(notes));
        // An uppercase query matches a word inside a title.
        notes.SetSearchQuery("WINDOW");
        Assert.Equal(new[] { "View from the window" }, Titles(notes));
    }

    [Fact]
    public async Task AReplyAndAResolveReachTheServerAndReopenUndoesTheResolve()
    {
        var tab = await NotesTab.OpenAsync(_server);
        var handrail = tab.Note("Handrail height by the stair");

        // (true, "") is the session's success result.
        Assert.Equal((true, ""), await tab.Notes.AddCommentAsync(handrail, "Raised to 1.1 m."));
        // The reply is added to the local cache with the signed-in user's name and id.
        var reply = tab.Notes.GetReplies(handrail.Id).Last();
        Assert.Equal(("Raised to 1.1 m.", "Ada Lovelace", tab.Auth.Credentials.UserId), (reply.Body, reply.AuthorName, reply.UserId));
        // Read back from the server: the seeded reply followed by the new one.
        Assert.Equal(new[] { "Checking against the code now.", "Raised to 1.1 m." }, (await tab.ServerRepliesAsync(handrail.Id)).Select(r => r.Body));

        Assert.Equal((true, ""), await tab.Notes.ToggleStatusAsync(handrail));
        Assert.Equal("resolved", (await tab.ServerNoteAsync(handrail.Id)).Status);
        // Resolved notes are hidden while show-resolved is off, so the title drops out of the
        // list.
        Assert.DoesNotContain("Handrail height by the stair", Titles(tab.Notes));

        // The note is looked up again in the cache, so the toggle starts from its current status
        // and reopens it.
        Assert.Equal((true, ""), await tab.Notes.ToggleStatusAsync(tab.Note("Handrail height by the stair")));
        Assert.Equal("open", (await tab.ServerNoteAsync(handrail.Id)).Status);
        Assert.Contains("Handrail height by the stair", Titles(tab.Notes));
    }

    [Fact]
    public async Task AReplyTheServerRefusesIsReportedAndChangesNothing()
    {
        var tab = await NotesTab.OpenAsync(_server);
        var messages = new List<string>();
        // Collects every message the session raises.
        tab.Notes.StatusMessage += messages.Add;
        // A random id the server has no note for.
        var gone = new ShaleNote { Id = Guid.NewGuid().ToString() };

        // The refusal comes back as a 404 message and is also raised exactly once through
        // StatusMessage.
        Assert.Equal((false, "Server error (404)."), await tab.Notes.AddCommentAsync(gone, "Anyone?"));
        Assert.Equal(new[] { "Server error (404)." }, messages);
        // Nothing is cached for the refused reply.
        Assert.Empty(tab.Notes.GetReplies(gone.Id));
    }

    [Fact]
    public async Task ACameraNoteSitsWhereItsRayMeetsTheSceneAndAModelNoteAtItsTaggedObjectsBox()
    {
        // Signs the plug-in in; its active environment must be the shared one.
        var projects = await _server.SignInPluginAsync("Studio North");
        Assert.Equal("Pavilion Interior", projects.ActiveAsset.Name);
        // The chair asset's id, used below to tag objects as a model export would.
        var chairId = (await projects.GetProjectAssetsAsync("model")).Single(a => a.Name == "Lounge Chair").Id;
        // A document of its own, active while the Notes tab places its markers; the host's is made active again after.
        var active = RhinoDoc.ActiveDoc;
        var doc = RhinoDoc.Create();
        // The wall is a block placed 5 units along X; a pane on a hidden layer stands in front of it.
        var wall = Quad(new Point3d(0, -2, 0), new Point3d(0, 2, 0), new Point3d(0, 2, 4), new Point3d(0, -2, 4));
        var block = doc.InstanceDefinitions.Add("Wall", "", Point3d.Origin, new GeometryBase[] { wall }, new[] { new ObjectAttributes() });
        doc.Objects.AddInstanceObject(block, Transform.Translation(new Vector3d(5, 0, 0)), new ObjectAttributes());
        // The pane at x = 2 lies on the handrail's ray. The marker lands at x = 5, so objects on
        // hidden layers are passed over.
        var hidden = doc.Layers.Add(new Layer { Name = "Hidden", IsVisible = false });
        doc.Objects.Add(Quad(new Point3d(2, -2, 0), new Point3d(2, 2, 0), new Point3d(2, 2, 4), new Point3d(2, -2, 4)), new ObjectAttributes { LayerIndex = hidden });
        // The chair's two parts are tagged with its asset, as a model export leaves them.
        foreach (var (min, max) in new[] { (new Point3d(10, 10, 0), new Point3d(11, 11, 1)), (new Point3d(12, 10, 0), new Point3d(13, 11, 2)) })
        {
            var part = doc.Objects.Find(doc.Objects.Add(Box(min, max), new ObjectAttributes { Name = "Chair part" }));
            // Only the asset id matters here; the version and hash strings are not checked.
            ShaleModelObjectTagger.WriteTag(doc, part, new ShaleModelObjectTag(chairId, "v", "h"));
        }

        IReadOnlyList<ShaleNoteMarker> markers;
        try
        {
            // The Notes tab starts the marker session; its refresh places the markers.
            EtoUi.Run(() => new ShaleNotesView());
            // Awaited so the markers are in place before they are read.
            await EtoUi.Run(() => ShaleNoteSession.Instance.RefreshAsync());
            markers = ShaleNoteMarkerSession.Instance.CachedMarkers;
        }
        finally
        {
            // The host's document is put back even if the view or the refresh throws.
            RhinoDoc.ActiveDoc = active;
        }

        Assert.Equal(3, markers.Count);
        // The handrail looks along +X from (0, 0, 1.6).
        Assert.Equal((ShaleNoteMarkerKind.Annotation, "Handrail height by the stair", "5,0,1.6", "1,0,0"),
            (markers[0].Kind, markers[0].Label, markers[0].Position.ToString(), markers[0].SurfaceNormal.Value.ToString()));
        // A camera note without a direction stays where it was taken.
        Assert.Equal((ShaleNoteMarkerKind.Camera, "View from the window", "3,0,1.6", false),
            (markers[1].Kind, markers[1].Label, markers[1].Position.ToString(), markers[1].SurfaceNormal.HasValue));
        // The model marker sits at the centre of the two parts' joint box: ((10+13)/2, (10+11)/2,
        // (0+2)/2) = (11.5, 10.5, 1). Its bounds are that box.
        Assert.Equal((ShaleNoteMarkerKind.Model, "1", "11.5,10.5,1", "10,10,0", "13,11,2"),
            (markers[2].Kind, markers[2].Label, markers[2].Position.ToString(), markers[2].Bounds.Value.Min.ToString(), markers[2].Bounds.Value.Max.ToString()));
    }

    [Fact]
    public async Task ACameraNotesPanoramaOpensInTheViewerWithItsNodeImageAndSidecar()
    {
        var tab = await NotesTab.OpenAsync(_server);
        // A unique log path so that runs do not read each other's launches.
        var log = Path.Combine(Path.GetTempPath(), $"shale-viewer-{Guid.NewGuid():N}.log");
        // Sets a process-wide variable that tells the viewer where to log each launch.
        Environment.SetEnvironmentVariable("SHALE_VIEWER_LOG", log);
        // The fetcher reads panorama bytes through the plain storage fetch.
        var fetcher = new ShaleNotePanoramaFetcher(new ShaleHttpClient(new HttpClient()).FetchStorageBytesAsync);

        // A null result means the panorama opened without error.
        var error = await EtoUi.Run(() => ShaleNotesView.OpenPanoramaAsync(fetcher, tab.Projects, tab.Auth.Credentials, tab.Note("Handrail height by the stair")));

        Assert.Null(error);
        var preview = Path.Combine(ShaleViewerLauncher.PreviewDirectory, "preview_panorama.jpg");
        var sidecar = ShaleViewerLauncher.GetSidecarPath("panorama");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(log) && File.ReadAllText(log).EndsWith("\n")) && DateTime.UtcNow < deadline) await Task.Delay(50);
        // Exactly one launch was logged.
        var launch = Assert.Single(File.ReadAllLines(log));
        // The logged line names panorama mode and the preview and sidecar paths, with the asset
        // read as PNG and the data as JSON.
        Assert.Contains($"valid asset=PNG data=JSON args: \"--mode=panorama\" \"--asset={preview}\" \"--data={sidecar}\"", launch);
        // The node [0,0,0] was seeded in #8d99ae.
        var image = EtoUi.Run(() => ShaleImageCodec.DecodeFile(preview));
        // The first pixel's three colour bytes are the node's seeded colour.
        Assert.Equal(new byte[] { 0x8d, 0x99, 0xae }, image.Pixels.Take(3));
        var data = JsonNode.Parse(File.ReadAllText(sidecar))!;
        // The sidecar records the mode, the 16 by 16 image size, the note's author and the note's
        // title.
        Assert.Equal(("panorama", 16, 16, "Ben Okafor", "Handrail height by the stair"),
            ((string)data["mode"], (int)data["width"], (int)data["height"], (string)data["author"], (string)data["note"]!["title"]));
    }

    [Fact]
    public async Task ALegacyNotesDetailSaysRepliesAreNoLongerSupportedInPlaceOfTheReplyRow()
    {
        // Starts the host before any Eto control is built.
        _ = PluginHost.Instance;
        var tab = await NotesTab.OpenAsync(_server);
        var legacy = tab.Note("Mullions need a rhythm");

        var (labels, replyBoxes) = EtoUi.Run(() =>
        {
            // using disposes the view once its labels and text boxes have been read.
            using var view = new ShaleNoteDetailView(legacy);
            return (view.Children.OfType<Label>().Select(l => l.Text).ToList(), view.Children.OfType<TextBox>().Count());
        });

        // The label replaces the reply row, and no reply text box is built.
        Assert.Contains("Legacy note, replies no longer supported", labels);
        Assert.Equal(0, replyBoxes);
    }

    /// <summary>
    /// Flattens every group in camera, model, image order, giving the order the filter assertions
    /// expect.
    /// </summary>
    private static string[] Titles(ShaleNoteSession notes) =>
        notes.CameraGroups.SelectMany(g => g.Notes)
            .Concat(notes.ModelNoteGroups.SelectMany(g => g.Notes))
            .Concat(notes.ImageNoteGroups.SelectMany(g => g.Notes))
            .Select(n => n.DisplayTitle).ToArray();

    /// <summary>
    /// One four-sided face with its vertices in the order given.
    /// </summary>
    private static Mesh Quad(Point3d a, Point3d b, Point3d c, Point3d d)
    {
        var mesh = new Mesh();
        foreach (var p in new[] { a, b, c, d }) mesh.Vertices.Add(p);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }

    /// <summary>
    /// Eight vertices: 0 to 3 around the bottom at min.Z, and 4 to 7 directly above them at max.Z.
    /// The bottom face runs 0,3,2,1, reversed from the top's 4,5,6,7, so the two face opposite
    /// ways. Side i joins bottom edge i to i+1 with the top edge above it; for i = 3 that is
    /// 3,0,4,7.
    /// </summary>
    private static Mesh Box(Point3d min, Point3d max)
    {
        var mesh = new Mesh();
        foreach (var z in new[] { min.Z, max.Z })
        {
            mesh.Vertices.Add(min.X, min.Y, z);
            mesh.Vertices.Add(max.X, min.Y, z);
            mesh.Vertices.Add(max.X, max.Y, z);
            mesh.Vertices.Add(min.X, max.Y, z);
        }
        mesh.Faces.AddFace(0, 3, 2, 1);
        mesh.Faces.AddFace(4, 5, 6, 7);
        for (var i = 0; i < 4; i++) mesh.Faces.AddFace(i, (i + 1) % 4, ((i + 1) % 4) + 4, i + 4);
        return mesh;
    }

    /// <summary>
    /// The Notes tab's sessions as the singletons join them, built from their public constructors:
    /// a signed-in session, its project session on the shared workspace's environment (Pavilion
    /// Interior), and a note session over the HTTP backend, refreshed.
    /// </summary>
    private sealed class NotesTab
    {
        public ShaleSession Auth { get; private init; }

        public ShaleProjectSession Projects { get; private init; }

        public ShaleNoteSession Notes { get; private init; }

        public static async Task<NotesTab> OpenAsync(ShaleServerFixture server)
        {
            // A plain sign-in, not the plug-in's, so these sessions are built from their own
            // constructors.
            var auth = await server.SignInAsync();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the AssetsChanged handler.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // An in-memory store, so this session's choices are not written to the plug-in's
            // settings.
            var projects = new ShaleProjectSession(new ShaleHttpProjectBackend(new HttpClient()), new MemoryProjectStore(), auth);
            // The session loads on its own after construction, so the code waits until an active
            // asset appears.
            projects.AssetsChanged += () =>
            {
                if (projects.ActiveAsset != null) ready.TrySetResult();
            };
            // Also checked directly in case the asset was set before the handler was attached.
            if (projects.ActiveAsset != null) ready.TrySetResult();
            // Throws a TimeoutException if no asset is active within ten seconds.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Moves to the shared workspace, whose environment holds the seeded notes.
            await projects.SetActiveOrganisationAsync(projects.CachedOrganisations.Single(o => o.Name == "Studio North"));
            Assert.Equal("Pavilion Interior", projects.ActiveAsset.Name);

            var notes = new ShaleNoteSession(new ShaleHttpNoteBackend(new HttpClient()), auth, projects);
            await notes.RefreshAsync();
            return new NotesTab { Auth = auth, Projects = projects, Notes = notes };
        }

        /// <summary>
        /// Single throws unless exactly one cached note has the title.
        /// </summary>
        public ShaleNote Note(string title) => Notes.CachedNotes.Single(n => n.DisplayTitle == title);

        /// <summary>
        /// A new backend reads straight from the server, bypassing the note session's cache.
        /// </summary>
        public async Task<IReadOnlyList<ShaleNoteComment>> ServerRepliesAsync(string noteId) =>
            (await new ShaleHttpNoteBackend(new HttpClient()).FetchRepliesAsync(Auth.Credentials.ServerUrl, Auth.Credentials.SessionId, noteId)).Replies;

        /// <summary>
        /// The note as the server holds it, from the active environment's list.
        /// </summary>
        public async Task<ShaleNote> ServerNoteAsync(string noteId) =>
            (await new ShaleHttpNoteBackend(new HttpClient()).FetchNotesAsync(Auth.Credentials.ServerUrl, Auth.Credentials.SessionId, Projects.ActiveAsset.Id))
            .Notes.Single(n => n.Id == noteId);
    }
}
