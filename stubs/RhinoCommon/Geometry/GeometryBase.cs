// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): GeometryBase and the simple point/text geometry.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Base of all geometry: transforms, bounding box, duplication and user strings.</summary>
    [Serializable]
    public abstract class GeometryBase : IDisposable
    {
        Dictionary<string, string> userStrings = new Dictionary<string, string>();
        Rhino.Collections.ArchivableDictionary userDictionary = new Rhino.Collections.ArchivableDictionary();
        public virtual bool IsValid => true;
        public bool IsDisposed { get; private set; }
        public Rhino.Collections.ArchivableDictionary UserDictionary => userDictionary;

        /// <summary>Applies the transform to the geometry in place.</summary>
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) => Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));

        /// <summary>Points whose box is the geometry's box (subclasses give their vertices or a fine sampling).</summary>
        protected internal abstract IEnumerable<Point3d> BoxPoints();
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());

        /// <summary>A copy of the geometry itself (user strings are copied by Duplicate); default: member-wise copy, override for deep copies.</summary>
        protected virtual GeometryBase DuplicateShallowCore() => (GeometryBase)MemberwiseClone();
        /// <summary>Deep copy including user strings.</summary>
        public virtual GeometryBase Duplicate()
        {
            var g = DuplicateShallowCore(); g.userStrings = new Dictionary<string, string>(userStrings); g.userDictionary = userDictionary.Clone(); return g;
        }
        internal T CopyUserDataTo<T>(T g) where T : GeometryBase { g.userStrings = new Dictionary<string, string>(userStrings); g.userDictionary = userDictionary.Clone(); return g; }

        public bool SetUserString(string key, string value) { if (key == null) return false; if (value == null) userStrings.Remove(key); else userStrings[key] = value; return true; }
        public string GetUserString(string key) => key != null && userStrings.TryGetValue(key, out var v) ? v : null;

        public void Dispose() { IsDisposed = true; GC.SuppressFinalize(this); }
    }

    /// <summary>A single point object.</summary>
    [Serializable]
    public class Point : GeometryBase
    {
        public Point3d Location { get; set; }
        public Point(Point3d location) { Location = location; }
        public override bool IsValid => Location.IsValid;
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        protected internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
        protected override GeometryBase DuplicateShallowCore() => new Point(Location);
    }

    /// <summary>A text label at a point, drawn the same size on screen.</summary>
    [Serializable]
    public class TextDot : GeometryBase
    {
        public Point3d Point { get; set; }
        public string Text { get; set; }
        public string SecondaryText { get; set; }
        public int FontHeight { get; set; } = 14;
        public string FontFace { get; set; } = "Arial";
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        protected internal override IEnumerable<Point3d> BoxPoints() { yield return Point; }
        protected override GeometryBase DuplicateShallowCore() => new TextDot(Text, Point) { SecondaryText = SecondaryText, FontHeight = FontHeight, FontFace = FontFace };
    }

    public enum TextJustification { None = 0, BottomLeft = 65537 }

    /// <summary>Annotation base: a plane and its text.</summary>
    [Serializable]
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public string Font { get; set; } = "Arial";
        public Guid DimensionStyleId { get; set; }
        public override bool Transform(Transform xform)
        {
            var p = Plane; var h = xform * (p.Origin + p.YAxis * TextHeight); if (!p.Transform(xform)) return false;
            Plane = p; TextHeight = p.Origin.DistanceTo(h); return true;
        }
    }

    /// <summary>Text in a plane; its box spans an estimated text width (0.6 * height per character).</summary>
    [Serializable]
    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        /// <summary>Takes the style's text height (the other style settings are not kept).</summary>
        public void SetOverrideDimStyle(Rhino.DocObjects.DimensionStyle overrideStyle) { if (overrideStyle != null && overrideStyle.TextHeight > 0) TextHeight = overrideStyle.TextHeight; }
        public override bool IsValid => Plane.IsValid;
        protected internal override IEnumerable<Point3d> BoxPoints()
        {
            var lines = (PlainText ?? "").Split('\n'); double w = 0.6 * TextHeight * lines.Max(l => l.Length), h = TextHeight * lines.Length;
            yield return Plane.Origin; yield return Plane.PointAt(w, 0); yield return Plane.PointAt(w, h); yield return Plane.PointAt(0, h);
        }
        protected override GeometryBase DuplicateShallowCore() => new TextEntity { Plane = Plane, PlainText = PlainText, TextHeight = TextHeight, Font = Font, Justification = Justification, DimensionStyleId = DimensionStyleId };
    }
}
