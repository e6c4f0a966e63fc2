/*
 * Exports each marked entry to GLB and hashes it. It then either records that the export matches
 * the asset's latest version, or uploads it as a new version, creating an asset when none is
 * reused. Every side effect arrives as a constructor delegate: GLB writing, file reads, object
 * tags, asset lookup, document save, temp paths and deletion. The runner therefore makes no Rhino
 * or file-system calls of its own. Entries run one after another, each producing an entry result,
 * and the run fails outright only when no environment asset id is given.
 */
using ShalePlugin.Core;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Model;

public class ShaleModelExportRunner {
  private readonly IShaleProjectBackend _backend;
  private readonly IShaleVersionUpload _versionUpload;
  private readonly Func<IReadOnlyList<Guid>, string, bool> _exportObjectsToGlb;
  private readonly Func<string, byte[]> _readAllBytes;
  private readonly Func<Guid, ShaleModelObjectTag> _readTag;
  private readonly Action<Guid, ShaleModelObjectTag> _writeTag;
  private readonly Func<string, Task<ShaleAsset>> _resolveExistingAsset;
  private readonly Action _saveDocument;
  private readonly Func<string> _makeTempGlbPath;
  private readonly Action<string> _deleteTempFile;

  public ShaleModelExportRunner(
    IShaleProjectBackend backend,
    IShaleVersionUpload versionUpload,
    Func<IReadOnlyList<Guid>, string, bool> exportObjectsToGlb,
    Func<string, byte[]> readAllBytes,
    Func<Guid, ShaleModelObjectTag> readTag,
    Action<Guid, ShaleModelObjectTag> writeTag,
    Func<string, Task<ShaleAsset>> resolveExistingAsset,
    Action saveDocument,
    Func<string> makeTempGlbPath,
    Action<string> deleteTempFile) {
    _backend = backend;
    _versionUpload = versionUpload;
    _exportObjectsToGlb = exportObjectsToGlb;
    _readAllBytes = readAllBytes;
    _readTag = readTag;
    _writeTag = writeTag;
    _resolveExistingAsset = resolveExistingAsset;
    _saveDocument = saveDocument;
    _makeTempGlbPath = makeTempGlbPath;
    _deleteTempFile = deleteTempFile;
  }

  public async Task<ShaleModelExportResult> ExportAllAsync(
    IReadOnlyList<ShaleMarkedExportEntry> entries,
    string serverUrl,
    string token,
    string projectId,
    string environmentAssetId) {
    // Checked before any entry runs, so a missing asset id yields Fail with empty EntryResults and
    // no GLB is written.
    if (string.IsNullOrEmpty(environmentAssetId))
      return ShaleModelExportResult.Fail(
        "No active asset selected. Choose a project asset before exporting models.");

    var entryResults = new List<ShaleModelExportEntryResult>();
    // Entries are awaited in order; a failed entry is recorded and the loop moves on, so the
    // overall result is Ok even when every entry failed.
    foreach (var entry in entries) {
      var result = await ExportEntryAsync(entry, serverUrl, token, projectId);
      entryResults.Add(result);
    }

    // Unchanged results count as Success too, and both paths rewrite object tags, so the document
    // is saved whenever any tag may have changed.
    if (entryResults.Any(r => r.Success)) _saveDocument();

    return ShaleModelExportResult.Ok(entryResults);
  }

  private async Task<ShaleModelExportEntryResult> ExportEntryAsync(
    ShaleMarkedExportEntry entry,
    string serverUrl,
    string token,
    string projectId) {
    var tempPath = _makeTempGlbPath();
    if (!_exportObjectsToGlb(entry.ObjectIds, tempPath))
      return ShaleModelExportEntryResult.Fail(entry,
        "Export to GLB failed (temp path: " + tempPath + ").");

    var glbBytes = _readAllBytes(tempPath);
    // This hash drives both the unchanged check and the upload file name below.
    var contentHash = ShaleHash.ContentHash(glbBytes);

    // Only take the skip path when the tag resolves to exactly one asset across the whole
    // selection. An untagged object (empty AssetId) counts as no signal rather than "a
    // different asset", so only one instance of a block-style repeated asset needs the tag.
    var existingAssetId = ResolveExistingAssetId(entry);
    var existingAsset = string.IsNullOrEmpty(existingAssetId)
      ? null
      : await _resolveExistingAsset(existingAssetId);
    // No reusable asset, or a failed versions request, leaves latestVersion null, which forces an
    // upload.
    var latestVersion = existingAsset == null
      ? null
      : await LatestVersionAsync(serverUrl, token, existingAsset.Id);
    // Skips only when the newest version's hash equals this export. Tags are rewritten so every
    // object in the entry, including untagged ones, now points at that version.
    if (latestVersion is { Hash: var hash } && hash == contentHash) {
      var tag = new ShaleModelObjectTag(existingAsset.Id, latestVersion.Id, contentHash);
      foreach (var id in entry.ObjectIds) _writeTag(id, tag);
      _deleteTempFile(tempPath);
      return ShaleModelExportEntryResult.Unchanged(
        entry, existingAsset.Id, latestVersion.Id, contentHash, glbBytes.Length);
    }

    string assetId;
    if (existingAsset == null) {
      // A new asset is named after the entry's DisplayName with kind "model"; a creation failure
      // returns before any upload.
      var createResult = await _backend.CreateAssetAsync(
        serverUrl, token, projectId, entry.DisplayName, "model");
      if (!createResult.Success)
        return ShaleModelExportEntryResult.Fail(entry, createResult.Error, contentHash, glbBytes.Length);
      assetId = createResult.Asset.Id;
    }
    else {
      assetId = existingAsset.Id;
    }

    // Each upload gets a fresh random version id; with fileName it forms the UploadPath, e.g.
    // asset a1, version v9 and hash h give "a1/v9/h.glb".
    var versionId = Guid.NewGuid().ToString();
    var fileName = $"{contentHash}.glb";
    var uploadResult = await _versionUpload.UploadAsync(
      serverUrl, token, assetId, versionId,
      new[] { (fileName, glbBytes) },
      ShaleVersionFiles.Model(fileName, contentHash),
      CancellationToken.None);

    // A failed upload keeps assetId and versionId in the result so the attempt can be traced, and
    // leaves the objects' tags untouched.
    if (!uploadResult.Success)
      return ShaleModelExportEntryResult.Fail(
        entry, uploadResult.Error, contentHash, glbBytes.Length, assetId, versionId);

    var newTag = new ShaleModelObjectTag(assetId, versionId, contentHash);
    // Tags are written only after the upload succeeds, so the next run's skip check starts from
    // this version.
    foreach (var id in entry.ObjectIds) _writeTag(id, newTag);
    _deleteTempFile(tempPath);

    return ShaleModelExportEntryResult.Ok(
      entry, assetId, versionId, $"{assetId}/{versionId}/{fileName}", contentHash, glbBytes.Length);
  }

  private async Task<ShaleVersion> LatestVersionAsync(string serverUrl, string token, string assetId) {
    var versionsResult = await _backend.GetVersionsAsync(serverUrl, token, assetId);
    // Picks the version with the highest Number; an empty list or a failed request gives null.
    return versionsResult.Success
      ? versionsResult.Versions.OrderByDescending(v => v.Number).FirstOrDefault()
      : null;
  }

  /// <summary>
  /// Distinct, non-empty tagged AssetIds across the entry's objects; empty unless all tagged
  /// objects agree on exactly one. Two different tagged ids is ambiguous and gets no signal.
  /// </summary>
  private string ResolveExistingAssetId(ShaleMarkedExportEntry entry) {
    var taggedAssetIds = entry.ObjectIds
      .Select(_readTag)
      .Select(t => t.AssetId)
      .Where(id => !string.IsNullOrEmpty(id))
      .Distinct()
      .ToList();
    // E.g. tags "A", "" and "A" reduce to ["A"] and reuse A. Tags "A" and "B" give two ids and
    // return empty, so a new asset is created.
    return taggedAssetIds.Count == 1 ? taggedAssetIds[0] : string.Empty;
  }
}

public sealed class ShaleModelExportEntryResult {
  public ShaleMarkedExportEntry Entry { get; }
  public bool Success { get; }
  /// <summary>
  /// The private setter is only used by Unchanged, so Skipped implies Success.
  /// </summary>
  public bool Skipped { get; private set; }
  public string Error { get; }
  public string AssetId { get; }
  public string VersionId { get; }
  /// <summary>"{assetId}/{versionId}/{fileName}" of the uploaded file; empty when nothing was uploaded.</summary>
  public string UploadPath { get; }
  public string ContentHash { get; }
  public int GlbByteCount { get; }

  private ShaleModelExportEntryResult(
    ShaleMarkedExportEntry entry,
    bool success,
    string error,
    string assetId,
    string versionId,
    string uploadPath,
    string contentHash,
    int glbByteCount) {
    Entry = entry;
    Success = success;
    Error = error;
    AssetId = assetId;
    VersionId = versionId;
    UploadPath = uploadPath;
    ContentHash = contentHash;
    GlbByteCount = glbByteCount;
  }

  public static ShaleModelExportEntryResult Ok(
    ShaleMarkedExportEntry entry,
    string assetId,
    string versionId,
    string uploadPath,
    string contentHash,
    int glbByteCount) =>
    new(entry, true, string.Empty, assetId, versionId, uploadPath, contentHash, glbByteCount);

  /// <summary>
  /// The export's content hash already matched the asset's latest version, so no bytes were
  /// re-uploaded. AssetId/VersionId point at that existing version, but UploadPath is empty,
  /// since no file was written this run.
  /// </summary>
  public static ShaleModelExportEntryResult Unchanged(
    ShaleMarkedExportEntry entry,
    string assetId,
    string versionId,
    string contentHash,
    int glbByteCount) =>
    new(entry, true, string.Empty, assetId, versionId, string.Empty, contentHash, glbByteCount) {
      Skipped = true
    };

  /// <summary>
  /// Optional values default to empty strings and 0, so failures before hashing or asset creation
  /// can omit them.
  /// </summary>
  public static ShaleModelExportEntryResult Fail(
    ShaleMarkedExportEntry entry,
    string error,
    string contentHash = "",
    int glbByteCount = 0,
    string assetId = "",
    string versionId = "") =>
    new(entry, false, error, assetId, versionId, string.Empty, contentHash, glbByteCount);
}

public sealed class ShaleModelExportResult {
  public bool Success { get; }
  public string Error { get; }
  public IReadOnlyList<ShaleModelExportEntryResult> EntryResults { get; }

  private ShaleModelExportResult(
    bool success,
    string error,
    IReadOnlyList<ShaleModelExportEntryResult> entryResults) {
    Success = success;
    Error = error;
    EntryResults = entryResults;
  }

  public static ShaleModelExportResult Ok(IReadOnlyList<ShaleModelExportEntryResult> entryResults) =>
    new(true, string.Empty, entryResults);

  /// <summary>
  /// A failure here carries no entry results; callers read Error instead.
  /// </summary>
  public static ShaleModelExportResult Fail(string error) =>
    new(false, error, Array.Empty<ShaleModelExportEntryResult>());
}
