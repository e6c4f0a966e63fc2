/*
 * Exercises the Model tab's export end to end against a live server. ModelTab signs in, empties
 * the shared export list, builds a private Rhino document holding four named tetrahedra, and turns
 * named selections into export entries. It then drives ShaleMarkedModelExport with the same HTTP
 * backends the Model view uses. The tests check the resulting assets, versions, object tags and
 * fetched GLB bytes, the skipping of unchanged entries, failure of a single entry, and the export
 * button's state during a run. A theory feeds GLB containers built by the Glb helper to
 * ShaleGlbRootGroupRewriter. Every Rhino and Eto call goes through EtoUi.Run, and the active
 * document is swapped in and put back around each UI action.
 */
using System.Text;
using System.Text.Json.Nodes;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Model;
using ShalePlugin.Model.Views;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using ShalePlugin.Upload;
using Xunit;

namespace ShalePlugin.Tests;

/// <summary>
/// IClassFixture shares one server across every test here, so assets made by one test stay on it;
/// each test isolates itself with a new document and a cleared export list.
/// </summary>
public class ModelTests : IClassFixture<ShaleServerFixture>
{
    private readonly ShaleServerFixture _server;

    public ModelTests(ShaleServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public async Task TwoEntriesExportAsTwoModelAssetsWithOneCompleteVersionAndOneRootNodeEach()
    {
        var tab = await ModelTab.OpenAsync(_server);
        // Each AddSelection returns the entry appended last to the shared list: the chair holds
        // the first two meshes and the table the other two.
        var chair = tab.AddSelection("Seat", "Back");
        var table = tab.AddSelection("Top", "Leg");

        var result = await tab.ExportAsync();

        Assert.True(result.Success, result.Error);
        Assert.Equal(2, result.EntryResults.Count);
        // The duplicates made for the export are gone and the user's last selection is back.
        Assert.Equal(4, tab.Doc.Objects.GetObjectList(ObjectType.AnyObject).Count());
        // The restored selection is the table's because its entry was added last; the comparison
        // is ordered, so it relies on the document returning the selected objects in ObjectIds
        // order.
        Assert.Equal(table.ObjectIds, tab.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        // Each entry gets an asset of its own, even though both belong to one export run.
        Assert.NotEqual(result.EntryResults[0].AssetId, result.EntryResults[1].AssetId);
        // Pairs each entry with the node names its GLB must hold, in selection order.
        foreach (var (entry, names) in new[] { (chair, new[] { "Seat", "Back" }), (table, new[] { "Top", "Leg" }) })
        {
            var r = result.EntryResults.Single(e => e.Entry == entry);
            Assert.True(r.Success && !r.Skipped, r.Error);
            var asset = await tab.Projects.GetAssetAsync(r.AssetId);
            // The asset is typed "model", is named after the entry's display name, and sits in the
            // signed-in session's active project.
            Assert.Equal(("model", entry.DisplayName, tab.Projects.ActiveProject.Id), (asset.AssetType, asset.Name, asset.ProjectId));
            // Assert.Single proves a first export leaves exactly one version; it must be number 1
            // and carry the id and hash the export reported.
            var version = Assert.Single(await tab.Projects.GetAssetVersionsAsync(r.AssetId));
            Assert.Equal((r.VersionId, 1, r.ContentHash), (version.Id, version.Number, version.Hash));
            // Every object of the entry is tagged in the document with the asset, version and
            // hash. The next export uses these tags to find the asset again.
            Assert.All(entry.ObjectIds, id => Assert.Equal(
                new ShaleModelObjectTag(r.AssetId, r.VersionId, r.ContentHash),
                ShaleModelObjectTagger.ReadTag(tab.Doc.Objects.Find(id))));

            var glb = await tab.FetchAsync(asset, version);
            // Hashing the downloaded bytes again ties the stored file to the hash reported for the
            // version.
            Assert.Equal(r.ContentHash, ShaleHash.ContentHash(glb));
            Assert.True(ShaleGlbContainer.TryParse(glb, out _, out var root, out _));
            var nodes = root["nodes"]!.AsArray();
            // The scene has exactly one top-level node, the index of the root the export adds
            // above the objects.
            var top = nodes[Assert.Single(ShaleGlbContainer.ResolveSceneNodes(root, out _))!.GetValue<int>()]!;
            Assert.Equal("ShaleExportRoot", (string)top["name"]);
            // The root's children are resolved from node indices and must be named after the
            // objects, in selection order.
            var children = top["children"]!.AsArray().Select(i => nodes[i!.GetValue<int>()]!).ToList();
            Assert.Equal(names, children.Select(c => (string)c["name"]));
            // Recentred: the box of all positions has its centre at the origin.
            var accessors = children.Select(c => root["accessors"]![(int)root["meshes"]![(int)c["mesh"]!]!["primitives"]![0]!["attributes"]!["POSITION"]!]!).ToList();
            for (var k = 0; k < 3; k++)
            {
                // A box centred on the origin has min plus max equal to zero on each axis. The
                // chair spans x 0 to 4 (Seat 0..1, Back 3..4), so after recentring it spans -2..2
                // and the sum is 0. The 4 is the decimal precision of the comparison.
                Assert.Equal(0, accessors.Min(a => (double)a["min"]![k]!) + accessors.Max(a => (double)a["max"]![k]!), 4);
            }
        }
    }

    [Fact]
    public async Task ASecondExportWithNothingChangedUploadsNothingAndAChangeAddsAVersionToTheTaggedAsset()
    {
        var tab = await ModelTab.OpenAsync(_server);
        var entry = tab.AddSelection("Seat", "Back");
        // The first export creates the asset and its version 1.
        var first = (await tab.ExportAsync()).EntryResults.Single();

        // Nothing in the document changed, so this entry must come back Skipped, with the same
        // asset, version and hash, and without a second upload.
        var second = (await tab.ExportAsync()).EntryResults.Single();

        Assert.True(second.Success && second.Skipped, second.Error);
        Assert.Equal((first.AssetId, first.VersionId, first.ContentHash), (second.AssetId, second.VersionId, second.ContentHash));
        Assert.Single(await tab.Projects.GetAssetVersionsAsync(first.AssetId));

        // ObjectIds[1] is the Back mesh.
        var back = tab.Doc.Objects.Find(entry.ObjectIds[1]);
        // Moving Back by one unit along Z changes the geometry and so the content hash.
        tab.Doc.Objects.Transform(back, Transform.Translation(new Vector3d(0, 0, 1)), deleteOriginal: true);
        // The changed entry is exported again; it must reuse the tagged asset rather than create a
        // new one.
        var third = (await tab.ExportAsync()).EntryResults.Single();

        Assert.True(third.Success && !third.Skipped, third.Error);
        Assert.Equal(first.AssetId, third.AssetId);
        // Order() makes the check independent of the order the server lists versions in; the
        // result must be versions 1 and 2.
        Assert.Equal(new[] { 1, 2 }, (await tab.Projects.GetAssetVersionsAsync(first.AssetId)).Select(v => v.Number).Order());
        // The moved object's tag now names the new version.
        Assert.Equal(third.VersionId, ShaleModelObjectTagger.ReadTag(back).VersionId);
    }

    [Fact]
    public async Task AnEntryWhoseObjectsWereDeletedFailsWithItsMessageAndTheOthersStillExport()
    {
        var tab = await ModelTab.OpenAsync(_server);
        var gone = tab.AddSelection("Seat", "Back");
        tab.AddSelection("Top");
        // Deleting both objects leaves the entry holding ids that no longer exist in the document.
        foreach (var id in gone.ObjectIds) tab.Doc.Objects.Delete(id, quiet: true);

        var result = await tab.ExportAsync();

        var failed = result.EntryResults.Single(r => r.Entry == gone);
        Assert.False(failed.Success);
        // The failure stays inside this entry, with the GLB export's message and no asset id,
        // while the run as a whole goes on.
        Assert.StartsWith("Export to GLB failed (temp path: ", failed.Error);
        Assert.Equal(string.Empty, failed.AssetId);
        // The remaining single-object entry still exports.
        Assert.True(result.EntryResults.Single(r => r.Entry != gone).Success);
    }

    [Fact]
    public async Task TheExportButtonStaysOffWhileAnExportRunsEvenWhenTheListChanges()
    {
        var tab = await ModelTab.OpenAsync(_server);
        tab.AddSelection("Seat");
        // The view is shown in a window because PerformClick has no effect on a button that is not
        // shown.
        var button = tab.ShowExportButton();
        // Nullable so that a callback that never ran leaves null, and Assert.False(null) then
        // fails.
        bool? enabledMidExport = null;
        // Remembers the host's active document so it can be put back after the click.
        var active = EtoUi.Run(() => RhinoDoc.ActiveDoc);
        EtoUi.Run(() =>
        {
            // The test document is made active for the click; the host's document is restored once
            // the export has ended.
            RhinoDoc.ActiveDoc = tab.Doc;
            button.PerformClick();
            // Runs at the export's first await, the upload.
            Application.Instance.AsyncInvoke(() =>
            {
                // Adding an entry during the run changes the list; the button must still read
                // disabled at this moment.
                tab.List.AddFromSelection(new[] { Guid.NewGuid() }, "Added meanwhile");
                enabledMidExport = button.Enabled;
            });
        });

        // Polls up to 200 times at 50 ms, about ten seconds, for the button to come back on, which
        // marks the end of the export.
        for (var wait = 0; !EtoUi.Run(() => button.Enabled) && wait < 200; wait++) await Task.Delay(50);
        EtoUi.Run(() =>
        {
            RhinoDoc.ActiveDoc = active;
            button.ParentWindow.Close();
        });
        // Off during the run and back on afterwards.
        Assert.False(enabledMidExport);
        Assert.True(EtoUi.Run(() => button.Enabled));
    }

    [Theory]
    // Two top-level nodes of the default scene (no "scene": scene 0) go under one new root.
    [InlineData("{\"scenes\":[{\"nodes\":[0,1]}],\"nodes\":[{\"name\":\"A\"},{\"name\":\"B\"}]}", 2, 0)]
    // Only the scene that "scene" names is wrapped.
    [InlineData("{\"scene\":1,\"scenes\":[{\"nodes\":[0]},{\"nodes\":[1,2]}],\"nodes\":[{},{},{}]}", 2, 1)]
    // One top-level node, none, a scene without a node list, a scene out of range, no node array,
    // or bytes too short for a GLB: the bytes come back as they were.
    [InlineData("{\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{}]}", 1, -1)]
    [InlineData("{\"scenes\":[{\"nodes\":[]}],\"nodes\":[]}", 0, -1)]
    [InlineData("{\"scenes\":[{}],\"nodes\":[{}]}", 0, -1)]
    [InlineData("{\"scene\":3,\"scenes\":[{\"nodes\":[0,1]}],\"nodes\":[{},{}]}", 0, -1)]
    [InlineData("{\"scenes\":[{\"nodes\":[0,1]}]}", 2, -1)]
    [InlineData(null, 0, -1)]
    public void RootGroupRewriterWrapsTheSceneTopLevelNodesUnderOneRootNode(string json, int topLevelCount, int wrappedScene)
    {
        // A trailing chunk that the rewriter must copy unchanged: a four-byte little-endian length
        // of 8, a four-byte type word, then eight payload bytes.
        var bin = new byte[] { 8, 0, 0, 0, 0x42, 0x49, 0x4E, 0, 1, 2, 3, 4, 5, 6, 7, 8 };
        // A null case gives only 12 bytes, the size of a GLB header with no chunk after it.
        var glb = json == null ? new byte[12] : Glb(json, bin);

        // count is the number of top-level nodes found in the chosen scene, reported even when
        // nothing is rewritten. The case with no node array still reports 2.
        var rewritten = ShaleGlbRootGroupRewriter.Rewrite(glb, out var count);

        Assert.Equal(topLevelCount, count);
        if (wrappedScene < 0)
        {
            // Assert.Same requires the very array that was passed in, not an equal copy.
            Assert.Same(glb, rewritten);
            return;
        }
        // The container: version kept, total length in the header, JSON padded to four bytes,
        // the binary chunk after it unchanged.
        Assert.True(ShaleGlbContainer.TryParse(rewritten, out var version, out var root, out var rest));
        Assert.Equal(2u, version);
        // The header's total-length word at offset 8 must match the new array's length.
        Assert.Equal(rewritten.Length, BitConverter.ToInt32(rewritten, 8));
        // The JSON chunk length at offset 12 must be a multiple of four after the rewrite.
        Assert.Equal(0, BitConverter.ToInt32(rewritten, 12) % 4);
        Assert.Equal(bin, rest);
        var before = JsonNode.Parse(json)!;
        var nodes = root["nodes"]!.AsArray();
        // Exactly one node is appended.
        Assert.Equal(before["nodes"]!.AsArray().Count + 1, nodes.Count);
        // The new root is the last node.
        Assert.Equal("ShaleExportRoot", (string)nodes[^1]!["name"]);
        // Its children are the wrapped scene's former top-level list, in the same order.
        Assert.Equal(before["scenes"]![wrappedScene]!["nodes"]!.ToJsonString(), nodes[^1]!["children"]!.ToJsonString());
        // Only the wrapped scene changes. In the second case, three nodes make the new root index
        // 3, so scene 1 becomes [3] and scene 0 stays [0].
        for (var s = 0; s < before["scenes"]!.AsArray().Count; s++)
        {
            Assert.Equal(
                s == wrappedScene ? $"[{nodes.Count - 1}]" : before["scenes"]![s]!["nodes"]!.ToJsonString(),
                root["scenes"]![s]!["nodes"]!.ToJsonString());
        }
    }

    /// <summary>
    /// Lays out a GLB by hand. The 12-byte header holds the magic, version 2 and the total length.
    /// The JSON chunk's length and type words follow at offsets 12 and 16, the JSON text starts at
    /// 20, and rest is appended as given. The JSON is not padded here, so "{}" with the 16-byte
    /// chunk gives 38 bytes.
    /// </summary>
    private static byte[] Glb(string json, byte[] rest)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var glb = new byte[20 + body.Length + rest.Length];
        Encoding.ASCII.GetBytes("glTF").CopyTo(glb, 0);
        BitConverter.GetBytes(2u).CopyTo(glb, 4);
        BitConverter.GetBytes((uint)glb.Length).CopyTo(glb, 8);
        BitConverter.GetBytes((uint)body.Length).CopyTo(glb, 12);
        BitConverter.GetBytes(0x4E4F534Au).CopyTo(glb, 16);
        body.CopyTo(glb, 20);
        rest.CopyTo(glb, 20 + body.Length);
        return glb;
    }

    /// <summary>
    /// The Model tab as the plug-in holds it: ShaleSession.Instance signed in, the project session's
    /// active project, the shared export list (emptied first), the Model view, and a new document
    /// with four small meshes.
    /// </summary>
    private sealed class ModelTab
    {
        /// <summary>
        /// Created on the UI thread in OpenAsync; AddSelection presses its cards and
        /// ShowExportButton puts it in a window.
        /// </summary>
        private ShaleModelView _view;

        public ShaleProjectSession Projects { get; private set; }

        /// <summary>
        /// A process-wide singleton, which is why OpenAsync clears it before each test.
        /// </summary>
        public ShaleModelExportSession List => ShaleModelExportSession.Instance;

        public RhinoDoc Doc { get; } = NewDocument();

        public static async Task<ModelTab> OpenAsync(ShaleServerFixture server)
        {
            // The fixture signs the plug-in in on the personal workspace; its project session
            // supplies the ActiveProject that the export and the assertions use.
            var tab = new ModelTab { Projects = await server.SignInPluginAsync("Ada Lovelace's Workspace") };
            EtoUi.Run(() =>
            {
                // Cleared before the view is built, so the view starts from an empty list.
                tab.List.Clear();
                tab._view = new ShaleModelView();
            });
            var x = 0;
            // Four tetrahedra at x = 0, 3, 6 and 9, named Seat, Back, Top and Leg; each spans one
            // unit, so they never overlap.
            foreach (var name in new[] { "Seat", "Back", "Top", "Leg" }) tab.AddTetrahedron(name, x++ * 3);
            return tab;
        }

        /// <summary>A document of its own; the host's stays the active one, which other tests' views read.</summary>
        private static RhinoDoc NewDocument()
        {
            // Reads PluginHost.Instance only for its side effect, before any document is created;
            // the value is discarded.
            _ = PluginHost.Instance;
            var active = RhinoDoc.ActiveDoc;
            var doc = RhinoDoc.Create();
            RhinoDoc.ActiveDoc = active;
            return doc;
        }

        /// <summary>The host's SelName, then the Model view's "Add selection to export list" with this document active.</summary>
        public ShaleMarkedExportEntry AddSelection(params string[] names) => EtoUi.Run(() =>
        {
            // The test document is active only for this action; the finally block puts the host's
            // document back even if pressing the card throws.
            var active = RhinoDoc.ActiveDoc;
            RhinoDoc.ActiveDoc = Doc;
            try
            {
                // Clears any earlier selection so only the named objects end up selected.
                Doc.Objects.UnselectAll();
                // Matches by object name, so all objects sharing a listed name would be selected.
                foreach (var o in Doc.Objects.GetObjectList(ObjectType.AnyObject).Where(o => names.Contains(o.Attributes.Name))) Doc.Objects.Select(o.Id);
                EtoUi.PressCard(_view, "Add selection to export list");
                // Relies on the card appending exactly one entry at the end of the list.
                return List.MarkedEntries[^1];
            }
            finally
            {
                RhinoDoc.ActiveDoc = active;
            }
        });

        /// <summary>The Model view's "Export Models" button, the view shown in a window (PerformClick does nothing on a button not shown).</summary>
        public Button ShowExportButton() => EtoUi.Run(() =>
        {
            new Form { Content = _view }.Show();
            // Single throws if the view has no "Export Models" button or has more than one.
            return _view.Children.OfType<Button>().Single(b => b.Text == "Export Models");
        });

        /// <summary>"Export Models", with the backends the Model view hands it.</summary>
        public Task<ShaleModelExportResult> ExportAsync() =>
            EtoUi.Run(() => ShaleMarkedModelExport.ExportAsync(Doc, new ShaleHttpProjectBackend(ShaleHttpClient.UploadTransport),
                ShaleVersionUploader.Create(ShaleHttpClient.UploadTransport)));

        /// <summary>
        /// Storage paths are project/asset/version/file under the version's organisation, read with
        /// the signed-in session.
        /// </summary>
        public Task<byte[]> FetchAsync(ShaleAsset asset, ShaleVersion version) =>
            new ShaleHttpClient(new HttpClient()).FetchStorageBytesAsync(ShaleSession.Instance.Credentials.ServerUrl, ShaleSession.Instance.Credentials.SessionId,
                version.OrganisationId, $"{asset.ProjectId}/{asset.Id}/{version.Id}/{version.File}");

        /// <summary>
        /// Four vertices at a unit corner and four triangles closing them into a solid spanning
        /// x..x+1, 0..1 and 0..1.
        /// </summary>
        private void AddTetrahedron(string name, double x)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(x, 0, 0);
            mesh.Vertices.Add(x + 1, 0, 0);
            mesh.Vertices.Add(x, 1, 0);
            mesh.Vertices.Add(x, 0, 1);
            mesh.Faces.AddFace(0, 2, 1);
            mesh.Faces.AddFace(0, 1, 3);
            mesh.Faces.AddFace(0, 3, 2);
            mesh.Faces.AddFace(1, 2, 3);
            Doc.Objects.Add(mesh, new ObjectAttributes { Name = name });
        }
    }
}
