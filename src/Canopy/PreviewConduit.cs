/*
 * Draws the plugin's preview geometry in Rhino viewports through display conduit callbacks.
 * Callers fill its public lists and setters, and each redraw reads them again. PreDrawObjects
 * draws points, loose curves, polylines and labels before Rhino's own objects. PostDrawObjects
 * draws loose breps, brep groups and curve groups after them, then changes the depth settings and
 * draws segments on top. CalculateBoundingBox widens the view box so this geometry is not clipped.
 */
namespace Canopy
{
    using App.Caching;
    using Rhino.Display;
    using Rhino.Geometry;
    using System.Collections.Generic;
    using System.Drawing;
    using Rectangle = System.Drawing.Rectangle;

    // A display conduit that previews breps, curve groups, points, polylines and labels.
    public class PreviewConduit : DisplayConduit
    {
        // List of curves to be displayed in this view
        public List<LineCurve> Segments = new List<LineCurve>();
        public List<Brep> Breps = new List<Brep>();
        public List<BrepGroup> BrepGroups = new List<BrepGroup>();
        internal List<CurveGroup> CurveGroups = new List<CurveGroup>();
        /// <summary>
        /// Set only through PatternEnabled; it decides whether patterned polylines are drawn.
        /// </summary>
        bool ShowBackgroundMesh;

        List<TextLabel> labels = new List<TextLabel>();
        List<Point3d> points = new List<Point3d>();
        List<Curve> curves = new List<Curve>();
        List<TessellatedCurve> patternedPolylines = new List<TessellatedCurve>();
        List<TessellatedCurve> polylines = new List<TessellatedCurve>();

        public List<TextLabel> Labels { get { return labels; } set { labels = value; } }
        public List<Point3d> Points { get { return points; } set { points = value; } }
        public List<Curve> Curves() => curves; public void Curves(List<Curve> e) => curves = e;
        /// <summary>
        /// The Curves overloads are chosen by argument type: a point list replaces Points, a label
        /// list replaces Labels, and only a curve list replaces the loose curves.
        /// </summary>
        public void Curves(List<Point3d> e) => points = e; // App.Caching.CanopyModel hands points, curves and labels through the one name
        public void Curves(List<TextLabel> e) => labels = e;
        public List<TessellatedCurve> PatternedPolylines() => patternedPolylines;
        public List<TessellatedCurve> Polylines() => polylines;
        public void PatternEnabled(bool e) => ShowBackgroundMesh = e;


        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            // A fixed cube reaching 10000 units each way, joined with the construction plane
            // origin, keeps the preview inside the clipping range without measuring the geometry
            // itself.
            var boundingBox = new BoundingBox(-10000, -10000, -10000, 10000, 10000, 10000);
            boundingBox.Union(e.Display.Viewport.ConstructionPlane().Origin);
            e.IncludeBoundingBox(boundingBox);
        }


        // Post draw objects
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            
            // Loop through breps
            for (int i = 0; i < Breps.Count; i++)
            {
                // Loose breps all get the same salmon material at 0.05 transparency.
                DisplayMaterial dm = new DisplayMaterial();
                dm.Diffuse = System.Drawing.Color.LightSalmon;
                dm.Transparency = 0.05;
                e.Display.DrawBrepShaded(Breps[i], dm);
            }

            // draw shaded groups
            for (int g = 0; g < BrepGroups.Count; g++)
            {
                Color c = BrepGroups[g].Color;
                List<Brep> breps = BrepGroups[g].Breps;
                var dm = new DisplayMaterial();
                dm.Diffuse = c;
                dm.Transparency = 0.1;
                // -1 marks an unset value; any other value, including 0, replaces the 0.1 default.
                if(BrepGroups[g].Transparency != -1) dm.Transparency = BrepGroups[g].Transparency;
                for (int i = 0; i < breps.Count; i++)
                {
                    e.Display.DrawBrepShaded(breps[i], dm);
                }
            }

            // draw curve groups
            for (int g = 0; g < CurveGroups.Count; g++)
            {
                Color colorDiffuse = CurveGroups[g].Color;
                List<Curve> curves = CurveGroups[g].Curves;
                
                IList<Color> curveColors = CurveGroups[g].CurveColors;
                var dm = new DisplayMaterial();
                dm.Diffuse = colorDiffuse;
                dm.Transparency = 0.01;
                if (CurveGroups[g].Transparency != -1) dm.Transparency = CurveGroups[g].Transparency;
                for (int i = 0; i < curves.Count; i++)
                {
                    // Without custom colors every curve in the group uses the group color.
                    if (!CurveGroups[g].UseCustomColors)
                    {
                        e.Display.DrawCurve(curves[i], colorDiffuse);
                    }
                    else
                    {
                        // retrieve stored per-curve colors when available
                        if (CurveGroups[g].CurveColors.Count > i)
                        {
                            // colorDiffuse is not reset per curve, so curves past the end of
                            // CurveColors reuse the last stored color; with 2 colors and 4 curves,
                            // curves 2 and 3 take the second color, not the group color.
                            colorDiffuse = CurveGroups[g].CurveColors[i];
                        }

                        e.Display.DrawCurve(curves[i], colorDiffuse);
                    }
                }
            }

            // These depth settings come after the groups, so only the segments below are drawn
            // with AlwaysInFront.
            e.Display.EnableDepthWriting(true);
            e.Display.EnableDepthTesting(true);
            e.Display.DepthMode = DepthMode.AlwaysInFront;

            // draw segments
            for (int i = 0; i < Segments.Count; i++)
            {
                // Each segment is drawn as a straight line between its end points, purple and 10
                // pixels thick.
                e.Display.DrawLine(new Line(Segments[i].PointAtStart, Segments[i].PointAtEnd), Color.Purple, thickness: 10);
            }
        }

        private static void DrawPolylines(DrawEventArgs e, List<TessellatedCurve> vOfInterest)
        {
            for (int i = 0; i < vOfInterest.Count; i++)
            {
                TessellatedCurve cInt = vOfInterest[i];
                // A TessellatedCurve built from a null curve has a null Polyline and is skipped.
                if (cInt == null || cInt.Polyline == null) continue;
                // Every entry uses the same dash pattern, TessellatedCurve.PatternId, at thickness
                // 2.
                e.Display.DrawPatternedPolyline(cInt.Polyline, cInt.Color, TessellatedCurve.PatternId, 2, false);
            }
        }

        // Pre draw objects
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            base.PreDrawObjects(e);

            // draw points
            for (int i = 0; i < Points.Count; i++)
            {
                e.Display.DrawPoint(Points[i], PointStyle.X, 6, Color.DarkGreen);
            }

            // draw curves
            for (int i = 0; i < Curves().Count; i++)
            {
                e.Display.DrawCurve(Curves()[i], System.Drawing.Color.Orange, 2);
            }

            // Patterned polylines appear only after PatternEnabled(true); plain polylines are
            // drawn on every pass.
            if (ShowBackgroundMesh)
            {
                DrawPolylines(e, PatternedPolylines());
            }

            DrawPolylines(e, Polylines());

            // draw labels
            for (int i = 0; i < this.Labels.Count; i++)
            {
                // Each label draws itself and moves its plane to its current origin.
                this.Labels[i].Draw(e);
            }
        }
    }
}
