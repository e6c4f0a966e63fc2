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

    /// <summary>
    /// The viewer's frame is Y-down with the image centre at +X; Rhino's is Z-up: the top of the
    /// panorama maps to +Z. Rays, stitching and note markers all use this one mapping.
    /// </summary>
    public static Vector3d WebDirectionToRhino(ShaleVector3 webDirection) =>
        new Vector3d(webDirection.X, webDirection.Z, -webDirection.Y);
}

public static class ShaleRhinoRenderCapture
{
    public static ShaleRgbaImage RenderActiveView() => throw new NotImplementedException();

    public static void SettleAfterRenderCommand() => throw new NotImplementedException();
}
