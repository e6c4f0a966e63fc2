using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Core;

namespace ShalePlugin.Capture;

// TODO(capture issue): the bodies.
public static class ShaleCubeFaceRenderer
{
    public static IReadOnlyList<ShaleRgbaImage> CaptureSixFaces(RhinoDoc doc, Point3d position, int faceSize) => throw new NotImplementedException();
}

public static class ShaleCubeToEquirectStitcher
{
    public static void Stitch(byte[][] faceRgba, int faceSize, byte[] equirectRgba, int equirectWidth, int equirectHeight) => throw new NotImplementedException();

    public static Vector3d WebDirectionToRhino(ShaleVector3 webDirection) => throw new NotImplementedException();
}

public static class ShaleRhinoRenderCapture
{
    public static ShaleRgbaImage RenderActiveView() => throw new NotImplementedException();

    public static void SettleAfterRenderCommand() => throw new NotImplementedException();
}

public static class ShaleSceneMeshCollector
{
    public static IEnumerable<Mesh> GetConcreteMeshesRecursive(RhinoObject obj) => throw new NotImplementedException();

    public static Mesh CollectVisibleMeshes(RhinoDoc doc) => throw new NotImplementedException();

    public static ShaleRaycastHit? RaycastMesh(Mesh mesh, Ray3d ray) => throw new NotImplementedException();
}
