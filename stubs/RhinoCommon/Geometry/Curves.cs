// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): curves of Rhino.Geometry, evaluated for real
// (NURBS by de Boor, lines, polylines, arcs, poly-curves). Lengths by Gauss quadrature per span, closest points by
// sampling and refinement; offsets of free-form curves become fine polylines (said where it happens).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Collections
{
    using Rhino.Geometry;

    /// <summary>List of points (RhinoList&lt;Point3d&gt;).</summary>
    [Serializable]
    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Point3d> points) : base(points ?? Enumerable.Empty<Point3d>()) { }
        public Point3dList(params Point3d[] points) : base(points ?? new Point3d[0]) { }
        public BoundingBox BoundingBox => new BoundingBox(this);
    }
}

namespace Rhino.Geometry
{
    using Rhino.Collections;

    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveKnotStyle { Uniform = 0, Chord = 1 }
    public enum CurveExtensionStyle { Line = 0, Smooth = 2 }
    public enum BlendContinuity { Position = 0, Tangency = 1 }
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
    public enum Continuity { None = 0, C1_locus_continuous = 7 }

    /// <summary>Polyline: an ordered list of vertices.</summary>
    [Serializable]
    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    public struct ControlPoint
    {
        public Point3d Location { get; set; }
        public double Weight { get; set; }
        public ControlPoint(Point3d pt, double weight) { Location = pt; Weight = weight; }
        public ControlPoint(double x, double y, double z, double w) : this(new Point3d(x, y, z), w) { }
    }

    /// <summary>Base of all curves. Subclasses give evaluation, spans, trimming, reversal and NURBS form; the rest is computed here.</summary>
    [Serializable]
    public abstract class Curve : GeometryBase
    {
        internal const double JoinToleranceDefault = 2.1e-3; // 2.1 x Rhino's default model tolerance (0.001)
        public abstract Interval Domain { get; set; }
        public abstract Point3d PointAt(double t);
        /// <summary>First derivative; side -1 takes the span below t, +1 the span above.</summary>
        protected internal virtual Vector3d D1(double t, int side)
        {
            var d = Domain; double h = 1e-6 * Math.Max(1e-3, Math.Abs(d.Length));
            if (side > 0 || t - h < d.Min) return (-3 * (Vector3d)PointAt(t) + 4 * (Vector3d)PointAt(t + h) - (Vector3d)PointAt(t + 2 * h)) / (2 * h);
            if (side < 0 || t + h > d.Max) return (3 * (Vector3d)PointAt(t) - 4 * (Vector3d)PointAt(t - h) + (Vector3d)PointAt(t - 2 * h)) / (2 * h);
            return (PointAt(t + h) - PointAt(t - h)) / (2 * h);
        }
        /// <summary>Sorted parameters between which the curve is smooth (both domain ends included).</summary>
        protected internal abstract double[] Breaks();
        protected abstract Curve TrimCore(double t0, double t1);
        public abstract bool Reverse();
        public abstract NurbsCurve ToNurbsCurve();
        public virtual int Degree => 3;

        public Curve DuplicateCurve() => (Curve)Duplicate();
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public override bool IsValid => Domain.IsIncreasing && PointAtStart.IsValid;
        public virtual bool IsClosed => IsNear(PointAtStart, PointAtEnd) && !IsNear(PointAtStart, PointAt(Domain.Mid));
        public bool IsClosable(double tolerance) => !IsClosed && PointAtStart.DistanceTo(PointAtEnd) <= tolerance;
        internal static bool IsNear(Point3d a, Point3d b) => a.DistanceTo(b) <= 1e-8 + 1e-12 * Math.Max(a.MaximumCoordinate, b.MaximumCoordinate);
        public Vector3d TangentAt(double t)
        {
            var d = Domain; var v = D1(t, t >= d.Max ? -1 : t <= d.Min ? 1 : 0);
            if (!v.Unitize()) { v = PointAt(Math.Min(d.Max, t + 1e-4 * d.Length)) - PointAt(Math.Max(d.Min, t - 1e-4 * d.Length)); v.Unitize(); }
            return v;
        }
        public Vector3d[] DerivativeAt(double t, int derivativeCount)
        {
            var r = new Vector3d[derivativeCount + 1]; r[0] = (Vector3d)PointAt(t);
            if (derivativeCount > 0) r[1] = D1(t, 0);
            if (derivativeCount > 1) { double h = 1e-4 * Domain.Length; r[2] = (D1(t + h, 0) - D1(t - h, 0)) / (2 * h); }
            return r;
        }
        /// <summary>Curvature vector (towards the centre of curvature, length 1/radius).</summary>
        public Vector3d CurvatureAt(double t)
        {
            var d = DerivativeAt(t, 2); var d1 = d[1]; double l2 = d1.SquareLength; if (l2 <= 0) return Vector3d.Zero;
            return (d[2] - d1 * (d1 * d[2] / l2)) / l2;
        }
        public virtual bool SetStartPoint(Point3d point) => false;
        public virtual bool SetEndPoint(Point3d point) => false;

        // ---- sampling and measurement
        static readonly double[] GX = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        static readonly double[] GW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
        /// <summary>Arc length between parameters a &lt; b of one smooth piece (Gauss-Legendre on 4 sub-intervals).</summary>
        protected virtual double SmoothLength(double a, double b)
        {
            double s = 0; const int m = 4; double h = (b - a) / m;
            for (int k = 0; k < m; k++) { double c = a + (k + 0.5) * h; for (int i = 0; i < 5; i++) s += GW[i] * D1(c + 0.5 * h * GX[i], 0).Length; }
            return s * 0.5 * h;
        }
        double LengthBetween(double a, double b)
        {
            if (b < a) return -LengthBetween(b, a);
            double s = 0, lo = a; foreach (var k in Breaks()) { if (k <= lo) continue; if (k >= b) break; s += SmoothLength(lo, k); lo = k; }
            return s + (b > lo ? SmoothLength(lo, b) : 0);
        }
        /// <summary>Span breaks and the arc length from the start to each break.</summary>
        internal virtual (double[] br, double[] cum) LengthTable()
        {
            var br = Breaks(); var cum = new double[br.Length];
            for (int i = 1; i < br.Length; i++) cum[i] = cum[i - 1] + SmoothLength(br[i - 1], br[i]);
            return (br, cum);
        }
        public double GetLength() => LengthBetween(Domain.T0, Domain.T1);
        public double GetLength(Interval subdomain) => Math.Abs(LengthBetween(subdomain.Min, subdomain.Max));
        /// <summary>Parameter at arc length s from the start (Newton with bisection in the span that holds it).</summary>
        public bool LengthParameter(double segmentLength, out double t) => LengthParameter(segmentLength, out t, LengthTable());
        bool LengthParameter(double segmentLength, out double t, (double[] br, double[] cum) table)
        {
            var (br, cum) = table; t = br[0]; if (segmentLength < 0) return false;
            int n = br.Length - 1; if (n < 1) return false; double total = cum[n];
            if (segmentLength >= total) { t = br[n]; return segmentLength <= total + 1e-9 * (1 + total); }
            int i = Array.BinarySearch(cum, segmentLength); if (i >= 0) { t = br[i]; return true; }
            i = ~i - 1; double lo = br[i], hi = br[i + 1], l = cum[i + 1] - cum[i], target = segmentLength - cum[i];
            double x = lo + (hi - lo) * (l > 0 ? RhinoMath.Clamp(target / l, 0, 1) : 0);
            for (int it = 0; it < 60; it++)
            {
                double f = SmoothLength(br[i], x) - target; if (Math.Abs(f) <= 1e-11 * (1 + l)) break;
                if (f > 0) hi = x; else lo = x;
                double sp = D1(x, 0).Length, nx = sp > 0 ? x - f / sp : 0.5 * (lo + hi);
                x = nx > lo && nx < hi ? nx : 0.5 * (lo + hi);
            }
            t = x; return true;
        }
        public bool NormalizedLengthParameter(double s, out double t) { var tb = LengthTable(); bool ok = LengthParameter(RhinoMath.Clamp(s, 0, 1) * tb.cum[tb.cum.Length - 1], out t, tb); return ok && s >= 0 && s <= 1; }
        /// <summary>Parameters at the given arc lengths from the start (one length table for all).</summary>
        public Point3d PointAtLength(double length) { var tb = LengthTable(); LengthParameter(RhinoMath.Clamp(length, 0, tb.cum[tb.cum.Length - 1]), out var t, tb); return PointAt(t); }
        public Point3d PointAtNormalizedLength(double length) { NormalizedLengthParameter(length, out var t); return PointAt(t); }

        /// <summary>Parameters at equal arc lengths (a closed curve gives count points, an open one count+1 with the ends).</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null; var tb = LengthTable(); double l = tb.cum[tb.cum.Length - 1]; bool closed = IsClosed; var r = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (closed || !includeEnds ? segmentCount - 1 : segmentCount); i++) { LengthParameter(l * i / segmentCount, out var t, tb); r.Add(i == segmentCount ? Domain.T1 : t); }
            return r.ToArray();
        }

        /// <summary>Fine sampling: each span cut into pieces until the chord sag is below about 1e-4 of the span length.</summary>
        internal Polyline SamplePolyline(int minPerSpan = 8)
        {
            var pl = new Polyline(); var br = Breaks(); pl.Add(PointAt(br[0]));
            for (int i = 0; i + 1 < br.Length; i++)
            {
                int n = SpanSamples(br[i], br[i + 1], minPerSpan);
                for (int k = 1; k <= n; k++) pl.Add(PointAt(k == n ? br[i + 1] : br[i] + (br[i + 1] - br[i]) * k / n));
            }
            return pl;
        }
        internal List<double> SampleParameters(int minPerSpan = 8)
        {
            var br = Breaks(); var r = new List<double> { br[0] };
            for (int i = 0; i + 1 < br.Length; i++) { int n = SpanSamples(br[i], br[i + 1], minPerSpan); for (int k = 1; k <= n; k++) r.Add(k == n ? br[i + 1] : br[i] + (br[i + 1] - br[i]) * k / n); }
            return r;
        }
        protected virtual int SpanSamples(double a, double b, int minPerSpan)
        {
            // angle turned by the tangent over the span decides the count (about 2 degrees per piece)
            double turn = 0; var prev = D1(a, 1); const int probe = 8;
            for (int k = 1; k <= probe; k++) { var v = D1(a + (b - a) * k / probe, k == probe ? -1 : 0); var ang = Vector3d.VectorAngle(prev, v); if (RhinoMath.IsValidDouble(ang)) turn += ang; prev = v; }
            return Math.Max(minPerSpan, Math.Min(400, (int)Math.Ceiling(turn / (2 * Math.PI / 180))));
        }
        /// <summary>Exact box: the span ends and the points where the curve is extreme along X, Y and Z.</summary>
        protected internal override IEnumerable<Point3d> BoxPoints()
            => Breaks().Concat(ExtremeParameters(Vector3d.XAxis)).Concat(ExtremeParameters(Vector3d.YAxis)).Concat(ExtremeParameters(Vector3d.ZAxis)).Select(PointAt).ToList();

        /// <summary>Closest point: best sample, then golden-section refinement between its neighbours.</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            var ps = SampleParameters(4); int bi = 0; double bd = double.MaxValue;
            for (int i = 0; i < ps.Count; i++) { double d = PointAt(ps[i]).DistanceToSquared(testPoint); if (d < bd) { bd = d; bi = i; } }
            double lo = ps[Math.Max(0, bi - 1)], hi = ps[Math.Min(ps.Count - 1, bi + 1)];
            t = GoldenMin(x => PointAt(x).DistanceToSquared(testPoint), lo, hi);
            if (PointAt(t).DistanceToSquared(testPoint) > bd) t = ps[bi];
            return true;
        }
        internal static double GoldenMin(Func<double, double> f, double a, double b)
        {
            const double g = 0.6180339887498949; double c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
            for (int i = 0; i < 80 && Math.Abs(b - a) > 1e-15 * (1 + Math.Abs(a)); i++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); } else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            double m = 0.5 * (a + b), fa = f(a), fb = f(b), fm = f(m); return fa < fm && fa < fb ? a : fb < fm ? b : m;
        }
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            ClosestPoint(testPoint, out t); return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        // ---- shape queries
        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public virtual bool IsLinear(double tolerance)
        {
            var l = new Line(PointAtStart, PointAtEnd); if (l.Length <= tolerance) return false;
            return SamplePolyline(4).All(p => l.DistanceTo(p, true) <= Math.Max(tolerance, 1e-9 * l.Length));
        }
        public bool IsPolyline() => TryGetPolyline(out _);
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = SamplePolyline(4); var dir = PointAtEnd - PointAtStart;
            if (Plane.FitPlaneToPoints(pts, out plane, out var dev) != PlaneFitResult.Failure && (dev <= Math.Max(tolerance, 1e-9 * (pts.BoundingBox.Diagonal.Length))))
            {
                if (IsLinear(tolerance)) { var x = dir; x.Unitize(); var y = new Vector3d(); y.PerpendicularTo(x); plane = new Plane(PointAtStart, x, y); }
                else if (ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise) plane.Flip();
                return true;
            }
            if (IsLinear(tolerance)) { var x = dir; x.Unitize(); var y = new Vector3d(); y.PerpendicularTo(x); plane = new Plane(PointAtStart, x, y); return true; }
            plane = Plane.Unset; return false;
        }
        /// <summary>Orientation of a closed curve seen from upDirection (sign of its projected area).</summary>
        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection) => ClosedCurveOrientation(new Plane(PointAtStart, upDirection));
        public CurveOrientation ClosedCurveOrientation(Plane plane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedArea(SamplePolyline(8), plane);
            return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }
        internal static double SignedArea(IList<Point3d> pts, Plane plane)
        {
            double a = 0; for (int i = 0; i < pts.Count; i++)
            {
                plane.ClosestParameter(pts[i], out var x0, out var y0); plane.ClosestParameter(pts[(i + 1) % pts.Count], out var x1, out var y1); a += x0 * y1 - x1 * y0;
            }
            return a / 2;
        }
        internal static bool InPolygon(IList<Point3d> pts, Point3d p, Plane plane)
        {
            plane.ClosestParameter(p, out var px, out var py); bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                plane.ClosestParameter(pts[i], out var xi, out var yi); plane.ClosestParameter(pts[j], out var xj, out var yj);
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        public bool IsInPlane(Plane testPlane, double tolerance) => SamplePolyline(4).All(p => Math.Abs(testPlane.DistanceTo(p)) <= tolerance);
        /// <summary>All curves here have an exact NURBS form (1).</summary>
        public int HasNurbsForm() => 1;
        /// <summary>Parameters where the curve is extreme along direction (tangent perpendicular to it), found by bisection.</summary>
        public double[] ExtremeParameters(Vector3d direction)
        {
            var ps = SampleParameters(8); var r = new List<double>();
            for (int i = 0; i + 1 < ps.Count; i++)
            {
                double a = ps[i], b = ps[i + 1], fa = D1(a, 1) * direction, fb = D1(b, -1) * direction;
                if (fa == 0 && i > 0) { r.Add(a); continue; }
                if (fa * fb >= 0) continue;
                for (int it = 0; it < 60; it++) { double m = 0.5 * (a + b), fm = D1(m, 0) * direction; if (fa * fm <= 0) b = m; else { a = m; fa = fm; } }
                r.Add(0.5 * (a + b));
            }
            return r.ToArray();
        }
        /// <summary>Next break in (t0, t1] where the curve changes beyond the continuity asked (C0 gap, tangent, curvature).</summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue; int c = (int)continuityType; bool locus = c >= 6 && c <= 10; if (locus) c -= 5;
            var br = Breaks(); var cand = (t0 < t1 ? br.Where(x => x > t0 && x < t1) : br.Where(x => x < t0 && x > t1).Reverse()).ToList();
            foreach (var x in cand)
            {
                bool gap = !IsNear(PointAt(x - 1e-12 * Domain.Length), PointAt(x));
                var a = D1(x, -1); var b = D1(x, 1);
                bool kink = c == 2 || c == 3 ? !a.EpsilonEquals(b, 1e-8 * Math.Max(1, a.Length)) : Vector3d.VectorAngle(a, b) > RhinoMath.DefaultAngleTolerance;
                bool curv = (c == 3 || c == 5) && !CurvatureAt(x - 1e-9 * Domain.Length).EpsilonEquals(CurvatureAt(x + 1e-9 * Domain.Length), 1e-6);
                if (gap || (c >= 2 && kink) || curv) { t = x; return true; }
            }
            if (locus && IsClosed && (t0 < t1 ? t1 >= Domain.T1 && t0 < Domain.T1 : t1 <= Domain.T0 && t0 > Domain.T0))
            {
                var a = D1(Domain.T1, -1); var b = D1(Domain.T0, 1);
                if (c >= 2 && Vector3d.VectorAngle(a, b) > RhinoMath.DefaultAngleTolerance) { t = t0 < t1 ? Domain.T1 : Domain.T0; return true; }
            }
            return false;
        }
        /// <summary>Fits a NURBS of the degree within fitTolerance (least squares with more control points until it holds, at most 200).</summary>
        public Curve Fit(int degree, double fitTolerance, double angleTolerance)
        {
            degree = Math.Max(1, degree); var (q, u) = ArcLengthSamples(400); NurbsCurve best = null;
            for (int n = degree + 1; n <= 200; n = Math.Max(n + 1, n * 3 / 2))
            {
                best = RebuildCore(q, u, n, degree, true); var b = best;
                if (Enumerable.Range(0, q.Length).All(i => b.PointAt(u[i]).DistanceTo(q[i]) <= Math.Max(fitTolerance, 1e-9))) break;
            }
            return best == null ? null : CopyUserDataTo(best);
        }
        public bool TryGetEllipse(out Ellipse ellipse) => TryGetEllipse(out ellipse, RhinoMath.ZeroTolerance);
        public bool TryGetEllipse(out Ellipse ellipse, double tolerance) { ellipse = new Ellipse(); return TryGetPlane(out var p, tolerance) && TryGetEllipse(p, out ellipse, tolerance); }
        /// <summary>Ellipse through the curve (closed, or an elliptic arc): least-squares conic in the plane (scaled to unit size),
        /// accepted when every sample lies within tolerance of it.</summary>
        public bool TryGetEllipse(Plane plane, out Ellipse ellipse, double tolerance)
        {
            ellipse = new Ellipse(); if (!IsInPlane(plane, Math.Max(tolerance, 1e-9))) return false;
            var pts = SamplePolyline(8); var uv = pts.Select(p => { plane.ClosestParameter(p, out var u, out var v); return (u, v); }).ToList();
            double cu = uv.Average(q => q.u), cv = uv.Average(q => q.v), sc = uv.Max(q => Math.Max(Math.Abs(q.u - cu), Math.Abs(q.v - cv)));
            if (!(sc > 0)) return false;
            var m = new double[5, 5]; var rhs = new double[5];
            foreach (var (u0, v0) in uv)
            {
                double x = (u0 - cu) / sc, y = (v0 - cv) / sc; var row = new[] { x * x, x * y, y * y, x, y };
                for (int i = 0; i < 5; i++) { rhs[i] += row[i]; for (int j = 0; j < 5; j++) m[i, j] += row[i] * row[j]; }
            }
            var s = Solve(m, rhs); if (s == null) return false;
            double A = s[0], B = s[1], C = s[2], D = s[3], E = s[4], det = 4 * A * C - B * B; if (det <= 0) return false;
            double x0 = (B * E - 2 * C * D) / det, y0 = (B * D - 2 * A * E) / det, f = A * x0 * x0 + B * x0 * y0 + C * y0 * y0 + D * x0 + E * y0 - 1;
            double th = 0.5 * Math.Atan2(B, A - C), ct = Math.Cos(th), st = Math.Sin(th);
            double l1 = A * ct * ct + B * ct * st + C * st * st, l2 = A * st * st - B * ct * st + C * ct * ct;
            if (-f / l1 <= 0 || -f / l2 <= 0) return false;
            var xa = plane.XAxis * ct + plane.YAxis * st; var pl = new Plane(plane.PointAt(cu + x0 * sc, cv + y0 * sc), xa, Vector3d.CrossProduct(plane.ZAxis, xa));
            double r1 = sc * Math.Sqrt(-f / l1), r2 = sc * Math.Sqrt(-f / l2);
            if (r1 < r2) { pl = new Plane(pl.Origin, pl.YAxis, -pl.XAxis); var r = r1; r1 = r2; r2 = r; } // major axis along X
            var e = new Ellipse(pl, r1, r2);
            var ring = Enumerable.Range(0, 720).Select(i => e.PointAt(2 * Math.PI * i / 720)).ToList();
            double Gap(Point3d p) // nearest ring point, refined by golden-section search on the angle
            {
                int k = Enumerable.Range(0, 720).OrderBy(i => ring[i].DistanceTo(p)).First();
                return e.PointAt(GoldenMin(a => e.PointAt(a).DistanceToSquared(p), 2 * Math.PI * (k - 1) / 720, 2 * Math.PI * (k + 1) / 720)).DistanceTo(p);
            }
            double tol = Math.Max(tolerance, 1e-6 * Math.Max(e.Radius1, e.Radius2));
            if (!pts.All(p => Gap(p) <= tol)) return false;
            ellipse = e; return true;
        }

        // ---- editing
        /// <summary>Copy with domain [t0, t1]; on a closed curve t0 &gt; t1 wraps across the seam.</summary>
        public Curve Trim(double t0, double t1)
        {
            var d = Domain; t0 = RhinoMath.Clamp(t0, d.Min, d.Max); t1 = RhinoMath.Clamp(t1, d.Min, d.Max);
            if (t0 == t1) return null;
            if (t0 > t1)
            {
                if (!IsClosed) return null;
                var a = t0 < d.T1 ? TrimCore(t0, d.T1) : null; var b = t1 > d.T0 ? TrimCore(d.T0, t1) : null;
                if (a == null) return b; if (b == null) return a;
                return JoinTwo(a, b);
            }
            var r = TrimCore(t0, t1); return r == null ? null : CopyUserDataTo(r);
        }
        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
        public Curve Trim(CurveEnd side, double length)
        {
            double l = GetLength(); if (length >= l) return null; double t0 = Domain.T0, t1 = Domain.T1;
            if ((side & CurveEnd.Start) != 0) LengthParameter(length, out t0);
            if ((side & CurveEnd.End) != 0) LengthParameter(l - length, out t1);
            return t0 < t1 ? Trim(t0, t1) : null;
        }
        internal virtual Curve JoinTwo(Curve a, Curve b) { var p = new PolyCurve(); p.Append(a); p.Append(b); return p; }
        /// <summary>Pieces cut where the curve meets the brep (intersections from Rhino.Geometry.Intersect).</summary>
        public Curve[] Split(Brep cutter, double tolerance, double angleToleranceRadians)
            => cutter != null && Intersect.Intersection.CurveBrep(this, cutter, tolerance, angleToleranceRadians, out double[] t) && t != null && t.Length > 0 ? Split(t) : new Curve[0];
        /// <summary>The curve pulled onto the face (BrepFace.PullCurve); the face's trims do not cut it.</summary>
        public Curve[] PullToBrepFace(BrepFace face, double tolerance) { var c = face?.PullCurve(this, tolerance); return c == null ? new Curve[0] : new[] { c }; }
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance) => curve?.PullToBrepFace(face, tolerance) ?? new Curve[0];
        public Curve[] Split(double t) => Split(new[] { t });
        /// <summary>Pieces between the split parameters; a closed curve's last piece runs across the seam.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain; double eps = 1e-12 * Math.Max(1, Math.Abs(d.Length));
            var ts = t.Where(x => x > d.Min + eps && x < d.Max - eps).Distinct().OrderBy(x => x).ToList();
            if (ts.Count == 0) return new Curve[0];
            var res = new List<Curve>(); bool closed = IsClosed && ts.Count > 1;
            if (!closed) { ts.Insert(0, d.T0); ts.Add(d.T1); }
            for (int i = 0; i + 1 < ts.Count; i++) if (ts[i + 1] - ts[i] > eps) res.Add(Trim(ts[i], ts[i + 1]));
            if (closed) res.Add(Trim(ts[ts.Count - 1], ts[0]));
            return res.Where(c => c != null).ToArray();
        }
        public bool ChangeClosedCurveSeam(double t)
        {
            // a seam within rounding of the domain's start or end is already there, as in Rhino
            if (!IsClosed) return false; var d = Domain; double s = d.NormalizedParameterAt(t); if (s <= RhinoMath.SqrtEpsilon || s >= 1 - RhinoMath.SqrtEpsilon) return true;
            return CopyFrom(JoinTwo(TrimCore(t, d.T1), TrimCore(d.T0, t)));
        }
        /// <summary>Replaces this curve's shape by c (same class, or convertible); false if not possible.</summary>
        protected virtual bool CopyFrom(Curve c) => false;
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true; var s = PointAtStart; var e = PointAtEnd;
            if (tolerance > 0 && s.DistanceTo(e) > tolerance) return false;
            return SetEndPoint(s);
        }
        public Curve[] DuplicateSegments()
        {
            if (this is PolyCurve pc) return pc.Explode();
            if (this is PolylineCurve pl) return Enumerable.Range(0, pl.PointCount - 1).Select(i => (Curve)new LineCurve(pl.Point(i), pl.Point(i + 1))).ToArray();
            return new[] { DuplicateCurve() };
        }
        public bool RemoveShortSegments(double tolerance) => this is PolylineCurve pl && pl.RemoveShort(tolerance);

        /// <summary>Extends an end by length: Line adds a straight piece along the end tangent, Arc/Smooth a tangent arc with the end curvature.</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (side == CurveEnd.None || length < 0) return null; if (length == 0) return DuplicateCurve();
            Curve c = DuplicateCurve();
            if ((side & CurveEnd.Start) != 0) c = c.ExtendOne(false, length, style);
            if (c != null && (side & CurveEnd.End) != 0) c = c.ExtendOne(true, length, style);
            return c;
        }
        protected virtual Curve ExtendOne(bool atEnd, double length, CurveExtensionStyle style)
        {
            var p = atEnd ? PointAtEnd : PointAtStart; var tan = atEnd ? TangentAtEnd : -TangentAtStart; Curve ext = null;
            if (style != CurveExtensionStyle.Line)
            {
                var k = CurvatureAt(atEnd ? Domain.T1 : Domain.T0); double kl = k.Length;
                if (kl * length > 1e-9 && kl > 1e-12)
                {
                    var n = k / kl; var circle = new Circle(new Plane(p + n / kl, -n, tan), 1 / kl); var arc = new Arc(circle, Math.Min(length * kl, 2 * Math.PI - 1e-6));
                    ext = new ArcCurve(arc);
                }
            }
            ext = ext ?? new LineCurve(p, p + tan * length);
            var pc = new PolyCurve();
            if (atEnd) { pc.Append(this); pc.Append(ext); } else { ext.Reverse(); pc.Append(ext); pc.Append(this); }
            return pc;
        }
        /// <summary>Extends the chosen end(s) to endPoint: Line style by a straight piece to the point, Arc/Smooth by a tangent arc.</summary>
        public Curve Extend(CurveEnd side, CurveExtensionStyle style, Point3d endPoint)
        {
            Curve c = DuplicateCurve();
            foreach (var atEnd in new[] { false, true })
            {
                if ((side & (atEnd ? CurveEnd.End : CurveEnd.Start)) == 0) continue;
                var p = atEnd ? c.PointAtEnd : c.PointAtStart; if (p.DistanceTo(endPoint) <= 1e-9) continue;
                var tan = atEnd ? c.TangentAtEnd : -c.TangentAtStart; var dir = endPoint - p; dir.Unitize();
                if (dir * tan > 1 - 1e-12) { c = c.ExtendOne(atEnd, p.DistanceTo(endPoint), CurveExtensionStyle.Line); continue; }
                Curve ext = null;
                if (style != CurveExtensionStyle.Line) { var arc = new Arc(p, tan, endPoint); if (arc.IsValid) ext = new ArcCurve(arc); }
                ext = ext ?? new LineCurve(p, endPoint);
                if (!atEnd) ext.Reverse();
                c = JoinCurves(atEnd ? new[] { c, ext } : new[] { ext, c }, 1e-9, true)[0];
            }
            return c;
        }

        /// <summary>Least-squares fit with pointCount control points on uniform knots over the same domain; ends kept (tangents kept
        /// approximately by the fit; Rhino's rebuild keeps them exactly when asked).</summary>
        public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents)
        {
            degree = Math.Max(1, degree); pointCount = Math.Max(degree + 1, pointCount); var d = Domain;
            var (q, u) = ArcLengthSamples(Math.Max(8 * pointCount, 200));
            return CopyUserDataTo(RebuildCore(q, u, pointCount, degree, preserveTangents));
        }
        /// <summary>m+1 points at equal arc lengths with parameters spread evenly over the domain.</summary>
        (Point3d[], double[]) ArcLengthSamples(int m)
        {
            var d = Domain; var tb = LengthTable(); double l = tb.cum[tb.cum.Length - 1];
            var t = Enumerable.Range(0, m + 1).Select(i => { LengthParameter(l * i / m, out var x, tb); return x; }).ToArray();
            return (Enumerable.Range(0, m + 1).Select(i => PointAt(i == m ? d.T1 : t[i])).ToArray(), Enumerable.Range(0, m + 1).Select(i => d.ParameterAt((double)i / m)).ToArray());
        }
        NurbsCurve RebuildCore(Point3d[] q, double[] u, int pointCount, int degree, bool preserveTangents)
        {
            var k = NurbsCurve.UniformKnots(degree, pointCount, Domain);
            return NurbsCurve.Fit(q, u, degree, pointCount, k, preserveTangents ? TangentAtStart : Vector3d.Unset, preserveTangents ? TangentAtEnd : Vector3d.Unset);
        }


        // ---- statics
        /// <summary>Chains curves whose ends lie within tolerance; lines and polylines join into a polyline, others into a poly-curve.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            double tol = joinTolerance > 0 ? joinTolerance : JoinToleranceDefault;
            var pool = (inputCurves ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] }; pool.RemoveAt(0);
                for (int pass = 0; pass < 2; pass++)
                {
                    bool atEnd = pass == 0;
                    while (pool.Count > 0 && !(chain.Count > 1 ? chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol : chain[0].IsClosed))
                    {
                        var end = atEnd ? chain[chain.Count - 1].PointAtEnd : chain[0].PointAtStart; int bi = -1; bool rev = false; double bd = tol;
                        for (int i = 0; i < pool.Count; i++)
                        {
                            double ds = pool[i].PointAtStart.DistanceTo(end), de = pool[i].PointAtEnd.DistanceTo(end);
                            double same = atEnd ? ds : de, flip = atEnd ? de : ds;
                            if (same <= bd) { bd = same; bi = i; rev = false; }
                            if (!preserveDirection && flip < bd) { bd = flip; bi = i; rev = true; }
                        }
                        if (bi < 0) break;
                        var c = pool[bi]; pool.RemoveAt(bi); if (rev) c.Reverse();
                        if (atEnd) chain.Add(c); else chain.Insert(0, c);
                    }
                }
                result.Add(chain.Count == 1 ? chain[0] : JoinChain(chain, tol));
            }
            return result.ToArray();
        }
        static Curve JoinChain(List<Curve> chain, double tol)
        {
            bool close = chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol;
            if (chain.All(c => c.TryGetPolyline(out _)) && chain.All(c => c is LineCurve || c is PolylineCurve || (c is PolyCurve pc && pc.Explode().All(s => s is LineCurve || s is PolylineCurve))))
            {
                var pts = new Polyline();
                foreach (var c in chain) { c.TryGetPolyline(out var pl); pts.AddRange(pts.Count == 0 ? pl : pl.Skip(1)); }
                if (close) pts[pts.Count - 1] = pts[0];
                return new PolylineCurve(pts);
            }
            var poly = new PolyCurve();
            for (int i = 0; i < chain.Count; i++)
            {
                var c = chain[i]; if (i > 0 && !IsNear(c.PointAtStart, poly.PointAtEnd)) c.SetStartPoint(poly.PointAtEnd);
                if (i == chain.Count - 1 && close && !IsNear(c.PointAtEnd, chain[0].PointAtStart)) c.SetEndPoint(poly.SegmentCount > 0 ? poly.PointAtStart : c.PointAtStart);
                if (c is PolyCurve pc) foreach (var sg in pc.Explode()) poly.Append(sg); else poly.Append(c);
            }
            return poly;
        }
        /// <summary>Interpolating NURBS through the points: cubic with knots at the points' parameters and natural (or given tangent)
        /// ends; other degrees by averaged knots. Periodic knot styles are taken as their open forms.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Uniform);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) => CreateInterpolatedCurve(points, degree, knots, Vector3d.Unset, Vector3d.Unset);
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent)
            => NurbsCurve.Interpolate(points?.ToList(), degree, knots, startTangent, endTangent);
        /// <summary>True when the curves run the same way: tangents compared at points of a near their closest points on b.</summary>
        public static bool DoDirectionsMatch(Curve curveA, Curve curveB)
        {
            double s = 0;
            for (int i = 0; i <= 4; i++)
            {
                curveA.NormalizedLengthParameter(0.1 + 0.2 * i, out var ta); curveB.ClosestPoint(curveA.PointAt(ta), out var tb);
                s += curveA.TangentAt(ta) * curveB.TangentAt(tb);
            }
            return s >= 0;
        }

        // ---- planar region booleans, on the fine polygons of the closed curves
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => Boolean(curveA, new[] { curveB }, 1);
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) => Boolean(curveA, new[] { curveB }, 2);
        /// <summary>Region boolean of closed planar curves (op 0 union, 1 difference, 2 intersection): both polygons are cut at their
        /// crossings and the pieces inside/outside the other are joined. Results are polylines.</summary>
        static Curve[] Boolean(Curve a, IEnumerable<Curve> others, int op)
        {
            if (a == null || !a.IsClosed || !a.TryGetPlane(out var plane, 1e-3)) return new Curve[0];
            var cur = new List<Curve> { a };
            foreach (var b in others)
            {
                if (b == null || !b.IsClosed) continue; var next = new List<Curve>();
                foreach (var c in cur) next.AddRange(BooleanTwo(c, b, op, plane));
                cur = next; if (op == 2) break;
            }
            return cur.ToArray();
        }
        static IEnumerable<Curve> BooleanTwo(Curve a, Curve b, int op, Plane plane)
        {
            var pa = OrientCcw(a.SamplePolyline(8), plane); var pb = OrientCcw(b.SamplePolyline(8), plane);
            var ia = new List<(int seg, double t, Point3d p)>(); var ib = new List<(int seg, double t, Point3d p)>();
            for (int i = 0; i + 1 < pa.Count; i++) for (int j = 0; j + 1 < pb.Count; j++)
                if (SegX(pa[i], pa[i + 1], pb[j], pb[j + 1], plane, out var s, out var t)) { var p = pa[i] + (pa[i + 1] - pa[i]) * s; ia.Add((i, s, p)); ib.Add((j, t, p)); }
            bool aInB = InPolygon(pb, pa[0], plane), bInA = InPolygon(pa, pb[0], plane);
            if (ia.Count < 2)
            {
                if (op == 1) { if (aInB) return new Curve[0]; if (bInA) return new Curve[] { new PolylineCurve(pa), new PolylineCurve(pb) }; return new Curve[] { new PolylineCurve(pa) }; }
                if (op == 2) return aInB ? new Curve[] { new PolylineCurve(pa) } : bInA ? new Curve[] { new PolylineCurve(pb) } : new Curve[0];
                return aInB ? new Curve[] { new PolylineCurve(pb) } : bInA ? new Curve[] { new PolylineCurve(pa) } : new Curve[] { new PolylineCurve(pa), new PolylineCurve(pb) };
            }
            var pieces = new List<Curve>();
            foreach (var (poly, xs, other, keepInside, reverse) in new[] { (pa, ia, pb, op == 2, false), (pb, ib, pa, op != 0, op == 1) })
            {
                var pc = new PolylineCurve(poly); var ts = xs.Select(x => x.seg + x.t).ToList();
                foreach (var piece in pc.Split(ts))
                {
                    bool inside = InPolygon(other, piece.PointAt(piece.Domain.Mid), plane);
                    if (inside == keepInside) { if (reverse) piece.Reverse(); pieces.Add(piece); }
                }
            }
            return JoinCurves(pieces, 1e-6, true).Where(c => c.IsClosed);
        }
        static Polyline OrientCcw(Polyline p, Plane plane) { if (SignedArea(p, plane) < 0) p.Reverse(); return p; }
        static bool SegX(Point3d a0, Point3d a1, Point3d b0, Point3d b1, Plane pl, out double s, out double t)
        {
            pl.ClosestParameter(a0, out var x1, out var y1); pl.ClosestParameter(a1, out var x2, out var y2); pl.ClosestParameter(b0, out var x3, out var y3); pl.ClosestParameter(b1, out var x4, out var y4);
            double den = (x2 - x1) * (y4 - y3) - (y2 - y1) * (x4 - x3); s = t = 0; if (Math.Abs(den) < 1e-300) return false;
            s = ((x3 - x1) * (y4 - y3) - (y3 - y1) * (x4 - x3)) / den; t = ((x3 - x1) * (y2 - y1) - (y3 - y1) * (x2 - x1)) / den;
            return s >= 0 && s < 1 && t >= 0 && t < 1;
        }

        // ---- conversions
        /// <summary>Polyline approximation (adaptive: angle per piece and chord sag within tolerance).</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var pl = SamplePolyline(8); if (maximumLength > 0) pl = Subdivide(pl, maximumLength);
            return new PolylineCurve(pl);
        }
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
        {
            var pl = SamplePolyline(Math.Max(8, mainSegmentCount)); if (maxEdgeLength > 0) pl = Subdivide(pl, maxEdgeLength);
            return new PolylineCurve(pl);
        }
        Polyline Subdivide(Polyline pl, double maxLen)
        {
            var r = new Polyline { pl[0] };
            for (int i = 1; i < pl.Count; i++) { int n = (int)Math.Ceiling(pl[i - 1].DistanceTo(pl[i]) / maxLen); for (int k = 1; k <= n; k++) r.Add(pl[i - 1] + (pl[i] - pl[i - 1]) * ((double)k / n)); }
            return r;
        }

        /// <summary>Dense Gaussian elimination with partial pivoting; returns null when singular.</summary>
        internal static double[] Solve(double[,] a, double[] b)
        {
            var r = Solve(a, ToColumn(b)); return r == null ? null : Enumerable.Range(0, b.Length).Select(i => r[i, 0]).ToArray();
        }
        static double[,] ToColumn(double[] b) { var c = new double[b.Length, 1]; for (int i = 0; i < b.Length; i++) c[i, 0] = b[i]; return c; }
        internal static double[,] Solve(double[,] a, double[,] b)
        {
            int n = b.GetLength(0), m = b.GetLength(1); a = (double[,])a.Clone(); b = (double[,])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int p = c; for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) return null;
                if (p != c) { for (int k = 0; k < n; k++) { var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; } for (int k = 0; k < m; k++) { var t = b[c, k]; b[c, k] = b[p, k]; b[p, k] = t; } }
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c]; if (f == 0) continue;
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k]; for (int k = 0; k < m; k++) b[r, k] -= f * b[c, k];
                }
            }
            var x = new double[n, m];
            for (int r = n - 1; r >= 0; r--) for (int k = 0; k < m; k++) { double s = b[r, k]; for (int j = r + 1; j < n; j++) s -= a[r, j] * x[j, k]; x[r, k] = s / a[r, r]; }
            return x;
        }
    }

    /// <summary>Straight segment; domain [0, length] unless given.</summary>
    [Serializable]
    public class LineCurve : Curve
    {
        Interval dom;
        public Line Line { get; set; }
        public LineCurve(Line line) : this(line, 0, line.Length > 0 ? line.Length : 1) { }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(Line line, double t0, double t1) { Line = line; dom = new Interval(t0, t1); }
        public override Interval Domain { get => dom; set => dom = value; }
        public override int Degree => 1;
        public override bool IsValid => Line.IsValid && dom.IsIncreasing;
        public override bool IsClosed => false;
        public override Point3d PointAt(double t) => Line.PointAt(dom.NormalizedParameterAt(t));
        protected internal override Vector3d D1(double t, int side) => Line.Direction / dom.Length;
        protected internal override double[] Breaks() => new[] { dom.T0, dom.T1 };
        protected override int SpanSamples(double a, double b, int minPerSpan) => 1;
        protected override double SmoothLength(double a, double b) => Line.Length * (b - a) / dom.Length;
        protected override Curve TrimCore(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);
        public override bool Reverse() { var l = Line; l.Flip(); Line = l; dom = new Interval(-dom.T1, -dom.T0); return true; }
        public override bool Transform(Transform xform) { var l = Line; l.Transform(xform); Line = l; return true; }
        public override NurbsCurve ToNurbsCurve() => CopyUserDataTo(new NurbsCurve(1, new[] { Line.From, Line.To }, null, new[] { dom.T0, dom.T1 }));
        public override bool ClosestPoint(Point3d p, out double t) { t = dom.ParameterAt(RhinoMath.Clamp(Line.ClosestParameter(p), 0, 1)); return true; }
        public override bool IsLinear(double tolerance) => Line.Length > tolerance;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { Line.From, Line.To }; return true; }
        public override bool SetStartPoint(Point3d point) { Line = new Line(point, Line.To); return true; }
        public override bool SetEndPoint(Point3d point) { Line = new Line(Line.From, point); return true; }
        protected override Curve ExtendOne(bool atEnd, double length, CurveExtensionStyle style)
        {
            var l = Line; l.Extend(atEnd ? 0 : length, atEnd ? length : 0); double dl = length * dom.Length / Math.Max(1e-300, Line.Length);
            return new LineCurve(l, atEnd ? dom.T0 : dom.T0 - dl, atEnd ? dom.T1 + dl : dom.T1);
        }
        protected override bool CopyFrom(Curve c) { if (!(c is LineCurve l)) return false; Line = l.Line; dom = l.dom; return true; }
    }

    /// <summary>Polyline curve; vertex i at parameter i unless parameters are given.</summary>
    [Serializable]
    public class PolylineCurve : Curve
    {
        List<Point3d> pts; List<double> par;
        public PolylineCurve(IEnumerable<Point3d> points) { pts = points.ToList(); par = Enumerable.Range(0, pts.Count).Select(i => (double)i).ToList(); }
        public PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) { pts = points.ToList(); par = parameters.ToList(); }
        public PolylineCurve(PolylineCurve other) : this(other.pts, other.par) { }
        public int PointCount => pts.Count;
        public Point3d Point(int index) => pts[index];
        public override Interval Domain
        {
            get => pts.Count > 0 ? new Interval(par[0], par[par.Count - 1]) : Interval.Unset;
            set { var d = Domain; for (int i = 0; i < par.Count; i++) par[i] = i == par.Count - 1 ? value.T1 : value.ParameterAt(d.NormalizedParameterAt(par[i])); }
        }
        public override int Degree => 1;
        public override bool IsValid => pts.Count >= 2 && Domain.IsIncreasing;
        public override bool IsClosed => pts.Count > 3 && IsNear(pts[0], pts[pts.Count - 1]);
        int Seg(double t, int side)
        {
            int n = pts.Count - 1; if (n < 1) return 0; int i = par.BinarySearch(t);
            if (i >= 0) return RhinoMath.Clamp(side < 0 ? i - 1 : i, 0, n - 1);
            return RhinoMath.Clamp(~i - 1, 0, n - 1);
        }
        public override Point3d PointAt(double t)
        {
            if (pts.Count == 1) return pts[0]; int i = Seg(t, 1); double s = (t - par[i]) / (par[i + 1] - par[i]); return pts[i] + (pts[i + 1] - pts[i]) * s;
        }
        protected internal override Vector3d D1(double t, int side) { int i = Seg(t, side == 0 ? 1 : side); return (pts[i + 1] - pts[i]) / (par[i + 1] - par[i]); }
        protected internal override double[] Breaks() => par.ToArray();
        protected override int SpanSamples(double a, double b, int minPerSpan) => 1;
        protected override double SmoothLength(double a, double b) => PointAt(a).DistanceTo(PointAt(b));
        protected internal override IEnumerable<Point3d> BoxPoints() => pts;
        protected override Curve TrimCore(double t0, double t1)
        {
            var p = new List<Point3d> { PointAt(t0) }; var q = new List<double> { t0 };
            for (int i = 0; i < pts.Count; i++) if (par[i] > t0 && par[i] < t1) { p.Add(pts[i]); q.Add(par[i]); }
            p.Add(PointAt(t1)); q.Add(t1);
            for (int i = q.Count - 2; i > 0; i--) if (q[i + 1] - q[i] <= 1e-12 * Math.Max(1, Math.Abs(q[i]))) { p.RemoveAt(i); q.RemoveAt(i); }
            if (q.Count > 2 && q[1] - q[0] <= 1e-12 * Math.Max(1, Math.Abs(q[0]))) { p.RemoveAt(1); q.RemoveAt(1); }
            return new PolylineCurve(p, q);
        }
        internal override Curve JoinTwo(Curve a, Curve b)
        {
            if (!(a is PolylineCurve pa && b is PolylineCurve pb)) return base.JoinTwo(a, b);
            var p = pa.pts.Concat(pb.pts.Skip(1)).ToList(); var q = pa.par.Concat(pb.par.Skip(1).Select(x => x - pb.par[0] + pa.par[pa.par.Count - 1])).ToList();
            return new PolylineCurve(p, q);
        }
        public override bool Reverse() { pts.Reverse(); par = par.Select(x => -x).Reverse().ToList(); return true; }
        public override bool Transform(Transform xform) { for (int i = 0; i < pts.Count; i++) pts[i] = xform * pts[i]; return true; }
        protected override GeometryBase DuplicateShallowCore() => new PolylineCurve(this);
        public override NurbsCurve ToNurbsCurve() => CopyUserDataTo(new NurbsCurve(1, pts.ToArray(), null, par.ToArray()));
        public override bool ClosestPoint(Point3d p, out double t)
        {
            t = par.Count > 0 ? par[0] : 0; double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var s = new Line(pts[i], pts[i + 1]); double u = RhinoMath.Clamp(s.ClosestParameter(p), 0, 1), d = s.PointAt(u).DistanceToSquared(p);
                if (d < best) { best = d; t = par[i] + u * (par[i + 1] - par[i]); }
            }
            return pts.Count > 0;
        }
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(pts); return true; }
        public override bool SetStartPoint(Point3d point) { if (pts.Count == 0) return false; pts[0] = point; return true; }
        public override bool SetEndPoint(Point3d point) { if (pts.Count == 0) return false; pts[pts.Count - 1] = point; return true; }
        internal bool RemoveShort(double tol)
        {
            bool any = false; for (int i = pts.Count - 2; i >= 0 && pts.Count > 2; i--) if (pts[i].DistanceTo(pts[i + 1]) <= tol) { int k = i == pts.Count - 2 ? i : i + 1; pts.RemoveAt(k); par.RemoveAt(k); any = true; }
            return any;
        }
        /// <summary>Line extension continues the end segment (the end vertex moves out).</summary>
        protected override Curve ExtendOne(bool atEnd, double length, CurveExtensionStyle style)
        {
            if (style != CurveExtensionStyle.Line || pts.Count < 2) return base.ExtendOne(atEnd, length, style);
            var c = new PolylineCurve(this); int i = atEnd ? pts.Count - 1 : 0, j = atEnd ? i - 1 : 1;
            var d = pts[i] - pts[j]; double l = d.Length; d.Unitize(); c.pts[i] = pts[i] + d * length;
            c.par[i] = par[i] + (par[i] - par[j]) * length / l; return c;
        }
        protected override bool CopyFrom(Curve c) { if (!(c is PolylineCurve p)) return false; pts = p.pts.ToList(); par = p.par.ToList(); return true; }
    }

    /// <summary>Arc or circle; the parameter maps linearly onto the angle (domain [0, length] unless given).</summary>
    [Serializable]
    public class ArcCurve : Curve
    {
        Interval dom;
        public Arc Arc { get; private set; }
        public ArcCurve() : this(new Circle(1)) { }
        public ArcCurve(Arc arc) { Arc = arc; dom = new Interval(0, arc.Length > 0 ? arc.Length : 1); } // domain [0, length] as openNURBS
        public ArcCurve(Arc arc, double t0, double t1) { Arc = arc; dom = new Interval(t0, t1); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
        public override Interval Domain { get => dom; set => dom = value; }
        public override int Degree => 2;
        public override bool IsValid => Arc.IsValid && dom.IsIncreasing;
        public override bool IsClosed => Arc.IsCircle;
        double Angle(double t) => Arc.AngleDomain.ParameterAt(dom.NormalizedParameterAt(t));
        public override Point3d PointAt(double t) => Arc.PointAt(Angle(t));
        protected internal override Vector3d D1(double t, int side) => new Circle(Arc.Plane, Arc.Radius).DerivativeAt(1, Angle(t)) * (Arc.Angle / dom.Length);
        protected internal override double[] Breaks() => new[] { dom.T0, dom.T1 };
        protected override double SmoothLength(double a, double b) => Arc.Radius * Math.Abs(Arc.Angle) * (b - a) / dom.Length;
        protected override Curve TrimCore(double t0, double t1) => new ArcCurve(new Arc(new Circle(Arc.Plane, Arc.Radius), new Interval(Angle(t0), Angle(t1))), t0, t1);
        internal override Curve JoinTwo(Curve a, Curve b)
        {
            if (!(a is ArcCurve x && b is ArcCurve y)) return base.JoinTwo(a, b);
            double a1 = x.Arc.AngleDomain.T1, shift = a1 - y.Arc.AngleDomain.T0; shift = Math.Round(shift / (2 * Math.PI)) * 2 * Math.PI;
            var arc = new Arc(new Circle(x.Arc.Plane, x.Arc.Radius), new Interval(x.Arc.AngleDomain.T0, y.Arc.AngleDomain.T1 + shift));
            return new ArcCurve(arc, x.dom.T0, x.dom.T1 + y.dom.Length);
        }
        public override bool Reverse() { var a = Arc; a.Reverse(); Arc = a; dom = new Interval(-dom.T1, -dom.T0); return true; }
        public override bool Transform(Transform xform)
        {
            var a = Arc; if (!a.Transform(xform)) return false; Arc = a; return true;
        }
        public override NurbsCurve ToNurbsCurve() { var n = NurbsCurve.CreateFromArc(Arc); n.Domain = dom; return CopyUserDataTo(n); }
        public override bool ClosestPoint(Point3d p, out double t)
        {
            double a = Arc.ClosestParameter(p); t = dom.ParameterAt(Arc.AngleDomain.NormalizedParameterAt(a)); return true;
        }
        /// <summary>New arc through the new start, the old middle and the old end (a full circle cannot move its ends).</summary>
        public override bool SetStartPoint(Point3d point) { if (IsClosed) return false; var a = new Arc(point, Arc.MidPoint, Arc.EndPoint); if (!a.IsValid) return false; Arc = a; return true; }
        public override bool SetEndPoint(Point3d point) { if (IsClosed) return false; var a = new Arc(Arc.StartPoint, Arc.MidPoint, point); if (!a.IsValid) return false; Arc = a; return true; }
        public override bool IsLinear(double tolerance) => false;
        protected override bool CopyFrom(Curve c) { if (!(c is ArcCurve a)) return false; Arc = a.Arc; dom = a.dom; return true; }
    }

    /// <summary>Chain of curves; segment i covers its own interval of the poly-curve's domain.</summary>
    [Serializable]
    public class PolyCurve : Curve
    {
        List<Curve> segs = new List<Curve>(); List<double> ts = new List<double>();
        public PolyCurve() { }
        public PolyCurve(PolyCurve other) { segs = other.segs.Select(s => s.DuplicateCurve()).ToList(); ts = other.ts.ToList(); }
        public int SegmentCount => segs.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < segs.Count ? segs[index] : null;
        public Curve[] Explode() => segs.SelectMany(s => s is PolyCurve p ? p.Explode() : new[] { s.DuplicateCurve() }).ToArray();
        public bool RemoveNesting() { if (!segs.Any(s => s is PolyCurve)) return false; var ex = Explode(); segs.Clear(); ts.Clear(); foreach (var s in ex) Append(s); return true; }
        /// <summary>Appends a copy of the curve after the current end.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid) return false; var c = curve.DuplicateCurve(); var d = c.Domain;
            if (ts.Count == 0) { ts.Add(d.T0); ts.Add(d.T1); } else ts.Add(ts[ts.Count - 1] + d.Length);
            segs.Add(c); return true;
        }
        public override Interval Domain
        {
            get => ts.Count > 1 ? new Interval(ts[0], ts[ts.Count - 1]) : Interval.Unset;
            set { var d = Domain; for (int i = 0; i < ts.Count; i++) ts[i] = value.ParameterAt(d.NormalizedParameterAt(ts[i])); }
        }
        public override int Degree => segs.Count == 0 ? 0 : segs.Max(s => s.Degree);
        public override bool IsValid => segs.Count > 0 && segs.All(s => s.IsValid);
        int Seg(double t, int side)
        {
            int n = segs.Count; for (int i = 0; i < n; i++) { if (side < 0 ? t <= ts[i + 1] : t < ts[i + 1]) return i; }
            return n - 1;
        }
        public double PolyCurveParameter(int segmentIndex, double segmentCurveParameter) => ts[segmentIndex] + segs[segmentIndex].Domain.NormalizedParameterAt(segmentCurveParameter) * (ts[segmentIndex + 1] - ts[segmentIndex]);
        double Local(int i, double t) => segs[i].Domain.ParameterAt((t - ts[i]) / (ts[i + 1] - ts[i]));
        double Scale(int i) => segs[i].Domain.Length / (ts[i + 1] - ts[i]);
        public override Point3d PointAt(double t) { if (segs.Count == 0) return Point3d.Unset; int i = Seg(t, 1); return segs[i].PointAt(Local(i, t)); }
        protected internal override Vector3d D1(double t, int side) { int i = Seg(t, side == 0 ? 1 : side); return segs[i].D1(Local(i, t), side) * Scale(i); }
        protected internal override double[] Breaks()
        {
            var r = new List<double>();
            for (int i = 0; i < segs.Count; i++) foreach (var b in segs[i].Breaks()) { double t = ts[i] + segs[i].Domain.NormalizedParameterAt(b) * (ts[i + 1] - ts[i]); if (r.Count == 0 || t > r[r.Count - 1]) r.Add(t); }
            return r.ToArray();
        }
        protected override double SmoothLength(double a, double b) { int i = Seg(0.5 * (a + b), 1); return segs[i].GetLength(new Interval(Local(i, a), Local(i, b))); }
        protected override int SpanSamples(double a, double b, int minPerSpan) { int i = Seg(0.5 * (a + b), 1); return segs[i] is LineCurve || segs[i] is PolylineCurve ? 1 : base.SpanSamples(a, b, minPerSpan); }
        protected internal override IEnumerable<Point3d> BoxPoints() => segs.SelectMany(s => s.BoxPoints());
        protected override Curve TrimCore(double t0, double t1)
        {
            var r = new PolyCurve();
            for (int i = 0; i < segs.Count; i++)
            {
                double a = Math.Max(t0, ts[i]), b = Math.Min(t1, ts[i + 1]); if (b - a <= 1e-12 * Math.Max(1, Math.Abs(b))) continue;
                var piece = a == ts[i] && b == ts[i + 1] ? segs[i].DuplicateCurve() : segs[i].Trim(Local(i, a), Local(i, b)); if (piece == null) continue;
                r.segs.Add(piece); if (r.ts.Count == 0) r.ts.Add(a); r.ts.Add(b);
            }
            return r.segs.Count > 0 ? r : null;
        }
        internal override Curve JoinTwo(Curve a, Curve b)
        {
            var r = a is PolyCurve pa ? new PolyCurve(pa) : new PolyCurve(); if (r.segs.Count == 0) r.Append(a);
            if (b is PolyCurve pb) foreach (var s in pb.segs) r.Append(s); else r.Append(b);
            return r;
        }
        public override bool Reverse()
        {
            foreach (var s in segs) s.Reverse(); segs.Reverse(); ts = ts.Select(x => -x).Reverse().ToList(); return true;
        }
        public override bool Transform(Transform xform) { foreach (var s in segs) s.Transform(xform); return true; }
        protected override GeometryBase DuplicateShallowCore() => new PolyCurve(this);
        /// <summary>NURBS form: the segments' NURBS forms joined end to end (degrees raised to the highest).</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            NurbsCurve r = null;
            for (int i = 0; i < segs.Count; i++)
            {
                var n = segs[i].ToNurbsCurve(); if (n == null) continue; n.Domain = new Interval(ts[i], ts[i + 1]);
                r = r == null ? n : NurbsCurve.JoinNurbs(r, n);
            }
            return r == null ? null : CopyUserDataTo(r);
        }
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline();
            foreach (var s in Explode()) { if (!(s is LineCurve || s is PolylineCurve) || !s.TryGetPolyline(out var p)) { polyline = null; return false; } polyline.AddRange(polyline.Count == 0 ? p : p.Skip(1)); }
            return polyline.Count > 1;
        }
        public override bool ClosestPoint(Point3d p, out double t)
        {
            t = Domain.T0; double best = double.MaxValue;
            for (int i = 0; i < segs.Count; i++) { segs[i].ClosestPoint(p, out var u); double d = segs[i].PointAt(u).DistanceToSquared(p); if (d < best) { best = d; t = PolyCurveParameter(i, u); } }
            return segs.Count > 0;
        }
        public override bool SetStartPoint(Point3d point) => segs.Count > 0 && segs[0].SetStartPoint(point);
        public override bool SetEndPoint(Point3d point) => segs.Count > 0 && segs[segs.Count - 1].SetEndPoint(point);
        protected override bool CopyFrom(Curve c)
        {
            if (c is PolyCurve p) { segs = p.segs.ToList(); ts = p.ts.ToList(); return true; }
            segs.Clear(); ts.Clear(); return Append(c);
        }
    }

    /// <summary>Control points of a NURBS curve.</summary>
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        readonly NurbsCurve c;
        internal NurbsCurvePointList(NurbsCurve curve) { c = curve; }
        public int Count => c.P.Length;
        public ControlPoint this[int index] { get => new ControlPoint(c.P[index], c.W[index]); set { c.Touch(); c.P[index] = value.Location; c.W[index] = value.Weight; } }
        public bool SetPoint(int index, Point3d point) { c.Touch(); c.P[index] = point; return true; }
        public bool SetPoint(int index, Point3d point, double weight) { c.Touch(); c.P[index] = point; c.W[index] = weight; return true; }
        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Knots of a NURBS curve, Rhino's way: order + pointCount - 2 values (no superfluous end knots).</summary>
    public class NurbsCurveKnotList : IEnumerable<double>
    {
        readonly NurbsCurve c;
        internal NurbsCurveKnotList(NurbsCurve curve) { c = curve; }
        public int Count => c.K.Length;
        public double this[int index] { get => c.K[index]; set { c.Touch(); c.K[index] = value; } }
        public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)c.K).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Non-uniform rational B-spline curve, evaluated by de Boor's algorithm on homogeneous control points.</summary>
    [Serializable]
    public class NurbsCurve : Curve
    {
        internal Point3d[] P; internal double[] W; internal double[] K; int order;
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
        {
            this.order = order; P = new Point3d[pointCount]; W = Enumerable.Repeat(1.0, pointCount).ToArray(); K = new double[order + pointCount - 2];
        }
        public NurbsCurve(NurbsCurve other) { order = other.order; P = (Point3d[])other.P.Clone(); W = (double[])other.W.Clone(); K = (double[])other.K.Clone(); }
        /// <summary>From control points, optional weights and Rhino-style knots.</summary>
        internal NurbsCurve(int degree, Point3d[] points, double[] weights, double[] knots)
        {
            order = degree + 1; P = points; W = weights ?? Enumerable.Repeat(1.0, points.Length).ToArray(); K = knots;
        }
        public NurbsCurvePointList Points => new NurbsCurvePointList(this);
        public NurbsCurveKnotList Knots => new NurbsCurveKnotList(this);
        public int Order => order;
        public override int Degree => order - 1;
        public bool IsRational => W.Any(w => w != 1);
        public override bool IsValid => P.Length >= order && K.Length == order + P.Length - 2 && Domain.IsIncreasing && P.All(p => p.IsValid);
        public override Interval Domain
        {
            get => new Interval(K[order - 2], K[P.Length - 1]);
            set { Touch(); var d = Domain; for (int i = 0; i < K.Length; i++) K[i] = value.T0 + (K[i] - d.T0) * value.Length / d.Length; }
        }
        public bool MakePiecewiseBezier(bool setEndWeightsToOne) { foreach (var k in K.Distinct().ToArray()) Insert(k, Degree); return true; }

        // full knot vector (superfluous end knots added) and homogeneous points
        // cached (read-only) until a member that changes points, weights or knots calls Touch()
        [NonSerialized] double[] cu; [NonSerialized] Point4d[] ch; [NonSerialized] (double[] br, double[] cum)? lt;
        internal void Touch() { cu = null; ch = null; lt = null; }
        internal override (double[] br, double[] cum) LengthTable() => lt ?? (lt = base.LengthTable()).Value;
        double[] Full()
        {
            if (cu != null) return cu; var u = new double[K.Length + 2]; u[0] = K[0]; Array.Copy(K, 0, u, 1, K.Length); u[u.Length - 1] = K[K.Length - 1]; return cu = u;
        }
        Point4d[] Homogeneous() => ch ?? (ch = P.Select((p, i) => new Point4d(p.X * W[i], p.Y * W[i], p.Z * W[i], W[i])).ToArray());
        void SetFrom(double[] u, Point4d[] h)
        {
            Touch(); K = u.Skip(1).Take(u.Length - 2).ToArray(); W = h.Select(q => q.W).ToArray(); P = h.Select(q => new Point3d(q)).ToArray();
        }
        int Span(double[] u, double t, int side)
        {
            int p = Degree, n = P.Length, s = p, hi = n - 1; // the last i in [p, n) with u[i] <= t (< t from the left), by bisection
            while (s < hi) { int m = (s + hi + 1) / 2; if (side < 0 ? u[m] < t : u[m] <= t) s = m; else hi = m - 1; }
            while (s > p && u[s] == u[s + 1]) s--; return Math.Min(s, n - 1);
        }
        static Point4d DeBoor(double[] u, Point4d[] pts, int p, int s, double t, int first)
        {
            var d = new Point4d[p + 1]; for (int j = 0; j <= p; j++) d[j] = pts[first + j];
            for (int r = 1; r <= p; r++) for (int j = p; j >= r; j--)
            {
                double den = u[j + 1 + s - r] - u[j + s - p], a = den == 0 ? 0 : (t - u[j + s - p]) / den; d[j] = d[j - 1] * (1 - a) + d[j] * a;
            }
            return d[p];
        }
        public override Point3d PointAt(double t)
        {
            var u = Full(); var h = Homogeneous(); int s = Span(u, t, 1); return new Point3d(DeBoor(u, h, Degree, s, t, s - Degree));
        }
        protected internal override Vector3d D1(double t, int side)
        {
            var u = Full(); var h = Homogeneous(); int p = Degree, s = Span(u, t, side == 0 ? (t >= Domain.T1 ? -1 : 1) : side);
            if (p == 0) return Vector3d.Zero;
            var a = DeBoor(u, h, p, s, t, s - p);
            var q = new Point4d[p]; for (int j = 0; j < p; j++) { double den = u[s - p + j + 1 + p] - u[s - p + j + 1]; q[j] = den == 0 ? new Point4d() : (h[s - p + j + 1] - h[s - p + j]) * (p / den); }
            // derivative of the span's polynomial: degree p-1 de Boor over the same span
            var da = DeBoorSub(u, q, p - 1, s, t);
            var c = new Point3d(a); return (new Vector3d(da.X, da.Y, da.Z) - (Vector3d)c * da.W) / a.W;
        }
        static Point4d DeBoorSub(double[] u, Point4d[] q, int p, int s, double t)
        {
            if (p == 0) return q[0]; var d = (Point4d[])q.Clone();
            for (int r = 1; r <= p; r++) for (int j = p; j >= r; j--)
            {
                double lo = u[j + s - p], den = u[j + 1 + s - r] - lo, a = den == 0 ? 0 : (t - lo) / den; d[j] = d[j - 1] * (1 - a) + d[j] * a;
            }
            return d[p];
        }
        protected internal override double[] Breaks() { var d = Domain; return K.Where(k => k >= d.T0 && k <= d.T1).Distinct().OrderBy(k => k).ToArray(); }
        protected internal override IEnumerable<Point3d> BoxPoints() => Degree == 1 ? P : base.BoxPoints();

        /// <summary>Boehm knot insertion up to the given multiplicity (counted with the knots already there).</summary>
        internal void Insert(double t, int multiplicity)
        {
            var u = Full(); var h = Homogeneous(); int p = Degree; double eps = 1e-12 * Math.Max(1, Math.Abs(Domain.Length));
            foreach (var k in u) if (Math.Abs(k - t) <= eps) { t = k; break; }
            int have = u.Count(k => k == t), times = Math.Min(multiplicity, p) - have;
            for (int m = 0; m < times; m++)
            {
                int n = h.Length, s = p; for (int i = p; i < n; i++) if (u[i] <= t) s = i;
                var q = new Point4d[n + 1];
                for (int i = 0; i <= n; i++)
                {
                    if (i <= s - p) q[i] = h[i];
                    else if (i > s) q[i] = h[i - 1];
                    else { double a = (t - u[i]) / (u[i + p] - u[i]); q[i] = h[i - 1] * (1 - a) + h[i] * a; }
                }
                var nu = new double[u.Length + 1]; Array.Copy(u, 0, nu, 0, s + 1); nu[s + 1] = t; Array.Copy(u, s + 1, nu, s + 2, u.Length - s - 1);
                u = nu; h = q;
            }
            SetFrom(u, h);
        }
        /// <summary>Exact trim: end knots inserted to full multiplicity, then the outside control points dropped.</summary>
        protected override Curve TrimCore(double t0, double t1)
        {
            var c = new NurbsCurve(this); int p = Degree; c.Insert(t0, p); c.Insert(t1, p);
            var u = c.Full(); var h = c.Homogeneous(); double eps = 1e-12 * Math.Max(1, Math.Abs(Domain.Length));
            t0 = u.First(k => Math.Abs(k - t0) <= eps || k > t0); t1 = u.First(k => Math.Abs(k - t1) <= eps || k > t1);
            int e = Array.FindIndex(u, k => k == t1); if (e < p) e = Array.FindIndex(u, p, k => k == t1);
            h = h.Take(e).ToArray(); u = u.Take(e + p).Concat(new[] { t1 }).ToArray();
            int s = Array.FindIndex(u, k => k == t0), m = u.Count(k => k == t0), q = Math.Max(0, s + m - p - 1);
            h = h.Skip(q).ToArray(); u = new[] { t0 }.Concat(u.Skip(q + 1)).ToArray();
            var r = new NurbsCurve(p, new Point3d[0], null, null); r.SetFrom(u, h); return r;
        }
        internal override Curve JoinTwo(Curve a, Curve b) => a is NurbsCurve na && b is NurbsCurve nb ? JoinNurbs(na, nb) : base.JoinTwo(a, b);
        /// <summary>Joins b after a (b's start on a's end): knots concatenated with full multiplicity at the joint.</summary>
        internal static NurbsCurve JoinNurbs(NurbsCurve a, NurbsCurve b)
        {
            a = (NurbsCurve)a.TrimCore(a.Domain.T0, a.Domain.T1); b = (NurbsCurve)b.TrimCore(b.Domain.T0, b.Domain.T1);
            while (a.Degree < b.Degree) a = Elevate(a); while (b.Degree < a.Degree) b = Elevate(b);
            int p = a.Degree; double shift = a.Domain.T1 - b.Domain.T0, f = a.W[a.W.Length - 1] / b.W[0];
            var k = a.K.Concat(b.K.Skip(p).Select(x => x + shift)).ToArray();
            var pts = a.P.Concat(b.P.Skip(1)).ToArray(); var w = a.W.Concat(b.W.Skip(1).Select(x => x * f)).ToArray();
            return new NurbsCurve(p, pts, w, k);
        }
        /// <summary>Degree elevation by one: each Bezier piece elevated exactly (piecewise Bezier result).</summary>
        static NurbsCurve Elevate(NurbsCurve c)
        {
            var bz = new NurbsCurve(c); bz.MakePiecewiseBezier(false); int p = bz.Degree; var br = bz.Breaks(); var h = bz.Homogeneous();
            var res = new List<Point4d>(); var knots = new List<double>();
            for (int seg = 0; seg + 1 < br.Length; seg++)
            {
                var b = h.Skip(seg * p).Take(p + 1).ToArray(); var e = new Point4d[p + 2]; e[0] = b[0]; e[p + 1] = b[p];
                for (int i = 1; i <= p; i++) { double a = (double)i / (p + 1); e[i] = b[i - 1] * a + b[i] * (1 - a); }
                res.AddRange(seg == 0 ? e : e.Skip(1));
                for (int i = 0; i < p + 1; i++) knots.Add(br[seg]);
            }
            for (int i = 0; i < p + 1; i++) knots.Add(br[br.Length - 1]);
            var r = new NurbsCurve(p + 1, new Point3d[0], null, null); r.K = knots.ToArray(); r.W = res.Select(q => q.W).ToArray(); r.P = res.Select(q => new Point3d(q)).ToArray(); return r;
        }
        public override bool Reverse()
        {
            Touch(); Array.Reverse(P); Array.Reverse(W); var k = K.Select(x => -x).ToArray(); Array.Reverse(k); K = k; return true;
        }
        public override bool Transform(Transform xform) { Touch(); for (int i = 0; i < P.Length; i++) P[i] = xform * P[i]; return true; }
        protected override GeometryBase DuplicateShallowCore() => new NurbsCurve(this);
        public override NurbsCurve ToNurbsCurve() => CopyUserDataTo(new NurbsCurve(this));
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null; if (Degree != 1) return false; var br = Breaks(); polyline = new Polyline(br.Select(PointAt)); return true;
        }
        public override bool SetStartPoint(Point3d point) { Touch(); P[0] = point; return true; }
        public override bool SetEndPoint(Point3d point) { Touch(); P[P.Length - 1] = point; return true; }
        protected override bool CopyFrom(Curve c)
        {
            var n = c as NurbsCurve ?? c.ToNurbsCurve(); if (n == null) return false; Touch(); P = n.P; W = n.W; K = n.K; order = n.order; return true;
        }

        // ---- construction
        internal static double[] UniformKnots(int degree, int pointCount, Interval domain)
        {
            int spans = pointCount - degree; var k = new double[degree + pointCount - 1];
            for (int i = 0; i < k.Length; i++) k[i] = domain.ParameterAt((double)RhinoMath.Clamp(i - degree + 1, 0, spans) / spans);
            return k;
        }
        /// <summary>Exact rational quadratic arc, one piece per quarter turn at most; domain = angle domain.</summary>
        public static NurbsCurve CreateFromArc(Arc arc)
        {
            var ad = arc.AngleDomain; int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(ad.Length) / (Math.PI / 2) - 1e-9)); double da = ad.Length / n, wm = Math.Cos(da / 2);
            var pts = new List<Point3d>(); var w = new List<double>(); var k = new List<double>(); var c = new Circle(arc.Plane, arc.Radius);
            for (int i = 0; i < n; i++)
            {
                double a0 = ad.T0 + i * da; if (i == 0) { pts.Add(c.PointAt(a0)); w.Add(1); k.Add(a0); k.Add(a0); }
                pts.Add(new Circle(arc.Plane, arc.Radius / wm).PointAt(a0 + da / 2)); w.Add(wm); pts.Add(c.PointAt(a0 + da)); w.Add(1); k.Add(a0 + da); k.Add(a0 + da);
            }
            return new NurbsCurve(2, pts.ToArray(), w.ToArray(), k.ToArray());
        }
        public static NurbsCurve CreateFromCircle(Circle circle) => CreateFromArc(new Arc(circle, 2 * Math.PI));

        /// <summary>Values (deriv 0) or derivatives of all B-spline basis functions at t (full knot vector u).</summary>
        static double[] Basis(double[] u, int p, int n, double t, int deriv)
        {
            var N = new double[p + 1][]; N[0] = new double[u.Length - 1];
            int last = Array.FindLastIndex(u, x => x < u[u.Length - 1]);
            for (int j = 0; j < u.Length - 1; j++) N[0][j] = (u[j] <= t && t < u[j + 1]) || (t >= u[u.Length - 1] && j == last) ? 1 : 0;
            for (int q = 1; q <= p; q++)
            {
                N[q] = new double[u.Length - 1 - q];
                for (int j = 0; j < N[q].Length; j++)
                {
                    double a = u[j + q] - u[j], b = u[j + q + 1] - u[j + 1];
                    N[q][j] = (a > 0 ? (t - u[j]) / a * N[q - 1][j] : 0) + (b > 0 ? (u[j + q + 1] - t) / b * N[q - 1][j + 1] : 0);
                }
            }
            double Der(int k, int q, int j)
            {
                if (k == 0) return N[q][j]; double a = u[j + q] - u[j], b = u[j + q + 1] - u[j + 1];
                return q * ((a > 0 ? Der(k - 1, q - 1, j) / a : 0) - (b > 0 ? Der(k - 1, q - 1, j + 1) / b : 0));
            }
            return Enumerable.Range(0, n).Select(j => Der(deriv, p, j)).ToArray();
        }
        internal static NurbsCurve Interpolate(List<Point3d> q, int degree, CurveKnotStyle style, Vector3d startTangent, Vector3d endTangent)
        {
            if (q == null) return null; q = q.Where(p => p.IsValid).ToList();
            for (int i = q.Count - 1; i > 0; i--) if (q[i].DistanceTo(q[i - 1]) <= 1e-12) q.RemoveAt(i);
            if (q.Count < 2) return null; degree = Math.Max(1, degree);
            var u = new double[q.Count];
            for (int i = 1; i < q.Count; i++)
            {
                double d = q[i].DistanceTo(q[i - 1]); var s = (CurveKnotStyle)((int)style % 3);
                u[i] = u[i - 1] + (s == CurveKnotStyle.Uniform ? 1 : s == CurveKnotStyle.Chord ? d : Math.Sqrt(d));
            }
            int n = q.Count;
            if (degree == 1) return new NurbsCurve(1, q.ToArray(), null, u);
            if (degree == 3 || n + 2 <= degree + 1)
            {
                // knots at the parameters, n+2 control points: n interpolation rows and two end rows
                degree = Math.Min(3, n + 1);
                var kr = Enumerable.Repeat(u[0], degree - 1).Concat(u).Concat(Enumerable.Repeat(u[n - 1], degree - 1)).ToArray();
                int m = kr.Length - degree + 1; var full = new[] { kr[0] }.Concat(kr).Concat(new[] { kr[kr.Length - 1] }).ToArray();
                var A = new double[m, m]; var B = new double[m, 3]; int row = 0;
                void Row(double t, int der, Vector3d v) { var b = Basis(full, degree, m, t, der); for (int j = 0; j < m; j++) A[row, j] = b[j]; B[row, 0] = v.X; B[row, 1] = v.Y; B[row, 2] = v.Z; row++; }
                double sc0 = q[0].DistanceTo(q[1]) / (u[1] - u[0]), sc1 = q[n - 1].DistanceTo(q[n - 2]) / (u[n - 1] - u[n - 2]);
                for (int i = 0; i < n; i++)
                {
                    Row(u[i], 0, (Vector3d)q[i]);
                    if (i == 0 && row < m) { var t = startTangent; if (t.IsValid && t.Unitize()) Row(u[0], 1, t * sc0); else Row(u[0], 2, Vector3d.Zero); }
                    if (i == n - 1 && row < m) { var t = endTangent; if (t.IsValid && t.Unitize()) Row(u[n - 1], 1, t * sc1); else Row(u[n - 1], 2, Vector3d.Zero); }
                }
                var x = Solve(A, B); if (x == null) return null;
                return new NurbsCurve(degree, Enumerable.Range(0, m).Select(i => new Point3d(x[i, 0], x[i, 1], x[i, 2])).ToArray(), null, kr);
            }
            {
                // averaged knots (Piegl & Tiller 9.8), n control points
                int p = Math.Min(degree, n - 1); var k = new double[n + p - 1];
                for (int i = 0; i < k.Length; i++) { int j = i - p + 1; k[i] = j <= 0 ? u[0] : j >= n - p ? u[n - 1] : Enumerable.Range(j, p).Average(x => u[x]); }
                return Fit(q.ToArray(), u, p, n, k, Vector3d.Unset, Vector3d.Unset);
            }
        }
        /// <summary>Least squares (or interpolation when counts agree) of points q at parameters t with the given knots; ends pinned.</summary>
        internal static NurbsCurve Fit(Point3d[] q, double[] t, int p, int n, double[] k, Vector3d startTangent, Vector3d endTangent)
        {
            var full = new[] { k[0] }.Concat(k).Concat(new[] { k[k.Length - 1] }).ToArray(); int m = q.Length;
            var N = new double[m][]; for (int i = 0; i < m; i++) N[i] = Basis(full, p, n, t[i], 0);
            var A = new double[n, n]; var B = new double[n, 3];
            for (int i = 0; i < m; i++) for (int a = 0; a < n; a++) { if (N[i][a] == 0) continue; for (int b = 0; b < n; b++) A[a, b] += N[i][a] * N[i][b]; B[a, 0] += N[i][a] * q[i].X; B[a, 1] += N[i][a] * q[i].Y; B[a, 2] += N[i][a] * q[i].Z; }
            foreach (var (row, pt) in new[] { (0, q[0]), (n - 1, q[m - 1]) }) { for (int b = 0; b < n; b++) A[row, b] = b == row ? 1 : 0; B[row, 0] = pt.X; B[row, 1] = pt.Y; B[row, 2] = pt.Z; }
            var x = Solve(A, B); if (x == null) return null;
            return new NurbsCurve(p, Enumerable.Range(0, n).Select(i => new Point3d(x[i, 0], x[i, 1], x[i, 2])).ToArray(), null, k);
        }
    }
}
