using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using ShalePlugin.Core;

namespace ShalePlugin.Capture;

/// <summary>
/// Renders the six 90° faces of a cube around a point through the active viewport's camera.
/// </summary>
public static class ShaleCubeFaceRenderer
{
    /// <summary>
    /// The faces' view directions and up vectors, in the order <see cref="CaptureSixFaces"/>
    /// returns them and <see cref="ShaleCubeToEquirectStitcher.Stitch"/> reads them:
    /// +X, -X, +Y, -Y, +Z, -Z. Right is direction × up; row 0 of a face is its top.
    /// </summary>
    internal static readonly (Vector3d Direction, Vector3d Up)[] Faces =
    {
        (Vector3d.XAxis, Vector3d.ZAxis),
        (-Vector3d.XAxis, Vector3d.ZAxis),
        (Vector3d.YAxis, Vector3d.ZAxis),
        (-Vector3d.YAxis, Vector3d.ZAxis),
        (Vector3d.ZAxis, Vector3d.YAxis),
        (-Vector3d.ZAxis, Vector3d.YAxis),
    };

    // A 35 mm lens of 12 mm spans 90° across the frame's smaller side, so a square frame is 90° both ways.
    private const double NinetyDegreeLens = 12.0;

    /// <summary>
    /// Six square faceSize² captures from <paramref name="position"/>; the viewport is put back
    /// afterwards. Throws when there is no active view or a capture fails.
    /// </summary>
    public static IReadOnlyList<ShaleRgbaImage> CaptureSixFaces(RhinoDoc doc, Point3d position, int faceSize)
    {
        var view = doc.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino view to render from.");
        var viewport = view.ActiveViewport;
        var originalInfo = new ViewportInfo(viewport);
        var faces = new List<ShaleRgbaImage>();
        try
        {
            viewport.ChangeToPerspectiveProjection(true, NinetyDegreeLens);
            foreach (var (direction, up) in Faces)
            {
                viewport.SetCameraLocations(position + direction, position);
                viewport.CameraUp = up;
                var bitmap = new ViewCapture
                {
                    Width = faceSize,
                    Height = faceSize,
                    ScaleScreenItems = false,
                    DrawAxes = false,
                    DrawGrid = false,
                    DrawGridAxes = false,
                    TransparentBackground = false
                }.CaptureToBitmap(view);
                faces.Add(bitmap == null
                    ? throw new InvalidOperationException("The viewport could not be captured.")
                    : ShaleImageCodec.FromRhinoBitmap(bitmap));
            }
        }
        finally
        {
            viewport.SetViewProjection(originalInfo, false);
            view.Redraw();
        }
        return faces;
    }
}

public static class ShaleCubeToEquirectStitcher
{
    /// <summary>
    /// Fills the equirect RGBA buffer: each pixel's centre is turned into a Rhino direction, and the
    /// cube face it points into (faces in <see cref="ShaleCubeFaceRenderer"/>'s order) is sampled bilinearly.
    /// </summary>
    public static void Stitch(byte[][] faceRgba, int faceSize, byte[] equirectRgba, int equirectWidth, int equirectHeight)
    {
        Parallel.For(0, equirectHeight, y =>
        {
            for (var x = 0; x < equirectWidth; x++)
            {
                var d = WebDirectionToRhino(ShalePanoramaProjection.EquirectUVToDirection(
                    (x + 0.5) / equirectWidth, (y + 0.5) / equirectHeight));
                double ax = Math.Abs(d.X), ay = Math.Abs(d.Y), az = Math.Abs(d.Z);
                var face = ax >= ay && ax >= az ? (d.X > 0 ? 0 : 1)
                    : ay >= az ? (d.Y > 0 ? 2 : 3)
                    : (d.Z > 0 ? 4 : 5);
                var (forward, up) = ShaleCubeFaceRenderer.Faces[face];
                var right = Vector3d.CrossProduct(forward, up);
                var depth = d * forward;
                // Face coordinates run -1..1 left to right and bottom to top; pixel centres sit at half steps.
                var px = (((d * right) / depth) + 1) / 2 * faceSize - 0.5;
                var py = (1 - ((d * up) / depth)) / 2 * faceSize - 0.5;
                Sample(faceRgba[face], faceSize, px, py, equirectRgba, (y * equirectWidth + x) * 4);
            }
        });
    }

    private static void Sample(byte[] face, int size, double px, double py, byte[] target, int offset)
    {
        px = Math.Clamp(px, 0, size - 1);
        py = Math.Clamp(py, 0, size - 1);
        int x0 = (int)px, y0 = (int)py;
        int x1 = Math.Min(x0 + 1, size - 1), y1 = Math.Min(y0 + 1, size - 1);
        double fx = px - x0, fy = py - y0;
        for (var c = 0; c < 4; c++)
        {
            var top = face[(y0 * size + x0) * 4 + c] * (1 - fx) + face[(y0 * size + x1) * 4 + c] * fx;
            var bottom = face[(y1 * size + x0) * 4 + c] * (1 - fx) + face[(y1 * size + x1) * 4 + c] * fx;
            target[offset + c] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
        }
    }

    /// <summary>
    /// The viewer's frame is Y-down with the image centre at +X; Rhino's is Z-up: the top of the
    /// panorama maps to +Z. Rays, stitching and note markers all use this one mapping.
    /// </summary>
    public static Vector3d WebDirectionToRhino(ShaleVector3 webDirection) =>
        new Vector3d(webDirection.X, webDirection.Z, -webDirection.Y);
}

public static class ShaleRhinoRenderCapture
{
    /// <summary>
    /// The current render engine's image of the active view at <c>doc.RenderSettings.ImageSize</c>:
    /// the render command renders it, and its render window is saved to a file and read back. Null
    /// when the render or the save fails.
    /// </summary>
    public static ShaleRgbaImage RenderActiveView()
    {
        var path = Path.Combine(Path.GetTempPath(), $"shale-render-{Guid.NewGuid():N}.png");
        try
        {
            if (!RhinoApp.RunScript("_-Render", false)
                || !RhinoApp.RunScript($"_-SaveRenderWindowAs \"{path}\"", false)
                || !File.Exists(path))
            {
                return null;
            }
            return ShaleImageCodec.DecodeFile(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>Closes the render window and lets Rhino redraw the restored view.</summary>
    public static void SettleAfterRenderCommand()
    {
        RhinoApp.RunScript("_-CloseRenderWindow", false);
        RhinoApp.Wait();
    }
}
