// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): triangle/quad meshes; Mesh.CreateFromBrep triangulates the brep's faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public MeshFace Flip() => IsQuad ? new MeshFace(A, D, C, B) : new MeshFace(A, C, B);
        public int this[int i] => i == 0 ? A : i == 1 ? B : i == 2 ? C : D;
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
        public double MaximumEdgeLength { get; set; }
        public double MinimumEdgeLength { get; set; }
        public int GridMinCount { get; set; }
        public bool RefineGrid { get; set; } = true;
        public bool SimplePlanes { get; set; }
        public bool JaggedSeams { get; set; }
    }

    public class QuadRemeshParameters
    {
        public double TargetEdgeLength { get; set; }
        public bool AdaptiveQuadCount { get; set; }
        public double AdaptiveSize { get; set; }
        public bool DetectHardEdges { get; set; }
        public int GuideCurveInfluence { get; set; }
    }

    public class Mesh : GeometryBase
    {
        internal List<Point3d> v = new List<Point3d>();
        internal List<MeshFace> f = new List<MeshFace>();
        internal List<Vector3d> vn = new List<Vector3d>(), fn = new List<Vector3d>();
        internal List<Color> colors = new List<Color>();

        public MeshVertexList Vertices => new MeshVertexList(this);
        public MeshFaceList Faces => new MeshFaceList(this);
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public MeshFaceNormalList FaceNormals => new MeshFaceNormalList(this);
        public MeshVertexColorList VertexColors => new MeshVertexColorList(this);
        public override bool IsValid => v.Count > 0 && f.Count > 0 && f.All(x => Math.Max(Math.Max(x.A, x.B), Math.Max(x.C, x.D)) < v.Count);

        // one mesh per brep face, as Rhino does; grid density from the maximum edge length when one is given. As in Rhino, faces that
        // share an edge share its vertices: each face's mesh takes in the other's vertices along the edge, so that the two weld there
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var mp = meshingParameters ?? MeshingParameters.Default;
            var r = new List<Mesh>();
            foreach (var face in brep.faces)
            {
                int n = 0;
                if (mp.MaximumEdgeLength > 0)
                {
                    var bb = face.GetBoundingBox(true);
                    n = (int)Math.Max(2, Math.Min(120, Math.Ceiling(bb.Diagonal.Length / mp.MaximumEdgeLength)));
                }
                else if (mp.GridMinCount > 0) n = mp.GridMinCount;
                r.Add(FromTriangles(face.Triangles(n)));
            }
            foreach (var e in brep.Edges.Where(x => x.Valence == EdgeAdjacency.Interior))
            {   // the edge as a fine polyline, on which the vertices of both faces along it find their parameters
                var c = new PolylineCurve(Enumerable.Range(0, 2001).Select(i => e.PointAt(e.Domain.ParameterAt(i / 2000.0))));
                Mesh a = r[e.faceIdx[0]], b = r[e.faceIdx[1]];
                double tolerance = brep.joinTolerance + e.GetLength() / 2000;
                var (pa, pb) = (a.NakedVertices(c, tolerance), b.NakedVertices(c, tolerance));
                a.SplitNakedEdges(pa, pb.Select(x => (b.v[x.Key], x.Value)).ToList(), c); b.SplitNakedEdges(pb, pa.Select(x => (a.v[x.Key], x.Value)).ToList(), c);
            }
            return r.ToArray();
        }
        IEnumerable<(int, int)> NakedEdges()
        {
            var uses = f.SelectMany(FaceEdges).GroupBy(x => x.Item1 < x.Item2 ? x : (x.Item2, x.Item1)).ToDictionary(g => g.Key, g => g.Count());
            return f.SelectMany(FaceEdges).Where(x => uses[x.Item1 < x.Item2 ? x : (x.Item2, x.Item1)] == 1);
        }
        // the naked vertices within the tolerance of the curve, with their parameters on it
        Dictionary<int, double> NakedVertices(Curve c, double tolerance)
        {
            var box = c.GetBoundingBox(true); box.Inflate(tolerance); var r = new Dictionary<int, double>();
            foreach (int i in NakedEdges().Select(x => x.Item1).Where(i => box.Contains(v[i])))
                if (c.ClosestPoint(v[i], out double t) && c.PointAt(t).DistanceTo(v[i]) <= tolerance) r[i] = t;
            return r;
        }
        // splits each naked edge between these vertices at the points whose parameters on the curve lie between its ends' (on a closed
        // curve the shorter way round): the edge's triangle is fanned from its third corner
        void SplitNakedEdges(Dictionary<int, double> along, List<(Point3d p, double t)> points, Curve c)
        {
            double period = c.Domain.Length, eps = 1e-9 * period;
            Func<double, double, double> gap = (x, y) => c.IsClosed ? ((y - x) % period + period) % period : y - x;
            foreach (var (a, b) in NakedEdges().Where(x => along.ContainsKey(x.Item1) && along.ContainsKey(x.Item2)).ToList())
            {
                double ta = along[a], tb = along[b]; bool forward = c.IsClosed ? gap(ta, tb) <= period / 2 : tb >= ta;
                Func<double, double> from = t => forward ? gap(ta, t) : gap(t, ta);
                var chain = new List<int> { a };
                foreach (var q in points.Where(q => from(q.t) > eps && from(q.t) < from(tb) - eps).OrderBy(q => from(q.t))) { chain.Add(v.Count); v.Add(q.p); }
                if (chain.Count == 1) continue;
                int i = f.FindIndex(x => FaceEdges(x).Contains((a, b))), k = f[i].A + f[i].B + f[i].C - a - b;
                chain.Add(b); f.RemoveAt(i);
                for (int j = 0; j + 1 < chain.Count; j++) f.Add(new MeshFace(chain[j], chain[j + 1], k));
            }
            fn.Clear(); Normals.ComputeNormals();
        }
        internal static Mesh FromTriangles(IEnumerable<Point3d[]> tris)
        {
            var m = new Mesh();
            foreach (var t in tris) { int i = m.v.Count; m.v.AddRange(t); m.f.Add(new MeshFace(i, i + 1, i + 2)); }
            m.Weld(Math.PI); m.Normals.ComputeNormals();
            return m;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int o = v.Count;
            v.AddRange(other.v);
            f.AddRange(other.f.Select(x => new MeshFace(x.A + o, x.B + o, x.C + o, x.D + o)));
            if (vn.Count == o && other.vn.Count == other.v.Count) vn.AddRange(other.vn); else vn.Clear();
            fn.Clear(); colors.Clear();
        }

        // merges coincident vertices (positions equal to 1e-9 relative); the angle is not needed since normals are recomputed
        public void Weld(double angleToleranceRadians)
        {
            var bb = GetBoundingBox(true); double tol = Math.Max(1e-9, bb.Diagonal.Length * 1e-9);
            var map = new int[v.Count]; var nv = new List<Point3d>(); var grid = new Dictionary<(long, long, long), int>();
            for (int i = 0; i < v.Count; i++)
            {
                var p = v[i]; var key = ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
                if (!grid.TryGetValue(key, out int j)) { j = nv.Count; nv.Add(p); grid[key] = j; }
                map[i] = j;
            }
            v = nv;
            f = f.Select(x => new MeshFace(map[x.A], map[x.B], map[x.C], map[x.D])).Where(x => x.A != x.B && x.B != x.C && x.A != x.C).ToList();
            vn.Clear(); fn.Clear(); colors.Clear();
        }
        public bool Compact()
        {
            var used = new bool[v.Count]; foreach (var x in f) { used[x.A] = used[x.B] = used[x.C] = used[x.D] = true; }
            var map = new int[v.Count]; var nv = new List<Point3d>();
            for (int i = 0; i < v.Count; i++) if (used[i]) { map[i] = nv.Count; nv.Add(v[i]); }
            bool keepN = vn.Count == v.Count, keepC = colors.Count == v.Count;
            if (keepN) vn = vn.Where((_, i) => used[i]).ToList();
            if (keepC) colors = colors.Where((_, i) => used[i]).ToList();
            v = nv; f = f.Select(x => new MeshFace(map[x.A], map[x.B], map[x.C], map[x.D])).ToList();
            return true;
        }
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation) f = f.Select(x => x.Flip()).ToList();
            if (vertexNormals) vn = vn.Select(n => -n).ToList();
            if (faceNormals) fn = fn.Select(n => -n).ToList();
        }
        // orients each connected piece consistently with its first face (breadth-first over shared edges)
        public bool UnifyNormals()
        {
            var byEdge = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < f.Count; i++)
                foreach (var (a, b) in FaceEdges(f[i])) { var k = a < b ? (a, b) : (b, a); if (!byEdge.TryGetValue(k, out var l)) byEdge[k] = l = new List<int>(); l.Add(i); }
            var done = new bool[f.Count];
            for (int s = 0; s < f.Count; s++)
            {
                if (done[s]) continue;
                var q = new Queue<int>(); q.Enqueue(s); done[s] = true;
                while (q.Count > 0)
                {
                    int i = q.Dequeue();
                    foreach (var (a, b) in FaceEdges(f[i]))
                        foreach (int j in byEdge[a < b ? (a, b) : (b, a)])
                        {
                            if (done[j]) continue;
                            if (FaceEdges(f[j]).Contains((a, b))) f[j] = f[j].Flip(); // same direction: opposite orientation
                            done[j] = true; q.Enqueue(j);
                        }
                }
            }
            fn.Clear(); vn.Clear();
            return true;
        }
        static IEnumerable<(int, int)> FaceEdges(MeshFace x) { int n = x.IsQuad ? 4 : 3; for (int i = 0; i < n; i++) yield return (x[i], x[(i + 1) % n]); }

        // quad remeshing is not rebuilt: the mesh is given back as it is (triangles)
        public Mesh QuadRemesh(QuadRemeshParameters parameters) => (Mesh)Duplicate();
        public Mesh QuadRemesh(QuadRemeshParameters parameters, IEnumerable<Curve> guideCurves) => (Mesh)Duplicate();

        internal IEnumerable<Point3d[]> Triangles()
        {
            foreach (var x in f)
            {
                yield return new[] { v[x.A], v[x.B], v[x.C] };
                if (x.IsQuad) yield return new[] { v[x.A], v[x.C], v[x.D] };
            }
        }
        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var t in Triangles()) { var p = MeshMath.ClosestOnTriangle(testPoint, t, out _, out _); double d = p.DistanceToSquared(testPoint); if (d < bd) { bd = d; best = p; } }
            return best;
        }
        public bool RebuildNormals() { FaceNormals.ComputeFaceNormals(); return Normals.ComputeNormals(); }

        public override bool Transform(Transform xform)
        {
            v = v.Select(p => xform * p).ToList();
            if (vn.Count > 0) Normals.ComputeNormals();
            if (fn.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }
        protected internal override IEnumerable<Point3d> BoxPoints() => v;
        protected override GeometryBase DuplicateShallowCore()
        {
            var m = new Mesh();
            m.v = v.ToList(); m.f = f.ToList(); m.vn = vn.ToList(); m.fn = fn.ToList(); m.colors = colors.ToList();
            return m;
        }
        public Mesh DuplicateMesh() => (Mesh)Duplicate();
    }

    internal static class MeshMath
    {
        // closest point on a triangle with its barycentric weights of b and c
        internal static Point3d ClosestOnTriangle(Point3d p, Point3d[] t, out double wb, out double wc)
        {
            Point3d a = t[0], b = t[1], c = t[2];
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { wb = 0; wc = 0; return a; }
            var bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { wb = 1; wc = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double s = d1 / (d1 - d3); wb = s; wc = 0; return a + ab * s; }
            var cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { wb = 0; wc = 1; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double s = d2 / (d2 - d6); wb = 0; wc = s; return a + ac * s; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double s = (d4 - d3) / ((d4 - d3) + (d5 - d6)); wb = 1 - s; wc = s; return b + (c - b) * s; }
            double den = 1 / (va + vb + vc); wb = vb * den; wc = vc * den;
            return a + ab * wb + ac * wc;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : IEnumerable<Point3d>
    {
        readonly Mesh m;
        internal MeshVertexList(Mesh m) { this.m = m; }
        public int Count => m.v.Count;
        public Point3d this[int index] { get => m.v[index]; set => m.v[index] = value; }
        public int Add(Point3d p) { m.v.Add(p); return m.v.Count - 1; }
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public bool SetVertex(int index, Point3d p) { m.v[index] = p; return true; }
        public bool SetVertex(int index, double x, double y, double z) => SetVertex(index, new Point3d(x, y, z));
        public IEnumerator<Point3d> GetEnumerator() => m.v.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly Mesh m;
        internal MeshFaceList(Mesh m) { this.m = m; }
        public int Count => m.f.Count;
        public MeshFace this[int index] { get => m.f[index]; set => m.f[index] = value; }
        public int AddFace(MeshFace face) { m.f.Add(face); m.fn.Clear(); return m.f.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public void RemoveAt(int index) { m.f.RemoveAt(index); m.fn.Clear(); }
        public bool ConvertQuadsToTriangles()
        {
            m.f = m.f.SelectMany(x => x.IsQuad ? new[] { new MeshFace(x.A, x.B, x.C), new MeshFace(x.A, x.C, x.D) } : new[] { x }).ToList();
            m.fn.Clear(); return true;
        }
        public IEnumerator<MeshFace> GetEnumerator() => m.f.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshFaceNormalList : IEnumerable<Vector3d>
    {
        readonly Mesh m;
        internal MeshFaceNormalList(Mesh m) { this.m = m; }
        public int Count => m.fn.Count;
        public Vector3d this[int index] => m.fn[index];
        public bool ComputeFaceNormals()
        {
            m.fn = m.f.Select(x =>
            {
                var n = x.IsQuad ? Vector3d.CrossProduct(m.v[x.C] - m.v[x.A], m.v[x.D] - m.v[x.B]) : Vector3d.CrossProduct(m.v[x.B] - m.v[x.A], m.v[x.C] - m.v[x.A]);
                n.Unitize(); return n;
            }).ToList();
            return true;
        }
        public IEnumerator<Vector3d> GetEnumerator() => m.fn.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshVertexNormalList : IEnumerable<Vector3d>
    {
        readonly Mesh m;
        internal MeshVertexNormalList(Mesh m) { this.m = m; }
        // area-weighted mean of the adjacent face normals
        public bool ComputeNormals()
        {
            var acc = new Vector3d[m.v.Count];
            foreach (var x in m.f)
            {
                var n = x.IsQuad ? Vector3d.CrossProduct(m.v[x.C] - m.v[x.A], m.v[x.D] - m.v[x.B]) : Vector3d.CrossProduct(m.v[x.B] - m.v[x.A], m.v[x.C] - m.v[x.A]);
                foreach (int i in x.IsQuad ? new[] { x.A, x.B, x.C, x.D } : new[] { x.A, x.B, x.C }) acc[i] += n;
            }
            m.vn = acc.Select(n => { n.Unitize(); return n; }).ToList();
            return true;
        }
        public IEnumerator<Vector3d> GetEnumerator() => m.vn.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshVertexColorList : IEnumerable<Color>
    {
        readonly Mesh m;
        internal MeshVertexColorList(Mesh m) { this.m = m; }
        public int Add(Color c) { m.colors.Add(c); return m.colors.Count - 1; }
        public void Clear() => m.colors.Clear();
        public IEnumerator<Color> GetEnumerator() => m.colors.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
