// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Breps as faces built from what they were made of, edges and vertices derived from the faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum EdgeAdjacency { None, Naked, Interior, NonManifold }
    public enum BrepLoopType { Unknown, Outer, Inner }
    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3 }
    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }
    public enum BlendType { Fillet }
    public enum RailType { DistanceFromEdge, RollingBall }

    public class Brep : GeometryBase
    {
        internal List<BrepFace> faces = new List<BrepFace>();
        List<BrepEdge> edges; List<BrepVertex> vertices; List<BrepLoop> loops;
        internal double joinTolerance = 1e-3;

        internal void Touch() { edges = null; vertices = null; loops = null; for (int i = 0; i < faces.Count; i++) { faces[i].brep = this; faces[i].index = i; } }
        internal BrepFace AddFace(Surface s, List<List<Curve>> trimLoops = null, bool reversed = false)
        {
            var f = new BrepFace(this, s, trimLoops) { reversed = reversed };
            faces.Add(f); Touch(); return f;
        }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges { get { Build(); return new BrepEdgeList(edges); } }
        public BrepVertexList Vertices { get { Build(); return new BrepVertexList(vertices); } }
        public BrepLoopList Loops { get { Build(); return new BrepLoopList(loops); } }

        // edges: the faces' boundary curves, merged where two faces share one (within the join tolerance)
        void Build()
        {
            if (edges != null) return;
            edges = new List<BrepEdge>(); vertices = new List<BrepVertex>(); loops = new List<BrepLoop>();
            foreach (var f in faces)
                foreach (var (loopCurves, li) in f.Loops3d().Select((c, i) => (c, i)))
                {
                    var loop = new BrepLoop(f, li == 0 ? BrepLoopType.Outer : BrepLoopType.Inner, loops.Count);
                    foreach (var (c, uv) in loopCurves)
                    {
                        if (c == null || !c.IsValid) continue;
                        var e = edges.FirstOrDefault(x => x.Matches(c, joinTolerance));
                        if (e == null) { e = new BrepEdge(this, c, edges.Count); edges.Add(e); }
                        e.faceIdx.Add(f.index);
                        loop.trims.Add(new BrepTrim(f, e, loop, uv()));
                    }
                    loops.Add(loop);
                }
            int ti = 0;
            foreach (var t in loops.SelectMany(l => l.trims)) t.TrimIndex = ti++;
            foreach (var e in edges)
                foreach (var p in new[] { e.PointAtStart, e.PointAtEnd })
                {
                    var v = vertices.FirstOrDefault(x => x.Location.DistanceTo(p) <= joinTolerance);
                    if (v == null) { v = new BrepVertex(p, vertices.Count); vertices.Add(v); }
                    if (!v.edgeIdx.Contains(e.EdgeIndex)) v.edgeIdx.Add(e.EdgeIndex);
                }
        }

        public bool IsSolid => faces.Count > 0 && Edges.All(e => e.Valence == EdgeAdjacency.Interior);
        public override bool IsValid => faces.Count > 0;

        // triangulation of every face, used for area, volume, meshing and intersections
        internal List<Point3d[]> Triangles(int density = 0)
        {
            var r = new List<Point3d[]>();
            foreach (var f in faces) r.AddRange(f.Triangles(density));
            return r;
        }
        public double GetArea() => Triangles().Sum(t => BrepMath.Area(t));

        // ray parity against the triangulation
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            int hits = 0;
            foreach (var t in Triangles())
                if (BrepMath.RayTriangle(point, dir, t, out double s) && s > tolerance) hits++;
            return hits % 2 == 1;
        }

        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => e.DuplicateCurve()).ToArray();

        public Brep DuplicateBrep() => (Brep)Duplicate();
        protected override GeometryBase DuplicateShallowCore()
        {
            var b = new Brep { joinTolerance = joinTolerance };
            foreach (var f in faces) b.faces.Add(f.Copy(b));
            b.Touch();
            return b;
        }
        public override bool Transform(Transform xform)
        {
            foreach (var f in faces) f.TransformFace(xform);
            if (xform.Determinant < 0) foreach (var f in faces) f.reversed = !f.reversed;
            Touch(); return true;
        }
        protected internal override IEnumerable<Point3d> BoxPoints() => faces.SelectMany(f => f.BoxPoints());
        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double bd = double.MaxValue;
            foreach (var f in faces)
            {
                f.ClosestPoint(testPoint, out double u, out double v);
                var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        // closest point over the faces; the component is the face (edges and vertices are not told apart here)
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Unset;
            double bd = double.MaxValue;
            foreach (var f in faces)
            {
                f.ClosestPoint(testPoint, out double u, out double v);
                var p = f.PointAt(u, v); double d = p.DistanceTo(testPoint);
                if (d < bd) { bd = d; closestPoint = p; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.index); s = u; t = v; normal = f.NormalAt(u, v); }
            }
            return bd < double.MaxValue && (maximumDistance <= 0 || bd <= maximumDistance);
        }
        public bool CullUnusedFaces() => true;      // faces here are never left unused
        public bool CullUnusedSurfaces() => true;
        public bool CullUnusedEdges() => true;

        // faces of a closed brep turned outward: a ray from a face along its normal must leave through an even number of triangles
        internal void OrientOutward()
        {
            if (!IsSolid) return;
            var all = Triangles(); double eps = GetBoundingBox(true).Diagonal.Length * 1e-7;
            foreach (var f in faces)
            {
                var t = f.Triangles(0); if (t.Count == 0) continue;
                var tr = t[t.Count / 2]; var c = (tr[0] + tr[1] + tr[2]) / 3; var n = Vector3d.CrossProduct(tr[1] - tr[0], tr[2] - tr[0]);
                if (all.Count(x => x != tr && BrepMath.RayTriangle(c, n, x, out double s) && s * n.Length > eps) % 2 == 1) f.reversed = !f.reversed;
            }
        }

        public void Flip() { foreach (var f in faces) f.reversed = !f.reversed; }
        public void Append(Brep other) { if (other == null) return; foreach (var f in other.faces) faces.Add(f.Copy(this)); Touch(); }
        public int JoinNakedEdges(double tolerance) { joinTolerance = Math.Max(joinTolerance, tolerance); Touch(); OrientOutward(); return Edges.Count(e => e.Valence == EdgeAdjacency.Interior); }
        public bool Repair(double tolerance) => true; // the stand-in's breps carry no tolerance defects to repair
        public void Compact() { }

        // splitting: the triangles are cut where they cross each cutter and regrouped into the pieces the cuts separate; each piece is a face of triangles
        // bounded by its outline (the kernel splits the surfaces exactly; here the cut line runs across triangles of 1/48 of the face)
        public Brep[] Split(Brep cutter, double intersectionTolerance) => Split(new[] { cutter }, intersectionTolerance);
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance)
        {
            var cut = cutters.Where(c => c != null).ToList();
            var bb = GetBoundingBox(true); double tol = Math.Max(intersectionTolerance, bb.Diagonal.Length * 1e-9);
            var tris = Triangles(0).Select(t => t.Select(p => (p, -1)).ToArray()).ToList();
            for (int ci = 0; ci < cut.Count; ci++)
            {
                var ct = cut[ci].Triangles(16);
                var cbb = new BoundingBox(ct.SelectMany(t => t)); cbb.Inflate(tol, tol, tol);
                if (!BoundingBox.Intersection(cbb, bb).IsValid) continue;
                var field = new Dictionary<Point3d, double>();
                Func<Point3d, double> side = p =>
                {
                    if (field.TryGetValue(p, out double d)) return d;
                    double best = double.MaxValue; d = 0;
                    foreach (var t in ct)
                    {
                        var q = MeshMath.ClosestOnTriangle(p, t, out _, out _); double dd = q.DistanceToSquared(p);
                        if (dd < best) { best = dd; d = (p - q) * Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]); d = d == 0 ? 0 : Math.Sign(d) * Math.Sqrt(dd); }
                    }
                    return field[p] = d;
                };
                Func<Point3d, double> dist = p => ct.Min(t => MeshMath.ClosestOnTriangle(p, t, out _, out _).DistanceTo(p));
                var next = new List<(Point3d, int)[]>();
                foreach (var t in tris)
                {
                    var tb = new BoundingBox(t.Select(x => x.Item1));
                    var d = BoundingBox.Intersection(tb, cbb).IsValid ? t.Select(x => side(x.Item1)).ToArray() : new[] { 1.0, 1, 1 };
                    if (d.All(x => x >= 0) || d.All(x => x <= 0)) { next.Add(t); continue; }
                    var neg = new List<(Point3d, int)>(); var pos = new List<(Point3d, int)>(); bool real = true;
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3;
                        (d[i] < 0 ? neg : pos).Add(t[i]);
                        if ((d[i] < 0) == (d[j] < 0)) continue;
                        var (p0, d0, p1, d1) = t[i].Item1.CompareTo(t[j].Item1) < 0 ? (t[i].Item1, d[i], t[j].Item1, d[j]) : (t[j].Item1, d[j], t[i].Item1, d[i]);
                        var x = p0 + (p1 - p0) * (d0 / (d0 - d1)); // the same point from both triangles of the edge
                        real &= dist(x) <= Math.Max(tol, t[i].Item1.DistanceTo(t[j].Item1)); // not a jump of the side at the cutter's border
                        neg.Add((x, ci)); pos.Add((x, ci));
                    }
                    if (!real) { next.Add(t); continue; }
                    foreach (var poly in new[] { neg, pos })
                        for (int k = 1; k + 1 < poly.Count; k++) next.Add(new[] { poly[0], poly[k], poly[k + 1] });
                }
                tris = next;
            }
            // pieces: triangles joined across shared edges that are not cut edges
            tol = Math.Max(1e-12, bb.Diagonal.Length * 1e-9);
            Func<Point3d, (long, long, long)> key = p => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            var byEdge = new Dictionary<((long, long, long), (long, long, long)), List<int>>();
            var group = Enumerable.Range(0, tris.Count).ToArray();
            Func<int, int> root = null; root = i => group[i] == i ? i : (group[i] = root(group[i]));
            for (int i = 0; i < tris.Count; i++)
                for (int k = 0; k < 3; k++)
                {
                    var a = tris[i][k]; var b2 = tris[i][(k + 1) % 3];
                    if (a.Item2 >= 0 && a.Item2 == b2.Item2) continue;
                    var ka = key(a.Item1); var kb = key(b2.Item1); var ek = ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka);
                    if (!byEdge.TryGetValue(ek, out var l)) byEdge[ek] = l = new List<int>();
                    foreach (int j in l) group[root(j)] = root(i);
                    l.Add(i);
                }
            var pieces = Enumerable.Range(0, tris.Count).GroupBy(i => root(i)).ToList();
            if (pieces.Count < 2) return new Brep[0];
            return pieces.Select(g => FromTriangles(g.Select(i => tris[i].Select(x => x.Item1).ToArray()).ToList())).ToArray();
        }
        // splitting by curves: each curve is carried along the surface normals into a cutting strip
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            double len = GetBoundingBox(true).Diagonal.Length;
            var strips = cutters.Where(c => c != null).Select(c =>
            {
                var pts = BrepMath.SampleByLength(c, 64);
                var g = new Point3d[pts.Count, 2];
                for (int i = 0; i < pts.Count; i++)
                {
                    ClosestPoint(pts[i], out _, out var ci, out double u, out double v, 0, out var n);
                    g[i, 0] = pts[i] - n * len; g[i, 1] = pts[i] + n * len;
                }
                return CreateFromSurface(NurbsSurface.FromGrid(g, 1, 1));
            });
            return Split(strips.ToList(), intersectionTolerance);
        }

        // a brep of triangles (where the stand-in computes on the triangulation): one face bounded by the triangles' outline, split at its corners
        internal static Brep FromTriangles(List<Point3d[]> tris)
        {
            var m = Mesh.FromTriangles(tris);
            var bb = m.GetBoundingBox(true); double tol = Math.Max(1e-9, bb.Diagonal.Length * 1e-7);
            var loops = BrepMath.Outline(tris, tol).OrderByDescending(c => c.GetLength()).Select(c => BrepMath.SplitAtKinks(c, Math.PI / 6)).ToList();
            return new Brep().WithFace(new MeshSurface(m), loops.Count > 0 ? loops : null);
        }
        internal Brep WithFace(Surface s, List<List<Curve>> loops = null) { AddFace(s, loops); return this; }

        // ---- creation ----
        public static Brep CreateFromSurface(Surface surface) => surface == null ? null : new Brep().WithFace(surface is BrepFace bf ? (Surface)bf.UnderlyingSurface().Duplicate() : (Surface)surface.Duplicate());

        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance)
        {
            var g = new Point3d[2, 2] { { a, d }, { b, c } };
            return new Brep().WithFace(NurbsSurface.FromGrid(g, 1, 1));
        }

        public static Brep CreateFromCylinder(Cylinder cylinder, bool capBottom, bool capTop)
        {
            if (!cylinder.IsValid) return null; // as Rhino: no brep from a cylinder without height or radius
            var c = cylinder.CircleAt(cylinder.Height1).ToNurbsCurve();
            var b = CreateFromSurface(Surface.CreateExtrusion(c, cylinder.Axis * (cylinder.Height2 - cylinder.Height1)));
            var caps = new List<Curve>();
            if (capBottom) caps.Add(c);
            if (capTop) { var top = c.DuplicateCurve(); top.Translate(cylinder.Axis * (cylinder.Height2 - cylinder.Height1)); caps.Add(top); }
            foreach (var cap in caps) b.Append(CreatePlanarBreps(cap, 1e-6)?.FirstOrDefault());
            b.OrientOutward();
            return b;
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            // as Rhino, curves that meet end to end (within the tolerance) are joined into loops first
            var loops = Curve.JoinCurves(inputLoops.Where(c => c != null), tolerance).Where(c => c.IsClosed).ToList();
            var planes = new List<Plane>();
            var keep = new List<Curve>();
            foreach (var c in loops)
                if (SurfaceMath.FitPlane(SurfaceMath.Sample(c), Math.Max(tolerance, 1e-6), out Plane p)) { keep.Add(c); planes.Add(p); }
            if (keep.Count == 0) return null;
            // curves inside another coplanar curve become its holes
            var outers = new List<int>(); var holes = new Dictionary<int, List<int>>();
            for (int i = 0; i < keep.Count; i++)
            {
                int host = -1;
                for (int j = 0; j < keep.Count; j++)
                    if (i != j && Math.Abs(planes[j].DistanceTo(planes[i].Origin)) <= Math.Max(tolerance, 1e-6) && BrepMath.Inside(keep[j], planes[j], keep[i].PointAtStart) && BrepMath.PolyArea(keep[j], planes[j]) > BrepMath.PolyArea(keep[i], planes[j])) { host = j; break; }
                if (host < 0) outers.Add(i); else { if (!holes.ContainsKey(host)) holes[host] = new List<int>(); holes[host].Add(i); }
            }
            var r = new List<Brep>();
            foreach (int i in outers)
            {
                var all = new List<Curve> { keep[i] };
                if (holes.ContainsKey(i)) all.AddRange(holes[i].Select(h => keep[h]));
                r.Add(TrimmedPlane(planes[i], all));
            }
            return r.ToArray();
        }
        public static Brep CreateTrimmedPlane(Plane plane, Curve curve) => curve == null || !curve.IsClosed ? null : TrimmedPlane(plane, new List<Curve> { curve });
        internal static Brep TrimmedPlane(Plane plane, List<Curve> boundary) => TrimmedPlane(plane, boundary.Select(c => BrepMath.Segments(BrepMath.Project(c, plane))).ToList());
        // plane face trimmed by loops of curves lying in it (first the outer loop)
        internal static Brep TrimmedPlane(Plane plane, List<List<Curve>> loops)
        {
            var bb = BoundingBox.Empty;
            foreach (var c in loops.SelectMany(l => l)) foreach (var p in SurfaceMath.Sample(c)) { plane.ClosestParameter(p, out double u, out double v); bb.Union(new Point3d(u, v, 0)); }
            return new Brep().WithFace(new PlaneSurface(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y)), loops);
        }

        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) => Loft(curves, loftType, closed, 0);
        public static Brep[] CreateFromLoftRebuild(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed, int rebuildPointCount) => Loft(curves, loftType, closed, rebuildPointCount);
        // developable loft: a straight (ruled) loft between the two rails, which is developable where the rails allow it
        public static Brep[] CreateDevelopableLoft(Curve crv0, Curve crv1, bool reverse0, bool reverse1, int density)
        {
            var a = crv0.DuplicateCurve(); var b = crv1.DuplicateCurve();
            if (reverse0) a.Reverse(); if (reverse1) b.Reverse();
            return Loft(new[] { a, b }, LoftType.Straight, false, Math.Max(density, 2));
        }
        // skinning: every section sampled at the same normalized lengths, then interpolated along and across the sections
        static Brep[] Loft(IEnumerable<Curve> curves, LoftType type, bool closed, int points)
        {
            var cs = curves?.Where(c => c != null).ToList();
            if (cs == null || cs.Count < 2) return new Brep[0];
            int n = points > 1 ? points : 48;
            var secs = cs.Select(c => BrepMath.SampleByLength(c, n)).ToList();
            if (closed) secs.Add(secs[0]);
            var g = new Point3d[n + 1, secs.Count];
            for (int i = 0; i <= n; i++) for (int j = 0; j < secs.Count; j++) g[i, j] = secs[j][i];
            int dv = type == LoftType.Straight || type == LoftType.Developable ? 1 : 3;
            var s = NurbsSurface.Through(g, cs.All(c => c.Degree == 1 && SurfaceMath.Sample(c).Count == 2) ? 1 : 3, dv);
            return new[] { CreateFromSurface(s) };
        }

        // sweep along one rail: with one shape, the shape is carried along the rail by rotation-minimizing frames; with several, the shapes (already placed along the rail) are lofted
        public static Brep[] CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            var sh = shapes?.Where(c => c != null).ToList();
            if (rail == null || sh == null || sh.Count == 0) return new Brep[0];
            if (sh.Count > 1)
            {
                sh = sh.OrderBy(c => { rail.ClosestPoint(BrepMath.Centroid(c), out double t); return t; }).ToList();
                return Loft(sh, LoftType.Normal, closed, 0);
            }
            var shape = sh[0];
            rail.ClosestPoint(BrepMath.Centroid(shape), out double t0);
            var frames = BrepMath.RailFrames(rail, 64);
            var d = rail.Domain; var sd = shape.Domain;
            BrepMath.FrameAt(frames, d, t0).TryGetInverse(out var toLocal);
            Func<double, double, Point3d> f = (u, v) => BrepMath.FrameAt(frames, d, v) * (toLocal * shape.PointAt(u));
            return new[] { CreateFromSurface(new FunctionSurface(f, sd, d)) };
        }

        // tapered extrusion: the curve is moved along the direction, to the side of the reference plane behind its normal (so the plane
        // flipped takes it the other way), and scaled about its centroid so that its mean radius shrinks by tan(draftAngle) per unit
        // moved along the direction: the extrusions of one curve with a plane and with that plane flipped continue one cone through it
        public static Brep[] CreateFromTaperedExtrudeWithRef(Curve curve, Vector3d direction, double distance, double draftAngle, Plane plane, double tolerance)
        {
            if (curve == null) return new Brep[0];
            var c = BrepMath.Centroid(curve); var dir = direction; dir.Unitize();
            if (dir * plane.Normal > 0) distance = -distance;
            var pts = SurfaceMath.Sample(curve); double r = pts.Average(p => p.DistanceTo(c));
            var crv = curve.DuplicateCurve(); var dom = crv.Domain;
            Func<double, double, Point3d> f = (u, v) =>
            {
                double h = v * distance, k = r > 0 ? (r - h * Math.Tan(draftAngle)) / r : 1;
                var p = crv.PointAt(u);
                return c + (p - c) * k + dir * h;
            };
            return new[] { CreateFromSurface(new FunctionSurface(f, dom, new Interval(0, 1))) };
        }

        // fillets, blends and booleans are not rebuilt: fillets give the brep back unchanged, a blend is the straight loft between the two edges, and a boolean reports failure (no result) as Rhino does when it finds none
        public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
            => brep == null ? new Brep[0] : new[] { brep.DuplicateBrep() };
        public static Brep[] CreateBlendSurface(BrepFace face0, BrepEdge edge0, Interval domain0, bool rev0, BlendContinuity continuity0, BrepFace face1, BrepEdge edge1, Interval domain1, bool rev1, BlendContinuity continuity1)
        {
            if (edge0 == null || edge1 == null) return new Brep[0];
            var a = edge0.DuplicateCurve(); var b = edge1.DuplicateCurve();
            if (rev0) a.Reverse(); if (rev1) b.Reverse();
            if (!Curve.DoDirectionsMatch(a, b)) b.Reverse();
            return Loft(new[] { a, b }, LoftType.Straight, false, 0);
        }
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => new Brep[0];

        // join: breps that share an edge (within tolerance) are merged into one
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var bs = brepsToJoin?.Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
            if (bs == null || bs.Count == 0) return new Brep[0];
            var group = Enumerable.Range(0, bs.Count).ToArray();
            Func<int, int> root = null; root = i => group[i] == i ? i : (group[i] = root(group[i]));
            var edges = bs.Select(b => b.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).ToList()).ToList();
            for (int i = 0; i < bs.Count; i++)
                for (int j = i + 1; j < bs.Count; j++)
                    if (edges[i].Any(a => edges[j].Any(b => b.Matches(a, tolerance)))) group[root(j)] = root(i);
            var r = new List<Brep>();
            foreach (var g in Enumerable.Range(0, bs.Count).GroupBy(i => root(i)))
            {
                var b = new Brep { joinTolerance = Math.Max(1e-3, tolerance) };
                foreach (int i in g) b.Append(bs[i]);
                b.OrientOutward(); r.Add(b);
            }
            return r.ToArray();
        }
    }

    public class BrepFace : Surface
    {
        internal Brep brep; internal int index; internal bool reversed;
        Surface srf; internal List<List<Curve>> trims; // 3D loop curves (first outer); null when untrimmed
        internal BrepFace(Brep b, Surface s, List<List<Curve>> loops) { brep = b; srf = s; trims = loops; }
        internal BrepFace Copy(Brep owner) => new BrepFace(owner, (Surface)srf.Duplicate(), trims?.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList()) { reversed = reversed };

        public enum ShrinkDisableSide { ShrinkAllSides = 0 }
        public int FaceIndex => index;
        public bool OrientationIsReversed { get => reversed; set => reversed = value; }
        public bool IsSurface => trims == null;
        public Surface UnderlyingSurface() => srf;
        public BrepLoopList Loops => new BrepLoopList(brep.Loops.Where(l => l.Face == this).ToList());
        public bool ShrinkFace(ShrinkDisableSide disableSide) => true; // the surfaces here are built to their trims already
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep().WithFace((Surface)srf.Duplicate(), trims?.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList());
        // pulled curve: its points moved to their closest points on the face, through which a curve is interpolated (polylines stay polylines)
        public Curve PullCurve(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            var pts = PullPointsToFace(SurfaceMath.Sample(curve, 64), tolerance).ToList();
            if (pts.Count < 2) return null;
            return curve.Degree == 1 || curve is PolylineCurve ? (Curve)new PolylineCurve(pts) : SurfaceMath.Interpolate(pts, 3);
        }
        public Point3d[] PullPointsToFace(IEnumerable<Point3d> points, double tolerance)
            => points.Select(p => { ClosestPoint(p, out double u, out double v); return PointAt(u, v); }).ToArray();

        public override Interval Domain(int direction) => srf.Domain(direction);
        public override Point3d PointAt(double u, double v) => srf.PointAt(u, v);
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => srf.ClosestPoint(testPoint, out u, out v);
        public override Vector3d NormalAt(double u, double v) => reversed ? -srf.NormalAt(u, v) : srf.NormalAt(u, v);
        public override int Degree(int direction) => srf.Degree(direction);
        public override NurbsSurface ToNurbsSurface() => srf.ToNurbsSurface();
        public override Curve IsoCurve(int direction, double constantParameter) => srf.IsoCurve(direction, constantParameter);
        public override bool TryGetPlane(out Plane plane, double tolerance) => srf.TryGetPlane(out plane, tolerance);
        internal void TransformFace(Transform x) { tcache.Clear(); srf.Transform(x); if (trims != null) foreach (var l in trims) foreach (var c in l) c.Transform(x); }
        public override bool Transform(Transform xform) { TransformFace(xform); return true; }
        protected override GeometryBase DuplicateShallowCore() => DuplicateFace(false).faces[0];
        // a trimmed face lies within its boundary loops, all of them (a band of a tube has two)
        protected internal override IEnumerable<Point3d> BoxPoints() => trims == null ? srf.BoxPoints() : trims.SelectMany(l => l).SelectMany(c => SurfaceMath.Sample(c));

        // boundary loops in 3D: the trim curves, or the untrimmed surface's four sides (collapsed sides and seams left out)
        internal List<List<Curve>> BoundaryLoops() => Loops3d().Select(l => l.Select(x => x.Item1).ToList()).ToList();
        // boundary loops: (3D curve, its curve in parameter space); the trim curves, or the untrimmed surface's four sides (collapsed sides and seams left out)
        internal List<List<(Curve, Func<Curve>)>> Loops3d()
        {
            if (trims != null) return trims.Select(l => l.Select(c => (c, (Func<Curve>)(() => ToUV(c)))).ToList()).ToList();
            Interval du = Domain(0), dv = Domain(1);
            Point3d a = new Point3d(du.Min, dv.Min, 0), b = new Point3d(du.Max, dv.Min, 0), c2 = new Point3d(du.Max, dv.Max, 0), d = new Point3d(du.Min, dv.Max, 0);
            var sides = new List<Curve> { srf.IsoCurve(0, dv.Min), srf.IsoCurve(1, du.Max), srf.IsoCurve(0, dv.Max), srf.IsoCurve(1, du.Min) };
            var uv = new[] { (a, b), (b, c2), (c2, d), (d, a) };
            sides[2].Reverse(); sides[3].Reverse();
            bool cu = srf.IsClosed(0), cv = srf.IsClosed(1);
            return new List<List<(Curve, Func<Curve>)>> { Enumerable.Range(0, 4).Where(i => sides[i].GetLength() > 1e-9 && !(cu && (i == 1 || i == 3)) && !(cv && (i == 0 || i == 2)))
                .Select(i => (sides[i], (Func<Curve>)(() => new LineCurve(uv[i].Item1, uv[i].Item2)))).ToList() };
        }
        internal Curve ToUV(Curve c)
        {
            return new PolylineCurve(SurfaceMath.Sample(c, 32).Select(UV));
        }
        // triangles: a parameter grid for untrimmed faces, the trim polygons (in parameter space) cut into ears otherwise
        readonly Dictionary<int, (List<Point3d[]>, List<Point3d[]>)> tcache = new Dictionary<int, (List<Point3d[]>, List<Point3d[]>)>();
        internal List<Point3d[]> Triangles(int density) => srf is MeshSurface ms ? ms.Triangles() : TrianglesUV(density).Item1;
        // triangles in space and the same triangles in parameter space
        internal (List<Point3d[]>, List<Point3d[]>) TrianglesUV(int density)
        {
            if (srf is MeshSurface ms) { var t = ms.Triangles(); return (t, t); }
            bool flat = srf is PlaneSurface || (srf.Degree(0) == 1 && srf.Degree(1) == 1 && srf.IsPlanar(1e-9));
            int n = density > 0 ? density : flat ? 1 : 48, key = 2 * n + (reversed ? 1 : 0);
            if (tcache.TryGetValue(key, out var done)) return done;
            var uv = new List<Point3d[]>();
            if (trims == null)
            {
                Interval du = Domain(0), dv = Domain(1);
                Func<int, int, Point3d> at = (i, j) => new Point3d(du.ParameterAt(i / (double)n), dv.ParameterAt(j / (double)n), 0);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++) { uv.Add(new[] { at(i, j), at(i + 1, j), at(i + 1, j + 1) }); uv.Add(new[] { at(i, j), at(i + 1, j + 1), at(i, j + 1) }); }
            }
            else
            {
                var loops = trims.Select(l => l.SelectMany(c => { var q = SurfaceMath.Sample(c, 64); q.RemoveAt(q.Count - 1); return q; }).Select(UV).ToList()).ToList();
                foreach (var t in BrepMath.EarClip(loops)) uv.AddRange(BrepMath.Subdivide(t, flat ? 0 : 2));
            }
            var r = (new List<Point3d[]>(), new List<Point3d[]>());
            foreach (var t in uv)
            {   // each triangle turned to the face's normal
                var p = t.Select(q => srf.PointAt(q.X, q.Y)).ToArray();
                if (BrepMath.Area(p) <= 1e-14) continue;
                var c = (t[0] + t[1] + t[2]) / 3;
                bool flip = Vector3d.CrossProduct(p[1] - p[0], p[2] - p[0]) * NormalAt(c.X, c.Y) < 0;
                r.Item1.Add(flip ? new[] { p[0], p[2], p[1] } : p); r.Item2.Add(flip ? new[] { t[0], t[2], t[1] } : t);
            }
            return tcache[key] = r;
        }
        Point3d UV(Point3d p) { srf.ClosestPoint(p, out double u, out double v); return new Point3d(u, v, 0); }
    }

    // a surface given by a triangle mesh (faces of breps that the stand-in computes on triangles: splits, unrolled faces)
    // a surface given by triangles (split pieces): parameters are coordinates in the triangles' best-fit plane, points are found along that plane's normal
    internal class MeshSurface : Surface
    {
        internal Mesh mesh; Plane? frame;
        internal MeshSurface(Mesh m) { mesh = m; }
        internal List<Point3d[]> Triangles() => mesh.Triangles().ToList();
        Plane Frame { get { if (frame == null) { SurfaceMath.FitPlane(mesh.Vertices.ToList(), double.MaxValue, out Plane p); frame = p; } return frame.Value; } }
        public override Interval Domain(int direction)
        {
            var f = Frame; var vals = mesh.Vertices.Select(p => { f.ClosestParameter(p, out double u, out double v); return direction == 0 ? u : v; }).ToList();
            return new Interval(vals.Min(), vals.Max());
        }
        Point3d Hit(double u, double v, out Vector3d normal)
        {
            var f = Frame; var o = f.PointAt(u, v); normal = f.Normal;
            Point3d best = Point3d.Unset; double bs = double.MaxValue;
            foreach (var t in mesh.Triangles())
                foreach (var dir in new[] { f.Normal, -f.Normal })
                    if (BrepMath.RayTriangle(o, dir, t, out double s) && s >= 0 && s < bs) { bs = s; best = o + dir * s; normal = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]); }
            if (bs == double.MaxValue) best = mesh.ClosestPoint(o);
            normal.Unitize(); if (normal * f.Normal < 0) normal = -normal;
            return best;
        }
        public override Point3d PointAt(double u, double v) => Hit(u, v, out _);
        public override Vector3d NormalAt(double u, double v) { Hit(u, v, out var n); return n; }
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => Frame.ClosestParameter(mesh.ClosestPoint(testPoint), out u, out v);
        public override bool IsClosed(int direction) => false;
        public override int Degree(int direction) => 1;
        public override bool Transform(Transform xform) { frame = null; return mesh.Transform(xform); }
        protected override GeometryBase DuplicateShallowCore() => new MeshSurface((Mesh)mesh.Duplicate());
        protected internal override IEnumerable<Point3d> BoxPoints() => mesh.BoxPoints();
    }

    public class BrepEdge : NurbsCurve
    {
        internal Brep brep; internal List<int> faceIdx = new List<int>();
        internal BrepEdge(Brep b, Curve c, int index) : base(c.ToNurbsCurve()) { brep = b; EdgeIndex = index; }
        public int EdgeIndex { get; }
        public Curve EdgeCurve => DuplicateCurve();
        public EdgeAdjacency Valence => faceIdx.Count == 1 ? EdgeAdjacency.Naked : faceIdx.Count == 2 ? EdgeAdjacency.Interior : faceIdx.Count == 0 ? EdgeAdjacency.None : EdgeAdjacency.NonManifold;
        public int[] AdjacentFaces() => faceIdx.ToArray();
        public int StartVertexIndex => brep.Vertices.First(v => v.Location.DistanceTo(PointAtStart) <= brep.joinTolerance).VertexIndex;
        public int EndVertexIndex => brep.Vertices.First(v => v.Location.DistanceTo(PointAtEnd) <= brep.joinTolerance).VertexIndex;
        public BrepVertex StartVertex => brep.Vertices[StartVertexIndex];
        public BrepVertex EndVertex => brep.Vertices[EndVertexIndex];
        internal bool Matches(Curve c, double tol)
        {
            Point3d a0 = PointAtStart, a1 = PointAtEnd, b0 = c.PointAtStart, b1 = c.PointAtEnd;
            bool ends = (a0.DistanceTo(b0) <= tol && a1.DistanceTo(b1) <= tol) || (a0.DistanceTo(b1) <= tol && a1.DistanceTo(b0) <= tol);
            if (!ends) return false;
            var m = c.PointAt(c.Domain.Mid); ClosestPoint(m, out double t);
            return PointAt(t).DistanceTo(m) <= Math.Max(tol, 1e-6) * 10;
        }
    }

    public class BrepVertex : Point
    {
        internal List<int> edgeIdx = new List<int>();
        internal BrepVertex(Point3d p, int index) : base(p) { VertexIndex = index; }
        public int VertexIndex { get; }
        public int[] EdgeIndices() => edgeIdx.ToArray();
    }

    public class BrepLoop
    {
        internal List<BrepTrim> trims = new List<BrepTrim>();
        internal BrepLoop(BrepFace f, BrepLoopType t, int i) { Face = f; LoopType = t; LoopIndex = i; }
        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public int LoopIndex { get; }
        public BrepTrimList Trims => new BrepTrimList(trims);
        public Curve To3dCurve() => Curve.JoinCurves(trims.Select(t => t.Edge.DuplicateCurve())).FirstOrDefault();
    }

    // trim: the edge's curve in the face's parameter space (a polyline through the pulled-back points)
    public class BrepTrim : NurbsCurve
    {
        internal BrepTrim(BrepFace f, BrepEdge e, BrepLoop l, Curve uv) : base(uv.ToNurbsCurve()) { Face = f; Edge = e; Loop = l; }
        public BrepFace Face { get; }
        public BrepEdge Edge { get; }
        public BrepLoop Loop { get; }
        public int TrimIndex { get; internal set; }
    }

    internal static class BrepMath
    {
        internal static double Area(Point3d[] t) => Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length / 2;
        internal static Point3d Centroid(Curve c) { var p = SurfaceMath.Sample(c); if (c.IsClosed && p.Count > 1) p.RemoveAt(p.Count - 1); return new Point3d(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z)); }
        internal static Curve Project(Curve c, Plane p) { var d = c.DuplicateCurve(); d.Transform(Transform.PlanarProjection(p)); return d; }
        internal static List<Curve> Segments(Curve c) { var s = c.DuplicateSegments(); return s != null && s.Length > 0 ? s.ToList() : new List<Curve> { c }; }
        internal static List<Point3d> SampleByLength(Curve c, int n)
        {
            var r = new List<Point3d>();
            for (int i = 0; i <= n; i++) r.Add(c.PointAtNormalizedLength(i / (double)n));
            return r;
        }
        internal static double PolyArea(Curve c, Plane p)
        {
            var pts = SurfaceMath.Sample(c).Select(q => { p.ClosestParameter(q, out double u, out double v); return new Point3d(u, v, 0); }).ToList();
            return Math.Abs(SignedArea(pts));
        }
        internal static double SignedArea(IList<Point3d> p) { double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; } return a / 2; }
        internal static bool Inside(Curve c, Plane pl, Point3d pt)
        {
            var p = SurfaceMath.Sample(c).Select(q => { pl.ClosestParameter(q, out double u, out double v); return new Point3d(u, v, 0); }).ToList();
            pl.ClosestParameter(pt, out double x, out double y);
            return InPoly(p, x, y);
        }
        internal static bool InPoly(IList<Point3d> p, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) && x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }
        // ear clipping of an outer polygon with holes (holes bridged to the outer polygon at their nearest vertices)
        internal static List<Point3d[]> EarClip(List<List<Point3d>> loops)
        {
            var poly = Clean(loops[0]);
            if (SignedArea(poly) < 0) poly.Reverse();
            foreach (var h0 in loops.Skip(1))
            {
                var h = Clean(h0); if (h.Count < 3) continue;
                if (SignedArea(h) > 0) h.Reverse();
                int bi = 0, bj = 0; double bd = double.MaxValue;
                for (int i = 0; i < poly.Count; i++) for (int j = 0; j < h.Count; j++) { double d = poly[i].DistanceTo(h[j]); if (d < bd) { bd = d; bi = i; bj = j; } }
                var ins = new List<Point3d>();
                for (int k = 0; k <= h.Count; k++) ins.Add(h[(bj + k) % h.Count]);
                ins.Add(poly[bi]);
                poly.InsertRange(bi + 1, ins);
            }
            var r = new List<Point3d[]>();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    Point3d a = poly[idx[(k + idx.Count - 1) % idx.Count]], b = poly[idx[k]], c = poly[idx[(k + 1) % idx.Count]];
                    double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                    if (cross <= 1e-15) continue;
                    bool empty = true;
                    foreach (int m in idx)
                    {
                        var p = poly[m];
                        if (p.Equals(a) || p.Equals(b) || p.Equals(c)) continue;
                        if (InTri(p, a, b, c)) { empty = false; break; }
                    }
                    if (!empty) continue;
                    r.Add(new[] { a, b, c }); idx.RemoveAt(k); cut = true; break;
                }
                if (!cut) { // degenerate remainder: fan it
                    for (int k = 1; k + 1 < idx.Count; k++) r.Add(new[] { poly[idx[0]], poly[idx[k]], poly[idx[k + 1]] });
                    idx.Clear();
                }
            }
            if (idx.Count == 3) r.Add(new[] { poly[idx[0]], poly[idx[1]], poly[idx[2]] });
            return r.Where(t => Math.Abs(SignedArea(t)) > 1e-16).ToList();
        }
        static List<Point3d> Clean(List<Point3d> p)
        {
            var r = new List<Point3d>();
            foreach (var q in p) if (r.Count == 0 || r[r.Count - 1].DistanceTo(q) > 1e-12) r.Add(q);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-12) r.RemoveAt(r.Count - 1);
            return r;
        }
        static bool InTri(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            double d1 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X), d2 = (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X), d3 = (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X);
            return d1 >= 0 && d2 >= 0 && d3 >= 0;
        }
        internal static IEnumerable<Point3d[]> Subdivide(Point3d[] t, int levels)
        {
            if (levels <= 0) { yield return t; yield break; }
            Point3d ab = (t[0] + t[1]) / 2, bc = (t[1] + t[2]) / 2, ca = (t[2] + t[0]) / 2;
            foreach (var s in new[] { new[] { t[0], ab, ca }, new[] { ab, t[1], bc }, new[] { ca, bc, t[2] }, new[] { ab, bc, ca } })
                foreach (var q in Subdivide(s, levels - 1)) yield return q;
        }
        internal static bool RayTriangle(Point3d o, Vector3d d, Point3d[] t, out double s)
        {
            s = 0;
            Vector3d e1 = t[1] - t[0], e2 = t[2] - t[0], p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p; if (Math.Abs(det) < 1e-18) return false;
            var tv = o - t[0]; double u = tv * p / det; if (u < 0 || u > 1) return false;
            var q = Vector3d.CrossProduct(tv, e1); double v = d * q / det; if (v < 0 || u + v > 1) return false;
            s = e2 * q / det; return true;
        }
        // boundary of a set of triangles (edges used once), chained into polylines with straight runs merged
        internal static List<Curve> Outline(List<Point3d[]> tris, double tol)
        {
            Func<Point3d, (long, long, long)> key = p => ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            var count = new Dictionary<((long, long, long), (long, long, long)), (Point3d, Point3d, int)>();
            foreach (var t in tris)
                for (int i = 0; i < 3; i++)
                {
                    Point3d a = t[i], b = t[(i + 1) % 3]; var ka = key(a); var kb = key(b);
                    var k = ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka);
                    count[k] = count.TryGetValue(k, out var e) ? (e.Item1, e.Item2, e.Item3 + 1) : (a, b, 1);
                }
            var segs = count.Values.Where(e => e.Item3 == 1).Select(e => (e.Item1, e.Item2)).ToList();
            return Intersect.Intersection.Chain(segs, tol * 10).Select(c =>
            {
                c.TryGetPolyline(out Polyline pl); var p = pl.ToList();
                Func<int, int, int, bool> straight = (i, j, k) => Vector3d.CrossProduct(p[j] - p[i], p[k] - p[j]).Length <= 1e-9 * (p[j] - p[i]).Length * (p[k] - p[j]).Length;
                for (int i = p.Count - 2; i >= 1; i--) if (straight(i - 1, i, i + 1)) p.RemoveAt(i);
                if (p.Count > 4 && p[0].DistanceTo(p[p.Count - 1]) <= tol * 10 && straight(p.Count - 2, 0, 1)) { p.RemoveAt(p.Count - 1); p.RemoveAt(0); p.Add(p[0]); }
                return (Curve)new PolylineCurve(p);
            }).ToList();
        }
        // a closed polyline cut into pieces at its corners sharper than the angle
        internal static List<Curve> SplitAtKinks(Curve c, double angle)
        {
            if (!c.TryGetPolyline(out Polyline pl) || pl.Count < 4) return new List<Curve> { c };
            var p = pl.ToList(); int n = p.Count - 1;
            var kinks = Enumerable.Range(0, n).Where(i => Vector3d.VectorAngle(p[i] - p[(i + n - 1) % n], p[(i + 1) % n] - p[i]) > angle).ToList();
            if (kinks.Count < 2) return new List<Curve> { c };
            var r = new List<Curve>();
            for (int k = 0; k < kinks.Count; k++)
            {
                int s = kinks[k], e = kinks[(k + 1) % kinks.Count]; var q = new List<Point3d>();
                for (int i = s; ; i = (i + 1) % n) { q.Add(p[i]); if (i == e && q.Count > 1) break; }
                r.Add(q.Count == 2 ? (Curve)new LineCurve(q[0], q[1]) : new PolylineCurve(q));
            }
            return r;
        }
        // rotation-minimizing frames along a rail (double reflection)
        internal static List<Plane> RailFrames(Curve rail, int n)
        {
            var d = rail.Domain; var r = new List<Plane>();
            var t0 = rail.TangentAt(d.Min);
            var x = Vector3d.CrossProduct(t0, Math.Abs(t0.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis); x.Unitize();
            r.Add(new Plane(rail.PointAt(d.Min), x, Vector3d.CrossProduct(t0, x)));
            for (int i = 1; i <= n; i++)
            {
                var prev = r[i - 1]; var p = rail.PointAt(d.ParameterAt(i / (double)n)); var t = rail.TangentAt(d.ParameterAt(i / (double)n));
                var v1 = p - prev.Origin; double c1 = v1 * v1;
                var xl = c1 < 1e-20 ? prev.XAxis : prev.XAxis - v1 * (2 / c1 * (v1 * prev.XAxis));
                var tl = c1 < 1e-20 ? prev.ZAxis : prev.ZAxis - v1 * (2 / c1 * (v1 * prev.ZAxis));
                var v2 = t - tl; double c2 = v2 * v2;
                var xn = c2 < 1e-20 ? xl : xl - v2 * (2 / c2 * (v2 * xl));
                xn = xn - t * (xn * t); xn.Unitize();
                r.Add(new Plane(p, xn, Vector3d.CrossProduct(t, xn)));
            }
            return r;
        }
        internal static Transform FrameAt(List<Plane> frames, Interval d, double t)
        {
            double s = d.NormalizedParameterAt(t) * (frames.Count - 1);
            int i = Math.Max(0, Math.Min(frames.Count - 2, (int)Math.Floor(s))); double f = s - i;
            Plane a = frames[i], b = frames[i + 1];
            var x = a.XAxis * (1 - f) + b.XAxis * f; var z = a.ZAxis * (1 - f) + b.ZAxis * f; z.Unitize();
            x = x - z * (x * z); x.Unitize();
            var o = a.Origin + (b.Origin - a.Origin) * f;
            return Transform.PlaneToPlane(Plane.WorldXY, new Plane(o, x, Vector3d.CrossProduct(z, x)));
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep b;
        internal BrepFaceList(Brep b) { this.b = b; }
        public int Count => b.faces.Count;
        public BrepFace this[int index] => b.faces[index];
        public void RemoveAt(int index) { b.faces.RemoveAt(index); b.Touch(); }
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true; // faces built here carry no kinks to split
        public IEnumerator<BrepFace> GetEnumerator() => b.faces.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> l;
        internal BrepEdgeList(List<BrepEdge> l) { this.l = l; }
        public int Count => l.Count;
        public BrepEdge this[int index] => l[index];
        public IEnumerator<BrepEdge> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly List<BrepVertex> l;
        internal BrepVertexList(List<BrepVertex> l) { this.l = l; }
        public BrepVertex this[int index] => l[index];
        public IEnumerator<BrepVertex> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        readonly List<BrepLoop> l;
        internal BrepLoopList(List<BrepLoop> l) { this.l = l; }
        public IEnumerator<BrepLoop> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepTrimList : IEnumerable<BrepTrim>
    {
        readonly List<BrepTrim> l;
        internal BrepTrimList(List<BrepTrim> l) { this.l = l; }
        public IEnumerator<BrepTrim> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
