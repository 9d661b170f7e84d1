/*
 * Turns a list of open curve pieces into closed outlines by lengthening each piece past its ends,
 * cutting it back to its outermost crossings with the others, and joining what remains.
 * CloseCurves drops near-zero pieces and by default runs CloseByExtension first with ExtendCurve's
 * smooth-then-straight extension. If there is at least one result and any of them stays open, it
 * repeats with plain straight extensions of the unextended input copies. CloseByExtension hands a
 * lone piece to CloseSingleCurve. Otherwise ExtendAndTrimCurves trims, FindJunctionPoints looks
 * for points where three or more pieces meet, and SelectSegments keeps only pieces backed by the
 * input before joining. The working list passed in is overwritten with extended curves along the
 * way, while the copy keeps the originals for overlap tests.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Rhino.Geometry.Intersect;
using Rhino;
using System.Text.Json;
using Rhino.Geometry.Collections;

namespace App.Caching
{
    public class CurveCloser : Canopy.CurveHelper //矩形化前の線を法線方向に伸ばして重複を消す
    {
        /// <summary>
        /// s is the straight extension length used by the second pass and for a lone piece; t set
        /// to true skips the smooth attempt and uses straight extension only. A single remaining
        /// piece longer than 0.1 that is already closed is returned unchanged.
        /// </summary>
        public static List<Curve> CloseCurves(List<Curve> ei, double s = 500, bool t = false)
        {
            List<Curve> x = new List<Curve>();

            for (int i = 0; i < ei.Count; i++)
            {
                if (ei[i].GetLength() > 0.1)
                {
                    x.Add(ei[i]);
                }
            }

            if (x.Count == 1 && x[0].IsClosed)
            {
                return x;
            }

            // s2 is a new list holding the same curve objects; later steps replace entries of x
            // with extended curves, so s2 still refers to the unextended inputs that OverlapsAny
            // and the straight extension read.
            List<Curve> s2 = new List<Curve>(x);


            if (t)
            {
                return CloseByExtension(x, s2, s, false);
            }
            else
            {
                // The first pass extends each piece along its own shape with a smooth lead-in; its
                // result is kept only if every output curve is closed.
                List<Curve> output_curves = CloseByExtension(x, s2, s, true);

                bool isnotCurveClosed = false;

                foreach (Curve curve in output_curves)
                {
                    if (!curve.IsClosed)
                    {
                        isnotCurveClosed = true;
                        break;
                    }
                }
                // An empty first result is returned as it is rather than retried. The retry passes
                // x, which now holds the first pass's extended curves, but straight extension
                // reads from s2 and overwrites each entry it can extend.
                if (isnotCurveClosed && output_curves.Count > 0)
                {
                    output_curves = CloseByExtension(x, s2, s, false);
                }
                return output_curves;
            }
        }

        /// <summary>
        /// flag picks ExtendCurve (true) or straight extension of ext_curves_copy (false); ext_len
        /// only affects the straight case and a lone piece.
        /// </summary>
        static List<Curve> CloseByExtension(List<Curve> ext_curves, List<Curve> ext_curves_copy, double ext_len, bool flag)
        {
            for (int i = 0; i < ext_curves.Count; i++)
            {
                if (ext_curves[i].GetLength() < 0.1)
                {
                    ext_curves.Remove(ext_curves[i]);
                }
            }

            // A single piece has nothing else to cross, so it is closed against itself instead.
            if (ext_curves.Count == 1)
            {
                return CloseSingleCurve(ext_curves[0], ext_len);
            }

            List<Curve> beforeExtCurves = ExtendAndTrimCurves(ext_curves, ext_curves_copy, ext_len, flag);
            List<Point3d> meetingPoints = FindJunctionPoints(beforeExtCurves);

            // With no point where three or more pieces meet, the trimmed pieces only touch at
            // corners and are joined directly.
            if (meetingPoints.Count == 0)
            {
                Curve[] curves = Curve.JoinCurves(beforeExtCurves);
                List<Curve> output = new List<Curve>();
                output.AddRange(curves);
                return output;
            }
            return SelectSegments(beforeExtCurves, ext_curves_copy, meetingPoints);
        }

        static List<Curve> ExtendAndTrimCurves(List<Curve> ext_curves, List<Curve> ext_curves_copy, double ext_len = 500, bool extByNormal = true)
        {
            List<Curve> extendedCurves = new List<Curve>();

            for (int i = 0; i < ext_curves.Count; i++)
            {
                if (extByNormal)
                {
                    // 50 smooth plus 450 straight matches the default total of 500, but this
                    // branch ignores ext_len.
                    ext_curves[i] = ExtendCurve(ext_curves[i], 50, 450);
                    continue;
                }
                // Straight extension starts from the copy, so a second pass never extends an
                // already extended curve; if Extend fails, the current entry is left as it is.
                Curve extendCurve = ext_curves_copy[i].Extend(CurveEnd.Both, ext_len, CurveExtensionStyle.Line);
                if (extendCurve != null)
                {
                    ext_curves[i] = extendCurve;
                }
            }

            // Each extended piece is intersected with every other one, using point events only,
            // and cut back to its two outermost crossings. A piece with fewer than two crossing
            // points is left out of the result, so a dangling piece with one free end disappears.
            for (int i = 0; i < ext_curves.Count; i++)
            {
                List<Point3d> meetingpoints = new List<Point3d>();

                for (int j = 0; j < ext_curves.Count; j++)
                {
                    if (i != j)
                    {
                        Curve target_ext_curve = ext_curves[i];
                        Curve neighbor_ext_curve = ext_curves[j];
                        CurveIntersections events = Intersection.CurveCurve(target_ext_curve, neighbor_ext_curve, 0.001, 0.001);
                        foreach (IntersectionEvent ev in events)
                        {
                            if (ev.IsPoint)
                            {
                                meetingpoints.Add(ev.PointA);
                            }
                        }
                    }
                }
                if (meetingpoints.Count >= 2)
                {
                    Curve newCurve = TrimToOuterPoints(ext_curves[i], meetingpoints);
                    extendedCurves.Add(newCurve);
                }
            }
            return new List<Curve>(extendedCurves);
        }
        /// <summary>
        /// Returns the stretch of c between the points with the smallest and largest parameter,
        /// e.g. crossings at parameters 2, 5 and 8 give the piece from 2 to 8. Falls back to c when
        /// no split piece has both ends within 0.1 of those two points, and returns null for fewer
        /// than two points.
        /// </summary>
        static Curve TrimToOuterPoints(Curve c, List<Point3d> ps)
        {
            Curve output = null;
            if (ps.Count >= 2)
            {
                // A Z of -1 marks a point that has not been chosen yet.
                Point3d minPoint = new Point3d(0, 0, -1);
                Point3d maxPoint = new Point3d(0, 0, -1);
                double minParameter = double.MaxValue;
                double maxParameter = double.MinValue;

                for (int i = 0; i < ps.Count; i++)
                {
                    double parameter;
                    c.ClosestPoint(ps[i], out parameter);
                    if (parameter < minParameter)
                    {
                        minParameter = parameter;
                        minPoint = ps[i];
                    }
                    if (parameter > maxParameter)
                    {
                        maxParameter = parameter;
                        maxPoint = ps[i];
                    }
                }

                if (maxPoint.Z != -1 && minPoint.Z != -1)
                {
                    List<Point3d> ends = new List<Point3d>(2);
                    ends.Add(minPoint);
                    ends.Add(maxPoint);
                    List<Curve> extendedFrags = SplitAtClosestPoints(c, ends);
                    bool isTrimmed = false;
                    for (int i = 0; i < extendedFrags.Count; i++)
                    {
                        // A split piece may run in either direction between the two points, so
                        // both orders are accepted; the last match wins.
                        if (extendedFrags[i].PointAtStart.DistanceTo(minPoint) < 0.1)
                        {
                            if (extendedFrags[i].PointAtEnd.DistanceTo(maxPoint) < 0.1)
                            {
                                output = extendedFrags[i];
                                isTrimmed = true;
                                continue;
                            }

                        }
                        if (extendedFrags[i].PointAtStart.DistanceTo(maxPoint) < 0.1)
                        {
                            if (extendedFrags[i].PointAtEnd.DistanceTo(minPoint) < 0.1)
                            {
                                output = extendedFrags[i];
                                isTrimmed = true;
                            }
                        }
                    }
                    if (isTrimmed)
                    {
                        return output;
                    }
                    return c;
                }
                return c;
            }
            return output;
        }
        /// <summary>
        /// Lengthens both ends of c while keeping c itself as the middle. The extension comes from
        /// a 100-point rebuild, extended smoothly by ex_len and then straight by ex_len2. Only the
        /// parts beyond c's original end points are cut off and joined back onto c.
        /// </summary>
        private static Curve ExtendCurve(Curve c, double ex_len, double ex_len2)
        {
            Point3d start = c.PointAtStart;
            Point3d end = c.PointAtEnd;

            // Rebuilding with tangents preserved gives the smooth extension a regular shape; if
            // the rebuild fails, the original curve is extended instead.
            Curve reC = c.Rebuild(100, c.Degree, true);
            if (c == null)
            {
                return null;
            }
            if (reC == null)
            {
                reC = c;
            }
            Curve extendC = reC.Extend(CurveEnd.Both, ex_len, CurveExtensionStyle.Smooth);
            if (extendC == null)
            {
                return c;
            }
            extendC = extendC.Extend(CurveEnd.Both, ex_len2, CurveExtensionStyle.Line);
            double start_param;
            // The original end points are located on the extended curve so the head runs from its
            // start up to c's start and the tail from c's end to its end.
            extendC.ClosestPoint(start, out start_param);
            double end_param;
            extendC.ClosestPoint(end, out end_param);

            Curve trimC0 = extendC.Trim(extendC.Domain.T0, start_param);
            Curve trimC1 = extendC.Trim(end_param, extendC.Domain.T1);

            // Joining uses the active document's absolute tolerance, so a document must be open.
            // If nothing joins, c is returned unextended, and only the first joined curve is used.
            Curve[] arr = Curve.JoinCurves(new Curve[] { trimC0, c, trimC1 }, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            Curve output = c;
            if (arr.Length != 0 && arr[0] != null)
            {
                output = arr[0];
            }
            return output;
        }

        /// <summary>
        /// Extends a lone piece straight by ex_len and looks for where the extension crosses itself
        /// within 0.5. The original is then extended straight to the first such point and its ends
        /// are joined. With no self crossing, or if the extension fails, an empty list is returned
        /// and the piece is dropped.
        /// </summary>
        static List<Curve> CloseSingleCurve(Curve c, double ex_len)
        {
            List<Curve> output = new List<Curve>();
            Curve longCurve = c.Extend(CurveEnd.Both, ex_len, CurveExtensionStyle.Line);
            if (longCurve == null)
            {
                return output;
            }
            CurveIntersections events = Intersection.CurveSelf(longCurve, 0.5);
            List<Point3d> meetingPoints = new List<Point3d>();
            foreach (IntersectionEvent ev in events)
            {
                if (ev.IsPoint)
                {
                    meetingPoints.Add(ev.PointA);
                }
            }
            if (meetingPoints.Count > 0)
            {
                Point3d mp = meetingPoints[0];
                Curve extendedCurve = c.Extend(CurveEnd.Both, CurveExtensionStyle.Line, mp);
                if (extendedCurve != null)
                {
                    extendedCurve.MakeClosed(0.5);
                    output.Add(extendedCurve);
                }
            }
            return output;
        }
        /// <summary>
        /// Collects points where three or more pieces meet, as opposed to plain corners where two
        /// ends touch.
        /// </summary>
        static List<Point3d> FindJunctionPoints(List<Curve> neighborext)
        {
            List<Point3d> meetingpoints = new List<Point3d>();

            for (int i = 0; i < neighborext.Count; i++)
            {
                for (int j = i + 1; j < neighborext.Count; j++)
                {
                    // A 20-unit straight lead on each end lets pieces that stop just short of each
                    // other still intersect at tolerance 0.1.
                    Curve c1 = neighborext[i].Extend(CurveEnd.Both, 20, CurveExtensionStyle.Line);
                    Curve c2 = neighborext[j].Extend(CurveEnd.Both, 20, CurveExtensionStyle.Line);
                    CurveIntersections events = Intersection.CurveCurve(c1, c2, 0.1, 0.1);
                    foreach (IntersectionEvent ev in events)
                    {
                        if (ev.IsPoint)
                        {
                            Point3d p = ev.PointA;
                            // Counting runs on the unextended pieces. An end touching p counts
                            // once and a piece passing through p counts twice, so an L corner
                            // gives 2 and is skipped while a T junction gives 3. The same point
                            // can be added once for each pair that finds it.
                            int num = CountCurvesThrough(neighborext, p);
                            if (num >= 3)
                            {
                                meetingpoints.Add(p);
                            }
                        }
                    }

                }
            }
            return meetingpoints;
        }
        /// <summary>
        /// Splits all pieces at the junction points and decides which split pieces to keep;
        /// deleteIndex collects the indices of the pieces that are joined and returned.
        /// </summary>
        static List<Curve> SelectSegments(List<Curve> input_curves, List<Curve> curves_copy, List<Point3d> intersectionpoints)
        {
            List<Curve> ref_curves = SplitCurvesAt(input_curves, intersectionpoints);
            HashSet<int> deleteIndex = new HashSet<int>();

            foreach (Point3d point in intersectionpoints)
            {
                List<int> count = FindCurvesEndingAt(ref_curves, point, 0.01);
                // Where three or more pieces end at one point, only those lying along an input
                // curve for more than 15 percent are kept, which drops overshoot stubs made purely
                // by extension. At a point with fewer ends, every piece there is kept.
                if (count.Count >= 3)
                {
                    foreach (int c in count)
                    {
                        if (OverlapsAny(ref_curves[c], curves_copy, 0.15))
                        {
                            deleteIndex.Add(c);
                        }
                    }
                    continue;
                }
                foreach (int c in count)
                {
                    deleteIndex.Add(c);
                }

            }
            // Pieces whose ends are away from every junction point are kept as well.
            for (int i = 0; i < ref_curves.Count; i++)
            {
                if (!TouchesAnyPoint(ref_curves[i], intersectionpoints, 0.01))
                {
                    deleteIndex.Add(i);
                }
            }

            List<Curve> return_curves = new List<Curve>();
            foreach (int i in deleteIndex)
            {
                return_curves.Add(ref_curves[i]);
            }
            // Kept pieces are joined with tolerance 0.5 to form the outlines.
            return new List<Curve>(Curve.JoinCurves(return_curves, 0.5));
        }

        /// <summary>
        /// True when either end of c lies within d of any of the points.
        /// </summary>
        static bool TouchesAnyPoint(Curve c, List<Point3d> points, double d = 0.01)
        {
            foreach (Point3d pt in points)
            {
                if (c.PointAtStart.DistanceTo(pt) < d || c.PointAtEnd.DistanceTo(pt) < d)
                {
                    return true;
                }


            }
            return false;
        }



        public static List<Curve> SplitCurvesAt(List<Curve> input_curves, List<Point3d> interpoints)
        {
            List<Curve> return_curves = new List<Curve>();

            for (int i = 0; i < input_curves.Count; i++)
            {
                return_curves.AddRange(SplitCurveAt(input_curves[i], interpoints));
            }
            return return_curves;
        }
        /// <summary>
        /// Only points within 1 unit of the curve become split parameters; if none qualify, the
        /// curve is returned whole in a one-item list.
        /// </summary>
        public static List<Curve> SplitCurveAt(Curve c, List<Point3d> interpoints)
        {
            List<Curve> curves = new List<Curve>();

            List<double> parameters = new List<double>();
            for (int i = 0; i < interpoints.Count; i++)
            {
                c.ClosestPoint(interpoints[i], out double parameter);
                if (c.PointAt(parameter).DistanceTo(interpoints[i]) < 1)
                {
                    parameters.Add(parameter);
                }
            }
            if (parameters.Count > 0)
            {
                curves.AddRange(c.Split(parameters));
            }
            else
            {
                curves.Add(c);
            }
            return curves;
        }

        /// <summary>
        /// Unlike SplitCurveAt, every point is used however far it lies from the curve;
        /// TrimToOuterPoints passes crossing points found on c itself.
        /// </summary>
        private static List<Curve> SplitAtClosestPoints(Curve c, List<Point3d> interpoints)
        {
            List<Curve> curves = new List<Curve>();

            List<double> parameters = new List<double>();
            for (int i = 0; i < interpoints.Count; i++)
            {
                c.ClosestPoint(interpoints[i], out double parameter);
                parameters.Add(parameter);
            }

            Curve[] res = c.Split(parameters);
            curves.AddRange(res);
            return curves;
        }
        /// <summary>
        /// Returns the indices of curves with either end within d of point; a curve with both ends
        /// there is listed once.
        /// </summary>
        private static List<int> FindCurvesEndingAt(List<Curve> input_curves, Point3d point, double d = 0.01)
        {
            List<int> count = new List<int>();

            for (int i = 0; i < input_curves.Count; i++)
            {
                if (input_curves[i].PointAtStart.DistanceTo(point) < d || input_curves[i].PointAtEnd.DistanceTo(point) < d)
                {
                    count.Add(i);
                }
            }
            return count;
        }

        /// <summary>
        /// Compares the chord of each overlap, from PointA to PointA2, with the full length of c.
        /// For example, a piece 100 long with a 20-long overlap gives 0.2 and counts, while one
        /// with a 10-long overlap gives 0.1 and does not.
        /// </summary>
        static bool OverlapsAny(Curve c, List<Curve> curves, double v_ = 0.15) //2つが重なっている
        {
            foreach (Curve neitightcurve in curves)
            {
                CurveIntersections events = Intersection.CurveCurve(c, neitightcurve, 0.1, 0.5);
                if (events != null && events.Any(e => e.IsOverlap))
                {
                    foreach (IntersectionEvent ev in events)
                    {
                        if (ev.IsOverlap)
                        {
                            double a = ev.PointA.DistanceTo(ev.PointA2);
                            double b = c.GetLength();
                            if (Math.Min(a, b) / Math.Max(a, b) > v_)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Counts split pieces rather than curves: each curve is split at pt, and every piece
        /// within v_ of pt adds one.
        /// </summary>
        static int CountCurvesThrough(List<Curve> curves, Point3d pt, double v_ = 0.01) //点が曲線上に在るかどうか
        {
            int num = 0;
            List<Curve> input_curves = curves;
            List<Point3d> interpoints = new List<Point3d>();
            interpoints.Add(pt);
            List<Curve> result = SplitCurvesAt(input_curves, interpoints);
            foreach (Curve curve in result)
            {
                if (curve.ClosestPoint(pt, out double parameter))
                {
                    if (curve.PointAt(parameter).DistanceTo(pt) < v_)
                    {
                        num += 1;
                    }
                }
            }
            return num;
        }
    }


}
