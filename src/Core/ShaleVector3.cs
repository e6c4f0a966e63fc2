/*
 * An immutable vector with three double components. Normalized divides each component by the
 * length and returns a zero-length vector unchanged instead of dividing by zero.
 */
namespace ShalePlugin.Core;

public readonly struct ShaleVector3
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public ShaleVector3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double LengthSquared => (X * X) + (Y * Y) + (Z * Z);

    public ShaleVector3 Normalized()
    {
        var length = Math.Sqrt(LengthSquared);
        return length > 0 ? new ShaleVector3(X / length, Y / length, Z / length) : this;
    }
}
