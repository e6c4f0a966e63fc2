/*
 * Turns a note on a Shale camera node into a panorama that can be displayed and streamed.
 * FetchNodeAsync picks the note's version and loads that version's JSON manifest, keeping it per
 * version id. It resolves the note to one manifest node, builds that node's storage path and
 * fetches a preview image. DownloadTilesAsync must get the panorama that FetchNodeAsync returned,
 * because it reuses its organisation id, storage path, tile size and format to write the node's
 * tiles to disk. All storage reads go through the injected delegate, and a null result from it is
 * treated as a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ShalePlugin.Auth;
using ShalePlugin.Projects;

namespace ShalePlugin.Notes;

/// <summary>Fetches one Shale camera node as a panorama: the low-res preview for the fast
/// first frame and the full 8x4 tile cubemap for streaming enhancement. A missing file makes
/// the fetch return null or report failure instead of throwing.</summary>
public class ShaleNotePanoramaFetcher
{
    /// <summary>
    /// Eight columns by four rows gives the 32 tiles that GetTileFileNames lists and
    /// DownloadTilesAsync fetches.
    /// </summary>
    private const int TileColumns = 8;
    private const int TileRows = 4;

    /// <summary>
    /// Keyed by version id, and only successfully parsed manifests are stored, so a missing or
    /// malformed manifest is fetched again on the next call.
    /// </summary>
    private readonly Dictionary<string, Manifest> _manifestCache = new();
    /// <summary>
    /// Arguments are server URL, token, organisation id and storage path, in that order.
    /// </summary>
    private readonly Func<string, string, string, string, Task<byte[]>> _fetchStorageBytes;

    public ShaleNotePanoramaFetcher(Func<string, string, string, string, Task<byte[]>> fetchStorageBytes)
    {
        _fetchStorageBytes = fetchStorageBytes;
    }

    /// <summary>File names of the node's tiles, row by row: <c>{tileHash}_{x}_{y}.{ext}</c>,
    /// with "ktx" stored as "ktx2".</summary>
    public static IReadOnlyList<string> GetTileFileNames(string tileHash, string tileFormat)
    {
        // The row is the outer loop, so tile y*8+x comes at that index: hash "ab" with format
        // "ktx" gives "ab_0_0.ktx2" first and "ab_0_1.ktx2" ninth. An empty hash gives names like
        // "0_0.jpg".
        var prefix = string.IsNullOrEmpty(tileHash) ? string.Empty : tileHash + "_";
        var ext = tileFormat == "ktx" ? "ktx2" : tileFormat;
        return Enumerable.Range(0, TileRows)
            .SelectMany(y => Enumerable.Range(0, TileColumns).Select(x => $"{prefix}{x}_{y}.{ext}"))
            .ToList();
    }

    public async Task<ShaleNotePanorama?> FetchNodeAsync(string serverUrl, string token,
        ShaleAsset asset, IReadOnlyList<ShaleVersion> versions, ShaleNote note)
    {
        var version = ShaleVersion.FindOrLatest(versions, note.AssetVersion);
        // A null version or an empty manifest name ends the fetch with null before any storage
        // read.
        if (version == null || string.IsNullOrEmpty(version.Manifest)) return null;

        // The version's organisation takes priority over the asset's. It is stored on the panorama
        // so that tile downloads read from the same organisation.
        var orgId = string.IsNullOrEmpty(version.OrganisationId) ? asset.OrganisationId : version.OrganisationId;
        var manifest = await GetManifestAsync(serverUrl, token, orgId, asset, version);
        if (manifest == null) return null; // older versions lack the manifest

        var resolved = ResolveNode(manifest, note);
        if (resolved == null) return null;

        // Project "p", asset "a", version "v", group path "grid_0" and node key "1_2_0" give the
        // path "p/a/v/grid_0/1_2_0".
        var (groupPath, nodeKey, node) = resolved.Value;
        var panorama = new ShaleNotePanorama
        {
            OrganisationId = orgId,
            NodeStoragePath = $"{asset.ProjectId}/{asset.Id}/{version.Id}/{groupPath}/{nodeKey}",
            TileHash = node.TileHash,
            TileSize = manifest.TileSize,
            TileFormat = manifest.TileFormat
        };

        // The per-node preview (<tileHash>_node.jpg, or preview.jpg without a tile hash) is the
        // fast first frame. The shared tile preview (<tileHash>_preview.jpg) is the fallback.
        var firstFrame = string.IsNullOrEmpty(node.TileHash)
            ? $"{panorama.NodeStoragePath}/preview.jpg"
            : $"{panorama.NodeStoragePath}/{node.TileHash}_node.jpg";
        panorama.ImageBytes = await _fetchStorageBytes(serverUrl, token, orgId, firstFrame);
        // The shared preview is tried only when a tile hash exists. If both reads fail, the method
        // returns null, so a caller never gets a panorama without first-frame bytes.
        if (panorama.ImageBytes == null && !string.IsNullOrEmpty(node.TileHash))
            panorama.ImageBytes = await _fetchStorageBytes(serverUrl, token, orgId,
                panorama.NodeStoragePath + "/" + node.TileHash + "_preview.jpg");

        return panorama.ImageBytes == null ? null : panorama;
    }

    /// <summary>Fetches every tile of the node that is not already cached under
    /// <paramref name="outputDirectory"/>. Per-file failures are tolerated.</summary>
    public async Task<bool> DownloadTilesAsync(string serverUrl, string token,
        ShaleNotePanorama panorama, string outputDirectory)
    {
        // A manifest without capture.tileSize or export.tileFormat keeps the defaults 0 and empty,
        // and then nothing is created on disk.
        if (panorama.TileSize <= 0 || string.IsNullOrEmpty(panorama.TileFormat)) return false;
        Directory.CreateDirectory(outputDirectory);
        // Without a hash the file names carry nothing node-specific, so an existing file can't be
        // assumed to belong to this node and every tile is fetched again.
        var useCache = !string.IsNullOrEmpty(panorama.TileHash);

        // Tiles download in parallel.
        var results = await Task.WhenAll(GetTileFileNames(panorama.TileHash, panorama.TileFormat).Select(async name =>
        {
            var path = Path.Combine(outputDirectory, name);
            // A zero-length file counts as missing and is refetched.
            if (useCache && File.Exists(path) && new FileInfo(path).Length > 0) return true;
            // The tile size is a folder in the remote path, for example
            // ".../1_2_0/512/ab_3_1.ktx2".
            var bytes = await _fetchStorageBytes(serverUrl, token, panorama.OrganisationId,
                $"{panorama.NodeStoragePath}/{panorama.TileSize}/{name}");
            if (bytes == null || bytes.Length == 0) return false;
            try
            {
                var partialPath = path + ".part"; // atomic so a killed download never poisons the cache
                File.WriteAllBytes(partialPath, bytes);
                // File.Move with two arguments fails when the destination exists, so the old tile
                // is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(partialPath, path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }));
        // A single failed tile makes the result false, though tiles that succeeded stay written.
        return results.All(ok => ok);
    }

    private async Task<Manifest?> GetManifestAsync(string serverUrl, string token, string orgId,
        ShaleAsset asset, ShaleVersion version)
    {
        // The cache key ignores server and organisation, so one instance serves a single server.
        if (_manifestCache.TryGetValue(version.Id, out var cached)) return cached;
        var bytes = await _fetchStorageBytes(serverUrl, token, orgId,
            $"{asset.ProjectId}/{asset.Id}/{version.Id}/{version.Manifest}");
        if (bytes == null) return null;
        Manifest parsed;
        try
        {
            parsed = ParseManifest(bytes);
        }
        catch (JsonException)
        {
            return null;
        }
        _manifestCache[version.Id] = parsed;
        return parsed;
    }

    private static Manifest ParseManifest(byte[] bytes)
    {
        // Malformed JSON throws JsonException here, which GetManifestAsync turns into a null
        // manifest.
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        var manifest = new Manifest();
        // Grids are added before splines, so the "first grid" fallback in ResolveNode finds a grid
        // whenever one exists.
        foreach (var (collection, isSpline) in new[] { ("grids", false), ("splines", true) })
        {
            if (!root.TryGetProperty(collection, out var groups) || groups.ValueKind != JsonValueKind.Array) continue;
            foreach (var group in groups.EnumerateArray())
            {
                var manifestGroup = new ManifestGroup
                {
                    Name = ShaleHttpClient.GetStringOrEmpty(group, "name"),
                    Path = ShaleHttpClient.GetStringOrDefault(group, "path", isSpline ? "spline_0" : "grid_0"),
                    IsSpline = isSpline
                };
                if (group.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
                    manifestGroup.Nodes.AddRange(nodes.EnumerateArray().Select(ParseManifestNode));
                manifest.Groups.Add(manifestGroup);
            }
        }

        if (root.TryGetProperty("capture", out var capture) && capture.ValueKind == JsonValueKind.Object)
            manifest.TileSize = ShaleHttpClient.GetIntOrDefault(capture, "tileSize", 0);
        if (root.TryGetProperty("export", out var export) && export.ValueKind == JsonValueKind.Object)
            manifest.TileFormat = ShaleHttpClient.GetStringOrEmpty(export, "tileFormat");
        return manifest;
    }

    private static ManifestNode ParseManifestNode(JsonElement element)
    {
        // -1 marks an indice component that is absent, so such a node has key "-1_-1_-1" when
        // picked by distance.
        var node = new ManifestNode { U = -1, V = -1, W = -1 };
        if (element.TryGetProperty("indice", out var indice) && indice.ValueKind == JsonValueKind.Object)
        {
            node.U = ShaleHttpClient.GetIntOrDefault(indice, "u", -1);
            node.V = ShaleHttpClient.GetIntOrDefault(indice, "v", -1);
            node.W = ShaleHttpClient.GetIntOrDefault(indice, "w", -1);
        }
        if (element.TryGetProperty("position", out var position) && position.ValueKind == JsonValueKind.Object)
        {
            node.PosX = ShaleHttpClient.GetDoubleOrDefault(position, "x", 0);
            node.PosY = ShaleHttpClient.GetDoubleOrDefault(position, "y", 0);
            node.PosZ = ShaleHttpClient.GetDoubleOrDefault(position, "z", 0);
        }
        node.TileHash = ShaleHttpClient.GetStringOrDefault(element, "tileHash", string.Empty);
        return node;
    }

    // Spline groups take the bracketed number of the node id as node index, grid node ids
    // carrying "[u,v,w]" are matched by indice, and anything else falls back to the nearest
    // manifest node by distance.
    private static (string GroupPath, string NodeKey, ManifestNode Node)? ResolveNode(Manifest manifest, ShaleNote note)
    {
        var groupId = note.CaptureGroupId;
        // The group is chosen by name when the note has a group id. Otherwise it is the first
        // grid, and only when no grid exists, the first spline group.
        var group = manifest.Groups.FirstOrDefault(g => !string.IsNullOrEmpty(groupId) && g.Name == groupId)
                    ?? manifest.Groups.FirstOrDefault(g => !g.IsSpline)
                    ?? manifest.Groups.FirstOrDefault();
        if (group == null || group.Nodes.Count == 0) return null;

        var wanted = ParseNodeIndices(note.NodeId);
        if (group.IsSpline)
        {
            // The first bracketed number is the node index.
            var index = wanted.Length > 0 ? wanted[0] : 0;
            if (index < 0 || index >= group.Nodes.Count) return null;
            return (group.Path, index.ToString(), group.Nodes[index]);
        }

        // Exactly three numbers are needed; "[1,2]" skips straight to the distance search.
        if (wanted.Length == 3)
        {
            var byIndice = group.Nodes.FirstOrDefault(n => n.U == wanted[0] && n.V == wanted[1] && n.W == wanted[2]);
            if (byIndice != null) return (group.Path, $"{byIndice.U}_{byIndice.V}_{byIndice.W}", byIndice);
        }

        // A note with no match and no position resolves to nothing.
        if (!note.HasPosition) return null;
        // Squared distance orders the nodes just as true distance would. OrderBy is stable, so on
        // a tie the earlier manifest node wins.
        var nearest = group.Nodes.OrderBy(n =>
            Math.Pow(n.PosX - note.PosX, 2) + Math.Pow(n.PosY - note.PosY, 2) + Math.Pow(n.PosZ - note.PosZ, 2)).First();
        return (group.Path, $"{nearest.U}_{nearest.V}_{nearest.W}", nearest);
    }

    private static int[] ParseNodeIndices(string nodeId)
    {
        // Only the first '[' and first ']' count, and "[]" or "][" yields nothing. Any part that
        // isn't an integer empties the whole result: "[1,x,3]" gives none, while "[ 1, 2 ,3 ]"
        // gives 1, 2, 3.
        var start = nodeId.IndexOf('[');
        var end = nodeId.IndexOf(']');
        if (start < 0 || end <= start + 1) return Array.Empty<int>();
        var indices = new List<int>();
        foreach (var part in nodeId.Substring(start + 1, end - start - 1).Split(','))
        {
            if (!int.TryParse(part.Trim(), out var value)) return Array.Empty<int>();
            indices.Add(value);
        }
        return indices.ToArray();
    }

    /// <summary>
    /// Holds only the fields the fetcher reads. TileSize 0 and an empty TileFormat mean the
    /// manifest did not provide them.
    /// </summary>
    private class Manifest
    {
        public int TileSize { get; set; }
        public string TileFormat { get; set; } = string.Empty;
        public List<ManifestGroup> Groups { get; } = new();
    }

    private class ManifestGroup
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsSpline { get; set; }
        public List<ManifestNode> Nodes { get; } = new();
    }

    private class ManifestNode
    {
        public int U { get; set; }
        public int V { get; set; }
        public int W { get; set; }
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double PosZ { get; set; }
        public string TileHash { get; set; } = string.Empty;
    }
}
