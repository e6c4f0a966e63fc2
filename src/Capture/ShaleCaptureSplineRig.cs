using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ShalePlugin.Capture
{
    // spline rig: a rig whose nodes are placed along a curve in the document.
    // Holds the rig Id, the curve's object id, a name and the node count.
    public class ShaleCaptureSplineRig
    {
        public Guid Id { get; }
        public Guid CurveObjectId { get; }
        public string Name { get; set; }
        public int NodeCount { get; set; }

        // overrides the shared wireframe stroke for this rig's lines
        public System.Drawing.Color LineColor { get; set; } =
            ShaleCaptureRigWireframeStyle.DefaultLineColor;

        /// <summary>
        /// nodeCount defaults to 5 when omitted.
        /// </summary>
        public ShaleCaptureSplineRig(Guid id, Guid curveObjectId, string name, int nodeCount = 5)
        {
            Id = id;
            CurveObjectId = curveObjectId;
            Name = name;
            NodeCount = nodeCount;
        }
    }

    // the placement math for spline rigs: nodeCount points evenly spaced in
    // curve length (DivideByCount(n - 1) gives n points from PointAtStart to
    // PointAtEnd inclusive).
    public static class ShaleCaptureSplineRigBuilder
    {
        public static IReadOnlyList<Point3d> ResampleAlongCurve(Curve curve, int nodeCount)
        {
            // Zero or negative counts give an empty list rather than an error.
            if (nodeCount <= 0)
            {
                return new Point3d[0];
            }

            // A single node sits at the curve start, since DivideByCount needs at least one
            // segment.
            if (nodeCount == 1)
            {
                return new[] { curve.PointAtStart };
            }

            // n - 1 equal-length segments with the ends included give n points, e.g. 5 nodes → 4
            // segments → 5 parameters.
            var parameters = curve.DivideByCount(nodeCount - 1, true);
            var points = new List<Point3d>(parameters.Length);

            foreach (var t in parameters)
            {
                points.Add(curve.PointAt(t));
            }

            return points;
        }
    }
}
