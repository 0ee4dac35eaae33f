// Stand-in for RhinoCommon's document objects and tables (part of the Rhino host stand-in):
// objects, layers and instance definitions kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Surface = 8,
        Brep = 16,
        Mesh = 32,
        InstanceReference = 4096,
        PolysrfFilter = 0x40000000,
    }

    public enum InstanceDefinitionUpdateType { Static, Embedded, LinkedAndEmbedded, Linked }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int LayerIndex { get; set; }

        internal ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; } = -1;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
    }

    public class InstanceDefinition
    {
        internal bool Deleted;

        public string Name { get; internal set; }
        public int Index { get; internal set; }
        public string SourceArchive { get; internal set; }
    }

    public class RhinoObject
    {
        internal bool Selected, Locked;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }

        /// <summary>
        /// Any geometry other than a Mesh or a Brep reports Point in this stub, whereas RhinoCommon
        /// reports the object's actual type.
        /// </summary>
        public virtual ObjectType ObjectType => Geometry is Mesh ? ObjectType.Mesh : Geometry is Brep ? ObjectType.Brep : ObjectType.Point;

        public int Select(bool on)
        {
            Selected = on;
            return on ? 1 : 0;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes) : base(null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; internal set; }
        public Point3d InsertionPoint => InstanceXform * Point3d.Origin;

        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject obj) => _object = obj;

        public Guid ObjectId => _object.Id;
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object.Geometry;
        public Mesh Mesh() => _object.Geometry as Mesh;
        public Brep Brep() => _object.Geometry as Brep;
        /// <summary>
        /// Always null in this stub, while RhinoCommon returns the referenced Brep face when the
        /// reference picks one.
        /// </summary>
        public BrepFace Face() => null;
    }

    public class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; }
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        private readonly RhinoDoc _doc;

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        private Guid Add(RhinoObject obj)
        {
            _objects.Add(obj);
            return obj.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new RhinoObject(new Point(point), attributes));

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(new RhinoObject(mesh, attributes));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return definition == null ? Guid.Empty : Add(new InstanceObject(definition, instanceXform, attributes?.Duplicate()));
        }

        public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);

        public bool Delete(Guid id, bool quiet) => _objects.RemoveAll(o => o.Id == id) > 0;

        public bool Lock(Guid objectId, bool ignoreLayerMode) => FindId(objectId) is RhinoObject obj && (obj.Locked = true);

        /// <summary>
        /// Applies xform on top of an instance's own transform; the id stays the same. A locked
        /// object is not transformed.
        /// </summary>
        public Guid Transform(Guid id, Transform xform, bool deleteOriginal)
        {
            // Only unlocked instance objects can move here, and any other object gives Guid.Empty.
            // deleteOriginal is ignored, so the id is kept even where RhinoCommon would add a
            // transformed copy with a new id.
            if (FindId(id) is not InstanceObject instance || instance.Locked) return Guid.Empty;
            instance.InstanceXform = xform * instance.InstanceXform;
            return id;
        }

        /// <summary>
        /// Only the type filter applies in this stub, and the normal, locked and hidden settings
        /// that RhinoCommon honors are ignored.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            _objects.Where(o => settings.ObjectTypeFilter == ObjectType.None || (o.ObjectType & settings.ObjectTypeFilter) != 0).ToList();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();

        public int UnselectAll()
        {
            int count = _objects.Count(o => o.Selected);
            _objects.ForEach(o => o.Selected = false);
            return count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable() => Add(new Layer { Name = "Default" });

        public Layer this[int index] => FindIndex(index);

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public Layer FindId(Guid id) => _layers.Find(l => l.Id == id);

        public int Add(Layer layer)
        {
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();

        public InstanceDefinition this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

        public InstanceDefinition Find(string name) => _definitions.Find(d => !d.Deleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (Find(name) != null) return -1;
            // Only the name is kept, and the description, base point, geometry and attributes are
            // dropped, unlike RhinoCommon, which stores the geometry in the definition.
            _definitions.Add(new InstanceDefinition { Name = name, Index = _definitions.Count });
            return _definitions.Count - 1;
        }

        /// <summary>Marks the definition deleted, so Find no longer finds it by name.</summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet) => this[idefIndex] is InstanceDefinition definition && (definition.Deleted = true);

        /// <summary>Links the definition to a file; fails when the file does not exist.</summary>
        public bool ModifySourceArchive(int index, FileIO.FileReference sourceArchive, InstanceDefinitionUpdateType updateType, bool quiet)
        {
            var definition = this[index];
            if (definition == null || !System.IO.File.Exists(sourceArchive.FullPath)) return false;
            definition.SourceArchive = sourceArchive.FullPath;
            return true;
        }
    }

    public class ViewTable
    {
        public Display.RhinoView ActiveView { get; } = new Display.RhinoView();

        public void Redraw()
        {
        }
    }
}
