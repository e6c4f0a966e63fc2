/*
 * Drives the Capture tab end to end inside the Rhino host and against the shared test server, then
 * checks the export's building blocks on their own. Tests that touch the document or Eto controls
 * run inside EtoUi.Run, press cards and buttons on a ShaleCaptureView, and read results back from
 * ShaleCaptureSession.Instance, ShaleLogSession.Instance and the server's storage.
 * ShaleCaptureSession.Instance, the active document and the log are shared by every test, so each
 * test works only with what it added, and NextLogLine must be subscribed before the click whose
 * outcome it waits for. The Exr helpers at the end parse the written OpenEXR files, so channel
 * data can be checked byte by byte.
 */
using System.Text;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Auth;
using ShalePlugin.Capture;
using ShalePlugin.Capture.Views;
using ShalePlugin.Core;
using ShalePlugin.Dashboard;
using ShalePlugin.Model;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using ShalePlugin.Upload;
using Xunit;

namespace ShalePlugin.Tests;

/// <summary>
/// The Capture tab's jobs through its own view, ShaleCaptureView, signed in to the server, then the
/// rules the export rests on.
/// </summary>
public class CaptureTests : IClassFixture<ShaleServerFixture>
{
    /// <summary>
    /// One fixture per test class, given by IClassFixture, and used by the async tests to sign the
    /// plugin in.
    /// </summary>
    private readonly ShaleServerFixture _server;

    public CaptureTests(ShaleServerFixture server)
    {
        _server = server;
        // Reading the property makes whatever its getter sets up happen before any test body runs.
        _ = PluginHost.Instance;
    }

    // ---- jobs ----

    [Fact]
    public async Task CamerasAtViewportAndSelectionComeBackFromTheDocumentWithTheirRig()
    {
        // Signs in and selects the workspace, project and asset by name; the returned projects
        // service is not needed here.
        await _server.SignInPluginAsync("Studio North", "Harbour Pavilion", "Pavilion Interior");
        // All document and control work happens inside EtoUi.Run, which hands the tuple back to
        // the test thread.
        var (added, cameraLocation, rig, restored) = EtoUi.Run(() =>
        {
            // The view reads the active document.
            var doc = RhinoDoc.ActiveDoc;
            // A 2-unit box with its corner at (20, 20, 0) has its centre at (21, 21, 1), where the
            // selection camera is expected below.
            var box = AddBox(doc, "SelectedBox", new Point3d(20, 20, 0), 2);
            var view = new ShaleCaptureView();
            // Earlier tests leave markers in the shared session, so this snapshot lets Except keep
            // only what this test adds.
            var before = ShaleCaptureSession.Instance.CachedMarkers.ToList();
            EtoUi.PressCard(view, "Camera at Viewport");
            // Only the box is selected, so Camera at Selection is placed from the box alone.
            doc.Objects.UnselectAll();
            doc.Objects.Select(box.Id);
            EtoUi.PressCard(view, "Camera at Selection");
            // With nothing selected, the grid is expected centred on the viewport camera, as the
            // (1, 1, 0) check below shows.
            doc.Objects.UnselectAll();
            EtoUi.PressCard(view, "Add Grid");
            // Expected to hold 1 viewport camera, then 1 selection camera, then the nine grid
            // nodes, in the order they were added.
            var markers = ShaleCaptureSession.Instance.CachedMarkers.Except(before).ToList();
            // A new view rebuilds the session from the document's tags.
            _ = new ShaleCaptureView();
            // The rig just added is the last one in CachedGridRigs, and the markers are read after
            // the second view rebuilt the session.
            return (markers, doc.Views.ActiveView.ActiveViewport.CameraLocation, ShaleCaptureSession.Instance.CachedGridRigs[^1],
                ShaleCaptureSession.Instance.CachedMarkers.Select(Identity).ToList());
        });

        // 11 = one viewport camera + one selection camera + a 3 x 3 x 1 grid of 9 nodes.
        Assert.Equal(11, added.Count);
        // Loose cameras carry no GroupId.
        Assert.Equal((cameraLocation, null), (added[0].Position, added[0].GroupId));
        Assert.Equal((new Point3d(21, 21, 1), null), (added[1].Position, added[1].GroupId));
        var nodes = added.Skip(2).ToList();
        // Every grid node carries its rig's id, type and name and the rig's 3, 3, 1 dimensions.
        Assert.All(nodes, n => Assert.Equal((rig.Id, ShaleCaptureGroupType.Grid, rig.Name, 3, 3, 1),
            (n.GroupId.Value, n.GroupType.Value, n.GroupName, n.GroupDimensionU.Value, n.GroupDimensionV.Value, n.GroupDimensionW.Value)));
        // In a 3 x 3 x 1 grid, index (1, 1, 0) is the middle node, so that node sits on the
        // camera.
        Assert.Equal(cameraLocation, nodes.Single(n => (n.IndiceU, n.IndiceV, n.IndiceW) == (1, 1, 0)).Position);
        // Identity is a value tuple, so a restored marker must match on every field it lists, not
        // be the same object.
        Assert.All(added, m => Assert.Contains(Identity(m), restored));
    }

    [Fact]
    public void GridNodesFollowTheAnchorWhenItIsMovedAndTurned()
    {
        var (placed, moved, resized) = EtoUi.Run(() =>
        {
            var doc = PluginHost.Doc;
            // The anchor is placed at (10, 0, 0) with no rotation; nodes are laid out around it.
            var anchorId = ShaleCaptureGridAnchor.Insert(doc, new Point3d(10, 0, 0), 0, "ShaleGrid_T");
            // 2 meters in model units; the expected points below take this as 2, the value it has
            // in a meters document.
            var spacing = 2 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // Offsets depend only on counts and spacing; the anchor's transform is read again from
            // the document on every call, so moving the anchor moves the nodes.
            IReadOnlyList<ShaleCaptureGridRigBuilder.GridNodeWorldPosition> Nodes(int x, int y, int z, double s) =>
                ShaleCaptureGridRigBuilder.ApplyAnchorTransform(
                    ShaleCaptureGridRigBuilder.ComputeNodeOffsets(x, y, z, s), ShaleCaptureGridAnchor.ReadTransform(doc, anchorId));

            var before = Nodes(3, 3, 1, spacing);
            // Transforms compose right to left: a quarter turn about Z through the anchor, then a
            // shift of 5 along Y, which puts the anchor at (10, 5, 0).
            var turn = Transform.Translation(new Vector3d(0, 5, 0)) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, new Point3d(10, 0, 0));
            doc.Objects.Transform(doc.Objects.Find(anchorId), turn, true);
            // Before and after the move use the 3 x 3 x 1 layout; the last call is a 2 x 1 x 1
            // grid spaced 4 under the moved anchor.
            return (before, Nodes(3, 3, 1, spacing), Nodes(2, 1, 1, 4));
        });

        // 3 x 3 x 1 = 9 nodes.
        Assert.Equal(9, placed.Count);
        // The grid is centred on the anchor: node (0, 0, 0) is at local (-2, -2), so (10 - 2, 0 -
        // 2, 0) = (8, -2, 0).
        Assert.Equal((0, 0, 0, new Point3d(8, -2, 0)), (placed[0].U, placed[0].V, placed[0].W, placed[0].WorldPosition));
        // U varies fastest, so the second node is (1, 0, 0).
        Assert.Equal((1, 0, 0), (placed[1].U, placed[1].V, placed[1].W));
        // Node (2, 2, 0) is at local (2, 2), giving (12, 2, 0).
        Assert.Equal(new Point3d(12, 2, 0), placed[8].WorldPosition);
        // Local (-2, -2) turned a quarter about Z is (2, -2), then moved to the anchor at (10, 5).
        AssertNear(new Point3d(12, 3, 0), moved[0].WorldPosition);
        // Local (2, 2) turned a quarter about Z is (-2, 2); at the anchor (10, 5) that is (8, 7,
        // 0). AssertNear absorbs the rounding the rotation leaves.
        AssertNear(new Point3d(8, 7, 0), moved[8].WorldPosition);
        // A 2 x 1 x 1 grid has two nodes.
        Assert.Equal(2, resized.Count);
        // Spacing 4 puts the two nodes at local (-2, 0) and (2, 0); turned a quarter they become
        // (0, -2) and (0, 2), which at the anchor give (10, 3) and (10, 7).
        AssertNear(new Point3d(10, 3, 0), resized[0].WorldPosition);
        AssertNear(new Point3d(10, 7, 0), resized[1].WorldPosition);
    }

    [Fact]
    public void SplineNodesSitAtEqualLengthsAndTheCurveFollowsADraggedNode()
    {
        var (nodes, refitted) = EtoUi.Run(() =>
        {
            var doc = PluginHost.Doc;
            var centre = new Point3d(0, 30, 2);
            // Half the line's length, 1 meter in model units; the Y values asserted below assume
            // it is 1.
            var half = 1 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            var curveId = doc.Objects.AddCurve(new LineCurve(centre - new Vector3d(0, half, 0), centre + new Vector3d(0, half, 0)), new ObjectAttributes());
            // Five samples at equal arc lengths, both ends included: Y = 29, 29.5, 30, 30.5, 31.
            var placed = ShaleCaptureSplineRigBuilder.ResampleAlongCurve((Curve)doc.Objects.Find(curveId).Geometry, 5).ToArray();

            // A copy, so placed keeps the first sampling while one point is moved.
            var dragged = placed.ToArray();
            dragged[2] = centre + new Vector3d(0.5, 0, 0);
            // A degree-3 curve interpolated through the five points replaces the geometry under
            // the same id, as dragging a node would.
            doc.Objects.Replace(curveId, Curve.CreateInterpolatedCurve(dragged, 3, CurveKnotStyle.Uniform, Vector3d.Unset, Vector3d.Unset));
            return (placed, ShaleCaptureSplineRigBuilder.ResampleAlongCurve((Curve)doc.Objects.Find(curveId).Geometry, 5));
        });

        Assert.Equal(new[] { 29.0, 29.5, 30.0, 30.5, 31.0 }, nodes.Select(p => p.Y));
        // The refitted curve runs through the dragged node, which is halfway along it by symmetry.
        AssertNear(nodes[0], refitted[0]);
        AssertNear(new Point3d(0.5, 30, 2), refitted[2]);
        AssertNear(nodes[4], refitted[4]);
    }

    [Fact]
    public void RenderQueueSelectsRowsAndRemovesARigWithItsNodes()
    {
        // A fresh session rather than Instance, so no document or state from other tests is
        // involved.
        var session = new ShaleCaptureSession();
        var rigId = Guid.NewGuid();
        var loose = Marker("Capture_001", new Point3d(0, 0, 0));
        // Three nodes of one rig at U = 0, 1, 2; Marker gives them dimensions 3, 3, 1.
        var nodes = Enumerable.Range(0, 3)
            .Select(u => Marker($"Grid_{u}_0_0", new Point3d(u, 0, 0), rigId, ShaleCaptureGroupType.Grid, u, 3)).ToList();
        session.AddMarker(loose);
        nodes.ForEach(session.AddMarker);
        session.AddGridRig(new ShaleCaptureGridRig(rigId, Guid.NewGuid(), "Grid", 1, 3, 1, 1));

        // The assertions show that a rig's row still counts as selected while any of its nodes is:
        // with node 2 still selected, every row is selected.
        session.SetSelected(nodes[0].Id, false);
        session.SetSelected(nodes[1].Id, false);
        Assert.True(ShaleCaptureRenderQueueRows.AllRowsSelected(session.CachedMarkers));
        // A grid node's row id is its rig's id, so all of a rig's nodes share one row.
        Assert.Equal(rigId, ShaleCaptureRenderQueueRows.RowIdFor(nodes[2]));
        session.SetSelected(nodes[2].Id, false);
        Assert.False(ShaleCaptureRenderQueueRows.AllRowsSelected(session.CachedMarkers));

        foreach (var marker in session.CachedMarkers) session.SetSelected(marker.Id, true);
        // The loose camera plus the three nodes.
        Assert.Equal(4, session.CachedMarkers.Count(m => m.Selected));

        // ToList takes a snapshot first, because Remove changes CachedMarkers during the loop.
        foreach (var member in session.CachedMarkers.Where(m => m.GroupId == rigId).ToList()) session.Remove(member.Id);
        // The rig entry is removed by a separate call; both lists must end empty.
        session.RemoveGridRig(rigId);
        session.Remove(loose.Id);
        Assert.Empty(session.CachedMarkers);
        Assert.Empty(session.CachedGridRigs);
    }

    [Fact]
    public void MarkerDisplayStyleIsKeptInThePluginSettings()
    {
        // The store keeps the style in the plugin's persistent settings.
        var store = new RhinoSettingsCaptureRigWireframeStyleStore(PluginHost.Instance);
        // Line thickness 4 and marker radius 12; the middle value is left null and is not checked.
        new ShaleCaptureRigWireframeStyleSession(store).SetStyle(new ShaleCaptureRigWireframeStyle(4, null, 12f));

        // A new session over a new store must read the values back from the settings, not from
        // memory.
        var reloaded = new ShaleCaptureRigWireframeStyleSession(new RhinoSettingsCaptureRigWireframeStyleStore(PluginHost.Instance)).Style;
        Assert.Equal((4, 12f), (reloaded.LineThicknessPixels, reloaded.MarkerRadiusPixels));
        // The style lives in a child section named CaptureRigWireframeStyle; reading with a
        // default of 0 and getting 4 shows the value was actually written.
        Assert.True(PluginHost.Instance.Settings.TryGetChild("CaptureRigWireframeStyle", out var section));
        Assert.Equal(4, section.GetInteger("LineThicknessPixels", 0));
    }

    [Theory]
    [InlineData(ShaleCaptureExportFormat.Ktx2)]
    [InlineData(ShaleCaptureExportFormat.Jpg)]
    public async Task GridRigExportedAt2KLandsTheAssetsNextVersion(ShaleCaptureExportFormat format)
    {
        var projects = await _server.SignInPluginAsync("Studio North", "Harbour Pavilion", "Pavilion Interior");
        var (project, asset) = (projects.ActiveProject, projects.ActiveAsset);
        // A model asset and its first version, used to tag the box so that it is recorded as an
        // embedded model.
        var model = (await projects.GetProjectAssetsAsync("model")).Single(a => a.Name == "Lounge Chair");
        var modelVersion = (await projects.GetAssetVersionsAsync(model.Id))[0];
        // The export must publish exactly the next version number.
        var numberBefore = asset.LatestVersion;
        // Subscribed before the click, so the outcome line cannot be missed.
        var exported = NextLogLine("Export ");
        var (view, box, rig) = EtoUi.Run(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            var opened = OpenView(format);
            EtoUi.PressCard(opened, "Add Grid");
            // A 2 x 1 grid, so the export renders two nodes.
            Stepper(opened, "X").Value = 2;
            Stepper(opened, "Y").Value = 1;
            // In front of the grid's two nodes, which sit either side of the viewport's camera.
            var added = AddBox(doc, "CaptureBox", doc.Views.ActiveView.ActiveViewport.CameraLocation + new Vector3d(-1, 4, -1), 2);
            // Tags the box with the model's id and version, which makes the export list the model
            // as embedded (checked near the end).
            ShaleModelObjectTagger.WriteTag(doc, added, new ShaleModelObjectTag(model.Id, modelVersion.Id, "hash"));
            // The click only starts the export; its outcome is awaited outside EtoUi.Run.
            ExportButton(opened).PerformClick();
            return (opened, added, ShaleCaptureSession.Instance.CachedGridRigs[^1]);
        });

        var line = await exported;
        // Exactly one version numbered one above the previous latest.
        var version = (await projects.GetAssetVersionsAsync(asset.Id)).Single(v => v.Number == numberBefore + 1);
        Assert.Equal($"Export complete: 2 marker(s) uploaded (version {version.Id}).", line);
        Assert.Equal(version.Number, asset.LatestVersion);
        // A finished export leaves no resume state behind.
        Assert.Null(new ShaleCaptureResumeStore().Load(asset.Id));

        var storage = Storage(asset, project, version.Id);
        using var manifest = JsonDocument.Parse(await storage(version.Manifest));
        var root = manifest.RootElement;
        // 2K means a 2048 x 1024 panorama cut into 256-pixel tiles, with cryptomatte turned on.
        Assert.Equal((2048, 1024, 256, true), (root.GetProperty("capture").GetProperty("width").GetInt32(),
            root.GetProperty("capture").GetProperty("height").GetInt32(), root.GetProperty("capture").GetProperty("tileSize").GetInt32(),
            root.GetProperty("capture").GetProperty("cryptomatte").GetBoolean()));
        Assert.Equal(format.ToManifestString(), root.GetProperty("export").GetProperty("tileFormat").GetString());
        var grid = root.GetProperty("grids").EnumerateArray().Single();
        Assert.Equal(("grid_0", rig.Name, 2), (grid.GetProperty("path").GetString(), grid.GetProperty("name").GetString(),
            grid.GetProperty("dimension").GetProperty("u").GetInt32()));
        // The grid's map image, named in the manifest, is stored under grid_0.
        AssertStartsWith(Jpeg, await storage($"grid_0/{grid.GetProperty("mapName").GetString()}"));

        // Nodes are listed in U order, so a node's position in the list equals its U index.
        foreach (var (node, u) in grid.GetProperty("nodes").EnumerateArray().Select((n, i) => (n, i)))
        {
            Assert.Equal(u, node.GetProperty("indice").GetProperty("u").GetInt32());
            var hash = node.GetProperty("tileHash").GetString();
            var folder = $"grid_0/{u}_0_0";
            // 2048 / 256 = 8 columns and 1024 / 256 = 4 rows; each tile is named hash_column_row
            // with the format's file extension.
            for (var x = 0; x < 8; x++)
            {
                for (var y = 0; y < 4; y++)
                {
                    var tile = await storage($"{folder}/256/{hash}_{x}_{y}.{format.ToFileExtension()}");
                    AssertStartsWith(format == ShaleCaptureExportFormat.Ktx2 ? Ktx2Identifier : Jpeg, tile);
                }
            }
            // Each node also stores a full image named after its tile hash.
            AssertStartsWith(Jpeg, await storage($"{folder}/{hash}_node.jpg"));
            var cryptomatte = ReadExr(await storage($"{folder}/{hash}_cryptomatte.exr"));
            // The cryptomatte EXR holds exactly one manifest attribute, named
            // cryptomatte/<id>/manifest.
            var manifestKey = cryptomatte.Attributes.Keys.Single(k => k.StartsWith("cryptomatte/") && k.EndsWith("/manifest"));
            // The manifest maps the hex key of the box's object hash to the box's name.
            Assert.Contains($"\"{ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.ObjectHashFloat(box.Id))}\":\"CaptureBox\"",
                Encoding.UTF8.GetString(cryptomatte.Attributes[manifestKey]));
            // Channel R is read as 4-byte unsigned values; the box's node id must appear at some
            // pixel, so the box was actually rendered into the matte.
            Assert.Contains(ShaleMurmurHash3.ObjectNode(box.Id), cryptomatte.Channel("R", 4, b => BitConverter.ToUInt32(b)));
        }

        // The manifest gives the scene graph's storage path, and the graph names the box by the
        // same node hash.
        using var sceneGraph = JsonDocument.Parse(await storage(root.GetProperty("sceneGraphUrl").GetString()));
        Assert.Contains(sceneGraph.RootElement.GetProperty("graph").EnumerateArray(),
            n => n.GetProperty("name").GetString() == "CaptureBox" && n.GetProperty("hash").GetUInt32() == ShaleMurmurHash3.ObjectNode(box.Id));
        Assert.Contains(await projects.GetEmbeddedModelAssetsAsync(asset.Id), a => a.Id == model.Id);
        // Deletes the box and closes the window, so later tests don't see them.
        EtoUi.Run(() =>
        {
            RhinoDoc.ActiveDoc.Objects.Delete(box, true);
            view.ParentWindow.Close();
        });
    }

    [Fact]
    public async Task AnExportCancelledDuringUploadIsDiscardedOrResumedFromTheRecoveryPanel()
    {
        var projects = await _server.SignInPluginAsync("Ada Lovelace's Workspace", "Sketches", "Garden Room");
        var (project, asset) = (projects.ActiveProject, projects.ActiveAsset);
        var numberBefore = asset.LatestVersion;
        // The default store is the same one the view uses, so the recovery state can be checked
        // from here.
        var resumeStore = new ShaleCaptureResumeStore();
        var (view, export, resume, discard) = EtoUi.Run(() =>
        {
            // One viewport camera gives a single marker to export.
            var opened = OpenView(ShaleCaptureExportFormat.Jpg);
            EtoUi.PressCard(opened, "Camera at Viewport");
            return (opened, ExportButton(opened), Button(opened, "Resume Upload"), Button(opened, "Discard"));
        });
        // The recovery panel counts as shown only when every ancestor of the Resume button, up to
        // the view, is visible.
        bool RecoveryShows() => EtoUi.Run(() => resume.Parents.OfType<Control>().TakeWhile(p => p != view).All(p => p.Visible));

        async Task ExportAndCancelDuringUploadAsync()
        {
            // Subscribed before the click so the cancel line is caught.
            var cancelled = NextLogLine("Export ");
            // Set inside the queued callback while the export is running.
            string buttonWhileRunning = null;
            EtoUi.Run(() =>
            {
                export.PerformClick();
                // The render runs on the UI thread, so this second click comes at the export's first
                // await, during the upload.
                Application.Instance.AsyncInvoke(() =>
                {
                    buttonWhileRunning = export.Text;
                    // Resume Upload does nothing while an export runs, so the click after it cancels the export.
                    resume.PerformClick();
                    // The second click on the running export's button cancels it.
                    export.PerformClick();
                });
            });
            // The one marker finished rendering before the cancel, so only the upload was cut
            // short.
            Assert.Equal("Export cancelled (1 of 1 marker(s) completed).", await cancelled);
            Assert.Equal("Cancel render", buttonWhileRunning);
            // A cancel during upload saves state at the UploadPending stage, which is what Resume
            // needs.
            Assert.Equal(ShaleCaptureResumeStage.UploadPending, resumeStore.Load(asset.Id).Stage);
            Assert.True(RecoveryShows());
            // No version is published until an upload completes.
            Assert.Equal(numberBefore, asset.LatestVersion);
        }

        await ExportAndCancelDuringUploadAsync();
        // Again with the recovery panel up.
        await ExportAndCancelDuringUploadAsync();
        // Discard deletes the saved state and hides the panel.
        EtoUi.Run(discard.PerformClick);

        Assert.False(RecoveryShows());
        Assert.Null(resumeStore.Load(asset.Id));

        // A third cancelled run leaves state to resume.
        await ExportAndCancelDuringUploadAsync();
        // Read before resuming, because a successful resume deletes it.
        var state = resumeStore.Load(asset.Id);
        var resumed = NextLogLine("Resume ");
        EtoUi.Run(resume.PerformClick);

        // Resume uploads what was rendered before the cancel, under the same version, rendering
        // nothing again.
        Assert.Equal($"Resume complete (version {state.VersionId}).", await resumed);
        var version = (await projects.GetAssetVersionsAsync(asset.Id)).Single(v => v.Id == state.VersionId);
        // The resumed upload takes the next number and becomes the asset's latest.
        Assert.Equal((numberBefore + 1, numberBefore + 1), (version.Number, asset.LatestVersion));
        Assert.Null(resumeStore.Load(asset.Id));
        Assert.False(RecoveryShows());
        var storage = Storage(asset, project, state.VersionId);
        using var manifest = JsonDocument.Parse(await storage(state.ManifestFileName));
        var hash = manifest.RootElement.GetProperty("grids")[0].GetProperty("nodes")[0].GetProperty("tileHash").GetString();
        // Column 7 is the last of the 8 columns at 2K, so the tile row was uploaded all the way
        // across.
        AssertStartsWith(Jpeg, await storage($"grid_0/0_0_0/256/{hash}_7_0.jpg"));
        EtoUi.Run(view.ParentWindow.Close);
    }

    // ---- rules ----

    [Fact]
    public void MurmurHashAndCryptomatteIdsMatchKnownValues()
    {
        // Empty input with seed 0 hashes to 0, and the seed alone changes the result.
        Assert.Equal(0u, ShaleMurmurHash3.Hash([], 0));
        Assert.Equal(0x514e28b7u, ShaleMurmurHash3.Hash([], 1));
        Assert.Equal(0x248bfa47u, ShaleMurmurHash3.Hash("hello"u8.ToArray(), 0));
        Assert.Equal(0x2e4ff723u, ShaleMurmurHash3.Hash("The quick brown fox jumps over the lazy dog"u8.ToArray(), 0));

        // An exponent of all zeros or all ones gets bit 23 flipped; any other hash keeps its bits.
        Assert.Equal(0x00800001u, ShaleMurmurHash3.HashFloatBits(ShaleMurmurHash3.HashToCryptomatteFloat(0x00000001)));
        // 0x7f800001 has all exponent bits set; flipping bit 23 gives 0x7f000001.
        Assert.Equal(0x7f000001u, ShaleMurmurHash3.HashFloatBits(ShaleMurmurHash3.HashToCryptomatteFloat(0x7f800001)));
        // The hex key is the float's bits as eight lowercase hex digits, here left unchanged.
        Assert.Equal("248bfa47", ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.HashToCryptomatteFloat(0x248bfa47)));
        Assert.Equal(0x2cfa7302u, ShaleMurmurHash3.ObjectNode(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301")));
        // The same id is used for both JSON checks below, so they compare against one known
        // number.
        var edge = new Guid("b9fad67e-4ba9-27c3-ecf4-5ccbfb8a99a2");
        Assert.Equal(0x00eb4c85u, ShaleMurmurHash3.ObjectNode(edge));

        // The scene graph and the embed tags name an object by the same number.
        using var graph = JsonDocument.Parse(ShaleCaptureSceneGraph.BuildSceneGraphJson(
            new Dictionary<string, string> { [ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.ObjectHashFloat(edge))] = "Chair" }));
        // Embed tags are built from (id, version) pairs, and their node field must equal the same
        // number.
        using var tags = JsonDocument.Parse(ShaleCaptureSceneGraph.BuildEmbedTagsJson([(edge, "v1")]));
        Assert.Equal(0x00eb4c85u, graph.RootElement.GetProperty("graph")[0].GetProperty("hash").GetUInt32());
        Assert.Equal(0x00eb4c85u, tags.RootElement[0].GetProperty("node").GetUInt32());
    }

    [Fact]
    public void ExrTileIsWrittenAsUncompressedHalfScanlinesAndReadsBack()
    {
        // 18 floats are 3 x 2 pixels of interleaved RGB; 65504 is the largest finite half, and -1
        // checks the sign.
        float[] rgb = [0, 0.25f, 0.5f, 1, 2, 4, 0.125f, 65504, -1, 3, 0.75f, 0.0625f, 8, 16, 32, 0.5f, 0.5f, 0.5f];
        // Called twice, so that the output can be checked as byte-for-byte repeatable.
        byte[] Write()
        {
            using var stream = new MemoryStream();
            ShaleExrWriter.WriteRgbHalf(stream, 3, 2, rgb);
            return stream.ToArray();
        }

        var bytes = Write();
        var exr = ReadExr(bytes);
        Assert.Equal(bytes, Write());
        Assert.Equal(20000630, BitConverter.ToInt32(bytes, 0));
        // The version word holds 2.
        Assert.Equal(2, BitConverter.ToInt32(bytes, 4));
        // Channels are stored in name order, as OpenEXR requires, so B comes before G before R.
        Assert.Equal(new[] { "B", "G", "R" }, exr.Channels.Select(c => c.Name));
        // Pixel type 1 is half in OpenEXR.
        Assert.All(exr.Channels, c => Assert.Equal(1, c.PixelType));
        Assert.Equal(new byte[] { 0 }, exr.Attributes["compression"]);
        // The data window is xMin, yMin, xMax, yMax inclusive: (0, 0) to (2, 1) is 3 x 2 pixels.
        Assert.Equal(new[] { 0, 0, 2, 1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(exr.Attributes["dataWindow"], i * 4)));
        Assert.Equal(exr.Attributes["dataWindow"], exr.Attributes["displayWindow"]);
        for (var c = 0; c < 3; c++)
        {
            // Each sample is a 2-byte half, converted to float for comparison.
            var channel = exr.Channel("RGB"[c].ToString(), 2, b => (float)BitConverter.ToHalf(b));
            // Channel c of pixel p is rgb[p * 3 + c]; every input value is exact as a half, so the
            // comparison is exact.
            Assert.Equal(Enumerable.Range(0, 6).Select(p => rgb[p * 3 + c]), channel);
        }
    }

    [Fact]
    public void EachStitchedPixelShowsTheCubeFaceItsDirectionPointsInto()
    {
        // A 2:1 panorama, as equirectangular images are.
        const int width = 128, height = 64;
        var (before, after, faces) = EtoUi.Run(() =>
        {
            var viewport = PluginHost.Doc.Views.ActiveView.ActiveViewport;
            // A copy of the camera taken before capture, so it can be compared after.
            var was = new ViewportInfo(viewport);
            // Six 32-pixel cube faces seen from (3, 4, 5).
            var six = ShaleCubeFaceRenderer.CaptureSixFaces(PluginHost.Doc, new Point3d(3, 4, 5), 32);
            return (was, new ViewportInfo(viewport), six);
        });
        // RGBA, 4 bytes per pixel.
        var equirect = new byte[width * height * 4];
        ShaleCubeToEquirectStitcher.Stitch(faces.Select(f => f.Pixels).ToArray(), 32, equirect, width, height);

        Assert.Equal(6, faces.Count);
        Assert.All(faces, f => Assert.Equal((32, 32), (f.Width, f.Height)));
        // Capturing the faces must leave the viewport's camera as it was.
        Assert.Equal((before.CameraLocation, before.CameraDirection, before.Camera35mmLensLength, before.IsPerspectiveProjection),
            (after.CameraLocation, after.CameraDirection, after.Camera35mmLensLength, after.IsPerspectiveProjection));
        // The stand-in's capture colours each pixel (d + 1) * 127.5 from its view direction d.
        byte[] Pixel(int x, int y) => equirect.AsSpan((y * width + x) * 4, 3).ToArray();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Samples at the pixel centre, (x + 0.5) / width, and turns the web-space
                // direction into Rhino's axes.
                var d = ShaleCubeToEquirectStitcher.WebDirectionToRhino(
                    ShalePanoramaProjection.EquirectUVToDirection((x + 0.5) / width, (y + 0.5) / height));
                var expected = new[] { d.X, d.Y, d.Z }.Select(v => (v + 1) * 127.5);
                // A tolerance of 4 either side allows for face sampling and byte rounding.
                Assert.All(Pixel(x, y).Zip(expected), p => Assert.InRange(p.First, p.Second - 4, p.Second + 4));
            }
        }
        Assert.InRange(Pixel(64, 32)[0], 250, 255); // the centre looks along +X
        Assert.InRange(Pixel(96, 32)[1], 0, 5); // three quarters across looks along -Y
        Assert.InRange(Pixel(0, 0)[2], 250, 255); // the top row looks up, +Z
    }

    [Fact]
    public void TilesAreNamedBySizeHashColumnAndRowFromTheBottom()
    {
        const int width = 128, height = 64;
        var rgba = new byte[width * height * 4];
        // Red in the top half and blue in the bottom half, both fully opaque.
        for (var p = 0; p < width * height; p++)
        {
            var top = p / width < height / 2;
            rgba[p * 4] = (byte)(top ? 255 : 0);
            rgba[p * 4 + 2] = (byte)(top ? 0 : 255);
            rgba[p * 4 + 3] = 255;
        }

        var (files, topLeft, bottomLeft, preview) = EtoUi.Run(() =>
        {
            var set = ShaleCaptureTiler.BuildTileSet(rgba, width, height, ShaleCaptureExportFormat.Jpg);
            var hash = ShaleCaptureTiler.ComputeTileHash(rgba, width, height);
            ShaleRgbaImage Decode(string name) => ShaleImageCodec.Decode(set.Single(f => f.FileName == name).Bytes);
            // With 16-pixel tiles there are 4 rows, counted from the bottom, so row 3 is the top:
            // tile 0_3 is top-left and 0_0 is bottom-left.
            return (set, Decode($"16/{hash}_0_3.jpg"), Decode($"16/{hash}_0_0.jpg"), Decode($"{hash}_preview.jpg"));
        });

        var tileHash = ShaleCaptureTiler.ComputeTileHash(rgba, width, height);
        // 128 / 16 = 8 columns x 64 / 16 = 4 rows = 32 tiles, plus the node image and the preview.
        Assert.Equal(34, files.Count);
        var expected = from x in Enumerable.Range(0, 8) from y in Enumerable.Range(0, 4) select $"16/{tileHash}_{x}_{y}.jpg";
        // The 32 tiles come first in no fixed order, so they are sorted before comparing; the node
        // image and then the preview follow in that order.
        Assert.Equal(expected.Order().Append($"{tileHash}_node.jpg").Append($"{tileHash}_preview.jpg"),
            files.Take(32).Select(f => f.FileName).Order().Concat(files.Skip(32).Select(f => f.FileName)));
        Assert.InRange(topLeft.Pixels[0], 200, 255);
        Assert.InRange(bottomLeft.Pixels[2], 200, 255);
        // The preview here is a quarter of the panorama on each side.
        Assert.Equal((32, 16), (preview.Width, preview.Height));
    }

    [Fact]
    public void ManifestListsGridsSplinesAndLooseCamerasWithTheirNodes()
    {
        var gridId = Guid.NewGuid();
        var splineId = Guid.NewGuid();
        // Nodes without u are loose or spline; grid nodes get V = W = 0 and dimensions 2, 1, 1,
        // and grouped nodes are named by the first four hex digits of their group id.
        ShaleCaptureManifestBuilder.NodeInput Node(string name, double x, Guid? group = null, ShaleCaptureGroupType? type = null, int? u = null) => new()
        {
            Name = name, Position = new Point3d(x, 5, 1), TileHash = "h" + name, GroupId = group, GroupType = type, GroupName = group?.ToString("N")[..4],
            IndiceU = u, IndiceV = u == null ? null : 0, IndiceW = u == null ? null : 0,
            GroupDimensionU = u == null ? null : 2, GroupDimensionV = u == null ? null : 1, GroupDimensionW = u == null ? null : 1,
        };
        // Nodes are passed out of order, so the builder's grouping and sorting are what the
        // asserts check.
        var json = ShaleCaptureManifestBuilder.BuildManifestJson("Proj", "Scene",
            [Node("g1", 2, gridId, ShaleCaptureGroupType.Grid, 1), Node("s0", 4, splineId, ShaleCaptureGroupType.Spline),
             Node("g0", 0, gridId, ShaleCaptureGroupType.Grid, 0), Node("loose", 6), Node("s1", 8, splineId, ShaleCaptureGroupType.Spline)],
            4096, 2048, 512, false, new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 2)), "m_minimap.jpg",
            ShaleCaptureExportFormat.Ktx2, "sg_scene_graph.json");

        using var manifest = JsonDocument.Parse(json);
        var root = manifest.RootElement;
        // Ktx2 is written to the manifest as "ktx".
        Assert.Equal(("Proj", "Scene", "ktx", "sg_scene_graph.json"), (root.GetProperty("project").GetString(), root.GetProperty("scene").GetString(),
            root.GetProperty("export").GetProperty("tileFormat").GetString(), root.GetProperty("sceneGraphUrl").GetString()));
        var grids = root.GetProperty("grids").EnumerateArray().ToList();
        // Loose cameras are gathered into a second grid, grid_1, after the real grid.
        Assert.Equal(new[] { "grid_0", "grid_1" }, grids.Select(g => g.GetProperty("path").GetString()));
        // Grid nodes are sorted by U, so g0 comes before g1 despite the input order.
        Assert.Equal(new[] { "hg0", "hg1" }, grids[0].GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("tileHash").GetString()));
        Assert.Equal(2, grids[0].GetProperty("dimension").GetProperty("u").GetInt32());
        // With one loose camera, that grid reports a U dimension of 1.
        Assert.Equal(("loose", 1), (grids[1].GetProperty("name").GetString(), grids[1].GetProperty("dimension").GetProperty("u").GetInt32()));
        var spline = root.GetProperty("splines").EnumerateArray().Single();
        Assert.Equal("spline_0", spline.GetProperty("path").GetString());
        // Spline nodes, which have no indices, keep their input order.
        Assert.Equal(new[] { "hs0", "hs1" }, spline.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("tileHash").GetString()));
        var mapPosition = grids[0].GetProperty("nodes")[1].GetProperty("mapPosition");
        // Node g1 at (2, 5) inside a box from 0 to 10 on X and Y maps to (0.2, 0.5): position
        // scaled over the box's X and Y.
        Assert.Equal((0.2, 0.5), (mapPosition.GetProperty("x").GetDouble(), mapPosition.GetProperty("y").GetDouble()));
        Assert.Equal(("m_minimap.jpg", 2048), (grids[0].GetProperty("mapName").GetString(), root.GetProperty("capture").GetProperty("height").GetInt32()));
    }

    [Fact]
    public async Task ResumeStateRoundTripsAndOnlyAFinishedRenderCanBeResumed()
    {
        // A unique folder, so no state from other runs is found.
        var root = TempFolder();
        var store = new ShaleCaptureResumeStore(root);
        var asset = new ShaleAsset { Id = "asset-r", Name = "Room" };
        var state = new ShaleCaptureResumeState
        {
            VersionId = "v-1", AssetId = asset.Id, Stage = ShaleCaptureResumeStage.Rendering, ExportFormat = ShaleCaptureExportFormat.Ktx2,
            ManifestFileName = "m_environment.json",
            Nodes = [new ShaleCaptureResumeNode { Name = "n", GroupType = ShaleCaptureGroupType.Spline, IndiceU = 2, RelativeOutputDir = "spline_0/0" }],
        };
        // Save writes progress.json in a folder named after the asset id, as read back next.
        store.Save(state);

        var json = File.ReadAllText(Path.Combine(root, asset.Id, "progress.json"));
        // Enums are saved as numbers: Rendering is 0, Ktx2 is 2 and Spline is 1.
        Assert.Contains("\"Stage\":0", json);
        Assert.Contains("\"ExportFormat\":2", json);
        Assert.Contains("\"GroupType\":1", json);
        var loaded = store.Load(asset.Id);
        // ToJson on both sides compares every field of the round trip at once.
        Assert.Equal(state.ToJson(), loaded.ToJson());

        // Only the uploader and the resume store are given.
        var runner = new ShaleCaptureUploadRunner(ShaleVersionUploader.Create(new HttpClient()), null, null, null, null, store);
        // A state still at Rendering is refused.
        var refused = await runner.ResumeUploadAsync(loaded, asset, "http://unused.invalid", "token");
        Assert.False(refused.Success);
        Assert.Contains("never finished rendering", refused.Error);
        // State saved for one asset is refused for an asset with a different id.
        Assert.Contains("doesn't match", (await runner.ResumeUploadAsync(loaded, new ShaleAsset { Id = "other" }, "", "")).Error);

        state.Stage = ShaleCaptureResumeStage.UploadPending;
        store.Save(state);
        // Nothing has been staged yet, so the node's files are missing.
        Assert.False(store.VerifyNodeFilesExist(state));
        // One file staged under the node's output folder, spline_0/0, is enough to pass the check.
        store.StageFile(asset.Id, "spline_0/0/h_node.jpg", [1]);
        Assert.True(store.VerifyNodeFilesExist(store.Load(asset.Id)));
    }

    // ---- driving the view, and helpers ----

    /// <summary>
    /// The Capture tab's view, shown in a window (PerformClick does nothing on a button not shown),
    /// at 2K in the given format. Markers left in the document by earlier tests come back selected
    /// with it, so they are deselected: only what the test adds is exported. An export first
    /// exports the models marked in the Model tab, so entries other tests left there are cleared.
    /// </summary>
    private static ShaleCaptureView OpenView(ShaleCaptureExportFormat format)
    {
        var view = new ShaleCaptureView();
        // Shown in a form, since a click does nothing on a button that isn't shown.
        new Form { Content = view }.Show();
        foreach (var marker in ShaleCaptureSession.Instance.CachedMarkers.ToList()) ShaleCaptureSession.Instance.SetSelected(marker.Id, false);
        ShaleModelExportSession.Instance.Clear();
        Choose(view, ShaleCaptureResolution.Res2K);
        Choose(view, format);
        return view;
    }

    /// <summary>
    /// Picks the only drop-down whose items contain the value, so an enum value chooses between the
    /// resolution and format lists.
    /// </summary>
    private static void Choose(ShaleCaptureView view, object value) =>
        view.Children.OfType<DropDown>().Single(d => d.DataStore.Contains(value)).SelectedValue = value;

    /// <summary>
    /// The stepper sits in the same container as its label.
    /// </summary>
    private static NumericStepper Stepper(ShaleCaptureView view, string label) =>
        view.Children.OfType<Label>().Single(l => l.Text == label).Parent.Children.OfType<NumericStepper>().Single();

    private static Button Button(ShaleCaptureView view, string text) => view.Children.OfType<Button>().Single(b => b.Text == text);

    /// <summary>The footer's button, "Export Version: n" until it runs.</summary>
    private static Button ExportButton(ShaleCaptureView view) => view.Children.OfType<Button>().Single(b => b.Text.StartsWith("Export"));

    /// <summary>
    /// The next line logged that starts with the prefix; "Export " is a run's outcome (complete,
    /// failed or cancelled), not its "Exporting" progress.
    /// </summary>
    private static Task<string> NextLogLine(string prefix)
    {
        var log = ShaleLogSession.Instance;
        // Continuations run asynchronously, so the awaiting test resumes outside the log's event
        // handler.
        var line = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLinesChanged()
        {
            // Only the newest line is checked on each change.
            if (!log.Lines[^1].StartsWith(prefix)) return;
            // Unsubscribes on the first match, so later lines are ignored.
            log.LinesChanged -= OnLinesChanged;
            line.TrySetResult(log.Lines[^1]);
        }
        log.LinesChanged += OnLinesChanged;
        // Fails with a timeout after one minute instead of hanging.
        return line.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// A value tuple of the marker's placement and group fields, leaving out selection and the
    /// second id.
    /// </summary>
    private static object Identity(ShaleCaptureMarker m) =>
        (m.Id, m.Name, m.Position, m.GroupId, m.GroupType, m.GroupName, m.IndiceU, m.IndiceV, m.IndiceW, m.GroupDimensionU, m.GroupDimensionV, m.GroupDimensionW);

    /// <summary>
    /// Each call gives two fresh ids; grouped markers are named Rig, a set u puts V = W = 0, and
    /// count fills the U and V dimensions with W = 1.
    /// </summary>
    private static ShaleCaptureMarker Marker(string name, Point3d position, Guid? group = null, ShaleCaptureGroupType? type = null, int? u = null, int? count = null) =>
        new(Guid.NewGuid(), Guid.NewGuid(), name, position, group, type, group == null ? null : "Rig", u, u == null ? null : 0, u == null ? null : 0,
            count, count, count == null ? null : 1);
    /// <summary>
    /// Builds a closed box as a mesh, so the test has an object with a known position.
    /// </summary>
    private static RhinoObject AddBox(RhinoDoc doc, string name, Point3d corner, double size)
    {
        var mesh = new Mesh();
        // Bit 0 of k picks X, bit 1 picks Y and bit 2 picks Z, giving the eight corners of a cube
        // of side size.
        for (var k = 0; k < 8; k++) mesh.Vertices.Add(corner.X + (k & 1) * size, corner.Y + (k >> 1 & 1) * size, corner.Z + (k >> 2) * size);
        // Each tuple lists the four corner indices of one of the six faces.
        foreach (var f in new[] { (0, 2, 3, 1), (4, 5, 7, 6), (0, 1, 5, 4), (1, 3, 7, 5), (3, 2, 6, 7), (2, 0, 4, 6) })
        {
            mesh.Faces.AddFace(f.Item1, f.Item2, f.Item3, f.Item4);
        }
        return doc.Objects.Find(doc.Objects.Add(mesh, new ObjectAttributes { Name = name }));
    }

    /// <summary>Reads a file of the version from the server's storage, as the viewer does.</summary>
    private static Func<string, Task<byte[]>> Storage(ShaleAsset asset, ShaleProject project, string versionId)
    {
        // Credentials from the session the test signed in with.
        var shale = ShaleSession.Instance.Credentials;
        var client = new HttpClient();
        // The session id goes in the Authorization header as it is; TryAddWithoutValidation skips
        // header format checks.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", shale.SessionId);
        // Files live under organisation, project, asset and version, followed by the path given.
        return path => client.GetByteArrayAsync($"{shale.ServerUrl}/storage/{project.OrganisationId}/{project.Id}/{asset.Id}/{versionId}/{path}");
    }

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "shale-capture-test-" + Guid.NewGuid().ToString("N"));

    private static readonly byte[] Jpeg = { 0xFF, 0xD8 };
    /// <summary>
    /// The fixed prefix every Ktx2 tile must start with.
    /// </summary>
    private static readonly byte[] Ktx2Identifier = { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB };

    /// <summary>
    /// A file shorter than the prefix fails too, since Take returns fewer bytes.
    /// </summary>
    private static void AssertStartsWith(byte[] prefix, byte[] bytes) => Assert.Equal(prefix, bytes.Take(prefix.Length));

    /// <summary>
    /// Points closer than 1e-6 are taken as equal, which absorbs the rounding left by rotations and
    /// curve fitting.
    /// </summary>
    private static void AssertNear(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, $"{actual} is not {expected}");

    /// <summary>A single-part scanline OpenEXR file without compression: its attributes and channels.</summary>
    private sealed class Exr
    {
        /// <summary>
        /// Raw attribute values by name, undecoded.
        /// </summary>
        public Dictionary<string, byte[]> Attributes { get; } = new();
        /// <summary>
        /// Channels in file order with their pixel types.
        /// </summary>
        public List<(string Name, int PixelType)> Channels { get; } = new();
        public byte[] Bytes { get; init; }
        /// <summary>
        /// Where the scanline offset table begins, just after the header.
        /// </summary>
        public int PixelsStart { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>A channel's values, every row top to bottom, read through the offset table.</summary>
        public List<T> Channel<T>(string name, int size, Func<byte[], T> read)
        {
            // The channel's place in the list is also its place inside each scanline.
            var index = Channels.FindIndex(c => c.Name == name);
            var values = new List<T>();
            for (var y = 0; y < Height; y++)
            {
                // The offset table holds one 8-byte file offset per scanline.
                var line = (int)BitConverter.ToInt64(Bytes, PixelsStart + y * 8);
                // Each scanline starts with its y coordinate, then the byte count of its pixel
                // data.
                Assert.Equal(y, BitConverter.ToInt32(Bytes, line));
                // Byte count = width x sample size x channel count.
                Assert.Equal(Width * size * Channels.Count, BitConverter.ToInt32(Bytes, line + 4));
                for (var x = 0; x < Width; x++)
                {
                    // Within a line, each channel's Width samples follow one another, so channel
                    // index and x give the offset.
                    values.Add(read(Bytes.AsSpan(line + 8 + (index * Width + x) * size, size).ToArray()));
                }
            }
            return values;
        }
    }

    private static Exr ReadExr(byte[] bytes)
    {
        // The first four bytes must be the magic number.
        Assert.Equal(20000630, BitConverter.ToInt32(bytes, 0));
        var exr = new Exr { Bytes = bytes };
        // The header starts after the 4-byte magic number and the 4-byte version.
        var at = 8;
        // Reads a zero-terminated name and moves at past its terminator.
        string CString()
        {
            var end = Array.IndexOf(bytes, (byte)0, at);
            var text = Encoding.ASCII.GetString(bytes, at, end - at);
            at = end + 1;
            return text;
        }

        // Attributes repeat until a zero byte: name, type name, 4-byte size, then the value.
        while (bytes[at] != 0)
        {
            var name = CString();
            // The attribute's type name is skipped.
            CString();
            var size = BitConverter.ToInt32(bytes, at);
            exr.Attributes[name] = bytes.AsSpan(at + 4, size).ToArray();
            at += 4 + size;
        }
        // Skips the header's closing zero byte; the offset table follows.
        exr.PixelsStart = at + 1;
        var channels = exr.Attributes["channels"];
        // Each channel: its name, then pixel type, linear flag and reserved bytes, x and y sampling.
        for (var c = 0; channels[c] != 0;)
        {
            var end = Array.IndexOf(channels, (byte)0, c);
            exr.Channels.Add((Encoding.ASCII.GetString(channels, c, end - c), BitConverter.ToInt32(channels, end + 1)));
            // Skips the name's terminator and the 16 bytes of fields after it.
            c = end + 1 + 16;
        }
        var window = exr.Attributes["dataWindow"];
        // The window's bounds are inclusive, so each size is max - min + 1.
        exr.Width = BitConverter.ToInt32(window, 8) - BitConverter.ToInt32(window, 0) + 1;
        exr.Height = BitConverter.ToInt32(window, 12) - BitConverter.ToInt32(window, 4) + 1;
        return exr;
    }
}
