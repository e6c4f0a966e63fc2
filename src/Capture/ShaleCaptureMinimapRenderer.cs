/*
 * Renders a square, top-down orthographic image of the area around a set of marker positions.
 * ComputePaddedBounds turns the positions into an enlarged box, and ComputeCameraHeight places the
 * camera above that box. CaptureMinimap then points the active viewport straight down at the box,
 * hides the cameras layer, forces a fixed render size and renders. Everything it changes on the
 * viewport, the layer and the render settings is saved first and put back in a finally block, so
 * the view is restored even when rendering throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using ShalePlugin.Core;

namespace ShalePlugin.Capture
{
    public static class ShaleCaptureMinimapRenderer
    {
        private const int MinimapSize = 1024;
        /// <summary>
        /// Each half-extent is scaled by this factor and is never allowed below MinimumHalfExtent.
        /// Markers therefore sit inside the image with a margin, and a flat or single-point set
        /// still gets a box.
        /// </summary>
        private const double BoundsPadding = 1.3;
        private const double MinimumHalfExtent = 10.0;

        public static BoundingBox ComputePaddedBounds(IReadOnlyList<Point3d> positions)
        {
            if (positions == null || positions.Count == 0)
            {
                throw new ArgumentException("At least one position is required.", nameof(positions));
            }

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var p in positions)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }

            var center = new Point3d((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
            // Example: X running from 0 to 100 gives a half-extent of 50 × 1.3 = 65 around X = 50.
            // If every Y is equal, the Y half-extent is 0 and is raised to 10.
            var halfX = Math.Max((maxX - minX) / 2.0 * BoundsPadding, MinimumHalfExtent);
            var halfY = Math.Max((maxY - minY) / 2.0 * BoundsPadding, MinimumHalfExtent);
            var halfZ = Math.Max((maxZ - minZ) / 2.0 * BoundsPadding, MinimumHalfExtent);

            return new BoundingBox(
                new Point3d(center.X - halfX, center.Y - halfY, center.Z - halfZ),
                new Point3d(center.X + halfX, center.Y + halfY, center.Z + halfZ));
        }

        public static double ComputeCameraHeight(BoundingBox bounds)
        {
            // Lifts the camera above the box top by the box's wider horizontal side. For example,
            // a box 130 wide and 20 deep with Max.Z 5 puts the camera at Z 135.
            var worldSweep = Math.Max(bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y);
            return bounds.Max.Z + worldSweep;
        }

        public static ShaleRgbaImage? CaptureMinimap(RhinoDoc doc, IReadOnlyList<Point3d> markerPositions)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // Throws for a null or empty position list before any view, layer or render state has
            // been changed.
            var bounds = ComputePaddedBounds(markerPositions);
            var activeView = doc.Views.ActiveView;
            if (activeView == null)
            {
                throw new InvalidOperationException("No active Rhino view to render from.");
            }

            var viewport = activeView.ActiveViewport;
            var originalInfo = new ViewportInfo(viewport);

            var originalImageSize = doc.RenderSettings.ImageSize;
            var originalUseViewportSize = doc.RenderSettings.UseViewportSize;

            // FindByFullPath returns a negative index when the layer does not exist. In that case
            // no layer is hidden and the render still goes ahead.
            var camerasLayerIndex = doc.Layers.FindByFullPath(ShaleCaptureMarkerTagger.CamerasLayerName, -1);
            var camerasLayer = camerasLayerIndex < 0 ? null : doc.Layers[camerasLayerIndex];
            var camerasWereVisible = camerasLayer?.IsVisible;

            try
            {
                if (camerasLayer != null)
                {
                    camerasLayer.IsVisible = false;
                    doc.Layers.Modify(camerasLayer, camerasLayer.Index, quiet: true);
                }

                viewport.ChangeToParallelProjection(true);
                viewport.SetCameraLocation(
                    new Point3d(bounds.Center.X, bounds.Center.Y, ComputeCameraHeight(bounds)),
                    false);
                viewport.SetCameraDirection(-Vector3d.ZAxis, false);
                viewport.CameraUp = Vector3d.YAxis;
                viewport.ZoomBoundingBox(bounds);

                // Redraw followed by Wait lets the viewport show the new top-down camera before
                // the render starts.
                doc.Views.Redraw();
                RhinoApp.Wait();

                // The settings object is changed and then assigned back to the document, and that
                // assignment is what applies the fixed square size to this render.
                var settings = doc.RenderSettings;
                settings.UseViewportSize = false;
                settings.ImageSize = new Size(MinimapSize, MinimapSize);
                doc.RenderSettings = settings;

                return ShaleRhinoRenderCapture.RenderActiveView();
            }
            finally
            {
                // Restores the projection first, then the cameras layer visibility, then the
                // render size. It ends with a redraw and a settle call after the render command.
                viewport.SetViewProjection(originalInfo, false);
                if (camerasLayer != null && camerasWereVisible.HasValue)
                {
                    camerasLayer.IsVisible = camerasWereVisible.Value;
                    doc.Layers.Modify(camerasLayer, camerasLayer.Index, quiet: true);
                }
                var restored = doc.RenderSettings;
                restored.UseViewportSize = originalUseViewportSize;
                restored.ImageSize = originalImageSize;
                doc.RenderSettings = restored;
                doc.Views.Redraw();
                ShaleRhinoRenderCapture.SettleAfterRenderCommand();
            }
        }
    }
}
