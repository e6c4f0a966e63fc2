/*
 * Builds the JSON capture manifest consumed by the viewer. Camera nodes are partitioned into grid
 * groups and spline groups, each group being emitted with fixed identity placement, the shared
 * minimap bounds and its nodes. Each node gets a position normalized into a square minimap.
 * Anonymous objects are stored as object, and System.Text.Json serializes such values by their
 * runtime type, so every property appears under the name written here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

public static class ShaleCaptureManifestBuilder
{
    /// <summary>
    /// Per-camera input. The indices and dimensions are only read when the node's group turns out
    /// to be a grid group.
    /// </summary>
    public class NodeInput
    {
        public string Name { get; set; } = string.Empty;
        public Point3d Position { get; set; }
        public string TileHash { get; set; } = string.Empty;
        public Guid? GroupId { get; set; }
        public ShaleCaptureGroupType? GroupType { get; set; }
        public string? GroupName { get; set; }
        public int? IndiceU { get; set; }
        public int? IndiceV { get; set; }
        public int? IndiceW { get; set; }
        public int? GroupDimensionU { get; set; }
        public int? GroupDimensionV { get; set; }
        public int? GroupDimensionW { get; set; }
    }

    public static string BuildManifestJson(
        string projectName,
        string sceneName,
        IReadOnlyList<NodeInput> nodes,
        int equirectWidth,
        int equirectHeight,
        int tileSize,
        bool cryptomatteIncluded,
        BoundingBox minimapBounds,
        string minimapFileName,
        ShaleCaptureExportFormat format = ShaleCaptureExportFormat.Jpg,
        string sceneGraphFileName = "")
    {
        // The minimap is made square by taking the larger side and centring the smaller one. For
        // bounds with X from 0 to 10 and Y from 0 to 4, mapSize is 10 and originY is -3.
        var mapWidth = minimapBounds.Max.X - minimapBounds.Min.X;
        var mapHeight = minimapBounds.Max.Y - minimapBounds.Min.Y;
        var mapSize = Math.Max(mapWidth, mapHeight);
        var mapOriginX = mapSize > 0 ? minimapBounds.Min.X + mapWidth / 2 - mapSize / 2 : 0;
        var mapOriginY = mapSize > 0 ? minimapBounds.Min.Y + mapHeight / 2 - mapSize / 2 : 0;

        // Positions are normalized to 0–1 with Y flipped. In the example above, point (5, 2) maps
        // to x 0.5 and y 0.5. Degenerate bounds make every mapPosition null.
        object? MinimapUV(Point3d position) => mapSize > 0
            ? new
            {
                x = (position.X - mapOriginX) / mapSize,
                y = 1 - (position.Y - mapOriginY) / mapSize,
            }
            : null;

        // Split nodes into grid groups (GroupType == Grid) and spline groups (GroupType == Spline).
        // Grid nodes get "grid_{n}" paths and spline nodes get "spline_{m}" paths, assigned by
        // ShaleCaptureGroupPathAssigner in first-seen order. Cameras with GroupId == null
        // are treated as belonging to a singleton grid-style group of one node.
        void AddToGroup(List<List<NodeInput>> orderedGroups, int index, NodeInput node)
        {
            while (orderedGroups.Count <= index) orderedGroups.Add(new List<NodeInput>());
            // Assigner indices are dense and first-seen, so padding adds at most one list and no
            // list stays empty, which the groupNodes[0] reads below rely on.
            orderedGroups[index].Add(node);
        }
        var gridGroups = new List<List<NodeInput>>();
        var splineGroups = new List<List<NodeInput>>();
        var assigner = new ShaleCaptureGroupPathAssigner();
        foreach (var n in nodes)
        {
            // A spline type without a group id falls through and is treated as a lone grid node.
            if (n.GroupId != null && n.GroupType == ShaleCaptureGroupType.Spline)
            {
                AddToGroup(splineGroups, assigner.ResolveSplineIndex(n.GroupId.Value), n);
                continue;
            }
            // A fresh Guid gives each ungrouped node its own grid group. Grouped nodes of any
            // non-spline type share a grid group by id.
            var gridKey = n.GroupId ?? Guid.NewGuid();
            AddToGroup(gridGroups, assigner.ResolveGridIndex(gridKey), n);
        }

        var groupEntries = new List<object>();
        for (var groupIndex = 0; groupIndex < gridGroups.Count; groupIndex++)
        {
            var groupNodes = gridGroups[groupIndex];
            var first = groupNodes[0];
            // The first node alone decides grid handling for the whole group. Other groups get
            // dimensions of 1 and zero indices.
            var isGridGroup = first.GroupId != null && first.GroupType == ShaleCaptureGroupType.Grid;
            var dimU = isGridGroup ? first.GroupDimensionU ?? 1 : 1;
            var dimV = isGridGroup ? first.GroupDimensionV ?? 1 : 1;
            var dimW = isGridGroup ? first.GroupDimensionW ?? 1 : 1;

            // OrderBy is stable, so nodes sharing a linear index keep their input order.
            var serializedNodes = isGridGroup
                ? groupNodes.OrderBy(m =>
                    ShaleCaptureGridRigBuilder.ComputeLinearIndex(
                        m.IndiceU ?? 0, m.IndiceV ?? 0, m.IndiceW ?? 0, dimU, dimV))
                : groupNodes.AsEnumerable();

            // Grid groups are named by their group name, and lone nodes by their own name. Every
            // group repeats the same full minimap bounds.
            groupEntries.Add(new
            {
                path = ShaleCaptureGroupPathAssigner.GridPath(groupIndex),
                name = isGridGroup ? first.GroupName : first.Name,
                origin = new { x = 0d, y = 0d, z = 0d },
                rotation = new { pitch = 0d, yaw = 0d, roll = 0d },
                size = new { x = 1d, y = 1d, z = 1d },
                dimension = new { u = dimU, v = dimV, w = dimW },
                minimap_bounds = new
                {
                    min = new { x = minimapBounds.Min.X, y = minimapBounds.Min.Y },
                    max = new { x = minimapBounds.Max.X, y = minimapBounds.Max.Y },
                },
                mapName = minimapFileName,
                nodes = serializedNodes
                    .Select(m => (object)new
                    {
                        // Missing indices serialize as 0.
                        version = 1,
                        position = new { x = m.Position.X, y = m.Position.Y, z = m.Position.Z },
                        indice = new
                        {
                            u = isGridGroup ? m.IndiceU ?? 0 : 0,
                            v = isGridGroup ? m.IndiceV ?? 0 : 0,
                            w = isGridGroup ? m.IndiceW ?? 0 : 0,
                        },
                        mapPosition = MinimapUV(m.Position),
                        tileHash = m.TileHash,
                    })
                    .ToArray(),
            });
        }

        // Spline nodes keep their input order and carry no indices. Spline groups also carry no
        // size or dimension.
        var splineGroupEntries = new List<object>();
        for (var splineIndex = 0; splineIndex < splineGroups.Count; splineIndex++)
        {
            var groupNodes = splineGroups[splineIndex];
            var first = groupNodes[0];
            splineGroupEntries.Add(new
            {
                path = ShaleCaptureGroupPathAssigner.SplinePath(splineIndex),
                name = first.GroupName,
                origin = new { x = 0d, y = 0d, z = 0d },
                rotation = new { pitch = 0d, yaw = 0d, roll = 0d },
                minimap_bounds = new
                {
                    min = new { x = minimapBounds.Min.X, y = minimapBounds.Min.Y },
                    max = new { x = minimapBounds.Max.X, y = minimapBounds.Max.Y },
                },
                mapName = minimapFileName,
                nodes = groupNodes
                    .Select(m => (object)new
                    {
                        version = 1,
                        position = new { x = m.Position.X, y = m.Position.Y, z = m.Position.Z },
                        mapPosition = MinimapUV(m.Position),
                        tileHash = m.TileHash,
                    })
                    .ToArray(),
            });
        }

        // The dcc tag, worldScale, the depth and normals flags and the preview format are
        // constants. Only the tile format follows the format argument.
        var manifest = new
        {
            version = 1,
            dcc = "Blender",
            project = projectName,
            scene = sceneName,
            grids = groupEntries,
            splines = splineGroupEntries,
            capture = new
            {
                width = equirectWidth,
                height = equirectHeight,
                tileSize = tileSize,
                depth = false,
                normals = false,
                cryptomatte = cryptomatteIncluded,
            },
            export = new
            {
                previewFormat = "jpg",
                tileFormat = format.ToManifestString(),
            },
            worldScale = 1.0,
            sceneGraphUrl = sceneGraphFileName ?? string.Empty,
        };

        // Default serializer options write property names as declared, including snake_case
        // minimap_bounds.
        return JsonSerializer.Serialize(manifest);
    }
}
