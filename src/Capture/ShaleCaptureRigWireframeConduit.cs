/*
 * Draws capture markers and their rig outlines as a viewport overlay each time the foreground is
 * drawn. Every cached marker gets a dot in the style colour. Markers that share a group id are
 * then gathered and drawn as a lattice for grid groups or as a polyline for spline groups. The
 * line colour comes from the matching cached rig when one is found, and from the style otherwise.
 * Groups of any other type show only their dots.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ShalePlugin.Capture
{
    /// <summary>
    /// Per-frame overlay drawn inside the viewport. Reads only from
    /// <see cref="ShaleCaptureSession.CachedMarkers"/> and the cached rigs — no
    /// runtime object refs are touched.
    /// </summary>
    public class ShaleCaptureRigWireframeConduit : DisplayConduit
    {
        protected override void DrawForeground(DrawEventArgs e)
        {
            var style = ShaleCaptureRigWireframeStyleSession.Instance.Style;
            var markers = ShaleCaptureSession.Instance.CachedMarkers;

            DrawMarkerDots(e.Display, markers, style);

            foreach (var group in markers
                         .Where(m => m.GroupId != null)
                         .GroupBy(m => m.GroupId!.Value))
            {
                var ordered = group.ToList();
                // The first member's type is used for the whole group.
                var groupType = ordered[0].GroupType;

                if (groupType == ShaleCaptureGroupType.Grid)
                {
                    var rig = ShaleCaptureSession.Instance.CachedGridRigs.FirstOrDefault(r => r.Id == group.Key);
                    DrawGridLattice(e.Display, ordered, style, rig?.LineColor ?? style.LineColor);
                }
                else if (groupType == ShaleCaptureGroupType.Spline)
                {
                    var rig = ShaleCaptureSession.Instance.CachedSplineRigs.FirstOrDefault(r => r.Id == group.Key);
                    DrawSplinePath(e.Display, ordered, style, rig?.LineColor ?? style.LineColor);
                }
            }
        }

        private static void DrawMarkerDots(DisplayPipeline display, IReadOnlyList<ShaleCaptureMarker> markers, ShaleCaptureRigWireframeStyle style)
        {
            foreach (var marker in markers)
            {
                display.DrawPoint(marker.Position, PointStyle.RoundSimple, style.MarkerRadiusPixels, style.LineColor);
            }
        }

        private static void DrawSplinePath(DisplayPipeline display, IReadOnlyList<ShaleCaptureMarker> markers, ShaleCaptureRigWireframeStyle style, System.Drawing.Color lineColor)
        {
            // Joins markers in their order in the cached list, so n markers give n − 1 segments
            // and a single marker draws none.
            for (int i = 0; i < markers.Count - 1; i++)
            {
                display.DrawLine(markers[i].Position, markers[i + 1].Position, lineColor, style.LineThicknessPixels);
            }
        }

        private static void DrawGridLattice(DisplayPipeline display, IReadOnlyList<ShaleCaptureMarker> markers, ShaleCaptureRigWireframeStyle style, System.Drawing.Color lineColor)
        {
            // Markers without indices count as index 0, and two members with the same (u, v, w)
            // key make ToDictionary throw.
            var lookup = markers.ToDictionary(
                m => (m.IndiceU ?? 0, m.IndiceV ?? 0, m.IndiceW ?? 0),
                m => m);

            foreach (var marker in markers)
            {
                int u = marker.IndiceU ?? 0;
                int v = marker.IndiceV ?? 0;
                int w = marker.IndiceW ?? 0;

                // Linking each marker only to its +1 neighbour on each axis draws every lattice
                // edge once, so a 2 by 2 grid gives 4 lines, not 8.
                if (lookup.TryGetValue((u + 1, v, w), out var px))
                {
                    display.DrawLine(marker.Position, px.Position, lineColor, style.LineThicknessPixels);
                }

                if (lookup.TryGetValue((u, v + 1, w), out var py))
                {
                    display.DrawLine(marker.Position, py.Position, lineColor, style.LineThicknessPixels);
                }

                if (lookup.TryGetValue((u, v, w + 1), out var pz))
                {
                    display.DrawLine(marker.Position, pz.Position, lineColor, style.LineThicknessPixels);
                }
            }
        }
    }
}
