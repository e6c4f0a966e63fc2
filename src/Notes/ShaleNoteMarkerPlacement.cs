/*
 * Works out where note markers sit in the model. A camera note casts a ray from its stored
 * position along its stored direction, using the raycast the caller supplies. If there is no
 * direction or the ray hits nothing, the marker stays at the stored position. A model-note group
 * is matched to tagged meshes by asset id, then by exact name, and gets one marker at the centre
 * of the matched meshes' combined bounds.
 */
using Rhino.Geometry;
using ShalePlugin.Capture;
using ShalePlugin.Core;
namespace ShalePlugin.Notes;

/// <summary>
/// Pure placement + matching helpers for note markers. No Rhino document
/// access — the caller injects a raycast delegate and the tagged-mesh candidate
/// list.
/// </summary>
public static class ShaleNoteMarkerPlacement
{
    /// <summary>
    /// Result of placing a camera note: the surface hit point and normal, or the note's own
    /// position with a null normal when there was no direction or no hit.
    /// </summary>
    public readonly struct CameraNotePlacement
    {
        public Point3d Position { get; }
        public Vector3d? SurfaceNormal { get; }

        public CameraNotePlacement(Point3d position, Vector3d? surfaceNormal)
        {
            Position = position;
            SurfaceNormal = surfaceNormal;
        }
    }

    /// <summary>
    /// Pure direction→Rhino-ray conversion: maps the camera direction onto the
    /// viewer's forward convention, then onto Rhino coordinates. Used by
    /// <see cref="ResolveCameraNotePosition"/>.
    /// </summary>
    public static Vector3d NoteDirectionToRhinoRayDirection(ShaleNote note)
    {
        var forward = ShalePanoramaProjection.NoteDirectionToForwardConvention(
            new ShaleVector3(note.DirX, note.DirY, note.DirZ));
        return ShaleCubeToEquirectStitcher.WebDirectionToRhino(forward);
    }

    public static CameraNotePlacement ResolveCameraNotePosition(
        ShaleNote note,
        Func<Ray3d, ShaleRaycastHit?> raycast)
    {
        // The stored note position is both the ray origin and the fallback placement.
        var fallback = new Point3d(note.PosX, note.PosY, note.PosZ);
        if (!note.HasDirection)
        {
            return new CameraNotePlacement(fallback, null);
        }

        // The ray starts at the note's stored position, so a hit is the first surface seen from
        // there along the note direction.
        var ray = new Ray3d(fallback, NoteDirectionToRhinoRayDirection(note));
        var hit = raycast(ray);
        // On a hit the marker takes the surface point and normal; on a miss the normal stays null,
        // which tells callers no surface was found.
        return hit is null
            ? new CameraNotePlacement(fallback, null)
            : new CameraNotePlacement(hit.Value.Point, hit.Value.Normal);
    }

    /// <summary>
    /// Tagged meshes matching a model-note group: prefer AssetId, fall back to
    /// exact object name. Empty when neither identifies a mesh.
    /// </summary>
    public static IReadOnlyList<ShaleTaggedMeshSummary> MatchModelNoteTargets(
        IReadOnlyList<ShaleNote> groupNotes,
        IReadOnlyList<ShaleTaggedMeshSummary> candidates)
    {
        if (groupNotes.Count == 0)
        {
            return Array.Empty<ShaleTaggedMeshSummary>();
        }

        // Only the first note's AssetId and SceneObjectName are read; the other notes in the group
        // do not affect matching.
        var representative = groupNotes[0];
        if (!string.IsNullOrEmpty(representative.AssetId))
        {
            // Every candidate with the same AssetId is kept, so one asset split over several
            // meshes yields several matches.
            var byAsset = candidates.Where(c => c.AssetId == representative.AssetId).ToList();
            // An AssetId that matches no candidate does not end the search; control falls through
            // to the name match.
            if (byAsset.Count > 0)
            {
                return byAsset;
            }
        }

        if (!string.IsNullOrEmpty(representative.SceneObjectName))
        {
            var byName = candidates.Where(c => c.DisplayName == representative.SceneObjectName).ToList();
            if (byName.Count > 0)
            {
                return byName;
            }
        }

        return Array.Empty<ShaleTaggedMeshSummary>();
    }

    public static ShaleNoteMarker? ResolveModelNoteMarker(
        ShaleNoteModelGroup group,
        IReadOnlyList<ShaleTaggedMeshSummary> candidates)
    {
        var matched = MatchModelNoteTargets(group.Notes, candidates);
        if (matched.Count == 0)
        {
            return null;
        }

        // The marker goes at the centre of all matched bounds together: min (0,0,0) and max
        // (2,4,6) give (1,2,3).
        var bounds = UnionBounds(matched);
        var center = new Point3d(
            (bounds.Min.X + bounds.Max.X) / 2,
            (bounds.Min.Y + bounds.Max.Y) / 2,
            (bounds.Min.Z + bounds.Max.Z) / 2);

        var noteIds = group.Notes.Select(n => n.Id).ToList();
        // The label is the group's note count, so a group of three notes shows "3".
        var label = group.Notes.Count.ToString();
        return new ShaleNoteMarker(center, ShaleNoteMarkerKind.Model, label, noteIds, null, bounds);
    }

    private static BoundingBox UnionBounds(IReadOnlyList<ShaleTaggedMeshSummary> matched)
    {
        // Aggregate without a seed throws on an empty list; ResolveModelNoteMarker returns early
        // when nothing matched, so the list is never empty here.
        return matched.Select(m => m.Bounds).Aggregate(BoundingBox.Union);
    }
}
