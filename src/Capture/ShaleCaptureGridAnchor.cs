/*
 * Places and reads a Rhino block instance that marks where a grid capture rig sits. The block is
 * three axis lines, half a metre long in current model units. Its definition is created on first
 * use and has its geometry rewritten on later calls, so the axes follow a change of model units.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

public static class ShaleCaptureGridAnchor
{
    private const string BlockName = "ShaleGridAnchor";

    /// <summary>
    /// The instance is only translated to the position, with no rotation. The id of the new
    /// instance object is returned.
    /// </summary>
    public static Guid Insert(RhinoDoc doc, Point3d position, int layerIndex, string name)
    {
        var defIndex = EnsureBlockDefinition(doc);
        var attributes = new ObjectAttributes { LayerIndex = layerIndex, Name = name };
        var xform = Transform.Translation(position - Point3d.Origin);
        return doc.Objects.AddInstanceObject(defIndex, xform, attributes);
    }

    /// <summary>
    /// A missing object and an object that is not a block instance both throw here, because a null
    /// lookup result fails the type test.
    /// </summary>
    public static Transform ReadTransform(RhinoDoc doc, Guid instanceObjectId)
    {
        var obj = doc.Objects.FindId(instanceObjectId);
        if (obj is InstanceObject instance) return instance.InstanceXform;
        throw new InvalidOperationException($"Object {instanceObjectId} is not an instance object.");
    }

    /// <summary>
    /// Called on its own to refresh the block's axis length without inserting an instance.
    /// </summary>
    public static void EnsureUpToDateBlockDefinition(RhinoDoc doc) => EnsureBlockDefinition(doc);

    private static int EnsureBlockDefinition(RhinoDoc doc)
    {
        // The half-metre length is converted to model units. For example, a millimetre document
        // gives 500.
        var axisLength = 0.5 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        var geometry = new GeometryBase[]
        {
            new LineCurve(Point3d.Origin, new Point3d(axisLength, 0, 0)),
            new LineCurve(Point3d.Origin, new Point3d(0, axisLength, 0)),
            new LineCurve(Point3d.Origin, new Point3d(0, 0, axisLength)),
        };

        // An existing definition keeps its index, and only its geometry is replaced, so instances
        // already placed show the new axes.
        var existing = doc.InstanceDefinitions.Find(BlockName);
        if (existing != null)
        {
            doc.InstanceDefinitions.ModifyGeometry(existing.Index, geometry);
            return existing.Index;
        }

        var attributes = new[]
        {
            new ObjectAttributes(),
            new ObjectAttributes(),
            new ObjectAttributes(),
        };

        return doc.InstanceDefinitions.Add(BlockName, "Shale grid rig anchor", Point3d.Origin, geometry, attributes);
    }
}
