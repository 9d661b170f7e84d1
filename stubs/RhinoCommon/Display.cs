// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.Display. No pixels are drawn: views run the enabled
// conduits in Rhino's order and the pipeline records what each conduit drew (kind, geometry, colour, size, text).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DepthMode { Neutral = 0, AlwaysInFront = 1 }
    public enum PointStyle { Simple = 0, X = 3 }

    public class DisplayMaterial
    {
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }

    /// <summary>One thing a conduit drew.</summary>
    public class DrawnItem
    {
        public string Kind { get; set; }
        public object Geometry { get; set; }
        public Color Color { get; set; }
        public double Size { get; set; }
        public string Text { get; set; }
        public override string ToString() { return Kind + (Text != null ? " \"" + Text + "\"" : "") + " " + Color.Name; }
    }

    public class RhinoViewport
    {
        internal RhinoViewport(string name) { Name = name; }
        public string Name { get; }
        public Plane ConstructionPlane() { return Plane.WorldXY; }
        /// <summary>The box the last redraw framed: the union of what the conduits asked to include.</summary>
        public BoundingBox ExtentsBox { get; internal set; } = BoundingBox.Empty;
    }

    /// <summary>Records the draw calls of one frame.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }
        public RhinoViewport Viewport { get; }
        public List<DrawnItem> Drawn { get; } = new List<DrawnItem>();
        public DepthMode DepthMode { get; set; }
        public bool DepthTesting { get; private set; } = true;
        public bool DepthWriting { get; private set; } = true;
        void Add(string kind, object g, Color c, double size = 0, string text = null) { Drawn.Add(new DrawnItem { Kind = kind, Geometry = g, Color = c, Size = size, Text = text }); }
        public void EnableDepthWriting(bool enable) { DepthWriting = enable; }
        public void EnableDepthTesting(bool enable) { DepthTesting = enable; }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { Add("BrepShaded", brep, material?.Diffuse ?? Color.White, material?.Transparency ?? 0); }
        public void DrawCurve(Curve curve, Color color) { Add("Curve", curve, color, 1); }
        public void DrawCurve(Curve curve, Color color, int thickness) { Add("Curve", curve, color, thickness); }
        public void DrawLine(Line line, Color color, int thickness) { Add("Line", line, color, thickness); }
        public void DrawPatternedPolyline(IEnumerable<Point3d> points, Color color, int pattern, int thickness, bool close) { Add("PatternedPolyline", points.ToList(), color, thickness); }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { Add("Point", point, color, radius, style.ToString()); }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) { Add("Text3d", textPlane, color, height, text); }
        public void DrawObject(DocObjects.RhinoObject rhinoObject) { Add("Object", rhinoObject.SharedGeometry, rhinoObject.Attributes.DrawColor(rhinoObject.Document), 1, rhinoObject.Name); }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoView view, DisplayPipeline pipeline) { View = view; Display = pipeline; }
        public RhinoView View { get; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoView view, DisplayPipeline pipeline) : base(view, pipeline) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    /// <summary>Preview drawing hooks. Enabled conduits are called by every view redraw (RhinoDoc.Views.Redraw).</summary>
    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Active = new List<DisplayConduit>();
        bool _enabled;
        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; if (value) { if (!Active.Contains(this)) Active.Add(this); } else Active.Remove(this); }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        internal static DisplayPipeline DrawFrame(RhinoView view)
        {
            var pipeline = new DisplayPipeline(view.ActiveViewport);
            var conduits = Active.ToList();
            var bb = new CalculateBoundingBoxEventArgs(view, pipeline);
            foreach (var c in conduits) c.CalculateBoundingBox(bb);
            var e = new DrawEventArgs(view, pipeline);
            foreach (var c in conduits) c.PreDrawObjects(e);
            if (view.Document != null)
                foreach (var o in view.Document.Objects)
                    if (!o.IsHidden && !(view.Document.Layers.FindIndex(o.Attributes.LayerIndex)?.IsVisible == false)) pipeline.DrawObject(o);
            foreach (var c in conduits) c.PostDrawObjects(e);
            foreach (var c in conduits) c.DrawForeground(e);
            view.ActiveViewport.ExtentsBox = bb.BoundingBox;
            return pipeline;
        }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name) { Document = doc; ActiveViewport = new RhinoViewport(name); }
        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        /// <summary>What the last redraw drew (CalculateBoundingBox, PreDrawObjects, the document's visible objects, PostDrawObjects, DrawForeground).</summary>
        public DisplayPipeline LastFrame { get; private set; }
        public void Redraw() { LastFrame = DisplayConduit.DrawFrame(this); }
    }
}
