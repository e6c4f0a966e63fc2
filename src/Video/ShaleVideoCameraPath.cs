using Rhino.Geometry;

namespace ShalePlugin.Video;

/// <summary>The camera for one frame of a render: where it sits, what it points at, and how far it zooms.</summary>
public readonly struct ShaleVideoCameraKey
{
    public Point3d Location { get; }
    public Point3d Target { get; }
    public Vector3d Up { get; }
    public double LensLength { get; }

    public ShaleVideoCameraKey(Point3d location, Point3d target, Vector3d up, double lensLength)
    {
        Location = location;
        Target = target;
        Up = up;
        LensLength = lensLength;
    }
}

/// <summary>
/// Works out where the camera goes at each frame of a render. The camera only ever moves between
/// the keys it was given, evenly spaced along the clip, and eases in and out of each key.
/// </summary>
public static class ShaleVideoCameraPath
{
    /// <summary>How many frames a clip of the given length and frame rate holds.</summary>
    public static int FrameCount(double durationSeconds, int framesPerSecond)
    {
        // Rounds to the nearest whole frame and never goes below one, so a zero or negative
        // duration still gives a single frame. For example, 2.5 s at 30 fps gives 75 frames.
        return Math.Max(1, (int)Math.Round(durationSeconds * framesPerSecond));
    }

    /// <summary>
    /// The camera at one frame. The clip's parameter runs 0..1 over the whole clip, so the spacing
    /// between keys follows the frame count while the keys themselves stay where the views are.
    /// </summary>
    public static ShaleVideoCameraKey EvaluateFrame(
        IReadOnlyList<ShaleVideoCameraKey> keys, int frame, int frameCount)
    {
        // Dividing by frameCount - 1 puts the last frame exactly on t = 1, which is the final key.
        // A single-frame clip sits on the first key.
        return Evaluate(keys, frameCount <= 1 ? 0 : frame / (double)(frameCount - 1));
    }

    /// <summary>
    /// The camera part way along the whole clip, with the location, target, up vector and lens all
    /// blended between the neighbouring keys. t runs 0..1 over however many keys there are.
    /// </summary>
    public static ShaleVideoCameraKey Evaluate(IReadOnlyList<ShaleVideoCameraKey> keys, double t)
    {
        if (keys == null || keys.Count == 0)
        {
            throw new ArgumentException("At least one camera key is required.", nameof(keys));
        }

        if (keys.Count == 1)
        {
            return keys[0];
        }

        // t is clamped to 0..1 and then scaled into key space. With 4 keys, t = 0.5 gives 1.5,
        // which is half way between keys 1 and 2.
        double scaled = Math.Max(0, Math.Min(1, t)) * (keys.Count - 1);
        // At t = 1, scaled equals Count - 1. Capping low at Count - 2 keeps low + 1 in range, so
        // blend becomes 1 and the last key comes out exactly.
        int low = Math.Min((int)scaled, keys.Count - 2);
        double blend = SmoothStep(scaled - low);

        ShaleVideoCameraKey a = keys[low];
        ShaleVideoCameraKey b = keys[low + 1];
        return new ShaleVideoCameraKey(
            Lerp(a.Location, b.Location, blend),
            Lerp(a.Target, b.Target, blend),
            LerpUp(a.Up, b.Up, blend),
            a.LensLength + ((b.LensLength - a.LensLength) * blend));
    }

    /// <summary>
    /// Turns the view around a vertical axis through its target, once per clip, without changing
    /// the lens. Location and up keep their own height.
    /// The target never moves, so the framing stays put.
    /// </summary>
    public static ShaleVideoCameraKey Turntable(ShaleVideoCameraKey start, int frame, int frameCount)
    {
        // Divides by frameCount rather than frameCount - 1, so the last frame stops one step short
        // of a full turn. The clip then loops without repeating its first frame. At 300 frames,
        // each frame turns 1.2 degrees.
        double angle = Math.PI * 2.0 * frame / Math.Max(1, frameCount);
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);

        Vector3d offset = start.Location - start.Target;
        Point3d location = start.Target + RotateAboutZ(offset, cos, sin);
        // Up turns with the offset, so a tilted camera keeps the same tilt relative to its target
        // all the way round.
        Vector3d up = RotateAboutZ(start.Up, cos, sin);
        return new ShaleVideoCameraKey(location, start.Target, up, start.LensLength);
    }

    /// <summary>
    /// The 0..1 clip parameter for a frame, for moves that need a position on a path rather than a
    /// whole key - a curve, say. A one frame clip has no spread to measure, so sits at the start.
    /// </summary>
    public static double PathParameter(int frame, int frameCount)
    {
        return frameCount > 1 ? frame / (double)(frameCount - 1) : 0;
    }

    /// <summary>
    /// A camera at a position, pointing along a direction, with a sensible up vector. Used when a
    /// curve drives the camera and no second curve is there to point it, so it looks where it is
    /// heading.
    /// </summary>
    public static ShaleVideoCameraKey LookAlong(Point3d location, Vector3d direction, double lensLength)
    {
        double length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y) + (direction.Z * direction.Z));
        // A zero-length direction can't be normalised, so the camera falls back to looking along
        // +Y.
        direction = length < 1e-9 ? Vector3d.YAxis : direction / length;

        // up can't also be the view direction, so it falls back to the other axis when flying
        // straight up or down.
        Vector3d up = Math.Abs(direction.Z) > 0.999 ? Vector3d.YAxis : Vector3d.ZAxis;
        // The target sits one unit ahead of the location; only its direction from the location
        // matters.
        return new ShaleVideoCameraKey(location, location + direction, up, lensLength);
    }

    private static Vector3d RotateAboutZ(Vector3d v, double cos, double sin)
    {
        return new Vector3d((v.X * cos) - (v.Y * sin), (v.X * sin) + (v.Y * cos), v.Z);
    }

    /// <summary>Holds each key briefly and eases between them, so the move doesn't scoot off the key.</summary>
    private static double SmoothStep(double x)
    {
        // At 0 and 1 this returns the input with zero slope, so the speed drops to nothing at each
        // key. An input of 0.5 stays 0.5, and 0.25 gives 0.15625.
        return x * x * (3 - (2 * x));
    }

    private static Point3d Lerp(Point3d a, Point3d b, double s)
    {
        return a + ((b - a) * s);
    }

    /// <summary>
    /// Straight between neighbouring ups, which is smooth enough since those are already close
    /// together. Falls back to the first key if they happen to cancel out.
    /// </summary>
    private static Vector3d LerpUp(Vector3d a, Vector3d b, double s)
    {
        Vector3d v = a + ((b - a) * s);
        double length = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        // The result is renormalised because a straight blend of two unit vectors comes out
        // shorter than one part way along.
        return length > 1e-9 ? v / length : a;
    }
}
