/*
 * Turns a 3D surface model into a flat 2D plot of cross-sections. BuildPlot cuts the supplied
 * breps and the model's own surfaces with planes of constant X at fixed fractions of the model's
 * segment span, and adds one extra slice built from the section curve and the first rib's path. On
 * each slice it measures a reference line, the line's angle and how far the curves stray from it.
 * Each slice is laid out in the XY plane by mapping model Y to plot X and model Z to plot Y, and
 * the slices are stacked upward with dimension lines and text labels. All slices are then overlaid
 * above the stack, scaled to a common chord width and tinted along a color gradient. Callers set
 * the model, breps and section curve, may widen the X origin with ExpandExtent, then call
 * BuildPlot and read the four public lists.
 */
using App.Resources;
using App.Surfaces;
using Canopy;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace App.Caching
{
    /// <summary>
    /// BuildPlot clears the result lists in place rather than replacing them, so a list reference
    /// taken from a getter is emptied and refilled by each build.
    /// </summary>
    public class SectionPlot : CurveHelper
    {
        /// <summary>
        /// Section outlines from both curve sets and each slice's reference line, as 2D polylines
        /// and lines.
        /// </summary>
        private List<Curve> mainCurves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
        /// <summary>
        /// Construction geometry: deviation segments, width dimension lines and their arrow ticks.
        /// </summary>
        private List<Curve> hatchCurves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
        private List<TextLabel> labels = new System.Collections.Generic.List<TextLabel>();
        /// <summary>
        /// One colored group per slice, holding that slice's scaled overlay curves.
        /// </summary>
        private List<CurveGroup> curveGroups = new System.Collections.Generic.List<CurveGroup>();
        /// <summary>
        /// Plot X where every slice's bounding-box left edge and the overlay anchor are placed;
        /// 5500 unless ExpandExtent raised it.
        /// </summary>
        private double plotOriginX = 5500d;
        public List<Curve> MainCurves
        {
            get { return mainCurves; }
            private set { mainCurves = value; }
        }
        public List<Curve> HatchCurves
        {
            get { return hatchCurves; }
            private set { hatchCurves = value; }
        }
        public List<TextLabel> Labels
        {
            get { return labels; }
            private set { labels = value; }
        }
        public List<CurveGroup> CurveGroups
        {
            get { return curveGroups; }
            private set { curveGroups = value; }
        }
        /// <summary>
        /// Only ever moves the origin right: with the default 5500, a value of 6000 sets it to
        /// 6000, while 5000 leaves it unchanged. It must be called before BuildPlot to affect that
        /// build's layout.
        /// </summary>
        public void ExpandExtent(double value)
        {
            if (value > plotOriginX)
            {
                plotOriginX = value;
            }
        }
        /// <summary>
        /// Fractions of the segment span at which CutSlice cuts; each becomes a slice depth of
        /// fraction times 100, so 0.125 is labelled 12.5.
        /// </summary>
        private static readonly double[] CutFractions = new double[] { 0.125d, 0.25d, 0.50d, 0.75d, 0.875d };
        /// <summary>
        /// Supplies segment points, guide surfaces, back curves and ribs; BuildPlot returns early
        /// when it is null.
        /// </summary>
        private WingBuilder model;
        /// <summary>
        /// Primary breps cut by CutSlice; their intersections become a slice's curves, while the
        /// model's surfaces give its secondaryCurves.
        /// </summary>
        private List<Brep> surfaces;
        private Curve sectionCurve;
        /// <summary>
        /// Plot Y where the first laid-out slice starts; each later slice is stacked above it.
        /// </summary>
        private double plotStartY;
        /// <summary>
        /// Result of one cut: two curve sets in model coordinates plus the measurements BuildPlot
        /// draws. Points left as Point3d.Unset mark measurements that could not be made, and
        /// BuildPlot checks them before drawing.
        /// </summary>
        private class SectionSlice
        {
            /// <summary>
            /// Percent along the span, 0 for the terminal slice; printed as the slice label.
            /// </summary>
            public double depth;
            public double originX;
            public List<Curve> curves;
            public List<Curve> secondaryCurves;
            /// <summary>
            /// Bounding box in model Y and Z of both curve sets together; BuildPlot subtracts minY
            /// and minZ to place the slice.
            /// </summary>
            public double minY;
            public double maxY;
            public double minZ;
            public double maxZ;
            /// <summary>
            /// Y extent of the primary curves alone; it stays at double.MaxValue and
            /// double.MinValue when there are none.
            /// </summary>
            public double mainMinY;
            public double mainMaxY;
            public Circle fitCircle;
            /// <summary>
            /// Ends of the reference line whose direction gives slopeAngle, in degrees.
            /// </summary>
            public Point3d startPoint;
            public Point3d endPoint;
            /// <summary>
            /// Lowest-Y sample of the secondary curves; it anchors the overlay and starts the width
            /// dimension.
            /// </summary>
            public Point3d lowPoint;
            public double slopeAngle;
            /// <summary>
            /// Largest perpendicular distance from a primary-curve sample to the reference line,
            /// with that sample and its foot on the line.
            /// </summary>
            public double deviation;
            public Point3d deviationPoint;
            public Point3d deviationTarget;
        }
        public void SetModel(WingBuilder value)
        {
            model = value;
        }
        public void SetBreps(List<Brep> value)
        {
            surfaces = value;
        }
        public void SetSectionCurve(Curve value)
        {
            sectionCurve = value;
        }
        /// <summary>
        /// The color passed to the constructor is replaced by the requested one right after
        /// construction.
        /// </summary>
        private TextLabel CreateLabel(string text, Point3d origin, double height, Color color)
        {
            TextLabel label = new TextLabel(text, origin, height, default(Plane), default(Color));
            label.Color = color;
            return label;
        }
        public void BuildPlot()
        {
            // Clearing first means any early return below leaves all four outputs empty rather
            // than holding the previous build.
            MainCurves.Clear();
            HatchCurves.Clear();
            Labels.Clear();
            CurveGroups.Clear();

            // Preconditions: a model with at least two segment points, a non-empty brep list from
            // SetBreps and at least one model surface; otherwise nothing is drawn.
            if (model == null || model.SegmentPoints == null || model.SegmentPoints.Count < 2)
                return;

            if (surfaces == null || surfaces.Count == 0)
                return;

            if (model.GetSurfaces() == null || model.GetSurfaces().Count == 0)
                return;

            List<Point3d> polyline = model.SegmentPoints;
            double polylineStartX = polyline[0].X;
            double polylineEndX = polyline[polyline.Count - 1].X;
            // The span runs from the first segment point's X down to the last, so it is positive
            // only when the points run toward negative X; a zero or reversed span ends the build.
            double polyScreenWidth = polylineStartX - polylineEndX;

            if (polyScreenWidth <= 0)
                return;

            List<SectionSlice> sections = new List<SectionSlice>();

            // Add the terminal section first
            SectionSlice terminalSection = BuildTerminalSlice();
            // The terminal slice goes first, so when present it sits at index 0, ahead of the cuts
            // in CutFractions order.
            if (terminalSection != null)
            {
                sections.Add(terminalSection);
            }

            foreach (double factor in CutFractions)
            {
                // Cuts step from the start toward the end: with start X 1000 and end X 200 the
                // span is 800, and factor 0.25 cuts at X 800.
                double cutX = polylineStartX - (factor * polyScreenWidth);
                SectionSlice section = CutSlice(cutX, factor);
                // A cut that meets no surface returns null and is dropped, so list indices need
                // not match CutFractions.
                if (section != null)
                    sections.Add(section);
            }

            if (sections.Count == 0)
                return;

            double spacing = 400d;
            // Despite its name, currentX is a running vertical plot coordinate: each slice's
            // bottom edge is placed at it, then it grows by the slice height plus spacing.
            double currentX = plotStartY;
            double measurementFontSize = 25d;
            double labelFontSize = 18d;

            Color createLabelColor = Color.White;
            Color createDimensionColor = Color.White;

            // Walking the list backward puts the highest-depth cut at the bottom of the stack and
            // the terminal slice on top.
            for (int i = sections.Count - 1; i >= 0; i--)
            {
                SectionSlice section = sections[i];
                // MapPoint sends model (Y, Z) to plot (cutLocationX + Y - minY, leftStartX + Z -
                // minZ), so the bounding-box corner lands at (plotOriginX, currentX). A point at Y
                // 120, Z 40 in a slice with minY 100 and minZ 30 plots at (plotOriginX + 20,
                // currentX + 10).
                double cutLocationX = plotOriginX;
                double leftStartX = currentX;
                double offsetX = -section.minY;
                double offsetZ = -section.minZ;

                foreach (Curve curve in section.curves)
                {
                    Curve movedCurve = MapCurve(curve, cutLocationX, leftStartX, offsetX, offsetZ);
                    if (movedCurve != null)
                    {
                        MainCurves.Add(movedCurve);
                    }
                }

                foreach (Curve curve in section.secondaryCurves)
                {
                    Curve movedCurve = MapCurve(curve, cutLocationX, leftStartX, offsetX, offsetZ);
                    if (movedCurve != null)
                    {
                        MainCurves.Add(movedCurve);
                    }
                }

                // The reference line is drawn only when both its ends exist; the deviation segment
                // joins the farthest curve sample to its foot on that line.
                if (section.startPoint != Point3d.Unset && section.endPoint != Point3d.Unset)
                {
                    Point3d newPt1 = MapPoint(section.startPoint, cutLocationX, leftStartX, offsetX, offsetZ);
                    Point3d newPt2 = MapPoint(section.endPoint, cutLocationX, leftStartX, offsetX, offsetZ);

                    MainCurves.Add(new LineCurve(newPt1, newPt2));

                    if (section.deviationPoint != Point3d.Unset)
                    {
                        Point3d newPt3 = MapPoint(section.deviationPoint, cutLocationX, leftStartX, offsetX, offsetZ);
                        Point3d newPt4 = MapPoint(section.deviationTarget, cutLocationX, leftStartX, offsetX, offsetZ);

                        HatchCurves.Add(new LineCurve(newPt3, newPt4));
                    }
                }

                // The depth label sits 80 units left of the slice, halfway up its height.
                double labelX = cutLocationX - 80d;

                Labels.Add(CreateLabel(section.depth.ToString(StringTable2.GetString68()) + StringTable2.GetString456(), new Point3d(labelX, leftStartX + (section.maxZ - section.minZ) / 2, 0d), measurementFontSize, createLabelColor));

                // Distance dimension
                double verticalCutZ = leftStartX - labelFontSize * 2.5d;
                // The width dimension runs 45 units (2.5 label heights) below the slice. hRef is
                // the 3D distance from lowPoint to endPoint; when either is Unset it is 0 and the
                // missing end falls back to cutLocationX, so the dimension can shrink to a point.
                double hRef = section.lowPoint != Point3d.Unset && section.endPoint != Point3d.Unset ? section.lowPoint.DistanceTo(section.endPoint) : 0;

                Point3d hStart = section.lowPoint != Point3d.Unset ?
                    new Point3d(MapPoint(section.lowPoint, cutLocationX, leftStartX, offsetX, offsetZ).X, verticalCutZ, 0d) :
                    new Point3d(cutLocationX, verticalCutZ, 0d);

                Point3d hEnd = section.endPoint != Point3d.Unset ?
                    new Point3d(MapPoint(section.endPoint, cutLocationX, leftStartX, offsetX, offsetZ).X, verticalCutZ, 0d) :
                    new Point3d(cutLocationX, verticalCutZ, 0d);

                // Only the X of the mapped points is kept, so the dimension stays horizontal even
                // when the measured points differ in height.
                HatchCurves.Add(new LineCurve(hStart, hEnd));

                // Add arrow heads at endpoints
                double arrowSize = 8.0d;

                // Left arrow (pointing left)
                HatchCurves.Add(new LineCurve(hStart, new Point3d(hStart.X + arrowSize, hStart.Y + arrowSize / 2, 0d)));
                // Each tick runs 8 units back along the line and 4 to one side, so a pair forms an
                // open head at the point.
                HatchCurves.Add(new LineCurve(hStart, new Point3d(hStart.X + arrowSize, hStart.Y - arrowSize / 2, 0d)));

                // Right arrow (pointing right)
                HatchCurves.Add(new LineCurve(hEnd, new Point3d(hEnd.X - arrowSize, hEnd.Y + arrowSize / 2, 0d)));
                HatchCurves.Add(new LineCurve(hEnd, new Point3d(hEnd.X - arrowSize, hEnd.Y - arrowSize / 2, 0d)));

                // The length label is centred under the line: 36 units left of its midpoint and 27
                // below it.
                Labels.Add(CreateLabel(hRef.ToString(StringTable2.GetString68()), new Point3d((hStart.X + hEnd.X) / 2 - labelFontSize * 2d, verticalCutZ - labelFontSize * 1.5d, 0d), labelFontSize, createDimensionColor));

                // diameter is only the slice's Z extent, used for the fallback label position
                // below.
                double diameter = section.maxZ - section.minZ;
                // The angle label sits just above the dimension line, near its right end.
                Labels.Add(CreateLabel(section.slopeAngle.ToString(StringTable2.GetString71()) + StringTable2.GetString716(), new Point3d(hEnd.X - labelFontSize * 2, verticalCutZ + labelFontSize * 0.5, 0d), labelFontSize, createDimensionColor));

                // Both slice builders raise deviation above zero only together with a deviation
                // point, so the mapped point is normally used for placement.
                if (section.deviation > 0d)
                {
                    Point3d chordPos = section.deviationPoint != Point3d.Unset ?
                        MapPoint(section.deviationPoint, cutLocationX, leftStartX, offsetX, offsetZ) :
                        new Point3d(cutLocationX + (hRef * 0.3), leftStartX + (diameter * 0.7), 0d);

                    // Deviation is shown as a percent of the chord: 12 over an hRef of 240 gives
                    // 5. A zero chord shows 0 instead of dividing by zero.
                    double chordPercent = hRef > 0 ? (section.deviation / hRef) * 100 : 0;
                    Labels.Add(CreateLabel(chordPercent.ToString(StringTable2.GetString71()) + StringTable2.GetString456(), new Point3d(chordPos.X + labelFontSize * 0.5, chordPos.Y + labelFontSize * 0.5, 0d), labelFontSize * 0.9, createDimensionColor));
                }

                // Advance past this slice's height plus 400 units of spacing before the next
                // slice.
                currentX += (section.maxZ - section.minZ) + spacing;
            }

            // Overlay of all sections, placed above the plotted sections
            double terminalCutLocation = plotOriginX;
            // currentX already includes the trailing spacing after the last slice, so the overlay
            // starts 800 units above the top of the stack.
            double terminalTop = currentX + spacing;

            // Calculate the max chord width across all sections for proper scaling
            double maxChordWidth = 0;
            // Longest lowPoint-to-endPoint distance among slices that have both points; every
            // overlay is scaled to this length.
            foreach (var sec in sections)
            {
                if (sec.lowPoint != Point3d.Unset && sec.endPoint != Point3d.Unset)
                {
                    double chordWidth = sec.lowPoint.DistanceTo(sec.endPoint);
                    if (chordWidth > maxChordWidth)
                        maxChordWidth = chordWidth;
                }
            }

            for (int i = 0; i < sections.Count; i++)
            {
                var section = sections[i];
                // A slice without lowPoint has no anchor for the overlay and is left out, though
                // it keeps its index in the color ramp.
                if (section.lowPoint == Point3d.Unset) continue;

                // Create color gradient for this section
                double t = sections.Count > 1 ? (double)i / (sections.Count - 1) : 0;
                // Color runs linearly from (0, 0, 120) at index 0 to (90, 130, 40) at the last
                // index; with six slices, index 3 gives t 0.6 and color (54, 78, 72). A single
                // slice gets t 0.
                int r = (int)(0d + (t * 90d));
                int g = (int)(0d + (t * 130d));
                int b = (int)(120d - (t * 80d));

                Color sectionColor = Color.FromArgb(r, g, b);

                // Calculate scale factor for this section
                double chordWidth = section.endPoint != Point3d.Unset ? section.lowPoint.DistanceTo(section.endPoint) : 0;
                // Each slice's chord is stretched to the longest one: a maximum of 300 over a
                // chord of 150 gives factor 2. Without endPoint, or with a zero chord, the factor
                // stays 1.
                double scaleFactor = chordWidth > 0 && maxChordWidth > 0 ? maxChordWidth / chordWidth : 1;

                // Normalize coordinates for placement
                double normalizedStartX = -section.lowPoint.Y;
                // Offsetting by lowPoint puts every slice's lowest point at the same anchor
                // (plotOriginX, terminalTop), so the overlays meet there and differ only in shape.
                double normalizedStartZ = -section.lowPoint.Z;

                // Add scaled curves
                List<Curve> scaledCurves = new List<Curve>();

                foreach (Curve curve in section.curves)
                {
                    Curve movedCurve = MapCurveScaled(curve,
                        terminalCutLocation,
                        terminalTop,
                        normalizedStartX,
                        normalizedStartZ,
                        scaleFactor);
                    if (movedCurve != null)
                        scaledCurves.Add(movedCurve);
                }

                foreach (Curve curve in section.secondaryCurves)
                {
                    Curve movedCurve = MapCurveScaled(curve,
                        terminalCutLocation,
                        terminalTop,
                        normalizedStartX,
                        normalizedStartZ,
                        scaleFactor);
                    if (movedCurve != null)
                        scaledCurves.Add(movedCurve);
                }

                if (scaledCurves.Count > 0)
                {
                    CurveGroups.Add(new CurveGroup(scaledCurves, sectionColor, false));
                }

                // Add section and angle label with a smaller font
                if (section.endPoint != Point3d.Unset)
                {
                    // Calculate where to place the label
                    double scaledX = (section.endPoint.Y + normalizedStartX) * scaleFactor;
                    // The label point uses the same offset and scale as MapCurveScaled, so it
                    // lands on the scaled end of the reference line.
                    double scaledZ = (section.endPoint.Z + normalizedStartZ) * scaleFactor;

                    double labelX = terminalCutLocation + scaledX;
                    double labelZ = terminalTop + scaledZ;

                    // Font height is a quarter of the label size (4.5 units), drawn in the slice's
                    // gradient color.
                    Labels.Add(CreateLabel(section.depth.ToString(StringTable2.GetString68()) + StringTable2.GetString717() + section.slopeAngle.ToString(StringTable2.GetString71()) + StringTable2.GetString716(),
                        new Point3d(labelX + labelFontSize * 0.15, labelZ, 0d),
                        labelFontSize * 0.25d,
                        sectionColor));
                }
            }
        }

        /// <summary>
        /// Replaces the curve with a 101-point polyline sampled at equal arc-length steps. Each
        /// point is mapped like MapPoint, but the offset coordinates are multiplied by scale before
        /// the origin is added, so curved input becomes 100 straight segments. Sampling works on a
        /// duplicate, leaving the input curve as it was.
        /// </summary>
        private Curve MapCurveScaled(Curve curve, double originX, double originY, double offsetX, double offsetY, double scale)
        {
            Curve copy = curve.DuplicateCurve();
            if (copy == null)
                return null;

            NurbsCurve nurbs = copy.ToNurbsCurve();
            if (nurbs == null)
                return null;

            // Sample points along the curve
            List<Point3d> points = new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
            int sampleCount = 100;
            for (int i = 0; i <= sampleCount; i++)
            {
                double parameter = (double)i / sampleCount;
                Point3d point = nurbs.PointAtNormalizedLength(parameter);
                double scaledX = (point.Y + offsetX) * scale;  // Y direction becomes X after transformation
                double scaledY = (point.Z + offsetY) * scale;  // Z direction becomes Y after transformation
                points.Add(new Rhino.Geometry.Point3d(originX + scaledX, originY + scaledY, 0d));
            }

            if (points.Count < 2)
                return null;

            return new PolylineCurve(points);
        }

        /// <summary>
        /// Builds the depth-0 slice from the section curve as primary and the first rib's path as
        /// secondary instead of from a plane cut. It returns null only when neither exists. Its
        /// reference line runs from the rib's far point to the highest-Y sample of the section
        /// curve.
        /// </summary>
        private SectionSlice BuildTerminalSlice()
        {
            var allCurves = new List<Curve>();
            var arcCurves = new List<Curve>();

            // Add terminal curve
            if (sectionCurve != null)
            {
                allCurves.Add(sectionCurve.DuplicateCurve());
            }

            // Add first arc from the first ring
            var rings = model.Ribs;
            // Only rib 0 contributes; other ribs are not read here.
            if (rings != null && rings.Count > 0 && rings[0].Path != null)
            {
                arcCurves.Add(rings[0].Path.DuplicateCurve());
            }

            if (allCurves.Count == 0 && arcCurves.Count == 0)
                return null;

            var combinedCurves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            combinedCurves.AddRange(allCurves);
            combinedCurves.AddRange(arcCurves);

            // Starting at the extremes lets the first bounding box replace them.
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;

            foreach (var curve in combinedCurves)
            {
                var bbox = curve.GetBoundingBox(false);
                if (bbox.Min.Y < minY) minY = bbox.Min.Y;
                if (bbox.Max.Y > maxY) maxY = bbox.Max.Y;
                if (bbox.Min.Z < minZ) minZ = bbox.Min.Z;
                if (bbox.Max.Z > maxZ) maxZ = bbox.Max.Z;
            }

            // Find the terminal curve's Y range
            double terminalMinY = double.MaxValue;
            // With no section curve these stay at their extremes, since only allCurves feeds them.
            double terminalMaxY = double.MinValue;
            foreach (var curve in allCurves)
            {
                var bbox = curve.GetBoundingBox(false);
                if (bbox.Min.Y < terminalMinY) terminalMinY = bbox.Min.Y;
                if (bbox.Max.Y > terminalMaxY) terminalMaxY = bbox.Max.Y;
            }

            // Far end point of the top arc
            Point3d topArcEndPoint = rings != null && rings.Count > 0 ? rings[0].GetFarPoint() : Point3d.Unset;

            // Find the lowest point on the arc
            Point3d arcJoinPoint = Point3d.Unset;
            if (arcCurves.Count > 0)
            {
                double arcMinY = double.MaxValue;
                foreach (var curve in arcCurves)
                {
                    // Sample points along the arc curve
                    for (int i = 0; i <= 100; i++)
                    {
                        // 101 samples at equal arc-length steps; the join point is the lowest-Y
                        // sample, so its precision depends on the sample spacing, and ties keep
                        // the first.
                        Point3d pt = curve.PointAtNormalizedLength((double)i / 100);
                        if (pt.Y < arcMinY)
                        {
                            arcMinY = pt.Y;
                            arcJoinPoint = pt;
                        }
                    }
                }
            }

            // Find the terminal curve's top point
            Point3d terminalJoinPoint = Point3d.Unset;
            if (allCurves.Count > 0)
            {
                double terminalTopY = double.MinValue;
                foreach (var curve in allCurves)
                {
                    // Sample points along the curve
                    for (int i = 0; i <= 100; i++)
                    {
                        Point3d pt = curve.PointAtNormalizedLength((double)i / 100);
                        // Strictly greater keeps the first of equal-height samples.
                        if (pt.Y > terminalTopY)
                        {
                            terminalTopY = pt.Y;
                            terminalJoinPoint = pt;
                        }
                    }
                }
            }

            // Calculate joint angle between terminal curve and arc
            Point3d arcEndPoint = Point3d.Unset;
            Point3d curveEndPoint = Point3d.Unset;
            double jointAngle = 0.0;

            if (topArcEndPoint != Point3d.Unset && terminalJoinPoint != Point3d.Unset)
            {
                arcEndPoint = topArcEndPoint;
                curveEndPoint = terminalJoinPoint;

                // Calculate the angle of the line between the points
                double dy = curveEndPoint.Y - arcEndPoint.Y;
                // Angle of the line in the YZ plane, in degrees, measured from +Y toward +Z: dy
                // 100 and dz 100 give 45, and a line pointing toward -Y gives values beyond plus
                // or minus 90.
                jointAngle = Math.Atan2(curveEndPoint.Z - arcEndPoint.Z, dy) * 180 / Math.PI;
            }

            // Calculate max deviation
            double maxDeviation = 0.0;
            Point3d maxDeviationPoint = Point3d.Unset;
            Point3d maxDeviationRefPoint = Point3d.Unset;

            // Deviation is measured only when the reference line exists and a section curve is
            // present.
            if (arcEndPoint != Point3d.Unset && curveEndPoint != Point3d.Unset && allCurves.Count > 0)
            {
                var refDirection = curveEndPoint - arcEndPoint;
                double refLength = refDirection.Length;
                if (refLength > 0)
                {
                    refDirection = refDirection / refLength;

                    // Sample the terminal curve
                    foreach (var curve in allCurves)
                    {
                        for (int i = 0; i <= 200; i++)
                        {
                            double param = i / 200.0;
                            Point3d curvePoint = curve.PointAtNormalizedLength(param);

                            // Calculate distance from curve to reference line
                            double distanceAlongRef = (curvePoint - arcEndPoint) * refDirection;
                            // Projecting onto the unit direction gives the foot of the
                            // perpendicular. The line is treated as unbounded, so samples beyond
                            // either end are measured to its extension. For a line from the origin
                            // along +Y, a sample at (0, 50, 30) has its foot at (0, 50, 0) and
                            // distance 30.
                            Point3d closestPointOnRef = arcEndPoint + refDirection * distanceAlongRef;

                            double distance = curvePoint.DistanceTo(closestPointOnRef);
                            if (distance > maxDeviation)
                            {
                                maxDeviation = distance;
                                maxDeviationPoint = curvePoint;
                                maxDeviationRefPoint = closestPointOnRef;
                            }
                        }
                    }
                }
            }

            // originX records the first segment point's X, the position at fraction zero of the
            // span.
            var section = new SectionSlice()
            {
                depth = 0,
                originX = model.SegmentPoints[0].X,
                curves = allCurves,
                secondaryCurves = arcCurves,
                minY = minY,
                maxY = maxY,
                minZ = minZ,
                maxZ = maxZ,
                mainMinY = terminalMinY,
                mainMaxY = terminalMaxY,
                fitCircle = Circle.Unset,
                startPoint = arcEndPoint,
                endPoint = curveEndPoint,
                lowPoint = arcJoinPoint,
                slopeAngle = jointAngle,
                deviation = maxDeviation,
                deviationPoint = maxDeviationPoint,
                deviationTarget = maxDeviationRefPoint
            };

            return section;
        }

        /// <summary>
        /// Cuts the brep list and the model's surfaces with the plane X = cutX, keeping the two
        /// results apart as primary and secondary curves. It measures a reference line from the
        /// first back-curve crossing to the highest-Y primary sample. Returns null when neither set
        /// of surfaces meets the plane.
        /// </summary>
        private SectionSlice CutSlice(double cutX, double fraction)
        {
            // Plane through (cutX, 0, 0) with its normal along X, i.e. the YZ plane at that X, so
            // the cut curves vary only in the Y and Z that MapPoint uses.
            var plane = new Plane(new Point3d(cutX, 0, 0), Vector3d.XAxis);
            // The same 0.1 tolerance serves the brep and the back-curve intersections.
            double tolerance = 0.1;

            // Collect all intersection curves
            var curves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            foreach (var brep in surfaces)
            {
                // A failed intersection for one brep is skipped rather than ending the cut.
                if (Intersection.BrepPlane(brep, plane, tolerance, out Curve[] intersectionCurves, out Point3d[] _))
                {
                    if (intersectionCurves != null)
                        curves.AddRange(intersectionCurves);
                }
            }

            // Collect intersection with guide surfaces
            var guideCurves2 = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            foreach (var brep in model.GetSurfaces())
            {
                if (Intersection.BrepPlane(brep, plane, tolerance, out Curve[] intersectionCurves, out Point3d[] _))
                {
                    if (intersectionCurves != null)
                        guideCurves2.AddRange(intersectionCurves);
                }
            }

            if (curves.Count == 0 && guideCurves2.Count == 0)
                return null;

            var allCurves = new System.Collections.Generic.List<Rhino.Geometry.Curve>();
            allCurves.AddRange(curves);
            allCurves.AddRange(guideCurves2);

            double minYL = double.MaxValue;
            double maxYL = double.MinValue;
            double minZL = double.MaxValue;
            double maxZL = double.MinValue;

            // The U bounds cover primary curves only; the L bounds above cover both sets.
            double minYU = double.MaxValue;
            double maxYU = double.MinValue;

            foreach (var curve in allCurves)
            {
                var bbox = curve.GetBoundingBox(false);
                if (bbox.Min.Y < minYL) minYL = bbox.Min.Y;
                if (bbox.Max.Y > maxYL) maxYL = bbox.Max.Y;
                if (bbox.Min.Z < minZL) minZL = bbox.Min.Z;
                if (bbox.Max.Z > maxZL) maxZL = bbox.Max.Z;
            }

            foreach (var curve in curves)
            {
                var bbox = curve.GetBoundingBox(false);
                if (bbox.Min.Y < minYU) minYU = bbox.Min.Y;
                if (bbox.Max.Y > maxYU) maxYU = bbox.Max.Y;
            }

            // Fit a circle through the guide curve
            Circle centerCircle = Circle.Unset;

            if (guideCurves2.Count > 0)
            {
                // Join the guide curves into a single curve if possible
                Curve[] joinedCurves = Curve.JoinCurves(guideCurves2, 1.0);
                // Only the first joined piece is fitted; if joining yields nothing, the first raw
                // guide curve is used.
                Curve guideCurve = joinedCurves != null && joinedCurves.Length > 0 ? joinedCurves[0] : guideCurves2[0];

                // Sample points along the curve to fit a circle
                Point3d pt1 = guideCurve.PointAtNormalizedLength(0.0);
                Point3d pt2 = guideCurve.PointAtNormalizedLength(0.33);
                Point3d pt3 = guideCurve.PointAtNormalizedLength(0.66);

                Circle fittedCircle;
                // Three points at 0, 0.33 and 0.66 of the length; if the fit fails the slice keeps
                // Circle.Unset.
                if (Circle.TryFitCircleToPoints(new Point3d[] { pt1, pt2, pt3 }, out fittedCircle))
                {
                    centerCircle = fittedCircle;
                }
            }

            // Intersect the back curves with the cutting plane
            Point3d guidePoint = Point3d.Unset;
            // The guide point is the first crossing of the first back curve that meets the plane;
            // later curves and crossings are ignored. With no crossing the slice gets no reference
            // line, a zero angle and zero deviation.
            if (model.GetBackCurves() != null)
            {
                foreach (var guidePointObj in model.GetBackCurves())
                {
                    var intersections = Intersection.CurvePlane(guidePointObj, plane, tolerance);
                    if (intersections != null && intersections.Count > 0)
                    {
                        guidePoint = intersections[0].PointA;
                        break;
                    }
                }
            }

            // 1. Find endpoints
            Point3d lowerCurveStart = Point3d.Unset;
            // lowPoint is the lowest-Y of 101 samples on each guide curve.
            if (guideCurves2.Count > 0)
            {
                double minY = double.MaxValue;
                foreach (var curve in guideCurves2)
                {
                    // Sample points along the curve
                    for (int i = 0; i <= 100; i++)
                    {
                        double t = i / 100.0;
                        Point3d pt = curve.PointAtNormalizedLength(t);
                        if (pt.Y < minY)
                        {
                            minY = pt.Y;
                            lowerCurveStart = pt;
                        }
                    }
                }
            }

            Point3d upperCurveEnd = Point3d.Unset;
            // The highest-Y sample of the primary curves becomes the reference line's end.
            if (curves.Count > 0)
            {
                double maxY = double.MinValue;
                foreach (var curve in curves)
                {
                    // Sample points along the curve
                    for (int i = 0; i <= 100; i++)
                    {
                        double t = i / 100.0;
                        Point3d pt = curve.PointAtNormalizedLength(t);
                        if (pt.Y > maxY)
                        {
                            maxY = pt.Y;
                            upperCurveEnd = pt;
                        }
                    }
                }
            }

            // The reference line between the guide point and the upper curve end
            Point3d refLineStart = Point3d.Unset;
            Point3d refLineEnd = Point3d.Unset;
            double kinkAngle = 0.0;

            if (guidePoint != Point3d.Unset && upperCurveEnd != Point3d.Unset)
            {
                refLineStart = guidePoint;
                refLineEnd = upperCurveEnd;

                // Calculate direction vector of the reference line
                double dy = refLineEnd.Y - refLineStart.Y;
                // Same convention as the terminal slice: degrees from +Y toward +Z, so a rise of
                // 50 over a run of 50 gives 45.
                double dz = refLineEnd.Z - refLineStart.Z;

                // Calculate its angle (in degrees)
                kinkAngle = Math.Atan2(dz, dy) * 180 / Math.PI;
            }

            // 2. Find maximum deviation point
            Point3d maxDeviationPoint = Point3d.Unset;
            Point3d maxDeviationRefPoint = Point3d.Unset;
            double maxDeviation = 0.0;

            // Only primary curves are measured against the line; guide curves never count toward
            // deviation.
            if (refLineStart != Point3d.Unset && refLineEnd != Point3d.Unset && curves.Count > 0)
            {
                // Create a vector along the reference line
                var refDirection = refLineEnd - refLineStart;
                double refLength = refDirection.Length;
                if (refLength > 0)
                {
                    refDirection = refDirection / refLength;  // Normalize

                    foreach (var curve in curves)
                    {
                        // Sample many points along the curve
                        for (int i = 0; i <= 200; i++)
                        {
                            double t = i / 200.0;
                            Point3d curvePoint = curve.PointAtNormalizedLength(t);

                            // Calculate the nearest point on the reference line
                            double d = (curvePoint - refLineStart) * refDirection;  // Dot product
                            Point3d nearestRef = refLineStart + refDirection * d;

                            // Calculate distance from curve point to reference line
                            double distance = curvePoint.DistanceTo(nearestRef);

                            if (distance > maxDeviation)
                            {
                                maxDeviation = distance;
                                maxDeviationPoint = curvePoint;
                                maxDeviationRefPoint = nearestRef;
                            }
                        }
                    }
                }
            }

            // depth turns the fraction into a percent, so 0.875 becomes 87.5.
            var section = new SectionSlice()
            {
                depth = fraction * 100,
                originX = cutX,
                curves = curves,
                secondaryCurves = guideCurves2,
                minY = minYL,
                maxY = maxYL,
                minZ = minZL,
                maxZ = maxZL,
                mainMinY = minYU,
                mainMaxY = maxYU,

                fitCircle = centerCircle,
                startPoint = refLineStart,    // Guide point
                endPoint = refLineEnd,        // Upper curve end point
                lowPoint = lowerCurveStart,   // Lowest point of the guide section
                slopeAngle = kinkAngle,       // Angle of the reference line
                deviation = maxDeviation,     // Maximum deviation from the reference line
                deviationPoint = maxDeviationPoint, // Curve point of max deviation
                deviationTarget = maxDeviationRefPoint // Reference line point of max deviation
            };

            return section;
        }

        /// <summary>
        /// Same 101-sample polyline as MapCurveScaled, but placed through MapPoint at scale 1;
        /// BuildPlot uses it for the stacked slices.
        /// </summary>
        private Curve MapCurve(Curve curve, double originX, double originY, double offsetX, double offsetY)
        {
            Rhino.Geometry.Curve copy = curve.DuplicateCurve();
            if (copy == null)
                return null;

            Rhino.Geometry.NurbsCurve nurbs = copy.ToNurbsCurve();
            if (nurbs == null)
                return null;

            var points = new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
            int sampleCount = 100;
            for (int i = 0; i <= sampleCount; i++)
            {
                double parameter = (double)i / sampleCount;
                Rhino.Geometry.Point3d point = nurbs.PointAtNormalizedLength(parameter);
                points.Add(MapPoint(point, originX, originY, offsetX, offsetY));
            }

            if (points.Count < 2)
                return null;

            return new Rhino.Geometry.PolylineCurve(points);
        }

        /// <summary>
        /// Discards model X and maps model Y to plot X and model Z to plot Y, each shifted by its
        /// origin and offset, with z set to 0.
        /// </summary>
        private Point3d MapPoint(Point3d point, double originX, double originY, double offsetX, double offsetY)
        {
            double x2 = originX + point.Y + offsetX;
            double z2 = originY + point.Z + offsetY;
            return new Rhino.Geometry.Point3d(x2, z2, 0);
        }
    }
}
