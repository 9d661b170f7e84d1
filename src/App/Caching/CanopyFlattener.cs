/*
 * Flattens each cut curve onto the model's marker patches so the result can be inspected, and
 * reports how far the flattened pieces lie from a reference curve. ShowCurvesForDebug drives the
 * flow. It first deletes the objects it recorded on the previous run. For each marker it pulls
 * every cut onto the first patch face, unrolls those pieces together with the marker's guide, and
 * places them with a 2D rigid fit of the unrolled guide against a span of EdgeA. It then adds the
 * pieces to the document grouped by cut and prints a deviation line per cut. The new object ids
 * are saved through the inherited string storage under the same keys that ClearPreviousOutput
 * reads.
 */
using App.Resources;
using Canopy;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace App.Caching
{
    public class CanopyFlattener : CurveHelper
    {
        private const string DebugTitle = "Canopy canvas debug";
        private const string CheckKey = "CanopyCanvasCheck";
        private const double MinCutLength = 2.0;
        private const int DeviationSamples = 60;
        private const int AlignmentSamples = 40;
        /// <summary>
        /// Supplies the markers (patch and guide) and the EdgeD/EdgeA curves used for alignment. It
        /// is null-checked only in ShowCurvesForDebug, the sole entry point.
        /// </summary>
        private readonly Canopy.CanopyModel model;
        private readonly double tolerance;

        public CanopyFlattener(Canopy.CanopyModel state)
        {
            this.model = state;
            // The pull tolerance falls back to 0.01 when no document is open.
            this.tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
        }

        /// <summary>
        /// In each pair, Value is the curve pulled onto patches and Key is the reference for the
        /// deviation report. A pair's position in cuts is its bucket index and, plus one, its
        /// number in messages.
        /// </summary>
        public void ShowCurvesForDebug(List<KeyValuePair<Curve, Curve>> cuts)
        {
            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            if (activeDoc == null)
                return;
            if (this.model == null || this.model.Markers.Count == 0)
            {
                RhinoApp.WriteLine(StringTable2.GetString759());
            }
            else
            {
                // Clearing first keeps repeated runs from stacking copies of the debug curves.
                this.ClearPreviousOutput(activeDoc);
                // One bucket per cut, so pieces from different markers for the same cut are
                // gathered together. A cut that lands on no marker keeps an empty bucket and is
                // reported as having nothing to compare.
                List<List<Curve>> curveListList = new List<List<Curve>>();
                for (int index = 0; index < cuts.Count; ++index)
                    curveListList.Add(new List<Curve>());
                foreach (Canopy.CanopyModel.Marker region in this.model.Markers)
                    this.ImprintCutsOnMarker(region, cuts, curveListList);
                int layerIndex = GetOrCreateLayer(activeDoc);
                ObjectAttributes attributes = new ObjectAttributes()
                {
                    ObjectColor = Color.Black,
                    ColorSource = ObjectColorSource.ColorFromObject
                };
                // A negative layer index leaves the attributes on their default layer.
                if (layerIndex >= 0)
                    attributes.LayerIndex = layerIndex;
                List<Guid> guidList = new List<Guid>();
                for (int index = 0; index < cuts.Count; ++index)
                {
                    foreach (Curve curve in curveListList[index])
                    {
                        Guid guid = activeDoc.Objects.AddCurve(curve, attributes);
                        // An empty Guid means the add failed; only real objects are tracked for
                        // later deletion.
                        if (guid != Guid.Empty)
                            guidList.Add(guid);
                    }
                    // The report runs even when a cut produced no pieces, so every cut gets one
                    // line.
                    ReportDeviation(index + 1, cuts[index].Key, curveListList[index]);
                }
                this.SaveGuidsToStrings(guidList, StringTable2.GetString760(), StringTable2.GetString761());
                activeDoc.Views.Redraw();
            }
        }

        /// <summary>
        /// Appends this marker's flattened pieces to imprintedCutsByOriginal at the index of the
        /// cut each came from. It adds nothing if the patch is missing, nothing is pulled,
        /// unrolling fails or alignment fails.
        /// </summary>
        private void ImprintCutsOnMarker(
          Canopy.CanopyModel.Marker region,
          List<KeyValuePair<Curve, Curve>> cuts,
          List<List<Curve>> imprintedCutsByOriginal)
        {
            if (region.Patch == null || region.Patch.Faces.Count == 0)
                return;
            List<Curve> curveList = new List<Curve>();
            List<int> intList = new List<int>();
            for (int index = 0; index < cuts.Count; ++index)
            {
                Curve curve1 = cuts[index].Value;
                if (curve1 != null)
                {
                    // Only the first face of the patch is used. A cut may split into several
                    // pulled pieces; those shorter than 2.0 are dropped.
                    Curve[] pullToBrepFace = curve1.PullToBrepFace(region.Patch.Faces[0], this.tolerance);
                    if (pullToBrepFace != null)
                    {
                        foreach (Curve curve2 in pullToBrepFace)
                        {
                            if (curve2 != null && curve2.GetLength() >= 2.0)
                            {
                                curveList.Add(curve2);
                                // intList runs parallel to curveList and records the source cut
                                // index of each kept piece.
                                intList.Add(index);
                            }
                        }
                    }
                }
            }
            if (curveList.Count == 0)
                return;
            Unroller unroller = new Unroller(region.Patch);
            unroller.ExplodeOutput = false;
            unroller.AbsoluteTolerance = 1E-05;
            unroller.RelativeTolerance = 0.001;
            // The pieces are added first and the guide last. The code after the unroll relies on
            // that order: it maps output i to piece i and treats the last output as the guide.
            unroller.AddFollowingGeometry((IEnumerable<Curve>)curveList);
            unroller.AddFollowingGeometry((IEnumerable<Curve>)new List<Curve>()
      {
        region.Guide
      });
            Curve[] unrolledCurves;
            try
            {
                Point3d[] unrolledPoints;
                TextDot[] unrolledDots;
                unroller.PerformUnroll(out unrolledCurves, out unrolledPoints, out unrolledDots);
            }
            catch (Exception ex)
            {
                // The failure is printed and this marker is skipped; the other markers are still
                // processed.
                RhinoApp.WriteLine(StringTable2.GetString762() + ex.Message);
                return;
            }
            // Exactly one output per piece plus the guide is required. For example, three pieces
            // need four curves; any other count breaks the index mapping, so the marker is
            // skipped.
            if (unrolledCurves == null || unrolledCurves.Length != curveList.Count + 1)
                return;
            Curve source = unrolledCurves[unrolledCurves.Length - 1];
            Transform xform;
            if (!this.TryFindAlignment(region, source, out xform))
                return;
            for (int index = 0; index < curveList.Count; ++index)
            {
                // Each output is duplicated before transforming, so the unroller's array is left
                // as returned.
                Curve curve = unrolledCurves[index].DuplicateCurve();
                curve.Transform(xform);
                imprintedCutsByOriginal[intList[index]].Add(curve);
            }
        }

        /// <summary>
        /// Locates the guide's endpoints along EdgeD as arc-length fractions and samples EdgeA over
        /// that same fractional span. It then fits the flattened guide onto those samples. For
        /// example, endpoints at 0.6 and 0.2 give the span 0.2..0.6, sampled at 0.2, 0.2+0.4/39,
        /// and so on up to 0.6.
        /// </summary>
        private bool TryFindAlignment(Canopy.CanopyModel.Marker region, Curve flattenedCut, out Transform xform)
        {
            xform = Transform.Identity;
            Curve canopyProfile = this.model.EdgeD();
            Curve depthProfile = this.model.EdgeA();
            if (canopyProfile == null || depthProfile == null || flattenedCut == null)
                return false;
            double startPosition;
            if (!TryGetNormalizedLength(canopyProfile, region.Guide.PointAtStart, out startPosition))
                return false;
            double endPosition;
            if (!TryGetNormalizedLength(canopyProfile, region.Guide.PointAtEnd, out endPosition))
                return false;
            // Min/Max makes the span independent of which way the guide runs.
            double normalized1 = Math.Min(startPosition, endPosition);
            double normalized2 = Math.Max(startPosition, endPosition);
            // A span under 1e-6 is too short to sample meaningfully and is rejected.
            if (normalized2 - normalized1 < 1E-06)
                return false;
            List<Point3d> point3dList1 = new List<Point3d>();
            List<Point3d> point3dList2 = new List<Point3d>();
            for (int index1 = 0; index1 < 40; ++index1)
            {
                // i/39 puts the first and last of the 40 samples exactly at the span ends, and at
                // the ends of the flattened guide.
                double num = (double)index1 / 39.0;
                Point3d point3d;
                if (!TryPointAtNormalizedLength(depthProfile, normalized1 + (normalized2 - normalized1) * num, out point3d))
                    return false;
                point3dList2.Add(point3d);
                point3dList1.Add(flattenedCut.PointAtNormalizedLength(num));
            }
            double num1 = double.MaxValue;
            bool flag = false;
            // Four candidates are tried: guide samples forward or reversed, each with and without
            // mirroring. The fit with the lowest mean error wins. Reversing covers a guide that
            // unrolled in the opposite direction to EdgeA.
            List<Point3d> point3dList3 = new List<Point3d>((IEnumerable<Point3d>)point3dList1);
            point3dList3.Reverse();
            foreach (List<Point3d> point3dList4 in new List<Point3d>[2]
            {
        point3dList1,
        point3dList3
            })
            {
                foreach (bool mirrored in new bool[2] { false, true })
                {
                    Transform transform;
                    double alignmentError;
                    if (TryFitRigid(point3dList4, point3dList2, mirrored, out transform, out alignmentError) && alignmentError < num1)
                    {
                        num1 = alignmentError;
                        xform = transform;
                        flag = true;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Finds the rotation about Z, optionally preceded by a Y flip, that best maps the centered
        /// source points onto the centered target points using only X and Y. Points are paired by
        /// index. alignmentError is the mean distance after transforming. Example: source
        /// (1,0),(-1,0) onto target (0,1),(0,-1) gives num1=2 and num2=0, so the angle is
        /// atan2(2,0), a 90° turn.
        /// </summary>
        private static bool TryFitRigid(
          List<Point3d> sourcePoints,
          List<Point3d> targetPoints,
          bool mirrored,
          out Transform xform,
          out double alignmentError)
        {
            xform = Transform.Identity;
            alignmentError = double.MaxValue;
            if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count < 2)
                return false;
            Point3d point3d1 = Centroid(sourcePoints);
            Point3d point3d2 = Centroid(targetPoints);
            double num1 = 0.0;
            double num2 = 0.0;
            for (int index = 0; index < sourcePoints.Count; ++index)
            {
                double num3 = sourcePoints[index].X - point3d1.X;
                // Negating source Y here matches the mirror applied below, so the angle is solved
                // for the already flipped points.
                double num4 = (sourcePoints[index].Y - point3d1.Y) * (mirrored ? -1.0 : 1.0);
                double num5 = targetPoints[index].X - point3d2.X;
                double num6 = targetPoints[index].Y - point3d2.Y;
                // num1 accumulates cross products and num2 dot products of the centered pairs.
                // Their atan2 is the angle that best aligns the two sets.
                num1 += num3 * num6 - num4 * num5;
                num2 += num3 * num5 + num4 * num6;
            }
            // When both sums are near zero there is no defined angle, for instance when the
            // centered points all sit at the origin, so the fit is refused.
            if (Math.Abs(num1) < 2.3283064365386963E-10 && Math.Abs(num2) < 2.3283064365386963E-10)
                return false;
            double angle = Math.Atan2(num1, num2);
            Transform a1 = Transform.Translation(Point3d.Origin - point3d1);
            Transform a2 = mirrored ? Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis)) : Transform.Identity;
            Transform a3 = Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            Transform transform = Transform.Translation(point3d2 - Point3d.Origin);
            // Applied right to left: move the source centroid to the origin, mirror, rotate about
            // Z, then move to the target centroid.
            xform = transform * a3 * a2 * a1;
            double num7 = 0.0;
            for (int index = 0; index < sourcePoints.Count; ++index)
            {
                Point3d point3d3 = sourcePoints[index];
                point3d3.Transform(xform);
                num7 += point3d3.DistanceTo(targetPoints[index]);
            }
            alignmentError = num7 / (double)sourcePoints.Count;
            return true;
        }

        /// <summary>
        /// Averages X and Y only and sets Z to 0, matching the planar fit. Callers pass non-empty
        /// lists.
        /// </summary>
        private static Point3d Centroid(List<Point3d> points)
        {
            double num1 = 0.0;
            double num2 = 0.0;
            foreach (Point3d point in points)
            {
                num1 += point.X;
                num2 += point.Y;
            }
            return new Point3d(num1 / (double)points.Count, num2 / (double)points.Count, 0.0);
        }

        /// <summary>
        /// Returns the closest point's position along the curve as a fraction of total length,
        /// clamped to 0..1. It fails when no closest point is found or the curve has near-zero
        /// length.
        /// </summary>
        private static bool TryGetNormalizedLength(Curve curve, Point3d worldPoint, out double normalized)
        {
            normalized = 0.0;
            double t;
            if (!curve.ClosestPoint(worldPoint, out t))
                return false;
            double length = curve.GetLength();
            if (length <= 2.3283064365386963E-10)
                return false;
            normalized = Math.Min(1.0, Math.Max(0.0, curve.GetLength(new Interval(curve.Domain.T0, t)) / length));
            return true;
        }

        /// <summary>
        /// The reverse mapping: a length fraction to a point. It fails if the curve cannot resolve
        /// the fraction to a parameter.
        /// </summary>
        private static bool TryPointAtNormalizedLength(Curve curve, double normalized, out Point3d worldPoint)
        {
            worldPoint = Point3d.Origin;
            double t;
            if (!curve.NormalizedLengthParameter(normalized, out t))
                return false;
            worldPoint = curve.PointAt(t);
            return true;
        }

        /// <summary>
        /// Samples 60 evenly spaced points along each flattened piece and measures the distance to
        /// the closest point on the reference curve. It prints the mean and maximum of those
        /// distances with the reference length. Two pieces give up to 120 samples; samples without
        /// a closest point are left out of both figures.
        /// </summary>
        private static void ReportDeviation(int cutIndex, Curve source, List<Curve> imprintedCurves)
        {
            if (source == null || imprintedCurves.Count == 0)
            {
                RhinoApp.WriteLine($"{StringTable2.GetString763()}{cutIndex}{StringTable2.GetString764()}");
            }
            else
            {
                double num1 = 0.0;
                double num2 = 0.0;
                int num3 = 0;
                foreach (Curve curve in imprintedCurves)
                {
                    for (int index = 0; index < 60; ++index)
                    {
                        Point3d worldPoint1 = curve.PointAtNormalizedLength((double)index / 59.0);
                        double t;
                        if (source.ClosestPoint(worldPoint1, out t))
                        {
                            double num4 = source.PointAt(t).DistanceTo(worldPoint1);
                            num1 = Math.Max(num1, num4);
                            num2 += num4;
                            ++num3;
                        }
                    }
                }
                // Every closest-point query failed, so there is nothing to average; a separate
                // message is printed.
                if (num3 == 0)
                {
                    RhinoApp.WriteLine($"{StringTable2.GetString763()}{cutIndex}{StringTable2.GetString765()}");
                }
                else
                {
                    string message = StringTable2.GetString763() + cutIndex
                        + StringTable2.GetString766() + (num2 / (double)num3).ToString(StringTable2.GetString767())
                        + StringTable2.GetString768() + num1.ToString(StringTable2.GetString767())
                        + StringTable2.GetString769() + source.GetLength().ToString(StringTable2.GetString428())
                        + StringTable2.GetString770();
                    RhinoApp.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// Removes the objects recorded by the previous run. Each is shown before it is deleted.
        /// The stored list is then reset so the same ids are not processed again.
        /// </summary>
        private void ClearPreviousOutput(RhinoDoc doc)
        {
            foreach (Guid guid in this.GetGuidsFromStrings(StringTable2.GetString760()))
            {
                doc.Objects.Show(guid, true);
                doc.Objects.Delete(guid, true);
            }
            this.SaveGuidsToStrings(new List<Guid>(), StringTable2.GetString760(), StringTable2.GetString761());
        }

        /// <summary>
        /// Finds the output layer by name and creates it in gray if absent. A failed add returns a
        /// negative index, which the caller checks.
        /// </summary>
        private static int GetOrCreateLayer(RhinoDoc doc)
        {
            Layer layer = doc.Layers.FindName(StringTable2.GetString733());
            if (layer != (Layer)null)
                return layer.Index;
            return doc.Layers.Add(StringTable2.GetString733(), Color.Gray);
        }
    }
}
