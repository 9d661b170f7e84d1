// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): area and volume properties computed on the triangulation (curves: on their polygon in their plane).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        internal static AreaMassProperties FromTriangles(IEnumerable<Point3d[]> tris)
        {
            double a = 0; var c = new Vector3d();
            foreach (var t in tris)
            {
                double ta = BrepMath.Area(t); a += ta;
                c += new Vector3d((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3, (t[0].Z + t[1].Z + t[2].Z) / 3) * ta;
            }
            return a > 0 ? new AreaMassProperties { Area = a, Centroid = new Point3d(c / a) } : null;
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : FromTriangles(brep.Triangles());
        public static AreaMassProperties Compute(Surface surface) => surface == null ? null : surface is BrepFace f ? FromTriangles(f.Triangles(0)) : Compute(surface.ToBrep());
        // closed planar curve: the polygon's area and centroid in its plane
        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);
        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            var pts = SurfaceMath.Sample(closedPlanarCurve, 256);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            if (!SurfaceMath.FitPlane(pts, Math.Max(planarTolerance, 1e-6), out Plane pl)) return null;
            var uv = pts.Select(p => { pl.ClosestParameter(p, out double u, out double v); return (u, v); }).ToList();
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < uv.Count; i++)
            {
                var p = uv[i]; var q = uv[(i + 1) % uv.Count]; double cr = p.u * q.v - q.u * p.v;
                a += cr; cx += (p.u + q.u) * cr; cy += (p.v + q.v) * cr;
            }
            if (Math.Abs(a) < 1e-300) return null;
            a /= 2;
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = pl.PointAt(cx / (6 * a), cy / (6 * a)) };
        }
    }
}
