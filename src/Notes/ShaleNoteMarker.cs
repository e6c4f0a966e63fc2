using Rhino.Geometry;
namespace ShalePlugin.Notes;

public enum ShaleNoteMarkerKind
{
    Camera,
    Annotation,
    Model,
}

/// <summary>
/// One viewport marker: where it goes, what it shows and which notes it stands for. Bounds is set
/// for model markers only.
/// </summary>
public class ShaleNoteMarker
{
    public Point3d Position { get; }
    public ShaleNoteMarkerKind Kind { get; }
    public string Label { get; }
    public IReadOnlyList<string> NoteIds { get; }
    public Vector3d? SurfaceNormal { get; }
    public BoundingBox? Bounds { get; }

    public ShaleNoteMarker(
        Point3d position,
        ShaleNoteMarkerKind kind,
        string label,
        IReadOnlyList<string> noteIds,
        Vector3d? surfaceNormal,
        BoundingBox? bounds = null)
    {
        Position = position;
        Kind = kind;
        Label = label;
        NoteIds = noteIds;
        SurfaceNormal = surfaceNormal;
        Bounds = bounds;
    }
}

/// <summary>
/// The objects in the document tagged with one model asset, by the asset's id and display name,
/// with their combined box.
/// </summary>
public class ShaleTaggedMeshSummary
{
    public string AssetId { get; }
    public string DisplayName { get; }
    public BoundingBox Bounds { get; }

    public ShaleTaggedMeshSummary(string assetId, string displayName, BoundingBox bounds)
    {
        AssetId = assetId;
        DisplayName = displayName;
        Bounds = bounds;
    }
}
