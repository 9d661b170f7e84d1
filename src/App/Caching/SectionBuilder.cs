/*
 * Builds a planar panel outline from a curve-network builder, turns it so its left edge is
 * vertical, and mirrors it across that edge. It merges both halves into one symmetric face, then
 * derives a widened shade outline and draws the shade edges, anchors, labels, outline, a title and
 * offset curves through the CurveHelper drawing methods. DrawSections is the only public entry and
 * calls the other methods in a fixed order. SmoothTopAndBottom rebuilds the top and bottom edges,
 * JoinMirroredBreps merges the two halves, and BuildShadeBrep extends the outline sideways.
 * GetOuterBoundary supplies the closed boundary curve each step works on, and most steps fall back
 * to their input brep when a join or planar fill fails. The builder itself is changed in place: it
 * is built, translated and rotated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App.Resources;
using Canopy;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace App.Caching
{
    /// <summary>
    /// 阴阳面板生成
    /// </summary>
    public class SectionBuilder : CurveHelper
    {
        public SectionBuilder()
        {

        }

        /// <summary>
        /// Does nothing when the build yields no joined brep, and only the first joined brep is
        /// used as the panel. translateY shifts the builder before any measurement, so every later
        /// point is in the shifted frame.
        /// </summary>
        public void DrawSections(double shadeDistance, double offsetDistance, CurveNetworkBuilder builder, double translateY = -4500)
        {
            // Planar output is requested before building because every later step fills planar
            // boundary curves into breps.
            builder.IsPlanar = true;
            builder.Build(false);
            if (builder.JoinedBreps.Count > 0)
            {
                builder.Translate3(0, translateY);
                // Work on a copy so the edits below leave the builder's own joined brep untouched.
                Brep headDoor = builder.JoinedBreps[0].DuplicateBrep();

                // The two lowest-X vertices are taken as the left edge; after the swap below,
                // pointMin is its lower end and pointMin2 its upper end.
                List<Point3d> bv = headDoor.Vertices.ToList().Select(v => v.Location).ToList();
                bv.Sort((i, j) => i.X.CompareTo(j.X));
                Point3d pointMin = bv[0];
                Point3d pointMin2 = bv[1];

                if (pointMin2.Y < pointMin.Y)
                {
                    Point3d pointTemp = pointMin;
                    pointMin = pointMin2;
                    pointMin2 = pointTemp;
                }

                // nf runs up the left edge. VectorAngle is unsigned, so the sign comes from the Z
                // of nf × Y. For nf = (1,1,0) the cross product is (0,0,1), the angle stays +45°
                // and the counter-clockwise turn maps (1,1) onto (0,√2). For nf = (-1,1,0) it is
                // (0,0,-1), so the angle becomes -45°.
                Vector3d nf = pointMin2 - pointMin;
                Vector3d vector = new Vector3d(0, 1, 0);

                double angle = Vector3d.VectorAngle(nf, vector);
                Vector3d normal = Vector3d.CrossProduct(nf, vector);
                if (normal.Z < 0)
                {
                    angle = -angle;
                }
                
                // 以左侧两点的中点为中心旋转
                Point3d center = (pointMin + pointMin2) / 2;
                // Rotating about the edge midpoint makes the left edge parallel to Y while its
                // middle stays in place.
                Transform rotation = Transform.Rotation(angle, Vector3d.ZAxis, center);
                headDoor.Transform(rotation);

                //记录旋转信息
                builder.Rotate3(center, angle, Vector3d.ZAxis);
                // heads is read after the builder has been rotated, so the anchors sit in the same
                // frame as the rotated panel; their mirrored copies are appended to this list
                // below.
                List<Point3d> heads = builder.Anchors;
                // The corner points are rotated as well so the mirror plane and the seam points
                // passed to JoinMirroredBreps match the rotated geometry.
                pointMin = rotation * pointMin;
                pointMin2 = rotation * pointMin2;

                // 以通过两点的平面进行镜像变换
                var mirrorPlane = new Plane(pointMin, Plane.WorldYZ.Normal);
                // Top and bottom are rebuilt before the copy is made so both halves carry
                // identical smoothed edges and still meet on the seam.
                headDoor = SmoothTopAndBottom(headDoor);
                Brep headDoorCopy = headDoor.DuplicateBrep();
                Transform mirror = Transform.Mirror(mirrorPlane);
                headDoorCopy.Transform(mirror);

                //记录标注
                List<string> labels = new List<string>();
                // Labels are built only when the builder supplies some. Each anchor gets its own
                // label, or a fallback string from StringTable2 when the label list is shorter;
                // with three anchors and two labels, the third gets the fallback.
                List<string> addLabels = builder.Labels;
                if (addLabels is not null && addLabels.Count > 0)
                {
                    for (int i = 0; i < heads.Count; i++)
                    {
                        labels.Add(i < addLabels.Count ? addLabels[i] : StringTable2.GetString102());
                    }
                }

                List<Point3d> mirrorHeads = new List<Point3d>();
                for (int i = 0; i < heads.Count; i++)
                {
                    mirrorHeads.Add(mirror * heads[i]);
                }
                // Appending the mirrored anchors doubles heads, and the labels are duplicated in
                // the same order, so indices i and i + n carry the same text.
                heads.AddRange(mirrorHeads);
                if (labels.Count > 0)
                {
                    labels.AddRange(new List<string>(labels));
                }

                // Both halves are compacted and repaired at 0.01 before their boundaries are
                // split, matching the 0.01 tolerances used in JoinMirroredBreps.
                headDoorCopy.Compact();
                headDoor.Compact();
                headDoorCopy.Repair(0.01);
                headDoor.Repair(0.01);

                //行线合并
                Brep jointedHeadDoor = JoinMirroredBreps(headDoor, headDoorCopy, new List<Point3d>() { pointMin, pointMin2 });

                // shades receives the original side edges that BuildShadeBrep removes and is drawn
                // in green; the returned brep is the widened outline.
                Brep shadeBrep = BuildShadeBrep(jointedHeadDoor, shadeDistance, out List<Curve> shades);
                DrawBreps(Color.FromArgb(255, 0, 255, 0), shades, StringTable2.GetString473());

                // Joined at 0.1, and null when the shade brep yields no usable boundary.
                Curve outline = GetOuterBoundary(shadeBrep, 0.1);

                // Anchors, labels, outline, title and offsets all pass the same
                // StringTable2.GetString473 argument to the drawing calls.
                DrawBreps(Color.White, heads, StringTable2.GetString473());
                if (labels.Count > 0) DrawTextAtPoints(heads, labels, StringTable2.GetString473());
                CurveHelper.DrawCurve(Color.Red, outline, StringTable2.GetString473());

                //行线文字显示
                {
                    // The title is the document's short name plus a fixed suffix, placed inside
                    // the outline's bounding box.
                    string textHead = CurveHelper.GetDocumentShortName();
                    string text = textHead + StringTable2.GetString668();
                    BoundingBox box = outline.GetBoundingBox(true);
                    DrawTextInBox(box, text, StringTable2.GetString473());
                    // Any exception from offsetting is swallowed, so everything already drawn
                    // stays and the method simply ends without the offset curves.
                    try
                    {
                        BrepEdgeOffsetter ext = new BrepEdgeOffsetter();
                        List<Curve> text2 = ext.OffsetBothSides(outline, offsetDistance);
                        DrawBreps(Color.FromArgb(255, 0, 255, 0), text2, StringTable2.GetString473());
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each half's outer boundary is cut at the seam points and at its far-side corner pair.
        /// The piece lying on the seam is dropped, and the rest are joined and filled into one
        /// face. If joining or filling yields nothing, a copy of first is returned.
        /// </summary>
        private Brep JoinMirroredBreps(Brep first, Brep second, List<Point3d> seamPoints)
        {
            Brep ps = first.DuplicateBrep();
            Curve curveFirst = GetOuterBoundary(first, 0.01);
            // For first, the far corners are its two highest-X vertices; for the mirrored second,
            // they are its two lowest-X vertices, because the mirror lies on the other side of the
            // seam.
            List<Point3d> points = GetExtremeVertices(first, true);
            List<Point3d> pointserror = GetExtremeVertices(second, false);
            Curve curve = GetOuterBoundary(second, 0.01);
            List<Curve> curves = SplitAndFilterCurve(curveFirst, seamPoints, points);
            List<Curve> curves2 = SplitAndFilterCurve(curve, seamPoints, pointserror);
            curves.AddRange(curves2);
            // Only the first joined curve is filled; once the seam pieces are gone, both
            // remainders are expected to join into one closed loop.
            Curve[] newCurves = Curve.JoinCurves(curves, 0.01);
            if (newCurves.Length > 0)
            {
                Brep[] newBreps = Brep.CreatePlanarBreps(newCurves[0], 0.01);
                if (newBreps != null && newBreps.Length > 0 && newBreps[0] != null)
                {
                    ps = newBreps[0];
                }
            }
            return ps;
        }

        /// <summary>
        /// Returns the two vertices furthest along X in the chosen direction: largest X first when
        /// fromMaxX is true, smallest first otherwise. When the brep has fewer than two vertices,
        /// the list is empty.
        /// </summary>
        private List<Point3d> GetExtremeVertices(Brep brep, bool fromMaxX)
        {
            List<Point3d> points = brep.Vertices.ToList().Select(v => v.Location).ToList();
            if (fromMaxX)
            {
                points.Sort((p, q) => q.X.CompareTo(p.X));
            }
            else
            {
                points.Sort((p, q) => p.X.CompareTo(q.X));
            }
            if (points.Count > 1)
            {
                return new List<Point3d>() { points[0], points[1] };
            }
            return new List<Point3d>();
        }

        /// <summary>
        /// Cuts the curve at all seam and extra points and keeps every piece except one whose ends
        /// are the two seam points, in either direction. A squared distance below 0.01 means the
        /// ends lie within 0.1 of the seam points. seamPoints must hold at least two points.
        /// </summary>
        private List<Curve> SplitAndFilterCurve(Curve curveToSplit, List<Point3d> seamPoints, List<Point3d> extraPoints)
        {
            List<Curve> ps = new List<Curve>();
            List<Point3d> pointserror = new List<Point3d>();
            pointserror.AddRange(seamPoints); pointserror.AddRange(extraPoints);
            List<Curve> curves = SplitCurveByParameters(curveToSplit, pointserror);
            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];
                if (curve.PointAtStart.DistanceToSquared(seamPoints[0]) < 0.01)
                {
                    if (curve.PointAtEnd.DistanceToSquared(seamPoints[1]) < 0.01) continue;
                }
                if (curve.PointAtEnd.DistanceToSquared(seamPoints[0]) < 0.01)
                {
                    if (curve.PointAtStart.DistanceToSquared(seamPoints[1]) < 0.01) continue;
                }

                ps.Add(curve);
            }

            return ps;
        }

        /// <summary>
        /// 重建顶边和底边
        /// </summary>
        /// <param name="brep"></param>
        /// <returns></returns>
        private Brep SmoothTopAndBottom(Brep brep)
        {
            // Mutates the passed brep by compacting it and repairing it at the loose 0.5
            // tolerance. That repaired brep is returned as is when it has fewer than four vertices
            // or the top or bottom edge cannot be found.
            brep.Compact();
            brep.Repair(0.5);

            List<Point3d> points = brep.Vertices.ToList().Select(v => v.Location).ToList();
            points.Sort((i, j) => i.X.CompareTo(j.X));
            if (points.Count > 3)
            {
                Point3d minPoint = points[0];
                Point3d minPoint2 = points[1];
                Point3d maxPoint2 = points[points.Count - 2];
                Point3d maxPoint = points[points.Count - 1];
                // After these swaps, minPoint is upper-left, minPoint2 lower-left, maxPoint2
                // upper-right and maxPoint lower-right.
                if (minPoint2.Y > minPoint.Y)
                {
                    Point3d temp = minPoint2;
                    minPoint2 = minPoint;
                    minPoint = temp;
                }
                if (maxPoint.Y > maxPoint2.Y)
                {
                    Point3d temp = maxPoint;
                    maxPoint = maxPoint2;
                    maxPoint2 = temp;
                }

                // With the boundary split at the four corners, the top piece runs between
                // maxPoint2 and minPoint and the bottom piece between maxPoint and minPoint2. Ends
                // are matched in either direction within 0.1.
                List<Curve> curves = SplitCurveByParameters(GetOuterBoundary(brep, 0.001), new List<Point3d>() { minPoint, minPoint2, maxPoint, maxPoint2 });
                Curve top = null;
                Curve bottom = null;
                List<Curve> others = new List<Curve>();
                for (int i = 0; i < curves.Count; i++)
                {
                    if (curves[i].PointAtStart.DistanceToSquared(maxPoint2) < 0.01 && curves[i].PointAtEnd.DistanceToSquared(minPoint) < 0.01
                        || curves[i].PointAtEnd.DistanceToSquared(maxPoint2) < 0.01 && curves[i].PointAtStart.DistanceToSquared(minPoint) < 0.01)
                    {
                        top = curves[i];
                    }
                    else if (curves[i].PointAtStart.DistanceToSquared(maxPoint) < 0.01 && curves[i].PointAtEnd.DistanceToSquared(minPoint2) < 0.01
                        || curves[i].PointAtEnd.DistanceToSquared(maxPoint) < 0.01 && curves[i].PointAtStart.DistanceToSquared(minPoint2) < 0.01)
                    {
                        bottom = curves[i];
                    }
                    else
                    {
                        others.Add(curves[i]);
                    }
                }
                if (top == null || bottom == null)
                {
                    return brep;
                }
                // Top and bottom are each replaced by a cubic through their ends and two interior
                // points at one and two thirds of their length.
                top = ResampleCurve(top, 4);
                bottom = ResampleCurve(bottom, 4);
                List<Curve> forJoin = new List<Curve>();
                forJoin.AddRange(others);
                forJoin.Add(top); forJoin.Add(bottom);
                Curve[] newCurves = Curve.JoinCurves(forJoin, 0.01);
                if (newCurves.Length > 0)
                {
                    // The first planar face replaces brep; when the join or fill yields nothing,
                    // the repaired input is kept.
                    Brep[] newBreps = Brep.CreatePlanarBreps(newCurves[0], 0.01);
                    if (newBreps != null && newBreps.Length > 0)
                    {
                        brep = newBreps[0];
                    }
                }
            }

            return brep;
        }

        /// <summary>
        /// 按等长采样点重建插值曲线
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="pointCount"></param>
        /// <returns></returns>
        protected Curve ResampleCurve(Curve curve, int pointCount)
        {
            Point3d pointStart = curve.PointAtStart;
            Point3d pointEnd = curve.PointAtEnd;

            // pointCount includes both ends, so pointCount - 2 interior samples sit at equal
            // fractions of arc length. For pointCount = 4, num = 2 and dis = 1/3, giving samples
            // at 0, 1/3, 2/3 and 1 of the length. These are interpolated at degree 3 with
            // chord-length knots.
            int num = pointCount - 2;
            double dis = 1.0 / (num + 1);
            List<Point3d> points = new List<Point3d>();
            points.Add(pointStart);
            for (int i = 1; i <= num; i++)
            {
                Point3d p = curve.PointAtNormalizedLength(i * dis);
                points.Add(p);
            }
            points.Add(pointEnd);

            Curve curve2 = Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord);

            return curve2;
        }

        /// <summary>
        /// 曲线相交方式计算阴阶线
        /// </summary>
        /// <param name="brep"></param>
        /// <param name="distance"></param>
        /// <param name="shades"></param>
        /// <returns></returns>
        private Brep BuildShadeBrep(Brep brep, double distance, out List<Curve> shades)
        {
            shades = new List<Curve>();
            // Tolerances come from the active Rhino document; point matching uses ten times the
            // model tolerance so slightly offset vertices still count as corners.
            double abstol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double tolerance = abstol * 10;
            Curve edge10 = GetOuterBoundary(brep, abstol);
            if (edge10 is null)
            {
                return brep;
            }
            var curves10 = edge10.DuplicateSegments();
            if (curves10 is null || curves10.Length < 3)
            {
                return brep;
            }
            // Distinct segment start points serve as the boundary's corners, and a start within
            // tolerance of one already kept is skipped.
            List<Point3d> points100 = new List<Point3d>();
            foreach (var c10 in curves10)
            {
                if (!points100.Any(p => p.DistanceTo(c10.PointAtStart) < tolerance))
                {
                    points100.Add(c10.PointAtStart);
                }
            }
            // Sorting by X puts the left pair first and the right pair last. The swaps below then
            // fix which point of each pair is lower, as the inline names assume.
            points100.Sort((i, j) => i.X.CompareTo(j.X));

            Point3d LineShade_Point_MinX_MinY = points100[0];//左下角
            Point3d LineShade_Point_MinX_MaxY = points100[1];//左上角
            Point3d LineShade_Point_MaxX_MinY = points100[points100.Count - 2];//右下角
            Point3d LineShade_Point_MaxX_MaxY = points100[points100.Count - 1];//右上角

            if (LineShade_Point_MinX_MinY.Y > LineShade_Point_MinX_MaxY.Y)
            {
                Point3d pointt = LineShade_Point_MinX_MaxY;
                LineShade_Point_MinX_MaxY = LineShade_Point_MinX_MinY;
                LineShade_Point_MinX_MinY = pointt;
            }
            if (LineShade_Point_MaxX_MinY.Y > LineShade_Point_MaxX_MaxY.Y)
            {
                Point3d pointt = LineShade_Point_MaxX_MaxY;
                LineShade_Point_MaxX_MaxY = LineShade_Point_MaxX_MinY;
                LineShade_Point_MaxX_MinY = pointt;
            }

            // Each side's extension is a quarter of that side's height plus distance. With a left
            // edge of 400 and distance 50, lines touching the left corners grow by 150.
            double distance1 = LineShade_Point_MinX_MinY.DistanceTo(LineShade_Point_MinX_MaxY);
            double distance2 = LineShade_Point_MaxX_MinY.DistanceTo(LineShade_Point_MaxX_MaxY);
            double stdistance1 = distance1 / 4 + distance;
            double stdistance2 = distance2 / 4 + distance;

            List<Curve> ccl = new List<Curve>();
            foreach (Curve curve in curves10)
            {
                //这一步的过滤请注意参数
                Point3d pointss = curve.PointAtStart;
                Point3d pointsend = curve.PointAtEnd;

                double d_x = Math.Abs(pointss.X - pointsend.X);
                double d_y = Math.Abs(pointss.Y - pointsend.Y);

                bool b1 = pointss.DistanceTo(LineShade_Point_MinX_MinY) < tolerance || pointss.DistanceTo(LineShade_Point_MinX_MaxY) < tolerance;
                bool b2 = pointsend.DistanceTo(LineShade_Point_MinX_MinY) < tolerance || pointsend.DistanceTo(LineShade_Point_MinX_MaxY) < tolerance;
                bool b3 = pointss.DistanceTo(LineShade_Point_MaxX_MinY) < tolerance || pointss.DistanceTo(LineShade_Point_MaxX_MaxY) < tolerance;
                bool b4 = pointsend.DistanceTo(LineShade_Point_MaxX_MinY) < tolerance || pointsend.DistanceTo(LineShade_Point_MaxX_MaxY) < tolerance;
                // A segment counts as a side edge when both its ends are corners on the same side
                // and it is more vertical than horizontal. A left-bottom to left-top segment
                // spanning (2, 400) qualifies.
                bool pointflag1 = b1 && b2 && d_y > d_x;
                bool pointflag2 = b3 && b4 && d_y > d_x;
                bool flag = (pointflag1 || pointflag2);
                if (flag)
                {
                    //删除这两条边的阴阶线
                    shades.Add(curve);
                }
                else
                {
                    // Other segments are extended straight from each end that touches a corner,
                    // using the left or right amount for that corner's side. Segments touching no
                    // corner are kept unchanged.
                    Curve curveNew = curve;
                    if (b1)
                    {
                        curveNew = curveNew.Extend(CurveEnd.Start, stdistance1, CurveExtensionStyle.Line);
                    }
                    else if (b3)
                    {
                        curveNew = curveNew.Extend(CurveEnd.Start, stdistance2, CurveExtensionStyle.Line);
                    }

                    if (b2)
                    {
                        curveNew = curveNew.Extend(CurveEnd.End, stdistance1, CurveExtensionStyle.Line);
                    }
                    else if (b4)
                    {
                        curveNew = curveNew.Extend(CurveEnd.End, stdistance2, CurveExtensionStyle.Line);
                    }
                    ccl.Add(curveNew);
                }
            }

            // With the side edges taken out, the remaining pieces must join into at least two open
            // chains, normally the top and the bottom.
            Curve[] edge1 = Curve.JoinCurves(ccl, tolerance);
            if (edge1 is null || edge1.Length < 2)
            {
                return brep;
            }

            List<Point3d> points10 = new List<Point3d>();
            foreach (var c10 in edge1)
            {
                points10.Add(c10.PointAtStart);
                points10.Add(c10.PointAtEnd);
            }
            // After the chain ends are sorted by X, the two leftmost ends are bridged by one line
            // and the next two by another. This closes the outline with new straight sides at the
            // extended positions.
            points10.Sort((i, j) => i.X.CompareTo(j.X));
            LineCurve curveLine1 = new LineCurve(points10[0], points10[1]);
            LineCurve curveLine2 = new LineCurve(points10[2], points10[3]);
            Curve[] edge11 = Curve.JoinCurves(new List<Curve>(edge1) { curveLine1, curveLine2 }, tolerance);
            if (edge11 is null || edge11.Length == 0)
            {
                return brep;
            }
            Curve edge12 = edge11[0];
            // MakeClosed only bridges a gap within tolerance. The curve is then filled at model
            // tolerance, and the input brep is returned when no face results.
            if (!edge12.IsClosed)
            {
                edge12.MakeClosed(tolerance);
            }
            Brep[] edge13 = Brep.CreatePlanarBreps(new Curve[] { edge12 }, abstol);
            if (edge13 is not null && edge13.Length != 0)
            {
                return edge13[0];
            }
            return brep;
        }

        /// <summary>
        /// 获取曲线，用于做阴阶计算
        /// </summary>
        /// <param name="brep"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        private Curve GetOuterBoundary(Brep brep, double tolerance)
        {
            // Only outer naked edges are taken, so holes are ignored. The method returns null when
            // there are none or when they don't join.
            var edges = brep.DuplicateNakedEdgeCurves(true, false);
            if (edges is null || edges.Length == 0)
            {
                return null;
            }
            var joinedEdges = Curve.JoinCurves(edges, tolerance);
            if (joinedEdges is null || joinedEdges.Length == 0)
            {
                return null;
            }
            if (joinedEdges.Length == 1)
            {
                return joinedEdges[0];
            }

            //获取其中不重叠的外围曲线
            Curve result = null;
            // When the edges join into several curves, the closed one with the largest area wins.
            // Open curves are skipped, so the result is null when none of them is closed.
            double area = 0;
            foreach (var c in joinedEdges)
            {
                if (c.IsClosed)
                {
                    var data = AreaMassProperties.Compute(c);
                    if (data is not null && data.Area > area)
                    {
                        area = data.Area;
                        result = c;
                    }
                }
            }

            return result;
        }
    }
}
