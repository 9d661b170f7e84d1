using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using App.Surfaces;

namespace App.Caching
{
    /// <summary>
    /// Offsets the seam edges of flat (unrolled) parts and the selected curves and breps by the seam allowances.
    /// The offset itself is the plug-in's native curve offset (nativeUnrolligClassses.Utility.OffsetCurves).
    /// </summary>
    public class BrepEdgeOffsetter : Canopy.CurveHelper
    {
        // the seam lines: the joined outline of the flat part
        public List<Curve> JoinedCurves { get; private set; } = new List<Curve>();

        // the cut lines: each edge offset outwards by its allowance
        public List<Curve> ResultCurves { get; private set; } = new List<Curve>();

        public bool UseFixedOffset { get; set; }

        public double FixedOffset { get; set; }

        /// <summary>
        /// Edges 0, 2, .. of the flat part take the intersegment allowance (first), edges 1, 3, .. the closing-seam
        /// allowance (second), all take FixedOffset when UseFixedOffset is set. The edges become the part's Curves
        /// (the seams that BuildOutlinePoints samples). samples sets the offset's resolution (tolerance 1/samples).
        /// </summary>
        public void OffsetSourceCurves(CurveSequenceBuilder source, double first, double second, int samples)
        {
            JoinedCurves = new List<Curve>();
            ResultCurves = new List<Curve>();
            if (source?.OutputBrep == null) return;

            Curve[] edges = source.OutputBrep.DuplicateNakedEdgeCurves(true, false);
            JoinedCurves.AddRange(Curve.JoinCurves(edges, 0.01));
            source.Curves = new List<Curve>(edges);
            Point3d center = source.OutputBrep.GetBoundingBox(true).Center;
            double tolerance = 1.0 / System.Math.Max(samples, 1);
            for (int i = 0; i < edges.Length; i++)
            {
                double distance = UseFixedOffset ? FixedOffset : (i % 2 == 0 ? first : second);
                if (distance <= 0)
                {
                    ResultCurves.Add(edges[i].DuplicateCurve());
                    continue;
                }
                nativeUnrolligClassses.Utility.OffsetCurves(edges[i], out List<Curve> plus, tolerance, distance);
                nativeUnrolligClassses.Utility.OffsetCurves(edges[i], out List<Curve> minus, tolerance, -distance);
                ResultCurves.AddRange(Distance(plus, center) >= Distance(minus, center) ? plus : minus);
            }
        }

        public List<Curve> OffsetBothSides(Curve curve, double distance)
        {
            List<Curve> result = new List<Curve>();
            nativeUnrolligClassses.Utility.OffsetCurves(curve, out List<Curve> plus, 0.01, distance);
            nativeUnrolligClassses.Utility.OffsetCurves(curve, out List<Curve> minus, 0.01, -distance);
            result.AddRange(plus);
            result.AddRange(minus);
            return result;
        }

        /// <summary>count + 1 points evenly spread along the curve (its ends included); none when count is 0.</summary>
        public IEnumerable<Point3d> SampleCurvePoints(Curve curve, int count)
        {
            if (curve == null || count <= 0) yield break;
            double[] parameters = curve.DivideByCount(count, true);
            if (parameters == null) yield break;
            foreach (double t in parameters)
            {
                yield return curve.PointAt(t);
            }
        }

        /// <summary>Offsets the selected curves to both sides and adds the offsets to the document.</summary>
        public void BuildOffsetSides(double distance, out List<Curve> offsets, out List<Curve> references)
        {
            offsets = new List<Curve>();
            references = new List<Curve>();
            foreach (RhinoObject obj in RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false))
            {
                if (obj.Geometry is Curve curve)
                {
                    references.Add(curve);
                    offsets.AddRange(OffsetBothSides(curve, distance));
                }
            }
            DrawBreps(Color.FromArgb(255, 0, 255, 0), offsets);
        }

        /// <summary>Offsets the outlines (joined naked edges) of the selected breps to both sides and adds them to the document.</summary>
        public void OffsetSelectedBreps(double distance)
        {
            List<Curve> offsets = new List<Curve>();
            foreach (RhinoObject obj in RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false))
            {
                if (obj.Geometry is Brep brep)
                {
                    foreach (Curve outline in Curve.JoinCurves(brep.DuplicateNakedEdgeCurves(true, false), 0.01))
                    {
                        offsets.AddRange(OffsetBothSides(outline, distance));
                    }
                }
            }
            DrawBreps(Color.FromArgb(255, 0, 255, 0), offsets);
        }

        private static double Distance(List<Curve> curves, Point3d center)
        {
            double distance = 0;
            foreach (Curve curve in curves)
            {
                distance = System.Math.Max(distance, curve.PointAtNormalizedLength(0.5).DistanceTo(center));
            }
            return distance;
        }
    }
}
