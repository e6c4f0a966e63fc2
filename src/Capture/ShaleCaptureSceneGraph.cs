/*
 * Builds two JSON strings: a flat scene graph of named mesh entries sorted by hash key, and a list
 * of version-id tags, one per object node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ShalePlugin.Capture
{
    public static class ShaleCaptureSceneGraph
    {
        public static string BuildSceneGraphJson(IReadOnlyDictionary<string, string> hexHashToName)
        {
            // Each key must be hex text that fits in 32 bits; otherwise Convert.ToUInt32 throws.
            var objects = hexHashToName
                .OrderBy(kv => kv.Key)
                .Select(kv => new { name = kv.Value, hash = Convert.ToUInt32(kv.Key, 16), type = "mesh", children = Array.Empty<object>() });
            return JsonSerializer.Serialize(new { graph = objects });
        }

        public static string BuildEmbedTagsJson(IEnumerable<(Guid ObjectId, string VersionId)> taggedObjects)
        {
            // Objects with a null or empty version id are left out of the tag list.
            var tags = taggedObjects
                .Where(tagged => !string.IsNullOrEmpty(tagged.VersionId))
                .Select(tagged => new
                {
                    version_id = tagged.VersionId,
                    node = ShaleMurmurHash3.ObjectNode(tagged.ObjectId),
                });
            return JsonSerializer.Serialize(tags);
        }
    }
}
