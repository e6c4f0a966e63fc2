using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Auth;
using ShalePlugin.Capture;
using ShalePlugin.Capture.Views;
using ShalePlugin.Core;
using ShalePlugin.Model;
using ShalePlugin.Projects;
using ShalePlugin.Tests.Support;
using ShalePlugin.Upload;
using Xunit;

namespace ShalePlugin.Tests;

/// <summary>
/// The Capture tab's jobs through the plug-in's own classes, joined as ShaleCaptureView joins them,
/// then the rules the export rests on.
/// </summary>
public class CaptureTests : IClassFixture<ShaleServerFixture>
{
    private static readonly ShaleCaptureResolution Resolution = ShaleCaptureResolution.Res2K;
    private readonly ShaleServerFixture _server;

    public CaptureTests(ShaleServerFixture server)
    {
        _server = server;
        _ = PluginHost.Instance;
    }

    // ---- jobs ----

    [Fact]
    public void CamerasAtViewportAndSelectionComeBackFromTheDocumentWithTheirRig()
    {
        var (atViewport, atSelection, gridNode, cameraLocation, boxCentre, rigId) = EtoUi.Run(() =>
        {
            // The view reads the active document.
            var doc = RhinoDoc.ActiveDoc;
            var box = AddBox(doc, "SelectedBox", new Point3d(20, 20, 0), 2);
            doc.Objects.UnselectAll();
            doc.Objects.Select(box.Id);
            var centre = doc.Objects.GetSelectedObjects(false, false).First().Geometry.GetBoundingBox(true).Center;
            doc.Objects.UnselectAll();
            var camera = doc.Views.ActiveView.ActiveViewport.CameraLocation;
            var rig = Guid.NewGuid();
            var ids = (
                AddTaggedPoint(doc, camera, "Capture_A"),
                AddTaggedPoint(doc, centre, "Capture_B"),
                AddTaggedPoint(doc, new Point3d(1, 2, 3), "Grid_1_0_0", rig, ShaleCaptureGroupType.Grid, 1, 3));
            // The view rebuilds the session from the document's tags when it is made.
            _ = new ShaleCaptureView();
            return (ids.Item1, ids.Item2, ids.Item3, camera, centre, rig);
        });

        var markers = ShaleCaptureSession.Instance.CachedMarkers;
        var first = markers.Single(m => m.Id == atViewport);
        Assert.Equal(cameraLocation, first.Position);
        Assert.Null(first.GroupId);
        Assert.Equal(boxCentre, markers.Single(m => m.Id == atSelection).Position);
        Assert.Equal(new Point3d(21, 21, 1), boxCentre);
        var node = markers.Single(m => m.Id == gridNode);
        Assert.Equal(rigId, node.GroupId);
        Assert.Equal(ShaleCaptureGroupType.Grid, node.GroupType);
        Assert.Equal("Rig", node.GroupName);
        Assert.Equal((1, 0, 0), (node.IndiceU, node.IndiceV, node.IndiceW));
        Assert.Equal((3, 3, 1), (node.GroupDimensionU, node.GroupDimensionV, node.GroupDimensionW));
    }

    [Fact]
    public void GridNodesFollowTheAnchorWhenItIsMovedAndTurned()
    {
        var (placed, moved, resized) = EtoUi.Run(() =>
        {
            var doc = PluginHost.Doc;
            var anchorId = ShaleCaptureGridAnchor.Insert(doc, new Point3d(10, 0, 0), 0, "ShaleGrid_T");
            var spacing = 2 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            IReadOnlyList<ShaleCaptureGridRigBuilder.GridNodeWorldPosition> Nodes(int x, int y, int z, double s) =>
                ShaleCaptureGridRigBuilder.ApplyAnchorTransform(
                    ShaleCaptureGridRigBuilder.ComputeNodeOffsets(x, y, z, s), ShaleCaptureGridAnchor.ReadTransform(doc, anchorId));

            var before = Nodes(3, 3, 1, spacing);
            var turn = Transform.Translation(new Vector3d(0, 5, 0)) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, new Point3d(10, 0, 0));
            doc.Objects.Transform(doc.Objects.Find(anchorId), turn, true);
            return (before, Nodes(3, 3, 1, spacing), Nodes(2, 1, 1, 4));
        });

        Assert.Equal(9, placed.Count);
        Assert.Equal((0, 0, 0, new Point3d(8, -2, 0)), (placed[0].U, placed[0].V, placed[0].W, placed[0].WorldPosition));
        Assert.Equal((1, 0, 0), (placed[1].U, placed[1].V, placed[1].W));
        Assert.Equal(new Point3d(12, 2, 0), placed[8].WorldPosition);
        // Local (-2, -2) turned a quarter about Z is (2, -2), then moved to the anchor at (10, 5).
        AssertNear(new Point3d(12, 3, 0), moved[0].WorldPosition);
        AssertNear(new Point3d(8, 7, 0), moved[8].WorldPosition);
        Assert.Equal(2, resized.Count);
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
            var half = 1 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            var curveId = doc.Objects.AddCurve(new LineCurve(centre - new Vector3d(0, half, 0), centre + new Vector3d(0, half, 0)), new ObjectAttributes());
            var placed = ShaleCaptureSplineRigBuilder.ResampleAlongCurve((Curve)doc.Objects.Find(curveId).Geometry, 5).ToArray();

            var dragged = placed.ToArray();
            dragged[2] = centre + new Vector3d(0.5, 0, 0);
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
        var session = new ShaleCaptureSession();
        var rigId = Guid.NewGuid();
        var loose = Marker("Capture_001", new Point3d(0, 0, 0));
        var nodes = Enumerable.Range(0, 3)
            .Select(u => Marker($"Grid_{u}_0_0", new Point3d(u, 0, 0), rigId, ShaleCaptureGroupType.Grid, u, 3)).ToList();
        session.AddMarker(loose);
        nodes.ForEach(session.AddMarker);
        session.AddGridRig(new ShaleCaptureGridRig(rigId, Guid.NewGuid(), "Grid", 1, 3, 1, 1));

        session.SetSelected(nodes[0].Id, false);
        session.SetSelected(nodes[1].Id, false);
        Assert.True(ShaleCaptureRenderQueueRows.AllRowsSelected(session.CachedMarkers));
        Assert.Equal(rigId, ShaleCaptureRenderQueueRows.RowIdFor(nodes[2]));
        session.SetSelected(nodes[2].Id, false);
        Assert.False(ShaleCaptureRenderQueueRows.AllRowsSelected(session.CachedMarkers));

        foreach (var marker in session.CachedMarkers) session.SetSelected(marker.Id, true);
        Assert.Equal(4, session.CachedMarkers.Count(m => m.Selected));

        foreach (var member in session.CachedMarkers.Where(m => m.GroupId == rigId).ToList()) session.Remove(member.Id);
        session.RemoveGridRig(rigId);
        session.Remove(loose.Id);
        Assert.Empty(session.CachedMarkers);
        Assert.Empty(session.CachedGridRigs);
    }

    [Fact]
    public void MarkerDisplayStyleIsKeptInThePluginSettings()
    {
        var store = new RhinoSettingsCaptureRigWireframeStyleStore(PluginHost.Instance);
        new ShaleCaptureRigWireframeStyleSession(store).SetStyle(new ShaleCaptureRigWireframeStyle(4, null, 12f));

        var reloaded = new ShaleCaptureRigWireframeStyleSession(new RhinoSettingsCaptureRigWireframeStyleStore(PluginHost.Instance)).Style;
        Assert.Equal((4, 12f), (reloaded.LineThicknessPixels, reloaded.MarkerRadiusPixels));
        Assert.True(PluginHost.Instance.Settings.TryGetChild("CaptureRigWireframeStyle", out var section));
        Assert.Equal(4, section.GetInteger("LineThicknessPixels", 0));
    }

    [Theory]
    [InlineData(ShaleCaptureExportFormat.Ktx2)]
    [InlineData(ShaleCaptureExportFormat.Jpg)]
    public async Task GridRigExportedAt2KLandsTheAssetsNextVersion(ShaleCaptureExportFormat format)
    {
        var shale = await SignInAsync();
        var (project, asset) = await FindAssetAsync(shale, "Harbour Pavilion", "Pavilion Interior", "environment");
        var (_, model) = await FindAssetAsync(shale, "Harbour Pavilion", "Lounge Chair", "model");
        var modelVersion = (await new ShaleHttpProjectBackend(new HttpClient()).GetVersionsAsync(shale.ServerUrl, shale.SessionId, model.Id)).Versions[0];
        var numberBefore = asset.LatestVersion;
        var box = EtoUi.Run(() =>
        {
            var added = AddBox(PluginHost.Doc, "CaptureBox", new Point3d(-1, 4, 0), 2);
            ShaleModelObjectTagger.WriteTag(PluginHost.Doc, added, new ShaleModelObjectTag(model.Id, modelVersion.Id, "hash"));
            return added;
        });
        var markers = GridMarkers(2, 1, 1, new Point3d(0, 0, 1));
        var resumeStore = new ShaleCaptureResumeStore(TempFolder());

        var result = await EtoUi.Run(() => Runner(ShaleVersionUploader.Create(new HttpClient()), format, resumeStore)
            .CaptureAllAsync(markers, asset, project.Name, shale.ServerUrl, shale.SessionId, project.Id, default, format));

        Assert.True(result.Success, result.Error);
        Assert.Null(result.Warning);
        Assert.Equal(numberBefore + 1, asset.LatestVersion);
        Assert.Null(resumeStore.Load(asset.Id));
        var version = (await new ShaleHttpProjectBackend(new HttpClient()).GetVersionsAsync(shale.ServerUrl, shale.SessionId, asset.Id))
            .Versions.Single(v => v.Id == result.VersionId);
        Assert.Equal(asset.LatestVersion, version.Number);

        var storage = Storage(shale, asset, project, result.VersionId);
        using var manifest = JsonDocument.Parse(await storage(version.Manifest));
        var root = manifest.RootElement;
        Assert.Equal((2048, 1024, 256, true), (root.GetProperty("capture").GetProperty("width").GetInt32(),
            root.GetProperty("capture").GetProperty("height").GetInt32(), root.GetProperty("capture").GetProperty("tileSize").GetInt32(),
            root.GetProperty("capture").GetProperty("cryptomatte").GetBoolean()));
        Assert.Equal(format.ToManifestString(), root.GetProperty("export").GetProperty("tileFormat").GetString());
        var grid = root.GetProperty("grids").EnumerateArray().Single();
        Assert.Equal(("grid_0", "ShaleGrid_E", 2), (grid.GetProperty("path").GetString(), grid.GetProperty("name").GetString(),
            grid.GetProperty("dimension").GetProperty("u").GetInt32()));
        AssertStartsWith(Jpeg, await storage($"grid_0/{grid.GetProperty("mapName").GetString()}"));

        foreach (var (node, u) in grid.GetProperty("nodes").EnumerateArray().Select((n, i) => (n, i)))
        {
            Assert.Equal(u, node.GetProperty("indice").GetProperty("u").GetInt32());
            var hash = node.GetProperty("tileHash").GetString();
            var folder = $"grid_0/{u}_0_0";
            for (var x = 0; x < 8; x++)
            {
                for (var y = 0; y < 4; y++)
                {
                    var tile = await storage($"{folder}/256/{hash}_{x}_{y}.{format.ToFileExtension()}");
                    AssertStartsWith(format == ShaleCaptureExportFormat.Ktx2 ? Ktx2Identifier : Jpeg, tile);
                }
            }
            AssertStartsWith(Jpeg, await storage($"{folder}/{hash}_node.jpg"));
            var cryptomatte = ReadExr(await storage($"{folder}/{hash}_cryptomatte.exr"));
            var manifestKey = cryptomatte.Attributes.Keys.Single(k => k.StartsWith("cryptomatte/") && k.EndsWith("/manifest"));
            Assert.Contains($"\"{ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.ObjectHashFloat(box.Id))}\":\"CaptureBox\"",
                Encoding.UTF8.GetString(cryptomatte.Attributes[manifestKey]));
            Assert.Contains(ShaleMurmurHash3.ObjectNode(box.Id), cryptomatte.Channel("R", 4, b => BitConverter.ToUInt32(b)));
        }

        using var sceneGraph = JsonDocument.Parse(await storage(root.GetProperty("sceneGraphUrl").GetString()));
        Assert.Contains(sceneGraph.RootElement.GetProperty("graph").EnumerateArray(),
            n => n.GetProperty("name").GetString() == "CaptureBox" && n.GetProperty("hash").GetUInt32() == ShaleMurmurHash3.ObjectNode(box.Id));
        var embeds = await new ShaleHttpProjectBackend(new HttpClient()).GetEmbeddedModelsAsync(shale.ServerUrl, shale.SessionId, asset.Id, result.VersionId);
        Assert.Contains(embeds.Assets, a => a.Id == model.Id);
        EtoUi.Run(() => PluginHost.Doc.Objects.Delete(box, true));
    }

    [Fact]
    public async Task AnExportCancelledDuringUploadComesBackAsResumeAndCompletes()
    {
        var shale = await SignInAsync();
        var (project, asset) = await FindAssetAsync(shale, "Sketches", "Garden Room", "environment");
        var numberBefore = asset.LatestVersion;
        var resumeStore = new ShaleCaptureResumeStore(TempFolder());
        var http = new HttpClient();
        using var cancel = new CancellationTokenSource();
        var poster = new ShaleHttpClient(http);
        var uploader = new ShaleVersionUploader(new ShaleHttpVersionBackend(http), new ShaleLibUploadBodies(), async (url, body, type) =>
        {
            var status = await poster.PostUploadFormAsync(url, body, type);
            cancel.Cancel();
            return status;
        });

        var cancelled = await EtoUi.Run(() => Runner(uploader, ShaleCaptureExportFormat.Jpg, resumeStore)
            .CaptureAllAsync(GridMarkers(1, 1, 1, new Point3d(0, 0, 1)), asset, project.Name, shale.ServerUrl, shale.SessionId, project.Id,
                cancel.Token, ShaleCaptureExportFormat.Jpg));

        Assert.True(cancelled.Cancelled);
        Assert.Equal(numberBefore, asset.LatestVersion);
        var state = resumeStore.Load(asset.Id);
        Assert.Equal(ShaleCaptureResumeStage.UploadPending, state.Stage);
        Assert.True(resumeStore.VerifyNodeFilesExist(state));

        // Resume, as the view runs it: nothing is rendered again.
        var resumed = await new ShaleCaptureUploadRunner(
                ShaleVersionUploader.Create(new HttpClient()),
                _ => ShaleCaptureNodeResult.Fail("Resume does not render."),
                _ => ShaleCaptureMinimapResult.Fail("Resume does not render."),
                _ => ShaleCaptureCryptomatteFileResult.Fail("Resume does not render."),
                () => Array.Empty<(Guid, string)>(),
                resumeStore)
            .ResumeUploadAsync(state, asset, shale.ServerUrl, shale.SessionId);

        Assert.True(resumed.Success, resumed.Error);
        Assert.Equal(state.VersionId, resumed.VersionId);
        Assert.Equal(numberBefore + 1, asset.LatestVersion);
        Assert.Null(resumeStore.Load(asset.Id));
        var storage = Storage(shale, asset, project, state.VersionId);
        using var manifest = JsonDocument.Parse(await storage(state.ManifestFileName));
        var hash = manifest.RootElement.GetProperty("grids")[0].GetProperty("nodes")[0].GetProperty("tileHash").GetString();
        AssertStartsWith(Jpeg, await storage($"grid_0/0_0_0/256/{hash}_7_0.jpg"));
    }

    // ---- rules ----

    [Fact]
    public void MurmurHashAndCryptomatteIdsMatchKnownValues()
    {
        Assert.Equal(0u, ShaleMurmurHash3.Hash([], 0));
        Assert.Equal(0x514e28b7u, ShaleMurmurHash3.Hash([], 1));
        Assert.Equal(0x248bfa47u, ShaleMurmurHash3.Hash("hello"u8.ToArray(), 0));
        Assert.Equal(0x2e4ff723u, ShaleMurmurHash3.Hash("The quick brown fox jumps over the lazy dog"u8.ToArray(), 0));

        // An exponent of all zeros or all ones gets bit 23 flipped; any other hash keeps its bits.
        Assert.Equal(0x00800001u, ShaleMurmurHash3.HashFloatBits(ShaleMurmurHash3.HashToCryptomatteFloat(0x00000001)));
        Assert.Equal(0x7f000001u, ShaleMurmurHash3.HashFloatBits(ShaleMurmurHash3.HashToCryptomatteFloat(0x7f800001)));
        Assert.Equal("248bfa47", ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.HashToCryptomatteFloat(0x248bfa47)));
        Assert.Equal(0x2cfa7302u, ShaleMurmurHash3.ObjectNode(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301")));
        var edge = new Guid("b9fad67e-4ba9-27c3-ecf4-5ccbfb8a99a2");
        Assert.Equal(0x00eb4c85u, ShaleMurmurHash3.ObjectNode(edge));

        // The scene graph and the embed tags name an object by the same number.
        using var graph = JsonDocument.Parse(ShaleCaptureSceneGraph.BuildSceneGraphJson(
            new Dictionary<string, string> { [ShaleMurmurHash3.HashFloatToHexKey(ShaleMurmurHash3.ObjectHashFloat(edge))] = "Chair" }));
        using var tags = JsonDocument.Parse(ShaleCaptureSceneGraph.BuildEmbedTagsJson([(edge, "v1")]));
        Assert.Equal(0x00eb4c85u, graph.RootElement.GetProperty("graph")[0].GetProperty("hash").GetUInt32());
        Assert.Equal(0x00eb4c85u, tags.RootElement[0].GetProperty("node").GetUInt32());
    }

    [Fact]
    public void ExrTileIsWrittenAsUncompressedHalfScanlinesAndReadsBack()
    {
        float[] rgb = [0, 0.25f, 0.5f, 1, 2, 4, 0.125f, 65504, -1, 3, 0.75f, 0.0625f, 8, 16, 32, 0.5f, 0.5f, 0.5f];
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
        Assert.Equal(2, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(new[] { "B", "G", "R" }, exr.Channels.Select(c => c.Name));
        Assert.All(exr.Channels, c => Assert.Equal(1, c.PixelType));
        Assert.Equal(new byte[] { 0 }, exr.Attributes["compression"]);
        Assert.Equal(new[] { 0, 0, 2, 1 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(exr.Attributes["dataWindow"], i * 4)));
        Assert.Equal(exr.Attributes["dataWindow"], exr.Attributes["displayWindow"]);
        for (var c = 0; c < 3; c++)
        {
            var channel = exr.Channel("RGB"[c].ToString(), 2, b => (float)BitConverter.ToHalf(b));
            Assert.Equal(Enumerable.Range(0, 6).Select(p => rgb[p * 3 + c]), channel);
        }
    }

    [Fact]
    public void EachStitchedPixelShowsTheCubeFaceItsDirectionPointsInto()
    {
        const int width = 128, height = 64;
        var (before, after, faces) = EtoUi.Run(() =>
        {
            var viewport = PluginHost.Doc.Views.ActiveView.ActiveViewport;
            var was = new ViewportInfo(viewport);
            var six = ShaleCubeFaceRenderer.CaptureSixFaces(PluginHost.Doc, new Point3d(3, 4, 5), 32);
            return (was, new ViewportInfo(viewport), six);
        });
        var equirect = new byte[width * height * 4];
        ShaleCubeToEquirectStitcher.Stitch(faces.Select(f => f.Pixels).ToArray(), 32, equirect, width, height);

        Assert.Equal(6, faces.Count);
        Assert.All(faces, f => Assert.Equal((32, 32), (f.Width, f.Height)));
        Assert.Equal((before.CameraLocation, before.CameraDirection, before.Camera35mmLensLength, before.IsPerspectiveProjection),
            (after.CameraLocation, after.CameraDirection, after.Camera35mmLensLength, after.IsPerspectiveProjection));
        // The stand-in's capture colours each pixel (d + 1) * 127.5 from its view direction d.
        byte[] Pixel(int x, int y) => equirect.AsSpan((y * width + x) * 4, 3).ToArray();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var d = ShaleCubeToEquirectStitcher.WebDirectionToRhino(
                    ShalePanoramaProjection.EquirectUVToDirection((x + 0.5) / width, (y + 0.5) / height));
                var expected = new[] { d.X, d.Y, d.Z }.Select(v => (v + 1) * 127.5);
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
            return (set, Decode($"16/{hash}_0_3.jpg"), Decode($"16/{hash}_0_0.jpg"), Decode($"{hash}_preview.jpg"));
        });

        var tileHash = ShaleCaptureTiler.ComputeTileHash(rgba, width, height);
        Assert.Equal(34, files.Count);
        var expected = from x in Enumerable.Range(0, 8) from y in Enumerable.Range(0, 4) select $"16/{tileHash}_{x}_{y}.jpg";
        Assert.Equal(expected.Order().Append($"{tileHash}_node.jpg").Append($"{tileHash}_preview.jpg"),
            files.Take(32).Select(f => f.FileName).Order().Concat(files.Skip(32).Select(f => f.FileName)));
        Assert.InRange(topLeft.Pixels[0], 200, 255);
        Assert.InRange(bottomLeft.Pixels[2], 200, 255);
        Assert.Equal((32, 16), (preview.Width, preview.Height));
    }

    [Fact]
    public void ManifestListsGridsSplinesAndLooseCamerasWithTheirNodes()
    {
        var gridId = Guid.NewGuid();
        var splineId = Guid.NewGuid();
        ShaleCaptureManifestBuilder.NodeInput Node(string name, double x, Guid? group = null, ShaleCaptureGroupType? type = null, int? u = null) => new()
        {
            Name = name, Position = new Point3d(x, 5, 1), TileHash = "h" + name, GroupId = group, GroupType = type, GroupName = group?.ToString("N")[..4],
            IndiceU = u, IndiceV = u == null ? null : 0, IndiceW = u == null ? null : 0,
            GroupDimensionU = u == null ? null : 2, GroupDimensionV = u == null ? null : 1, GroupDimensionW = u == null ? null : 1,
        };
        var json = ShaleCaptureManifestBuilder.BuildManifestJson("Proj", "Scene",
            [Node("g1", 2, gridId, ShaleCaptureGroupType.Grid, 1), Node("s0", 4, splineId, ShaleCaptureGroupType.Spline),
             Node("g0", 0, gridId, ShaleCaptureGroupType.Grid, 0), Node("loose", 6), Node("s1", 8, splineId, ShaleCaptureGroupType.Spline)],
            4096, 2048, 512, false, new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 2)), "m_minimap.jpg",
            ShaleCaptureExportFormat.Ktx2, "sg_scene_graph.json");

        using var manifest = JsonDocument.Parse(json);
        var root = manifest.RootElement;
        Assert.Equal(("Proj", "Scene", "ktx", "sg_scene_graph.json"), (root.GetProperty("project").GetString(), root.GetProperty("scene").GetString(),
            root.GetProperty("export").GetProperty("tileFormat").GetString(), root.GetProperty("sceneGraphUrl").GetString()));
        var grids = root.GetProperty("grids").EnumerateArray().ToList();
        Assert.Equal(new[] { "grid_0", "grid_1" }, grids.Select(g => g.GetProperty("path").GetString()));
        Assert.Equal(new[] { "hg0", "hg1" }, grids[0].GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("tileHash").GetString()));
        Assert.Equal(2, grids[0].GetProperty("dimension").GetProperty("u").GetInt32());
        Assert.Equal(("loose", 1), (grids[1].GetProperty("name").GetString(), grids[1].GetProperty("dimension").GetProperty("u").GetInt32()));
        var spline = root.GetProperty("splines").EnumerateArray().Single();
        Assert.Equal("spline_0", spline.GetProperty("path").GetString());
        Assert.Equal(new[] { "hs0", "hs1" }, spline.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("tileHash").GetString()));
        var mapPosition = grids[0].GetProperty("nodes")[1].GetProperty("mapPosition");
        Assert.Equal((0.2, 0.5), (mapPosition.GetProperty("x").GetDouble(), mapPosition.GetProperty("y").GetDouble()));
        Assert.Equal(("m_minimap.jpg", 2048), (grids[0].GetProperty("mapName").GetString(), root.GetProperty("capture").GetProperty("height").GetInt32()));
    }

    [Fact]
    public async Task ResumeStateRoundTripsAndOnlyAFinishedRenderCanBeResumedOrDiscarded()
    {
        var root = TempFolder();
        var store = new ShaleCaptureResumeStore(root);
        var asset = new ShaleAsset { Id = "asset-r", Name = "Room" };
        var state = new ShaleCaptureResumeState
        {
            VersionId = "v-1", AssetId = asset.Id, Stage = ShaleCaptureResumeStage.Rendering, ExportFormat = ShaleCaptureExportFormat.Ktx2,
            ManifestFileName = "m_environment.json",
            Nodes = [new ShaleCaptureResumeNode { Name = "n", GroupType = ShaleCaptureGroupType.Spline, IndiceU = 2, RelativeOutputDir = "spline_0/0" }],
        };
        store.Save(state);

        var json = File.ReadAllText(Path.Combine(root, asset.Id, "progress.json"));
        Assert.Contains("\"Stage\":0", json);
        Assert.Contains("\"ExportFormat\":2", json);
        Assert.Contains("\"GroupType\":1", json);
        var loaded = store.Load(asset.Id);
        Assert.Equal(state.ToJson(), loaded.ToJson());

        var runner = new ShaleCaptureUploadRunner(ShaleVersionUploader.Create(new HttpClient()), null, null, null, null, store);
        var refused = await runner.ResumeUploadAsync(loaded, asset, "http://unused.invalid", "token");
        Assert.False(refused.Success);
        Assert.Contains("never finished rendering", refused.Error);
        Assert.Contains("doesn't match", (await runner.ResumeUploadAsync(loaded, new ShaleAsset { Id = "other" }, "", "")).Error);

        state.Stage = ShaleCaptureResumeStage.UploadPending;
        store.Save(state);
        Assert.False(store.VerifyNodeFilesExist(state));
        store.StageFile(asset.Id, "spline_0/0/h_node.jpg", [1]);
        Assert.True(store.VerifyNodeFilesExist(store.Load(asset.Id)));

        // Discard.
        store.Delete(asset.Id);
        Assert.Null(store.Load(asset.Id));
    }

    // ---- the view's joins, and helpers ----

    private static ShaleCaptureUploadRunner Runner(IShaleVersionUpload upload, ShaleCaptureExportFormat format, ShaleCaptureResumeStore resumeStore)
    {
        var doc = PluginHost.Doc;
        var (width, height) = Resolution.GetPixelDimensions();
        return new ShaleCaptureUploadRunner(
            upload,
            marker =>
            {
                var faces = ShaleCubeFaceRenderer.CaptureSixFaces(doc, marker.Position, height);
                var equirect = new byte[width * height * 4];
                ShaleCubeToEquirectStitcher.Stitch(faces.Select(f => f.Pixels).ToArray(), height, equirect, width, height);
                var files = ShaleCaptureTiler.BuildTileSetPreferringShaleLib(equirect, width, height, format,
                    format == ShaleCaptureExportFormat.Ktx2 ? ShaleKtxEncoder.ResolveExePath() : null, out var tileHash);
                return ShaleCaptureNodeResult.Ok(tileHash, files, width, height, width / 8);
            },
            markers =>
            {
                var positions = markers.Select(m => m.Position).ToList();
                var jpg = ShaleImageCodec.EncodeJpeg(ShaleCaptureMinimapRenderer.CaptureMinimap(doc, positions));
                return ShaleCaptureMinimapResult.Ok(ShaleHash.ContentHash(jpg) + "_minimap.jpg", jpg, ShaleCaptureMinimapRenderer.ComputePaddedBounds(positions));
            },
            marker =>
            {
                var render = ShaleCaptureCryptomatteRenderer.Render(doc, marker.Position, width, height);
                using var stream = new MemoryStream();
                ShaleCryptomatteExrWriter.Write(stream, width, height, render.HashR, render.CoverageG,
                    ShaleCaptureCryptomatteManifest.BuildHashNameManifestJson(render.Manifest));
                return ShaleCaptureCryptomatteFileResult.Ok(stream.ToArray(), render.Manifest);
            },
            () => doc.Objects.GetObjectList(ObjectType.AnyObject).Select(o => (o.Id, ShaleModelObjectTagger.ReadTag(o).VersionId)).ToList(),
            resumeStore);
    }

    private static List<ShaleCaptureMarker> GridMarkers(int x, int y, int z, Point3d anchor)
    {
        var rigId = Guid.NewGuid();
        return ShaleCaptureGridRigBuilder.ApplyAnchorTransform(ShaleCaptureGridRigBuilder.ComputeNodeOffsets(x, y, z, 2), Transform.Translation(anchor - Point3d.Origin))
            .Select(n => new ShaleCaptureMarker(Guid.NewGuid(), Guid.NewGuid(), $"ShaleGrid_E_{n.U}_{n.V}_{n.W}", n.WorldPosition,
                rigId, ShaleCaptureGroupType.Grid, "ShaleGrid_E", n.U, n.V, n.W, x, y, z))
            .ToList();
    }

    private static ShaleCaptureMarker Marker(string name, Point3d position, Guid? group = null, ShaleCaptureGroupType? type = null, int? u = null, int? count = null) =>
        new(Guid.NewGuid(), Guid.NewGuid(), name, position, group, type, group == null ? null : "Rig", u, u == null ? null : 0, u == null ? null : 0,
            count, count, count == null ? null : 1);

    /// <summary>A point on the cameras layer with a marker tag, as the view's CreatePointMarker adds it.</summary>
    private static Guid AddTaggedPoint(RhinoDoc doc, Point3d position, string name, Guid? group = null, ShaleCaptureGroupType? type = null, int? u = null, int? count = null)
    {
        var layer = doc.Layers.FindName(ShaleCaptureMarkerTagger.CamerasLayerName)?.Index
            ?? doc.Layers.Add(new Layer { Name = ShaleCaptureMarkerTagger.CamerasLayerName });
        var obj = doc.Objects.Find(doc.Objects.AddPoint(position, new ObjectAttributes { LayerIndex = layer, Name = name }));
        var marker = Marker(name, position, group, type, u, count);
        ShaleCaptureMarkerTagger.WriteTag(doc, obj, marker.Id, name, marker.GroupId, marker.GroupType, marker.GroupName,
            marker.IndiceU, marker.IndiceV, marker.IndiceW, marker.GroupDimensionU, marker.GroupDimensionV, marker.GroupDimensionW);
        return marker.Id;
    }

    private static RhinoObject AddBox(RhinoDoc doc, string name, Point3d corner, double size)
    {
        var mesh = new Mesh();
        for (var k = 0; k < 8; k++) mesh.Vertices.Add(corner.X + (k & 1) * size, corner.Y + (k >> 1 & 1) * size, corner.Z + (k >> 2) * size);
        foreach (var f in new[] { (0, 2, 3, 1), (4, 5, 7, 6), (0, 1, 5, 4), (1, 3, 7, 5), (3, 2, 6, 7), (2, 0, 4, 6) })
        {
            mesh.Faces.AddFace(f.Item1, f.Item2, f.Item3, f.Item4);
        }
        return doc.Objects.Find(doc.Objects.Add(mesh, new ObjectAttributes { Name = name }));
    }

    private async Task<ShaleCredentials> SignInAsync() => (await _server.SignInAsync()).Credentials;

    private static async Task<(ShaleProject Project, ShaleAsset Asset)> FindAssetAsync(ShaleCredentials shale, string projectName, string assetName, string type)
    {
        var backend = new ShaleHttpProjectBackend(new HttpClient());
        foreach (var organisation in (await backend.GetOrganisationsAsync(shale.ServerUrl, shale.SessionId)).Organisations)
        {
            var project = (await backend.GetProjectsAsync(shale.ServerUrl, shale.SessionId, organisation.Id)).Projects.FirstOrDefault(p => p.Name == projectName);
            if (project != null)
            {
                return (project, (await backend.GetAssetsAsync(shale.ServerUrl, shale.SessionId, project.Id, type)).Assets.Single(a => a.Name == assetName));
            }
        }
        throw new InvalidOperationException($"No project {projectName}.");
    }

    /// <summary>Reads a file of the version from the server's storage, as the viewer does.</summary>
    private static Func<string, Task<byte[]>> Storage(ShaleCredentials shale, ShaleAsset asset, ShaleProject project, string versionId)
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", shale.SessionId);
        return path => client.GetByteArrayAsync($"{shale.ServerUrl}/storage/{project.OrganisationId}/{project.Id}/{asset.Id}/{versionId}/{path}");
    }

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "shale-capture-test-" + Guid.NewGuid().ToString("N"));

    private static readonly byte[] Jpeg = { 0xFF, 0xD8 };
    private static readonly byte[] Ktx2Identifier = { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB };

    private static void AssertStartsWith(byte[] prefix, byte[] bytes) => Assert.Equal(prefix, bytes.Take(prefix.Length));

    private static void AssertNear(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, $"{actual} is not {expected}");

    /// <summary>A single-part scanline OpenEXR file without compression: its attributes and channels.</summary>
    private sealed class Exr
    {
        public Dictionary<string, byte[]> Attributes { get; } = new();
        public List<(string Name, int PixelType)> Channels { get; } = new();
        public byte[] Bytes { get; init; }
        public int PixelsStart { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>A channel's values, every row top to bottom, read through the offset table.</summary>
        public List<T> Channel<T>(string name, int size, Func<byte[], T> read)
        {
            var index = Channels.FindIndex(c => c.Name == name);
            var values = new List<T>();
            for (var y = 0; y < Height; y++)
            {
                var line = (int)BitConverter.ToInt64(Bytes, PixelsStart + y * 8);
                Assert.Equal(y, BitConverter.ToInt32(Bytes, line));
                Assert.Equal(Width * size * Channels.Count, BitConverter.ToInt32(Bytes, line + 4));
                for (var x = 0; x < Width; x++)
                {
                    values.Add(read(Bytes.AsSpan(line + 8 + (index * Width + x) * size, size).ToArray()));
                }
            }
            return values;
        }
    }

    private static Exr ReadExr(byte[] bytes)
    {
        Assert.Equal(20000630, BitConverter.ToInt32(bytes, 0));
        var exr = new Exr { Bytes = bytes };
        var at = 8;
        string CString()
        {
            var end = Array.IndexOf(bytes, (byte)0, at);
            var text = Encoding.ASCII.GetString(bytes, at, end - at);
            at = end + 1;
            return text;
        }

        while (bytes[at] != 0)
        {
            var name = CString();
            CString();
            var size = BitConverter.ToInt32(bytes, at);
            exr.Attributes[name] = bytes.AsSpan(at + 4, size).ToArray();
            at += 4 + size;
        }
        exr.PixelsStart = at + 1;
        var channels = exr.Attributes["channels"];
        // Each channel: its name, then pixel type, linear flag and reserved bytes, x and y sampling.
        for (var c = 0; channels[c] != 0;)
        {
            var end = Array.IndexOf(channels, (byte)0, c);
            exr.Channels.Add((Encoding.ASCII.GetString(channels, c, end - c), BitConverter.ToInt32(channels, end + 1)));
            c = end + 1 + 16;
        }
        var window = exr.Attributes["dataWindow"];
        exr.Width = BitConverter.ToInt32(window, 8) - BitConverter.ToInt32(window, 0) + 1;
        exr.Height = BitConverter.ToInt32(window, 12) - BitConverter.ToInt32(window, 4) + 1;
        return exr;
    }
}
