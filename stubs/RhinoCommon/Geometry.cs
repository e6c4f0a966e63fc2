// Stand-in for Rhino's RhinoCommon API (namespaces Rhino.Geometry, Rhino.Geometry.Collections,
// Rhino.Geometry.Intersect): points, vectors, boxes, 4x4 transforms, curves and meshes with real
// arithmetic, for the members the Shale plug-in calls.
using System.Collections;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new(0, 0, 0);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);

        public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));

        /// <summary>Scales to length 1; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            var length = Length;
            if (!(length > 0)) return false;
            this = this / length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));

        public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d v, double t) => new(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new(v.X / t, v.Y / t, v.Z / t);

        /// <summary>The dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction)
        {
            Position = position;
            Direction = direction;
        }

        public Point3d Position { get; }
        public Vector3d Direction { get; }

        public Point3d PointAt(double t) => Position + (Direction * t);
    }

    /// <summary>A plane through an origin, spanned by the two directions as given.</summary>
    public struct Plane
    {
        /// <summary>
        /// This stub drops the origin and both directions, so every Plane is the default value;
        /// RhinoCommon's constructor keeps the origin and builds the plane's axes from the two
        /// directions.
        /// </summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double T0 { get; }
        public double T1 { get; }
        public double Length => T1 - T0;

        /// <summary>Maps 0..1 linearly onto the interval.</summary>
        public double ParameterAt(double normalizedParameter) => T0 + (normalizedParameter * (T1 - T0));
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>The smallest box holding all the points; <see cref="Empty"/> when there are none.</summary>
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(new BoundingBox(p, p));
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>An invalid box (min above max).</summary>
        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z
            && double.IsFinite(Min.X + Min.Y + Min.Z + Max.X + Max.Y + Max.Z);

        public Point3d Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        /// <summary>Grows this box to hold <paramref name="other"/>. An invalid box counts as nothing.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid)
            {
                this = other;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            a.Union(b);
            return a;
        }
    }

    /// <summary>A 4x4 matrix acting on homogeneous points (row-major, Mrc = row r, column c).</summary>
    public struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d motion)
        {
            var xform = Identity;
            xform.M03 = motion.X;
            xform.M13 = motion.Y;
            xform.M23 = motion.Z;
            return xform;
        }

        /// <summary>A right-handed rotation about the axis through the centre.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            rotationAxis.Unitize();
            double x = rotationAxis.X, y = rotationAxis.Y, z = rotationAxis.Z;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var rotation = new Transform
            {
                M00 = (t * x * x) + c, M01 = (t * x * y) - (s * z), M02 = (t * x * z) + (s * y),
                M10 = (t * x * y) + (s * z), M11 = (t * y * y) + c, M12 = (t * y * z) - (s * x),
                M20 = (t * x * z) - (s * y), M21 = (t * y * z) + (s * x), M22 = (t * z * z) + c,
                M33 = 1,
            };
            return Translation(rotationCenter - Point3d.Origin) * rotation * Translation(Point3d.Origin - rotationCenter);
        }

        private double this[int r, int c] => r switch
        {
            0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
            1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
            2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
            _ => c switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
        };

        public static Transform operator *(Transform a, Transform b)
        {
            double P(int r, int c) => (a[r, 0] * b[0, c]) + (a[r, 1] * b[1, c]) + (a[r, 2] * b[2, c]) + (a[r, 3] * b[3, c]);
            return new Transform
            {
                M00 = P(0, 0), M01 = P(0, 1), M02 = P(0, 2), M03 = P(0, 3),
                M10 = P(1, 0), M11 = P(1, 1), M12 = P(1, 2), M13 = P(1, 3),
                M20 = P(2, 0), M21 = P(2, 1), M22 = P(2, 2), M23 = P(2, 3),
                M30 = P(3, 0), M31 = P(3, 1), M32 = P(3, 2), M33 = P(3, 3),
            };
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            var x = (m.M00 * p.X) + (m.M01 * p.Y) + (m.M02 * p.Z) + m.M03;
            var y = (m.M10 * p.X) + (m.M11 * p.Y) + (m.M12 * p.Z) + m.M13;
            var z = (m.M20 * p.X) + (m.M21 * p.Y) + (m.M22 * p.Z) + m.M23;
            var w = (m.M30 * p.X) + (m.M31 * p.Y) + (m.M32 * p.Z) + m.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
    }

    public abstract class GeometryBase
    {
        /// <summary>
        /// The accurate flag is ignored here: curves always return a box from sampled points and
        /// meshes a box from their vertices, whereas RhinoCommon may return a looser box when
        /// accurate is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => ComputeBoundingBox();

        /// <summary>Applies the transform in place.</summary>
        public bool Transform(Transform xform)
        {
            ApplyTransform(xform);
            // Always reports success in this stub; RhinoCommon's Transform returns false when the
            // geometry cannot be transformed.
            return true;
        }

        public GeometryBase Duplicate() => DuplicateGeometry();

        internal abstract BoundingBox ComputeBoundingBox();

        internal abstract void ApplyTransform(Transform xform);

        internal abstract GeometryBase DuplicateGeometry();

        /// <summary>The triangles and quads an export writes for this geometry; null when it has none.</summary>
        internal virtual Mesh ToMesh() => null;
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }

        internal override BoundingBox ComputeBoundingBox() => new(Location, Location);

        internal override void ApplyTransform(Transform xform) => Location = xform * Location;

        internal override GeometryBase DuplicateGeometry() => new Point(Location);
    }

    public enum CurveKnotStyle
    {
        Uniform = 0,
    }

    /// <summary>
    /// A curve through an ordered list of points, one span between each pair: straight spans for
    /// lines and polylines, uniform Catmull-Rom spans for interpolated curves. Lengths are measured
    /// on a dense polyline.
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        private const int SmoothSamplesPerSpan = 64;

        internal Point3d[] Points;
        internal bool Smooth;

        public virtual Interval Domain => new(0, Points.Length - 1);

        public Point3d PointAtStart => PointAt(Domain.T0);

        public Point3d PointAt(double t) => Evaluate(t, out _);

        /// <summary>The unit tangent; zero where the curve has none.</summary>
        public Vector3d TangentAt(double t)
        {
            Evaluate(t, out var derivative);
            derivative.Unitize();
            return derivative;
        }

        /// <summary>
        /// Parameters that split the curve into <paramref name="segmentCount"/> pieces of equal length,
        /// the ends included when <paramref name="includeEnds"/> is true. Null for fewer than one segment.
        /// </summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var parameters = new List<double>();
            for (var k = includeEnds ? 0 : 1; k <= (includeEnds ? segmentCount : segmentCount - 1); k++)
            {
                NormalizedLengthParameter((double)k / segmentCount, out var t);
                parameters.Add(t);
            }
            return parameters.ToArray();
        }

        /// <summary>The parameter at the given fraction (0..1) of the curve's length.</summary>
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = Domain.T0;
            var (ts, lengths) = LengthTable();
            var total = lengths[^1];
            if (s < 0 || s > 1 || !(total > 0)) return false;
            if (s == 0) return true;
            if (s == 1)
            {
                t = Domain.T1;
                return true;
            }
            var target = s * total;
            var k = 0;
            while (k < lengths.Length - 2 && lengths[k + 1] < target) k++;
            var fraction = lengths.Length == 2 ? s : (target - lengths[k]) / (lengths[k + 1] - lengths[k]);
            t = ts[k] + (fraction * (ts[k + 1] - ts[k]));
            return true;
        }

        /// <summary>
        /// A curve through the points (uniform Catmull-Rom, free ends); degree, knots and end
        /// tangents are not used. Null for fewer than two points.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent)
        {
            var list = points.ToArray();
            return list.Length < 2 ? null : new InterpolatedCurve(list);
        }

        private Point3d Evaluate(double t, out Vector3d derivative)
        {
            var domain = Domain;
            var spans = Points.Length - 1;
            var x = (t - domain.T0) / domain.Length * spans;
            var i = Math.Clamp((int)Math.Floor(x), 0, spans - 1);
            var u = x - i;
            var scale = spans / domain.Length;
            Point3d p1 = Points[i], p2 = Points[i + 1];
            if (!Smooth)
            {
                derivative = (p2 - p1) * scale;
                return p1 + ((p2 - p1) * u);
            }

            var p0 = i > 0 ? Points[i - 1] : p1 + (p1 - p2);
            var p3 = i + 2 < Points.Length ? Points[i + 2] : p2 + (p2 - p1);
            Vector3d a = p0 - Point3d.Origin, b = p1 - Point3d.Origin, c = p2 - Point3d.Origin, d = p3 - Point3d.Origin;
            var c1 = c - a;
            var c2 = (2 * a) - (5 * b) + (4 * c) - d;
            var c3 = (3 * b) - a - (3 * c) + d;
            derivative = 0.5 * (c1 + (2 * u * c2) + (3 * u * u * c3)) * scale;
            return Point3d.Origin + (0.5 * ((2 * b) + (u * c1) + (u * u * c2) + (u * u * u * c3)));
        }

        private (double[] Parameters, double[] Lengths) LengthTable()
        {
            var domain = Domain;
            var samples = (Points.Length - 1) * (Smooth ? SmoothSamplesPerSpan : 1);
            var ts = new double[samples + 1];
            var lengths = new double[samples + 1];
            var previous = PointAt(domain.T0);
            ts[0] = domain.T0;
            for (var k = 1; k <= samples; k++)
            {
                ts[k] = k == samples ? domain.T1 : domain.ParameterAt((double)k / samples);
                var p = PointAt(ts[k]);
                lengths[k] = lengths[k - 1] + p.DistanceTo(previous);
                previous = p;
            }
            return (ts, lengths);
        }

        internal override BoundingBox ComputeBoundingBox()
        {
            var domain = Domain;
            var samples = (Points.Length - 1) * (Smooth ? SmoothSamplesPerSpan : 1);
            return new BoundingBox(Enumerable.Range(0, samples + 1).Select(k => PointAt(domain.ParameterAt((double)k / samples))));
        }

        internal override void ApplyTransform(Transform xform) => Points = Points.Select(p => xform * p).ToArray();

        internal override GeometryBase DuplicateGeometry()
        {
            var copy = (Curve)MemberwiseClone();
            copy.Points = (Point3d[])Points.Clone();
            return copy;
        }
    }

    /// <summary>A straight line; its domain runs from 0 to its length, as Rhino's does.</summary>
    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to)
        {
            Points = new[] { from, to };
        }

        public override Interval Domain => new(0, Points[0].DistanceTo(Points[1]));
    }

    /// <summary>Straight spans through the points; its domain runs from 0 to the span count.</summary>
    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            Points = points.ToArray();
        }
    }

    internal sealed class InterpolatedCurve : Curve
    {
        public InterpolatedCurve(Point3d[] points)
        {
            Points = points;
            Smooth = true;
        }
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        /// <summary>Equal to C for a triangle.</summary>
        public int D { get; set; }

        public bool IsQuad => C != D;
    }

    public enum MeshType
    {
        Render = 1,
    }

    public class Mesh : GeometryBase
    {
        internal readonly List<Point3f> VertexList = new();
        internal readonly List<MeshFace> FaceList = new();

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
        }

        public MeshVertexList Vertices { get; }

        public MeshFaceList Faces { get; }

        /// <summary>Adds the other mesh's vertices and faces after this mesh's own, in order.</summary>
        public void Append(Mesh other)
        {
            var offset = VertexList.Count;
            VertexList.AddRange(other.VertexList);
            FaceList.AddRange(other.FaceList.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
        }

        public Mesh DuplicateMesh() => (Mesh)DuplicateGeometry();

        internal override BoundingBox ComputeBoundingBox() => new(VertexList.Select(v => (Point3d)v));

        internal override void ApplyTransform(Transform xform)
        {
            for (var i = 0; i < VertexList.Count; i++)
            {
                var p = xform * VertexList[i];
                VertexList[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
        }

        internal override GeometryBase DuplicateGeometry()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        internal override Mesh ToMesh() => this;
    }

    /// <summary>The geometry of a block instance: its definition placed by a transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform)
        {
            Definition = definition;
            Xform = xform;
        }

        internal InstanceDefinition Definition { get; }

        public Transform Xform { get; private set; }

        internal override BoundingBox ComputeBoundingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var obj in Definition.GetObjects())
            {
                var placed = obj.Geometry.Duplicate();
                placed.Transform(Xform);
                box.Union(placed.GetBoundingBox(true));
            }
            return box;
        }

        internal override void ApplyTransform(Transform xform) => Xform = xform * Xform;

        internal override GeometryBase DuplicateGeometry() => new InstanceReferenceGeometry(Definition, Xform);

        internal override Mesh ToMesh()
        {
            var combined = new Mesh();
            foreach (var mesh in Definition.GetObjects().Select(o => o.Geometry.ToMesh()).Where(m => m != null))
            {
                combined.Append(mesh);
            }
            combined.Transform(Xform);
            return combined.Faces.Count > 0 ? combined : null;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.VertexList.Count;

        public Point3f this[int index] => _mesh.VertexList[index];

        public int Add(double x, double y, double z)
        {
            _mesh.VertexList.Add(new Point3f((float)x, (float)y, (float)z));
            return _mesh.VertexList.Count - 1;
        }

        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

        public IEnumerator<Point3f> GetEnumerator() => _mesh.VertexList.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _mesh;

        internal MeshFaceList(Mesh mesh)
        {
            _mesh = mesh;
        }

        public int Count => _mesh.FaceList.Count;

        public MeshFace this[int index] => _mesh.FaceList[index];

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            _mesh.FaceList.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return _mesh.FaceList.Count - 1;
        }

        public IEnumerator<MeshFace> GetEnumerator() => _mesh.FaceList.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// The ray parameter of the nearest hit (t >= 0, in units of the ray direction's length) and
        /// the face hit; a negative value and no faces on a miss. Reads the mesh only, so it may run
        /// on many threads at once.
        /// </summary>
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            var best = double.MaxValue;
            var bestFace = -1;
            var vertices = mesh.VertexList;
            var faces = mesh.FaceList;
            for (var f = 0; f < faces.Count; f++)
            {
                var face = faces[f];
                var t = HitTriangle(ray, vertices[face.A], vertices[face.B], vertices[face.C]);
                if (face.IsQuad) t = Math.Min(t, HitTriangle(ray, vertices[face.A], vertices[face.C], vertices[face.D]));
                if (t < best)
                {
                    best = t;
                    bestFace = f;
                }
            }
            meshFaceIndices = bestFace < 0 ? Array.Empty<int>() : new[] { bestFace };
            return bestFace < 0 ? -1.0 : best;
        }

        // Moeller-Trumbore; double.MaxValue on a miss.
        private static double HitTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            var p = Vector3d.CrossProduct(ray.Direction, e2);
            var det = e1 * p;
            if (Math.Abs(det) < 1e-14) return double.MaxValue;
            var s = ray.Position - a;
            var u = (s * p) / det;
            if (u < 0 || u > 1) return double.MaxValue;
            var q = Vector3d.CrossProduct(s, e1);
            var v = (ray.Direction * q) / det;
            if (v < 0 || u + v > 1) return double.MaxValue;
            var t = (e2 * q) / det;
            return t >= 0 ? t : double.MaxValue;
        }
    }
}
