using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

/// <summary>
/// The scene as meshes, for rays: cryptomatte pixels and note markers.
/// </summary>
public static class ShaleSceneMeshCollector
{
    /// <summary>
    /// The object's meshes in world coordinates: a mesh object's own mesh, the render meshes of
    /// other objects, and for a block instance the meshes of its definition's objects, placed by
    /// the instance transform (nested blocks included). Each mesh is a copy.
    /// </summary>
    public static IEnumerable<Mesh> GetConcreteMeshesRecursive(RhinoObject obj)
    {
        if (obj is InstanceObject instance)
        {
            foreach (var child in instance.InstanceDefinition.GetObjects())
            {
                foreach (var mesh in GetConcreteMeshesRecursive(child))
                {
                    mesh.Transform(instance.InstanceXform);
                    yield return mesh;
                }
            }
        }
        else if (obj.Geometry is Mesh mesh)
        {
            yield return mesh.DuplicateMesh();
        }
        else
        {
            foreach (var renderMesh in obj.GetMeshes(MeshType.Render))
            {
                yield return renderMesh.DuplicateMesh();
            }
        }
    }

    /// <summary>One mesh of every object on a visible layer.</summary>
    public static Mesh CollectVisibleMeshes(RhinoDoc doc)
    {
        var combined = new Mesh();
        foreach (var obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
        {
            if (!doc.Layers[obj.Attributes.LayerIndex].IsVisible)
            {
                continue;
            }

            foreach (var mesh in GetConcreteMeshesRecursive(obj))
            {
                combined.Append(mesh);
            }
        }

        return combined;
    }

    /// <summary>The nearest hit in front of the ray's origin and the hit face's normal (unit length); null on a miss.</summary>
    public static ShaleRaycastHit? RaycastMesh(Mesh mesh, Ray3d ray)
    {
        var t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray, out var faces);
        if (t < 0 || faces == null || faces.Length == 0)
        {
            return null;
        }

        // The face's first three corners span its plane, for quads too.
        var face = mesh.Faces[faces[0]];
        Point3d a = mesh.Vertices[face.A], b = mesh.Vertices[face.B], c = mesh.Vertices[face.C];
        var normal = Vector3d.CrossProduct(b - a, c - a);
        normal.Unitize();
        return new ShaleRaycastHit(ray.PointAt(t), normal);
    }
}
