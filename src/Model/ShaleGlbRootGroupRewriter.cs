using System.Text.Json.Nodes;

namespace ShalePlugin.Model;

/// <summary>
/// Rhino's ExportSelected writes one top-level glTF node per Rhino object. This pass wraps
/// all top-level nodes of the default scene under one new root node after Rhino writes the file.
/// </summary>
public static class ShaleGlbRootGroupRewriter {
  public static byte[] Rewrite(byte[] glbBytes, out int originalTopLevelNodeCount) {
    originalTopLevelNodeCount = 0;
    if (!ShaleGlbContainer.TryParse(
          glbBytes,
          out var version,
          out var root,
          out var remainder)) {
      return glbBytes;
    }

    var sceneNodes = ShaleGlbContainer.ResolveSceneNodes(root, out var scene);
    if (sceneNodes == null) return glbBytes;

    var topLevel = sceneNodes.Select(n => n.GetValue<int>()).ToList();
    originalTopLevelNodeCount = topLevel.Count;
    // Zero or one top-level node needs no wrapper. The input array itself is returned, and the
    // caller detects that by reference.
    if (topLevel.Count <= 1) return glbBytes;

    var nodes = root["nodes"]?.AsArray();
    if (nodes == null) return glbBytes;

    // The count before Add is the index the new root node will get.
    var rootIndex = nodes.Count;
    var rootNode = new JsonObject {
      ["name"] = "ShaleExportRoot",
      ["children"] = new JsonArray(topLevel.Select(i => (JsonNode)i).ToArray())
    };
    nodes.Add(rootNode);
    // The scene now lists only the new root, and the old top-level nodes live on as its children.
    scene["nodes"] = new JsonArray((JsonNode)rootIndex);
    return ShaleGlbContainer.Rebuild(version, root, remainder);
  }
}
