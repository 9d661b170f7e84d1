// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): value geometry of Rhino.Geometry, computed exactly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308, ZeroTolerance = 2.3283064365386963E-10, SqrtEpsilon = 1.490116119385E-08;
        public const double DefaultAngleTolerance = Math.PI / 180.0;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>Factor converting lengths in unit system 'from' to 'to'.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);
        static double MetersPer(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Microns: return 1e-6; case UnitSystem.Millimeters: return 1e-3; case UnitSystem.Centimeters: return 1e-2; case UnitSystem.Decimeters: return 0.1;
                case UnitSystem.Kilometers: return 1e3; case UnitSystem.Microinches: return 2.54e-8; case UnitSystem.Mils: return 2.54e-5; case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048; case UnitSystem.Yards: return 0.9144; case UnitSystem.Miles: return 1609.344; case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9; case UnitSystem.Dekameters: return 10; case UnitSystem.Hectometers: return 100; case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9; case UnitSystem.PrinterPoints: return 0.0254 / 72; case UnitSystem.PrinterPicas: return 0.0254 / 6; case UnitSystem.NauticalMiles: return 1852;
                case UnitSystem.AstronomicalUnits: return 1.495978707e11; case UnitSystem.LightYears: return 9.4607304725808e15; case UnitSystem.Parsecs: return 3.08567758149137e16;
                default: return 1;
            }
        }
    }
}

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    [Serializable]
    public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point4d p) : this(p.W == 0 ? p.X : p.X / p.W, p.W == 0 ? p.Y : p.Y / p.W, p.W == 0 ? p.Z : p.Z / p.W) { }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
        public double DistanceTo(Point3d o) => Math.Sqrt(DistanceToSquared(o));
        public double DistanceToSquared(Point3d o) { double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return dx * dx + dy * dy + dz * dz; }
        public void Transform(Transform xform) { this = xform * this; }
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Vector3d b, Point3d a) => a + b;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double t) => new Point3d(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator *(double t, Point3d a) => a * t;
        public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object o) => o is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public int CompareTo(Point3d o) => X != o.X ? X.CompareTo(o.X) : Y != o.Y ? Y.CompareTo(o.Y) : Z.CompareTo(o.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
        /// <summary>Removes points closer than tolerance to an earlier kept point.</summary>
        public static Point3d[] CullDuplicates(IEnumerable<Point3d> points, double tolerance)
        {
            var kept = new List<Point3d>();
            foreach (var p in points) if (!kept.Any(k => k.DistanceTo(p) <= tolerance)) kept.Add(p);
            return kept.ToArray();
        }
    }

    [Serializable]
    public struct Point4d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double W { get; set; }
        public Point4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
        public static Point4d operator +(Point4d a, Point4d b) => new Point4d(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
        public static Point4d operator -(Point4d a, Point4d b) => new Point4d(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
        public static Point4d operator *(Point4d a, double t) => new Point4d(a.X * t, a.Y * t, a.Z * t, a.W * t);
    }

    [Serializable]
    public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Vector3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool Unitize() { double l = Length; if (!(l > 0) || !IsValid) return false; X /= l; Y /= l; Z /= l; return true; }
        public void Transform(Transform xform) { this = xform * this; }
        public bool Rotate(double angle, Vector3d axis) { this = Geometry.Transform.Rotation(angle, axis, Point3d.Origin) * this; return true; }
        /// <summary>A vector perpendicular to v (openNURBS' choice of axes).</summary>
        public bool PerpendicularTo(Vector3d v)
        {
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z), a, b; int i, j, k;
            if (ay > ax) { if (az > ay) { i = 2; j = 1; k = 0; a = v.Z; b = -v.Y; } else if (az >= ax) { i = 1; j = 2; k = 0; a = v.Y; b = -v.Z; } else { i = 1; j = 0; k = 2; a = v.Y; b = -v.X; } }
            else if (az > ax) { i = 2; j = 0; k = 1; a = v.Z; b = -v.X; }
            else if (az > ay) { i = 0; j = 2; k = 1; a = v.X; b = -v.Z; }
            else { i = 0; j = 1; k = 2; a = v.X; b = -v.Y; }
            this[i] = b; this[j] = a; this[k] = 0; return a != 0;
        }
        /// <summary>1 parallel, -1 antiparallel, 0 otherwise.</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance = RhinoMath.DefaultAngleTolerance)
        {
            double l = Length * other.Length; if (l <= 0) return 0;
            double c = this * other / l, ct = Math.Cos(angleTolerance);
            return c >= ct ? 1 : c <= -ct ? -1 : 0;
        }
        public bool EpsilonEquals(Vector3d o, double eps) => Math.Abs(X - o.X) <= eps && Math.Abs(Y - o.Y) <= eps && Math.Abs(Z - o.Z) <= eps;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            double d = a * b; if (d > 1) d = 1; if (d < -1) d = -1; return Math.Acos(d);
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object o) => o is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public int CompareTo(Vector3d o) => X != o.X ? X.CompareTo(o.X) : Y != o.Y ? Y.CompareTo(o.Y) : Z.CompareTo(o.Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    [Serializable]
    public struct Interval : IEquatable<Interval>
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object o) => o is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public Plane(Plane other) { Origin = other.Origin; XAxis = other.XAxis; YAxis = other.YAxis; ZAxis = other.ZAxis; }
        /// <summary>Plane through origin with the given normal; X axis chosen as openNURBS does.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal; z.Unitize(); var x = new Vector3d(); x.PerpendicularTo(z); x.Unitize();
            Origin = origin; ZAxis = z; XAxis = x; var y = Vector3d.CrossProduct(z, x); y.Unitize(); YAxis = y;
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection; x.Unitize(); var z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
            Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        /// <summary>Plane a*x + b*y + c*z + d = 0.</summary>
        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane WorldYZ => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public bool IsValid => Origin.IsValid && XAxis.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6 && Math.Abs(XAxis.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - Origin; s = d * XAxis; t = d * YAxis; return true; }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var s, out var t); return PointAt(s, t); }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public void Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; }
        public bool Translate(Vector3d delta) { Origin += delta; return true; }
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Transform(Transform xform)
        {
            var o = xform * Origin; var x = xform * (Origin + XAxis) - o; var y = xform * (Origin + YAxis) - o;
            var p = new Plane(o, x, y); if (!p.IsValid) return false; this = p; return true;
        }
        /// <summary>Least-squares plane: origin at the centroid, normal along the smallest principal axis.</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out _);
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            var pts = points?.ToList() ?? new List<Point3d>(); plane = Unset; maximumDeviation = 0;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var m = new double[3, 3];
            foreach (var p in pts) { var d = p - c; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            var (vals, vecs) = Eigen3(m);
            int lo = 0, hi = 0; for (int i = 1; i < 3; i++) { if (vals[i] < vals[lo]) lo = i; if (vals[i] > vals[hi]) hi = i; }
            if (lo == hi || vals[3 - lo - hi] <= 1e-24 * Math.Max(1, vals[hi])) return PlaneFitResult.Failure;
            var n = new Vector3d(vecs[0, lo], vecs[1, lo], vecs[2, lo]); var x = new Vector3d(vecs[0, hi], vecs[1, hi], vecs[2, hi]);
            plane = new Plane(c, x, Vector3d.CrossProduct(n, x));
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
            return vals[lo] == vals[3 - lo - hi] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }
        /// <summary>Jacobi eigen decomposition of a symmetric 3x3 matrix; eigenvectors in columns.</summary>
        internal static (double[], double[,]) Eigen3(double[,] a)
        {
            a = (double[,])a.Clone(); var v = new double[3, 3]; for (int i = 0; i < 3; i++) v[i, i] = 1;
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]); if (off < 1e-300) break;
                for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
                {
                    if (a[p, q] == 0) continue;
                    double th = (a[q, q] - a[p, p]) / (2 * a[p, q]), t = Math.Sign(th == 0 ? 1 : th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++) { double akp = a[k, p], akq = a[k, q]; a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq; }
                    for (int k = 0; k < 3; k++) { double apk = a[p, k], aqk = a[q, k]; a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk; }
                    for (int k = 0; k < 3; k++) { double vkp = v[k, p], vkq = v[k, q]; v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq; }
                }
            }
            return (new[] { a[0, 0], a[1, 1], a[2, 2] }, v);
        }
        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object o) => o is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ ZAxis.GetHashCode();
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    /// <summary>4x4 matrix acting on column vectors: p' = M * p.</summary>
    [Serializable]
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }
        public double this[int r, int c]
        {
            get { switch (r * 4 + c) { case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03; case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13; case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23; case 12: return M30; case 13: return M31; case 14: return M32; default: return M33; } }
            set { switch (r * 4 + c) { case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break; case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break; case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break; case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break; } }
        }
        public static Transform Identity => new Transform(1);
        public static Transform ZeroTransformation => new Transform(0);
        public bool IsValid { get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false; return true; } }
        public bool IsIdentity => this == Identity;
        public double Determinant { get { var m = ToArray(); return Det(m, 4); } }
        /// <summary>Affine and the linear part a uniform scale times a rotation or reflection.</summary>
        public bool IsSimilarity
        {
            get
            {
                if (M30 != 0 || M31 != 0 || M32 != 0 || M33 != 1) return false;
                var c = new[] { new Vector3d(M00, M10, M20), new Vector3d(M01, M11, M21), new Vector3d(M02, M12, M22) }; double s = c[0].SquareLength;
                return s > 0 && Math.Abs(c[1].SquareLength - s) <= 1e-10 * s && Math.Abs(c[2].SquareLength - s) <= 1e-10 * s
                    && Math.Abs(c[0] * c[1]) <= 1e-10 * s && Math.Abs(c[1] * c[2]) <= 1e-10 * s && Math.Abs(c[0] * c[2]) <= 1e-10 * s;
            }
        }
        public static Transform Translation(Vector3d m) => Translation(m.X, m.Y, m.Z);
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t; }
        public static Transform Scale(Point3d anchor, double s) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), s, s, s);
        public static Transform Scale(Plane plane, double sx, double sy, double sz)
        {
            var s = Identity; s.M00 = sx; s.M11 = sy; s.M22 = sz;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }
        /// <summary>Rotation by angle (radians) about an axis through center (right-hand rule).</summary>
        public static Transform Rotation(double angle, Vector3d axis, Point3d center) => Rotation(Math.Sin(angle), Math.Cos(angle), axis, center);
        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d axis, Point3d center)
        {
            var a = axis; a.Unitize(); double s = sinAngle, c = cosAngle, t = 1 - c, x = a.X, y = a.Y, z = a.Z;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation(center.X, center.Y, center.Z) * r * Translation(-center.X, -center.Y, -center.Z);
        }
        /// <summary>Rotation taking the frame (x0,y0,z0) to (x1,y1,z1) about the origin.</summary>
        static Transform Frame(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M10 = p.XAxis.Y; t.M20 = p.XAxis.Z; t.M01 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M21 = p.YAxis.Z;
            t.M02 = p.ZAxis.X; t.M12 = p.ZAxis.Y; t.M22 = p.ZAxis.Z; t.M03 = p.Origin.X; t.M13 = p.Origin.Y; t.M23 = p.Origin.Z; return t;
        }
        /// <summary>Maps plane0 onto plane1: origin to origin, axes to axes.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1) { Frame(plane0).TryGetInverse(out var inv); return Frame(plane1) * inv; }
        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);
        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane; n.Unitize(); double d = n * (Vector3d)pointOnMirrorPlane; var t = Identity;
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) t[i, j] -= 2 * n[i] * n[j]; t[i, 3] = 2 * d * n[i]; }
            return t;
        }
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize(); double d = n * (Vector3d)plane.Origin; var t = Identity;
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) t[i, j] -= n[i] * n[j]; t[i, 3] = d * n[i]; }
            return t;
        }
        double[,] ToArray() { var m = new double[4, 4]; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = this[i, j]; return m; }
        static double Det(double[,] m, int n)
        {
            var a = (double[,])m.Clone(); double det = 1;
            for (int c = 0; c < n; c++)
            {
                int p = c; for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (a[p, c] == 0) return 0;
                if (p != c) { det = -det; for (int k = 0; k < n; k++) { var tmp = a[c, k]; a[c, k] = a[p, k]; a[p, k] = tmp; } }
                det *= a[c, c];
                for (int r = c + 1; r < n; r++) { double f = a[r, c] / a[c, c]; for (int k = c; k < n; k++) a[r, k] -= f * a[c, k]; }
            }
            return det;
        }
        /// <summary>Gauss-Jordan inverse with partial pivoting.</summary>
        public bool TryGetInverse(out Transform inverse)
        {
            var a = ToArray(); var b = new double[4, 4]; for (int i = 0; i < 4; i++) b[i, i] = 1; inverse = ZeroTransformation;
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) return false;
                for (int k = 0; k < 4; k++) { var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; t = b[c, k]; b[c, k] = b[p, k]; b[p, k] = t; }
                double d = a[c, c]; for (int k = 0; k < 4; k++) { a[c, k] /= d; b[c, k] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; if (f == 0) continue; for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; b[r, k] -= f * b[c, k]; } }
            }
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = b[i, j];
            return true;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; t[i, j] = s; }
            return t;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03, y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23, w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform m, Vector3d v)
            => new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object o) => o is Transform t && this == t;
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode(); return h; }
        public override string ToString() { var m = this; return string.Join(",", Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4].ToString(System.Globalization.CultureInfo.InvariantCulture))); }
    }

    [Serializable]
    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this(Point3d.Unset, Point3d.Unset) { foreach (var p in points) Union(p); }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (b.IsValid) { Union(b.Min); Union(b.Max); } }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            var r = new BoundingBox(new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)), new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return a.IsValid && b.IsValid && r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        public void Inflate(double d) => Inflate(d, d, d);
        public void Inflate(double x, double y, double z) { if (!IsValid) return; Min -= new Vector3d(x, y, z); Max += new Vector3d(x, y, z); }
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[] { new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0), new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1) };
        }
        public Line[] GetEdges()
        {
            var c = GetCorners(); if (c == null) return null;
            return new[] { new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]), new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]), new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]) };
        }
        public Point3d PointAt(double tx, double ty, double tz) => new Point3d(Min.X + tx * (Max.X - Min.X), Min.Y + ty * (Max.Y - Min.Y), Min.Z + tz * (Max.Z - Min.Z));
        public override string ToString() => $"{Min} - {Max}";
    }

    [Serializable]
    public struct Line : IEquatable<Line>
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length { get => From.DistanceTo(To); set { var d = Direction; d.Unitize(); To = From + d * value; } }
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p) { var d = Direction; double l2 = d.SquareLength; return l2 > 0 ? (p - From) * d / l2 : 0; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment) { double t = ClosestParameter(p); if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0, 1); return PointAt(t); }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        /// <summary>Parameters of the closest points of two lines (clamped to [0,1] for finite segments).</summary>
        public void Flip() { var t = From; From = To; To = t; }
        public bool Extend(double startLength, double endLength) { var d = UnitTangent; if (d.IsZero) return false; var f = From - d * startLength; To += d * endLength; From = f; return true; }
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public NurbsCurve ToNurbsCurve() => new LineCurve(this).ToNurbsCurve();
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object o) => o is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 31);
        public override string ToString() => $"{From},{To}";
    }

    [Serializable]
    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Plane plane, Point3d center, double radius) : this(plane, radius) { var p = plane; p.Origin = center; Plane = p; }
        /// <summary>Circle through three points.</summary>
        public Circle(Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a; var ac = c - a; var n = Vector3d.CrossProduct(ab, ac); double n2 = n.SquareLength;
            if (n2 <= 0) { Plane = Plane.Unset; Radius = 0; return; }
            var center = a + (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / (2 * n2);
            Plane = new Plane(center, a - center, Vector3d.CrossProduct(n, a - center)); Radius = center.DistanceTo(a);
        }
        /// <summary>Circle in plane with the given center, tangent to tangentAtP at point p.</summary>
        public Circle(Point3d startPoint, Vector3d tangentAtP, Point3d pointOnCircle)
        {
            var chord = pointOnCircle - startPoint; var n = Vector3d.CrossProduct(tangentAtP, chord); var towards = Vector3d.CrossProduct(n, tangentAtP); towards.Unitize();
            double r = chord.SquareLength / (2 * (chord * towards)); var center = startPoint + towards * r;
            Plane = new Plane(center, startPoint - center, tangentAtP); Radius = Math.Abs(r);
        }
        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d DerivativeAt(int derivative, double t)
        {
            double r = Radius; switch (((derivative % 4) + 4) % 4)
            {
                case 0: return Plane.XAxis * (r * Math.Cos(t)) + Plane.YAxis * (r * Math.Sin(t));
                case 1: return Plane.YAxis * (r * Math.Cos(t)) - Plane.XAxis * (r * Math.Sin(t));
                case 2: return -(Plane.XAxis * (r * Math.Cos(t)) + Plane.YAxis * (r * Math.Sin(t)));
                default: return Plane.XAxis * (r * Math.Sin(t)) - Plane.YAxis * (r * Math.Cos(t));
            }
        }
        public bool ClosestParameter(Point3d p, out double t)
        {
            Plane.ClosestParameter(p, out var u, out var v); t = Math.Atan2(v, u); if (t < 0) t += 2 * Math.PI; return u != 0 || v != 0;
        }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var t); return PointAt(t); }
        /// <summary>Only similarities keep a circle a circle; other transforms return false (as Rhino's circle does).</summary>
        public bool Transform(Transform xform)
        {
            if (!xform.IsSimilarity) return false;
            var pl = Plane; var rp = xform * PointAt(0); if (!pl.Transform(xform)) return false;
            Plane = pl; Radius = pl.Origin.DistanceTo(rp); return true;
        }
        public bool Translate(Vector3d delta) => Transform(Geometry.Transform.Translation(delta));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public void Reverse() { var p = Plane; p.YAxis = -p.YAxis; p.ZAxis = -p.ZAxis; Plane = p; }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromCircle(this);
        /// <summary>Least-squares circle: plane fitted first, then an algebraic (Kasa) fit in that plane.</summary>
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            circle = Unset; var pts = points?.ToList() ?? new List<Point3d>();
            if (pts.Count < 3) return false;
            if (pts.Count == 3) { circle = new Circle(pts[0], pts[1], pts[2]); return circle.IsValid; }
            if (Plane.FitPlaneToPoints(pts, out var pl) == PlaneFitResult.Failure) return false;
            double suu = 0, suv = 0, svv = 0, su = 0, sv = 0, sw = 0, suw = 0, svw = 0; int n = pts.Count;
            foreach (var p in pts) { pl.ClosestParameter(p, out var u, out var v); double w = u * u + v * v; suu += u * u; suv += u * v; svv += v * v; su += u; sv += v; sw += w; suw += u * w; svw += v * w; }
            var m = new[,] { { suu, suv, su }, { suv, svv, sv }, { su, sv, n } }; var rhs = new[] { suw, svw, sw };
            var x = Curve.Solve(m, rhs); if (x == null) return false;
            double cu = x[0] / 2, cv = x[1] / 2, r2 = x[2] + cu * cu + cv * cv; if (r2 <= 0) return false;
            pl.Origin = pl.PointAt(cu, cv); circle = new Circle(pl, Math.Sqrt(r2)); return true;
        }
        public override string ToString() => $"Circle {Center} r={Radius}";
    }

    [Serializable]
    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        /// <summary>Arc from startPoint through pointOnInterior to endPoint.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            var c = new Circle(startPoint, pointOnInterior, endPoint);
            if (!c.IsValid) { Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0); return; }
            var pl = c.Plane; pl.ClosestParameter(pointOnInterior, out var iu, out var iv); pl.ClosestParameter(endPoint, out var eu, out var ev);
            double ai = Math.Atan2(iv, iu), ae = Math.Atan2(ev, eu); if (ai < 0) ai += 2 * Math.PI; if (ae < 0) ae += 2 * Math.PI;
            if (ai > ae) { pl.Flip(); var x = pl.XAxis; pl.XAxis = pl.YAxis; pl.YAxis = x; pl.YAxis = Vector3d.CrossProduct(pl.ZAxis, pl.XAxis); pl.ClosestParameter(endPoint, out eu, out ev); ae = Math.Atan2(ev, eu); if (ae < 0) ae += 2 * Math.PI; }
            Plane = pl; Radius = c.Radius; AngleDomain = new Interval(0, ae);
        }
        /// <summary>Arc starting at startPoint with the given tangent, ending at endPoint.</summary>
        public Arc(Point3d startPoint, Vector3d tangentAtStart, Point3d endPoint)
        {
            var c = new Circle(startPoint, tangentAtStart, endPoint); Plane = c.Plane; Radius = c.Radius;
            c.Plane.ClosestParameter(endPoint, out var u, out var v); double a = Math.Atan2(v, u); if (a < 0) a += 2 * Math.PI;
            AngleDomain = new Interval(0, a);
        }
        public bool IsValid => Radius > 0 && Plane.IsValid && AngleDomain.IsValid && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI + 1e-12;
        public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
        public double StartAngle { get => AngleDomain.T0; set => AngleDomain = new Interval(value, AngleDomain.T1); }
        public double EndAngle { get => AngleDomain.T1; set => AngleDomain = new Interval(AngleDomain.T0, value); }
        public double Angle { get => AngleDomain.Length; set => AngleDomain = new Interval(AngleDomain.T0, AngleDomain.T0 + value); }
        public double Length => Math.Abs(Angle * Radius);
        public Point3d StartPoint => PointAt(StartAngle);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d EndPoint => PointAt(EndAngle);
        public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
        public double ClosestParameter(Point3d p)
        {
            new Circle(Plane, Radius).ClosestParameter(p, out var t);
            while (t < AngleDomain.T0) t += 2 * Math.PI; while (t > AngleDomain.T0 + 2 * Math.PI) t -= 2 * Math.PI;
            if (t > AngleDomain.T1) t = StartPoint.DistanceTo(p) <= EndPoint.DistanceTo(p) ? AngleDomain.T0 : AngleDomain.T1;
            return t;
        }
        public void Reverse() { var c = new Circle(Plane, Radius); c.Reverse(); Plane = c.Plane; AngleDomain = new Interval(-AngleDomain.T1, -AngleDomain.T0); }
        public bool Transform(Transform xform)
        {
            if (!xform.IsSimilarity) return false; // an arc stays an arc only under similarities
            if (IsCircle) { var c = new Circle(Plane, Radius); if (!c.Transform(xform)) return false; Plane = c.Plane; Radius = c.Radius; return true; }
            var s = StartPoint; var m = MidPoint; var e = EndPoint; var a = new Arc(xform * s, xform * m, xform * e);
            if (!a.IsValid) return false; this = a; return true;
        }
        public override string ToString() => $"Arc {Center} r={Radius} {AngleDomain}";
    }

    /// <summary>Ellipse in a plane: Radius1 along the plane's X axis, Radius2 along Y.</summary>
    [Serializable]
    public struct Ellipse
    {
        public Plane Plane { get; set; }
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
        public Point3d Center => Plane.Origin;
        public Point3d PointAt(double t) => Plane.PointAt(Radius1 * Math.Cos(t), Radius2 * Math.Sin(t));
    }

    [Serializable]
    public struct Rectangle3d
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane; plane.ClosestParameter(cornerA, out var a0, out var a1); plane.ClosestParameter(cornerB, out var b0, out var b1);
            X = new Interval(a0, b0); Y = new Interval(a1, b1);
        }
        /// <summary>Corners counterclockwise from (X.T0, Y.T0).</summary>
        public Point3d Corner(int index) => index == 0 ? Plane.PointAt(X.T0, Y.T0) : index == 1 ? Plane.PointAt(X.T1, Y.T0) : index == 2 ? Plane.PointAt(X.T1, Y.T1) : Plane.PointAt(X.T0, Y.T1);
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
    }

    [Serializable]
    public struct Cone
    {
        public Plane Plane { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        /// <summary>Base circle at plane.Origin + Height * ZAxis; apex at plane.Origin (as in Rhino).</summary>
        public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
        public Point3d ApexPoint => Plane.Origin;
        public Vector3d Axis => Plane.ZAxis;
        public double AngleInRadians() => Math.Atan2(Radius, Height);
    }

    [Serializable]
    public struct Cylinder
    {
        public Circle BaseCircle { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height1 = 0; Height2 = height; }
        public bool IsValid => BaseCircle.IsValid && Height1 != Height2;
        public Vector3d Axis => BaseCircle.Normal;
        public Brep ToBrep(bool capBottom, bool capTop) => Brep.CreateFromCylinder(this, capBottom, capTop);
        public Circle CircleAt(double linearParameter) { var c = BaseCircle; c.Center = BaseCircle.Center + Axis * linearParameter; return c; }
    }

}
