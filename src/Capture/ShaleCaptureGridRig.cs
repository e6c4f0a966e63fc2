/*
 * Holds the editable settings of a grid capture rig: its own id, the anchor instance it is placed
 * by, the node count per axis, the node spacing and the wireframe line colour.
 */
using System;
using System.Drawing;

namespace ShalePlugin.Capture;

public class ShaleCaptureGridRig
{
    public Guid Id { get; }
    public Guid AnchorObjectId { get; }
    public string Name { get; set; }
    public int CountX { get; set; }
    public int CountY { get; set; }
    public int CountZ { get; set; }
    public double Spacing { get; set; }
    public Color LineColor { get; set; } = ShaleCaptureRigWireframeStyle.DefaultLineColor;

    /// <summary>
    /// Defaults to a flat grid of 3 by 3 by 1 nodes.
    /// </summary>
    public ShaleCaptureGridRig(Guid id, Guid anchorObjectId, string name, double spacing, int countX = 3, int countY = 3, int countZ = 1)
    {
        Id = id;
        AnchorObjectId = anchorObjectId;
        Name = name;
        Spacing = spacing;
        CountX = countX;
        CountY = countY;
        CountZ = countZ;
    }
}
