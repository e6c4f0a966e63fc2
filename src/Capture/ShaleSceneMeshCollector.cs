using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

// TODO(notes issue): the bodies.
public static class ShaleSceneMeshCollector
{
    public static IEnumerable<Mesh> GetConcreteMeshesRecursive(RhinoObject obj) => throw new NotImplementedException();

    public static Mesh CollectVisibleMeshes(RhinoDoc doc) => throw new NotImplementedException();

    public static ShaleRaycastHit? RaycastMesh(Mesh mesh, Ray3d ray) => throw new NotImplementedException();
}
