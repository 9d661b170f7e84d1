// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): surfaces (NURBS evaluated by their basis functions, planes, extrusions).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum IsoStatus { None, West, South, East, North }
    public enum LoftType { Normal, Straight, Developable }

    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public virtual NurbsSurface ToNurbsSurface() => NurbsSurface.FromGrid(SampleGrid(Math.Max(3, Degree(0) * 8), Math.Max(3, Degree(1) * 8)), 1, 1).WithDomains(Domain(0), Domain(1));
        public virtual int Degree(int direction) => 3;
        public virtual bool IsPeriodic(int direction) => false;
        public virtual bool SetDomain(int direction, Interval domain) => false;
        public Brep ToBrep() => Brep.CreateFromSurface(this);
        public virtual bool IsClosed(int direction)
        {
            Interval du = Domain(0), dv = Domain(1);
            for (int i = 0; i <= 4; i++)
            {
                double s = i / 4.0;
                Point3d a = direction == 0 ? PointAt(du.Min, dv.ParameterAt(s)) : PointAt(du.ParameterAt(s), dv.Min);
                Point3d b = direction == 0 ? PointAt(du.Max, dv.ParameterAt(s)) : PointAt(du.ParameterAt(s), dv.Max);
                if (a.DistanceTo(b) > 1e-6) return false;
            }
            return true;
        }

        // derivatives by central differences of the exact evaluation
        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            point = PointAt(u, v);
            Interval du = Domain(0), dv = Domain(1);
            double hu = Math.Max(du.Length, 1e-9) * 1e-5, hv = Math.Max(dv.Length, 1e-9) * 1e-5;
            double u0 = Math.Max(du.Min, u - hu), u1 = Math.Min(du.Max, u + hu), v0 = Math.Max(dv.Min, v - hv), v1 = Math.Min(dv.Max, v + hv);
            derivatives = new[] { (PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0), (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0) };
            return true;
        }
        public virtual Vector3d NormalAt(double u, double v)
        {
            Evaluate(u, v, 1, out _, out var d);
            var n = Vector3d.CrossProduct(d[0], d[1]);
            if (n.IsTiny(1e-14))
            {   // degenerate (collapsed) side: step inwards
                Interval du = Domain(0), dv = Domain(1);
                Evaluate(du.ParameterAt(0.5 + 0.999 * (du.NormalizedParameterAt(u) - 0.5)), dv.ParameterAt(0.5 + 0.999 * (dv.NormalizedParameterAt(v) - 0.5)), 1, out _, out d);
                n = Vector3d.CrossProduct(d[0], d[1]);
            }
            n.Unitize();
            return n;
        }

        // closest point: search on a grid, then Newton steps on the parameters
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            const int n = 24;
            double best = double.MaxValue; u = du.Min; v = dv.Min;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double uu = du.ParameterAt(i / (double)n), vv = dv.ParameterAt(j / (double)n);
                    double d = PointAt(uu, vv).DistanceToSquared(testPoint);
                    if (d < best) { best = d; u = uu; v = vv; }
                }
            for (int it = 0; it < 30; it++)
            {
                Evaluate(u, v, 1, out var p, out var d);
                var r = p - testPoint;
                double a = d[0] * d[0], b = d[0] * d[1], c = d[1] * d[1], e = r * d[0], f = r * d[1];
                {   // Newton: the curvature terms r·S_uu, r·S_uv, r·S_vv by differences (without them far points converge slowly)
                    double hu = Math.Max(du.Length, 1e-9) * 1e-4, hv = Math.Max(dv.Length, 1e-9) * 1e-4;
                    double uc = Math.Max(du.Min + hu, Math.Min(du.Max - hu, u)), vc = Math.Max(dv.Min + hv, Math.Min(dv.Max - hv, v));
                    Point3d pc = PointAt(uc, vc), pu0 = PointAt(uc - hu, vc), pu1 = PointAt(uc + hu, vc), pv0 = PointAt(uc, vc - hv), pv1 = PointAt(uc, vc + hv);
                    double ruu = r * ((pu1 - pc) + (pu0 - pc)) / (hu * hu), rvv = r * ((pv1 - pc) + (pv0 - pc)) / (hv * hv);
                    double ruv = r * ((PointAt(uc + hu, vc + hv) - PointAt(uc + hu, vc - hv)) - (PointAt(uc - hu, vc + hv) - PointAt(uc - hu, vc - hv))) / (4 * hu * hv);
                    if ((a + ruu) > 0 && (a + ruu) * (c + rvv) - (b + ruv) * (b + ruv) > 0) { a += ruu; b += ruv; c += rvv; }
                }
                double det = a * c - b * b;
                if (Math.Abs(det) < 1e-20) break;
                double su = (c * e - b * f) / det, sv = (a * f - b * e) / det;
                double nu = u, nv = v, f0 = p.DistanceToSquared(testPoint);
                bool better = false;
                for (double k = 1; k > 1e-3 && !better; k /= 2)
                {   // damped step, kept inside the domain
                    nu = Math.Max(du.Min, Math.Min(du.Max, u - k * su)); nv = Math.Max(dv.Min, Math.Min(dv.Max, v - k * sv));
                    better = PointAt(nu, nv).DistanceToSquared(testPoint) <= f0;
                }
                if (!better) break;
                bool done = Math.Abs(nu - u) < 1e-12 * (1 + du.Length) && Math.Abs(nv - v) < 1e-12 * (1 + dv.Length);
                u = nu; v = nv;
                if (done) break;
            }
            return true;
        }

        // iso-curve: exact on NURBS (see NurbsSurface), interpolated through samples elsewhere
        public virtual Curve IsoCurve(int direction, double constantParameter)
        {
            var d = Domain(direction == 0 ? 0 : 1);
            var pts = new List<Point3d>();
            for (int i = 0; i <= 32; i++)
            {
                double t = d.ParameterAt(i / 32.0);
                pts.Add(direction == 0 ? PointAt(t, constantParameter) : PointAt(constantParameter, t));
            }
            return SurfaceMath.Interpolate(pts, 3);
        }

        public virtual bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool IsPlanar() => IsPlanar(1e-6);
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = SampleGrid(8, 8).Cast<Point3d>().ToList();
            return SurfaceMath.FitPlane(pts, tolerance, out plane);
        }

        // extension: the surface is continued by a ruled strip along its edge tangents (plain, not the kernel's smooth extension)
        public Surface Extend(IsoStatus edge, double length, bool smooth)
        {
            var ns = ToNurbsSurface();
            return ns?.ExtendRuled(edge, length);
        }

        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || !direction.IsValid || direction.IsTiny(1e-12)) return null;
            return new Extrusion(profile, direction);
        }

        internal Point3d[,] SampleGrid(int nu, int nv)
        {
            Interval du = Domain(0), dv = Domain(1);
            var g = new Point3d[nu + 1, nv + 1];
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                    g[i, j] = PointAt(du.ParameterAt(i / (double)nu), dv.ParameterAt(j / (double)nv));
            return g;
        }

        protected internal override IEnumerable<Point3d> BoxPoints() => SampleGrid(16, 16).Cast<Point3d>();
    }

    public class NurbsSurface : Surface
    {
        internal int dim = 3, orderU, orderV;
        internal bool rational;
        internal ControlPoint[,] cps;
        internal double[] ku, kv; // Rhino convention: count + order - 2 knots

        NurbsSurface(int dimension, bool isRational, int orderU, int orderV, int countU, int countV)
        {
            dim = dimension; rational = isRational; this.orderU = orderU; this.orderV = orderV;
            cps = new ControlPoint[countU, countV];
            for (int i = 0; i < countU; i++) for (int j = 0; j < countV; j++) cps[i, j] = new ControlPoint(0, 0, 0, 1);
            ku = SurfaceMath.ClampedKnots(countU, orderU - 1);
            kv = SurfaceMath.ClampedKnots(countV, orderV - 1);
        }
        public static NurbsSurface Create(int dimension, bool isRational, int order0, int order1, int controlPointCount0, int controlPointCount1)
        {
            if (order0 < 2 || order1 < 2 || controlPointCount0 < order0 || controlPointCount1 < order1) return null;
            return new NurbsSurface(dimension, isRational, order0, order1, controlPointCount0, controlPointCount1);
        }
        // grid of control points with clamped uniform knots
        internal static NurbsSurface FromGrid(Point3d[,] g, int degreeU, int degreeV)
        {
            int nu = g.GetLength(0), nv = g.GetLength(1);
            var s = new NurbsSurface(3, false, Math.Min(degreeU, nu - 1) + 1, Math.Min(degreeV, nv - 1) + 1, nu, nv);
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) s.cps[i, j] = new ControlPoint(g[i, j].X, g[i, j].Y, g[i, j].Z, 1);
            return s;
        }
        // surface through a grid of points (interpolation in both directions, chord-length parameters)
        internal static NurbsSurface Through(Point3d[,] g, int degreeU, int degreeV)
        {
            int nu = g.GetLength(0), nv = g.GetLength(1);
            int pu = Math.Min(degreeU, nu - 1), pv = Math.Min(degreeV, nv - 1);
            var tu = SurfaceMath.AverageParams(g, 0); var tv = SurfaceMath.AverageParams(g, 1);
            var kU = SurfaceMath.AveragedKnots(tu, pu); var kV = SurfaceMath.AveragedKnots(tv, pv);
            var r = new Point3d[nu, nv];
            for (int j = 0; j < nv; j++)
            {
                var col = SurfaceMath.Solve(Enumerable.Range(0, nu).Select(i => g[i, j]).ToArray(), tu, kU, pu);
                for (int i = 0; i < nu; i++) r[i, j] = col[i];
            }
            var s = new NurbsSurface(3, false, pu + 1, pv + 1, nu, nv);
            for (int i = 0; i < nu; i++)
            {
                var row = SurfaceMath.Solve(Enumerable.Range(0, nv).Select(j => r[i, j]).ToArray(), tv, kV, pv);
                for (int j = 0; j < nv; j++) s.cps[i, j] = new ControlPoint(row[j].X, row[j].Y, row[j].Z, 1);
            }
            s.ku = kU.Skip(1).Take(kU.Length - 2).ToArray(); s.kv = kV.Skip(1).Take(kV.Length - 2).ToArray();
            return s;
        }

        public NurbsSurfacePointList Points => new NurbsSurfacePointList(this);
        public NurbsSurfaceKnotList KnotsU => new NurbsSurfaceKnotList(this, 0);
        public NurbsSurfaceKnotList KnotsV => new NurbsSurfaceKnotList(this, 1);
        public override int Degree(int direction) => (direction == 0 ? orderU : orderV) - 1;
        public override Interval Domain(int direction)
        {
            var k = direction == 0 ? ku : kv; int p = Degree(direction);
            return new Interval(k[p - 1], k[k.Length - p]);
        }
        public override bool SetDomain(int direction, Interval domain)
        {
            var d = Domain(direction); var k = direction == 0 ? ku : kv;
            for (int i = 0; i < k.Length; i++) k[i] = domain.ParameterAt(d.NormalizedParameterAt(k[i]));
            return true;
        }
        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();

        public override Point3d PointAt(double u, double v)
        {
            int pu = Degree(0), pv = Degree(1);
            var fu = SurfaceMath.FullKnots(ku); var fv = SurfaceMath.FullKnots(kv);
            int su = SurfaceMath.FindSpan(fu, pu, cps.GetLength(0), u), sv = SurfaceMath.FindSpan(fv, pv, cps.GetLength(1), v);
            var nu = SurfaceMath.Basis(fu, pu, su, u); var nv = SurfaceMath.Basis(fv, pv, sv, v);
            double x = 0, y = 0, z = 0, w = 0;
            for (int i = 0; i <= pu; i++)
                for (int j = 0; j <= pv; j++)
                {
                    var c = cps[su - pu + i, sv - pv + j];
                    double wt = rational ? c.Weight : 1, b = nu[i] * nv[j] * wt;
                    x += b * c.Location.X; y += b * c.Location.Y; z += b * c.Location.Z; w += b;
                }
            return new Point3d(x / w, y / w, z / w);
        }

        // exact iso-curve: the control points of the other direction blended by this direction's basis
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            bool alongU = direction == 0; // direction 0: curve runs along u, v fixed
            int fixedDir = alongU ? 1 : 0, p = Degree(fixedDir);
            var fk = SurfaceMath.FullKnots(alongU ? kv : ku);
            int n = cps.GetLength(fixedDir), m = cps.GetLength(alongU ? 0 : 1);
            int span = SurfaceMath.FindSpan(fk, p, n, constantParameter);
            var b = SurfaceMath.Basis(fk, p, span, constantParameter);
            var nc = new NurbsCurve(3, rational, Degree(alongU ? 0 : 1) + 1, m);
            for (int a = 0; a < m; a++)
            {
                double x = 0, y = 0, z = 0, w = 0;
                for (int k = 0; k <= p; k++)
                {
                    var c = alongU ? cps[a, span - p + k] : cps[span - p + k, a];
                    double wt = rational ? c.Weight : 1;
                    x += b[k] * wt * c.Location.X; y += b[k] * wt * c.Location.Y; z += b[k] * wt * c.Location.Z; w += b[k] * wt;
                }
                nc.Points.SetPoint(a, new Point3d(x / w, y / w, z / w), w);
            }
            var kk = alongU ? ku : kv;
            for (int i = 0; i < kk.Length; i++) nc.Knots[i] = kk[i];
            return nc;
        }

        // the surface sampled on a fine grid plus one row `length` out along the boundary tangents (bilinear; the kernel extends smoothly)
        internal NurbsSurface ExtendRuled(IsoStatus edge, double length)
        {
            bool inU = edge == IsoStatus.West || edge == IsoStatus.East, atMin = edge == IsoStatus.West || edge == IsoStatus.South;
            if (!inU && edge != IsoStatus.South && edge != IsoStatus.North) return (NurbsSurface)Duplicate();
            Interval d = Domain(inU ? 0 : 1), o = Domain(inU ? 1 : 0);
            const int rows = 32, cols = 32;
            var lines = new List<Point3d[]>();
            for (int r = 0; r <= rows; r++)
                lines.Add(Enumerable.Range(0, cols + 1).Select(c => inU ? PointAt(d.ParameterAt(r / (double)rows), o.ParameterAt(c / (double)cols)) : PointAt(o.ParameterAt(c / (double)cols), d.ParameterAt(r / (double)rows))).ToArray());
            var ext = new Point3d[cols + 1];
            for (int c = 0; c <= cols; c++)
            {
                double te = atMin ? d.Min : d.Max, oc = o.ParameterAt(c / (double)cols);
                Evaluate(inU ? te : oc, inU ? oc : te, 1, out var pe, out var der);
                var tan = der[inU ? 0 : 1]; tan.Unitize();
                ext[c] = pe + tan * (atMin ? -length : length);
            }
            if (atMin) lines.Insert(0, ext); else lines.Add(ext);
            var g = new Point3d[inU ? lines.Count : cols + 1, inU ? cols + 1 : lines.Count];
            for (int r = 0; r < lines.Count; r++) for (int c = 0; c <= cols; c++) { if (inU) g[r, c] = lines[r][c]; else g[c, r] = lines[r][c]; }
            return FromGrid(g, 1, 1);
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < cps.GetLength(0); i++)
                for (int j = 0; j < cps.GetLength(1); j++)
                    cps[i, j] = new ControlPoint(xform * cps[i, j].Location, cps[i, j].Weight);
            return true;
        }
        protected override GeometryBase DuplicateShallowCore()
        {
            var s = (NurbsSurface)MemberwiseClone();
            s.cps = (ControlPoint[,])cps.Clone(); s.ku = (double[])ku.Clone(); s.kv = (double[])kv.Clone();
            return s;
        }
    }

    public class NurbsSurfacePointList
    {
        readonly NurbsSurface s;
        internal NurbsSurfacePointList(NurbsSurface s) { this.s = s; }
        public int CountU => s.cps.GetLength(0);
        public int CountV => s.cps.GetLength(1);
        public ControlPoint GetControlPoint(int u, int v) => s.cps[u, v];
        public bool SetControlPoint(int u, int v, ControlPoint cp) { s.cps[u, v] = cp; if (Math.Abs(cp.Weight - 1) > 1e-12) s.rational = true; return true; }
        public bool SetPoint(int u, int v, Point3d p, double weight) => SetControlPoint(u, v, new ControlPoint(p, weight));
    }

    public class NurbsSurfaceKnotList
    {
        readonly NurbsSurface s; readonly int dir;
        internal NurbsSurfaceKnotList(NurbsSurface s, int dir) { this.s = s; this.dir = dir; }
        double[] K => dir == 0 ? s.ku : s.kv;
        public int Count => K.Length;
        public double this[int index] { get => K[index]; set => K[index] = value; }
    }

    // plane surface: the plane with an x and y extent
    public class PlaneSurface : Surface
    {
        Plane plane; Interval dx, dy;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { this.plane = plane; dx = xExtents; dy = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? dx : dy;
        public override Point3d PointAt(double u, double v) => plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => plane.Normal;
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => plane.ClosestParameter(testPoint, out u, out v);
        public override int Degree(int direction) => 1;
        public override NurbsSurface ToNurbsSurface() => NurbsSurface.FromGrid(SampleGrid(1, 1), 1, 1).WithDomains(dx, dy);
        public override bool TryGetPlane(out Plane p, double tolerance) { p = plane; return true; }
        public override bool SetDomain(int direction, Interval domain) { if (direction == 0) dx = domain; else dy = domain; return true; }
        public override bool Transform(Transform xform) { plane.Transform(xform); return true; }
        protected override GeometryBase DuplicateShallowCore() => new PlaneSurface(plane, dx, dy);
    }

    // linear extrusion of a curve: S(u,v) = C(u) + v * direction, v in [0,1]
    public class Extrusion : Surface
    {
        Curve profile; Vector3d dir;
        internal Extrusion(Curve profile, Vector3d direction) { this.profile = profile.DuplicateCurve(); dir = direction; }
        // the curve projected to the plane, extruded along the plane's normal
        public static Extrusion Create(Curve curve, Plane plane, double height, bool cap)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve(); c.Transform(Geometry.Transform.PlanarProjection(plane));
            return new Extrusion(c, plane.Normal * height) { capped = cap && c.IsClosed };
        }
        bool capped;
        public override Interval Domain(int direction) => direction == 0 ? profile.Domain : new Interval(0, 1);
        public override Point3d PointAt(double u, double v) => profile.PointAt(u) + dir * v;
        public override int Degree(int direction) => direction == 0 ? Math.Max(1, profile.Degree) : 1;
        public override NurbsSurface ToNurbsSurface()
        {
            var nc = profile.ToNurbsCurve();
            if (nc == null) return base.ToNurbsSurface();
            int n = nc.Points.Count;
            var s = NurbsSurface.Create(3, nc.IsRational, nc.Order, 2, n, 2);
            for (int i = 0; i < n; i++)
            {
                var cp = nc.Points[i];
                s.Points.SetControlPoint(i, 0, new ControlPoint(cp.Location, cp.Weight));
                s.Points.SetControlPoint(i, 1, new ControlPoint(cp.Location + dir, cp.Weight));
            }
            for (int i = 0; i < nc.Knots.Count; i++) s.KnotsU[i] = nc.Knots[i];
            return s;
        }
        public new Brep ToBrep()
        {
            var b = Brep.CreateFromSurface(this);
            if (capped)
            {
                var top = profile.DuplicateCurve(); top.Translate(dir);
                var caps = Brep.CreatePlanarBreps(new[] { profile, top }, 1e-6);
                if (caps != null) foreach (var c in caps) b.Append(c);
                b.JoinNakedEdges(1e-6);
            }
            return b;
        }
        public override bool Transform(Transform xform)
        {
            var end = profile.PointAtStart + dir;
            profile.Transform(xform);
            dir = xform * end - profile.PointAtStart;
            return true;
        }
        protected override GeometryBase DuplicateShallowCore() => new Extrusion(profile, dir) { capped = capped };
    }

    // surface given by a sampling function, used for sweeps and offsets (evaluated exactly from what it was made of)
    internal class FunctionSurface : Surface
    {
        readonly Func<double, double, Point3d> f; Interval du, dv; Transform xf = Geometry.Transform.Identity;
        internal FunctionSurface(Func<double, double, Point3d> f, Interval du, Interval dv) { this.f = f; this.du = du; this.dv = dv; }
        public override Interval Domain(int direction) => direction == 0 ? du : dv;
        public override Point3d PointAt(double u, double v) => xf * f(u, v);
        public override NurbsSurface ToNurbsSurface() => NurbsSurface.Through(SampleGrid(24, 24), 3, 3).WithDomains(du, dv);
        public override bool Transform(Transform xform) { xf = xform * xf; return true; }
        protected override GeometryBase DuplicateShallowCore() => new FunctionSurface(f, du, dv) { xf = xf };
    }

    internal static class SurfaceMath
    {
        internal static NurbsSurface WithDomains(this NurbsSurface s, Interval du, Interval dv) { s.SetDomain(0, du); s.SetDomain(1, dv); return s; }
        internal static double[] ClampedKnots(int count, int degree)
        {
            var k = new double[count + degree - 1];
            for (int i = 0; i < k.Length; i++) k[i] = Math.Min(Math.Max(i - degree + 1, 0), count - degree);
            return k;
        }
        internal static double[] FullKnots(double[] k)
        {
            var f = new double[k.Length + 2]; f[0] = k[0]; f[f.Length - 1] = k[k.Length - 1];
            Array.Copy(k, 0, f, 1, k.Length); return f;
        }
        internal static int FindSpan(double[] U, int p, int n, double t)
        {
            if (t >= U[n]) return n - 1;
            if (t <= U[p]) return p;
            int span = p;
            while (span < n - 1 && t >= U[span + 1]) span++;
            return span;
        }
        internal static double[] Basis(double[] U, int p, int span, double t)
        {
            var N = new double[p + 1]; var left = new double[p + 1]; var right = new double[p + 1];
            N[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - U[span + 1 - j]; right[j] = U[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double den = right[r + 1] + left[j - r], tmp = den == 0 ? 0 : N[r] / den;
                    N[r] = saved + right[r + 1] * tmp; saved = left[j - r] * tmp;
                }
                N[j] = saved;
            }
            return N;
        }
        internal static double[] AverageParams(Point3d[,] g, int dir)
        {
            int n = g.GetLength(dir), m = g.GetLength(1 - dir);
            var t = new double[n];
            for (int k = 0; k < m; k++)
            {
                var pts = Enumerable.Range(0, n).Select(i => dir == 0 ? g[i, k] : g[k, i]).ToArray();
                var c = ChordParams(pts);
                for (int i = 0; i < n; i++) t[i] += c[i] / m;
            }
            return t;
        }
        internal static double[] ChordParams(IList<Point3d> pts)
        {
            int n = pts.Count; var t = new double[n]; double total = 0;
            for (int i = 1; i < n; i++) { total += Math.Sqrt(pts[i].DistanceTo(pts[i - 1])); t[i] = total; }
            for (int i = 0; i < n; i++) t[i] = total > 0 ? t[i] / total : i / (double)Math.Max(1, n - 1);
            return t;
        }
        internal static double[] AveragedKnots(double[] t, int p)
        {
            int n = t.Length; var U = new double[n + p + 1];
            for (int i = n; i < U.Length; i++) U[i] = 1;
            for (int j = 1; j < n - p; j++) { double s = 0; for (int i = j; i < j + p; i++) s += t[i]; U[j + p] = s / p; }
            return U;
        }
        // global interpolation (one linear system per coordinate set)
        internal static Point3d[] Solve(Point3d[] q, double[] t, double[] U, int p)
        {
            int n = q.Length; var A = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                int span = FindSpan(U, p, n, t[i]); var b = Basis(U, p, span, t[i]);
                for (int k = 0; k <= p; k++) A[i, span - p + k] = b[k];
            }
            var X = new double[n, 3];
            for (int i = 0; i < n; i++) { X[i, 0] = q[i].X; X[i, 1] = q[i].Y; X[i, 2] = q[i].Z; }
            for (int c = 0; c < n; c++)
            {
                int piv = c; for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[piv, c])) piv = r;
                for (int k = 0; k < n; k++) { var tmp = A[c, k]; A[c, k] = A[piv, k]; A[piv, k] = tmp; }
                for (int k = 0; k < 3; k++) { var tmp = X[c, k]; X[c, k] = X[piv, k]; X[piv, k] = tmp; }
                if (Math.Abs(A[c, c]) < 1e-300) continue;
                for (int r = 0; r < n; r++)
                {
                    if (r == c || A[r, c] == 0) continue;
                    double f = A[r, c] / A[c, c];
                    for (int k = c; k < n; k++) A[r, k] -= f * A[c, k];
                    for (int k = 0; k < 3; k++) X[r, k] -= f * X[c, k];
                }
            }
            var res = new Point3d[n];
            for (int i = 0; i < n; i++) res[i] = Math.Abs(A[i, i]) < 1e-300 ? q[i] : new Point3d(X[i, 0] / A[i, i], X[i, 1] / A[i, i], X[i, 2] / A[i, i]);
            return res;
        }
        // interpolated NURBS curve through points (chord-length parameters on [0,1])
        internal static NurbsCurve Interpolate(IList<Point3d> pts, int degree)
        {
            int n = pts.Count, p = Math.Min(degree, n - 1);
            var t = ChordParams(pts); var U = AveragedKnots(t, p);
            var cp = Solve(pts.ToArray(), t, U, p);
            var nc = new NurbsCurve(3, false, p + 1, n);
            for (int i = 0; i < n; i++) nc.Points.SetPoint(i, cp[i]);
            for (int i = 1; i < U.Length - 1; i++) nc.Knots[i - 1] = U[i];
            return nc;
        }
        internal static bool FitPlane(IList<Point3d> pts, double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            if (pts.Count < 3) return false;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var n = Vector3d.Zero; // Newell's normal over the points taken as a loop
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i] - c; var b = pts[(i + 1) % pts.Count] - c;
                n += Vector3d.CrossProduct(a, b);
            }
            if (n.IsTiny(1e-14))
            {   // try a triple of points far apart
                var far = pts.OrderByDescending(p => p.DistanceTo(c)).First();
                foreach (var q in pts) { n = Vector3d.CrossProduct(far - c, q - c); if (!n.IsTiny(1e-10)) break; }
                if (n.IsTiny(1e-14)) return false;
            }
            n.Unitize();
            plane = new Plane(c, n);
            foreach (var p in pts) if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, 1e-9)) return false;
            return true;
        }
        // polyline that follows a curve: exact for polylines and lines, sampled otherwise
        internal static List<Point3d> Sample(Curve c, int samples = 64)
        {
            if (c == null) return new List<Point3d>();
            if (c.TryGetPolyline(out Polyline pl)) return pl.ToList();
            var d = c.Domain; var r = new List<Point3d>();
            int n = c.Degree == 1 && c is NurbsCurve nc ? nc.Points.Count - 1 : samples;
            for (int i = 0; i <= n; i++) r.Add(c.PointAt(d.ParameterAt(i / (double)n)));
            return r;
        }
    }
}
