/*
 * Holds a capture camera placed in the document: its ids, name, position and whether it is
 * selected for capture, plus optional group membership. Membership gives a group id and type, a
 * group name, the node's grid indices and the group's grid dimensions. Only position and selection
 * can change after construction.
 */
using System;
using Rhino.Geometry;

namespace ShalePlugin.Capture;

public class ShaleCaptureMarker
{
    public Guid Id { get; }
    public Guid ObjectId { get; }
    public string Name { get; }
    /// <summary>
    /// Selection defaults to true, so a new marker is included in capture until it is cleared.
    /// </summary>
    public Point3d Position { get; set; }
    public bool Selected { get; set; } = true;

    // Role-agnostic group fields. Cameras with GroupId == null are captured alone.
    public Guid? GroupId { get; }
    /// <summary>
    /// These fields match the group fields of the manifest builder's node input. Indices and
    /// dimensions are only read there for grid groups.
    /// </summary>
    public ShaleCaptureGroupType? GroupType { get; }
    public string? GroupName { get; }
    public int? IndiceU { get; }
    public int? IndiceV { get; }
    public int? IndiceW { get; }
    public int? GroupDimensionU { get; }
    public int? GroupDimensionV { get; }
    public int? GroupDimensionW { get; }

    /// <summary>
    /// Every group parameter is optional and defaults to null, so the shortest call creates an
    /// ungrouped camera.
    /// </summary>
    public ShaleCaptureMarker(
        Guid id,
        Guid objectId,
        string name,
        Point3d position,
        Guid? groupId = null,
        ShaleCaptureGroupType? groupType = null,
        string? groupName = null,
        int? indiceU = null,
        int? indiceV = null,
        int? indiceW = null,
        int? groupDimensionU = null,
        int? groupDimensionV = null,
        int? groupDimensionW = null)
    {
        Id = id;
        ObjectId = objectId;
        Name = name;
        Position = position;
        GroupId = groupId;
        GroupType = groupType;
        GroupName = groupName;
        IndiceU = indiceU;
        IndiceV = indiceV;
        IndiceW = indiceW;
        GroupDimensionU = groupDimensionU;
        GroupDimensionV = groupDimensionV;
        GroupDimensionW = groupDimensionW;
    }
}
