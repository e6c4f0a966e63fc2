/*
 * Keeps the note markers for the active Rhino document and raises MarkersChanged whenever they are
 * rebuilt. A rebuild runs at construction and on every NotesChanged from the note session. It
 * collects tagged-mesh summaries for model notes and builds a raycast mesh for camera notes. That
 * mesh is cached, keyed by the document's runtime serial number, and is dropped when objects
 * change or a document closes. The static Instance uses the real Rhino services; the constructor
 * accepts delegates so other collectors can be supplied.
 */
using Rhino;
using Rhino.Geometry;
using ShalePlugin.Capture;
using ShalePlugin.Model;
namespace ShalePlugin.Notes;

public class ShaleNoteMarkerSession
{
    /// <summary>
    /// Created lazily by Instance.
    /// </summary>
    private static ShaleNoteMarkerSession? _instance;
    private readonly ShaleNoteSession _noteSession;
    private readonly Func<RhinoDoc?> _getActiveDoc;
    private readonly Func<RhinoDoc, Mesh> _collectRaycastMesh;
    private readonly Func<Mesh, Ray3d, ShaleRaycastHit?> _raycastMesh;
    private readonly Func<RhinoDoc, IReadOnlyList<ShaleTaggedMeshSummary>> _collectTaggedMeshSummaries;
    /// <summary>
    /// Built only on the first raycast after the cache was cleared or the document changed.
    /// </summary>
    private Mesh? _cachedRaycastMesh;
    /// <summary>
    /// Runtime serial of the document the cached mesh was built from; compared in GetRaycastMesh.
    /// </summary>
    private uint _cachedRaycastMeshDocSerial;

    public static ShaleNoteMarkerSession Instance
    {
        get
        {
            if (_instance is null)
            {
                // The document event handlers are attached only here, so sessions built directly
                // through the constructor never have their raycast mesh invalidated by document
                // events.
                _instance = new ShaleNoteMarkerSession(
                    ShaleNoteSession.Instance,
                    () => RhinoDoc.ActiveDoc,
                    ShaleSceneMeshCollector.CollectVisibleMeshes,
                    ShaleSceneMeshCollector.RaycastMesh,
                    CollectTaggedMeshSummaries);

                // Adding, deleting or undeleting objects changes the raycast scene,
                // so the cached mesh is dropped and rebuilt on the next raycast.
                RhinoDoc.AddRhinoObject += (_, _) => _instance.InvalidateRaycastMesh();
                RhinoDoc.DeleteRhinoObject += (_, _) => _instance.InvalidateRaycastMesh();
                RhinoDoc.UndeleteRhinoObject += (_, _) => _instance.InvalidateRaycastMesh();
                // Model swap closes the doc and loads the replacement — without
                // this the raycast mesh survives into the new document.
                RhinoDoc.CloseDocument += (_, _) => _instance.InvalidateRaycastMesh();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Raised after every Rebuild, including when the markers are cleared because there is no
    /// active document.
    /// </summary>
    public event Action? MarkersChanged;

    public IReadOnlyList<ShaleNoteMarker> CachedMarkers { get; private set; } = Array.Empty<ShaleNoteMarker>();

    public ShaleNoteMarkerSession(
        ShaleNoteSession noteSession,
        Func<RhinoDoc?> getActiveDoc,
        Func<RhinoDoc, Mesh> collectRaycastMesh,
        Func<Mesh, Ray3d, ShaleRaycastHit?> raycastMesh,
        Func<RhinoDoc, IReadOnlyList<ShaleTaggedMeshSummary>> collectTaggedMeshSummaries)
    {
        _noteSession = noteSession;
        _getActiveDoc = getActiveDoc;
        _collectRaycastMesh = collectRaycastMesh;
        _raycastMesh = raycastMesh;
        _collectTaggedMeshSummaries = collectTaggedMeshSummaries;
        // Rebuild is called directly once at construction, and again on each NotesChanged; no
        // MarkersChanged handler can be attached yet during the first call.
        _noteSession.NotesChanged += Rebuild;
        Rebuild();
    }

    public void Rebuild()
    {
        var doc = _getActiveDoc();
        if (doc is null)
        {
            // With no active document the markers are cleared rather than kept from the previous
            // document.
            CachedMarkers = Array.Empty<ShaleNoteMarker>();
            MarkersChanged?.Invoke();
            return;
        }

        var candidates = _collectTaggedMeshSummaries(doc);
        // The mesh is fetched inside the delegate, so it is collected only if some camera note
        // actually raycasts; notes without a direction never trigger it.
        Func<Ray3d, ShaleRaycastHit?> raycast = ray => _raycastMesh(GetRaycastMesh(doc), ray);
        CachedMarkers = BuildMarkers(_noteSession.CameraGroups, _noteSession.ModelNoteGroups, raycast, candidates);
        MarkersChanged?.Invoke();
    }

    public void InvalidateRaycastMesh()
    {
        // Only clears the cache; the markers stay as they are until the next Rebuild collects a
        // fresh mesh.
        _cachedRaycastMesh = null;
    }

    private Mesh GetRaycastMesh(RhinoDoc doc)
    {
        // The serial check also rebuilds the mesh after a switch to another document, even if no
        // invalidating event fired.
        if (_cachedRaycastMesh is null || _cachedRaycastMeshDocSerial != doc.RuntimeSerialNumber)
        {
            _cachedRaycastMesh = _collectRaycastMesh(doc);
            _cachedRaycastMeshDocSerial = doc.RuntimeSerialNumber;
        }

        return _cachedRaycastMesh;
    }

    /// <summary>
    /// Markers come out in a fixed order: camera-group notes first, in group and note order, then
    /// one marker per model group that matched at least one mesh.
    /// </summary>
    public static List<ShaleNoteMarker> BuildMarkers(
        IReadOnlyList<ShaleNoteCameraGroup> cameraGroups,
        IReadOnlyList<ShaleNoteModelGroup> modelGroups,
        Func<Ray3d, ShaleRaycastHit?> raycast,
        IReadOnlyList<ShaleTaggedMeshSummary> taggedObjects)
    {
        var markers = new List<ShaleNoteMarker>();

        foreach (var group in cameraGroups)
        {
            foreach (var note in group.Notes)
            {
                // Notes without a position are skipped because a camera marker's placement starts
                // from that position.
                if (!note.HasPosition)
                {
                    continue;
                }

                var isAnnotation = note.NoteType == "annotation";
                // An annotation needs a direction to find its surface point and is skipped without
                // one. A plain camera note is still placed at its stored position.
                if (isAnnotation && !note.HasDirection)
                {
                    continue;
                }

                var placement = ShaleNoteMarkerPlacement.ResolveCameraNotePosition(note, raycast);

                if (isAnnotation)
                {
                    // Annotations are labelled with DisplayTitle; the plain camera markers below
                    // use Name instead.
                    markers.Add(new ShaleNoteMarker(
                        placement.Position,
                        ShaleNoteMarkerKind.Annotation,
                        note.DisplayTitle,
                        new[] { note.Id },
                        placement.SurfaceNormal));
                }
                else
                {
                    markers.Add(new ShaleNoteMarker(
                        placement.Position,
                        ShaleNoteMarkerKind.Camera,
                        note.Name,
                        new[] { note.Id },
                        placement.SurfaceNormal));
                }
            }
        }

        foreach (var group in modelGroups)
        {
            var marker = ShaleNoteMarkerPlacement.ResolveModelNoteMarker(group, taggedObjects);
            if (marker is not null)
            {
                markers.Add(marker);
            }
        }

        return markers;
    }

    private static IReadOnlyList<ShaleTaggedMeshSummary> CollectTaggedMeshSummaries(RhinoDoc doc)
    {
        var summaries = new List<ShaleTaggedMeshSummary>();
        // Every object is scanned, and only those whose tag carries an asset id become candidates
        // for model-note matching.
        foreach (var obj in doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject))
        {
            var tag = ShaleModelObjectTagger.ReadTag(obj);
            if (!tag.HasAssetId)
            {
                continue;
            }

            // An object without geometry still becomes a candidate, using BoundingBox.Empty as its
            // bounds.
            var bounds = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
            // The object's attribute Name is stored as DisplayName, which MatchModelNoteTargets
            // compares exactly against a note's SceneObjectName.
            summaries.Add(new ShaleTaggedMeshSummary(tag.AssetId, obj.Attributes.Name, bounds));
        }

        return summaries;
    }
}
