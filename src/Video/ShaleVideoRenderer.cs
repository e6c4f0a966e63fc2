using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using ShalePlugin.Capture;
using ShalePlugin.Core;

namespace ShalePlugin.Video;

/// <summary>Which way the camera travels for the clip.</summary>
public enum ShaleVideoCameraMove
{
    /// <summary>Travels through a list of named views.</summary>
    NamedViews,

    /// <summary>Orbits its own target once around a vertical axis through it.</summary>
    Turntable,

    /// <summary>Travels along a curve, optionally aiming at another curve.</summary>
    Curve
}

/// <summary>What each frame is drawn as.</summary>
public enum ShaleVideoRenderType
{
    /// <summary>The current render engine's output for each frame.</summary>
    Rendered,

    /// <summary>The viewport as it currently draws.</summary>
    Viewport
}

/// <summary>
/// What the video render needs to know. The frame size, frame rate, duration and where it goes
/// are all part of the clip, so none of it is asked again at render time.
/// </summary>
public sealed class ShaleVideoRenderSettings
{
    public ShaleVideoCameraMove CameraMove { get; set; } = ShaleVideoCameraMove.NamedViews;
    public IReadOnlyList<string> NamedViews { get; set; } = Array.Empty<string>();
    public Guid CameraCurveId { get; set; }
    public Guid TargetCurveId { get; set; }
    public ShaleVideoRenderType RenderType { get; set; }

    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int FramesPerSecond { get; set; } = 30;
    public int BitrateMbps { get; set; } = 20;
    public double DurationSeconds { get; set; } = 10;

    /// <summary>Where the first frame is saved as a JPEG thumbnail; null or empty for none.</summary>
    public string ThumbnailPath { get; set; }
    public string OutputPath { get; set; } = string.Empty;
}

/// <summary>
/// Moves the active viewport's camera frame by frame, captures each frame and feeds it to the
/// encoder. It changes the viewport and the document's render settings while it runs.
/// </summary>
internal static class ShaleVideoRenderer
{
    public static void Render(
        RhinoDoc doc,
        ShaleVideoRenderSettings settings,
        Action<int, int> reportProgress,
        Func<bool> isCancelled)
    {
        RhinoView view = doc.Views.ActiveView
            ?? throw new InvalidOperationException("No active Rhino view to render from.");

        RhinoViewport viewport = view.ActiveViewport;
        // Built before anything is changed, so a missing curve or named view throws while the
        // viewport and render settings are still untouched.
        Func<int, int, ShaleVideoCameraKey> cameraFor = BuildCameraMove(doc, viewport, settings);

        // Put the viewport and render resolution back the way they were whatever happens, and put
        // the half-written clip away if the render didn't finish.
        ViewportInfo savedViewport = new(viewport);
        System.Drawing.Size savedSize = doc.RenderSettings.ImageSize;
        bool savedUseViewportSize = doc.RenderSettings.UseViewportSize;
        bool finished = false;

        try
        {
            int frameCount = ShaleVideoCameraPath.FrameCount(
                settings.DurationSeconds, settings.FramesPerSecond);

            // The camera's lens can't be set on a parallel projection.
            if (!viewport.IsPerspectiveProjection)
            {
                // Switches using the first frame's lens, so frame 0 doesn't start from a different
                // zoom.
                viewport.ChangeToPerspectiveProjection(true, cameraFor(0, frameCount).LensLength);
            }

            if (settings.RenderType == ShaleVideoRenderType.Rendered)
            {
                RenderSettings rs = doc.RenderSettings;
                // Takes the render size from the settings instead of the viewport, so rendered
                // frames match the encoder's width and height.
                rs.UseViewportSize = false;
                rs.ImageSize = new System.Drawing.Size(settings.Width, settings.Height);
                doc.RenderSettings = rs;
            }

            using (IShaleVideoEncoder encoder = ShaleMp4Encoder.Create(
                settings.OutputPath, settings.Width, settings.Height,
                settings.FramesPerSecond, settings.BitrateMbps))
            {
                for (int frame = 0; frame < frameCount; frame++)
                {
                    // Cancellation is checked once per frame, before the camera moves. The throw
                    // skips Finish and leaves finished false, so the finally block deletes the
                    // partial clip.
                    if (isCancelled())
                    {
                        throw new OperationCanceledException();
                    }

                    ShaleVideoCameraKey key = cameraFor(frame, frameCount);
                    // SetCameraLocations takes the target first and the location second.
                    viewport.SetCameraLocations(key.Target, key.Location);
                    viewport.CameraUp = key.Up;
                    viewport.Camera35mmLensLength = key.LensLength;

                    ShaleRgbaImage image = CaptureFrame(doc, view, settings);

                    // Only frame 0 is saved, and it is the same image that goes into the clip.
                    if (frame == 0 && !string.IsNullOrEmpty(settings.ThumbnailPath))
                    {
                        System.IO.File.WriteAllBytes(settings.ThumbnailPath, ShaleImageCodec.EncodeJpeg(image));
                    }

                    encoder.WriteFrame(image);
                    // Progress is reported after the frame is written and counts from 1, so the
                    // last call reports frameCount of frameCount.
                    reportProgress(frame + 1, frameCount);

                    // Let Rhino catch up before the next camera position is set.
                    RhinoApp.Wait();
                }

                // Reached only when every frame was written. If a frame throws, the using block
                // still disposes the encoder, but Finish never runs.
                encoder.Finish();
            }

            // Set only after Finish, so any earlier exception, including a failed encoder
            // creation, counts as unfinished.
            finished = true;
        }
        finally
        {
            // Restores the camera saved before the first frame, including a projection changed
            // above.
            viewport.SetViewProjection(savedViewport, false);

            RenderSettings restore = doc.RenderSettings;
            restore.UseViewportSize = savedUseViewportSize;
            restore.ImageSize = savedSize;
            doc.RenderSettings = restore;

            view.Redraw();

            // When the render didn't finish, any file at OutputPath is removed, even one the
            // encoder never got to write.
            if (!finished && System.IO.File.Exists(settings.OutputPath))
            {
                System.IO.File.Delete(settings.OutputPath);
            }
        }
    }

    /// <summary>
    /// Sets up how the camera moves, ahead of rendering, so a missing camera curve or a missing
    /// named view fails with a clear message before the first frame is rendered rather than part
    /// way through.
    /// </summary>
    private static Func<int, int, ShaleVideoCameraKey> BuildCameraMove(
        RhinoDoc doc, RhinoViewport viewport, ShaleVideoRenderSettings settings)
    {
        switch (settings.CameraMove)
        {
            case ShaleVideoCameraMove.Turntable:
            {
                // The start is read when the move is built, so the orbit begins from wherever the
                // viewport is when Render is called.
                ShaleVideoCameraKey start = new(
                    viewport.CameraLocation, viewport.CameraTarget,
                    viewport.CameraUp, viewport.Camera35mmLensLength);
                return (frame, frameCount) => ShaleVideoCameraPath.Turntable(start, frame, frameCount);
            }

            case ShaleVideoCameraMove.Curve:
            {
                Curve path = FindCurve(doc, settings.CameraCurveId)
                    ?? throw new InvalidOperationException("Choose a curve for the camera to travel along.");
                // The target curve is optional. An empty or stale id gives null, and the camera
                // then looks along its path.
                Curve target = FindCurve(doc, settings.TargetCurveId);
                // The lens stays at the viewport's current value for the whole curve move.
                double lensLength = viewport.Camera35mmLensLength;
                return (frame, frameCount) =>
                    CurveCamera(path, target, ShaleVideoCameraPath.PathParameter(frame, frameCount), lensLength);
            }

            // Any move other than Turntable or Curve, including NamedViews, follows the named
            // views.
            default:
            {
                IReadOnlyList<ShaleVideoCameraKey> keys = ReadNamedViews(doc, settings.NamedViews);
                return (frame, frameCount) => ShaleVideoCameraPath.EvaluateFrame(keys, frame, frameCount);
            }
        }
    }

    /// <summary>
    /// The camera for one point along its travel, looking at the second curve if there is one
    /// and straight ahead along the travel direction if not.
    /// </summary>
    private static ShaleVideoCameraKey CurveCamera(Curve path, Curve target, double s, double lensLength)
    {
        Point3d location = PointAtFraction(path, s, out double pathParameter);
        if (target == null)
        {
            // Without a target curve, the camera looks along the tangent at the same parameter
            // that placed it.
            return ShaleVideoCameraPath.LookAlong(location, path.TangentAt(pathParameter), lensLength);
        }

        // Both curves use the same fraction of their own length, so they move together. Half way
        // along the path looks at half way along the target.
        Point3d lookAt = PointAtFraction(target, s, out _);
        // Only the up vector is borrowed from LookAlong, which switches to Y when the view is near
        // vertical.
        Vector3d up = ShaleVideoCameraPath.LookAlong(location, lookAt - location, lensLength).Up;
        return new ShaleVideoCameraKey(location, lookAt, up, lensLength);
    }

    /// <summary>
    /// The point the given fraction along the curve, where that is the curve's length rather than
    /// its parameter. A curve that can't measure its length falls back to its parameter.
    /// </summary>
    private static Point3d PointAtFraction(Curve curve, double s, out double parameter)
    {
        // Spacing by arc length keeps the camera speed even where the curve's parameterisation is
        // uneven.
        if (!curve.NormalizedLengthParameter(s, out parameter))
        {
            // Maps 0..1 linearly onto the domain, so s = 0.5 on the domain 2..6 gives 4.
            parameter = curve.Domain.ParameterAt(s);
        }

        return curve.PointAt(parameter);
    }

    /// <summary>The curve the given id points at, or null for Guid.Empty and for ids that no longer match anything.</summary>
    private static Curve FindCurve(RhinoDoc doc, Guid id)
    {
        return id == Guid.Empty ? null : doc.Objects.FindId(id)?.Geometry as Curve;
    }

    /// <summary>
    /// Every named view as a camera key, in the order given. The motion passes through the views
    /// in that order and dwells on each one.
    /// </summary>
    public static IReadOnlyList<ShaleVideoCameraKey> ReadNamedViews(RhinoDoc doc, IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            throw new InvalidOperationException("Choose at least one named view for the camera to follow.");
        }

        List<ShaleVideoCameraKey> keys = new();
        foreach (string name in names)
        {
            int index = doc.NamedViews.FindByName(name);
            if (index < 0)
            {
                throw new InvalidOperationException($"The named view '{name}' no longer exists.");
            }

            // Each key copies the view's camera as it is now. A name listed twice in a row gives
            // two equal keys, so the camera holds still for that whole segment.
            ViewportInfo view = doc.NamedViews[index].Viewport;
            keys.Add(new ShaleVideoCameraKey(
                view.CameraLocation, view.TargetPoint, view.CameraUp, view.Camera35mmLensLength));
        }

        return keys;
    }

    private static ShaleRgbaImage CaptureFrame(RhinoDoc doc, RhinoView view, ShaleVideoRenderSettings settings)
    {
        if (settings.RenderType == ShaleVideoRenderType.Rendered)
        {
            // Redraws and lets Rhino process it, so the renderer sees the camera that was just
            // set.
            doc.Views.Redraw();
            RhinoApp.Wait();
            return ShaleRhinoRenderCapture.RenderActiveView();
        }

        // Grid and axes are left out and the background stays opaque, so each frame shows only the
        // model at the clip's size.
        System.Drawing.Bitmap bitmap = new ViewCapture
        {
            Width = settings.Width,
            Height = settings.Height,
            ScaleScreenItems = false,
            DrawAxes = false,
            DrawGrid = false,
            DrawGridAxes = false,
            TransparentBackground = false
        }.CaptureToBitmap(view);

        // A failed capture stops the whole render, and the partial clip is then deleted.
        return bitmap == null
            ? throw new InvalidOperationException("The viewport could not be captured.")
            : ShaleImageCodec.FromRhinoBitmap(bitmap);
    }
}
