/*
 * Renders a cryptomatte-style ID pass for an equirectangular panorama seen from one point in a
 * Rhino document, by casting rays. The mesh geometry of every document object is appended into one
 * combined mesh. Cumulative face counts are kept per appended mesh, so a hit face can be mapped
 * back to its object's hash and display name. Rows are traced in parallel. Each pixel casts
 * samplesPerAxis² rays and keeps the nearest hit. It then writes the object's hash float into R
 * and 1 into G, and records the hash's hex key and the display name in a shared manifest. Pixels
 * with no hit stay 0 in both channels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ShalePlugin.Core;

namespace ShalePlugin.Capture;

public static class ShaleCaptureCryptomatteRenderer
{
    /// <summary>
    /// HashR and CoverageG are row-major arrays of width*height values, indexed as y*width+x.
    /// Manifest maps each hex key that appears in HashR to the display name of its object.
    /// </summary>
    public readonly struct CryptomatteRenderResult
    {
        public float[] HashR { get; }
        public float[] CoverageG { get; }
        public IReadOnlyDictionary<string, string> Manifest { get; }

        public CryptomatteRenderResult(float[] hashR, float[] coverageG, IReadOnlyDictionary<string, string> manifest)
        {
            HashR = hashR;
            CoverageG = coverageG;
            Manifest = manifest;
        }
    }

    /// <summary>
    /// With samplesPerAxis 0 no rays are cast and every pixel stays empty. A larger value trades
    /// time for fewer missed thin objects, but coverage stays binary.
    /// </summary>
    public static CryptomatteRenderResult Render(RhinoDoc doc, Point3d position, int width, int height, int samplesPerAxis = 1)
    {
        var combined = new Mesh();
        var boundaries = new List<int>();
        var displayNames = new List<string>();
        var hashFloats = new List<float>();

        foreach (var obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
        {
            var displayName = ResolveDisplayName(obj);
            var hashFloat = ShaleMurmurHash3.ObjectHashFloat(obj.Id);
            foreach (var mesh in ShaleSceneMeshCollector.GetConcreteMeshesRecursive(obj))
            {
                combined.Append(mesh);
                // Each entry is the face count after its mesh was appended, which is one past that
                // mesh's last face. For example, meshes of 4 and 6 faces give [4, 10].
                boundaries.Add(combined.Faces.Count);
                // The name and hash lists run parallel to boundaries, one entry per appended mesh,
                // so an object with several meshes repeats its name and hash.
                displayNames.Add(displayName);
                hashFloats.Add(hashFloat);
            }
        }

        // The snapshots are only read by the worker threads below, and nothing appends to them
        // after this point.
        var boundariesArray = boundaries.ToArray();
        var displayNamesArray = displayNames.ToArray();
        var hashFloatsArray = hashFloats.ToArray();
        var subOffsets = BuildSubPixelOffsets(samplesPerAxis);

        var hashR = new float[width * height];
        var coverageG = new float[width * height];

        var manifest = new Dictionary<string, string>();
        var manifestLock = new object();

        // Each row writes only its own pixel indices, so the two float arrays need no locking.
        // Only the shared manifest dictionary is guarded.
        Parallel.For(0, height, y =>
        {
            // The per-row buffers are cleared and reused for every pixel instead of being
            // allocated per pixel.
            var distances = new List<double>(subOffsets.Length * subOffsets.Length);
            var faceIndices = new List<int>(subOffsets.Length * subOffsets.Length);

            for (var x = 0; x < width; x++)
            {
                distances.Clear();
                faceIndices.Clear();

                foreach (var ry in subOffsets)
                {
                    // Sub-pixel offsets place samples inside the pixel. With 2 samples per axis
                    // the offsets are 0.25 and 0.75, so row y=3 of height 100 samples v=0.0325 and
                    // v=0.0375.
                    var v = (y + ry) / height;
                    foreach (var rx in subOffsets)
                    {
                        var u = (x + rx) / width;
                        var webDirection = ShalePanoramaProjection.EquirectUVToDirection(u, v);
                        // The equirect projection yields a direction in the web viewer's axis
                        // convention, which must be converted to Rhino axes before the ray is
                        // built.
                        var rayDirection = ShaleCubeToEquirectStitcher.WebDirectionToRhino(webDirection);
                        var ray = new Ray3d(position, rayDirection);

                        // A negative parameter or an empty face list means the ray missed. Only
                        // the first reported face is kept for a hit.
                        var hitParam = Intersection.MeshRay(combined, ray, out var hitFaces);
                        if (hitParam < 0 || hitFaces == null || hitFaces.Length == 0)
                        {
                            continue;
                        }

                        distances.Add(hitParam);
                        faceIndices.Add(hitFaces[0]);
                    }
                }

                // The nearest hit over all sub-samples decides the pixel. A pixel with any hit
                // gets full coverage, not the fraction of samples that hit.
                var bestFaceIndex = SelectClosestHitFaceIndex(distances, faceIndices);
                if (bestFaceIndex < 0) continue;

                var objectIndex = ResolveObjectIndexForFace(boundariesArray, bestFaceIndex);
                // A face index equal to a boundary past the last mesh resolves to one beyond the
                // arrays, so it is skipped here.
                if (objectIndex >= hashFloatsArray.Length) continue;

                var displayName = displayNamesArray[objectIndex];
                var hashFloat = hashFloatsArray[objectIndex];

                var pixelIndex = y * width + x;
                hashR[pixelIndex] = hashFloat;
                coverageG[pixelIndex] = 1.0f;

                var hex = ShaleMurmurHash3.HashFloatToHexKey(hashFloat);
                lock (manifestLock)
                {
                    // Every pixel of an object writes the same key and name, so later writes for
                    // that object overwrite the entry with an identical value.
                    manifest[hex] = displayName;
                }
            }
        });

        return new CryptomatteRenderResult(hashR, coverageG, manifest);
    }

    /// <summary>
    /// A block instance without its own attribute name falls back to its instance definition's
    /// name.
    /// </summary>
    public static string ResolveDisplayName(RhinoObject obj)
    {
        var definitionName = (obj as InstanceObject)?.InstanceDefinition?.Name;
        return ResolveObjectName(obj.Attributes.Name, definitionName, obj.Id);
    }

    /// <summary>
    /// Precedence is attribute name, then definition name, then "Object_" plus the id as 32 hex
    /// digits without hyphens. Whitespace-only names count as missing.
    /// </summary>
    public static string ResolveObjectName(string attributeName, string definitionName, Guid id)
    {
        if (!string.IsNullOrWhiteSpace(attributeName)) return attributeName;
        if (!string.IsNullOrWhiteSpace(definitionName)) return definitionName;
        return $"Object_{id:N}";
    }

    /// <summary>
    /// An exact match at k means the face is the first face of mesh k+1. Otherwise the complement
    /// gives the first boundary greater than the face. With [4,10], face 3 maps to 0, face 4 maps
    /// to 1, and face 9 maps to 1.
    /// </summary>
    public static int ResolveObjectIndexForFace(int[] cumulativeFaceCounts, int faceIndex)
    {
        var binarySearchResult = Array.BinarySearch(cumulativeFaceCounts, faceIndex);
        return binarySearchResult >= 0 ? binarySearchResult + 1 : ~binarySearchResult;
    }

    /// <summary>
    /// Produces stratified centres in [0,1). For example, 4 samples give 0.125, 0.375, 0.625 and
    /// 0.875. Zero gives an empty array.
    /// </summary>
    public static double[] BuildSubPixelOffsets(int samplesPerAxis)
    {
        var offsets = new double[samplesPerAxis];
        for (var i = 0; i < samplesPerAxis; i++)
        {
            offsets[i] = (i + 0.5) / samplesPerAxis;
        }
        return offsets;
    }

    /// <summary>
    /// Negative distances are ignored. On equal distances the earlier sample wins. The method
    /// returns -1 when there is no valid hit.
    /// </summary>
    public static int SelectClosestHitFaceIndex(IReadOnlyList<double> hitDistances, IReadOnlyList<int> faceIndices)
    {
        var closestFaceIndex = -1;
        var closestDistance = double.MaxValue;
        for (var i = 0; i < hitDistances.Count; i++)
        {
            if (hitDistances[i] < 0) continue;
            if (hitDistances[i] < closestDistance)
            {
                closestDistance = hitDistances[i];
                closestFaceIndex = faceIndices[i];
            }
        }
        return closestFaceIndex;
    }
}
