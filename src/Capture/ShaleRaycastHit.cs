using Rhino.Geometry;

namespace ShalePlugin.Capture;

/// <summary>Where a ray met the scene's mesh, and the face normal there.</summary>
public readonly struct ShaleRaycastHit
{
    public Point3d Point { get; }
    public Vector3d Normal { get; }

    public ShaleRaycastHit(Point3d point, Vector3d normal)
    {
        Point = point;
        Normal = normal;
    }
}
