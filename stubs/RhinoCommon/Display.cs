// Stand-in for Rhino's RhinoCommon API (namespace Rhino.Display): one view with a camera (location,
// target, direction, up, 35 mm lens, projection), display conduits run on redraw with plain drawing
// calls, and a view capture whose pixels come from the camera alone (no geometry is drawn).
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView()
        {
        }

        public RhinoViewport ActiveViewport { get; } = new();

        /// <summary>Runs the enabled display conduits; nothing is drawn on screen.</summary>
        public void Redraw() => DisplayConduit.DrawEnabled(this);
    }

    /// <summary>
    /// A perspective or parallel camera. The lens length follows Rhino's 35 mm convention: half the
    /// smaller side of the frame spans 12 mm, so tan(half the narrower angle of view) = 12 / lens.
    /// </summary>
    public class RhinoViewport
    {
        internal RhinoViewport()
        {
        }

        public Guid Id { get; } = Guid.NewGuid();

        public Point3d CameraLocation { get; private set; } = new(60, -80, 50);

        public Point3d CameraTarget { get; private set; } = Point3d.Origin;

        public Vector3d CameraDirection { get; private set; } = Point3d.Origin - new Point3d(60, -80, 50);

        public Vector3d CameraUp { get; set; } = Vector3d.ZAxis;

        /// <summary>The camera's right direction, unit length: the view direction crossed with the up direction.</summary>
        public Vector3d CameraX
        {
            get
            {
                var x = Vector3d.CrossProduct(CameraDirection, CameraUp);
                x.Unitize();
                return x;
            }
        }

        /// <summary>The camera's up direction square to the view, unit length.</summary>
        public Vector3d CameraY
        {
            get
            {
                var y = Vector3d.CrossProduct(CameraX, CameraDirection);
                y.Unitize();
                return y;
            }
        }

        public double Camera35mmLensLength { get; set; } = 50;

        public bool IsPerspectiveProjection { get; private set; } = true;

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsPerspectiveProjection = false;
            return true;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsPerspectiveProjection = true;
            Camera35mmLensLength = lensLength;
            return true;
        }

        /// <summary>Moves the camera, keeping its direction; the target moves along when <paramref name="updateTargetLocation"/>.</summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            if (updateTargetLocation) CameraTarget = cameraLocation + (CameraTarget - CameraLocation);
            CameraLocation = cameraLocation;
        }

        /// <summary>Turns the camera; the target moves onto the new line of sight when <paramref name="updateTargetLocation"/>.</summary>
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            CameraDirection = cameraDirection;
            if (!updateTargetLocation) return;
            var unit = cameraDirection;
            unit.Unitize();
            CameraTarget = CameraLocation + (unit * CameraLocation.DistanceTo(CameraTarget));
        }

        /// <summary>Target first, then camera; the camera looks at the target.</summary>
        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
            CameraDirection = targetLocation - cameraLocation;
        }

        /// <summary>Keeps the direction and moves the camera back until the box's bounding sphere fits the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var radius = Math.Max(box.Min.DistanceTo(box.Max) / 2, 1e-6);
            var distance = radius / Math.Sin(Math.Atan(12.0 / Camera35mmLensLength));
            var unit = CameraDirection;
            unit.Unitize();
            CameraTarget = box.Center;
            CameraLocation = box.Center - (unit * distance);
            return true;
        }

        /// <summary>Restores a snapshot exactly: camera, target, direction, up, lens and projection.</summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            CameraLocation = projection.CameraLocation;
            CameraTarget = projection.TargetPoint;
            CameraDirection = projection.CameraDirection;
            CameraUp = projection.CameraUp;
            Camera35mmLensLength = projection.Camera35mmLensLength;
            IsPerspectiveProjection = projection.IsPerspectiveProjection;
            return true;
        }
    }

    public class DisplayConduit
    {
        private static readonly List<DisplayConduit> EnabledConduits = new();

        protected DisplayConduit()
        {
        }

        public bool Enabled
        {
            get { lock (EnabledConduits) return EnabledConduits.Contains(this); }
            set
            {
                lock (EnabledConduits)
                {
                    EnabledConduits.Remove(this);
                    if (value) EnabledConduits.Add(this);
                }
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        /// <summary>Runs every enabled conduit's foreground pass; like Rhino, a conduit's exception is only reported.</summary>
        internal static void DrawEnabled(RhinoView view)
        {
            DisplayConduit[] conduits;
            lock (EnabledConduits) conduits = EnabledConduits.ToArray();
            foreach (var conduit in conduits)
            {
                try
                {
                    conduit.DrawForeground(new DrawEventArgs(new DisplayPipeline(), view.ActiveViewport));
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"{conduit.GetType().Name}.DrawForeground: {ex.Message}");
                }
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
        {
            Display = display;
            Viewport = viewport;
        }

        public DisplayPipeline Display { get; }

        public RhinoViewport Viewport { get; }
    }

    public enum PointStyle
    {
        RoundSimple = 5,
    }

    /// <summary>Drawing calls are accepted and draw nothing.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline()
        {
        }

        public void DrawPoint(Point3d point, PointStyle style, float radius, System.Drawing.Color color)
        {
        }

        public void DrawLine(Point3d from, Point3d to, System.Drawing.Color color, int thickness)
        {
        }

        public void Draw3dText(string text, System.Drawing.Color color, Plane textPlane, double height, string fontface)
        {
        }
    }

    /// <summary>
    /// Captures a view at Width x Height. No geometry is drawn: each pixel is coloured from the world
    /// direction d (unit length) of the camera ray through its centre, as R, G, B = round((d + 1) * 127.5)
    /// for d.X, d.Y, d.Z, alpha 255. Row 0 is the top of the image. A parallel view has one direction.
    /// </summary>
    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }

        public System.Drawing.Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (sourceView == null || Width <= 0 || Height <= 0) return null;
            var viewport = sourceView.ActiveViewport;
            var forward = viewport.CameraDirection;
            forward.Unitize();
            var right = Vector3d.CrossProduct(forward, viewport.CameraUp);
            if (!right.Unitize())
            {
                right = Vector3d.CrossProduct(forward, Math.Abs(forward.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
                right.Unitize();
            }
            var up = Vector3d.CrossProduct(right, forward);
            var half = viewport.IsPerspectiveProjection ? 12.0 / viewport.Camera35mmLensLength : 0;
            var halfX = half * Math.Max(1.0, (double)Width / Height);
            var halfY = half * Math.Max(1.0, (double)Height / Width);

            var pixels = new int[Width * Height];
            for (var j = 0; j < Height; j++)
            {
                var y = (1 - ((j + 0.5) / Height * 2)) * halfY;
                for (var i = 0; i < Width; i++)
                {
                    var x = (((i + 0.5) / Width * 2) - 1) * halfX;
                    var d = forward + (right * x) + (up * y);
                    d.Unitize();
                    pixels[(j * Width) + i] = (255 << 24) | (Channel(d.X) << 16) | (Channel(d.Y) << 8) | Channel(d.Z);
                }
            }

            var bitmap = new System.Drawing.Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (var j = 0; j < Height; j++) Marshal.Copy(pixels, j * Width, data.Scan0 + (j * data.Stride), Width);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private static int Channel(double v) => (int)Math.Round((v + 1) * 127.5);
    }
}
