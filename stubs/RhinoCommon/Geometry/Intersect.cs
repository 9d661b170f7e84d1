// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): intersections computed on fine polylines and on the breps' triangles, then refined on the curves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public enum PlaneCircleIntersection { None, Tangent, Secant, Parallel, Coincident }

    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> l;
        internal CurveIntersections(List<IntersectionEvent> l) { this.l = l; }
        public int Count => l.Count;
        public IntersectionEvent this[int index] => l[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        // a curve as (parameter, point) samples: polylines exactly, other curves finely
        static List<(double t, Point3d p)> Poly(Curve c, int n = 256)
        {
            var r = new List<(double, Point3d)>();
            if (c.Degree == 1 && c is NurbsCurve nk && nk.Knots.Count == nk.Points.Count)
            {   // degree 1 with Rhino-style knots: vertex i sits at knot i (a closest-point search per vertex took minutes on long edges)
                for (int i = 0; i < nk.Knots.Count; i++) r.Add((nk.Knots[i], c.PointAt(nk.Knots[i])));
                return r;
            }
            if (c is PolylineCurve || c is LineCurve || (c.Degree == 1 && c is NurbsCurve nc0 && nc0.Points.Count < 2000))
            {
                var pts = SurfaceMath.Sample(c);
                foreach (var p in pts) { c.ClosestPoint(p, out double t); r.Add((t, p)); }
                if (r.Count > 1) { r[0] = (c.Domain.T0, c.PointAtStart); r[r.Count - 1] = (c.Domain.T1, c.PointAtEnd); }
                return r;
            }
            var d = c.Domain;
            for (int i = 0; i <= n; i++) { double t = d.ParameterAt(i / (double)n); r.Add((t, c.PointAt(t))); }
            return r;
        }

        // closest points of two segments: parameters s, t in [0,1]
        static void SegSeg(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double s, out double t)
        {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            if (a <= 1e-30 && e <= 1e-30) { s = t = 0; return; }
            if (a <= 1e-30) { s = 0; t = Clamp(f / e); return; }
            double c = d1 * r;
            if (e <= 1e-30) { t = 0; s = Clamp(-c / a); return; }
            double b = d1 * d2, den = a * e - b * b;
            s = den > 1e-30 ? Clamp((b * f - c * e) / den) : 0;
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = Clamp(-c / a); } else if (t > 1) { t = 1; s = Clamp((b - c) / a); }
        }
        static double Clamp(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

        // refine a pair of curve parameters by alternating closest points
        static void Refine(Curve a, List<(double t, Point3d p)> sa, Curve b, List<(double t, Point3d p)> sb, ref double ta, ref double tb)
        {
            for (int i = 0; i < 20; i++)
            {
                double nb = Near(b, sb, a.PointAt(ta)), na = Near(a, sa, b.PointAt(nb));
                bool done = Math.Abs(na - ta) < 1e-12 && Math.Abs(nb - tb) < 1e-12;
                ta = na; tb = nb;
                if (done) break;
            }
        }

        static CurveIntersections Events(Curve curveA, Curve curveB, double tolerance, double overlapTolerance, bool self)
        {
            var ev = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(ev);
            if (!self && curveA is NurbsCurve na && curveB is NurbsCurve nb)
            {   // a NURBS curve lies in the hull of its control points: far-apart curves are told apart before they are sampled
                var ha = new BoundingBox(na.Points.Select(q => q.Location)); var hb = new BoundingBox(nb.Points.Select(q => q.Location));
                ha.Inflate(tolerance, tolerance, tolerance);
                if (!BoundingBox.Intersection(ha, hb).IsValid) return new CurveIntersections(ev);
            }
            var pa = Poly(curveA); var pb = self ? pa : Poly(curveB);
            var bbA = new BoundingBox(pa.Select(x => x.p)); var bbB = new BoundingBox(pb.Select(x => x.p));
            bbA.Inflate(tolerance, tolerance, tolerance);
            if (BoundingBox.Intersection(bbA, bbB).IsValid == false) return new CurveIntersections(ev);
            // the polylines stand off the curves by their chord error (measured at the segments' middles, doubled for safety); a fixed
            // share of the size made long curves lying near each other close pair by pair everywhere, each pair refined on its own
            double tolC = tolerance + 2 * (Sag(curveA, pa) + (self ? 0 : Sag(curveB, pb))) + Math.Max(bbA.Diagonal.Length, 1e-9) * 1e-9;
            // overlaps first: runs of A's samples lying on B (within the overlap tolerance), found in one sweep over A's samples;
            // A's segments inside a run are then not searched pair by pair for points (curves lying along each other made every
            // segment pair close and each was refined on its own: minutes), and point events inside the runs are dropped
            var ov = new List<IntersectionEvent>();
            if (!self)
            {
                double ot = Math.Max(overlapTolerance, tolerance);
                Func<double, bool> on = t => { var p = curveA.PointAt(t); return curveB.PointAt(Near(curveB, pb, p)).DistanceTo(p) <= ot; };
                var da = Enumerable.Range(0, 257).Select(k => { double t = curveA.Domain.ParameterAt(k / 256.0); return (t, p: curveA.PointAt(t)); }).ToList();
                double reach = ot + tolC - tolerance; var bbN = bbB; bbN.Inflate(reach, reach, reach);
                var near = da.Select(x => pb.Count > 1 && bbN.Contains(x.p) && Enumerable.Range(0, pb.Count - 1).Any(j => { Point3d q0 = pb[j].p, q1 = pb[j + 1].p;
                    if (x.p.X < Math.Min(q0.X, q1.X) - reach || x.p.X > Math.Max(q0.X, q1.X) + reach || x.p.Y < Math.Min(q0.Y, q1.Y) - reach || x.p.Y > Math.Max(q0.Y, q1.Y) + reach || x.p.Z < Math.Min(q0.Z, q1.Z) - reach || x.p.Z > Math.Max(q0.Z, q1.Z) + reach) return false;
                    SegSeg(x.p, x.p, q0, q1, out _, out double t); return (q0 + (q1 - q0) * t).DistanceTo(x.p) <= reach; }) && on(x.t)).ToArray();
                for (int i = 0; i < da.Count; i++)
                {
                    if (!near[i]) continue;
                    int j = i; while (j + 1 < da.Count && near[j + 1]) j++;
                    if (j > i)
                    {
                        double a0 = da[i].t, a1 = da[j].t;
                        if (i > 0) a0 = Edge(on, da[i - 1].t, a0);
                        if (j + 1 < da.Count) a1 = Edge(on, da[j + 1].t, a1);
                        Point3d A0 = curveA.PointAt(a0), A1 = curveA.PointAt(a1);
                        curveB.ClosestPoint(A0, out double b0); curveB.ClosestPoint(A1, out double b1);
                        ov.Add(new IntersectionEvent { IsOverlap = true, PointA = A0, PointA2 = A1, PointB = curveB.PointAt(b0), PointB2 = curveB.PointAt(b1), ParameterA = a0, ParameterB = b0, OverlapA = new Interval(a0, a1), OverlapB = new Interval(b0, b1) });
                    }
                    i = j;
                }
            }
            for (int i = 0; i + 1 < pa.Count; i++)
            {
                if (ov.Any(o => pa[i].t >= o.OverlapA.T0 - 1e-9 && pa[i + 1].t <= o.OverlapA.T1 + 1e-9)) continue;
                var sa = new BoundingBox(new[] { pa[i].p, pa[i + 1].p }); sa.Inflate(tolC, tolC, tolC);
                for (int j = self ? i + 2 : 0; j + 1 < pb.Count; j++)
                {
                    if (self && i == 0 && j + 2 == pb.Count && curveA.IsClosed) continue;
                    var pj0 = pb[j].p; var pj1 = pb[j + 1].p;
                    if (Math.Max(pj0.X, pj1.X) < sa.Min.X || Math.Min(pj0.X, pj1.X) > sa.Max.X || Math.Max(pj0.Y, pj1.Y) < sa.Min.Y || Math.Min(pj0.Y, pj1.Y) > sa.Max.Y || Math.Max(pj0.Z, pj1.Z) < sa.Min.Z || Math.Min(pj0.Z, pj1.Z) > sa.Max.Z) continue;
                    SegSeg(pa[i].p, pa[i + 1].p, pj0, pj1, out double s, out double t);
                    var x = pa[i].p + (pa[i + 1].p - pa[i].p) * s; var y = pj0 + (pj1 - pj0) * t;
                    if (x.DistanceTo(y) > tolC) continue;
                    double ta = pa[i].t + (pa[i + 1].t - pa[i].t) * s, tb = pb[j].t + (pb[j + 1].t - pb[j].t) * t;
                    if (!self) Refine(curveA, pa, curveB, pb, ref ta, ref tb);
                    Point3d A = curveA.PointAt(ta), B = curveB.PointAt(tb);
                    if (A.DistanceTo(B) > tolerance) continue;
                    if (ev.Any(e => e.PointA.DistanceTo(A) <= tolerance)) continue;
                    ev.Add(new IntersectionEvent { PointA = A, PointB = B, PointA2 = A, PointB2 = B, ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
                }
            }
            foreach (var o in ov) { ev.RemoveAll(e => e.ParameterA >= o.OverlapA.T0 - 1e-9 && e.ParameterA <= o.OverlapA.T1 + 1e-9); ev.Add(o); }
            return new CurveIntersections(ev.OrderBy(e => e.ParameterA).ToList());
        }
        // the point of curve b nearest to p: searched on b around the nearest segment of its samples s (a search over all of b per point was slow)
        static double Near(Curve b, List<(double t, Point3d p)> s, Point3d p)
        {
            if (b is PolylineCurve || b is LineCurve || b is ArcCurve) { b.ClosestPoint(p, out double tc); return tc; }   // exact and quick
            int j = 0; double best = double.MaxValue;
            for (int k = 0; k + 1 < s.Count; k++) { SegSeg(p, p, s[k].p, s[k + 1].p, out _, out double u); double d = (s[k].p + (s[k + 1].p - s[k].p) * u).DistanceToSquared(p); if (d < best) { best = d; j = k; } }
            if (s.Count < 2) return b.Domain.T0;
            return Curve.GoldenMin(x => b.PointAt(x).DistanceToSquared(p), s[Math.Max(0, j - 1)].t, s[Math.Min(s.Count - 1, j + 2)].t);
        }
        static double Sag(Curve c, List<(double t, Point3d p)> s) => Enumerable.Range(0, Math.Max(0, s.Count - 1)).Select(i =>
            { var m = c.PointAt(0.5 * (s[i].t + s[i + 1].t)); SegSeg(m, m, s[i].p, s[i + 1].p, out _, out double u); return m.DistanceTo(s[i].p + (s[i + 1].p - s[i].p) * u); }).DefaultIfEmpty(0).Max();
        // where `on` turns from false (at off) to true (at inside), by bisection
        static double Edge(Func<double, bool> on, double off, double inside)
        {
            for (int k = 0; k < 40; k++) { double m = 0.5 * (off + inside); if (on(m)) inside = m; else off = m; }
            return inside;
        }

        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) => Events(curveA, curveB, tolerance, overlapTolerance, false);
        public static CurveIntersections CurveSelf(Curve curve, double tolerance) => Events(curve, curve, tolerance, tolerance, true);
        /// <summary>As in RhinoCommon the line is infinite: here the segment along it that reaches past the curve's bounding box.</summary>
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            var d = line.Direction; d.Unitize();
            double r = curve == null ? line.Length : curve.GetBoundingBox(false).Diagonal.Length + line.From.DistanceTo(curve.GetBoundingBox(false).Center);
            return Events(curve, new LineCurve(line.From - d * r, line.From + d * r), tolerance, overlapTolerance, false);
        }

        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            var ev = new List<IntersectionEvent>();
            if (curve == null) return new CurveIntersections(ev);
            var pa = Poly(curve, 512);
            for (int i = 0; i + 1 < pa.Count; i++)
            {
                double d0 = plane.DistanceTo(pa[i].p), d1 = plane.DistanceTo(pa[i + 1].p);
                if ((d0 > 0 && d1 > 0) || (d0 < 0 && d1 < 0) || (d0 == 0 && i > 0)) continue;
                double lo = pa[i].t, hi = pa[i + 1].t, t = lo;
                if (d0 == d1) t = lo;
                else for (int k = 0; k < 60; k++)
                {   // bisection on the curve
                    t = 0.5 * (lo + hi);
                    double dm = plane.DistanceTo(curve.PointAt(t));
                    if ((dm > 0) == (d0 > 0)) lo = t; else hi = t;
                }
                var p = curve.PointAt(t);
                if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, 1e-9) * 10 || ev.Any(e => e.PointA.DistanceTo(p) <= tolerance)) continue;
                plane.ClosestParameter(p, out double u, out double v);
                ev.Add(new IntersectionEvent { PointA = p, PointB = plane.ClosestPoint(p), PointA2 = p, PointB2 = p, ParameterA = t, ParameterB = u, OverlapA = new Interval(t, t), OverlapB = new Interval(u, v) });
            }
            return new CurveIntersections(ev);
        }

        public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
        {
            Vector3d d1 = lineA.Direction, d2 = lineB.Direction, r = lineA.From - lineB.From;
            double aa = d1 * d1, bb = d1 * d2, cc = d2 * d2, dd = d1 * r, ee = d2 * r, den = aa * cc - bb * bb;
            if (aa <= 0 || cc <= 0 || Math.Abs(den) <= 1e-12 * aa * cc) { a = b = 0; return false; }
            a = (bb * ee - cc * dd) / den; b = (aa * ee - bb * dd) / den;
            return true;
        }
        public static PlaneCircleIntersection PlaneCircle(Plane plane, Circle circle, out double firstCircleParameter, out double secondCircleParameter)
        {
            firstCircleParameter = secondCircleParameter = RhinoMath.UnsetValue;
            var cp = circle.Plane;
            var n = plane.Normal;
            double a = circle.Radius * (cp.XAxis * n), b = circle.Radius * (cp.YAxis * n), c = plane.DistanceTo(cp.Origin);
            double r = Math.Sqrt(a * a + b * b);
            if (r < 1e-12) return Math.Abs(c) < 1e-12 ? PlaneCircleIntersection.Coincident : PlaneCircleIntersection.Parallel;
            double k = -c / r;
            if (Math.Abs(k) > 1 + 1e-12) return PlaneCircleIntersection.None;
            double phi = Math.Atan2(b, a), dlt = Math.Acos(Math.Max(-1, Math.Min(1, k)));
            firstCircleParameter = Norm(phi - dlt); secondCircleParameter = Norm(phi + dlt);
            return Math.Abs(Math.Abs(k) - 1) < 1e-12 ? PlaneCircleIntersection.Tangent : PlaneCircleIntersection.Secant;
        }
        static double Norm(double t) { t %= 2 * Math.PI; return t < 0 ? t + 2 * Math.PI : t; }

        // brep sections: the triangles cut by the plane, the cut segments chained into polylines
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brep == null) return false;
            var segs = new List<(Point3d, Point3d)>();
            foreach (var t in brep.Triangles(48))
                if (TriPlane(t, plane, out var s)) segs.Add(s);
            intersectionCurves = Chain(segs, Math.Max(tolerance, 1e-9));
            return true;
        }
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brepA == null || brepB == null) return false;
            var ta = brepA.Triangles(32); var tb = brepB.Triangles(32);
            var bb = tb.Select(t => new BoundingBox(t)).ToList();
            var segs = new List<(Point3d, Point3d)>();
            foreach (var a in ta)
            {
                var ba = new BoundingBox(a); ba.Inflate(tolerance, tolerance, tolerance);
                for (int j = 0; j < tb.Count; j++)
                {
                    if (!BoundingBox.Intersection(ba, bb[j]).IsValid) continue;
                    if (TriTri(a, tb[j], out var s)) segs.Add(s);
                }
            }
            intersectionCurves = Chain(segs, Math.Max(tolerance, 1e-9));
            return true;
        }
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            var hits = CurveBrepHits(curve, brep, tolerance);
            intersectionPoints = hits.Select(h => h.p).ToArray();
            return curve != null && brep != null;
        }
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, double angleTolerance, out double[] t)
        {
            var hits = CurveBrepHits(curve, brep, tolerance);
            t = hits.Select(h => h.t).ToArray();
            return curve != null && brep != null;
        }
        static List<(double t, Point3d p)> CurveBrepHits(Curve curve, Brep brep, double tolerance)
        {
            var r = new List<(double, Point3d)>();
            if (curve == null || brep == null) return r;
            var pc = Poly(curve, 512); var tris = brep.Triangles(48);
            for (int i = 0; i + 1 < pc.Count; i++)
            {
                var d = pc[i + 1].p - pc[i].p;
                foreach (var tr in tris)
                    if (BrepMath.RayTriangle(pc[i].p, d, tr, out double s) && s >= 0 && s <= 1)
                    {
                        double t = pc[i].t + (pc[i + 1].t - pc[i].t) * s; var p = curve.PointAt(t);
                        if (!r.Any(x => x.Item2.DistanceTo(p) <= tolerance)) r.Add((t, p));
                    }
            }
            return r.OrderBy(x => x.Item1).ToList();
        }

        static bool TriPlane(Point3d[] t, Plane plane, out (Point3d, Point3d) seg)
        {
            seg = default;
            var d = t.Select(p => plane.DistanceTo(p)).ToArray();
            var pts = new List<Point3d>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] == 0) pts.Add(t[i]);
                if ((d[i] < 0 && d[j] > 0) || (d[i] > 0 && d[j] < 0)) pts.Add(t[i] + (t[j] - t[i]) * (d[i] / (d[i] - d[j])));
            }
            if (pts.Count < 2 || pts[0].DistanceTo(pts[1]) < 1e-12) return false;
            seg = (pts[0], pts[1]); return true;
        }
        // triangle-triangle: each triangle cut by the other's plane, the two segments overlapped on the common line
        static bool TriTri(Point3d[] a, Point3d[] b, out (Point3d, Point3d) seg)
        {
            seg = default;
            var pa = new Plane(a[0], a[1], a[2]); var pb = new Plane(b[0], b[1], b[2]);
            if (!pa.IsValid || !pb.IsValid) return false;
            if (!TriPlane(a, pb, out var sa) || !TriPlane(b, pa, out var sb)) return false;
            var dir = Vector3d.CrossProduct(pa.Normal, pb.Normal);
            if (dir.IsTiny(1e-12)) return false;
            var o = sa.Item1;
            double a0 = (sa.Item1 - o) * dir, a1 = (sa.Item2 - o) * dir, b0 = (sb.Item1 - o) * dir, b1 = (sb.Item2 - o) * dir;
            double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1)), hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            if (hi - lo <= 1e-12 * dir.Length) return false;
            Func<double, Point3d> at = s => a1 == a0 ? sa.Item1 : sa.Item1 + (sa.Item2 - sa.Item1) * ((s - a0) / (a1 - a0));
            seg = (at(lo), at(hi)); return true;
        }
        // chains segments end to end into polylines
        internal static Curve[] Chain(List<(Point3d a, Point3d b)> segs, double tol)
        {
            var seen = new HashSet<((long, long, long), (long, long, long))>();
            Func<Point3d, (long, long, long)> key = p => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            var left = segs.Where(s => s.a.DistanceTo(s.b) > 1e-12).Where(s => { var ka = key(s.a); var kb = key(s.b); return ka != kb && seen.Add(ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka)); }).ToList(); // a segment on a shared edge comes twice
            var r = new List<Curve>();
            while (left.Count > 0)
            {
                var pl = new List<Point3d> { left[0].a, left[0].b }; left.RemoveAt(0);
                bool grown = true;
                while (grown && left.Count > 0)
                {
                    grown = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        var s = left[i];
                        if (s.a.DistanceTo(pl[pl.Count - 1]) <= tol) pl.Add(s.b);
                        else if (s.b.DistanceTo(pl[pl.Count - 1]) <= tol) pl.Add(s.a);
                        else if (s.b.DistanceTo(pl[0]) <= tol) pl.Insert(0, s.a);
                        else if (s.a.DistanceTo(pl[0]) <= tol) pl.Insert(0, s.b);
                        else continue;
                        left.RemoveAt(i); grown = true; break;
                    }
                }
                var clean = new List<Point3d>();
                foreach (var p in pl) if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > tol * 1e-3) clean.Add(p);
                if (clean.Count > 2 && clean[0].DistanceTo(clean[clean.Count - 1]) <= tol) clean[clean.Count - 1] = clean[0];
                if (clean.Count >= 2) r.Add(new PolylineCurve(clean));
            }
            return r.ToArray();
        }
    }
}
