// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.DocObjects, the document's objects, attributes and layers.
using System;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200, TextDot = 0x2000, Extrusion = 0x40000000
    }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public class ObjectAttributes
    {
        NameValueCollection _userStrings = new NameValueCollection();
        public Guid ObjectId { get; set; }
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public bool Visible { get; set; } = true;
        public int WireDensity { get; set; } = 1;
        public bool SetUserString(string key, string value) { if (value == null) _userStrings.Remove(key); else _userStrings[key] = value; return true; }
        public NameValueCollection GetUserStrings() { return new NameValueCollection(_userStrings); }
        /// <summary>The colour the object is drawn with: its own, else its layer's.</summary>
        public Color DrawColor(RhinoDoc document)
        {
            if (ColorSource == ObjectColorSource.ColorFromObject || document == null) return ObjectColor;
            return document.Layers.FindIndex(LayerIndex)?.Color ?? ObjectColor;
        }
        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._userStrings = new NameValueCollection(_userStrings);
            return a;
        }
    }

    public class Layer
    {
        public const string PathSeparator = "::";
        internal Tables.LayerTable _table;
        public Guid Id { get; set; }
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        /// <summary>Name with the names of the parents in front, joined by "::".</summary>
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : _table?.FindId(ParentLayerId);
                return parent == null || parent == this ? Name : parent.FullPath + PathSeparator + Name;
            }
        }
        public override string ToString() { return FullPath; }
        internal Layer Copy() { var l = (Layer)MemberwiseClone(); l._table = null; l.Index = -1; return l; }
    }

    /// <summary>An object of a document: id, geometry and attributes; its kind follows the geometry.</summary>
    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) { Document = doc; SharedGeometry = geometry; Attributes = attributes; }
        public RhinoDoc Document { get; }
        public Guid Id => Attributes.ObjectId;
        public ObjectAttributes Attributes { get; set; }
        /// <summary>As in Rhino the object's geometry is constant: each look-up of the object (FindId, GetSelectedObjects, ...) gives
        /// the caller its own copy, so changing it leaves the object as it is.</summary>
        public GeometryBase Geometry => _copy ?? (_copy = SharedGeometry?.Duplicate());
        GeometryBase _copy;
        internal GeometryBase SharedGeometry { get; }
        internal RhinoObject LookedUp() { _copy = null; return this; }
        /// <summary>As in Rhino, a brep with one face is a surface object.</summary>
        public ObjectType ObjectType
        {
            get
            {
                switch (SharedGeometry)
                {
                    case Curve _: return ObjectType.Curve;
                    case Brep b: return b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.Brep;
                    case Extrusion _: return ObjectType.Extrusion;
                    case Surface _: return ObjectType.Surface;
                    case Mesh _: return ObjectType.Mesh;
                    case Rhino.Geometry.Point _: return ObjectType.Point;
                    case TextDot _: return ObjectType.TextDot;
                    case TextEntity _: return ObjectType.Annotation;
                    default: return ObjectType.None;
                }
            }
        }
        public string Name => Attributes.Name;
        public bool IsDeleted { get; internal set; }
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden || !Attributes.Visible;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
        public bool IsNormal => Attributes.Mode == ObjectMode.Normal;
        internal bool _selected;
        /// <summary>Normal, visible objects on a visible, unlocked layer can be selected.</summary>
        public bool IsSelectable() { return !IsDeleted && IsNormal && Attributes.Visible && !(Document?.Layers.FindIndex(Attributes.LayerIndex) is Layer l && (!l.IsVisible || l.IsLocked)); }
        public int Select(bool on) { if (on && !IsSelectable()) return 0; _selected = on; return 1; }
        /// <summary>Attributes changed on this object take effect at once here; committing only marks the document modified.</summary>
        public bool CommitChanges() { if (Document != null) Document.Modified = true; return !IsDeleted; }
        public override string ToString() { return ObjectType + " " + Id; }
    }

    /// <summary>Annotation style: only the values that text needs.</summary>
    public class DimensionStyle
    {
        public Guid Id { get; } = Guid.NewGuid();
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
    }
}

namespace Rhino.DocObjects.Custom
{
    /// <summary>Plug-in data attached to objects. The project only names the namespace; nothing here is used.</summary>
    public abstract class UserData { }
}
