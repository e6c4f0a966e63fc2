/*
 * Hands out dense zero-based indices to grid keys and to spline group ids in the order they are
 * first seen. Grids and splines use separate maps and counters, so repeating a key returns its
 * earlier index. The indices are formatted as "grid_n" and "spline_n" paths.
 */
using System;
using System.Collections.Generic;

namespace ShalePlugin.Capture;

public sealed class ShaleCaptureGroupPathAssigner
{
    private readonly Dictionary<Guid, int> _gridIndexByKey = new();
    private readonly Dictionary<Guid, int> _splineIndexByGroupId = new();
    private int _nextGridIndex;
    private int _nextSplineIndex;

    public int ResolveGridIndex(Guid gridKey) => ResolveIndex(_gridIndexByKey, gridKey, ref _nextGridIndex);
    public int ResolveSplineIndex(Guid groupId) => ResolveIndex(_splineIndexByGroupId, groupId, ref _nextSplineIndex);

    public static string GridPath(int index) => $"grid_{index}";
    public static string SplinePath(int index) => $"spline_{index}";

    /// <summary>
    /// Keys A, B, A resolve to 0, 1, 0. The counter advances only when a new key is stored.
    /// </summary>
    private static int ResolveIndex(Dictionary<Guid, int> indexByKey, Guid key, ref int nextIndex)
    {
        if (!indexByKey.TryGetValue(key, out var existingIndex))
        {
            existingIndex = nextIndex++;
            indexByKey[key] = existingIndex;
        }
        return existingIndex;
    }
}
