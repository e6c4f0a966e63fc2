using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShalePlugin.Core;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Capture;

/// <summary>
/// Orchestrates the whole capture-to-environment pipeline: capture every selected node,
/// capture the minimap beneath them, wrap each result as a per-node tile folder + manifest, and
/// publish the lot as one immutable environment version - then link the version to the embedded
/// models via the embeds API (which reads the scene graph + model tags).
/// </summary>
/// <remarks>
/// Renders are captured one node at a time, in the order given, with cooperative cancellation
/// between (not during) each one. Any failure or cancellation is reported as an outcome rather
/// than a thrown exception so the caller can treat partial results uniformly.
/// </remarks>
public class ShaleCaptureUploadRunner
{
    /// <summary>
    /// Suffix of the content-addressed scene graph JSON's file name within an environment version.
    /// </summary>
    public const string SceneGraphSuffix = "_scene_graph.json";

    private readonly IShaleVersionUpload _versionUpload;
    private readonly Func<ShaleCaptureMarker, ShaleCaptureNodeResult> _captureNode;
    private readonly Func<IReadOnlyList<ShaleCaptureMarker>, ShaleCaptureMinimapResult> _captureMinimap;
    private readonly Func<ShaleCaptureMarker, ShaleCaptureCryptomatteFileResult> _captureCryptomatte;
    private readonly Func<IReadOnlyList<(Guid Id, string Tag)>> _collectModelTags;
    /// <summary>
    /// When null, resume is disabled: every resume-store call below is skipped, and
    /// ResumeUploadAsync fails with "Resume is not available."
    /// </summary>
    private readonly ShaleCaptureResumeStore? _resumeStore;

    /// <summary>
    /// Creates a runner over the platform upload client (<paramref name="versionUpload"/>), the
    /// per-node capture function (<paramref name="captureNode"/>), the minimap capture function
    /// (<paramref name="captureMinimap"/>), the per-node cryptomatte capture function
    /// (<paramref name="captureCryptomatte"/>) and the model tag collector
    /// (<paramref name="collectModelTags"/>). <paramref name="resumeStore"/> defaults to null
    /// (resume disabled).
    /// </summary>
    public ShaleCaptureUploadRunner(
        IShaleVersionUpload versionUpload,
        Func<ShaleCaptureMarker, ShaleCaptureNodeResult> captureNode,
        Func<IReadOnlyList<ShaleCaptureMarker>, ShaleCaptureMinimapResult> captureMinimap,
        Func<ShaleCaptureMarker, ShaleCaptureCryptomatteFileResult> captureCryptomatte,
        Func<IReadOnlyList<(Guid Id, string Tag)>> collectModelTags,
        ShaleCaptureResumeStore? resumeStore = null)
    {
        _versionUpload = versionUpload;
        _captureNode = captureNode;
        _captureMinimap = captureMinimap;
        _captureCryptomatte = captureCryptomatte;
        _collectModelTags = collectModelTags;
        _resumeStore = resumeStore;
    }

    /// <summary>
    /// Captures, uploads and links every marker in <paramref name="selectedMarkers"/>, in order,
    /// for the given project/asset. Cancellation is honoured between steps (before each node
    /// capture and before the minimap) rather than aborting one in progress.
    /// </summary>
    /// <remarks>
    /// Each captured node's files are added to the environment zip under
    /// <c>{folderKey}/{relativeOutputDir}/</c>, and the manifest's node entry records the node's
    /// group and grid coordinates. The shared minimap is added once per folder key.
    /// </remarks>
    public async Task<ShaleCaptureUploadResult> CaptureAllAsync(
        IReadOnlyList<ShaleCaptureMarker> selectedMarkers,
        ShaleAsset activeAsset,
        string projectName,
        string serverUrl,
        string token,
        string projectId,
        CancellationToken cancellationToken = default,
        ShaleCaptureExportFormat format = ShaleCaptureExportFormat.Jpg)
    {
        // Both guards run before anything is saved, so a rejected call leaves no resume state
        // behind.
        if (activeAsset is null)
        {
            return ShaleCaptureUploadResult.Fail("No active environment asset selected. Choose a project asset before capturing.");
        }

        if (selectedMarkers is null || selectedMarkers.Count == 0)
        {
            return ShaleCaptureUploadResult.Fail("No capture markers selected.");
        }

        // The version id is minted here, not by the server. The resume state records it so that a
        // resumed upload publishes under the same id.
        string versionId = Guid.NewGuid().ToString();

        // Record the plan before any render work, so a failure - or cancellation - mid-capture can
        // never be mistaken for a publishable but empty capture.
        _resumeStore?.Save(new ShaleCaptureResumeState
        {
            VersionId = versionId,
            AssetId = activeAsset.Id,
            OrganisationId = activeAsset.OrganisationId,
            ProjectId = projectId,
            ProjectName = projectName,
            AssetName = activeAsset.Name,
            Stage = ShaleCaptureResumeStage.Rendering,
            ExportFormat = format,
            Nodes = selectedMarkers.Select(m => BuildResumeNode(m)).ToList()
        });

        // markerOutcomes holds every attempted marker, failures included. capturedMarkers keeps
        // only the successes, in input order, and everything after the loop works from that list.
        List<ShaleCaptureMarkerOutcome> markerOutcomes = new();
        List<(ShaleCaptureMarker Marker, ShaleCaptureNodeResult Result)> capturedMarkers = new();

        foreach (ShaleCaptureMarker marker in selectedMarkers)
        {
            // This is checked only between nodes; a capture already running is never interrupted.
            // An early return leaves the saved state at the Rendering stage, so ResumeUploadAsync
            // will refuse it.
            if (cancellationToken.IsCancellationRequested)
            {
                return ShaleCaptureUploadResult.Cancel(markerOutcomes);
            }

            // The capture delegate is synchronous, so this async method blocks for each render.
            ShaleCaptureNodeResult result = _captureNode(marker);
            markerOutcomes.Add(new ShaleCaptureMarkerOutcome(marker, result.Success, result.Error));
            if (result.Success)
            {
                capturedMarkers.Add((marker, result));
            }
        }

        // Catches a cancellation requested during the last node's capture, before the minimap
        // render starts.
        if (cancellationToken.IsCancellationRequested)
        {
            return ShaleCaptureUploadResult.Cancel(markerOutcomes);
        }

        // Partial failure is tolerated. Only an all-failed run aborts, and it leaves the
        // Rendering-stage state in place.
        if (capturedMarkers.Count == 0)
        {
            return ShaleCaptureUploadResult.Fail("All marker captures failed.", markerOutcomes);
        }

        // The minimap is framed over every selected marker, including those whose capture failed,
        // so it can show nodes that are absent from the manifest.
        ShaleCaptureMinimapResult minimap = _captureMinimap(selectedMarkers);
        if (!minimap.Success)
        {
            return ShaleCaptureUploadResult.Fail($"Minimap capture failed: {minimap.Error}", markerOutcomes);
        }

        List<(string RelativePath, byte[] Bytes)> zipEntries = new();

        // `hasCryptomatte` drives whether the manifest's cryptomatte section is added at all; the
        // per-node cryptomatte manifests are merged into one for the scene graph.
        bool hasCryptomatte = false;
        // Merged across nodes. On a duplicate key the later node's value wins.
        var cryptomatteManifest = new Dictionary<string, string>();
        // Shared across the loop so that every marker with the same GroupId resolves to the same
        // folder index.
        var groupPathAssigner = new ShaleCaptureGroupPathAssigner();
        // Ordinals advance only for successfully captured markers, so a failed spline node does
        // not leave a gap in its group's numbering.
        var splineNodeOrdinalByGroupKey = new Dictionary<Guid, int>();
        var emittedMinimapFolders = new HashSet<string>();
        var resumeNodes = new List<ShaleCaptureResumeNode>();

        for (int i = 0; i < capturedMarkers.Count; i++)
        {
            (ShaleCaptureMarker marker, ShaleCaptureNodeResult result) = capturedMarkers[i];
            // Must run once per captured marker, in order, because both resolvers advance shared
            // per-group counters.
            string folderKey = ResolveFolderKey(marker, groupPathAssigner);
            string relativeOutputDir = ResolveRelativeOutputDir(marker, splineNodeOrdinalByGroupKey);
            string nodeFolder = $"{folderKey}/{relativeOutputDir}";

            foreach (ShaleCaptureTileFile file in result.Files)
            {
                zipEntries.Add(($"{nodeFolder}/{file.FileName}", file.Bytes));
            }

            // The minimap is shared by every node in a same-folderKey group, so it goes in the
            // group's own (not per-node) folder, exactly once per folderKey.
            if (emittedMinimapFolders.Add(folderKey))
            {
                zipEntries.Add(($"{folderKey}/{minimap.FileName}", minimap.Bytes));
            }

            // Runs after the node's main capture. A failure only drops the .exr and its manifest
            // entries; the node stays captured and its resume node records cryptomatteOk = false.
            ShaleCaptureCryptomatteFileResult cryptomatte = _captureCryptomatte(marker);
            bool cryptomatteOk = cryptomatte.Success;
            if (cryptomatteOk)
            {
                hasCryptomatte = true;
                // Named after the node's TileHash, so the file is distinguished by the tile hash
                // as well as by its node folder.
                zipEntries.Add(($"{nodeFolder}/{result.TileHash}_cryptomatte.exr", cryptomatte.Bytes));
                foreach (KeyValuePair<string, string> entry in cryptomatte.Manifest)
                {
                    cryptomatteManifest[entry.Key] = entry.Value;
                }
            }

            resumeNodes.Add(BuildResumeNode(marker, result, nodeFolder, cryptomatteOk));
        }

        // The scene graph json goes at the zip root - not in per-node folders like
        // tile/minimap/preview files.
        string sceneGraphJson = ShaleCaptureSceneGraph.BuildSceneGraphJson(cryptomatteManifest);
        byte[] sceneGraphBytes = Encoding.UTF8.GetBytes(sceneGraphJson);
        // Content-addressed: the name is the content hash of the JSON bytes followed by
        // "_scene_graph.json". It must exist before the manifest is built, because the manifest
        // records it.
        string sceneGraphFileName = $"{ShaleHash.ContentHash(sceneGraphBytes)}{SceneGraphSuffix}";
        zipEntries.Add((sceneGraphFileName, sceneGraphBytes));

        // The first capture's preview image is the environment's thumbnail, falling back to the
        // minimap as stored in a group folder when there is none.
        ShaleCaptureTileFile? previewFile = capturedMarkers[0].Result.Files
            .FirstOrDefault(f => f.FileName.EndsWith("_preview.jpg"));
        // This name is persisted in the resume state. UploadedThumbnail later keeps it only if
        // some upload entry's path equals it exactly.
        string? thumbnailFileName = previewFile?.FileName ?? $"{emittedMinimapFolders.First()}/{minimap.FileName}";
        if (previewFile is not null)
        {
            zipEntries.Add((previewFile.FileName, previewFile.Bytes));
        }

        // Built from capturedMarkers, so failed markers never appear in the manifest, and node
        // order follows the selection order.
        IReadOnlyList<ShaleCaptureManifestBuilder.NodeInput> nodeInputs = capturedMarkers
            .Select(nr => new ShaleCaptureManifestBuilder.NodeInput
            {
                Name = nr.Marker.Name,
                Position = nr.Marker.Position,
                TileHash = nr.Result.TileHash,
                GroupId = nr.Marker.GroupId,
                GroupType = nr.Marker.GroupType,
                GroupName = nr.Marker.GroupName,
                IndiceU = nr.Marker.IndiceU,
                IndiceV = nr.Marker.IndiceV,
                IndiceW = nr.Marker.IndiceW,
                GroupDimensionU = nr.Marker.GroupDimensionU,
                GroupDimensionV = nr.Marker.GroupDimensionV,
                GroupDimensionW = nr.Marker.GroupDimensionW
            })
            .ToList();

        // Every node shares the same projection/sizes, so take them from the first capture's result.
        ShaleCaptureNodeResult firstResult = capturedMarkers[0].Result;

        string manifestJson = ShaleCaptureManifestBuilder.BuildManifestJson(
            projectName,
            activeAsset.Name,
            nodeInputs,
            firstResult.EquirectWidth,
            firstResult.EquirectHeight,
            firstResult.TileSize,
            hasCryptomatte,
            minimap.Bounds,
            minimap.FileName,
            format,
            sceneGraphFileName);

        byte[] manifestBytes = Encoding.UTF8.GetBytes(manifestJson);
        // Also content-addressed: "{hash}_environment.json" at the zip root. Building the manifest
        // is the last content step, so its hash covers the scene graph name too.
        string manifestFileName = $"{ShaleHash.ContentHash(manifestBytes)}_environment.json";
        zipEntries.Add((manifestFileName, manifestBytes));

        // Last write before the upload pipeline - every staged byte from here is the immutable
        // content the state's hashes/names refer to, so a resume won't need to recompute any of it.
        if (_resumeStore is not null)
        {
            // Every file is staged before the UploadPending state is saved. A failure part-way
            // through staging leaves the state at Rendering, which resume rejects, so an
            // UploadPending state implies a complete staged set.
            foreach ((string relativePath, byte[] bytes) in zipEntries)
            {
                _resumeStore.StageFile(activeAsset.Id, relativePath, bytes);
            }

            // Only the X/Y extents of the minimap bounds are persisted.
            _resumeStore.Save(new ShaleCaptureResumeState
            {
                VersionId = versionId,
                AssetId = activeAsset.Id,
                OrganisationId = activeAsset.OrganisationId,
                ProjectId = projectId,
                ProjectName = projectName,
                AssetName = activeAsset.Name,
                Stage = ShaleCaptureResumeStage.UploadPending,
                ExportFormat = format,
                Nodes = resumeNodes,
                ManifestFileName = manifestFileName,
                ThumbnailFileName = thumbnailFileName,
                MinimapFileName = minimap.FileName,
                MinimapBoundsMinX = minimap.Bounds.Min.X,
                MinimapBoundsMinY = minimap.Bounds.Min.Y,
                MinimapBoundsMaxX = minimap.Bounds.Max.X,
                MinimapBoundsMaxY = minimap.Bounds.Max.Y
            });
        }

        return await UploadFilesAndFinalizeAsync(
            zipEntries, versionId, manifestFileName, thumbnailFileName, activeAsset,
            serverUrl, token, markerOutcomes, cancellationToken);
    }

    /// <summary>
    /// Publishes a saved-but-unfinished capture under the same version id and immutable staged
    /// files it was planned with, with the same post-upload bookkeeping as a fresh capture
    /// (version stamp, resume-store delete, best-effort embeds link).
    /// </summary>
    public async Task<ShaleCaptureUploadResult> ResumeUploadAsync(
        ShaleCaptureResumeState resumeState,
        ShaleAsset activeAsset,
        string serverUrl,
        string token,
        CancellationToken cancellationToken = default)
    {
        if (resumeState is null)
        {
            return ShaleCaptureUploadResult.Fail("No resumable capture found.");
        }

        // A null asset and a mismatched asset id are rejected the same way. The staged files are
        // keyed by asset id, so resuming against another asset would publish the wrong content.
        if (activeAsset is null || resumeState.AssetId != activeAsset.Id)
        {
            return ShaleCaptureUploadResult.Fail("This resumable capture doesn't match the active asset.");
        }

        // Only a state saved after staging (UploadPending) is resumable. A Rendering-stage state
        // may have partial or no staged files.
        if (resumeState.Stage != ShaleCaptureResumeStage.UploadPending)
        {
            return ShaleCaptureUploadResult.Fail("This capture never finished rendering, so it can't be safely resumed - discard it and capture again.");
        }

        if (_resumeStore is null)
        {
            return ShaleCaptureUploadResult.Fail("Resume is not available.");
        }

        // Nothing is re-rendered or re-hashed. The staged bytes are uploaded exactly as staged,
        // and they must still match the stored manifest and thumbnail names.
        IReadOnlyList<(string RelativePath, byte[] Bytes)> zipEntries = _resumeStore.EnumerateStagedFiles(resumeState.AssetId);
        if (zipEntries.Count == 0)
        {
            return ShaleCaptureUploadResult.Fail("No staged files found for this capture - it may already have been cleaned up.");
        }

        // Per-node outcomes aren't persisted - every node recalled here is by definition a success,
        // synthesized only to satisfy the shared finalize path's markerOutcomes parameter.
        List<ShaleCaptureMarkerOutcome> markerOutcomes = resumeState.Nodes
            .Select(n => new ShaleCaptureMarkerOutcome(
                new ShaleCaptureMarker(
                    Guid.NewGuid(), Guid.NewGuid(), n.Name,
                    new Rhino.Geometry.Point3d(n.PositionX, n.PositionY, n.PositionZ)),
                true,
                string.Empty))
            .ToList();

        return await UploadFilesAndFinalizeAsync(
            zipEntries, resumeState.VersionId, resumeState.ManifestFileName, resumeState.ThumbnailFileName, activeAsset,
            serverUrl, token, markerOutcomes, cancellationToken);
    }

    /// <summary>
    /// The shared post-render half of <see cref="CaptureAllAsync"/>/<see cref="ResumeUploadAsync"/>:
    /// upload, version-stamp, discard the resume state, and best-effort link the models.
    /// </summary>
    private async Task<ShaleCaptureUploadResult> UploadFilesAndFinalizeAsync(
        IReadOnlyList<(string RelativePath, byte[] Bytes)> uploadFiles,
        string versionId,
        string manifestFileName,
        string? thumbnailFileName,
        ShaleAsset activeAsset,
        string serverUrl,
        string token,
        List<ShaleCaptureMarkerOutcome> markerOutcomes,
        CancellationToken cancellationToken)
    {
        // The thumbnail is declared only if its exact path is among the uploaded files; otherwise
        // the version has none.
        ShaleVersionFiles versionFiles = ShaleVersionFiles.Environment(
            manifestFileName,
            UploadedThumbnail(uploadFiles, thumbnailFileName));

        ShaleVersionUploadResult uploadResult = await _versionUpload.UploadAsync(
            serverUrl, token, activeAsset.Id, versionId, uploadFiles, versionFiles, cancellationToken);
        // A cancelled or failed upload returns before the delete below, so the resume state and
        // staged files survive for a later ResumeUploadAsync.
        if (uploadResult.Cancelled)
        {
            return ShaleCaptureUploadResult.Cancel(markerOutcomes);
        }

        if (!uploadResult.Success)
        {
            return ShaleCaptureUploadResult.Fail(uploadResult.Error, markerOutcomes);
        }

        // Mutates the caller's asset so it reflects the newly published version number.
        activeAsset.LatestVersion = uploadResult.Version.Number;

        // A completed upload (even one that only falls short of the embeds link below) has
        // nothing left to resume.
        _resumeStore?.Delete(activeAsset.Id);

        // The embed link is a second, independent step: the environment version itself is
        // already published and usable. On any failure it's reported as a warning rather than
        // failing the whole capture.
        string? linkError = await SetEmbedsAsync(uploadFiles, activeAsset.Id, versionId, serverUrl, token);
        // A link error becomes a warning on an Ok result; the run still reports success with the
        // version id.
        return ShaleCaptureUploadResult.Ok(versionId, markerOutcomes, linkError is null
            ? null
            : $"The capture was saved, but the models in it couldn't be linked: {linkError}");
    }

    /// <summary>
    /// Returns null when there is nothing to link (no scene graph or no tagged models); otherwise
    /// the upload client's result for the embeds call is returned as is.
    /// </summary>
    private async Task<string?> SetEmbedsAsync(
        IReadOnlyList<(string RelativePath, byte[] Bytes)> uploadFiles,
        string environmentId,
        string versionId,
        string serverUrl,
        string token)
    {
        byte[]? sceneGraphBytes = SceneGraphOf(uploadFiles);
        if (sceneGraphBytes is null)
        {
            // No scene graph means linking is skipped silently, with no warning.
            return null;
        }

        // Models with a null or empty tag are dropped. If none remain, no embeds request is sent.
        List<(Guid Id, string Tag)> modelTags = _collectModelTags()
            .Where(tag => !string.IsNullOrEmpty(tag.Tag))
            .ToList();
        if (modelTags.Count == 0)
        {
            return null;
        }

        string sceneGraphJson = Encoding.UTF8.GetString(sceneGraphBytes);
        string embedTagsJson = ShaleCaptureSceneGraph.BuildEmbedTagsJson(modelTags);
        return await _versionUpload.SetEmbedsAsync(serverUrl, token, environmentId, versionId, sceneGraphJson, embedTagsJson);
    }

    /// <summary>
    /// The content-addressed scene graph json's bytes among an environment zip's root-level
    /// entries, or null if there is none - unlike tile/preview/cryptomatte files, which ride in
    /// per-node folders.
    /// </summary>
    public static byte[]? SceneGraphOf(IEnumerable<(string RelativePath, byte[] Bytes)> uploadFiles)
    {
        // "Root-level" means the path contains no '/'. When nothing matches, FirstOrDefault yields
        // the default tuple, whose Bytes is null.
        return uploadFiles.FirstOrDefault(file => !file.RelativePath.Contains('/')
                                                  && file.RelativePath.EndsWith(SceneGraphSuffix)).Bytes;
    }

    /// <summary>
    /// <paramref name="thumbnailFileName"/> if it is among the upload's entries, otherwise null.
    /// </summary>
    public static string? UploadedThumbnail(
        IEnumerable<(string RelativePath, byte[] Bytes)> uploadFiles,
        string? thumbnailFileName)
    {
        // An exact, case-sensitive path match. A null thumbnailFileName can only match a null
        // path, so in practice it yields null.
        bool thumbnailUploaded = uploadFiles.Any(file => file.RelativePath == thumbnailFileName);
        return thumbnailUploaded ? thumbnailFileName : null;
    }

    /// <remarks>
    /// Before rendering only <paramref name="marker"/> is known, so the tile and cryptomatte fields
    /// keep their empty defaults; after capture they are filled from <paramref name="result"/>,
    /// <paramref name="relativeOutputDir"/> and <paramref name="cryptomatteSucceeded"/>.
    /// </remarks>
    internal static ShaleCaptureResumeNode BuildResumeNode(
        ShaleCaptureMarker marker,
        ShaleCaptureNodeResult? result = null,
        string relativeOutputDir = "",
        bool cryptomatteSucceeded = false)
    {
        // The tile hash and the equirect/tile sizes fall back to empty/0 when no result is given;
        // RelativeOutputDir and CryptomatteSucceeded take their parameter defaults.
        return new ShaleCaptureResumeNode
        {
            Name = marker.Name,
            PositionX = marker.Position.X,
            PositionY = marker.Position.Y,
            PositionZ = marker.Position.Z,
            TileHash = result?.TileHash ?? string.Empty,
            GroupId = marker.GroupId,
            GroupType = marker.GroupType,
            GroupName = marker.GroupName,
            IndiceU = marker.IndiceU,
            IndiceV = marker.IndiceV,
            IndiceW = marker.IndiceW,
            GroupDimensionU = marker.GroupDimensionU,
            GroupDimensionV = marker.GroupDimensionV,
            GroupDimensionW = marker.GroupDimensionW,
            RelativeOutputDir = relativeOutputDir,
            EquirectWidth = result?.EquirectWidth ?? 0,
            EquirectHeight = result?.EquirectHeight ?? 0,
            TileSize = result?.TileSize ?? 0,
            CryptomatteSucceeded = cryptomatteSucceeded
        };
    }

    /// <summary>
    /// Markers sharing a <see cref="ShaleCaptureMarker.GroupId"/> get one folder; an ungrouped
    /// marker keeps its own. A spline group's folder comes from its spline index, any other
    /// group's (or ungrouped marker's) from its grid index.
    /// </summary>
    private static string ResolveFolderKey(ShaleCaptureMarker marker, ShaleCaptureGroupPathAssigner groupPathAssigner)
    {
        // Spline groups get a spline path. Grid groups, other group types and ungrouped markers
        // all share the grid-index sequence.
        if (marker.GroupId.HasValue && marker.GroupType == ShaleCaptureGroupType.Spline)
        {
            return ShaleCaptureGroupPathAssigner.SplinePath(groupPathAssigner.ResolveSplineIndex(marker.GroupId.Value));
        }

        // An ungrouped marker is keyed by its own Id, so each one gets its own grid folder.
        Guid groupKey = marker.GroupId ?? marker.Id;
        return ShaleCaptureGroupPathAssigner.GridPath(groupPathAssigner.ResolveGridIndex(groupKey));
    }

    /// <summary>
    /// A grid group marker's <c>{indiceU}_{indiceV}_{indiceW}</c> key (missing indices as 0); a
    /// spline group marker's own 0-based ordinal within its group, in encounter order; otherwise
    /// <c>0_0_0</c>.
    /// </summary>
    private static string ResolveRelativeOutputDir(
        ShaleCaptureMarker marker,
        Dictionary<Guid, int> splineNodeOrdinalByGroupKey)
    {
        // Missing indices become 0. For example, U=2, V=null, W=1 gives "2_0_1".
        if (marker.GroupId.HasValue && marker.GroupType == ShaleCaptureGroupType.Grid)
        {
            return $"{marker.IndiceU ?? 0}_{marker.IndiceV ?? 0}_{marker.IndiceW ?? 0}";
        }

        if (marker.GroupId.HasValue && marker.GroupType == ShaleCaptureGroupType.Spline)
        {
            Guid key = marker.GroupId.Value;
            // The first marker of a spline group gets "0", the next "1", and so on, counted in the
            // order of capturedMarkers.
            int ordinal = splineNodeOrdinalByGroupKey.TryGetValue(key, out int existing) ? existing : 0;
            splineNodeOrdinalByGroupKey[key] = ordinal + 1;
            return ordinal.ToString();
        }

        // Used for ungrouped markers and for groups that are neither grid nor spline.
        return "0_0_0";
    }
}

/// <summary>
/// Result of capturing one marker's renders: its tile files plus the shared projection sizes.
/// </summary>
public sealed class ShaleCaptureNodeResult
{
    public bool Success { get; }

    public string Error { get; }

    /// <summary>The node's tile hash - used as the manifest node entry's tile key.</summary>
    public string TileHash { get; }

    public IReadOnlyList<ShaleCaptureTileFile> Files { get; }

    public int EquirectWidth { get; }

    public int EquirectHeight { get; }

    public int TileSize { get; }

    private ShaleCaptureNodeResult(
        bool success,
        string error,
        string tileHash,
        IReadOnlyList<ShaleCaptureTileFile> files,
        int equirectWidth,
        int equirectHeight,
        int tileSize)
    {
        Success = success;
        Error = error;
        TileHash = tileHash;
        Files = files;
        EquirectWidth = equirectWidth;
        EquirectHeight = equirectHeight;
        TileSize = tileSize;
    }

    public static ShaleCaptureNodeResult Ok(
        string tileHash,
        IReadOnlyList<ShaleCaptureTileFile> files,
        int equirectWidth,
        int equirectHeight,
        int tileSize) =>
        new ShaleCaptureNodeResult(true, string.Empty, tileHash, files, equirectWidth, equirectHeight, tileSize);

    /// <summary>
    /// A failure carries no files and zero sizes; the runner never reads these for failed nodes.
    /// </summary>
    public static ShaleCaptureNodeResult Fail(string error) =>
        new ShaleCaptureNodeResult(false, error, string.Empty, Array.Empty<ShaleCaptureTileFile>(), 0, 0, 0);
}

/// <summary>
/// Result of capturing the shared minimap: its encoded image <see cref="Bytes"/> plus the bounds
/// it framed, so the manifest's minimap section can be placed.
/// </summary>
public sealed class ShaleCaptureMinimapResult
{
    public bool Success { get; }

    public string Error { get; }

    public string FileName { get; }

    /// <summary>The encoded minimap image.</summary>
    public byte[] Bytes { get; }

    /// <summary>Document-space bounds the minimap framed - empty on failure.</summary>
    public Rhino.Geometry.BoundingBox Bounds { get; }

    private ShaleCaptureMinimapResult(bool success, string error, string fileName, byte[] bytes, Rhino.Geometry.BoundingBox bounds)
    {
        Success = success;
        Error = error;
        FileName = fileName;
        Bytes = bytes;
        Bounds = bounds;
    }

    public static ShaleCaptureMinimapResult Ok(string fileName, byte[] bytes, Rhino.Geometry.BoundingBox bounds) =>
        new ShaleCaptureMinimapResult(true, string.Empty, fileName, bytes, bounds);

    /// <summary>
    /// A failed minimap has an empty name and bytes and BoundingBox.Empty as its bounds.
    /// </summary>
    public static ShaleCaptureMinimapResult Fail(string error) =>
        new ShaleCaptureMinimapResult(false, error, string.Empty, Array.Empty<byte>(), Rhino.Geometry.BoundingBox.Empty);
}

/// <summary>
/// Result of capturing one marker's cryptomatte file: its bytes plus its cryptomatte manifest.
/// A failure here is never fatal to the node - the runner just omits the file.
/// </summary>
public sealed class ShaleCaptureCryptomatteFileResult
{
    public bool Success { get; }

    public string Error { get; }

    public byte[] Bytes { get; }

    public IReadOnlyDictionary<string, string> Manifest { get; }

    private ShaleCaptureCryptomatteFileResult(bool success, string error, byte[] bytes, IReadOnlyDictionary<string, string> manifest)
    {
        Success = success;
        Error = error;
        Bytes = bytes;
        Manifest = manifest;
    }

    public static ShaleCaptureCryptomatteFileResult Ok(byte[] bytes, IReadOnlyDictionary<string, string> manifest) =>
        new ShaleCaptureCryptomatteFileResult(true, string.Empty, bytes, manifest);

    /// <summary>
    /// An empty manifest, so the merge loop would add nothing even if it ran.
    /// </summary>
    public static ShaleCaptureCryptomatteFileResult Fail(string error) =>
        new ShaleCaptureCryptomatteFileResult(false, error, Array.Empty<byte>(), new Dictionary<string, string>());
}

/// <summary>
/// Per-marker capture outcome: each node counts as one success/failure.
/// </summary>
public sealed class ShaleCaptureMarkerOutcome
{
    public ShaleCaptureMarker Marker { get; }

    public bool Success { get; }

    public string Error { get; }

    public ShaleCaptureMarkerOutcome(ShaleCaptureMarker marker, bool success, string error)
    {
        Marker = marker;
        Success = success;
        Error = error;
    }
}

/// <summary>
/// Overall outcome of a <see cref="ShaleCaptureUploadRunner.CaptureAllAsync"/> run: per-marker
/// capture outcomes plus the one upload result (published version id, cancellation, or failure).
/// </summary>
public sealed class ShaleCaptureUploadResult
{
    public bool Success { get; }

    public bool Cancelled { get; }

    public string Error { get; }

    public string VersionId { get; }

    public IReadOnlyList<ShaleCaptureMarkerOutcome> MarkerOutcomes { get; }

    /// <summary>
    /// Non-fatal notice (e.g. the models couldn't be linked) that shouldn't turn a successful
    /// run into a failure - surfaced differently from <see cref="Error"/>.
    /// </summary>
    public string? Warning { get; }

    private ShaleCaptureUploadResult(
        bool success,
        bool cancelled,
        string error,
        string versionId,
        IReadOnlyList<ShaleCaptureMarkerOutcome> markerOutcomes,
        string? warning)
    {
        Success = success;
        Cancelled = cancelled;
        Error = error;
        VersionId = versionId;
        MarkerOutcomes = markerOutcomes;
        Warning = warning;
    }

    public static ShaleCaptureUploadResult Ok(string versionId, IReadOnlyList<ShaleCaptureMarkerOutcome> markerOutcomes, string? warning = null) =>
        new ShaleCaptureUploadResult(true, false, string.Empty, versionId, markerOutcomes, warning);

    /// <summary>
    /// Null outcomes become an empty list, so MarkerOutcomes is never null.
    /// </summary>
    public static ShaleCaptureUploadResult Fail(string error, IReadOnlyList<ShaleCaptureMarkerOutcome>? markerOutcomes = null) =>
        new ShaleCaptureUploadResult(false, false, error, string.Empty, markerOutcomes ?? Array.Empty<ShaleCaptureMarkerOutcome>(), null);

    public static ShaleCaptureUploadResult Cancel(IReadOnlyList<ShaleCaptureMarkerOutcome> markerOutcomes) =>
        new ShaleCaptureUploadResult(false, true, "Capture cancelled.", string.Empty, markerOutcomes ?? Array.Empty<ShaleCaptureMarkerOutcome>(), null);
}
