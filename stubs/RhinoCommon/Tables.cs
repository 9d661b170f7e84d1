// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.DocObjects.Tables, the in-memory tables of a RhinoDoc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _objects.Count;

        /// <summary>Adds a copy of the geometry with a copy of the attributes, as Rhino does; returns the new object's id.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var a = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            if (a.ObjectId == Guid.Empty || FindId(a.ObjectId) != null) a.ObjectId = Guid.NewGuid();
            if (_doc.Layers.FindIndex(a.LayerIndex) == null) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            _objects.Add(new RhinoObject(_doc, geometry.Duplicate(), a));
            _doc.Modified = true;
            return a.ObjectId;
        }
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) { return Add(curve, attributes); }
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) { return Add(brep, attributes); }
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) { return Add(mesh, attributes); }
        public Guid AddPoint(Point3d point, ObjectAttributes attributes) { return Add(new Rhino.Geometry.Point(point), attributes); }
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes) { return Add(dot, attributes); }
        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes) { return Add(new TextDot(text, location), attributes); }
        public Guid AddText(TextEntity text, ObjectAttributes attributes) { return Add(text, attributes); }

        public RhinoObject FindId(Guid id) { return id == Guid.Empty ? null : _objects.FirstOrDefault(o => o.Id == id)?.LookedUp(); }
        public RhinoObject[] FindByLayer(Layer layer) { return layer == null ? new RhinoObject[0] : _objects.Where(o => o.Attributes.LayerIndex == layer.Index).Select(o => o.LookedUp()).ToArray(); }
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) { return _objects.Where(o => (o.ObjectType & typeFilter) != 0).Select(o => o.LookedUp()).ToArray(); }

        /// <summary>As in Rhino, hidden and locked objects are not deleted (show or unlock them first).</summary>
        public bool Delete(Guid objectId, bool quiet) { return Delete(FindId(objectId), quiet); }
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !obj.IsNormal || !_objects.Remove(obj)) return false;
            obj.IsDeleted = true; obj._selected = false; _doc.Modified = true;
            return true;
        }
        bool ReplaceShared(Guid objectId, GeometryBase geometry)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            _objects[_objects.IndexOf(obj)] = new RhinoObject(_doc, geometry, obj.Attributes) { _selected = obj._selected };
            obj.IsDeleted = true; _doc.Modified = true;
            return true;
        }
        /// <summary>Transforms a copy of the object's geometry; deleteOriginal replaces the object (same id), else a new object is added.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = FindId(objectId);
            if (obj?.SharedGeometry == null) return Guid.Empty;
            var g = obj.SharedGeometry.Duplicate();
            if (!g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) return ReplaceShared(objectId, g) ? objectId : Guid.Empty;
            var a = obj.Attributes.Duplicate(); a.ObjectId = Guid.Empty;
            return Add(g, a);
        }

        bool SetMode(Guid id, ObjectMode from, ObjectMode to)
        {
            var o = FindId(id);
            if (o == null || o.Attributes.Mode != from) return false;
            o.Attributes.Mode = to; if (to != ObjectMode.Normal) o._selected = false;
            return true;
        }
        public bool Show(Guid objectId, bool ignoreLayerMode) { return SetMode(objectId, ObjectMode.Hidden, ObjectMode.Normal); }
        public bool Hide(Guid objectId, bool ignoreLayerMode) { return SetMode(objectId, ObjectMode.Normal, ObjectMode.Hidden); }
        public bool Unlock(Guid objectId, bool ignoreLayerMode) { return SetMode(objectId, ObjectMode.Locked, ObjectMode.Normal); }

        public int UnselectAll() { int n = 0; foreach (var o in _objects) if (o._selected) { o._selected = false; n++; } return n; }
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) { return _objects.Where(o => o._selected).Select(o => o.LookedUp()).ToArray(); }
        public ObjectType GetSelectedObjectTypes()
        {
            var t = ObjectType.None;
            foreach (var o in _objects) if (o._selected) t |= o.ObjectType;
            return t;
        }

        public IEnumerator<RhinoObject> GetEnumerator() { return _objects.Select(o => o.LookedUp()).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        // the undo records keep and restore the table's objects (geometry is shared: the table never changes geometry in place)
        internal List<RhinoObject> Snapshot()
        {
            return _objects.Select(o => new RhinoObject(_doc, o.SharedGeometry, o.Attributes.Duplicate()) { _selected = o._selected }).ToList();
        }
        internal void Restore(List<RhinoObject> objects)
        {
            foreach (var o in _objects) o.IsDeleted = true;
            _objects.Clear(); _objects.AddRange(objects); _doc.Modified = true;
        }
    }

    /// <summary>Layers by index; layer ids are given on Add; full paths follow ParentLayerId ("Parent::Child").
    /// A new document has one layer "Default" (index 0), the current layer.</summary>
    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc, bool withDefault = true) { _doc = doc; if (withDefault) Add(new Layer { Name = "Default" }); }
        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public int CurrentLayerIndex { get; set; }

        /// <summary>Adds a copy of the layer; -1 when the name is empty or a sibling already has it.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (_layers.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            int i = AddWithId(layer);
            if (_layers[i].Id == Guid.Empty || _layers.Count(l => l.Id == _layers[i].Id) > 1) _layers[i].Id = Guid.NewGuid();
            if (_doc != null) _doc.Modified = true;
            return i;
        }
        public int Add(string layerName, Color layerColor) { return Add(new Layer { Name = layerName, Color = layerColor }); }
        /// <summary>Appends a copy keeping its id (reading a file, copying a document's layers).</summary>
        internal int AddWithId(Layer layer)
        {
            var l2 = layer.Copy();
            l2.Index = _layers.Count; l2._table = this;
            _layers.Add(l2);
            return l2.Index;
        }
        internal void Clear() { _layers.Clear(); CurrentLayerIndex = 0; }
        /// <summary>Copies the properties of <paramref name="newSettings"/> onto the layer at <paramref name="layerIndex"/>.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var l = this[layerIndex];
            if (l == null || newSettings == null) return false;
            if (ReferenceEquals(l, newSettings)) return true;
            var c = newSettings.Copy(); c.Id = l.Id; c.Index = layerIndex; c._table = this;
            _layers[layerIndex] = c;
            return true;
        }
        public Layer FindIndex(int index) { return this[index]; }
        public Layer FindId(Guid id) { return id == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == id); }
        /// <summary>First layer with this name (not the full path), case-insensitive as Rhino's names are.</summary>
        public Layer FindName(string layerName) { return FindName(layerName, 0); }
        public Layer FindName(string layerName, int startIndex)
        {
            return _layers.Skip(Math.Max(0, startIndex)).FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            return _layers.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;
        }
        public IEnumerator<Layer> GetEnumerator() { return _layers.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Document user strings. SetString(section, entry, value) keeps the key "section\entry", as Rhino does.</summary>
    public class StringTable
    {
        readonly RhinoDoc _doc;
        readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();
        internal StringTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _items.Count;
        static string Key(string section, string entry) { return section + "\\" + entry; }
        /// <summary>Sets (a null value removes) the entry; returns the value it had.</summary>
        public string SetString(string key, string value)
        {
            int i = _items.FindIndex(kv => kv.Key == key);
            string old = i >= 0 ? _items[i].Value : null;
            if (value == null) { if (i >= 0) _items.RemoveAt(i); }
            else if (i >= 0) _items[i] = new KeyValuePair<string, string>(key, value);
            else _items.Add(new KeyValuePair<string, string>(key, value));
            if (_doc != null) _doc.Modified = true;
            return old;
        }
        public string SetString(string section, string entry, string value) { return SetString(Key(section, entry), value); }
        public string GetValue(string key) { return _items.FirstOrDefault(kv => kv.Key == key).Value; }
        public string GetValue(string section, string entry) { return GetValue(Key(section, entry)); }
        public string GetValue(int i) { return _items[i].Value; }
        public string GetKey(int i) { return _items[i].Key; }
        public string[] GetEntryNames(string section)
        {
            string p = section + "\\";
            return _items.Where(kv => kv.Key.StartsWith(p, StringComparison.Ordinal)).Select(kv => kv.Key.Substring(p.Length)).ToArray();
        }
        /// <summary>Removes the entry with this key; a section name removes all its entries.</summary>
        public void Delete(string key) { _items.RemoveAll(kv => kv.Key == key || kv.Key.StartsWith(key + "\\", StringComparison.Ordinal)); }
        /// <summary>Removes one entry; a null entry removes the whole section.</summary>
        public void Delete(string section, string entry) { if (entry == null) Delete(section); else Delete(Key(section, entry)); }
    }

    /// <summary>The document's views: one perspective view. Redraw draws it through the enabled conduits.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoView[] _views;
        internal ViewTable(RhinoDoc doc) { _views = new[] { new RhinoView(doc, "Perspective") }; }
        public RhinoView ActiveView => _views[0];
        public void Redraw() { foreach (var v in _views) v.Redraw(); }
        public IEnumerator<RhinoView> GetEnumerator() { return ((IEnumerable<RhinoView>)_views).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }
}
