/*
 * Writes the given Rhino objects to a GLB file centred on the origin, without moving the objects
 * themselves. Each live object is duplicated, shifted so the combined bounding box centre lands at
 * the origin. Only those duplicates are selected and exported, and the file is then reshaped so
 * its scene has one top-level root node. Whatever happens, the duplicates are deleted and the
 * earlier selection is restored.
 */
using System.IO;
using Rhino;
using Rhino.Geometry;
using ShalePlugin.Core;

namespace ShalePlugin.Model;

public static class ShaleModelExporter {
  public static bool ExportObjectsToGlb(
    RhinoDoc doc,
    IReadOnlyList<Guid> objectIds,
    string outputPath) {
    if (objectIds.Count == 0) return false;

    // Ids whose objects no longer exist are dropped; the export fails only when none remain.
    var originals = objectIds.Select(doc.Objects.Find).Where(o => o != null).ToList();
    if (originals.Count == 0) {
      RhinoApp.WriteLine("Shale Model export: none of the marked object ids resolved to a live RhinoObject (deleted?).");
      return false;
    }

    var combinedBbox = BoundingBox.Empty;
    foreach (var o in originals) combinedBbox.Union(o.Geometry.GetBoundingBox(true));
    if (!combinedBbox.IsValid) {
      RhinoApp.WriteLine("Shale Model export: combined bounding box of the marked objects is invalid.");
      return false;
    }

    // Recentering shifts upload bytes while the originals stay put.
    var recenterXform = Transform.Translation(Point3d.Origin - combinedBbox.Center);

    // Saved because the export is driven by the selection, which the duplicates replace.
    var originalSelection = doc.Objects.GetSelectedObjects(false, false)
      .Select(o => o.Id).ToList();
    var duplicateIds = new List<Guid>();
    try {
      doc.Objects.UnselectAll();
      foreach (var o in originals) {
        var dupId = doc.Objects.Transform(o, recenterXform, deleteOriginal: false);
        if (dupId != Guid.Empty) duplicateIds.Add(dupId);
      }
      if (duplicateIds.Count == 0) {
        RhinoApp.WriteLine("Shale Model export: recentering transform produced no duplicate objects.");
        return false;
      }
      foreach (var id in duplicateIds) doc.Objects.Select(id);
      doc.Views.Redraw();

      var exportOk = doc.ExportSelected(outputPath);
      var fileExists = File.Exists(outputPath);
      if (!exportOk || !fileExists) {
        RhinoApp.WriteLine($"Shale Model export: ExportSelected returned {exportOk}, file exists = {fileExists}.");
        return false;
      }
      WrapTopLevelNodesInRootGroup(outputPath);
      return true;
    }
    finally {
      foreach (var id in duplicateIds) doc.Objects.Delete(id, quiet: true);
      doc.Objects.UnselectAll();
      foreach (var id in originalSelection) doc.Objects.Select(id);
      doc.Views.Redraw();
    }
  }

  private static void WrapTopLevelNodesInRootGroup(string glbPath) {
    // Prefer shale-lib's normalize; when the library is absent or fails, fall back to the
    // built-in rewriter.
    if (ShaleLib.IsAvailable()) {
      // Normalised output goes to a sibling file and is copied over the original only on success;
      // the sibling is deleted either way.
      var wrappedPath = glbPath + ".normalized.glb";
      try {
        if (ShaleLib.NormalizeGlb(glbPath, wrappedPath, out _, out var normError)) {
          File.Copy(wrappedPath, glbPath, overwrite: true);
          return;
        }
        RhinoApp.WriteLine("Shale Model export: shale-lib normalize failed (" + normError + "), using the built-in rewriter.");
      }
      finally {
        if (File.Exists(wrappedPath)) File.Delete(wrappedPath);
      }
    }

    var glb = File.ReadAllBytes(glbPath);
    var rewritten = ShaleGlbRootGroupRewriter.Rewrite(glb, out var originalCount);
    // Rewrite hands back the same array when it changes nothing, such as a parse failure or a
    // single top-level node, so the file is left as written.
    if (rewritten == glb) return;

    File.WriteAllBytes(glbPath, rewritten);
    RhinoApp.WriteLine($"Shale Model export: wrapped {originalCount} top-level nodes under one new root node.");
  }
}
