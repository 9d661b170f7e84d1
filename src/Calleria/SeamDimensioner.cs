/*
 * Builds measurement items that span the gap between two sides: a left side made of
 * SourcePolylines plus SourceCurves and a right side made of TargetPolylines plus TargetCurves.
 * BuildSegments orients both sides through the base class and takes four corner points from their
 * outer ends. It then turns every polyline vertex, and any corner pair not already covered, into a
 * PointVectorState with a direction, and casts unsnapped items onto the opposite side to find
 * where they land. Each item is then reshaped so SecondPoint lies on the right side and
 * ClosestPoint on the left, and tagged with the polyline or curve it touches on each side. Items
 * are then merged against ExtraCurves and padded with evenly spaced items wherever a gap is wider
 * than Spacing. The oriented lists, Corners and the four corner flags are instance state written
 * during BuildSegments and read by the helpers it calls, so those helpers only give sensible
 * results in the order BuildSegments runs them.
 */
using System.Collections.Generic;
using System.Drawing;
using App.Resources;
using Canopy;
using g = System.Collections.Generic;
using rg = Rhino.Geometry;

namespace App.Caching
{
    /// <summary>
    /// Items carry four side references, and -1 means unassigned: Rank indexes LeftPolylines, Depth
    /// indexes LeftCurves, Index indexes RightPolylines and Count indexes RightCurves. IsReversed
    /// items start on the left side and are cast toward the right; IsAligned items start on the
    /// right and are cast toward the left.
    /// </summary>
    public class SeamDimensioner : CurveHelper
    {
        /// <summary>
        /// Raw left-side polylines. BuildSegments orients a new list built from this one, so the
        /// order of this list itself is left as given.
        /// </summary>
        private List<Rhino.Geometry.PolylineCurve> sourcePolylines = new g.List<Rhino.Geometry.PolylineCurve>();
        private List<Rhino.Geometry.Curve> sourceCurves = new g.List<Rhino.Geometry.Curve>();
        /// <summary>
        /// Raw right-side polylines, handled the same way as the left-side inputs.
        /// </summary>
        private List<Rhino.Geometry.PolylineCurve> targetPolylines = new g.List<Rhino.Geometry.PolylineCurve>();
        private List<Rhino.Geometry.Curve> targetCurves = new g.List<Rhino.Geometry.Curve>();
        /// <summary>
        /// Oriented left-side polylines written by BuildSegments. Every Rank stored in an item
        /// indexes this list, not the raw SourcePolylines.
        /// </summary>
        private List<Rhino.Geometry.PolylineCurve> leftPolylines = new g.List<Rhino.Geometry.PolylineCurve>();
        private List<Rhino.Geometry.PolylineCurve> rightPolylines = new g.List<Rhino.Geometry.PolylineCurve>();
        /// <summary>
        /// Oriented curve lists written by BuildSegments. Depth indexes leftCurves and Count
        /// indexes rightCurves.
        /// </summary>
        private List<Rhino.Geometry.Curve> leftCurves = new g.List<Rhino.Geometry.Curve>();
        private List<Rhino.Geometry.Curve> rightCurves = new g.List<Rhino.Geometry.Curve>();
        /// <summary>
        /// Planar projection onto world XY. GetPointDirection applies it to every direction vector,
        /// so directions have no Z component when rays are cast.
        /// </summary>
        Rhino.Geometry.Transform projection = Rhino.Geometry.Transform.PlanarProjection(Rhino.Geometry.Plane.WorldXY);
        /// <summary>
        /// Gap threshold and step size for AddIntermediateItems. A span gets extra items only when
        /// both of its sides are longer than this value.
        /// </summary>
        public double Spacing = 15;
        /// <summary>
        /// Four points once GetCornerPoints has run: [0] left start, [1] left end, [2] right start,
        /// [3] right end. Corner k is paired with corner (k + 2) mod 4.
        /// </summary>
        private List<Rhino.Geometry.Point3d> corners;
        /// <summary>
        /// Extra curves checked by MergeWithExtraCurves. When the list is empty, that step only
        /// filters out unsnapped items.
        /// </summary>
        private List<Rhino.Geometry.Curve> extraCurves = new g.List<Rhino.Geometry.Curve>();
        /// <summary>
        /// One flag per entry of Corners. MarkCornerUsed sets a flag when a polyline end vertex
        /// sits on that corner. A flag that is set stops the partner corner, and CreateEdgeItems,
        /// from adding a second item for the same pair. The flags stay set on the instance after
        /// BuildSegments returns.
        /// </summary>
        private bool firstCornerUsed = false;
        private bool secondCornerUsed = false;
        private bool thirdCornerUsed = false;
        private bool fourthCornerUsed = false;
        /// <summary>
        /// When true, BuildSegments and OrientDownward skip every AddBrepsToLayer call. The
        /// returned items are computed the same way either way.
        /// </summary>
        private bool suppressPreview = false;
        /// <summary>
        /// Prefix joined to the layer names passed to AddBrepsToLayer.
        /// </summary>
        private string labelPrefix = StringTable2.GetString102();

        public List<Rhino.Geometry.PolylineCurve> SourcePolylines
        {
            get { return this.sourcePolylines; }
            set { this.sourcePolylines = value; }
        }
        public List<Rhino.Geometry.Curve> SourceCurves
        {
            get { return this.sourceCurves; }
            set { this.sourceCurves = value; }
        }
        public List<Rhino.Geometry.PolylineCurve> TargetPolylines
        {
            get { return this.targetPolylines; }
            set { this.targetPolylines = value; }
        }
        public List<Rhino.Geometry.Curve> TargetCurves
        {
            get { return this.targetCurves; }
            set { this.targetCurves = value; }
        }
        /// <summary>
        /// The four oriented lists have private setters and are replaced on every BuildSegments
        /// call, so callers see the result of the last run.
        /// </summary>
        public List<Rhino.Geometry.PolylineCurve> LeftPolylines
        {
            get { return this.leftPolylines; }
            private set { this.leftPolylines = value; }
        }
        public List<Rhino.Geometry.PolylineCurve> RightPolylines
        {
            get { return this.rightPolylines; }
            private set { this.rightPolylines = value; }
        }
        public List<Rhino.Geometry.Curve> LeftCurves
        {
            get { return this.leftCurves; }
            private set { this.leftCurves = value; }
        }
        public List<Rhino.Geometry.Curve> RightCurves
        {
            get { return this.rightCurves; }
            private set { this.rightCurves = value; }
        }
        public Rhino.Geometry.Transform Projection
        {
            get { return this.projection; }
            private set { this.projection = value; }
        }
        /// <summary>
        /// Null until BuildSegments has run GetCornerPoints.
        /// </summary>
        public List<Rhino.Geometry.Point3d> Corners
        {
            get { return this.corners; }
            private set { this.corners = value; }
        }
        public List<Rhino.Geometry.Curve> ExtraCurves
        {
            get { return this.extraCurves; }
            set { this.extraCurves = value; }
        }
        public bool SuppressPreview
        {
            get { return this.suppressPreview; }
            set { this.suppressPreview = value; }
        }
        public string LabelPrefix
        {
            get { return this.labelPrefix; }
            set { this.labelPrefix = value; }
        }
        /// <summary>
        /// Only sets Spacing. The input lists start empty and must be filled through their setters
        /// before BuildSegments.
        /// </summary>
        public SeamDimensioner(double spacing)
        {
            this.Spacing = spacing;
        }
        /// <summary>
        /// Runs the full pipeline and returns wall items plus intermediate items sorted by
        /// SecondPoint.X. The order of steps matters. The oriented lists must exist before
        /// GetCornerPoints runs. Corners must exist before CollectCornerItems, because
        /// CreateEndItem and CreateEdgeItems index Corners[0..3]. ResolveItems must run before
        /// AddIntermediateItems, which reads the normalised SecondPoint and ClosestPoint and the
        /// side indices that ResolveItems assigns.
        /// </summary>
        public List<PointVectorState> BuildSegments()
        {
            List<PointVectorState> geometryByCategory = new List<PointVectorState>();
            //Get sorted wall in order
            this.LeftCurves = this.OrientCurves(new List<Rhino.Geometry.Curve>(this.SourceCurves));
            // Each side is oriented from a fresh list, so the caller's input lists keep their own
            // order.
            this.RightCurves = this.OrientCurves(new List<Rhino.Geometry.Curve>(this.TargetCurves));

            this.LeftPolylines = this.OrientPolylines(new List<Rhino.Geometry.PolylineCurve>(this.SourcePolylines));
            this.RightPolylines = this.OrientPolylines(new List<Rhino.Geometry.PolylineCurve>(this.TargetPolylines));
            // If both lists on one side are empty, the corners for that side are placeholder
            // points at the maximum or minimum double X (see GetExtremePoint).
            this.Corners = this.GetCornerPoints(this.LeftPolylines, this.LeftCurves, this.RightPolylines, this.RightCurves);

            // Left items are produced first, then right items, then edge items. The corner flags
            // set along the way decide which corner pairs get an item.
            var geo = this.CollectCornerItems();

            //Setup walls         
            if (!SuppressPreview)
            {
                // Preview of the oriented input geometry only; nothing later reads these layers.
                this.AddBrepsToLayer(Color.White, LabelPrefix + StringTable2.GetString708(), StringTable2.GetString709(), this.LeftPolylines, LabelPrefix + StringTable2.GetString483(), -1);
                this.AddBrepsToLayer(Color.White, LabelPrefix + StringTable2.GetString710(), StringTable2.GetString709(), this.LeftCurves, LabelPrefix + StringTable2.GetString483(), -1);
                this.AddBrepsToLayer(Color.White, LabelPrefix + StringTable2.GetString711(), StringTable2.GetString709(), this.RightPolylines, LabelPrefix + StringTable2.GetString483(), -1);
                this.AddBrepsToLayer(Color.White, LabelPrefix + StringTable2.GetString712(), StringTable2.GetString709(), this.RightCurves, LabelPrefix + StringTable2.GetString483(), -1);
            }
            // Casts every unsnapped item onto the opposite side and tags each item with its side
            // indices. Items come back normalised and sorted by SecondPoint.X.
            var walls = this.ResolveItems(geo);
            // Unsnapped items are removed here. Items that touch ExtraCurves are replaced by
            // merged spans.
            walls = this.MergeWithExtraCurves(walls, this.ExtraCurves);

            g.List<rg.Curve> l2c = new g.List<rg.Curve>();

            // Each preview line runs from the right-side point to the left-side point, following
            // the layout ResolveItems set.
            foreach (PointVectorState i in walls)
            {
                rg.Curve line = new rg.LineCurve(i.SecondPoint, i.ClosestPoint);
                l2c.Add(line);
            }

            if (!SuppressPreview)
            {
                this.AddBrepsToLayer(Color.Black, LabelPrefix + StringTable2.GetString713(), StringTable2.GetString709(), l2c, LabelPrefix + StringTable2.GetString483(), -1);
            }

            // Works on adjacent pairs of walls, so it depends on walls still being in X order.
            // MergeWithExtraCurves keeps that order, with merged items taking the slot of the item
            // that started them.
            List<PointVectorState> intermediateItems = this.AddIntermediateItems(walls);

            // Intermediate items are appended after the wall items and only placed in position by
            // the sort below.
            geometryByCategory.AddRange(walls);
            geometryByCategory.AddRange(intermediateItems);

            // Sort by point of origine.X
            geometryByCategory.Sort((a, b) =>
            {
                // Orders all items by the X of their right-side point. List.Sort is not stable, so
                // items with equal X can come back in either order.
                return a.SecondPoint.X.CompareTo(b.SecondPoint.X);
            });

            return geometryByCategory;
        }

        /// <summary>
        /// Looks at each adjacent pair (item, nextItem) and returns new items filling the span
        /// between them. The input list itself is not modified. A pair is only considered when
        /// nextItem lacks a left polyline index (Rank) or a right polyline index (Index). The
        /// length of each side is measured on the curve or polyline that nextItem is tagged with.
        /// </summary>
        private List<PointVectorState> AddIntermediateItems(List<PointVectorState> wallsAndCornersList)
        {
            List<PointVectorState> wallsAndCornersListInNEW = new g.List<PointVectorState>();
            // Stops one short of the end because each step reads the next element. Lists with 0 or
            // 1 item yield nothing.
            for (int itemInAll = 0; itemInAll < wallsAndCornersList.Count - 1; itemInAll++)
            {
                PointVectorState item = wallsAndCornersList[itemInAll];

                //Setup Item
                PointVectorState nextItem = wallsAndCornersList[itemInAll + 1];
                // These locals hold at most one left shape (crv1 or crvpl1) and one right shape
                // (crv2 or crv2pl). A side whose tags match neither case keeps its length at 0,
                // and that skips the pair.
                rg.Curve crv1 = null;
                rg.PolylineCurve crvpl1 = null;

                rg.Curve crv2 = null;
                rg.PolylineCurve crv2pl = null;

                double length1 = 0d;
                double length2 = 0d;

                //Setup Item-1
                if (nextItem.Rank == -1 || nextItem.Index == -1)
                {
                    //Setup   Begin Item-1 WALL                       
                    if (nextItem.Rank == -1 && nextItem.Depth != -1)
                    {
                        // Left length is the arc length on LeftCurves[Depth] between the
                        // closest-point parameters of the two items' left points.
                        crv1 = this.LeftCurves[nextItem.Depth];
                        crv1.ClosestPoint(item.ClosestPoint, out double parameter1);
                        crv1.ClosestPoint(nextItem.ClosestPoint, out double parameter1a);
                        rg.Interval interval1 = new rg.Interval(parameter1, parameter1a);
                        length1 = crv1.GetLength(interval1);
                    }
                    //Setup   Begin Item-1 WINDOW
                    else if (nextItem.Rank != -1 && nextItem.Depth == -1)
                    {
                        // Used only when Rank is set and Depth is not. If both or neither are set,
                        // length1 stays 0.
                        crvpl1 = this.LeftPolylines[nextItem.Rank];
                        crvpl1.ClosestPoint(item.ClosestPoint, out double parameter1);
                        crvpl1.ClosestPoint(nextItem.ClosestPoint, out double parameter1a);
                        rg.Interval interval1 = new rg.Interval(parameter1, parameter1a);
                        length1 = crvpl1.GetLength(interval1);
                    }
                    //Setup   End Item-1 WALL
                    if (nextItem.Index == -1 && nextItem.Count != -1)
                    {
                        // Right length is measured on RightCurves[Count], using SecondPoint
                        // because that is the right-side point after ResolveItems.
                        crv2 = this.RightCurves[nextItem.Count];
                        crv2.ClosestPoint(item.SecondPoint, out double parameter2);
                        crv2.ClosestPoint(nextItem.SecondPoint, out double parameter2z);
                        rg.Interval interval2 = new rg.Interval(parameter2, parameter2z);
                        length2 = crv2.GetLength(interval2);
                    }
                    //Setup   End Item-1 WINDOW
                    else if (nextItem.Index != -1 && nextItem.Count == -1)
                    {
                        // Right polyline case, used when Index is set and Count is not.
                        crv2pl = this.RightPolylines[nextItem.Index];
                        crv2pl.ClosestPoint(item.SecondPoint, out double parameter2);
                        crv2pl.ClosestPoint(nextItem.SecondPoint, out double parameter2z);
                        rg.Interval interval2 = new rg.Interval(parameter2, parameter2z);
                        length2 = crv2pl.GetLength(interval2);
                    }
                    // Both sides must be longer than Spacing, so their average is also longer than
                    // Spacing and divisions is at least 1.
                    if (length2 > Spacing && length1 > Spacing)
                    {
                        // Example: length1 = 40, length2 = 50, Spacing = 15 gives floor(45 / 15) =
                        // 3 divisions.
                        int divisions = (int)System.Math.Floor(((length2 + length1) / 2) / Spacing);
                        // The right shapes are passed first and the left shapes second, matching
                        // CreateIntermediateItems, whose first curve pair is the right side.
                        wallsAndCornersListInNEW.AddRange(this.CreateIntermediateItems(crv2, crv2pl, crv1, crvpl1, divisions, item, nextItem));
                    }
                }
            }
            return wallsAndCornersListInNEW;
        }

        /// <summary>
        /// Splits the right segment between p1.SecondPoint and p2.SecondPoint, and the left segment
        /// between p1.ClosestPoint and p2.ClosestPoint, into the same number of steps. It then
        /// pairs the points by index into snapped items that run from the right point to the left
        /// point. Despite their names, crv1 and crvpl1 are the right side here and crv2 and crv2pl
        /// are the left side.
        /// </summary>
        private List<PointVectorState> CreateIntermediateItems(rg.Curve crv1, rg.PolylineCurve crvpl1, rg.Curve crv2, rg.PolylineCurve crv2pl, int divisions, PointVectorState p1, PointVectorState p2)
        {
            List<PointVectorState> geo = new g.List<PointVectorState>();
            List<rg.Point3d> pt1List = new List<rg.Point3d>();
            List<rg.Point3d> pt2List = new List<rg.Point3d>();
            // pt1 and pt2 are right-side points and pt1End and pt2End are left-side points, in the
            // layout ResolveItems produces.
            rg.Point3d pt1 = p1.SecondPoint;
            rg.Point3d pt2 = p2.SecondPoint;
            rg.Point3d pt1End = p1.ClosestPoint;
            rg.Point3d pt2End = p2.ClosestPoint;

            // A curve takes priority over a polyline. If both are null, that side's list stays
            // empty.
            if (crv1 != null)
            {
                pt1List = this.DividePointsBetween(pt1, pt2, crv1, divisions);
            }
            else if (crvpl1 != null)
            {
                pt1List = this.DividePointsBetween(pt1, pt2, crvpl1, divisions);

            }
            if (crv2 != null)
            {
                pt2List = this.DividePointsBetween(pt1End, pt2End, crv2, divisions);
            }
            else if (crv2pl != null)
            {
                pt2List = this.DividePointsBetween(pt1End, pt2End, crv2pl, divisions);
            }

            // Both DividePointsBetween overloads apply the same count rule, so counts match
            // whenever both sides had a shape. An empty side makes the counts differ, and then no
            // items are produced for the span.
            if (pt1List.Count == pt2List.Count)
            {
                for (int i = 0; i < pt1List.Count; i++)
                {
                    // The new item uses the normalised layout: SecondPoint on the right,
                    // ClosestPoint and FirstPoint on the left, and marked snapped so later steps
                    // treat it like a resolved item.
                    PointVectorState newItem = new PointVectorState(pt1List[i], pt2List[i] - pt1List[i]);
                    newItem.FirstPoint = pt2List[i];
                    newItem.SecondPoint = pt1List[i];
                    newItem.ClosestPoint = pt2List[i];
                    newItem.IsSnapped = true;
                    geo.Add(newItem);
                }
            }

            return geo;
        }

        /// <summary>
        /// Returns points spaced equally by arc length along crv1. The first point sits on mainP1's
        /// closest point and the points step toward mainP2's closest point.
        /// </summary>
        private List<rg.Point3d> DividePointsBetween(rg.Point3d mainP1, rg.Point3d mainP2, rg.Curve crv1, int divisions)
        {
            List<rg.Point3d> divisionPoints = new List<rg.Point3d>();

            // Both points are reduced to curve parameters. The segment length and the start offset
            // are measured from these parameters.
            crv1.ClosestPoint(mainP1, out double parameter1);
            crv1.ClosestPoint(mainP2, out double parameter2);
            // Step length is the segment length divided by divisions. Callers always pass at least
            // 1, so this never divides by zero.
            double distance = crv1.GetLength(new rg.Interval(parameter1, parameter2)) / divisions;
            // PointAtLength measures from the start of the curve, so the arc length up to mainP1's
            // parameter becomes the base offset.
            rg.Interval interval = new rg.Interval(crv1.Domain.Min, parameter1);
            double length = crv1.GetLength(interval);

            // k runs from 0 to divisions - 1. Point 0 falls on mainP1's closest point, and the
            // last point stops one step before mainP2's.
            for (int k = 0; k < divisions; ++k)
            {
                double num = length + (k * distance);
                rg.Point3d pt = crv1.PointAtLength(num);
                divisionPoints.Add(pt);
            }

            // Point 0 repeats the existing item at mainP1 and is dropped, but only when more than
            // two points were made. Example: divisions = 3 gives offsets 0, d and 2d and returns
            // the points at d and 2d; divisions = 2 keeps both points, including offset 0.
            if (divisionPoints.Count > 2)
            {
                divisionPoints.RemoveAt(0);
            }
            return divisionPoints;
        }

        /// <summary>
        /// Same algorithm for PolylineCurve. Both overloads must apply identical counting so the
        /// left and right lists in CreateIntermediateItems stay the same length.
        /// </summary>
        private List<rg.Point3d> DividePointsBetween(rg.Point3d mainP1, rg.Point3d mainP2, rg.PolylineCurve crv1pl, int divisions)
        {
            List<rg.Point3d> divisionPoints = new List<rg.Point3d>();

            crv1pl.ClosestPoint(mainP1, out double parameter1);
            crv1pl.ClosestPoint(mainP2, out double parameter2);
            double distance = crv1pl.GetLength(new rg.Interval(parameter1, parameter2)) / divisions;
            rg.Interval interval = new rg.Interval(crv1pl.Domain.Min, parameter1);
            double length = crv1pl.GetLength(interval);

            for (int k = 0; k < divisions; ++k)
            {
                double num = length + (k * distance);
                rg.Point3d pt = crv1pl.PointAtLength(num);
                divisionPoints.Add(pt);
            }

            if (divisionPoints.Count > 2)
            {
                divisionPoints.RemoveAt(0);
            }
            return divisionPoints;
        }
        /// <summary>
        /// Turns the raw items into resolved measurement items. Unsnapped items are cast onto the
        /// opposite side by ProjectItem and tagged by AssignIndices. Snapped items marked
        /// IsConstrained get their missing opposite-side index from AssignNearestIndex. Unsnapped
        /// items that are neither reversed nor aligned are dropped. Items are changed in place, so
        /// the objects in the input list are the same objects as in the result.
        /// </summary>
        private List<PointVectorState> ResolveItems(List<PointVectorState> geometryByCategory)
        {
            List<PointVectorState> geometryInCorrectOrder = new List<PointVectorState>();

            for (int i = 0; i < geometryByCategory.Count; i++)
            {
                // Unsnapped items are end vertices off a corner, or polyline vertices, that still
                // need a ray cast.
                if (!geometryByCategory[i].IsSnapped)
                {
                    if (geometryByCategory[i].IsReversed)
                    {
                        // Reversed items start on the left, so they are cast against the right
                        // lists and receive Index or Count. If the ray hits nothing, the item is
                        // still added unsnapped and no index is set.
                        var sol = this.ProjectItem(geometryByCategory[i], this.RightPolylines, this.RightCurves, out List<int> walls, out List<int> walls1);
                        this.AssignIndices(sol, walls, walls1);
                        sol.IsEnabled = true;
                        geometryInCorrectOrder.Add(sol);
                    }
                    else if (geometryByCategory[i].IsAligned)
                    {
                        // Aligned items start on the right, so they are cast against the left
                        // lists and receive Rank or Depth.
                        var sol = this.ProjectItem(geometryByCategory[i], this.LeftPolylines, this.LeftCurves, out List<int> walls, out List<int> walls1);
                        this.AssignIndices(sol, walls, walls1);
                        sol.IsEnabled = true;
                        geometryInCorrectOrder.Add(sol);
                    }
                }
                else
                {
                    // Constrained items already carry the index for the side they start on from
                    // their creation step. This call fills the index for the side their FirstPoint
                    // lies on.
                    if (geometryByCategory[i].IsConstrained)
                    {
                        this.AssignNearestIndex(geometryByCategory[i]);
                    }
                    geometryByCategory[i].IsEnabled = true;
                    geometryInCorrectOrder.Add(geometryByCategory[i]);
                }
            }

            //Correct Item Start and End
            for (int i = 0; i < geometryInCorrectOrder.Count; i++)
            {
                // Reshapes every item so SecondPoint is its right-side point and ClosestPoint its
                // left-side point, whichever side it started from. Example: a left vertex at (0,0)
                // whose ray hit the right side at (0,5) ends with ClosestPoint (0,0) and
                // SecondPoint (0,5).
                if (geometryInCorrectOrder[i].IsReversed)
                {
                    geometryInCorrectOrder[i].ClosestPoint = geometryInCorrectOrder[i].Origin;
                    geometryInCorrectOrder[i].SecondPoint = geometryInCorrectOrder[i].FirstPoint;
                }
                else
                {
                    geometryInCorrectOrder[i].ClosestPoint = geometryInCorrectOrder[i].FirstPoint;
                    geometryInCorrectOrder[i].SecondPoint = geometryInCorrectOrder[i].Origin;
                }
            }
            // Sorting by right-side X lets MergeWithExtraCurves and AddIntermediateItems treat
            // list neighbours as geometric neighbours.
            geometryInCorrectOrder.Sort((a, b) =>
            {
                return a.SecondPoint.X.CompareTo(b.SecondPoint.X);
            });

            return geometryInCorrectOrder;
        }

        /// <summary>
        /// Keeps only snapped items and, when extra curves exist, replaces items that touch them.
        /// If one item's right point is within 0.01 of an extra curve's start, and another item's
        /// left point is within 0.01 of that curve's end, a merged item joins the first item's
        /// right point to the second item's left point. The merged item takes Index and Count from
        /// the first item and Rank and Depth from the second. The parameter corners holds the items
        /// and walls holds the extra curves.
        /// </summary>
        private List<PointVectorState> MergeWithExtraCurves(List<PointVectorState> corners, List<rg.Curve> walls)
        {
            List<PointVectorState> wallsAndCorners = new List<PointVectorState>();
            List<PointVectorState> snappedCorners = this.FilterSnapped(corners);
            if (walls.Count == 0)
            {
                // With no extra curves, unsnapped items are removed and RemoveDuplicates is not
                // applied.
                return snappedCorners;
            }


            //Going Over new Item and making sure that they don't overlap
            //Because if they overlap it pushes the line overlapping the corner
            List<rg.Curve> wallsOneWay = this.OrientDownward(walls);
            // The curves are oriented first so their start is the higher-Y end. Each curve then
            // has one fixed start and end for the matching below.
            for (int i = 0; i < snappedCorners.Count; i++)
            {
                bool overlap = false;
                for (int j = 0; j < wallsOneWay.Count; j++)
                {
                    //If Start of Item Matches with any of these Curves
                    if (snappedCorners[i].SecondPoint.DistanceTo(wallsOneWay[j].PointAtStart) < (0.01))
                    {
                        // Every item whose left point matches the curve's end produces its own
                        // merged item, so one start can yield several merged items.
                        for (int k = 0; k < snappedCorners.Count; k++)
                        {
                            if (snappedCorners[k].ClosestPoint.DistanceTo(wallsOneWay[j].PointAtEnd) < (0.01))
                            {
                                overlap = true;

                                // The merged direction runs from the right point of item i to the
                                // left point of item k, in the same right-to-left layout as the
                                // other items.
                                rg.Vector3d direction = snappedCorners[k].ClosestPoint - snappedCorners[i].SecondPoint;
                                PointVectorState mergedItem = new PointVectorState(snappedCorners[i].SecondPoint, direction);
                                mergedItem.SecondPoint = snappedCorners[i].SecondPoint;
                                mergedItem.ClosestPoint = snappedCorners[k].ClosestPoint;
                                mergedItem.IsSnapped = true;
                                mergedItem.Index = snappedCorners[i].Index;
                                mergedItem.Count = snappedCorners[i].Count;
                                mergedItem.Rank = snappedCorners[k].Rank;
                                mergedItem.Depth = snappedCorners[k].Depth;
                                mergedItem.IsEnabled = true;
                                mergedItem.IsAligned = true;
                                wallsAndCorners.Add(mergedItem);
                            }
                        }
                    }
                    //Or If end of Item matches with any of these Curves
                    else if (snappedCorners[i].ClosestPoint.DistanceTo(wallsOneWay[j].PointAtEnd) < (0.01))
                    {
                        // An item whose left point lands on an extra curve's end, and whose right
                        // point does not match that curve's start, is dropped without a
                        // replacement. If it was another item's partner, that item's merged item
                        // stands in for it.
                        overlap = true;
                    }
                }
                // Kept unchanged: items that match no extra curve, and items whose right point
                // matched a start but found no partner.
                if (!overlap)
                {
                    wallsAndCorners.Add(snappedCorners[i]);
                }
            }

            // Merging can emit the same span more than once, so neighbours with matching endpoints
            // are collapsed.
            return this.RemoveDuplicates(wallsAndCorners);
        }

        /// <summary>
        /// Returns the curves with each start at a higher Y than its end. Curves already that way
        /// are returned as they are. Every other curve, including one with equal end Y values, is
        /// replaced by a straight LineCurve from its end to its start, which keeps only the
        /// endpoints.
        /// </summary>
        private List<rg.Curve> OrientDownward(List<rg.Curve> curves)
        {
            List<rg.Curve> result = new List<rg.Curve>();

            List<rg.Point3d> point3dsStart = new List<rg.Point3d>();
            List<rg.Point3d> point3dsEnd = new List<rg.Point3d>();

            // Both point lists are filled only for the preview below. The start and end points of
            // the returned curves are read again later by the caller.
            for (int i = 0; i < curves.Count; i++)
            {
                //Simplify it so that it is only one way
                if (curves[i].PointAtStart.Y > curves[i].PointAtEnd.Y)
                {
                    result.Add(curves[i]);
                    point3dsStart.Add(curves[i].PointAtStart);
                    point3dsEnd.Add(curves[i].PointAtEnd);
                }
                else
                {
                    // The replacement is a straight line, so any bend in the original curve is
                    // lost. Only endpoints are compared afterwards.
                    var reversed = new rg.LineCurve(curves[i].PointAtEnd, curves[i].PointAtStart);
                    result.Add(reversed);
                    point3dsStart.Add(reversed.PointAtStart);
                    point3dsEnd.Add(reversed.PointAtEnd);
                }
            }

            // Start points are previewed in red and end points in blue.
            if (!SuppressPreview)
            {
                this.AddBrepsToLayer(Color.Red, LabelPrefix + StringTable2.GetString714(), StringTable2.GetString685(), point3dsStart, LabelPrefix + StringTable2.GetString483(), -1);
                this.AddBrepsToLayer(Color.Blue, LabelPrefix + StringTable2.GetString715(), StringTable2.GetString685(), point3dsEnd, LabelPrefix + StringTable2.GetString483(), -1);
            }

            return result;
        }

        /// <summary>
        /// Drops an item when both its SecondPoint and ClosestPoint are within squared distance
        /// 0.01, that is distance 0.1, of the item just before it in the input. It only catches
        /// duplicates that sit next to each other.
        /// </summary>
        private List<PointVectorState> RemoveDuplicates(List<PointVectorState> inputs)
        {
            List<PointVectorState> valuesReturned = new List<PointVectorState>();

            for (int i = 0; i < inputs.Count; i++)
            {
                bool shouldIAddThis = false;
                if (i > 0)
                {
                    PointVectorState itemNow = inputs[i - 1];
                    PointVectorState itemNext = inputs[i];
                    // The comparison is always with inputs[i - 1], even if that item was itself
                    // dropped. Example: three items in a row with the same endpoints keep only the
                    // first.
                    if (itemNext.SecondPoint.DistanceToSquared(itemNow.SecondPoint) < 0.01)
                    {
                        if (itemNext.ClosestPoint.DistanceToSquared(itemNow.ClosestPoint) < 0.01)
                        {
                            shouldIAddThis = true;
                        }
                    }
                }

                if (!shouldIAddThis)
                {
                    valuesReturned.Add(inputs[i]);
                }
            }

            return valuesReturned;
        }

        /// <summary>
        /// Keeps snapped items in their original order.
        /// </summary>
        private List<PointVectorState> FilterSnapped(List<PointVectorState> inputs)
        {
            List<PointVectorState> valuesReturned = new List<PointVectorState>();
            for (int i = 0; i < inputs.Count; i++)
            {
                if (inputs[i].IsSnapped)
                {

                    valuesReturned.Add(inputs[i]);
                }
            }

            return valuesReturned;
        }

        /// <summary>
        /// Sets the missing side reference of a constrained item by finding the polyline and the
        /// curve closest to its FirstPoint on the side FirstPoint lies on. Reversed items search
        /// the right lists and set Index or Count; other items search the left lists and set Rank
        /// or Depth.
        /// </summary>
        private void AssignNearestIndex(PointVectorState item)
        {
            g.List<rg.PolylineCurve> wallsOrWindows = new g.List<rg.PolylineCurve>();
            g.List<rg.Curve> wallsOrWindows1 = new g.List<rg.Curve>();
            // A reversed item's FirstPoint is on the right side, so the right lists are searched.
            if (item.IsReversed)
            {
                wallsOrWindows = this.RightPolylines;
                wallsOrWindows1 = this.RightCurves;
            }
            else
            {
                wallsOrWindows = this.LeftPolylines;
                wallsOrWindows1 = this.LeftCurves;
            }

            //Work out wall
            //Getting all the distances to wall/window from given item position

            double round = System.Double.MaxValue;
            // Both searches start at the largest double, so the first shape in each list always
            // becomes the current best. Squared distances are compared because only the order
            // matters.
            int ANSWER = -1;
            double round1 = System.Double.MaxValue;
            int ANSWER1 = -1;
            for (int i = 0; i < wallsOrWindows.Count; i++)
            {
                wallsOrWindows[i].ClosestPoint(item.FirstPoint, out double parameter);
                rg.Point3d wallPoint = wallsOrWindows[i].PointAt(parameter);
                double dis = wallPoint.DistanceToSquared(item.FirstPoint);
                if (dis < round)
                {
                    round = dis;
                    ANSWER = i;
                }
            }

            //Working out window
            //Getting all the distances to wall/window from given item position
            for (int i = 0; i < wallsOrWindows1.Count; i++)
            {
                // Same nearest search over the curves, kept separately so the two winners can be
                // compared.
                wallsOrWindows1[i].ClosestPoint(item.FirstPoint, out double parameter);
                rg.Point3d windowPoint = wallsOrWindows1[i].PointAt(parameter);
                double dis = windowPoint.DistanceToSquared(item.FirstPoint);

                if (dis < round1)
                {
                    round1 = dis;
                    ANSWER1 = i;
                }
            }

            //Choosing the closer wall to give item position
            if (round1 < round)
            {
                // A curve is chosen only when it is strictly closer. Ties go to the polyline. When
                // both lists are empty, Index or Rank is set to -1.
                if (item.IsReversed)
                {
                    item.Count = ANSWER1;
                }
                else
                {
                    item.Depth = ANSWER1;
                }
            }
            else
            {
                if (item.IsReversed)
                {
                    item.Index = ANSWER;
                }
                else
                {
                    item.Rank = ANSWER;
                }
            }
        }

        /// <summary>
        /// Chooses the opposite-side reference from ProjectItem's hit lists. A single polyline hit
        /// with no curve hit, or a single curve hit with no polyline hit, is taken directly.
        /// Otherwise the polyline hit closest to FirstPoint is used, and curve hits are examined
        /// only when no polyline was hit. With no hits at all, nothing is set.
        /// </summary>
        private void AssignIndices(PointVectorState item, List<int> wl, List<int> windows)
        {
            // The single-hit cases skip any distance measurement, because the only hit is the one
            // ProjectItem already chose.
            if (wl.Count == 1 && windows.Count == 0)
            {
                if (item.IsReversed)
                {
                    item.Index = wl[0];
                }
                else
                {
                    item.Rank = wl[0];
                }
            }
            else if (wl.Count == 0 && windows.Count == 1)
            {
                // Curve-only hit: Count on the right side, Depth on the left.
                if (item.IsReversed)
                {
                    item.Count = windows[0];
                }
                else
                {
                    item.Depth = windows[0];
                }
            }
            else
            {
                // These are the same lists ProjectItem cast against for this item, so the indices
                // in wl and windows point into them.
                g.List<rg.Curve> wallsOrWindows1 = new g.List<rg.Curve>();
                g.List<rg.PolylineCurve> wallsOrWindows = new g.List<rg.PolylineCurve>();

                if (item.IsReversed)
                {
                    wallsOrWindows1 = this.RightCurves;
                    wallsOrWindows = this.RightPolylines;
                }
                else
                {
                    wallsOrWindows1 = this.LeftCurves;
                    wallsOrWindows = this.LeftPolylines;
                }


                //Work out wall
                bool done = false;

                // dmins starts at the largest double, so the first polyline hit always sets done
                // and stops the curve search below.
                double dmins = System.Double.MaxValue;

                //Wall

                for (int t = 0; t < wl.Count; t++)
                {
                    // wl[t] is a position in the polyline list, so this is the polyline that was
                    // hit, read through its Curve base type.
                    rg.Curve current = wallsOrWindows[wl[t]];
                    current.ClosestPoint(item.FirstPoint, out double u);
                    rg.Point3d closest = current.PointAt(u);
                    double dist = closest.DistanceTo(item.FirstPoint);

                    if (dist < dmins)
                    {
                        dmins = dist;
                        if (item.IsReversed)
                        {
                            item.Index = wl[t];
                        }
                        else
                        {
                            item.Rank = wl[t];
                        }
                        done = true;
                    }
                }
                // Curves are measured only when the polyline list of hits was empty.
                if (!done)
                {
                    //Window
                    for (int v = 0; v < windows.Count; v++)
                    {
                        // windows[v] is a position in the curve list from ProjectItem.
                        var current = wallsOrWindows1[windows[v]];
                        current.ClosestPoint(item.FirstPoint, out double u);
                        rg.Point3d closest = current.PointAt(u);
                        double dist = closest.DistanceTo(item.FirstPoint);

                        if (dist < dmins)
                        {
                            dmins = dist;
                            if (item.IsReversed)
                            {
                                item.Count = windows[v];
                            }
                            else
                            {
                                item.Depth = windows[v];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Casts from item.Origin along item.Direction with IntersectCurveWithRay against every
        /// polyline and then every curve. Hit indices are returned through wl and windows2. A hit
        /// whose Z equals -100000 is treated as no hit. The hit nearest to Origin becomes
        /// FirstPoint and sets IsSnapped. The same object is returned, changed in place, and is
        /// left as it was when nothing is hit.
        /// </summary>
        private PointVectorState ProjectItem(PointVectorState item, g.List<rg.PolylineCurve> walls, g.List<rg.Curve> windows, out g.List<int> wl, out g.List<int> windows2)
        {
            wl = new g.List<int>();
            windows2 = new g.List<int>();
            rg.Point3d hitPoint = new rg.Point3d();
            g.List<rg.Point3d> point3s = new g.List<rg.Point3d>();
            // v always equals the loop index, so the index lists hold positions in walls and
            // windows respectively.
            int v = 0;
            for (int t = 0; t < walls.Count; t++)
            {
                var hit = this.IntersectCurveWithRay(walls[t], item.Origin, item.Direction, 1);
                // A result with Z equal to -100000 counts as a miss, so neither the point nor the
                // index is recorded.
                if (hit.Z != -100000)
                {
                    point3s.Add(hit);
                    wl.Add(v);
                }
                v++;
            }
            v = 0;
            for (int d = 0; d < windows.Count; d++)
            {
                var s = this.IntersectCurveWithRay(windows[d], item.Origin, item.Direction, 1);
                if (s.Z != -100000)
                {
                    point3s.Add(s);
                    windows2.Add(v);
                }
                v++;
            }

            var yes = false;
            // A single hit is taken directly with no sorting.
            if (point3s.Count == 1)
            {
                hitPoint = point3s[0];
                yes = true;
            }
            else if (point3s.Count > 1)
            {
                // With several hits the nearest to Origin wins. Example: hits at distances 3 and 8
                // give the one at 3.
                point3s.Sort((a, b) =>
                {
                    return a.DistanceTo(item.Origin).CompareTo(b.DistanceTo(item.Origin));
                });
                hitPoint = point3s[0];
                yes = true;
            }
            // Without a hit, FirstPoint and IsSnapped stay as they were, and ResolveItems adds the
            // item unsnapped.
            if (yes)
            {
                item.FirstPoint = hitPoint;
                item.IsSnapped = true;
            }

            return item;
        }

        //Work out all walls corner points and sort correctly
        private g.List<PointVectorState> CollectCornerItems()
        {
            // Left polyline items come first, then right, then edge items. The corner flags set
            // while building left items decide whether the right side's end vertices, and then
            // CreateEdgeItems, still add an item for each corner pair.
            g.List<PointVectorState> diff_list = new g.List<PointVectorState>();
            diff_list.AddRange(this.CreatePolylineItems(this.LeftPolylines, true));
            diff_list.AddRange(this.CreatePolylineItems(this.RightPolylines, false));
            diff_list.AddRange(this.CreateEdgeItems());
            return diff_list;
        }

        /// <summary>
        /// Creates one item per vertex of every polyline on one side; should_reverse is true for
        /// the left side. The very first vertex of the first polyline and the very last vertex of
        /// the last polyline go through CreateEndItem, which returns null when its corner pair is
        /// already taken. Every other vertex gets its direction from GetPointDirection. A vertex
        /// that repeats the previous polyline's last vertex within 0.1 is skipped, so a shared
        /// joint gives one item.
        /// </summary>
        private g.List<PointVectorState> CreatePolylineItems(g.List<Rhino.Geometry.PolylineCurve> wall_curve_elements, bool should_reverse)
        {
            rg.Point3d pt = default(rg.Point3d);
            //should_have_wal_dir is for the polylines curves which can have steps in their line 
            bool should_have_wal_dir = false;
            g.List<PointVectorState> geometry = new g.List<PointVectorState>();
            // An empty list yields an empty result, without touching Corners.
            if (wall_curve_elements.Count != 0)
            {
                for (int j = 0; j < wall_curve_elements.Count; j++)
                {
                    for (int i = 0; i < wall_curve_elements[j].PointCount; i++)
                    {
                        // This is the side's outermost start vertex, handled by the corner logic
                        // in CreateEndItem.
                        if (j == 0 && i == 0)
                        {
                            PointVectorState item = this.CreateEndItem(j, i, should_reverse, wall_curve_elements);
                            if (item != null)
                            {
                                // If a same-side curve ends at this vertex, the item is tagged
                                // with that curve (Depth for left, Count for right). Otherwise it
                                // is tagged with polyline j. When several curves end there, the
                                // last one in the list wins.
                                if (should_reverse)
                                {
                                    bool b = false;
                                    for (int k = 0; k < this.LeftCurves.Count; k++)
                                    {
                                        rg.Point3d po = this.LeftCurves[k].PointAtEnd;
                                        if (item.Origin.DistanceTo(po) < 0.01)
                                        {
                                            item.Depth = k;
                                            b = true;
                                        }
                                    }
                                    if (!b)
                                    {
                                        item.Rank = j;
                                    }

                                }
                                else
                                {
                                    bool b = false;
                                    for (int k = 0; k < this.RightCurves.Count; k++)
                                    {
                                        rg.Point3d po = this.RightCurves[k].PointAtEnd;
                                        if (item.Origin.DistanceTo(po) < 0.01)
                                        {
                                            item.Count = k;
                                            b = true;
                                        }
                                    }
                                    if (!b)
                                    {
                                        item.Index = j;
                                    }
                                }
                                geometry.Add(item);

                            }
                        }
                        else if (j == wall_curve_elements.Count - 1 && i == wall_curve_elements[j].PointCount - 1)
                        {
                            // The outermost end vertex is always tagged with its own polyline,
                            // with no curve check.
                            PointVectorState item = this.CreateEndItem(j, i, should_reverse, wall_curve_elements);
                            if (item != null)
                            {
                                if (should_reverse)
                                {
                                    item.Rank = j;
                                }
                                else
                                {
                                    item.Index = j;
                                }

                                geometry.Add(item);
                            }
                        }
                        else
                        {
                            // Inner vertex, or an end of a polyline that is not at the outer ends
                            // of the side.
                            rg.Point3d point3D = wall_curve_elements[j].Point(i);
                            rg.Vector3d vector3d = this.GetPointDirection(i, wall_curve_elements[j]);
                            PointVectorState item = new PointVectorState(point3D, vector3d);
                            item.IsReversed = should_reverse;
                            item.IsAligned = !should_reverse;
                            bool should_return = false;
                            //are polylines first find if point overlaps the border
                            //This means it a clash and only one dir should be correct
                            bool shouldEX = false;

                            // First vertex of a later polyline. It may duplicate the previous
                            // polyline's last vertex, or sit where a same-side curve ends.
                            if (i == 0)
                            {
                                // The flag is cleared here whether or not the points match, so the
                                // check only ever applies to the vertex right after a polyline's
                                // last vertex.
                                if (should_have_wal_dir)
                                {
                                    should_have_wal_dir = false;
                                    // Within 0.1 of the previous polyline's last vertex, so this
                                    // vertex is not added again.
                                    if (pt.DistanceTo(item.Origin) < 0.1)
                                    {
                                        should_return = true;
                                    }
                                }
                                //from points to window or wall
                                if (item.IsAligned)
                                {
                                    // If a right-side curve ends at this vertex, the item is
                                    // tagged with that curve through Count, and shouldEX stops the
                                    // polyline index from also being set.
                                    for (int k = 0; k < this.RightCurves.Count; k++)
                                    {
                                        rg.Point3d point = this.RightCurves[k].PointAtEnd;
                                        if (item.Origin.DistanceTo(point) < 0.01)
                                        {
                                            item.Count = k;
                                            shouldEX = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // Left-side counterpart: a matching left curve end sets Depth.
                                    for (int k = 0; k < this.LeftCurves.Count; k++)
                                    {
                                        rg.Point3d point = this.LeftCurves[k].PointAtEnd;
                                        if (item.Origin.DistanceTo(point) < 0.01)
                                        {
                                            item.Depth = k;
                                            shouldEX = true;
                                        }
                                    }
                                }
                                //end points are the same as the end points in the pllines
                            }
                            else if (i == wall_curve_elements[j].PointCount - 1)
                            {
                                // Remembers this polyline's last vertex so the next polyline's
                                // first vertex can be compared against it.
                                pt = new rg.Point3d(item.Origin);
                                should_have_wal_dir = true;
                            }

                            // Items tagged with a curve above keep only that tag. All others are
                            // tagged with polyline j.
                            if (!should_return)
                            {
                                //from points to window or wall
                                if (should_reverse)
                                {
                                    if (!shouldEX)
                                    {
                                        item.Rank = j;
                                    }
                                }

                                else if (!shouldEX)
                                {
                                    item.Index = j;
                                }
                                geometry.Add(item);
                            }
                        }
                    }
                }
            }

            return geometry;
        }
        /// <summary>
        /// For each corner pair, (0,2) and (1,3), where neither corner was used by an end vertex,
        /// adds a snapped, constrained, reversed item from the left corner to the right corner.
        /// AssignEdgeIndex sets its left reference. Its right reference is filled later by
        /// AssignNearestIndex in ResolveItems.
        /// </summary>
        private g.List<PointVectorState> CreateEdgeItems()
        {
            g.List<PointVectorState> listOfItems = new g.List<PointVectorState>();
            // Pair (0,2) joins the left start to the right start.
            if (!this.firstCornerUsed && !this.thirdCornerUsed)
            {
                // The direction is unit length. The snapped point comes from FirstPoint, not from
                // the ray.
                rg.Vector3d line = this.Corners[2] - this.Corners[0];
                line.Unitize();

                PointVectorState item = new PointVectorState(this.Corners[0], line);

                item.IsReversed = true;
                item.FirstPoint = this.Corners[2];
                item.IsSnapped = true;

                // true selects the start-side shapes of the left side, matching Corners[0].
                item = this.AssignEdgeIndex(item, true);
                item.IsConstrained = true;

                listOfItems.Add(item);

            }
            // Pair (1,3) joins the left end to the right end, and passes false so the end-side
            // shapes are compared.
            if (!this.secondCornerUsed && !this.fourthCornerUsed)
            {
                rg.Vector3d line = this.Corners[3] - this.Corners[1];
                line.Unitize();

                PointVectorState item = new PointVectorState(this.Corners[1], line);

                item.IsReversed = true;
                item.FirstPoint = this.Corners[3];
                item.IsSnapped = true;

                item = this.AssignEdgeIndex(item, false);
                item.IsConstrained = true;

                listOfItems.Add(item);
            }
            return listOfItems;
        }

        /// <summary>
        /// Sets the left reference of an edge item. With shouldIbe true it compares the start of
        /// the first left curve with the start of the first left polyline; with false it compares
        /// the ends of the last ones. The polyline wins only when strictly closer to item.Origin
        /// and sets Rank; otherwise Depth is set.
        /// </summary>
        private PointVectorState AssignEdgeIndex(PointVectorState item, bool shouldIbe)
        {
            rg.Point3d closest_one = default(rg.Point3d);

            rg.Point3d closest_two = default(rg.Point3d);

            int contains = -1;
            int noContain = -1;
            // contains indexes LeftPolylines and noContain indexes LeftCurves. Both are 0 at the
            // start side, or the last index at the end side.
            if (shouldIbe)
            {
                noContain = 0;
                contains = 0;
            }
            else
            {
                noContain = this.LeftCurves.Count - 1;
                contains = this.LeftPolylines.Count - 1;
            }
            bool shouldIReturn = false;
            // With no left curves the polyline index is taken without comparing. If both lists are
            // empty, Rank and Depth are both set.
            if (this.LeftCurves.Count == 0)
            {
                item.Rank = contains;
                shouldIReturn = true;
            }
            else if (shouldIbe)
            {
                closest_one = this.LeftCurves[noContain].PointAtStart;
            }
            else
            {
                closest_one = this.LeftCurves[noContain].PointAtEnd;
            }
            // Likewise, with no left polylines the curve index is taken directly.
            if (this.LeftPolylines.Count == 0)
            {
                item.Depth = noContain;
                shouldIReturn = true;
            }
            else if (shouldIbe)
            {
                closest_two = this.LeftPolylines[contains].PointAtStart;
            }
            else
            {
                closest_two = this.LeftPolylines[contains].PointAtEnd;
            }

            if (!shouldIReturn)
            {
                // Example: origin (0,0), curve start at (0,0), polyline start at (2,0). The curve
                // is closer, so Depth is set.
                if (closest_two.DistanceTo(item.Origin) < closest_one.DistanceTo(item.Origin))
                {
                    item.Rank = contains;
                }
                else
                {
                    item.Depth = noContain;
                }
            }

            return item;
        }

        /// <summary>
        /// Builds the item for one outer end vertex of a side. If the vertex is within 0.01 of one
        /// of its side's corners (0 or 1 for left, 2 or 3 for right), MarkCornerUsed either claims
        /// that corner or reports that the partner corner already holds the pair, and then null is
        /// returned. A claimed corner gets an item aimed at its partner corner, already snapped
        /// there and marked constrained. A vertex off the corners gets the polyline's end direction
        /// and is cast later.
        /// </summary>
        private PointVectorState CreateEndItem(int j, int i, bool reverse, g.List<rg.PolylineCurve> wall_curve_elements)
        {
            bool shouldTheBuildingItemsBeConsideredToBeInTheRightOrder = false;
            int binNumber;
            int owtInt;
            if (reverse)
            {
                binNumber = 0;
                owtInt = 1;
            }
            else
            {
                binNumber = 2;
                owtInt = 3;
            }
            Rhino.Geometry.Point3d required_point = wall_curve_elements[j].Point(i);

            // The -10000 Z is compared against below to tell whether GetCornerDirection supplied a
            // partner corner.
            Rhino.Geometry.Point3d line_pt = new rg.Point3d(0, 0, -10000);
            rg.Vector3d vector = new rg.Vector3d();
            // Only the corners of this vertex's own side are tested here. The partner check
            // happens inside MarkCornerUsed.
            if (required_point.DistanceTo(this.Corners[binNumber]) < 0.01 || required_point.DistanceTo(this.Corners[owtInt]) < 0.01)
            {
                //set up cords so that item is added with correct Wall input used when converting curves to polylines
                shouldTheBuildingItemsBeConsideredToBeInTheRightOrder = true;
                // null tells CreatePolylineItems to add nothing for this vertex.
                if (this.MarkCornerUsed(reverse, binNumber, owtInt, ref required_point))
                {
                    return null;
                }

                vector = GetCornerDirection(required_point, out line_pt);
            }
            else
            {
                vector = this.GetPointDirection(i, wall_curve_elements[j]);
            }

            PointVectorState item = new PointVectorState(required_point, vector);
            // IsConstrained routes the item to AssignNearestIndex in ResolveItems instead of a ray
            // cast.
            item.IsConstrained = shouldTheBuildingItemsBeConsideredToBeInTheRightOrder;
            item.IsReversed = reverse;
            item.IsAligned = !reverse;

            // The paired corner becomes the snapped point, so no projection is needed for this
            // item.
            if (line_pt.Z != -10000)
            {
                item.FirstPoint = line_pt;
                item.IsSnapped = true;

            }

            return item;
        }

        /// <summary>
        /// Left vertices claim corner 0 or 1 unless their partner, 2 or 3, is already claimed.
        /// Right vertices claim 2 or 3 unless 0 or 1 is. Returns true when the partner already
        /// holds the pair.
        /// </summary>
        private bool MarkCornerUsed(bool reverse, int binNumber, int owtInt, ref Rhino.Geometry.Point3d requiredPoint)
        {
            bool shouldIReturnNull = false;
            if (reverse)
            {
                // Corner 0 (or 2 for the right side) is tested before corner 1 (or 3), so a vertex
                // near both counts as the first of them.
                if (requiredPoint.DistanceTo(this.Corners[binNumber]) < 0.01)
                {
                    if (this.thirdCornerUsed)
                    {
                        shouldIReturnNull = true;
                    }
                    else
                    {
                        this.firstCornerUsed = true;
                    }
                }
                else if (requiredPoint.DistanceTo(this.Corners[owtInt]) < 0.01)
                {
                    if (this.fourthCornerUsed)
                    {
                        shouldIReturnNull = true;
                    }
                    else
                    {
                        this.secondCornerUsed = true;
                    }
                }
            }
            else
            {
                // Right side: corners 2 and 3 are checked against the first and second flags of
                // their left partners.
                if (requiredPoint.DistanceTo(this.Corners[binNumber]) < 0.01)
                {
                    if (this.firstCornerUsed)
                    {
                        shouldIReturnNull = true;
                    }
                    else
                    {
                        this.thirdCornerUsed = true;
                    }
                }
                else if (requiredPoint.DistanceTo(this.Corners[owtInt]) < 0.01)
                {
                    if (this.secondCornerUsed)
                    {
                        shouldIReturnNull = true;
                    }
                    else
                    {
                        this.fourthCornerUsed = true;
                    }
                }
            }

            return shouldIReturnNull;
        }

        //Getting the correct Item's rebuild index
        private rg.Vector3d GetPointDirection(int loc, rg.PolylineCurve polyline)
        {
            // Returns the direction a vertex should be cast in. At the first vertex it is the
            // first segment rotated +90° about Z; at the last vertex, the last segment reversed
            // and rotated -90°. At an inner vertex it is the sum of the unit vectors to both
            // neighbours, which bisects the angle at the vertex. The result is flattened by
            // Projection.
            rg.Vector3d requiredVector = new rg.Vector3d();

            //just for if statement
            rg.Vector3d vector1 = new rg.Vector3d(0, 0, 0);
            rg.Vector3d vector2 = new rg.Vector3d(0, 0, 0);

            //first
            if (loc == 0)
            {
                // Example: polyline (0,0) to (10,0). The first vertex gives (10,0,0) rotated +90°,
                // which is (0,10,0).
                requiredVector = polyline.Point(loc + 1) - polyline.Point(loc);
                requiredVector.Rotate((System.Math.PI / 2), new rg.Vector3d(0, 0, 1));
            }
            //last
            else if (loc == (polyline.PointCount - 1))
            {
                // For the same polyline the last vertex gives (-10,0,0) rotated -90°, also
                // (0,10,0), so both ends point to the same side.
                requiredVector = polyline.Point(loc - 1) - polyline.Point(loc);
                requiredVector.Rotate(-(System.Math.PI / 2), new rg.Vector3d(0, 0, 1));
            }
            //corner
            else
            {
                // Unit neighbour vectors make the sum bisect the angle, whatever the segment
                // lengths.
                vector1 = polyline.Point(loc - 1) - polyline.Point(loc);
                vector1.Unitize();

                vector2 = polyline.Point(loc + 1) - polyline.Point(loc);
                vector2.Unitize();

                // Example: a vertex at (10,0) with neighbours (0,0) and (10,10) gives (-1,0) +
                // (0,1) = (-1,1), pointing into the angle between the segments.
                requiredVector = vector1 + vector2;

                //for strait lines;
                if (rg.Vector3d.CrossProduct(vector1, vector2).Length <= 0.1)
                {
                    // The cross product length of two unit vectors is the sine of their angle. At
                    // 0.1 or less, within about 5.7° of straight or of folding back, the sum is
                    // too short to use, so a perpendicular to vector1 is used instead.
                    requiredVector = vector1;
                    requiredVector.Rotate((System.Math.PI / 2), new rg.Vector3d(0, 0, 1));
                }
            }

            // The Z part is removed so rays stay in the XY plane.
            requiredVector.Transform(this.Projection);
            return requiredVector;
        }
        /// <summary>
        /// Finds the corner within 0.01 of requiredPoint and returns the vector to its partner
        /// corner (k + 2) mod 4, giving the partner through pt. If several corners match, the last
        /// one wins. Without a match it returns a zero vector and pt keeps Z at -10000.
        /// </summary>
        private rg.Vector3d GetCornerDirection(rg.Point3d requiredPoint, out rg.Point3d pt)
        {
            int choose = -1;
            pt = new rg.Point3d(0, 0, -10000);

            for (int k = 0; k < this.Corners.Count; k++)
            {
                if (this.Corners[k].DistanceTo(requiredPoint) < 0.01)
                {
                    choose = k;
                }
            }
            var direction = new rg.Vector3d();

            if (choose != -1)
            {
                // Example: choose = 3 gives 5, wrapped to 1; choose = 0 gives 2.
                int opposite = choose + 2;
                if (opposite >= 4)
                {
                    opposite = opposite - 4;
                }
                direction = this.Corners[opposite] - this.Corners[choose];
                pt = this.Corners[opposite];
            }

            return direction;
        }

        /// <summary>
        /// Returns the four corners in the order Corners relies on: left start, left end, right
        /// start, right end.
        /// </summary>
        private g.List<rg.Point3d> GetCornerPoints(g.List<rg.PolylineCurve> wall1pls, g.List<rg.Curve> wall1, g.List<rg.PolylineCurve> windpls, g.List<rg.Curve> wind)
        {
            g.List<rg.Point3d> listOfPt = new g.List<rg.Point3d>();

            //get the point sorted out
            rg.Point3d wall_start = this.GetExtremePoint(wall1pls, wall1, true);
            rg.Point3d w_end = this.GetExtremePoint(wall1pls, wall1, false);

            rg.Point3d window = this.GetExtremePoint(windpls, wind, true);
            rg.Point3d w_win = this.GetExtremePoint(windpls, wind, false);

            listOfPt.Add(wall_start);
            listOfPt.Add(w_end);
            listOfPt.Add(window);
            listOfPt.Add(w_win);

            return listOfPt;
        }

        /// <summary>
        /// With start true, compares the first polyline's start with the first curve's start and
        /// returns the one with the smaller X. With start false, compares the last polyline's end
        /// with the last curve's end and returns the one with the larger X. Only the first or last
        /// element of each list is examined.
        /// </summary>
        private rg.Point3d GetExtremePoint(g.List<rg.PolylineCurve> wallLines, g.List<rg.Curve> wall, bool start)
        {

            // Placeholders for an empty list, at the largest double X for start and the smallest
            // for end, so the other list's point always wins the comparison.
            rg.Point3d wallsPoints = new rg.Point3d(System.Double.MaxValue, 0, 0);
            rg.Point3d wall11Points = new rg.Point3d(System.Double.MaxValue, 0, 0);
            if (start == false)
            {
                wallsPoints = new rg.Point3d(System.Double.MinValue, 0, 0);
                wall11Points = new rg.Point3d(System.Double.MinValue, 0, 0);
            }
            if (wallLines.Count > 0)
            {
                wallsPoints = wallLines[0].PointAtStart;
                if (start == false)
                {
                    wallsPoints = wallLines[wallLines.Count - 1].PointAtEnd;
                }
            }
            if (wall.Count > 0)
            {
                wall11Points = wall[0].PointAtStart;
                if (start == false)
                {
                    wall11Points = wall[wall.Count - 1].PointAtEnd;
                }
            }

            //whichever wall is on the original start is for all the points
            rg.Point3d select = new rg.Point3d(0, 0, 0);
            // Ties go to the polyline point. If both lists are empty, the polyline placeholder is
            // returned.
            if (start)
            {
                if (wall11Points.X < wallsPoints.X)
                {
                    select = wall11Points;
                }
                else
                {
                    select = wallsPoints;
                }
            }
            else
            {
                // For the end side the larger X wins, with ties again going to the polyline point.
                if (wall11Points.X > wallsPoints.X)
                {
                    select = wall11Points;
                }
                else
                {
                    select = wallsPoints;
                }
            }


            return select;
        }
    }
}
