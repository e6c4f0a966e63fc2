// Stand-in for Rhino's RhinoCommon API (namespaces Rhino.DocObjects, Rhino.DocObjects.Tables): document
// objects with attributes and user strings, selection, layers, block definitions and named views, held
// in memory, for the members the Shale plug-in calls.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Mesh = 32,
        InstanceReference = 4096,
        AnyObject = 0xFFFFFFFF,
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public ObjectAttributes Attributes { get; internal set; }

        public GeometryBase Geometry { get; internal set; }

        internal bool Selected;
        internal bool Deleted;

        /// <summary>Rhino's meshes of breps, extrusions and SubDs; the stand-in has none of those, so this is empty.</summary>
        public Mesh[] GetMeshes(MeshType meshType) => Array.Empty<Mesh>();

        internal ObjectType ObjectType => Geometry switch
        {
            Rhino.Geometry.Point => ObjectType.Point,
            Curve => ObjectType.Curve,
            Mesh => ObjectType.Mesh,
            InstanceReferenceGeometry => ObjectType.InstanceReference,
            _ => ObjectType.None,
        };
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceReferenceGeometry geometry, ObjectAttributes attributes)
            : base(geometry, attributes)
        {
        }

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;

        public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
    }

    public class InstanceDefinition
    {
        private RhinoObject[] _objects;

        internal InstanceDefinition(int index, string name, IEnumerable<RhinoObject> objects)
        {
            Index = index;
            Name = name;
            SetObjects(objects);
        }

        public int Index { get; }

        public string Name { get; }

        /// <summary>The definition's objects, in block coordinates.</summary>
        public RhinoObject[] GetObjects() => (RhinoObject[])_objects.Clone();

        internal void SetObjects(IEnumerable<RhinoObject> objects) => _objects = objects.ToArray();
    }

    public class ObjectAttributes
    {
        private Dictionary<string, string> _userStrings = new();

        public string Name { get; set; }

        public int LayerIndex { get; set; }

        /// <summary>Null when the key is not set.</summary>
        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

        /// <summary>Sets the value; a null value removes the key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (value == null) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }

        /// <summary>A deep copy, user strings included.</summary>
        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new Dictionary<string, string>(_userStrings);
            return copy;
        }
    }

    public class Layer
    {
        public string Name { get; set; }

        public int Index { get; internal set; } = -1;

        public Guid Id { get; internal set; }

        /// <summary>Guid.Empty for a top-level layer.</summary>
        public Guid ParentLayerId { get; set; }

        public bool IsVisible { get; set; } = true;

        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    /// <summary>A snapshot of a viewport's camera and projection.</summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport rhinoViewport)
        {
            CameraLocation = rhinoViewport.CameraLocation;
            TargetPoint = rhinoViewport.CameraTarget;
            CameraDirection = rhinoViewport.CameraDirection;
            CameraUp = rhinoViewport.CameraUp;
            Camera35mmLensLength = rhinoViewport.Camera35mmLensLength;
            IsPerspectiveProjection = rhinoViewport.IsPerspectiveProjection;
        }

        public Point3d CameraLocation { get; }
        public Point3d TargetPoint { get; }
        public Vector3d CameraDirection { get; }
        public Vector3d CameraUp { get; }
        public double Camera35mmLensLength { get; }
        public bool IsPerspectiveProjection { get; }
    }

    public class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo viewport)
        {
            Name = name;
            Viewport = viewport;
        }

        public string Name { get; }

        public ViewportInfo Viewport { get; }
    }

    public class AnimationProperties
    {
        public Guid CameraPathId { get; set; }

        public Guid TargetPathId { get; set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs()
        {
        }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(Guid objectId)
        {
            ObjectId = objectId;
        }

        public Guid ObjectId { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's objects in the order they were added; deleted ones are kept but not found.</summary>
    public class ObjectTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        private IEnumerable<RhinoObject> Live => _objects.Where(o => !o.Deleted);

        public RhinoObject Find(Guid objectId) => Live.FirstOrDefault(o => o.Id == objectId);

        public RhinoObject FindId(Guid id) => Find(id);

        public RhinoObject[] FindByLayer(Layer layer) => Live.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => Live.Where(o => (o.ObjectType & typeFilter) != 0).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live.Where(o => o.Selected).ToArray();

        /// <summary>Adds a copy of the geometry with a copy of the attributes; raises AddRhinoObject.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var copy = geometry.Duplicate();
            var attributesCopy = (attributes ?? new ObjectAttributes()).Duplicate();
            var obj = copy is InstanceReferenceGeometry instance
                ? new InstanceObject(instance, attributesCopy)
                : new RhinoObject(copy, attributesCopy);
            _objects.Add(obj);
            RhinoDoc.OnAddRhinoObject(obj);
            return obj.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Rhino.Geometry.Point(point), attributes);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var definition = _doc.InstanceDefinitions.FindIndex(instanceDefinitionIndex);
            return definition == null ? Guid.Empty : Add(new InstanceReferenceGeometry(definition, instanceXform), attributes);
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.Deleted || newAttributes == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        /// <summary>
        /// Transforms the object: in place when <paramref name="deleteOriginal"/> (same id; raises
        /// ReplaceRhinoObject), else as a new transformed copy (raises AddRhinoObject).
        /// </summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.Deleted) return Guid.Empty;
            var moved = obj.Geometry.Duplicate();
            moved.Transform(xform);
            if (!deleteOriginal) return Add(moved, obj.Attributes);
            obj.Geometry = moved;
            RhinoDoc.OnReplaceRhinoObject(obj);
            return obj.Id;
        }

        /// <summary>Swaps the geometry, keeping id and attributes; raises ReplaceRhinoObject before returning.</summary>
        public bool Replace(Guid objectId, Curve curve)
        {
            var obj = Find(objectId);
            if (obj == null || curve == null) return false;
            obj.Geometry = curve.Duplicate();
            RhinoDoc.OnReplaceRhinoObject(obj);
            return true;
        }

        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.Deleted) return false;
            obj.Deleted = true;
            obj.Selected = false;
            RhinoDoc.OnDeleteRhinoObject(obj);
            return true;
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(Find(objectId), quiet);

        public int UnselectAll()
        {
            var selected = Live.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            return selected.Count;
        }

        public bool Select(Guid objectId)
        {
            var obj = Find(objectId);
            if (obj == null) return false;
            obj.Selected = true;
            return true;
        }
    }

    public class LayerTable
    {
        private readonly List<Layer> _layers = new() { new Layer { Name = "Default", Index = 0, Id = Guid.NewGuid() } };

        internal LayerTable()
        {
        }

        /// <summary>A copy of the layer; changes take effect through <see cref="Modify"/>.</summary>
        public Layer this[int index] => _layers[index].Copy();

        /// <summary>
        /// The index of the layer whose full path, its parents' names and its own joined by "::",
        /// is this one; else notFoundReturnValue.
        /// </summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var index = _layers.FindIndex(l => FullPath(l) == layerPath);
            return index < 0 ? notFoundReturnValue : index;
        }

        private string FullPath(Layer layer)
        {
            var parent = layer.ParentLayerId == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }

        /// <summary>
        /// The new layer's index; -1 when the name is empty, holds the path separator "::", or is
        /// taken under the same parent.
        /// </summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || layer.Name.Contains("::")) return -1;
            if (_layers.Any(l => l.Name == layer.Name && l.ParentLayerId == layer.ParentLayerId)) return -1;
            var copy = layer.Copy();
            copy.Index = _layers.Count;
            copy.Id = Guid.NewGuid();
            _layers.Add(copy);
            return copy.Index;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= _layers.Count) return false;
            var copy = newSettings.Copy();
            copy.Index = layerIndex;
            _layers[layerIndex] = copy;
            return true;
        }
    }

    public class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> _definitions = new();

        internal InstanceDefinitionTable()
        {
        }

        internal InstanceDefinition FindIndex(int index) => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

        public InstanceDefinition Find(string instanceDefinitionName) => _definitions.FirstOrDefault(d => d.Name == instanceDefinitionName);

        /// <summary>
        /// A new block definition whose geometry is moved so that the base point lands on the origin;
        /// returns its index, or -1 when the name is taken.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (Find(name) != null) return -1;
            var toOrigin = Rhino.Geometry.Transform.Translation(Point3d.Origin - basePoint);
            var objects = geometry.Zip(attributes, (g, a) =>
            {
                var copy = g.Duplicate();
                copy.Transform(toOrigin);
                return new RhinoObject(copy, a.Duplicate());
            });
            _definitions.Add(new InstanceDefinition(_definitions.Count, name, objects));
            return _definitions.Count - 1;
        }

        /// <summary>Replaces the definition's geometry; instances already placed show the new geometry.</summary>
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry)
        {
            var definition = FindIndex(idefIndex);
            definition?.SetObjects(newGeometry.Select(g => new RhinoObject(g.Duplicate(), new ObjectAttributes())));
            return definition != null;
        }
    }

    public class NamedViewTable
    {
        private readonly ViewTable _views;
        private readonly List<ViewInfo> _namedViews = new();

        internal NamedViewTable(ViewTable views)
        {
            _views = views;
        }

        public int Count => _namedViews.Count;

        public ViewInfo this[int index] => _namedViews[index];

        /// <summary>The index of the view with this name (case ignored), -1 when there is none.</summary>
        public int FindByName(string name) => _namedViews.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Saves the viewport's current camera under the name, replacing a view of that name; returns its index.</summary>
        public int Add(string name, Guid viewportId)
        {
            var viewport = _views.ActiveView.ActiveViewport;
            if (viewport.Id != viewportId) return -1;
            var view = new ViewInfo(name, new ViewportInfo(viewport));
            var index = FindByName(name);
            if (index >= 0) _namedViews[index] = view;
            else _namedViews.Add(view);
            return index >= 0 ? index : _namedViews.Count - 1;
        }
    }

    public class ViewTable
    {
        internal ViewTable(RhinoView activeView)
        {
            ActiveView = activeView;
        }

        public RhinoView ActiveView { get; }

        public void Redraw() => ActiveView.Redraw();
    }
}
