/*
 * Computes the node layout of a grid capture rig. Local offsets are centred on the anchor's origin
 * and then mapped to world space through the anchor transform. Nodes are generated with U varying
 * fastest, then V, then W. ComputeLinearIndex reproduces that order, so a node's linear index
 * equals its position in the list.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

public static class ShaleCaptureGridRigBuilder
{
    public readonly struct GridNodeOffset
    {
        public int U { get; }
        public int V { get; }
        public int W { get; }
        public Point3d LocalOffset { get; }

        public GridNodeOffset(int u, int v, int w, Point3d localOffset)
        {
            U = u;
            V = v;
            W = w;
            LocalOffset = localOffset;
        }
    }

    public readonly struct GridNodeWorldPosition
    {
        public int U { get; }
        public int V { get; }
        public int W { get; }
        public Point3d WorldPosition { get; }

        public GridNodeWorldPosition(int u, int v, int w, Point3d worldPosition)
        {
            U = u;
            V = v;
            W = w;
            WorldPosition = worldPosition;
        }
    }

    public static IReadOnlyList<GridNodeOffset> ComputeNodeOffsets(int countX, int countY, int countZ, double spacing)
    {
        // Half the grid extent on each axis centres the nodes. For example, countX 3 with spacing
        // 2 gives an offset of 2 and x values of -2, 0 and 2.
        var offsetX = (countX - 1) * spacing * 0.5;
        var offsetY = (countY - 1) * spacing * 0.5;
        var offsetZ = (countZ - 1) * spacing * 0.5;

        var nodes = new List<GridNodeOffset>(countX * countY * countZ);
        // With W outermost and U innermost, list position equals ComputeLinearIndex. A zero count
        // on any axis yields an empty list.
        for (var w = 0; w < countZ; w++)
        {
            for (var v = 0; v < countY; v++)
            {
                for (var u = 0; u < countX; u++)
                {
                    var local = new Point3d(
                        u * spacing - offsetX,
                        v * spacing - offsetY,
                        w * spacing - offsetZ);
                    nodes.Add(new GridNodeOffset(u, v, w, local));
                }
            }
        }
        return nodes;
    }

    public static IReadOnlyList<GridNodeWorldPosition> ApplyAnchorTransform(
        IReadOnlyList<GridNodeOffset> offsets,
        Transform anchorXform)
    {
        var result = new List<GridNodeWorldPosition>(offsets.Count);
        foreach (var offset in offsets)
        {
            // The full anchor transform is applied, so rotation and scale of the anchor instance
            // also move and stretch the nodes.
            var worldPosition = anchorXform * offset.LocalOffset;
            result.Add(new GridNodeWorldPosition(offset.U, offset.V, offset.W, worldPosition));
        }
        return result;
    }

    /// <summary>
    /// For example, with dimensions 3 by 3, node (1, 2, 0) gets 1 + 2*3 = 7.
    /// </summary>
    public static int ComputeLinearIndex(int u, int v, int w, int dimU, int dimV)
    {
        return u + v * dimU + w * dimU * dimV;
    }
}
