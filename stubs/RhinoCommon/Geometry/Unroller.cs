// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Unroller flattens the brep's triangulated faces into the world XY plane keeping the triangles' edge lengths, and carries the curves, points and dots it was given along.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Unroller
    {
        readonly Brep brep;
        readonly List<Curve> curves = new List<Curve>();
        readonly List<Point3d> points = new List<Point3d>();
        readonly List<TextDot> dots = new List<TextDot>();
        public Unroller(Brep brep) { this.brep = brep; }
        public bool ExplodeOutput { get; set; } = true;
        public double ExplodeSpacing { get; set; } = 2.0;
        public double AbsoluteTolerance { get; set; } = 0.01;
        public double RelativeTolerance { get; set; } = 0.01;
        public void AddFollowingGeometry(IEnumerable<Curve> curves) { if (curves != null) this.curves.AddRange(curves.Where(c => c != null)); }
        public void AddFollowingGeometry(IEnumerable<Point3d> points) { if (points != null) this.points.AddRange(points); }

        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            unrolledCurves = new Curve[0]; unrolledPoints = new Point3d[0]; unrolledDots = new TextDot[0];
            if (brep == null || brep.faces.Count == 0) return new Brep[0];
            var map = new Flattening(brep);
            // each face: its boundary loops carried into the plane, made into a planar face
            var faces = new List<Brep>();
            double tol = Math.Max(AbsoluteTolerance, 1e-3) * 10;
            if (brep.faces.Any(f => f.trims == null && (f.IsClosed(0) || f.IsClosed(1))))
                faces.AddRange(Brep.CreatePlanarBreps(map.Outline(), tol) ?? new Brep[0]); // a seam: the outline of the laid-out triangles
            else foreach (var f in brep.faces)
            {
                var loops = f.BoundaryLoops().Select(l => l.Select(c => map.Curve(c, f.FaceIndex)).ToList()).Where(l => l.Count > 0).ToList();
                if (loops.Count > 0) faces.Add(Brep.TrimmedPlane(Plane.WorldXY, loops));
            }
            var result = ExplodeOutput ? faces : Brep.JoinBreps(faces, tol).ToList();
            unrolledCurves = curves.Select(c => map.Curve(c)).ToArray();
            unrolledPoints = points.Select(p => map.Point(p)).ToArray();
            unrolledDots = dots.Select(d => new TextDot(d.Text, map.Point(d.Point)) { SecondaryText = d.SecondaryText, FontHeight = d.FontHeight, FontFace = d.FontFace }).ToArray();
            return result.ToArray();
        }

        // the triangles laid out one by one across their shared edges, each new vertex placed by its two edge lengths
        class Flattening
        {
            readonly List<Point3d[]> tri3 = new List<Point3d[]>();
            readonly List<Point3d[]> tri2 = new List<Point3d[]>();
            readonly List<int> triFace = new List<int>();
            internal Flattening(Brep brep)
            {
                // shared corners welded, except across a closed face's seam (there the surface is cut open)
                var v = new List<Point3d>(); var f = new List<MeshFace>(); var faceOf = new List<int>(); var index = new Dictionary<(long, long, long, int), int>();
                var bb = brep.GetBoundingBox(true); double tol = Math.Max(1e-9, bb.Diagonal.Length * 1e-9);
                foreach (var face in brep.faces)
                {
                    var (xyz, uv) = face.TrianglesUV(32);
                    Interval du = face.Domain(0), dv = face.Domain(1); bool cu = face.trims == null && face.IsClosed(0), cv = face.trims == null && face.IsClosed(1);
                    for (int i = 0; i < xyz.Count; i++)
                    {
                        var ids = new int[3];
                        for (int k = 0; k < 3; k++)
                        {
                            Point3d p = xyz[i][k], q = uv[i][k];
                            int tag = (cu && q.X >= du.Max - 1e-12 * (1 + du.Length) ? 1 : 0) + (cv && q.Y >= dv.Max - 1e-12 * (1 + dv.Length) ? 2 : 0);
                            var key = ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol), tag);
                            if (!index.TryGetValue(key, out ids[k])) { ids[k] = index[key] = v.Count; v.Add(p); }
                        }
                        if (ids[0] != ids[1] && ids[1] != ids[2] && ids[0] != ids[2]) { f.Add(new MeshFace(ids[0], ids[1], ids[2])); faceOf.Add(face.FaceIndex); }
                    }
                }
                var byEdge = new Dictionary<(int, int), List<int>>();
                for (int i = 0; i < f.Count; i++)
                    foreach (var (a, b) in new[] { (f[i].A, f[i].B), (f[i].B, f[i].C), (f[i].C, f[i].A) })
                    { var k = a < b ? (a, b) : (b, a); if (!byEdge.TryGetValue(k, out var l)) byEdge[k] = l = new List<int>(); l.Add(i); }
                var placed = new bool[f.Count]; var pos = new Point3d[v.Count]; var has = new bool[v.Count];
                double offsetX = 0;
                for (int s = 0; s < f.Count; s++)
                {
                    if (placed[s]) continue;
                    // the first triangle of each piece: its first edge along +X; then each neighbour's third corner from its two edge lengths
                    var t0 = f[s]; Point3d a = v[t0.A], b = v[t0.B], c = v[t0.C];
                    pos[t0.A] = Point3d.Origin; pos[t0.B] = new Point3d(a.DistanceTo(b), 0, 0);
                    pos[t0.C] = Apex(pos[t0.A], pos[t0.B], a.DistanceTo(c), b.DistanceTo(c), new Point3d(0, -1, 0));
                    has[t0.A] = has[t0.B] = has[t0.C] = placed[s] = true;
                    var piece = new List<int> { s };
                    var q = new Queue<int>(); q.Enqueue(s);
                    while (q.Count > 0)
                    {
                        int i = q.Dequeue(); var fi = f[i];
                        foreach (var (ea, eb, ec) in new[] { (fi.A, fi.B, fi.C), (fi.B, fi.C, fi.A), (fi.C, fi.A, fi.B) })
                            foreach (int j in byEdge[ea < eb ? (ea, eb) : (eb, ea)])
                            {
                                if (placed[j]) continue;
                                var fj = f[j]; int w = fj.A != ea && fj.A != eb ? fj.A : fj.B != ea && fj.B != eb ? fj.B : fj.C;
                                if (!has[w]) { pos[w] = Apex(pos[ea], pos[eb], v[ea].DistanceTo(v[w]), v[eb].DistanceTo(v[w]), pos[ec]); has[w] = true; }
                                placed[j] = true; piece.Add(j); q.Enqueue(j);
                            }
                    }
                    // where the surface is not developable the lengths disagree: relax the edges toward their lengths in space (least squares, Gauss-Seidel)
                    var edges = piece.SelectMany(i => new[] { (f[i].A, f[i].B), (f[i].B, f[i].C), (f[i].C, f[i].A) }).Select(e => e.Item1 < e.Item2 ? e : (e.Item2, e.Item1)).Distinct().Select(e => (e.Item1, e.Item2, v[e.Item1].DistanceTo(v[e.Item2]))).ToList();
                    for (int it = 0; it < 300; it++)
                    {
                        double worst = 0;
                        foreach (var (i, j, len) in edges)
                        {
                            var d = pos[j] - pos[i]; double l = d.Length; if (l < 1e-15) continue;
                            var m = d * (0.5 * (l - len) / l); pos[i] += m; pos[j] -= m;
                            worst = Math.Max(worst, Math.Abs(l - len) / Math.Max(len, 1e-15));
                        }
                        if (worst < 1e-9) break;
                    }
                    // place the piece beside the object, pieces side by side
                    var verts = piece.SelectMany(i => new[] { f[i].A, f[i].B, f[i].C }).Distinct().ToList();
                    var pb = new BoundingBox(verts.Select(i => pos[i]));
                    var shift = new Vector3d(bb.Min.X + offsetX - pb.Min.X, bb.Min.Y - pb.Min.Y, 0);
                    offsetX += pb.Diagonal.X * 1.1;
                    foreach (int i in verts) pos[i] += shift;
                    foreach (int i in piece)
                    {
                        tri3.Add(new[] { v[f[i].A], v[f[i].B], v[f[i].C] }); triFace.Add(faceOf[i]);
                        tri2.Add(new[] { pos[f[i].A], pos[f[i].B], pos[f[i].C] });
                    }
                }
            }
            internal List<Curve> Outline() => BrepMath.Outline(tri2, Math.Max(1e-9, new BoundingBox(tri2.SelectMany(t => t)).Diagonal.Length * 1e-7));
            // third corner from the two distances, on the side away from `other`
            static Point3d Apex(Point3d p, Point3d q, double dp, double dq, Point3d other)
            {
                double L = p.DistanceTo(q); if (L < 1e-15) return p;
                var x = (q - p) / L; var y = new Vector3d(-x.Y, x.X, 0);
                double a = (dp * dp - dq * dq + L * L) / (2 * L), h = Math.Sqrt(Math.Max(0, dp * dp - a * a));
                if ((other - p) * y > 0) h = -h;
                return p + x * a + y * h;
            }
            // a point carried by its closest triangle (of the given face, or of any)
            internal Point3d Point(Point3d p) => Point(p, -1);
            internal Point3d Point(Point3d p, int face)
            {
                int best = -1; double bd = double.MaxValue, wb = 0, wc = 0;
                for (int i = 0; i < tri3.Count; i++)
                {
                    if (face >= 0 && triFace[i] != face) continue;
                    var c = MeshMath.ClosestOnTriangle(p, tri3[i], out double b1, out double c1);
                    double d = c.DistanceToSquared(p);
                    if (d < bd) { bd = d; best = i; wb = b1; wc = c1; }
                }
                if (best < 0) return p;
                var t = tri2[best];
                return t[0] + (t[1] - t[0]) * wb + (t[2] - t[0]) * wc;
            }
            internal Curve Curve(Curve c, int face = -1)
            {
                var pts = SurfaceMath.Sample(c, 64).Select(p => Point(p, face)).ToList();
                bool poly = c is PolylineCurve || c is LineCurve || c.Degree == 1;
                if (pts.Count == 2) return new LineCurve(pts[0], pts[1]);
                return poly ? (Curve)new PolylineCurve(pts) : SurfaceMath.Interpolate(pts, 3);
            }
        }
    }
}
