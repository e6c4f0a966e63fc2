using System.IO;
using Rhino;
using ShalePlugin.Auth;
using ShalePlugin.Dashboard;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Model;

public static class ShaleMarkedModelExport {
  public static async Task<ShaleModelExportResult> ExportAsync(
    RhinoDoc doc,
    IShaleProjectBackend backend,
    IShaleVersionUpload versionUpload) {
    var session = ShaleProjectSession.Instance;
    // The asset may be null here. The runner rejects a missing asset, so only the project is
    // checked.
    var asset = session.ActiveAsset;
    var project = session.ActiveProject;
    if (doc == null || project == null)
      return ShaleModelExportResult.Fail("No active project selected. Choose a project before exporting models.");

    var creds = ShaleSession.Instance.Credentials;
    // Snapshot the list so the runner works against a stable view while an export is still
    // awaiting a network call.
    var entries = ShaleModelExportSession.Instance.MarkedEntries.ToList();

    var runner = new ShaleModelExportRunner(backend, versionUpload,
      (ids, path) => ShaleModelExporter.ExportObjectsToGlb(doc, ids, path),
      File.ReadAllBytes,
      id => ReadTagForObject(doc, id),
      (id, tag) => WriteTagForObject(doc, id, tag),
      ResolveExistingAssetAsync,
      () => doc.Save(),
      MakeLoggedTempGlbPath,
      File.Delete);

    var result = await runner.ExportAllAsync(
      entries, creds.ServerUrl, creds.SessionId, project.Id, asset?.Id);

    // An overall failure carries no entry results, so per-entry messages and LastError are left as
    // they were.
    if (!result.Success) {
      ShaleLogSession.Instance.Log(result.Error);
      return result;
    }

    foreach (var entryResult in result.EntryResults) {
      RhinoApp.WriteLine(DescribeEntryResult(entryResult));
      // A skipped entry counts as a success and clears its error.
      entryResult.Entry.LastError = entryResult.Success ? string.Empty : entryResult.Error;
    }
    ShaleModelExportSession.Instance.NotifyEntriesChanged();

    var failed = result.EntryResults.Where(r => !r.Success).ToList();
    var unchangedCount = result.EntryResults.Count(r => r.Skipped);
    var total = result.EntryResults.Count;
    // Only the first failure's error is quoted, and every entry is already described on the
    // command line.
    ShaleLogSession.Instance.Log(failed.Count > 0
      ? $"{failed.Count} of {total} model exports failed: {failed[0].Error}"
      : $"Exported {total} model{(total == 1 ? string.Empty : "s")}"
        + (unchangedCount > 0
          ? $" ({unchangedCount} unchanged, not uploaded again)."
          : "."));
    return result;
  }

  /// <summary>
  /// The runner's step detail (asset/version ids, upload path, content hash and GLB size)
  /// goes to the Rhino command line so a failed export can be diagnosed.
  /// </summary>
  private static string DescribeEntryResult(ShaleModelExportEntryResult r) {
    if (r.Skipped)
      return $"Shale Model export: \"{r.Entry.DisplayName}\" unchanged since version {r.VersionId}, "
        + $"not uploaded (assetId={r.AssetId}, contentHash={r.ContentHash}).";
    if (r.Success)
      return $"Shale Model export: \"{r.Entry.DisplayName}\" exported "
        + $"(assetId={r.AssetId}, versionId={r.VersionId}).";
    return $"Shale Model export: \"{r.Entry.DisplayName}\" failed - {r.Error} "
      + $"(assetId={r.AssetId}, versionId={r.VersionId}, uploadPath={r.UploadPath}, "
      + $"contentHash={r.ContentHash}, glbBytes={r.GlbByteCount})";
  }

  /// <summary>Every export attempt logs its temp GLB path to the Rhino command line.</summary>
  private static string MakeLoggedTempGlbPath() {
    var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.glb");
    RhinoApp.WriteLine("Shale Model export: writing temp GLB to " + path);
    return path;
  }

  /// <summary>An object that no longer exists degrades to an empty ShaleModelObjectTag rather
  /// than throwing.</summary>
  private static ShaleModelObjectTag ReadTagForObject(RhinoDoc doc, Guid objectId) {
    var rhinoObject = doc.Objects.Find(objectId);
    // Empty fields make the runner treat this object as untagged.
    if (rhinoObject == null) return new ShaleModelObjectTag(string.Empty, string.Empty, string.Empty);
    return ShaleModelObjectTagger.ReadTag(rhinoObject);
  }

  private static void WriteTagForObject(RhinoDoc doc, Guid objectId, ShaleModelObjectTag tag) {
    var rhinoObject = doc.Objects.Find(objectId);
    if (rhinoObject != null) ShaleModelObjectTagger.WriteTag(doc, rhinoObject, tag);
  }

  /// <summary>
  /// Resolves a tag's asset id. Only an asset in the active project that is not archived is
  /// reused; anything else falls through to create-new.
  /// </summary>
  private static async Task<ShaleAsset> ResolveExistingAssetAsync(string assetId) {
    var session = ShaleProjectSession.Instance;
    var asset = await session.GetAssetAsync(assetId);
    // A null lookup, an asset from another project or an archived asset all yield null, so the
    // runner creates a new asset.
    return asset != null
      && asset.ProjectId == session.ActiveProject?.Id
      && asset.Status != "archived"
      ? asset
      : null;
  }
}
