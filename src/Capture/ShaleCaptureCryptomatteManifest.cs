/*
 * Serializes a hex-hash-to-name map as one JSON object, with keys sorted by the default string
 * comparer so the output order does not depend on the input dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ShalePlugin.Capture;

public static class ShaleCaptureCryptomatteManifest
{
    public static string BuildHashNameManifestJson(IReadOnlyDictionary<string, string> hexHashToName)
    {
        return JsonSerializer.Serialize(hexHashToName
            .OrderBy(kv => kv.Key)
            .ToDictionary(kv => kv.Key, kv => kv.Value));
    }
}
