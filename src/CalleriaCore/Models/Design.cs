/*
 * Builds planar or capped breps from a list of section profiles and lays a flattened, mirrored
 * outline out from them. BuildPanels slices every profile at paired X/Z percentages. It sends
 * slice j of each profile to the j-th CurveNetworkBuilder, then builds them and stores the joined
 * breps in Breps and the builders in Parts. ProcessSlice joins every profile's OutputBrep in one
 * builder and moves and rotates the result so its left edge runs along +Y. It then mirrors that
 * edge, merges both halves, extends the border segments and passes the outline to drawing and
 * offset helpers. The private helpers work on naked-edge border loops from GetBorderCurves, split
 * at corner points found by sorting vertices on X.
 */
using App.Resources;
using App.Surfaces;
using Canopy;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using KangarooSolver;

namespace App.Caching
{
    /// <summary>
    /// Holds the input profiles, plus the breps and builders produced by BuildPanels; Breps and
    /// Parts have private setters and are replaced only by BuildPanels.
    /// </summary>
    public class BrepSectioner : CurveHelper
    {
        //получить или задать
        public List<SectionProfile> Sources
        {
            get
            {
                return CoZone;
            }

            set
            {
                CoZone = value;
            }
        }

        public List<Brep> Breps
        {
            get
            {
                return Vol;
            }

            private set
            {
                Vol = value;
            }
        }

        public List<CurveNetworkBuilder> Parts
        {
            get
            {
                return brepsD;
            }

            private set
            {
                brepsD = value;
            }
        }

        /// <summary>
        /// BuildPanels sets this to true before copying it into each builder's IsPlanar, so a value
        /// set by a caller does not reach that build; ProcessSlice sets IsPlanar directly and never
        /// reads it.
        /// </summary>
        public bool UseCaps
        {
            get
            {
                return isVol;
            }

            set
            {
                isVol = value;
            }
        }

        private List<SectionProfile> CoZone = new List<SectionProfile>();
        private List<Brep> Vol = new List<Brep>();
        private List<CurveNetworkBuilder> brepsD = new List<CurveNetworkBuilder>();

        /// <summary>
        /// Starts true.
        /// </summary>
        private bool isVol = true;

        public BrepSectioner(List<SectionProfile> sources)
        {
            this.Sources = sources;
        }

        //формируем рабочую поверхность
        public void BuildPanels(int pointsCount, List<double> prX, List<double> prZ)
        {
            // Forces capped building for every volume built below.
            UseCaps = true;
            // One builder per requested output volume; pointsCount must equal the slice count each
            // profile returns, or that profile adds nothing.
            List<CurveNetworkBuilder> bdes = new List<CurveNetworkBuilder>(pointsCount);//результирующие объемы
            
            //создаем объемы
            for (int i = 0; i < pointsCount; i++)
            {
                bdes.Add(new CurveNetworkBuilder(false));//рабочие объемы
            }

            //для каждого профиля
            for (int i = 0; i < Sources.Count; i++)
            {
                // Corner points are assigned on each profile before it is sliced, in that order,
                // for every profile in the list.
                Sources[i].AssignCornerPoints();
                //создаем границы для ББ
                List<BrepSnapshot> boundaries = Sources[i].SliceAtPercentPairs(prX, prZ);

                //создаем объемы
                if (boundaries != null && boundaries.Count == bdes.Count)
                {
                    // A profile's slices are used only when their count matches the builder count.
                    // For example, with pointsCount 3 and two profiles each giving three slices,
                    // builder 0 gets slice 0 of both profiles, builder 1 gets slice 1, and so on.
                    // Each slice adds its surface, points and picked points as a unit, plus its
                    // curves and trim curves.
                    for (int j = 0; j < bdes.Count; j++)
                    {
                        bdes[j].AddUnit(boundaries[j].Surface(), boundaries[j].Points, boundaries[j].PickedPoints(), null);
                        bdes[j].Curves.AddRange(boundaries[j].Curves());
                        bdes[j].Curves.AddRange(boundaries[j].TrimCurves);
                    }
                }
            }

            // A fresh list on every call, so breps from an earlier call are dropped rather than
            // accumulated.
            Breps = new List<Brep>();

            for (int i = 0; i < bdes.Count; i++)
            {
                //формируем рабочий объем
                bdes[i].IsPlanar = UseCaps;
                // Every builder is built, including one that received no units; all of its joined
                // breps are appended, so Breps can hold more or fewer entries than pointsCount.
                bdes[i].Build(false);
                Breps.AddRange(bdes[i].JoinedBreps);
            }

            // Parts gets a new list holding the same builder objects that were just built.
            Parts = new List<CurveNetworkBuilder>(bdes);
        }

        //строим развертку
        public void ProcessSlice(double boundariesF, double piecesH)
        {
            // Offset passed as the Y argument of Translate3 on the combined builder before
            // flattening.
            double shiftY = -4500;
            // One builder collects every profile's OutputBrep with its SelectedPoints; Anchors
            // starts empty and is later read as the legend points.
            CurveNetworkBuilder bd = new CurveNetworkBuilder(false);
            bd.Anchors = new List<Point3d>();
            for (int i = 0; i < Sources.Count; i++)
            {
                bd.AddUnit(Sources[i].OutputBrep, new List<Point3d>(), Sources[i].SelectedPoints, null);
            }

            bd.IsPlanar = true;
            bd.Build(false);

            // Only the first joined brep goes on; when joining produces none, nothing is drawn.
            if (bd.JoinedBreps.Count > 0)
            {
                bd.Translate3(0, shiftY);//опускаем вниз
                // Duplicated after the translation, so b carries the shift and can be transformed
                // apart from the builder.
                Brep b = bd.JoinedBreps[0].DuplicateBrep();
                //ищем левую нижнюю точку и поворачиваем объект по отношению к ней, чтобы линия шла вверх
                List<Point3d> vertices = b.Vertices.Select(v => v.Location).ToList();
                // The two vertices with the smallest X form the left edge, so the brep needs at
                // least two vertices; the swap below gives leftTPoint the smaller Y, so vectorLeft
                // points toward +Y.
                vertices.Sort((v1, v2) => v1.X.CompareTo(v2.X));
                Point3d leftTPoint = vertices[0];
                Point3d leftBPoint = vertices[1];
                if (leftBPoint.Y < leftTPoint.Y) { Point3d temp = leftTPoint; leftTPoint = leftBPoint; leftBPoint = temp; }
                Vector3d vectorLeft = leftBPoint - leftTPoint; //вектор, задающий поворот
                Vector3d axis = new Vector3d(0, 1, 0);
                // VectorAngle is unsigned, so the sign comes from the Z of the cross product with
                // +Y. For vectorLeft (1,1,0) the angle is π/4 and the cross is (0,0,1); Z is
                // positive, so the angle stays +π/4, and rotating (1,1,0) by that about Z gives
                // (0,√2,0), along +Y.
                double rotationAngle = Vector3d.VectorAngle(vectorLeft, axis);
                Vector3d normal = Vector3d.CrossProduct(vectorLeft, axis);
                if (normal.Z < 0)
                {
                    rotationAngle = -rotationAngle;
                }
                Point3d center = (leftTPoint + leftBPoint) / 2;
                Transform rotation = Transform.Rotation(rotationAngle, Vector3d.ZAxis, center);
                b.Transform(rotation);
                // The builder is rotated by the same angle about the same center, so its anchors
                // stay in step with b.
                bd.Rotate3(center, rotationAngle, Vector3d.ZAxis);

                List<Point3d> points = bd.Anchors;

                // The two left points are moved into the rotated frame, since both the mirror
                // plane and the split points for ArrangeCont depend on them.
                leftTPoint = rotation * leftTPoint;
                leftBPoint = rotation * leftBPoint;
                // The plane normal is the world X axis, so the mirror reflects X about the
                // vertical line x = leftTPoint.X, which is the left edge after rotation.
                Plane mirrorPlane = new Plane(leftTPoint, Plane.WorldYZ.Normal);

                // SortEdges reshapes b before it is duplicated, so both halves share the reshaped
                // edges.
                b = SortEdges(b);
                Brep brep = b.DuplicateBrep();
                Transform mirror = Transform.Mirror(mirrorPlane);
                brep.Transform(mirror);

                List<Point3d> legendPoints = new List<Point3d>();
                // The loop bound is read before AddRange, so points ends up holding the original
                // anchors followed by one mirrored copy of each.
                for (int i = 0; i < points.Count; i++)
                {
                    legendPoints.Add(mirror * points[i]);
                }
                points.AddRange(legendPoints);

                // Both halves are compacted and repaired at 0.01 before their borders are split
                // and joined in ArrangeCont.
                brep.Compact();
                b.Compact();
                brep.Repair(0.01);
                b.Repair(0.01);

                // The halves are merged along the shared left edge, which is passed as the two
                // base points.
                Brep meanBrep = ArrangeCont(b, brep, new List<Point3d> { leftTPoint, leftBPoint });

                // boundariesF becomes the extra extension length; lines receives the near-vertical
                // end edges, drawn in green next.
                Brep brName = CalculateBrepPlanarWithCounters(meanBrep, boundariesF, out List<Curve> lines);

                DrawBreps(Color.FromArgb(255, 0, 255, 0), lines, StringTable2.GetString475());

                // Outline of the extended shape at a 0.1 join tolerance; it is drawn in red and
                // offset to both sides by piecesH.
                Curve meandrCurve = GetBorderCurves(brName, 0.1);

                DrawBreps(Color.White, points, StringTable2.GetString475());
                CurveHelper.DrawCurve(Color.Red, meandrCurve, StringTable2.GetString475());

                // Any exception from the offset or from drawing its curves is swallowed, so the
                // method still returns normally.
                try
                {
                    BrepEdgeOffsetter cnt = new BrepEdgeOffsetter();
                    List<Curve> builtCurves = cnt.OffsetBothSides(meandrCurve, piecesH);

                    DrawBreps(Color.FromArgb(255, 0, 255, 0), builtCurves, StringTable2.GetString475());
                }
                catch
                {
                }
            }
        }

        //соединяем линии таким образом, чтобы они образовывали замкнутый объем
        private Brep ArrangeCont(Brep b1, Brep b2, List<Point3d> base_points)
        {
            // The copy of b1 is returned unchanged when the joined curves cannot form a planar
            // brep.
            Brep meanBrep = b1.DuplicateBrep();
            Curve b1_border = GetBorderCurves(b1, 0.01);
            // asc true yields b1's two rightmost vertices and false yields b2's two leftmost, so
            // each border is also split at its far edge.
            List<Point3d> b1_border_points = ExtractExtremePoints(b1, true);
            List<Point3d> b2_border_points = ExtractExtremePoints(b2, false);
            Curve b2_border = GetBorderCurves(b2, 0.01);

            // Each border drops the piece between the two base points, the shared left edge, so
            // the remaining pieces of both halves can join into one loop; only the first joined
            // curve is used.
            List<Curve> b1_connection = FormNewStruct(b1_border, base_points, b1_border_points);
            List<Curve> b2_connection = FormNewStruct(b2_border, base_points, b2_border_points);

            b1_connection.AddRange(b2_connection);
            Curve[] meanCurves = Curve.JoinCurves(b1_connection, 0.01);

            if (meanCurves.Length > 0)
            {
                Brep[] b3 = Brep.CreatePlanarBreps(meanCurves[0], 0.01);
                if (b3 != null && b3.Length > 0)
                {
                    if (b3[0] != null)
                    {
                        meanBrep = b3[0];
                    }
                }
            }
            return meanBrep;
        }       

        /// <summary>
        /// asc true sorts by X descending, giving the two vertices with the largest X; false gives
        /// the two with the smallest. Fewer than two vertices returns an empty list.
        /// </summary>
        private List<Point3d> ExtractExtremePoints(Brep b, bool asc)
        {
            List<Point3d> points = b.Vertices.Select(v => v.Location).ToList();
            if (asc)
            {
                points.Sort((v1, v2) => v2.X.CompareTo(v1.X));
            }
            else
            {
                points.Sort((v1, v2) => v1.X.CompareTo(v2.X));
            }

            if (points.Count > 1)
            {
                List<Point3d> extr_points = new List<Point3d> { points[0], points[1] };
                return extr_points;
            }
            else
            {
                return new List<Point3d>();
            }
        }

        /// <summary>
        /// del_crv is split at every point of p1 and p2, and any piece whose ends match p1[0] and
        /// p1[1] in either direction is dropped. The squared-distance limit 0.01 means within 0.1
        /// units. p1 needs at least two points; a rectangle split at its four corners keeps three
        /// sides.
        /// </summary>
        private List<Curve> FormNewStruct(Curve del_crv, List<Point3d> p1, List<Point3d> p2)
        {
            List<Curve> new_struct = new List<Curve>();
            List<Point3d> tot_points = new List<Point3d>();
            tot_points.AddRange(p1);
            tot_points.AddRange(p2);
            List<Curve> split_crv = CurveHelper.SplitCurveByParameters(del_crv, tot_points);
            for (int i = 0; i < split_crv.Count; i++)
            {
                Curve crv = split_crv[i];
                if (crv.PointAtStart.DistanceToSquared(p1[0]) < 0.01 && crv.PointAtEnd.DistanceToSquared(p1[1]) < 0.01 ||
                    crv.PointAtEnd.DistanceToSquared(p1[0]) < 0.01 && crv.PointAtStart.DistanceToSquared(p1[1]) < 0.01)
                {
                    continue;
                }
                new_struct.Add(crv);
            }
            return new_struct;
        }

        private Brep SortEdges(Brep brep_)
        {
            // Compact and Repair(0.5) change the passed brep in place, even on the paths that
            // return it unchanged.
            brep_.Compact();
            brep_.Repair(0.5);
            List<Point3d> vertices = brep_.Vertices.Select(v => v.Location).ToList();
            List<Point3d> orientedPoints = new List<Point3d>();
            vertices.Sort((v1, v2) => v1.X.CompareTo(v2.X));
            // At least four vertices are needed to take two leftmost and two rightmost. Here the
            // swaps give the ...TPoint names the larger Y, the opposite of ProcessSlice's
            // convention.
            if (vertices.Count > 3)
            {
                Point3d leftTPoint = vertices[0];
                Point3d leftBPoint = vertices[1];
                Point3d rightTPoint = vertices[vertices.Count - 2];
                Point3d rightBPoint = vertices[vertices.Count - 1];
                if (leftBPoint.Y > leftTPoint.Y) { Point3d temp = leftBPoint; leftBPoint = leftTPoint; leftTPoint = temp; }
                if (rightBPoint.Y > rightTPoint.Y) { Point3d temp = rightBPoint; rightBPoint = rightTPoint; rightTPoint = temp; }
                List<Curve> crvs = CurveHelper.SplitCurveByParameters(GetBorderCurves(brep_, 0.001), new List<Point3d> { leftTPoint, leftBPoint, rightBPoint, rightTPoint });
                Curve leftTPCrv = null, rightTPCrv = null;
                List<Curve> medium_struct = new List<Curve>();
                for (int i = 0; i < crvs.Count; i++)
                {
                    // The piece from rightTPoint to leftTPoint, the edge across the higher
                    // corners, goes to leftTPCrv. The piece across the lower corners goes to
                    // rightTPCrv, and every other piece is kept as is.
                    if (crvs[i].PointAtStart.DistanceToSquared(rightTPoint) < 0.01 && crvs[i].PointAtEnd.DistanceToSquared(leftTPoint) < 0.01 ||
                    crvs[i].PointAtEnd.DistanceToSquared(rightTPoint) < 0.01 && crvs[i].PointAtStart.DistanceToSquared(leftTPoint) < 0.01)
                    {
                        leftTPCrv = crvs[i];
                        continue;
                    }
                    if (crvs[i].PointAtStart.DistanceToSquared(rightBPoint) < 0.01 && crvs[i].PointAtEnd.DistanceToSquared(leftBPoint) < 0.01 ||
                    crvs[i].PointAtEnd.DistanceToSquared(rightBPoint) < 0.01 && crvs[i].PointAtStart.DistanceToSquared(leftBPoint) < 0.01)
                    {
                        rightTPCrv = crvs[i];
                        continue;
                    }
                    medium_struct.Add(crvs[i]);
                }
                // If either crossing edge was not found, the repaired input is returned without
                // reshaping.
                if (leftTPCrv == null || rightTPCrv == null)
                {
                    return brep_;
                }
                // Both crossing edges are rebuilt from four samples; if joining or planar
                // surfacing fails, the repaired input is kept.
                leftTPCrv = InterpolateCurve(leftTPCrv, 4); //уплощаем кривые
                rightTPCrv = InterpolateCurve(rightTPCrv, 4);
                List<Curve> totalCurves = new List<Curve>();
                totalCurves.AddRange(medium_struct);
                totalCurves.Add(leftTPCrv);
                totalCurves.Add(rightTPCrv);
                Curve[] res = Curve.JoinCurves(totalCurves, 0.01);
                if (res.Length > 0)
                {
                    Brep[] newBreps = Brep.CreatePlanarBreps(res[0], 0.01);
                    if (newBreps != null && newBreps.Length > 0)
                    {
                        brep_ = newBreps[0];
                    }                                          
                }
            }
            return brep_;
        }

        /// <summary>
        /// For points_num 4, internal_num is 2 and parStep is 1/3, so samples sit at normalized
        /// lengths 1/3 and 2/3 between the ends, fitted by a degree-3 chord-spaced curve. For 2 or
        /// fewer, only the two ends are used.
        /// </summary>
        protected Curve InterpolateCurve(Curve a1, int points_num) //упрощаем кривую
        {
            Point3d st_pt = a1.PointAtStart;
            Point3d end_pt = a1.PointAtEnd;
            int internal_num = points_num - 2;
            double parStep = 1.0 / (internal_num + 1);
            List<Point3d> points = new List<Point3d>();
            points.Add(st_pt);
            for (int i = 1; i <= internal_num; i++)
            {
                Point3d pt = a1.PointAtNormalizedLength(i * parStep);
                points.Add(pt);
            }
            points.Add(end_pt);
            return Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord);
        }

        private Brep CalculateBrepPlanarWithCounters(Brep brep1, double extend_coeff, out List<Curve> lines)
        {
            lines = new List<Curve>();
            // Joining uses ten times the document tolerance; the final planar surface uses the
            // tolerance itself.
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double segTol = tol * 10.0;

            Curve crv1 = GetBorderCurves(brep1, tol);
            if (crv1 == null)
            {
                return brep1;
            }
            Curve[] medium_curves = crv1.DuplicateSegments();
            // Fewer than three border segments cannot give the corners, so the input is returned.
            if (medium_curves == null || medium_curves.Length < 3)
            {
                return brep1;
            }
            List<Point3d> extr_points = new List<Point3d>();
            for (int i = 0; i < medium_curves.Length; i++)
            {
                Curve medium_curve = medium_curves[i];
                // Segment start points are deduplicated within segTol, sorted by X, and the two
                // leftmost and two rightmost kept; the swaps give leftTPoint the smaller Y and
                // rightTPoint the larger.
                if (!extr_points.Any(p => p.DistanceTo(medium_curve.PointAtStart) < segTol))
                {
                    extr_points.Add(medium_curve.PointAtStart);
                }
            }
            extr_points.Sort((v1, v2) => v1.X.CompareTo(v2.X));
            Point3d leftTPoint = extr_points[0], leftBPoint = extr_points[1], rightBPoint = extr_points[extr_points.Count - 2], rightTPoint = extr_points[extr_points.Count - 1];
            if (leftTPoint.Y > leftBPoint.Y) { Point3d temp = leftBPoint; leftBPoint = leftTPoint; leftTPoint = temp; }
            if (rightBPoint.Y > rightTPoint.Y) { Point3d temp = rightBPoint; rightBPoint = rightTPoint; rightTPoint = temp; }
            double leftDist = leftTPoint.DistanceTo(leftBPoint), rightDist = rightBPoint.DistanceTo(rightTPoint);
            // Extension per side is a quarter of that end edge plus extend_coeff; a left edge 200
            // long with extend_coeff 10 extends left-touching segments by 60.
            double leftDeltaDist = leftDist / 4 + extend_coeff, rightDeltaDist = rightDist / 4 + extend_coeff;
            List<Curve> segments = new List<Curve>();

            foreach (Curve crv in medium_curves)
            {
                Point3d st_pt = crv.PointAtStart, end_pt = crv.PointAtEnd;
                double x_diff = Math.Abs(st_pt.X - end_pt.X), y_diff = Math.Abs(st_pt.Y - end_pt.Y);
                bool isLt_st_pt = st_pt.DistanceTo(leftTPoint) < segTol || st_pt.DistanceTo(leftBPoint) < segTol, isLt_end_pt = end_pt.DistanceTo(leftTPoint) < segTol || end_pt.DistanceTo(leftBPoint) < segTol; bool isRt_st_pt = st_pt.DistanceTo(rightBPoint) < segTol || st_pt.DistanceTo(rightTPoint) < segTol, isRt_end_pt = end_pt.DistanceTo(rightBPoint) < segTol || end_pt.DistanceTo(rightTPoint) < segTol;
                // A segment joining two corners of the same side and taller than wide is that end
                // edge; it is reported in lines and left out of the new outline.
                bool doL = isLt_st_pt & isLt_end_pt && y_diff > x_diff;
                bool doR = isRt_st_pt & isRt_end_pt && y_diff > x_diff;
                if (doL || doR)
                {
                    lines.Add(crv);
                }
                else
                {
                    // Every other segment is extended as a straight line at each end lying on a
                    // corner, by that side's delta.
                    Curve curve_ = crv;
                    if (isLt_st_pt)
                    {
                        curve_ = curve_.Extend(CurveEnd.Start, leftDeltaDist, CurveExtensionStyle.Line);
                    }
                    else if (isRt_st_pt)
                    {
                        curve_ = curve_.Extend(CurveEnd.Start, rightDeltaDist, CurveExtensionStyle.Line);
                    }
                    if (isLt_end_pt)
                    {
                        curve_ = curve_.Extend(CurveEnd.End, leftDeltaDist, CurveExtensionStyle.Line);
                    }
                    else if (isRt_end_pt)
                    {
                        curve_ = curve_.Extend(CurveEnd.End, rightDeltaDist, CurveExtensionStyle.Line);
                    }
                    segments.Add(curve_);
                }
            }
            Curve[] res1 = Curve.JoinCurves(segments, segTol);            
            // The extended segments are expected to join into separate chains; fewer than two
            // returns the input.
            if (res1 == null || res1.Length < 2)
            {
                return brep1;
            }
            List<Point3d> dif_points = new List<Point3d>();
            foreach (Curve crv in res1)
            {
                dif_points.Add(crv.PointAtStart);
                dif_points.Add(crv.PointAtEnd);
            }
            dif_points.Sort((v1, v2) => v1.X.CompareTo(v2.X));
            // With exactly two chains, the four ends sorted by X give the two left ends and then
            // the two right ends, which are bridged by straight lines.
            LineCurve leftBuildCI = new LineCurve(dif_points[0], dif_points[1]), rightBuildCI = new LineCurve(dif_points[2], dif_points[3]);
            Curve[] plnr = Curve.JoinCurves(new List<Curve>(res1) { leftBuildCI, rightBuildCI}, segTol);
            if (plnr == null || plnr.Length == 0)
            {
                return brep1;
            }
            Curve crvAlter = plnr[0];
            // The joined loop is closed within segTol if needed before the planar surface is made;
            // any failure returns the input.
            if (!crvAlter.IsClosed)
            {
                crvAlter.MakeClosed(segTol);
            }
            Brep[] sharedSurface = Brep.CreatePlanarBreps(crvAlter, tol);
            if (sharedSurface != null && sharedSurface.Length > 0)
            {
                return sharedSurface[0];
            }
            return brep1;
        }

        /// <summary>
        /// Returns the planar overlap of the two border regions, or null when it fails or covers
        /// under 0.1% of brep1's area.
        /// </summary>
        private Brep GetMaxRoi(ref Brep brep1, ref Brep brep2)
        {
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            Curve crv1 = GetBorderCurves(brep1, tol);
            Curve crv2 = GetBorderCurves(brep2, tol);
            if (crv1 == null || crv2 == null) { return null; }

            Curve[] roi = Curve.CreateBooleanIntersection(crv1, crv2, tol);
            if (roi == null)
            {
                return null;
            }
            if (roi.Length == 0)
            {
                return null;
            }
            Brep[] crossings = Brep.CreatePlanarBreps(roi, tol);
            if (crossings == null)
            {
                return null;
            }
            if (crossings.Length == 0)
            {
                return null;
            }

            Brep main = crossings.Length == 1 ? crossings[0] : Brep.JoinBreps(crossings, tol)?.FirstOrDefault() ?? crossings[0];

            AreaMassProperties mainPropeties = AreaMassProperties.Compute(main);
            AreaMassProperties initialPropeties = AreaMassProperties.Compute(brep1);
            if (mainPropeties == null || initialPropeties == null || initialPropeties.Area < tol)
            {
                return null;
            }

            double squareCoeff = mainPropeties.Area / initialPropeties.Area;
            if (squareCoeff < 0.001)
            {
                return null;
            }

            // Through the ref locals, brep1 is replaced by its region minus brep2's and brep2 by
            // its region minus brep1's, each only when that difference yields a planar brep.
            Curve[] rem_curve = Curve.CreateBooleanDifference(crv1, crv2, tol);
            if (rem_curve != null && rem_curve.Length > 0)
            {
                Brep[] crossings_2 = Brep.CreatePlanarBreps(rem_curve, tol);
                if (crossings_2 != null && crossings_2.Length > 0)
                {
                    ref Brep res_0 = ref brep1;

                    res_0 = crossings_2.Length == 1 ? crossings_2[0] : Brep.JoinBreps(crossings_2, tol)?.FirstOrDefault() ?? crossings_2[0];
                }
            }

            Curve[] rem_curve_2 = Curve.CreateBooleanDifference(crv2, crv1, tol);
            if (rem_curve_2 != null && rem_curve_2.Length > 0)
            {
                Brep[] crossings_2 = Brep.CreatePlanarBreps(rem_curve_2, tol);
                if (crossings_2 != null && crossings_2.Length > 0)
                {
                    ref Brep res_0 = ref brep2;

                    res_0 = crossings_2.Length == 1 ? crossings_2[0] : Brep.JoinBreps(crossings_2, tol)?.FirstOrDefault() ?? crossings_2[0];
                }
            }           
            return main;
        }

        //возвращает кривую, описывающую границу объема
        private Curve GetBorderCurves(Brep volume, double seg_tol)
        {
            // Only outer naked edges are taken, so holes are ignored; a single joined curve is
            // returned even if open.
            Curve[] crv = volume.DuplicateNakedEdgeCurves(true, false);
            if (crv == null || crv.Length == 0) { return null; }
            Curve[] joint = Curve.JoinCurves(crv, seg_tol);
            if (joint == null || joint.Length == 0)
            {
                return null;
            }
            if (joint.Length == 1) { return joint[0]; }
            Curve val = null;
            double segArea = 0.0;
            // Among several joined curves, the closed one with the largest area wins; null when
            // none is closed.
            foreach (Curve curve in joint)
            {
                if (curve.IsClosed)
                {
                    AreaMassProperties crv_area = AreaMassProperties.Compute(curve);
                    if (crv_area != null && crv_area.Area > segArea)
                    {
                        segArea = crv_area.Area;
                        val = curve;
                    }
                }
            }
            return val;
        }
    }
}
