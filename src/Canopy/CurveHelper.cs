/*
 * Provides geometry helpers for Rhino commands that build surfaces from curves. They compare
 * groups of curves, fit one smooth curve through scattered pieces, trim curves between their
 * crossings, and cut breps with vertical walls raised from curves. They also rotate or mirror
 * point chains and read selected or stored curves. A second group writes results into the active
 * document with a colour and an optional named layer. The AddBrepsToLayer overloads work with
 * GetGuidsFromStrings, SaveGuidsToStrings and ClearStrings, so each call deletes the objects it
 * recorded under the same document-string section before adding new ones. Curve colours travel as
 * user strings written through ColorToLabel and read back with LabelToColor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry.Intersect;
using App.Resources;
using App.Caching;

namespace Canopy
{
    /// <summary>
    /// The class holds no state apart from one conversion factor, and every document operation goes
    /// to RhinoDoc.ActiveDoc at the moment it runs. Many methods sort, extend, reverse, shorten or
    /// clear the lists passed in, so a caller that still needs the original order or contents
    /// should pass a copy.
    /// </summary>
    public class CurveHelper
    {
        #region Public Factor
        /// <summary>
        /// Multiplying an angle in radians by this gives degrees; for example π/2, about 1.5708,
        /// becomes about 90.
        /// </summary>
        protected double RadiansToDegrees = 57.29578;
        //180 Degree = Math.PI(3.14)，
        //(180) / (Math.PI) = 57.29578...

        protected List<Point3d> CullDuplicatePoints(List<Point3d> e)
        {
            List<Point3d> cces = new List<Point3d>();
            // Point3d.CullDuplicates drops any point within 0.1 of a point already kept and
            // returns an array, which is wrapped in a new list. For example, (0,0,0), (0.05,0,0)
            // and (5,0,0) come back as two points, and the caller's list is not changed.
            return new List<Point3d>((Point3d.CullDuplicates(e, 0.1)));
        }

        /// <summary>Joins the curves (e.g. the naked edges of a strip) into one curve; null when nothing joins.</summary>
        protected Curve JoinToSingleCurve(List<Curve> crvs)
        {
            // Curve.JoinCurves at tolerance 0.1 returns several separate results when the inputs
            // form more than one chain; only the first of them is returned, and the others are
            // dropped.
            Curve[] joined = Curve.JoinCurves(crvs, 0.1);
            return joined != null && joined.Length > 0 ? joined[0] : null;
        }

        /// <summary>
        /// Returns the plan-view turn from e to s in radians as atan2 of s minus atan2 of e,
        /// ignoring Z. The result is not wrapped, so it can lie anywhere between −2π and 2π. For
        /// e=(1,0) and s=(0,1) it gives π/2, but for e=(0,−1) and s=(−1,0) it gives π−(−π/2)=3π/2
        /// rather than −π/2.
        /// </summary>
        protected double SignedAngleBetweenXY(Vector3d e, Vector3d s)//向いている方向を取得
        {
            //平面図での向いている方向を取得
            Vector3d d1 = new Vector3d(e);//1つ目のベクトル取得
            Vector3d d2 = new Vector3d(s);//2つ目のベクトル取得
            d1.Unitize();//長さ 1 のベクトルに単位化
            d2.Unitize();//長さ 1 のベクトルに単位化
            // Math.Atan2 returns an angle in (−π, π]; a zero-length vector gives 0 here.
            double d3 = Math.Atan2(d1.Y, d1.X);//ベクトルの向いている方向を数値化
            double d4 = Math.Atan2(d2.Y, d2.X);//ベクトルの向いている方向を数値化

            return d4 - d3;
        }

        /// <summary>
        /// Returns the unsigned 3D angle between e and s, from 0 to π radians. IsParallelTo, with
        /// its default angle tolerance, returns 1 for parallel vectors, −1 for opposite ones and 0
        /// otherwise. Nearly parallel pairs therefore get exactly 0 or π, and Acos is only reached
        /// for vectors that are clearly apart.
        /// </summary>
        protected double UnsignedAngleBetween(Vector3d e, Vector3d s)//向いている方向を取得
        {
            if (e.IsParallelTo(s) == 0)
            {
                Vector3d d1 = new Vector3d(e);//1つ目のベクトル取得
                Vector3d d2 = new Vector3d(s);//2つ目のベクトル取得
                d1.Unitize();//長さ 1 のベクトルに単位化
                d2.Unitize();//長さ 1 のベクトルに単位化
                // The dot product of two unit vectors is the cosine of the angle between them; for
                // example (1,0,0)·(0,1,0)=0, and Acos(0)=π/2.
                return Math.Acos(d1 * d2);
            }
            else
            {
                return e.IsParallelTo(s) == -1 ? Math.PI : 0;
            }
        }

        //dist0 < dist1を探して返す
        public static bool CurvesCentroidCloser(List<Curve> firstCurves, List<Curve> secondCurves, Point3d point)//dist0 < dist1を探して返す
        {
            // Averages the length midpoints of each list and returns true unless the second
            // average lies strictly closer to point; ties count as true. An empty list divides a
            // zero sum by zero, which makes its average NaN. Every comparison with NaN is false,
            // so the result is then true.
            bool resultBool = true;
            int i;
            double dist0;
            double dist1;
            Point3d pt0;
            Point3d pt1;
            //平均値を求める
            pt0 = new Point3d();
            for (i = 0; i < firstCurves.Count; i++)//dist0 < dist1を探して返す
            {
                Curve curve = firstCurves[i];//dist0 < dist1を探して返す
                // PointAtNormalizedLength(0.5) is the point halfway along the curve by arc length,
                // not at its parameter midpoint, so an unevenly parameterised curve still
                // contributes its true middle.
                pt0 += curve.PointAtNormalizedLength(0.5);
            }
            // Dividing the point sum by the count gives the average; for example, midpoints
            // (0,0,0) and (10,0,0) give (5,0,0).
            pt0 = pt0 / firstCurves.Count;
            pt1 = new Point3d();
            for (i = 0; i < secondCurves.Count; i++)//dist0 < dist1を探して返す
            {
                Curve curve = secondCurves[i];//dist0 < dist1を探して返す
                pt1 += curve.PointAtNormalizedLength(0.5);
            }
            pt1 = pt1 / secondCurves.Count;
            dist0 = pt0.DistanceTo(point);
            dist1 = pt1.DistanceTo(point);
            if (dist1 < dist0)
            {
                resultBool = false;
            }

            return resultBool;
        }

        /// <summary>
        /// Returns true only when the total length that the first list shares with the brep is
        /// strictly greater than the second list's. Equal totals, including both being zero, give
        /// false.
        /// </summary>
        public static bool IsFirstLongerOnBrep(List<Curve> firstCurves, List<Curve> secondCurves, Brep brep)
        {//dist0 > dist1を探して返す
            double dist0;
            double dist1;
            bool resultBool = false;
            dist0 = GetOverlapLength(firstCurves, brep);
            dist1 = GetOverlapLength(secondCurves, brep);
            if (dist0 > dist1)
            {
                resultBool = true;
            }
            return resultBool;
        }

        /// <summary>
        /// Adds up the lengths of the overlap segments that Intersection.CurveBrep reports for
        /// every curve at tolerance 0.5. Single crossing points add nothing, and a brep with no
        /// faces gives 0 for all curves.
        /// </summary>
        static double GetOverlapLength(List<Curve> curves, Brep brep)//断面カーブ長さを求める
        {
            double totallength = 0;
            double tls = 0.1;
            foreach (Curve curve in curves)//断面カーブ長さを求める
            {
                if (brep.Faces.Count > 0)
                {
                    Curve[] overlap;//重なり部分
                    Point3d[] points;//交点配列
                    Intersection.CurveBrep(curve, brep, 0.5, out overlap, out points);
                    curve.PullToBrepFace(brep.Faces[0], tls);
                    if (overlap != null)
                    {
                        foreach (Curve overlapCurve in overlap)//断面カーブ長さを求める
                        {
                            totallength += overlapCurve.GetLength();
                        }
                    }
                }
            }
            return totallength;
        }

        /// <summary>
        /// Builds one curve through a group of curves by sampling their outer ends, length
        /// midpoints and the gaps between neighbours. The sampling runs along the longer plan side
        /// of their bounding box, and a degree-3 curve is interpolated through the samples. A
        /// single curve is returned unchanged. For two or more curves, the sampling helpers re-sort
        /// the caller's list in place.
        /// </summary>
        protected Curve FitCurveThroughCurves(List<Curve> items)
        {
            if (items.Count == 1)
            {
                return items[0];
            }
            else
            {
                bool xPrior = true;
                List<Point3d> cnsds = new List<Point3d>();
                for (int i = 0; i < items.Count; i++)
                {
                    // Start, middle and end of every curve feed the bounding box, so its X and Y
                    // extents reflect the whole group and not only the endpoints.
                    cnsds.Add(items[i].PointAtStart);
                    cnsds.Add(items[i].PointAtNormalizedLength(0.5));
                    cnsds.Add(items[i].PointAtEnd);
                }
                BoundingBox hdr = new BoundingBox(cnsds);
                double yLength = hdr.Max.Y - hdr.Min.Y;
                double xLength = hdr.Max.X - hdr.Min.X;

                List<Curve> edgeCurves = new List<Curve>();
                var edges = hdr.GetEdges();
                for (int i = 0; i < edges.Length; i++)
                {
                    edgeCurves.Add(edges[i].ToNurbsCurve());
                }

                // A box wider in X than in Y samples along X; a taller or exactly square box
                // samples along Y. For example, extents of 300 by 40 choose X.
                if (xLength > yLength)
                {
                    xPrior = false;
                }
                List<Point3d> cnssd = new List<Point3d>();
                if (xPrior)
                {
                    cnssd = GetPointsAlongY(items);
                }
                else
                {
                    cnssd = GetPointsAlongX(items);
                }
                Curve res = null;
                // n curves give 2n+1 samples: two outer ends, n−1 gap midpoints and n midpoints.
                // Two curves therefore already give five samples and reach the interpolation
                // branch.
                if (cnssd.Count == 2)
                {
                    res = new LineCurve(cnssd[0], cnssd[0]);//その１点を結ぶ線分を返す
                }
                else if (cnssd.Count > 2)
                {
                    // Thinning removes samples that crowd the point before them. Chord knots then
                    // space the interpolation parameters by the distance between successive
                    // samples, which keeps the curve from overshooting where samples sit unevenly.
                    cnssd = ThinClosePoints(cnssd);
                    res = Curve.CreateInterpolatedCurve(cnssd, 3, CurveKnotStyle.Chord);
                }
                return res;
            }
        }

        /// <summary>
        /// Keeps the first and last points, plus each interior point lying more than 3 units from
        /// the point just before it in the input list (not the last point kept). For 0, 5, 7, 12,
        /// 20 along X: 5 is 5 from 0 and stays, 7 is 2 from 5 and goes, 12 is 5 from 7 and stays.
        /// The result is 0, 5, 12, 20. A one-point input comes back with that point twice.
        /// </summary>
        private List<Point3d> ThinClosePoints(List<Point3d> cnsds)
        {
            List<Point3d> cnssd = new List<Point3d>();
            cnssd.Add(cnsds[0]);//最初の１つ
            for (int i = 1; i < cnsds.Count - 1; i++)
            {
                double cmhs = cnsds[i].DistanceTo(cnsds[i - 1]);//一つ前の点との距離
                if (cmhs > 3)
                {
                    cnssd.Add(cnsds[i]);
                }
            }
            cnssd.Add(cnsds[cnsds.Count - 1]);//最後の１つ
            return cnssd;
        }

        /// <summary>
        /// Samples for curves ordered along X: the right end of the rightmost curve, the left end
        /// of the leftmost curve and every curve's length midpoint. Between each neighbouring pair
        /// it adds the midpoint of the gap from the right curve's left end to the left curve's
        /// right end. The samples come back sorted by ascending X.
        /// </summary>
        private List<Point3d> GetPointsAlongX(List<Curve> clsds)
        {
            List<Point3d> cnssd = new List<Point3d>();
            // Sorting by descending midpoint X makes index 0 the rightmost curve. Because
            // List.Sort works in place, the caller's list is reordered as well.
            clsds.Sort((s1, s2) => s2.PointAtNormalizedLength(0.5).X.CompareTo(s1.PointAtNormalizedLength(0.5).X));//x座標が大きい順に並び変える、右から左の順序
            if (clsds.Count > 1)
            {
                // The outer ends are added first; the final sort moves them to the two extremes of
                // the sample list.
                Point3d cmsHsMkc = GetExtremeEndpointX(clsds[0], true);//接線方向を考慮したカーブの始点
                Point3d cmsHxMkc = GetExtremeEndpointX(clsds[clsds.Count - 1], false);
                cnssd.Add(cmsHsMkc);
                cnssd.Add(cmsHxMkc);
            }
            for (int i = 0; i < clsds.Count; i++)
            {
                if (i < clsds.Count - 1)
                {
                    Curve cmsCHI = clsds[i];
                    Curve cmsSKx = clsds[i + 1];
                    Point3d cmsHkMkc = GetExtremeEndpointX(cmsCHI, false);//接線方向を考慮したカーブの終点
                    Point3d cmsHsMkc = GetExtremeEndpointX(cmsSKx, true);//接線方向を考慮したカーブの始点
                    // Example: the right curve spans x 60 to 100 and its left neighbour spans 0 to
                    // 40, so their facing ends at x 60 and 40 average to a bridge sample at x 50.
                    Point3d mkcHs = cmsHkMkc + ((cmsHsMkc - cmsHkMkc) / 2);
                    cnssd.Add(mkcHs);
                }
                Point3d cms = clsds[i].PointAtNormalizedLength(0.5);
                cnssd.Add(cms);
            }
            // After sorting, the samples alternate between curve midpoints and bridge points from
            // left to right, which is the order in which the interpolation passes through them.
            cnssd.Sort((s1, s2) => s1.X.CompareTo(s2.X));//x座標が小さい順に並び変える、左から右の順序

            return cnssd;
        }

        /// <summary>
        /// Returns the endpoint with the larger X when x is true and the one with the smaller X
        /// when x is false. If both ends share the same X, the curve's end point is returned either
        /// way.
        /// </summary>
        private Point3d GetExtremeEndpointX(Curve cms, bool x)//始点か終点か配列
        {//始点と終点を返す
            Point3d mkcHs = cms.PointAtStart;
            Point3d mkcHx = cms.PointAtEnd;
            if (x)
            {
                if (mkcHs.X > mkcHx.X)//x座標が大きいのは
                {
                    return mkcHs;
                }
                else
                {
                    return mkcHx;
                }
            }
            else
            {
                if (mkcHs.X < mkcHx.X)//x座標が小さいのは
                {
                    return mkcHs;
                }
                else
                {
                    return mkcHx;
                }
            }
        }

        /// <summary>
        /// Works like GetPointsAlongX with Y in place of X. Curves are re-sorted in place from the
        /// largest to the smallest midpoint Y, outer ends and gap midpoints are built the same way,
        /// and the samples come back ordered by ascending Y.
        /// </summary>
        private List<Point3d> GetPointsAlongY(List<Curve> clsds)
        {
            List<Point3d> cnssd = new List<Point3d>();
            clsds.Sort((s1, s2) => s2.PointAtNormalizedLength(0.5).Y.CompareTo(s1.PointAtNormalizedLength(0.5).Y));//y座標が大きい順に並び変える
            if (clsds.Count > 1)
            {
                Point3d cmsHsMkc = GetExtremeEndpointY(clsds[0], true);//接線方向を考慮したカーブの始点
                Point3d cmsHxMkc = GetExtremeEndpointY(clsds[clsds.Count - 1], false);
                cnssd.Add(cmsHsMkc);
                cnssd.Add(cmsHxMkc);
            }
            for (int i = 0; i < clsds.Count; i++)
            {
                if (i < clsds.Count - 1)
                {
                    Curve cmsCHI = clsds[i];
                    Curve cmsSKx = clsds[i + 1];
                    Point3d cmsHkMkc = GetExtremeEndpointY(cmsCHI, false);//接線方向を考慮したカーブの終点
                    Point3d cmsHsMkc = GetExtremeEndpointY(cmsSKx, true);//接線方向を考慮したカーブの始点
                    Point3d mkcHs = cmsHkMkc + ((cmsHsMkc - cmsHkMkc) / 2);
                    cnssd.Add(mkcHs);
                }
                Point3d cms = clsds[i].PointAtNormalizedLength(0.5);
                cnssd.Add(cms);
            }
            cnssd.Sort((s1, s2) => s1.Y.CompareTo(s2.Y));//y座標が小さい順に並び変える

            return cnssd;
        }

        /// <summary>
        /// Uses the GetExtremeEndpointX rule on Y: the larger Y for true and the smaller Y for
        /// false, and the end point when both Y values are equal.
        /// </summary>
        protected Point3d GetExtremeEndpointY(Curve cms, bool x)//始点か終点か配列
        {//始点と終点を返す
            Point3d mkcHs = cms.PointAtStart;
            Point3d mkcHx = cms.PointAtEnd;
            if (x)
            {
                if (mkcHs.Y > mkcHx.Y)//y座標が大きいのは
                {
                    return mkcHs;
                }
                else
                {
                    return mkcHx;
                }
            }
            else
            {
                if (mkcHs.Y < mkcHx.Y)//y座標が小さいのは
                {
                    return mkcHs;
                }
                else
                {
                    return mkcHx;
                }
            }
        }

        /// <summary>
        /// Extends every curve 500 units straight out at both ends, then intersects each curve with
        /// all the others. It keeps only the span between the crossings nearest that curve's own
        /// two ends and joins the kept spans. Curves with fewer than two crossing points are
        /// dropped. The caller's list is overwritten with the extended curves.
        /// </summary>
        public List<Curve> ExtendAndJoinCurves(List<Curve> curves, double extendLength = 500)//交差している部分のカーブを取得
        {
            List<Curve> trimmed = new List<Curve>();//出力用カーブ

            for (int i = 0; i < curves.Count; i++)//交差している部分のカーブを取得
            {//500距離延長
                // Straight extension lets segments that stop just short of each other still cross.
                // Extend returns a new curve, which replaces the list entry.
                curves[i] = curves[i].Extend(CurveEnd.Both, extendLength, CurveExtensionStyle.Line);
            }

            for (int i = 0; i < curves.Count; i++)//交差している部分のカーブを取得
            {//交点
                List<Point3d> points = new List<Point3d>();
                for (int j = 0; j < curves.Count; j++)//交差している部分のカーブを取得
                {
                    if (i != j)
                    {
                        Curve curve0 = curves[i];
                        Curve curve1 = curves[j];
                        // Tolerance 0.001 is used both for the intersection and for overlap
                        // detection. Only point events are collected below, so a curve lying along
                        // another contributes no cut.
                        var events = Intersection.CurveCurve(curve0, curve1, 0.001, 0.001);
                        foreach (var ievt in events)
                        {
                            if (ievt.IsPoint)
                            {
                                points.Add(ievt.PointA);
                            }
                        }
                    }
                }
                // TrimCurveBetweenPoints needs at least two points, one to serve as the start cut
                // and one as the end cut.
                if (points.Count >= 2)
                {
                    Curve trimmedCurve = TrimCurveBetweenPoints(curves[i], points);//交点配置によるカットカーブ取得
                    trimmed.Add(trimmedCurve);
                }
            }
            // Joining can return fewer curves than were trimmed, because trimmed spans that end at
            // a shared crossing link into one curve.
            return new List<Curve>(Curve.JoinCurves(trimmed));
        }

        /// <summary>
        /// Trims without extending or joining. A curve crossing the others at two or more points is
        /// trimmed by those points alone. A curve with one crossing pairs it with the points where
        /// it meets sectionCurves. A curve with no crossing relies only on its sectionCurves
        /// points. Curves left with fewer than two cut points are not included in the result.
        /// </summary>
        public List<Curve> RebuildCurvesAtIntersections(List<Curve> curves, List<Curve> sectionCurves)//交差している部分のカーブを取得、断面カーブとの交点
        {
            List<Curve> trimmed = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)//交差している部分のカーブを取得
            {//交点
                List<Point3d> points = new List<Point3d>();
                for (int j = 0; j < curves.Count; j++)//交差している部分のカーブを取得
                {
                    if (i != j)
                    {
                        Curve curve0 = curves[i];
                        Curve curve1 = curves[j];
                        var events = Intersection.CurveCurve(curve0, curve1, 0.001, 0.001);
                        foreach (var ievt in events)
                        {
                            if (ievt.IsPoint)
                            {
                                points.Add(ievt.PointA);
                            }
                        }
                    }
                }
                if (points.Count == 0)
                {
                    Curve curve = curves[i];
                    List<Point3d> cutPoints;
                    // With no crossing among the curves, both cut points must come from
                    // sectionCurves.
                    if (TryGetIntersectionPoints(curve, sectionCurves, out cutPoints) && cutPoints.Count >= 2)
                    {
                        Curve trimmedCurve = TrimCurveBetweenPoints(curve, cutPoints);//交点配置によるカットカーブ取得
                        trimmed.Add(trimmedCurve);
                    }
                }
                else if (points.Count == 1)
                {
                    Curve curve = curves[i];
                    List<Point3d> cutPoints = new List<Point3d>();
                    cutPoints.Add(points[0]);
                    List<Point3d> sectionPoints;
                    if (TryGetIntersectionPoints(curve, sectionCurves, out sectionPoints))
                    {
                        // The one crossing plus at least one section point always makes two or
                        // more, so this check passes whenever TryGetIntersectionPoints found
                        // anything.
                        cutPoints.AddRange(sectionPoints);
                        if (cutPoints.Count >= 2)
                        {
                            Curve trimmedCurve = TrimCurveBetweenPoints(curve, cutPoints);//交点配置によるカットカーブ取得
                            trimmed.Add(trimmedCurve);
                        }
                    }
                }
                else if (points.Count >= 2)
                {
                    Curve trimmedCurve = TrimCurveBetweenPoints(curves[i], points);//交点配置によるカットカーブ取得
                    trimmed.Add(trimmedCurve);
                }
            }
            return trimmed;
        }

        /// <summary>
        /// Cuts the curve between the given point nearest its start and the point nearest its end;
        /// any other points are ignored. For a line from x 0 to 100 with points at x 10, 60 and 90,
        /// it splits at 10 and 90 and returns the 10–90 piece. If no piece joins those two points
        /// within 0.1 in either direction, the whole curve is returned. Fewer than two points give
        /// null.
        /// </summary>
        static Curve TrimCurveBetweenPoints(Curve curve, List<Point3d> points)
        {
            Curve rtnclvs = null;
            if (points.Count >= 2)
            {
                Point3d ni0 = new Point3d();
                Point3d ni1 = new Point3d();
                // Both searches start at double.MaxValue so the first point always sets them. The
                // same point can win both searches.
                double ld0 = double.MaxValue;//差分最大値
                double ld1 = double.MaxValue;//差分最大値
                for (int i = 0; i < points.Count; i++)
                {
                    Point3d point = points[i];
                    double hs = point.DistanceTo(curve.PointAtStart);//始点と交点の距離
                    point = points[i];
                    double kx = point.DistanceTo(curve.PointAtEnd);//終点と交点の距離
                    if (hs < ld0)//差のが小さい
                    {
                        ld0 = hs;
                        ni0 = points[i];
                    }
                    if (kx < ld1)//差のが小さい
                    {
                        ld1 = kx;
                        ni1 = points[i];
                    }
                }
                List<Point3d> libpti = new List<Point3d>(2);//最大2つ
                libpti.Add(ni0);
                libpti.Add(ni1);
                // Each cut point is projected onto the curve by closest point, so points lying
                // slightly off the curve still cut it.
                List<Curve> cutdlidis = SplitCurveAtPoints(curve, libpti);//分割したカーブ
                bool logical0 = false;
                // A piece is accepted when its ends match the two cut points in either direction.
                // The continue after the first match skips only the reversed check for that piece;
                // if several pieces match, the last one wins.
                for (int i = 0; i < cutdlidis.Count; i++)
                {
                    Point3d poi0 = cutdlidis[i].PointAtStart;
                    if (poi0.DistanceTo(ni0) < 0.1)
                    {
                        poi0 = cutdlidis[i].PointAtEnd;
                        if (poi0.DistanceTo(ni1) < 0.1)
                        {
                            rtnclvs = cutdlidis[i];
                            logical0 = true;
                            continue;
                        }
                    }
                    poi0 = cutdlidis[i].PointAtStart;
                    if (poi0.DistanceTo(ni1) < 0.1)
                    {
                        poi0 = cutdlidis[i].PointAtEnd;
                        if (poi0.DistanceTo(ni0) < 0.1)
                        {
                            rtnclvs = cutdlidis[i];
                            logical0 = true;
                        }
                    }
                }
                if (logical0)
                {
                    return rtnclvs;
                }
                else
                {
                    return curve;//分割しない
                }
            }
            else
            {
                return rtnclvs;
            }
        }

        /// <summary>
        /// Projects each point onto the curve with ClosestPoint and splits at all those parameters
        /// in one call. A point far from the curve still cuts it at the spot nearest to it.
        /// </summary>
        public static List<Curve> SplitCurveAtPoints(Curve curve, List<Point3d> points)
        {
            List<Curve> pieces = new List<Curve>();//部分カーブ
            List<double> parameters = new List<double>();
            for (int i = 0; i < points.Count; i++)
            {
                double t;
                curve.ClosestPoint(points[i], out t);
                parameters.Add(t);
            }
            Curve[] split = curve.Split(parameters);
            pieces.AddRange(split);
            return pieces;
        }

        /// <summary>
        /// Collects every point crossing between curve and each entry of curves at tolerance 0.001,
        /// and reports whether any was found. Overlap events add nothing. The out list is always
        /// created, so callers receive an empty list rather than null when the result is false.
        /// </summary>
        bool TryGetIntersectionPoints(Curve curve, List<Curve> curves, out List<Point3d> points)//交差しているポイントを取得
        {//交差しているポイントを取得
            bool logical = false;
            points = new List<Point3d>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve other = curves[i];
                var events = Intersection.CurveCurve(curve, other, 0.001, 0.001);
                foreach (var ievt in events)
                {
                    if (ievt.IsPoint)
                    {
                        logical = true;
                        points.Add(ievt.PointA);
                    }
                }
            }
            return logical;
        }

        /// <summary>
        /// Splits every curve at the projections of all points and concatenates the pieces in input
        /// order. Each point is projected onto each curve, so a point near one curve still cuts
        /// another at whatever spot on it lies nearest.
        /// </summary>
        public static List<Curve> RebuildCurvesAtIntersections(List<Curve> curves, List<Point3d> points)//点の配列をカーブに適応して、カーブを分割する
        {//分割する
            List<Curve> pieces = new List<Curve>();//部分カーブ
            for (int i = 0; i < curves.Count; i++)
            {
                List<Curve> split = SplitCurveByParameters(curves[i], points);//分割する
                pieces.AddRange(split);
            }
            return pieces;
        }

        /// <summary>
        /// Performs the same projection and split as SplitCurveAtPoints for a single curve.
        /// </summary>
        public static List<Curve> SplitCurveByParameters(Curve curve, List<Point3d> points)//点の配列をカーブに適応して、カーブを分割する
        {
            List<Curve> pieces = new List<Curve>();//部分カーブ
            List<double> parameters = new List<double>();
            for (int i = 0; i < points.Count; i++)
            {
                double t;
                curve.ClosestPoint(points[i], out t);
                parameters.Add(t);
            }
            Curve[] split = curve.Split(parameters);
            pieces.AddRange(split);
            return pieces;
        }

        /// <summary>
        /// Splits the curve at the point normalizedLength of the way along its length and returns
        /// the longer piece. For example, 0.35 on a 100-unit curve gives pieces of 35 and 65, and
        /// the 65 piece is returned. Null is returned when the split yields fewer than two pieces.
        /// </summary>
        public Curve GetLongestSplitPiece(Curve curve, double normalizedLength)//指定の割合からどの範囲にあるカーブか
        {//0.35 = 35%の位置

            Curve cutcrvSlt = null;

            Point3d mdPt = curve.PointAtNormalizedLength(normalizedLength);
            double t;
            // NormalizedLengthParameter turns the length fraction into the curve parameter that
            // Split needs; on unevenly parameterised curves the two differ.
            curve.NormalizedLengthParameter(normalizedLength, out t);
            Curve[] pieces = curve.Split(t);//カーブを切る
            if (pieces.Length > 1)//長さがあれば
            {
                List<Curve> lstcrvSlt = new List<Curve>(pieces);
                // Sorting by descending length puts the longer piece first.
                lstcrvSlt.Sort((s1, s2) => s2.GetLength().CompareTo(s1.GetLength()));//長い順に並び変える
                cutcrvSlt = lstcrvSlt[0];
            }
            return cutcrvSlt;
        }

        /// <summary>
        /// Cuts the brep with a vertical wall raised from the curve and keeps the piece with the
        /// largest area. The wall is the curve extended 500 units at both ends, lowered 10 and
        /// extruded 4000 upward, so it spans z−10 to z+3990 relative to the curve. The extension
        /// lets it reach past brep edges near the curve's ends. If no split occurs, the input brep
        /// is returned.
        /// </summary>
        public Brep TrimBrepWithCurve(Brep brep, Curve curve)//交差しあっているサーフェイスを残す
        {
            Brep r = null;
            Curve cutterCurve = curve.DuplicateCurve().Extend(CurveEnd.Both, 500, CurveExtensionStyle.Line);
            cutterCurve.Translate(0, 0, -10);//交点が出るように低い位置に移動
            Brep cutter = Surface.CreateExtrusion(cutterCurve, new Vector3d(0, 0, 4000)).ToBrep();
            Brep[] pieces = brep.Split(cutter, 0.001);
            // Starting at double.MinValue lets the first piece set the maximum. Pieces of equal
            // area keep the earlier one, because the comparison is strict.
            double lastsf = double.MinValue;
            int defaultint = 0;
            if (pieces.Length > 0)
            {
                for (int i = 0; i < pieces.Length; i++)
                {
                    double brpsf = pieces[i].GetArea();
                    if (brpsf > lastsf)
                    {
                        lastsf = brpsf;
                        defaultint = i;
                    }
                }
                r = pieces[defaultint];
            }
            else
            {
                r = brep;//処理ができなければそもそもの値を戻しておきます。
            }
            return r;
        }

        /// <summary>
        /// Uses the same wall cut as TrimBrepWithCurve, but lowered 1000, so it spans z−1000 to
        /// z+3000. It keeps the piece whose bounding box reaches lowest in Y.
        /// </summary>
        public Brep TrimBrepWithCurveAlongY(Brep brep, Curve curve)//最も低い位置のブレプを取得
        {
            Brep r = null;
            Curve cutterCurve = curve.DuplicateCurve().Extend(CurveEnd.Both, 500, CurveExtensionStyle.Line);
            cutterCurve.Translate(0, 0, -1000);//交点が出るように低い位置に移動
            Brep cutter = Surface.CreateExtrusion(cutterCurve, new Vector3d(0, 0, 4000)).ToBrep();
            Brep[] pieces = brep.Split(cutter, 0.001);
            if (pieces.Length > 0)
            {
                List<Brep> sortedPieces = new List<Brep>(pieces);
                // GetBoundingBox(true) computes an accurate box; sorting by ascending Min.Y puts
                // the piece extending furthest toward negative Y first.
                sortedPieces.Sort((s1, s2) => s1.GetBoundingBox(true).Min.Y.CompareTo(s2.GetBoundingBox(true).Min.Y));//y座標が小さい順から並び変える
                r = sortedPieces[0];//一番低いやつ
            }
            else
            {
                r = brep;//処理ができなければそもそもの値を戻しておきます。
            }

            return r;
        }

        /// <summary>
        /// Cuts only with an open curve; a null or closed curve returns the brep unchanged. The
        /// wall is built as in TrimBrepWithCurve, spanning z−10 to z+3990. The piece whose
        /// bounding-box centre has the largest X is kept, and an invalid result falls back to the
        /// input brep.
        /// </summary>
        public Brep TrimBrepWithOpenCurve(Brep brep, Curve curve)//交差しあっているサーフェイスを残す
        {
            if (curve != null)//交差しあっているサーフェイスを残す
            {
                Brep r = null;
                Curve cutterCurve = curve.DuplicateCurve();
                if (cutterCurve.IsClosed != true)
                {
                    cutterCurve = cutterCurve.Extend(CurveEnd.Both, 500, CurveExtensionStyle.Line);
                    cutterCurve.Translate(0, 0, -10);//交点が出るように低い位置に移動
                    Brep cutter = Surface.CreateExtrusion(cutterCurve, new Vector3d(0, 0, 4000)).ToBrep();
                    Brep[] pieces = brep.Split(cutter, 0.001);
                    if (pieces.Length > 0)
                    {
                        List<Brep> sortedPieces = new List<Brep>(pieces);
                        // Sorting by descending centre X puts the piece lying furthest toward
                        // positive X first.
                        sortedPieces.Sort((s1, s2) => s2.GetBoundingBox(true).Center.X.CompareTo(s1.GetBoundingBox(true).Center.X));//中心のx座標が大きい順に並び変える、右から左の順序
                        r = sortedPieces[0];//最初の値を返す
                    }
                    else
                    {
                        r = brep;//処理ができなければそもそもの値を戻しておきます。
                    }
                    // A split piece that fails IsValid is not returned; the caller receives the
                    // unsplit brep instead.
                    if (r.IsValid)
                    {
                        return r;
                    }
                    else
                    {
                        return brep;
                    }
                }
                else
                {
                    return brep;
                }
            }
            else
            {
                return brep;
            }
        }

        /// <summary>
        /// Lowers the wall by 2000, so it spans z−2000 to z+2000 around the curve, and keeps the
        /// piece whose bounding-box centre has the largest X. A null curve or no split returns the
        /// input brep. The result's validity is not checked here.
        /// </summary>
        public Brep TrimBrepWithDeepCurve(Brep brep, Curve curve)//交差しあっているサーフェイスを残す
        {
            if (curve != null)//交差しあっているサーフェイスを残す
            {
                Brep r = null;
                Curve cutterCurve = curve.DuplicateCurve().Extend(CurveEnd.Both, 500, CurveExtensionStyle.Line);
                cutterCurve.Translate(0, 0, -2000);//交点が出るように低い位置に移動
                Brep cutter = Surface.CreateExtrusion(cutterCurve, new Vector3d(0, 0, 4000)).ToBrep();
                Brep[] pieces = brep.Split(cutter, 0.001);
                if (pieces.Length > 0)
                {
                    List<Brep> sortedPieces = new List<Brep>(pieces);
                    sortedPieces.Sort((s1, s2) => s2.GetBoundingBox(true).Center.X.CompareTo(s1.GetBoundingBox(true).Center.X));//中心のx座標が大きい順から並び変える、右から左
                    r = sortedPieces[0];
                }
                else
                {
                    r = brep;//処理ができなければそもそもの値を戻しておきます。
                }
                return r;
            }
            else
            {
                return brep;
            }
        }

        /// <summary>
        /// Splits the brep by the curve itself rather than by a raised wall, using Brep.Split with
        /// a curve list at tolerance 0.001. It keeps the piece whose bounding-box centre has the
        /// smallest X; a null curve or no split returns the input.
        /// </summary>
        public Brep SplitBrepWithCurve(Brep brep, Curve curve)//交差しあっているサーフェイスを残す
        {
            if (curve != null)//交差しあっているサーフェイスを残す
            {
                Brep r = null;
                Curve cutterCurve = curve.DuplicateCurve();
                Brep[] pieces = brep.Split(new List<Curve>() { cutterCurve }, 0.001);
                if (pieces.Length > 0)
                {
                    List<Brep> sortedPieces = new List<Brep>(pieces);
                    sortedPieces.Sort((s1, s2) => s1.GetBoundingBox(true).Center.X.CompareTo(s2.GetBoundingBox(true).Center.X));//中心のx座標が小さい順に並び変える、左から右の順序
                    r = sortedPieces[0];
                }
                else
                {
                    r = brep;//処理ができなければそもそもの値を戻しておきます。
                }
                return r;
            }
            else
            {
                return brep;
            }
        }
        #endregion
        #region Public Output note
        /// <summary>
        /// Adds one brep to the active document in the given colour and redraws the views. A layer
        /// is set only when param differs from the StringTable2 entry it is compared with and a
        /// layer of that name exists; otherwise the attributes keep their default layer index. A
        /// null brep adds nothing, but the views still redraw.
        /// </summary>
        protected void DrawBrep(System.Drawing.Color items, Brep brep, string param = "")//ノート出力
        {
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            // ColorFromObject makes the display use ObjectColor rather than the layer's colour.
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                // FindName returns null for an unknown name, which leaves the layer index
                // untouched instead of failing.
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            Rhino.Geometry.Brep output = brep;//経由をして出力カーブを明示する

            AddToDocument(rhino_doc, ObjAttr, output);

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// The AddToDocument overloads pass over null geometry, so a null entry in a list is
        /// skipped rather than added or thrown on.
        /// </summary>
        private static void AddToDocument(RhinoDoc doc, Rhino.DocObjects.ObjectAttributes attributes, Brep brep)
        {
            if (brep != null)
            {
                doc.Objects.Add(brep, attributes);
            }
        }

        private static void AddToDocument(RhinoDoc doc, Rhino.DocObjects.ObjectAttributes attributes, Curve curve)
        {
            if (curve != null)
            {
                doc.Objects.Add(curve, attributes);
            }
        }

        private void AddToDocument(RhinoDoc doc, Rhino.DocObjects.ObjectAttributes attributes, Mesh mesh)
        {
            if (mesh != null)
            {
                doc.Objects.Add(mesh, attributes);
            }
        }

        /// <summary>
        /// Adds every mesh with one shared set of attributes and redraws once at the end. A null or
        /// empty list returns before the document is touched.
        /// </summary>
        protected void DrawBreps(System.Drawing.Color items, List<Mesh> meshes, string param = "")
        {
            if (meshes == null)
            {
                return;
            }
            if (meshes.Count == 0)
            {
                return;
            }
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            for (int i = 0; i < meshes.Count; i++)
            {
                Mesh mesh = meshes[i];//経由をして出力カーブを明示する
                this.AddToDocument(rhino_doc, ObjAttr, mesh);
            }

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// Adds every brep with one shared set of attributes, skipping null entries, and redraws
        /// once at the end.
        /// </summary>
        protected void DrawBreps(System.Drawing.Color items, List<Brep> breps, string param = "")
        {
            if (breps == null)
            {
                return;
            }
            if (breps.Count == 0)
            {
                return;
            }
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes(); ObjAttr.ObjectColor = items; ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            for (int i = 0; i < breps.Count; i++)
            {
                Brep brep = breps[i];//経由をして出力カーブを明示する
                AddToDocument(rhino_doc, ObjAttr, brep);
            }

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// Draws each network that produced at least one joined brep: its first joined brep in the
        /// given colour, its naked edges in red, its Points in blue and its Anchors in light green,
        /// all on layerName. Networks without a joined brep add nothing, not even their points.
        /// </summary>
        public void DrawBreps(System.Drawing.Color items, List<CurveNetworkBuilder> networks, string layerName = "")
        {
            List<Brep> breps = new List<Brep>();
            List<Curve> nakedEdges = new List<Curve>();
            List<Point3d> pis = new List<Point3d>();
            List<Point3d> pis0 = new List<Point3d>();
            for (int i = 0; i < networks.Count; i++)
            {
                if (networks[i].JoinedBreps.Count > 0)
                {
                    breps.Add(networks[i].JoinedBreps[0]);
                    nakedEdges.AddRange(networks[i].NakedEdges);
                    pis0.AddRange(networks[i].Points);
                    pis.AddRange(networks[i].Anchors);
                }
            }
            // Each of the four calls adds its own objects and redraws separately, and an empty
            // list returns early without a redraw.
            DrawBreps(items, breps, layerName);
            DrawBreps(System.Drawing.Color.Red, nakedEdges, layerName);
            DrawBreps(System.Drawing.Color.Blue, pis0, layerName);
            DrawBreps(System.Drawing.Color.LightGreen, pis, layerName);
        }

        /// <summary>
        /// Adds a single point object, using the same colour and layer rules as DrawBrep, and
        /// redraws.
        /// </summary>
        protected void DrawPoint(System.Drawing.Color items, Point3d point, string param = "")//ノート出力
        {
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            Point3d output = point;//経由をして出力カーブを明示する
            rhino_doc.Objects.AddPoint(output, ObjAttr);

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// Adds every point with one shared set of attributes and redraws once. A null or empty
        /// list does nothing.
        /// </summary>
        protected void DrawBreps(System.Drawing.Color items, List<Point3d> points, string param = "")
        {
            if (points == null)
            {
                return;
            }
            if (points.Count == 0)
            {
                return;
            }
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            for (int i = 0; i < points.Count; i++)
            {
                Point3d point = points[i];//経由をして出力カーブを明示する
                rhino_doc.Objects.AddPoint(point, ObjAttr);
            }

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// Static counterpart of DrawBrep for one curve: same attribute and layer rules, with a
        /// null curve skipped and a redraw afterwards.
        /// </summary>
        protected static void DrawCurve(System.Drawing.Color items, Curve curve, string param = "")//ノート出力
        {
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            Curve output = curve;//経由をして出力カーブを明示する
            AddToDocument(rhino_doc, ObjAttr, output);

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();
        }

        /// <summary>
        /// Adds every non-null curve with one shared set of attributes and redraws once. DrawArrow
        /// sends its three arrow lines through here.
        /// </summary>
        protected void DrawBreps(System.Drawing.Color items, List<Curve> curves, string param = "")
        {
            if (curves == null)
            {
                return;
            }
            if (curves.Count == 0)
            {
                return;
            }
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];//経由をして出力カーブを明示する
                AddToDocument(rhino_doc, ObjAttr, curve);
            }

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();

        }

        /// <summary>
        /// Turns each label into a TextEntity on a plane through its origin, facing along the
        /// normal from the label's Orientation. The entity uses the document's current dimension
        /// style, with an override setting the text height to label.Height and the scale to 1.
        /// Colour comes from each label, and the layer rule matches the draw methods. A null or
        /// empty list does nothing; the views redraw once after all labels.
        /// </summary>
        protected void DrawTextEntities(List<TextLabel> tit, string param = "")
        {
            if (tit == null || tit.Count == 0)
            {
                return;
            }

            RhinoDoc io_doc = Rhino.RhinoDoc.ActiveDoc;

            foreach (var label in tit)
            {
                var te = new TextEntity();
                te.PlainText = label.Text;
                // Plane(origin, normal) chooses its own in-plane X and Y axes, so only the facing
                // direction is set from the label, not the text's rotation within that plane.
                te.Plane = new Plane(label.Origin, label.Orientation().Normal);
                te.TextHeight = label.Height;

                // Style
                var style = io_doc.DimStyles.Current;
                te.DimensionStyleId = style.Id;

                // The override carries label.Height into the entity's own style, and
                // DimensionScale 1 leaves that height unscaled.
                DimensionStyle ds = new DimensionStyle();
                ds.TextHeight = label.Height;
                ds.DimensionScale = 1.0;
                te.SetOverrideDimStyle(ds);

                ObjectAttributes attrib = new ObjectAttributes();
                attrib.ObjectColor = label.Color;
                attrib.ColorSource = ObjectColorSource.ColorFromObject;

                if (param != StringTable2.GetString102())
                {
                    Layer layer = io_doc.Layers.FindName(param);
                    if (layer != null)
                        attrib.LayerIndex = layer.Index;
                }

                io_doc.Objects.AddText(te, attrib);
            }
            io_doc.Views.Redraw();
        }

        /// <summary>
        /// PolylineCurve variant of the curve list overload: each entry goes to the Curve
        /// AddToDocument, and the views redraw once.
        /// </summary>
        protected void DrawBreps(System.Drawing.Color items, List<PolylineCurve> curves, string param = "")
        {
            if (curves == null)
            {
                return;
            }
            if (curves.Count == 0)
            {
                return;
            }
            // Obtain the active Rhino document
            RhinoDoc rhino_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes(); ObjAttr.ObjectColor = items; ObjAttr.WireDensity = -1;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤーの有無
            if (param != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = rhino_doc.Layers.FindName(param);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }
            // Add the geometry to the Rhino document
            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];//経由をして出力カーブを明示する
                AddToDocument(rhino_doc, ObjAttr, curve);
            }

            // Redraw Rhino's views
            rhino_doc.Views.Redraw();

        }

        /// <summary>
        /// Draws one arrow per vector, starting at the matching point, with the vector unitised so
        /// that every arrow is vectlength long. Lists of different sizes draw nothing. The layer
        /// argument is the same StringTable2 entry the draw methods compare against, so no layer
        /// lookup takes place.
        /// </summary>
        public void DrawVectorsAtPoints(System.Drawing.Color items, List<Vector3d> vectccs, List<Point3d> vectpts, double vectlength)
        {
            if (vectccs.Count != vectpts.Count)
            {
                return;
            }
            for (int i = 0; i < vectccs.Count; i++)
            {

                DrawArrow(vectccs[i], vectpts[i], vectlength, items, StringTable2.GetString102(), true);
            }
        }

        /// <summary>
        /// Draws a length-by-length square face in each plane. A Rectangle3d built from a plane and
        /// two sizes starts at the plane origin and runs along its X and Y axes, so the origin is a
        /// corner, not the centre. Each square goes through DrawBrep to the layer named by
        /// StringTable2.GetString416, with one redraw per plane.
        /// </summary>
        public void DrawPlaneRectangles(System.Drawing.Color items, List<Plane> tps, double length = 200)
        {
            for (int i = 0; i < tps.Count; i++)
            {
                Plane cPln = tps[i];
                Rectangle3d rectSqr = new Rectangle3d(cPln, length, length);
                Brep rctArea = Brep.CreateFromCornerPoints(rectSqr.Corner(0), rectSqr.Corner(1), rectSqr.Corner(2), rectSqr.Corner(3), 0.1);
                //矩形をレイヤーに出力
                DrawBrep(items, rctArea, StringTable2.GetString416());
            }
        }

        /// <summary>
        /// Draws a three-line arrow: a shaft from linePointOrigin along the direction for length
        /// units, and two head lines from the tip back to points on either side of the shaft. With
        /// length 100, the head is 12 deep and reaches 4.8 to each side.
        /// </summary>
        public void DrawArrow(Vector3d normalVectorPerpendicularToLine, Point3d linePointOrigin, double length, System.Drawing.Color colour, string layername = "", bool unitize = true)
        {
            Vector3d normal = new Vector3d(normalVectorPerpendicularToLine);
            if (unitize)//正規化（単位化）
            {
                normal.Unitize();
            }
            // With unitize true the tip lies exactly length away; with false, the vector's own
            // magnitude also scales the shaft.
            Point3d end = linePointOrigin + normal * length;//終点を求める
            LineCurve sen = new LineCurve(linePointOrigin, end);//中線
            double edgeLength = length * 0.12;
            Vector3d initialSideDirection;
            // The side direction is the cross product with world Z. When the direction lies within
            // about 26° of vertical (|Z| at least 0.9 for a unit vector), world X is used instead,
            // because the cross product with Z shrinks toward zero there. With unitize false, the
            // test reads the unscaled Z.
            if (Math.Abs(normal.Z) < 0.9)
            {
                initialSideDirection = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
            }
            else
            {
                initialSideDirection = Vector3d.CrossProduct(normal, Vector3d.XAxis);
            }
            initialSideDirection.Unitize();//正規化（単位化）
            // The centre of the head's base sits one head depth, 12% of length, back from the tip
            // along the shaft.
            Point3d cApex = end - normal * (edgeLength);//矢印の中心位置
            Point3d cSide1 = cApex + (initialSideDirection * edgeLength * 0.4);
            Point3d cSide2 = cApex - (initialSideDirection * edgeLength * 0.4);
            LineCurve cLine0 = new LineCurve(end, cSide1);
            LineCurve cLine1 = new LineCurve(end, cSide2);
            List<Curve> cCrvs = new List<Curve>()//ベクトル表示を出力する
            {
                sen,
                cLine0,
                cLine1
            };
            DrawBreps(colour, cCrvs, layername);
        }

        /// <summary>
        /// Replaces a recorded set of objects. GUIDs stored under the document-string section param
        /// are read and their objects deleted. The new non-null curves are then added with the
        /// colour, WireDensity param2 and the optional layer param1. Their GUIDs are saved back
        /// under param with keys made of param0 plus the index, so a repeated call with the same
        /// param swaps the old set for the new one instead of piling up copies.
        /// </summary>
        protected void AddBrepsToLayer(System.Drawing.Color items, string param, string param0, List<PolylineCurve> curves, string param1 = "", int param2 = -1)
        {
            RhinoDoc io_doc = Rhino.RhinoDoc.ActiveDoc;

            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = param2;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤー有無
            if (param1 != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = io_doc.Layers.FindName(param1);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }

            //delete-uuidobjects-stringobjects
            List<Guid> lidelGuid;
            // Old objects are removed before the new ones are added, so afterwards only the new
            // GUIDs are recorded under param.
            lidelGuid = GetGuidsFromStrings(param);
            if (lidelGuid.Count > 0)
            {
                DeleteObjects(lidelGuid);
            }

            lidelGuid = new List<Guid>();
            for (int i = 0; i < curves.Count; i++)
            {
                PolylineCurve curve = curves[i];
                if (curve != null)
                {
                    // Add the geometry to the Rhino document
                    Guid curveGuid = io_doc.Objects.Add(curve, ObjAttr);
                    lidelGuid.Add(curveGuid);
                }
            }
            // Saving clears the section first, so an empty curve list leaves param with no entries
            // at all.
            SaveGuidsToStrings(lidelGuid, param, param0);

            // Redraw Rhino's views
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Point variant of the same replace-and-record cycle. Every point is added, because
        /// Point3d values are structs and cannot be null.
        /// </summary>
        protected void AddBrepsToLayer(System.Drawing.Color items, string param, string param0, List<Point3d> points, string param1 = "", int param2 = -1)
        {
            //Point3d
            RhinoDoc io_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = param2;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤー有無
            if (param1 != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = io_doc.Layers.FindName(param1);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }


            //delete-uuidobjects-stringobjects
            List<Guid> lidelGuid;
            lidelGuid = GetGuidsFromStrings(param);
            if (lidelGuid.Count > 0)
            {
                DeleteObjects(lidelGuid);
            }


            lidelGuid = new List<Guid>();
            for (int i = 0; i < points.Count; i++)
            {
                Point3d point = points[i];
                // Add the geometry to the Rhino document
                Guid curveGuid = io_doc.Objects.AddPoint(point, ObjAttr);
                lidelGuid.Add(curveGuid);
            }
            SaveGuidsToStrings(lidelGuid, param, param0);

            // Redraw Rhino's views
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Curve variant of the replace-and-record cycle. Unlike the other overloads, it ends
        /// without redrawing the views.
        /// </summary>
        protected void AddBrepsToLayer(System.Drawing.Color items, string param, string param0, List<Curve> curves, string param1 = "", int param2 = -1)
        {
            //Curve
            RhinoDoc io_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = param2;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤー有無
            if (param1 != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = io_doc.Layers.FindName(param1);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }


            //delete-uuidobjects-stringobjects
            List<Guid> lidelGuid;
            lidelGuid = GetGuidsFromStrings(param);
            if (lidelGuid.Count > 0)
            {
                DeleteObjects(lidelGuid);
            }


            lidelGuid = new List<Guid>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];
                if (curve != null)
                {
                    // Add the geometry to the Rhino document
                    Guid curveGuid = io_doc.Objects.Add(curve, ObjAttr);
                    lidelGuid.Add(curveGuid);
                }
            }
            SaveGuidsToStrings(lidelGuid, param, param0);
        }

        /// <summary>
        /// Brep variant of the replace-and-record cycle: null breps are skipped, and the views
        /// redraw at the end.
        /// </summary>
        protected void AddBrepsToLayer(System.Drawing.Color items, string param, string param0, List<Brep> breps, string param1 = "", int param2 = -1)
        {
            //Brep
            RhinoDoc io_doc = Rhino.RhinoDoc.ActiveDoc;

            // Create an ObjectAttributes for the output
            Rhino.DocObjects.ObjectAttributes ObjAttr = new Rhino.DocObjects.ObjectAttributes();
            ObjAttr.ObjectColor = items;
            ObjAttr.WireDensity = param2;
            ObjAttr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            //レイヤー有無
            if (param1 != StringTable2.GetString102())
            {
                Rhino.DocObjects.Layer paraparam0 = io_doc.Layers.FindName(param1);
                if (paraparam0 != null)
                    ObjAttr.LayerIndex = paraparam0.Index;
            }


            //delete-uuidobjects-stringobjects
            List<Guid> lidelGuid;
            lidelGuid = GetGuidsFromStrings(param);
            if (lidelGuid.Count > 0)
            {
                DeleteObjects(lidelGuid);
            }


            //breps-uuidobjects-stringobjects
            lidelGuid = new List<Guid>();
            for (int i = 0; i < breps.Count; i++)
            {
                Brep brep = breps[i];
                if (brep != null)
                {
                    // Add the geometry to the Rhino document
                    Guid curveGuid = io_doc.Objects.Add(brep, ObjAttr);
                    lidelGuid.Add(curveGuid);
                }
            }
            SaveGuidsToStrings(lidelGuid, param, param0);

            // Redraw Rhino's views
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Reads every entry in the document-string section param and parses each value as a Guid.
        /// Values that fail to parse are skipped silently, and a missing document or an empty
        /// section gives an empty list.
        /// </summary>
        public List<Guid> GetGuidsFromStrings(string param)//保管されているguidを取得する
        {
            RhinoDoc rhino_doc = RhinoDoc.ActiveDoc;
            List<Guid> llGuid = new List<System.Guid>();
            if (rhino_doc != null)
            {
                string[] strval = rhino_doc.Strings.GetEntryNames(param);
                if (strval.Length > 0)
                {
                    for (int tmpi = 0; tmpi < strval.Length; tmpi++)
                    {
                        // Entry names are listed first, and each value is then fetched by its
                        // name; only the values matter to the result.
                        string strguid = rhino_doc.Strings.GetValue(param, strval[tmpi]);
                        try
                        {
                            llGuid.Add(Guid.Parse(strguid));
                        }
                        catch
                        {
                        }
                    }//end for
                }//end if
            }
            return llGuid;
        }
        #endregion
        #region ラベル用の文字列


        /// <summary>
        /// Deletes every object whose layer index matches the named layer and returns the number of
        /// successful deletions. A missing document, an empty name or an unknown layer returns 0.
        /// Objects on sublayers carry other layer indices and are not touched, and the views are
        /// not redrawn.
        /// </summary>
        public static int DeleteObjectsOnLayer(string layerName)
        {
            RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrEmpty(layerName)) return 0;

            // 対象レイヤー
            var layer = doc.Layers.FindName(layerName);
            if (layer == null)
            {
                return 0;
            }

            // 対象レイヤーのオブジェクトIDを集める
            var ids = new List<Guid>();
            // IDs are gathered first and deleted in a second loop, so the object table is not
            // modified while it is being enumerated.
            foreach (var rh in doc.Objects)
            {
                if (rh == null) continue;
                if (rh.Attributes.LayerIndex != layer.Index) continue;
                ids.Add(rh.Id);
            }

            // 表示してロック解除してから削除
            int count = 0;
            foreach (var id in ids)
            {
                // Each object is shown and unlocked before Delete, so hidden or locked objects on
                // the layer are removed too. Only deletions that report success are counted.
                doc.Objects.Show(id, true);
                doc.Objects.Unlock(id, true);
                if (doc.Objects.Delete(id, true)) count++;
            }

            // 再描画は呼び出し側でしてもらう
            return count;
        }
        /// <summary>
        /// Shows each recorded object and deletes it quietly. Unlike DeleteObjectsOnLayer, it does
        /// not unlock objects first and does not check the result of Delete.
        /// </summary>
        private void DeleteObjects(List<Guid> items)
        {
            RhinoDoc rhino_doc = RhinoDoc.ActiveDoc;
            for (int tmpi = 0; tmpi < items.Count; tmpi++)
            {
                rhino_doc.Objects.Show(items[tmpi], true);
                rhino_doc.Objects.Delete(items[tmpi], true);
            }
        }

        /// <summary>
        /// Clears the section param before writing, so entries from a longer earlier list cannot
        /// remain. After five GUIDs were stored and then three, the keys for indices 3 and 4 would
        /// otherwise still point at deleted objects. Keys are param0 followed by the index; for
        /// example, param0 roof gives roof0, roof1 and roof2.
        /// </summary>
        public void SaveGuidsToStrings(List<Guid> lidelGuid, string param, string param0)
        {
            RhinoDoc rhino_doc = RhinoDoc.ActiveDoc;
            ClearStrings(param);//paramの値を削除

            //ドキュメントに格納
            if (lidelGuid.Count > 0)
            {
                for (int tmpi = 0; tmpi < lidelGuid.Count; tmpi++)
                {
                    string tmps = param0 + tmpi.ToString();
                    rhino_doc.Strings.SetString(param, tmps, lidelGuid[tmpi].ToString());
                }
            }//end if
        }

        /// <summary>
        /// Removes every entry of the section param from the document strings, one named entry at a
        /// time.
        /// </summary>
        private void ClearStrings(string param)
        {
            RhinoDoc rhino_doc = RhinoDoc.ActiveDoc;
            //既存の値を削除
            string[] strval = rhino_doc.Strings.GetEntryNames(param);
            if (strval.Length > 0)
            {
                for (int tmpi = 0; tmpi < strval.Length; tmpi++)
                {
                    rhino_doc.Strings.Delete(param, strval[tmpi]);
                }
            }
        }
        #endregion
        #region 点の移動
        /// <summary>
        /// Casts a segment from origin along dir multiplied by direction (for example −1 to flip
        /// it) and returns the first intersection with the curve at tolerance 0.1. The segment ends
        /// at origin plus that vector, so the length of dir sets the search reach. With no hit, the
        /// fixed point (−100000, −100000, −100000) is returned.
        /// </summary>
        protected Point3d IntersectCurveWithRay(Curve curve, Point3d origin, Vector3d dir, int direction)
        {
            dir = dir * direction;
            Point3d rtnpt;
            Vector3d move = dir;
            Line line = new Line(origin, move);
            var events = Intersection.CurveLine(curve, line, 0.1, 0.1);
            if (events != null && events.Count != 0)
            {
                rtnpt = events[0].PointA;
            }
            else
            {
                rtnpt = new Point3d(-100000, -100000, -100000);
            }
            return rtnpt;
        }

        /// <summary>
        /// Intersects two lines, each given by a point and a direction. Intersection.LineLine in
        /// this form treats the lines as unbounded, so the −100 scale only sets the
        /// parameterisation. The point returned lies on the first line; for skew lines it is the
        /// closest approach, not a shared point. Parallel lines return (0,0,0).
        /// </summary>
        public Point3d LineIntersectionPoint(Point3d orgPoint, Vector3d orgDirection, Point3d mbrPoint, Vector3d mbrDirction)
        {
            Line orgLine = new Line(orgPoint, orgDirection * -100);
            Line mbrLine = new Line(mbrPoint, mbrDirction * -100);
            double orgLineParam, mbrLineParam;
            if (!Intersection.LineLine(orgLine, mbrLine, out orgLineParam, out mbrLineParam))
                return new Point3d(0, 0, 0);

            Point3d rtnPoint = orgLine.PointAt(orgLineParam);
            Point3d mPntAt = mbrLine.PointAt(mbrLineParam);

            return rtnPoint;
        }

        /// <summary>
        /// Performs the same computation as LineIntersectionPoint, but sets logical to true only
        /// when LineLine succeeds. This lets a real result at the origin be told apart from
        /// parallel lines.
        /// </summary>
        public Point3d TryLineIntersectionPoint(Point3d orgPoint, Vector3d orgDirection, Point3d mbrPoint, Vector3d mbrDirction, out bool logical)//ナナメ交点
        {
            logical = false;
            Line orgLine = new Line(orgPoint, orgDirection * -100);
            Line mbrLine = new Line(mbrPoint, mbrDirction * -100);
            double orgLineParam, mbrLineParam;
            if (!Intersection.LineLine(orgLine, mbrLine, out orgLineParam, out mbrLineParam))
                return new Point3d(0, 0, 0);

            Point3d rtnPoint = orgLine.PointAt(orgLineParam);
            Point3d mPntAt = mbrLine.PointAt(mbrLineParam);

            logical = true;

            return rtnPoint;
        }
        #endregion

        #region 回転行列
        /// <summary>
        /// Rotates a chain of points joint by joint. Angle k, in degrees, turns every point after
        /// joint k about that joint, and the turns accumulate down the chain. The first turn uses
        /// rotaXis; each later turn uses the original segment leading into its joint, rotated −90°
        /// about world Z, so a segment along (1,0,0) gives the axis (0,−1,0). The method needs
        /// exactly one more point than angles.
        /// </summary>
        protected List<Point3d> RotatePointsByAngles(List<Point3d> tletdots, List<double> libslli, Vector3d rotaXis)
        {
            List<Point3d> libptrl = new List<Point3d>();
            bool logical = false;
            for (int tmpi = 0; tmpi < libslli.Count; tmpi++)
            {
                // Any non-zero angle enables rotation. An all-zero or empty angle list returns the
                // input list object itself, not a copy.
                if (libslli[tmpi] != 0)
                {
                    logical = true;
                }
            }
            if (logical)
            {
                List<Point3d> libtsd1 = new List<Point3d>(tletdots);//点群
                List<Point3d> libxtd = new List<Point3d>();//回転させた点群
                List<double> libdrgs2 = new List<double>(libslli);//度数
                // Example: points P0, P1, P2 with angles a and b. The first pass turns P1 and P2
                // by a about P0 and records P1′. The second turns P2′ by b about P1′ and records
                // P2″, giving P0, P1′, P2″. On a count mismatch, only P0 is returned.
                if (tletdots.Count == libslli.Count + 1)//点の数が度の数よりも1つ多い場合
                {
                    for (int tmpi = 0; tmpi < libslli.Count; tmpi++)
                    {
                        if (tmpi != 0)
                        {
                            rotaXis = tletdots[tmpi] - tletdots[tmpi - 1];
                            rotaXis.Rotate(-Math.PI / 2, new Vector3d(0, 0, 1));//90度回転
                        }
                        // Each call consumes the front point and the front angle of the working
                        // copies, so after k passes the pivot is the k-th point, already carrying
                        // all the earlier turns.
                        RotatePointsAroundFirstInPlace(libtsd1, libdrgs2, rotaXis);//回転
                        if (libtsd1.Count >= 1)
                        {
                            libxtd.Add(libtsd1[0]);
                        }
                    }
                }
                if (tletdots.Count > 0)
                {
                    // The first point is the first pivot and never moves, so it is placed at the
                    // front unchanged.
                    libxtd.Insert(0, tletdots[0]);
                }//始点のデータを最初へ

                libptrl = libxtd;//回転させた点群
            }
            else
            {
                libptrl = tletdots;
            }
            return libptrl;
        }

        /// <summary>
        /// Takes the first point as the pivot and the first angle, in degrees, and rotates every
        /// remaining point about vc1 through that pivot. The used point and angle are removed from
        /// both lists in place. The angle list must have an entry whenever the point list does.
        /// </summary>
        protected void RotatePointsAroundFirst(List<Point3d> libds1, List<double> libds2, Vector3d vc1)
        {
            if (libds1.Count > 0)
            {
                Point3d cpls = new Point3d(libds1[0]);
                double csls = libds2[0];
                libds1.RemoveAt(0); libds2.RemoveAt(0);
                for (int tmpi = 0; tmpi < libds1.Count; tmpi++)
                {
                    // Degrees become radians as π·a/180, so 90 gives π/2.
                    // Transform.Rotation(angle, axis, centre) turns counterclockwise about the
                    // axis by the right-hand rule.
                    Point3d pp = Transform.Rotation(Math.PI * csls / 180, vc1, cpls) * libds1[tmpi];

                    libds1[tmpi] = pp;
                }
            }
        }

        /// <summary>
        /// Produces the same accumulated joint rotation as RotatePointsByAngles, but every turn
        /// uses the single given axis rotaXis. The same count rule and the same all-zero shortcut
        /// apply.
        /// </summary>
        protected List<Point3d> RotatePointsSequentially(List<Point3d> tletdots, List<double> libslli, Vector3d rotaXis)
        {
            List<Point3d> libptrl = new List<Point3d>();
            bool logical = false;
            for (int tmpi = 0; tmpi < libslli.Count; tmpi++)
            {
                if (libslli[tmpi] != 0)
                {
                    logical = true;
                }
            }
            if (logical)
            {
                List<Point3d> libtsd1 = new List<Point3d>(tletdots);//点群
                List<Point3d> libxtd = new List<Point3d>();//回転させた点群
                List<double> libdrgs2 = new List<double>(libslli);//度数
                if (tletdots.Count == libslli.Count + 1)//点の数が度の数よりも1つ多い場合
                {
                    for (int tmpi = 0; tmpi < libslli.Count; tmpi++)
                    {
                        RotatePointsAroundFirstInPlace(libtsd1, libdrgs2, rotaXis);//回転
                        if (libtsd1.Count >= 1)
                        {
                            libxtd.Add(libtsd1[0]);
                        }
                    }
                }
                if (tletdots.Count > 0)
                {
                    libxtd.Insert(0, tletdots[0]);
                }
                libptrl = libxtd;//回転させた点群
            }
            else
            {
                libptrl = tletdots;
            }
            return libptrl;
        }

        /// <summary>
        /// Has the same body as RotatePointsAroundFirst. Both chain-rotation methods call this one
        /// for each step.
        /// </summary>
        protected void RotatePointsAroundFirstInPlace(List<Point3d> libds1, List<double> libds2, Vector3d vc1)
        {
            if (libds1.Count > 0)
            {
                Point3d cpls = new Point3d(libds1[0]);
                double csls = libds2[0];
                libds1.RemoveAt(0); libds2.RemoveAt(0);
                for (int tmpi = 0; tmpi < libds1.Count; tmpi++)
                {
                    Point3d pp = Transform.Rotation(Math.PI * csls / 180, vc1, cpls) * libds1[tmpi];

                    libds1[tmpi] = pp;
                }
            }
        }
        #endregion
        #region 鏡像
        /// <summary>
        /// Returns reflected copies of the points across plane. Point3d is a value type, so the
        /// input list is left unchanged.
        /// </summary>
        protected List<Point3d> MirrorBreps(List<Point3d> points, Plane plane)
        {
            List<Point3d> cpls = new List<Point3d>();

            for (int tmpi = 0; tmpi < points.Count; tmpi++)
            {
                var transform = Rhino.Geometry.Transform.Mirror(plane);

                Point3d bufferPoint = new Point3d(points[tmpi]);
                bufferPoint.Transform(transform);
                cpls.Add(bufferPoint);
            }
            return cpls;//点の配列なら
        }

        /// <summary>
        /// Reflects a duplicate of each curve across plane, so the caller's curves are not
        /// transformed.
        /// </summary>
        protected List<Curve> MirrorBreps(List<Curve> curves, Plane plane)
        {
            List<Curve> cplsc = new List<Curve>();

            for (int tmpi = 0; tmpi < curves.Count; tmpi++)
            {
                var transform = Rhino.Geometry.Transform.Mirror(plane);

                Curve bufferPoint = curves[tmpi].DuplicateCurve();
                bufferPoint.Transform(transform);
                cplsc.Add(bufferPoint);
            }
            return cplsc;//カーブの配列なら
        }

        /// <summary>
        /// Reflects a duplicate of each brep across plane, so the caller's breps are not
        /// transformed.
        /// </summary>
        protected List<Brep> MirrorBreps(List<Brep> breps, Plane plane)
        {
            List<Brep> cplsa = new List<Brep>();

            for (int tmpi = 0; tmpi < breps.Count; tmpi++)
            {
                var transform = Rhino.Geometry.Transform.Mirror(plane);

                Brep bufferPoint = breps[tmpi].DuplicateBrep();
                bufferPoint.Transform(transform);
                cplsa.Add(bufferPoint);
            }
            return cplsa;//ブレプの配列なら
        }

        /// <summary>
        /// Returns the original points followed by their mirror images. This point overload leaves
        /// the input list filled.
        /// </summary>
        protected List<Point3d> MirrorAndCombineBreps(Plane plane, List<Point3d> points)
        {
            List<Point3d> cpls = new List<Point3d>();
            List<Point3d> cplshd = MirrorBreps(points, plane);
            cpls.AddRange(points);//生成
            cpls.AddRange(cplshd);//同結
            return cpls;
        }

        protected List<Curve> MirrorAndCombineBreps(Plane plane, List<Curve> curves)
        {
            List<Curve> cplsc = new List<Curve>();
            List<Curve> cplshd = MirrorBreps(curves, plane);
            cplsc.AddRange(curves);
            cplsc.AddRange(cplshd);
            // The caller's list is emptied after its curves are copied, so the returned list is
            // the only one still holding both halves.
            curves.Clear();
            return cplsc;
        }

        protected List<Brep> MirrorAndCombineBreps(Plane plane, List<Brep> breps)
        {
            List<Brep> cplsa = new List<Brep>();
            List<Brep> cplshd = MirrorBreps(breps, plane);
            cplsa.AddRange(breps);
            cplsa.AddRange(cplshd);
            // As with the curve overload, the caller's brep list is emptied, and the returned list
            // holds the originals followed by their mirrors.
            breps.Clear();
            return cplsa;
        }

        /// <summary>
        /// Sorts the input list in place by midpoint X and returns polylines that all run left to
        /// right. Any polyline whose start lies right of its end is replaced by a new reversed
        /// PolylineCurve; the others pass through as the same objects. The reversed copy carries
        /// none of the original's user strings.
        /// </summary>
        protected List<PolylineCurve> OrientPolylines(List<PolylineCurve> libplc1)
        {
            List<PolylineCurve> libcis = new List<PolylineCurve>();
            libplc1.Sort((s1, s2) => s1.PointAtNormalizedLength(0.5).X.CompareTo(s2.PointAtNormalizedLength(0.5).X));//x座標が小さい順に並び変える、左から右の順序
            foreach (PolylineCurve ispolyline in libplc1)
            {
                ispolyline.Point(0);
                Point3d start = ispolyline.PointAtStart;
                if (ispolyline.PointAtStart.X > ispolyline.PointAtEnd.X)
                {
                    //反転させる
                    List<Point3d> iptis2 = new List<Point3d>();
                    for (int i = 0; i < ispolyline.PointCount; i++)
                    {
                        iptis2.Add(ispolyline.Point(i));
                    }
                    // Reversing the vertex list flips the direction while keeping every vertex.
                    iptis2.Reverse();
                    PolylineCurve lbde = new PolylineCurve(iptis2);
                    libcis.Add(lbde);
                }
                else
                {
                    libcis.Add(ispolyline);
                }
            }
            return libcis;
        }

        /// <summary>
        /// Sorts in place by midpoint X and reverses, in place, each curve whose start lies right
        /// of its end. The returned list therefore holds the caller's own curve objects, now
        /// running left to right.
        /// </summary>
        protected List<Curve> OrientCurves(List<Curve> curves)
        {
            List<Curve> oriented = new List<Curve>();
            curves.Sort((s1, s2) => s1.PointAtNormalizedLength(0.5).X.CompareTo(s2.PointAtNormalizedLength(0.5).X));//x座標が小さい順に並び変える、左から右の順序
            foreach (Curve cci in curves)
            {
                if (cci != null)
                {
                    if (cci.PointAtStart.X > cci.PointAtEnd.X)
                    {
                        cci.Reverse();
                    }
                }
                oriented.Add(cci);
            }
            return oriented;
        }
        #endregion
        #region 未分割カーブを取得する

        /// <summary>
        /// Reads the selection only when every selected object is a curve. Polylines are replaced
        /// by a straight LineCurve from their start to their end, other curves pass through, and
        /// libguid holds the matching object IDs in the same order.
        /// </summary>
        protected void GetSelectedCurves(out List<Curve> curves, out List<Guid> libguid)
        {
            ObjectType filter = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjectTypes();//選択オブジェクトタイプを取得
            curves = new List<Curve>();//返り値用リスト
            libguid = new List<Guid>();
            // GetSelectedObjectTypes combines the types of all selected objects, so equality with
            // Curve holds only when curves are the sole selected type. A mixed or empty selection
            // leaves both lists empty.
            if (filter == ObjectType.Curve)//選択タイプがCurveなら
            {
                IEnumerable<RhinoObject> iosumc = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false);//object。geometryリスト
                List<RhinoObject> ros = iosumc.ToList();
                int counttmp = ros.Count;
                foreach (RhinoObject ros1 in ros)
                {
                    Curve cci = ros1.Geometry as Curve;//受けとり変換
                    if (cci.IsPolyline())
                    {
                        // Only the two end points survive, so a bent polyline becomes its chord.
                        // For example, an L from (0,0) via (10,0) to (10,10) becomes the line from
                        // (0,0) to (10,10).
                        Curve polyline = new LineCurve(cci.PointAtStart, cci.PointAtEnd);//先頭と終端のみの直線
                        curves.Add(polyline);
                        libguid.Add(ros1.Id);
                    }
                    else
                    {
                        LineCurve line = ros1.Geometry as LineCurve;
                        if (line != null)
                        {
                            curves.Add(line);
                            libguid.Add(ros1.Id);
                        }
                        else
                        {
                            Curve crvs = ros1.Geometry as Curve;
                            curves.Add(crvs);
                            libguid.Add(ros1.Id);
                        }
                    }
                }
            }//endif
        }

        /// <summary>
        /// Looks up a curve by ID in the active document through a DocumentGeometrySource, then
        /// applies the GetCurveFromSource rules.
        /// </summary>
        protected Curve GetCurveById(Guid guidcis)
        {
            Curve crvs = null;
            DocumentGeometrySource rhinofunction_getplcr2d = new DocumentGeometrySource(Rhino.RhinoDoc.ActiveDoc);
            crvs = GetCurveFromSource(guidcis, rhinofunction_getplcr2d);
            return crvs;
        }

        /// <summary>
        /// Fetches the geometry for the ID from source. When found, it casts the geometry to Curve
        /// and tags it with a user string: the key is StringTable2.GetString418, and the value is
        /// the ColorToLabel text for the object's colour. The geometry must be a curve for the cast
        /// to succeed.
        /// </summary>
        protected Curve GetCurveFromSource(Guid guidcis, GeometrySource source)
        {
            Curve cplc = null;
            string strid = guidcis.ToString();
            // The ID's text is compared with two StringTable2 entries; a match skips the lookup,
            // and null is returned.
            if (strid != null && strid != StringTable2.GetString102() && strid != StringTable2.GetString417())//guidがnullならスキップ
            {
                Rhino.Geometry.GeometryBase geometry;
                Rhino.DocObjects.ObjectAttributes attributes;
                geometry = source.GetGeometry(guidcis, out attributes);//guidの物を拾ってくる
                if (geometry != null)
                {
                    cplc = (Curve)geometry;
                    System.Drawing.Color snatr = attributes.ObjectColor;
                    string snscs = ColorToLabel(snatr);
                    cplc.SetUserString(StringTable2.GetString418(), snscs);

                }//end if
            }//end if
            return cplc;
        }

        protected PolylineCurve GetPolylineById(Guid guidcis)
        {
            PolylineCurve polyline = null;
            DocumentGeometrySource rhinofunction_getplcr2d = new DocumentGeometrySource(Rhino.RhinoDoc.ActiveDoc);
            polyline = GetPolylineFromSource(guidcis, rhinofunction_getplcr2d);
            return polyline;
        }

        /// <summary>
        /// Returns the geometry as a PolylineCurve when it already is one. When that cast throws,
        /// the curve is approximated with ToPolyline instead. No colour user string is added in
        /// this method.
        /// </summary>
        protected PolylineCurve GetPolylineFromSource(Guid guidcis, GeometrySource source)
        {
            PolylineCurve polyline = null;
            string strid = guidcis.ToString();
            if (strid != null && strid != StringTable2.GetString102() && strid != StringTable2.GetString417())//guidがnullならスキップ
            {
                Rhino.Geometry.GeometryBase geometry;
                Rhino.DocObjects.ObjectAttributes attributes;
                geometry = source.GetGeometry(guidcis, out attributes);//guidの物を拾ってくる
                if (geometry != null)
                {
                    try
                    {
                        ((Rhino.Geometry.Curve)geometry).IsLinear();
                        // The cast to PolylineCurve throws for any other curve type, and the catch
                        // turns that case into a conversion.
                        polyline = (PolylineCurve)geometry;
                    }
                    catch
                    {
                        // The ToPolyline arguments are: main and sub segment counts 1, maximum
                        // angle π, chord length ratio 100, aspect ratio 0, tolerance 0.01, edge
                        // lengths from 1 to 1000000, and keepStartPoint true.
                        polyline = ((Curve)geometry).ToPolyline(1, 1, Math.PI, 100, 0, 0.01, 1, 1000000, true);
                    }
                }
            }
            return polyline;
        }

        /// <summary>
        /// Active-document entry point for GetPolylineOrCurveFromSource.
        /// </summary>
        protected PolylineCurve GetPolylineOrCurveById(Guid guidcis, out Curve CurveBuff)
        {
            DocumentGeometrySource Func_GetPolylineCurve = new DocumentGeometrySource(Rhino.RhinoDoc.ActiveDoc);
            return GetPolylineOrCurveFromSource(guidcis, Func_GetPolylineCurve, out CurveBuff);
        }

        /// <summary>
        /// Routes one stored curve either to the returned polyline or to CurveBuff. An actual
        /// PolylineCurve is returned as is. Otherwise, a curve with an exact NURBS form becomes a
        /// straight LineCurve between its ends in CurveBuff, a linear curve is converted with
        /// ToPolyline, and anything else goes to CurveBuff unchanged. Whichever result is set is
        /// tagged with the colour label.
        /// </summary>
        protected PolylineCurve GetPolylineOrCurveFromSource(Guid guidcis, GeometrySource Rhino_GetPolyline, out Curve CurveBuff)
        {
            CurveBuff = null;
            PolylineCurve polyline = null;
            string strid = guidcis.ToString();
            if (strid != null && strid != StringTable2.GetString102() && strid != StringTable2.GetString417())
            {
                Rhino.Geometry.GeometryBase geometry;
                Rhino.DocObjects.ObjectAttributes attributes;
                geometry = Rhino_GetPolyline.GetGeometry(guidcis, out attributes);//guidの物を拾ってくる
                if (geometry != null)
                {
                    try
                    {
                        ((Rhino.Geometry.Curve)geometry).IsLinear();

                        polyline = (PolylineCurve)geometry;
                    }
                    catch
                    {
                        Curve crv = ((Rhino.Geometry.Curve)geometry);
                        // HasNurbsForm returns 0 when there is no NURBS form, 1 for an exact one
                        // and 2 for an approximate one; only 1 takes this straight-line branch.
                        if (crv.HasNurbsForm() == 1)
                        {
                            LineCurve line = new LineCurve(crv.PointAtStart, crv.PointAtEnd);
                            CurveBuff = line.DuplicateCurve();
                        }
                        else
                        {
                            if (crv.IsLinear())
                            {
                                polyline = crv.ToPolyline(1, 1, Math.PI, 100, 0, 0.01, 1, 1000000, true);
                            }
                            else
                            {
                                CurveBuff = crv;
                            }
                        }
                    }
                }
                // The label uses the stored object's colour from the attributes that GetGeometry
                // returned with the geometry.
                if (polyline != null)
                {
                    System.Drawing.Color snatr = attributes.ObjectColor;
                    string snscs = ColorToLabel(snatr);
                    polyline.SetUserString(StringTable2.GetString418(), snscs);
                }
                if (CurveBuff != null)
                {
                    System.Drawing.Color snatr = attributes.ObjectColor;
                    string snscs = ColorToLabel(snatr);
                    CurveBuff.SetUserString(StringTable2.GetString418(), snscs);
                }
            }
            return polyline;
        }

        /// <summary>
        /// Succeeds only for a curve-only selection. Exactly one selected curve is returned in re
        /// together with its ID, while several curves give re null and an empty Guid but still
        /// return true. Any other selection, including none, shows a warning box: Cancel returns
        /// false, and OK returns true with re null.
        /// </summary>
        protected bool TryGetSelectedCurve(out Curve re, out Guid out_guid)//複数があるのではなく、選択が 0個か 1個　どちらか
        {
            ObjectType ote = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjectTypes();//選択オブジェクトタイプを取得
            re = null;
            out_guid = new Guid();
            if (ote == ObjectType.Curve)//選択タイプがCurveなら
            {
                IEnumerable<RhinoObject> oiosc = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false);//object.geometryリスト

                List<Curve> selectedCv = new List<Curve>();//出力用のcurveリスト
                List<Guid> guidcrvs = new List<Guid>();//出力用のguidリスト

                foreach (RhinoObject ox in oiosc)
                {
                    Curve rcindiv = ox.Geometry as Curve;//受けとり変換
                    selectedCv.Add(rcindiv);
                    guidcrvs.Add(ox.Id);
                }//endforeach

                if (selectedCv.Count != 1)
                {
                    return true;//リストの対象の数が1以外なら、強制的に抜ける
                }
                else
                {
                    re = selectedCv[0];//アウトプット
                    if (guidcrvs.Count > 0)
                    {
                        out_guid = guidcrvs[0];//uuidアウトプット
                    }
                }
                return true;
            }
            else
            {
                System.Windows.Forms.DialogResult result24 = System.Windows.Forms.MessageBox.Show(StringTable2.GetString419(), StringTable2.GetString420(), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning);
                if (result24 == System.Windows.Forms.DialogResult.Cancel)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        #endregion

        #region 色の変換
        /// <summary>
        /// Maps three exact RGB values to the labels StringTable2.GetString421, 422 and 423,
        /// ignoring alpha. Any other colour falls back to Color.ToString, which gives text such as
        /// Color [A=255, R=0, G=128, B=0], or a name form such as Color [Blue] for known colours.
        /// LabelToColor maps the same three labels back.
        /// </summary>
        protected string ColorToLabel(System.Drawing.Color tcolor)
        {
            if (tcolor.R == 255 && tcolor.G == 0 && tcolor.B == 0)
            {
                return StringTable2.GetString421();
            }
            else if (tcolor.R == 255 && tcolor.G == 127 && tcolor.B == 0)
            {
                return StringTable2.GetString422();
            }
            else if (tcolor.R == 255 && tcolor.G == 191 && tcolor.B == 191)
            {
                return StringTable2.GetString423();
            }
            //default
            else
            {
                string ccolorString = tcolor.ToString();
                return ccolorString;
            }
        }
        
        /// <summary>
        /// Tries the StringTable2.GetString424 pattern first and passes its four captured groups to
        /// Color.FromArgb as alpha, red, green and blue. If the pattern does not match,
        /// ColorConverter parses the text instead. Exceptions from either path are caught by
        /// LabelToColor.
        /// </summary>
        private System.Drawing.Color ParseColor(string val)
        {
            System.Text.RegularExpressions.Match met = System.Text.RegularExpressions.Regex.Match(val, StringTable2.GetString424());
            if (met.Success)
            {
                return System.Drawing.Color.FromArgb(int.Parse(met.Groups[1].Value), int.Parse(met.Groups[2].Value), int.Parse(met.Groups[3].Value), int.Parse(met.Groups[4].Value));
            }
            else
            {
                var schemecodeolorConv = new System.Drawing.ColorConverter();
                return (System.Drawing.Color)schemecodeolorConv.ConvertFromString(val);
            }
        }

        /// <summary>
        /// Reverses ColorToLabel for the three fixed labels. Any other text goes through
        /// ParseColor, and any parse failure gives opaque black.
        /// </summary>
        protected System.Drawing.Color LabelToColor(string val)
        {
            if (val == StringTable2.GetString421())
            {
                return System.Drawing.Color.FromArgb(255, 0, 0);
            }
            else if (val == StringTable2.GetString422())
            {
                return System.Drawing.Color.FromArgb(255, 127, 0);
            }
            else if (val == StringTable2.GetString423())
            {
                return System.Drawing.Color.FromArgb(255, 191, 191);
            }
            try
            {
                return ParseColor(val);
            }
            catch
            {
                return System.Drawing.Color.FromArgb(0, 0, 0);
            }
        }
        #endregion

        /// <summary>
        /// Splits a curve-only selection into polylines and other curves, each with its own ID
        /// list, after tagging every selected curve with its colour label. Straight polylines and
        /// lines are converted with ToPolyline. Other polylines are reused when they are already
        /// PolylineCurve, or rebuilt through TryGetPolyline otherwise. Curves that are not
        /// polylines go to crvCis.
        /// </summary>
        protected void GetSelectedPolylinesAndCurves(out List<PolylineCurve> polylines, out List<Curve> crvCis, out List<Guid> crvGuids, out List<Guid> plcGuids)
        {
            ObjectType filter = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjectTypes();//選択オブジェクトタイプを取得

            polylines = new List<PolylineCurve>();
            crvCis = new List<Curve>();
            plcGuids = new List<System.Guid>();
            crvGuids = new List<System.Guid>();

            if (filter == ObjectType.Curve)//選択タイプがCurveなら
            {
                IEnumerable<RhinoObject> iosumc = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false);//object。geometryリスト
                List<RhinoObject> ros = iosumc.ToList();
                int counttmp = ros.Count;
                foreach (RhinoObject ros1 in ros)
                {
                    System.Drawing.Color RosColor1 = ros1.Attributes.ObjectColor;
                    string RosColorString = ColorToLabel(RosColor1);
                    Curve curve = ros1.Geometry as Curve;
                    // The label is written onto the curve geometry instance obtained from the
                    // selected object, before any conversion.
                    curve.SetUserString(StringTable2.GetString418(), RosColorString);
                    bool logicalPolyline = curve.IsPolyline();
                    bool logicalLinear = curve.IsLinear();
                    if (logicalPolyline)
                    {
                        // A straight polyline, whether a LineCurve or not, is converted with the
                        // same ToPolyline settings used elsewhere in this class.
                        if (logicalLinear)
                        {
                            LineCurve line = ros1.Geometry as LineCurve;
                            if (line != null)
                            {
                                PolylineCurve polyline = line.ToPolyline(1, 1, Math.PI, 100, 0, 0.01, 1, 1000000, true);
                                polylines.Add(polyline);
                                plcGuids.Add(ros1.Id);
                            }
                            else
                            {
                                PolylineCurve polyline = (ros1.Geometry as Curve).ToPolyline(1, 1, Math.PI, 100, 0, 0.01, 1, 1000000, true);
                                polylines.Add(polyline);
                                plcGuids.Add(ros1.Id);
                            }
                        }
                        else
                        {
                            PolylineCurve polylineCurve = ros1.Geometry as PolylineCurve;
                            Polyline polyline;
                            if (polylineCurve == null && curve.TryGetPolyline(out polyline))
                            {
                                polylineCurve = new PolylineCurve(polyline);
                                // A PolylineCurve built from a Polyline starts without user
                                // strings, so the colour label is set again on the new object.
                                polylineCurve.SetUserString(StringTable2.GetString418(), RosColorString);
                            }
                            polylines.Add(polylineCurve);
                            plcGuids.Add(ros1.Id);
                        }

                        //end if line
                    }
                    else
                    {
                        Curve crv = ros1.Geometry as Curve;
                        crvCis.Add(crv);
                        crvGuids.Add(ros1.Id);
                    }
                }
            }//endif
        }

        /// <summary>
        /// Finds a path along the brep's edges between the vertices nearest ha and hj. If a single
        /// edge joins them, a copy of it is returned. Otherwise edges are chained greedily: each
        /// step takes the lowest-indexed unused edge touching the current vertex, until the end
        /// vertex is reached. A dead end, an empty chain or a failed join returns null; the path
        /// follows index order, not the shortest route.
        /// </summary>
        protected static Curve GetBoundaryPathBetweenPoints(Brep ab, Point3d ha, Point3d hj)
        {
            double tolerance = 0.01;
            double maxDegreeDeviation = 0.1;

            Point3d startPt = Point3d.Unset;
            Point3d endPt = Point3d.Unset;

            //ポイントが最も近い輪郭線の端点を求める
            double spd = double.MaxValue;
            double epd = double.MaxValue;
            // ha and hj are each snapped to the nearest vertex over all edges. With no edges, both
            // stay Unset and the method returns null.
            foreach (BrepEdge brpedg in ab.Edges)
            {
                double sptocvu = brpedg.StartVertex.Location.DistanceTo(ha);
                double eptocvu = brpedg.EndVertex.Location.DistanceTo(ha);
                double sptcvBuff = brpedg.StartVertex.Location.DistanceTo(hj);
                double eptcvBuff = brpedg.EndVertex.Location.DistanceTo(hj);
                if (sptocvu < spd) { spd = sptocvu; startPt = brpedg.StartVertex.Location; }
                if (eptocvu < spd) { spd = eptocvu; startPt = brpedg.EndVertex.Location; }
                if (sptcvBuff < epd) { epd = sptcvBuff; endPt = brpedg.StartVertex.Location; }
                if (eptcvBuff < epd) { epd = eptcvBuff; endPt = brpedg.EndVertex.Location; }
            }


            if (startPt == Point3d.Unset || endPt == Point3d.Unset)
            {
                return null;
            }

            Point3d pt0 = startPt;
            Point3d pt1 = endPt;

            //両端点を結ぶ1本の輪郭線があればそれを返す
            for (int i = 0; i < ab.Edges.Count; i++)
            {
                BrepEdge cEdg = ab.Edges[i];
                bool l0stSd0 = cEdg.StartVertex.Location.DistanceTo(pt0) < tolerance;
                bool l0stEd0 = cEdg.EndVertex.Location.DistanceTo(pt0) < tolerance;
                bool l1stSd0 = cEdg.StartVertex.Location.DistanceTo(pt1) < tolerance;
                bool l1stEd0 = cEdg.EndVertex.Location.DistanceTo(pt1) < tolerance;

                // An edge matches in either direction, so it is accepted whether it runs from the
                // start vertex to the end vertex or back.
                if ((l0stSd0 && l1stEd0) || (l0stEd0 && l1stSd0))
                {
                    return cEdg.EdgeCurve.DuplicateCurve();
                }
            }

            var clsCrvs = new HashSet<int>();

            var lstCrvsIX = new List<Curve>();
            var cp = pt0;
            // When ha and hj snap to the same vertex and no edge both starts and ends there, this
            // loop never runs, and the empty-chain check below returns null.
            while (cp.DistanceTo(pt1) >= tolerance)
            {
                bool fnd = false;
                for (int j = 0; j < ab.Edges.Count; j++)
                {
                    if (!clsCrvs.Contains(j))
                    {
                        BrepEdge cEdg = ab.Edges[j];
                        Point3d cEdgpt0 = cEdg.StartVertex.Location;
                        Point3d cEdgpt1 = cEdg.EndVertex.Location;
                        // The walk continues from the far end of the edge just taken: entering at
                        // its start moves to its end, and entering at its end moves to its start.
                        if (cEdgpt0.DistanceTo(cp) < tolerance)
                        {
                            lstCrvsIX.Add(cEdg.EdgeCurve.DuplicateCurve());
                            clsCrvs.Add(j);
                            cp = cEdgpt1;//start pt from edge end
                            fnd = true;
                            break;
                        }
                        else if (cEdgpt1.DistanceTo(cp) < tolerance)
                        {
                            lstCrvsIX.Add(cEdg.EdgeCurve.DuplicateCurve());
                            clsCrvs.Add(j);
                            cp = cEdgpt0;//start pt from edge start
                            fnd = true;
                            break;
                        }
                    }
                }
                if (fnd == false)
                {
                    return null;//edge Error
                }
                if (clsCrvs.Count > ab.Edges.Count)
                {
                    return null;//edge Error
                }
            }

            if (lstCrvsIX.Count == 0)
            {
                return null;//edge Error
            }
            else if (lstCrvsIX.Count == 1)
            {
                return lstCrvsIX[0];
            }

            // Joins the chain at tolerance 0.1, the value held in maxDegreeDeviation. If the chain
            // does not join into one curve, only the first result is returned.
            var cca = Curve.JoinCurves(lstCrvsIX, maxDegreeDeviation);

            if (cca == null || cca.Length == 0)
            {
                return null;
            }
            return cca[0];
        }

        /// <summary>
        /// Returns at most the first five characters of the document name, after removing the
        /// StringTable2.GetString120 suffix compared without regard to case. For example, a name of
        /// Pavilion without that suffix gives Pavil. A missing document or name gives the
        /// StringTable2.GetString102 text.
        /// </summary>
        protected static string GetDocumentShortName()
        {
            RhinoDoc kci = RhinoDoc.ActiveDoc;
            if (kci == null)
            {
                return StringTable2.GetString102();
            }
            string aitn = kci.Name ?? StringTable2.GetString102();
            string fyt = StringTable2.GetString120();
            //check extension
            if (aitn.EndsWith(fyt, StringComparison.OrdinalIgnoreCase))
            {
                aitn = aitn.Substring(0, aitn.Length - fyt.Length);
            }

            if (aitn.Length <= 5)
            {
                return aitn;
            }
            return aitn.Substring(0, 5);
        }

        /// <summary>
        /// Places one text label inside the box. x starts one third of the width left of the
        /// centre, y sits two thirds of the way up from the bottom, z is 0, and the height is fixed
        /// at 22. For X from 0 to 300 and Y from 0 to 90, the label origin is (50, 60, 0). An
        /// invalid box or empty text draws nothing.
        /// </summary>
        protected void DrawTextInBox(BoundingBox aai, string param, string param0 = "")
        {
            if (!aai.IsValid || string.IsNullOrEmpty(param))
            {
                return;
            }

            double tc0 = (aai.Min.X + aai.Max.X) * 0.5;
            double tc1 = aai.Min.Y + (aai.Max.Y - aai.Min.Y) * (2.0 / 3.0);
            double x0 = tc0 - ((aai.Max.X - aai.Min.X) / 3);
            double y0 = tc1;
            const double tc2 = 0.0;
            const double fonttop = 22;

            TextLabel TT = new TextLabel(param, new Point3d(x0, y0, tc2), fonttop);

            DrawTextEntities(new List<TextLabel> { TT }, param0);
        }

        /// <summary>
        /// Pairs texts with points up to the length of the shorter list and skips null or
        /// whitespace texts. The rest are drawn at height 8 in one DrawTextEntities call, so the
        /// views redraw once. Null lists draw nothing.
        /// </summary>
        protected void DrawTextAtPoints(List<Point3d> aiselect_TxtPts, List<string> aiselect_Txt, string param = "")
        {
            if (aiselect_TxtPts == null || aiselect_Txt == null)
            {
                return;
            }

            List<TextLabel> tit = new List<TextLabel>();
            const double fontsize = 8.0;   // 既存挙動と同じ固定サイズにする
            int count = Math.Min(aiselect_TxtPts.Count, aiselect_Txt.Count);
            for (int i = 0; i < count; i++)
            {
                if (string.IsNullOrWhiteSpace(aiselect_Txt[i])) continue;
                tit.Add(new TextLabel(aiselect_Txt[i], aiselect_TxtPts[i], fontsize));
            }
            if (tit.Count > 0)
            {
                DrawTextEntities(tit, param);
            }
        }
    }
}
