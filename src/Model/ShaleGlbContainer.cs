/*
 * Splits a binary glTF (GLB) file into its version, parsed JSON chunk and every byte after that
 * chunk, and reassembles those three parts into a new GLB. TryParse and Rebuild are meant as a
 * pair: the remainder, such as a following binary chunk with its own header, passes through as
 * opaque bytes, so only the JSON can change. ResolveSceneNodes finds the default scene's top-level
 * node array inside the parsed JSON.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ShalePlugin.Model;

public static class ShaleGlbContainer {
  public static bool TryParse(
    byte[] glbBytes,
    out uint version,
    out JsonObject root,
    out byte[] remainder) {
    version = 0;
    root = null;
    remainder = null;

    // 20 bytes cover the 12-byte file header plus the JSON chunk's length and type words, so the
    // JSON data starts at offset 20.
    if (glbBytes.Length < 20) return false;
    version = BitConverter.ToUInt32(glbBytes, 4);
    var jsonLength = (int)BitConverter.ToUInt32(glbBytes, 12);
    // A stated length past the data, or overflowing to negative, is a malformed file.
    if (jsonLength < 0 || jsonLength > glbBytes.Length - 20) return false;
    var json = new byte[jsonLength];
    Array.Copy(glbBytes, 20, json, 0, jsonLength);
    var remainderOffset = 20 + jsonLength;
    var remainderLength = glbBytes.Length - remainderOffset;
    remainder = new byte[remainderLength];
    Array.Copy(glbBytes, remainderOffset, remainder, 0, remainderLength);
    root = JsonNode.Parse(Encoding.UTF8.GetString(json))?.AsObject();
    return root != null;
  }

  public static JsonArray ResolveSceneNodes(JsonObject root, out JsonObject scene) {
    var sceneIndex = root.TryGetPropertyValue("scene", out var sceneNode) && sceneNode != null
      ? sceneNode.GetValue<int>()
      : 0;
    var scenes = root["scenes"]?.AsArray();
    scene = scenes is not null && sceneIndex < scenes.Count
      ? scenes[sceneIndex]?.AsObject()
      : null;
    return scene?["nodes"]?.AsArray();
  }

  public static byte[] Rebuild(uint version, JsonObject root, byte[] remainder) {
    var rawJson = Encoding.UTF8.GetBytes(root.ToJsonString());
    // Pads the JSON to a multiple of 4 with spaces: 1001 bytes gets 3, 1000 gets 0.
    var padding = (4 - rawJson.Length % 4) % 4;
    var paddedJson = new byte[rawJson.Length + padding];
    Array.Copy(rawJson, paddedJson, rawJson.Length);
    for (var i = rawJson.Length; i < paddedJson.Length; i++) paddedJson[i] = 0x20;

    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(stream);
    writer.Write(Encoding.ASCII.GetBytes("glTF"));
    writer.Write(version);
    // The total length is unknown until everything is written, so this zero is patched at offset 8
    // below.
    writer.Write(0u);
    writer.Write((uint)paddedJson.Length);
    writer.Write(0x4E4F534A);
    writer.Write(paddedJson);
    writer.Write(remainder);
    var bytes = stream.ToArray();
    Array.Copy(BitConverter.GetBytes((uint)bytes.Length), 0, bytes, 8, 4);
    return bytes;
  }
}
