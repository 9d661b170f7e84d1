/*
 * Wraps a brep together with two labelled curves. The first is a trajectory pulled onto the brep's
 * first face and the second is a back (tangency) curve, and both are queued through AddCurve under
 * two label strings. Once OutputCurves and CurveLabels are filled, AssignCurves reads the labels
 * to pick out PulledCurve and TangentCurve or TangentCurves. Translate4, Rotate4 and MirrorToPlane
 * then move the output brep, those curves and the named points together in place. OrientPlane may
 * mirror the set, and Duplicate and DuplicateCurves make independent copies.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Caching;
using App.Resources;

namespace App.Surfaces
{
    public class BrepCurveSet: CurveSequenceBuilder
    {
        #region members
        /// <summary>
        /// SourceCurve holds the unpulled trajectory last given to PullToFace. PulledCurve is set
        /// only by AssignCurves.
        /// </summary>
        public Curve SourceCurve;
        public Curve PulledCurve;

        public Curve TangentCurve { get; private set; }

        /// <summary>
        /// Starts as an empty list so the transform and copy methods can read Count without a null
        /// check. AssignCurves swaps in a fresh list for each range label.
        /// </summary>
        public List<Curve> TangentCurves { get; private set; } = new List<Curve>();

        /// <summary>
        /// These two label texts tag curves in AddCurve, and AssignCurves matches them back by
        /// string equality. Both are fetched once per instance.
        /// </summary>
        private string mtrajectoryStr = StringTable2.GetString784();
        private string mtangencyStr = StringTable2.GetString785();
        #endregion

        # region constructors
        /// <summary>
        /// Stores topF and bottomF as StartTrimmed and EndTrimmed and leaves Guide unset.
        /// </summary>
        public BrepCurveSet(Brep b, bool topF, bool bottomF)
        {
            InputBrep = b;
            StartTrimmed = topF;
            EndTrimmed = bottomF;  
        }

        /// <summary>
        /// Same as the three-argument constructor, but it also stores the trajectory as Guide.
        /// </summary>
        public BrepCurveSet(Brep b, bool topF, bool bottomF,Curve trajectory)
        {
            InputBrep = b;
            StartTrimmed = topF;
            EndTrimmed = bottomF;
            Guide = trajectory;
        }
        #endregion

        #region methods

        /// <summary>
        /// An omitted argument is a default Point3d, so that property is set to the origin (0,0,0).
        /// </summary>
        public void SetControlPoints(Point3d point1 = new Point3d(), Point3d point2 = new Point3d(), Point3d point3 = new Point3d(), Point3d point4 = new Point3d(), Point3d point5 = new Point3d(), Point3d point6 = new Point3d())
        {
            StartPoint = point1;
            InnerEndPoint = point2;
            LeftPoint = point3;
            RightPoint = point4;
            BottomPoint = point5;
            BottomInnerPoint = point6;
        }

        /// <summary>
        /// SourceCurve is set even when the pull fails. InputBrep needs at least one face, because
        /// Faces[0] is read directly.
        /// </summary>
        public void PullToFace(Curve trajectory)
        {
            SourceCurve = trajectory; 
            Curve[] startEdge = SourceCurve.ToNurbsCurve().PullToBrepFace(InputBrep.Faces[0], 0.01);
            // The pull at tolerance 0.01 can return several pieces, but only the first is queued.
            // If no pieces come back, nothing is added.
            if (startEdge.Length > 0)
            {
                Curve tangentCrv = startEdge[0];
                AddCurve(tangentCrv, mtrajectoryStr);
            }
        }

        public void SetBackCurve(Curve trajectory)
        {

            // The curve is queued unchanged under the tangency label, with no pulling.
            AddCurve(trajectory, mtangencyStr);
        }

        // AssignCurves keeps the back (tangency) curve as TangentCurve, or as TangentCurves when it spans several output curves.
        public Curve GetBackCurve() => TangentCurve;
        public List<Curve> GetPulledCurves() => TangentCurves;

        public void AssignCurves()
        {
            // When there are more labels than output curves, nothing is assigned and earlier
            // values stay. Individual indices are not range-checked against OutputCurves.
            if (CurveLabels.Count <= OutputCurves.Count)
                {
                for (int i = 0; i < CurveLabels.Count; i++)
                {
                    BrepUnrollBase.CurveLabel tempControlPoints = CurveLabels[i];
                    if (tempControlPoints.Text == mtangencyStr)
                    {
                        if (!tempControlPoints.IsRange)
                        {
                            TangentCurve = OutputCurves[tempControlPoints.Index];
                        }
                        else
                        {
                            TangentCurves = new List<Curve>();
                            // The range is inclusive. For example, StartIndex 2 and EndIndex 4
                            // collect output curves 2, 3 and 4.
                            for (int j = tempControlPoints.StartIndex; j <= tempControlPoints.EndIndex; j++)
                            {
                                TangentCurves.Add(OutputCurves[j]);
                            }
                        }
                    }
                    else if (tempControlPoints.Text == mtrajectoryStr)
                    {

                        if (!tempControlPoints.IsRange)
                        {
                            PulledCurve = OutputCurves[tempControlPoints.Index];
                        }
                        else
                        {
                            List<Curve> controlPointGroup2Temp = new List<Curve>();
                            for (int j = tempControlPoints.StartIndex; j <= tempControlPoints.EndIndex; j++)
                            {
                                controlPointGroup2Temp.Add(OutputCurves[j]);
                            }
                            // JoinCurves may return several curves when the pieces do not meet end
                            // to end, and only the first is kept. If none are returned,
                            // PulledCurve becomes null.
                            PulledCurve = Curve.JoinCurves(controlPointGroup2Temp).FirstOrDefault();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Curves and brep are moved in place, so any caller holding those references sees the
        /// move.
        /// </summary>
        internal void Translate4(Vector3d motion)
        {
            InnerStartPoint = InnerStartPoint + motion;
            EndPoint = EndPoint + motion;
            LeftInnerPoint = LeftInnerPoint + motion;
            RightInnerPoint = RightInnerPoint + motion;
            TopPoint = TopPoint + motion;
            TopInnerPoint = TopInnerPoint + motion;
            if (PulledCurve != null)
            {
                PulledCurve.Translate(motion);
            }
            if (TangentCurve != null)
            {
                TangentCurve.Translate(motion);
            }
            if (OutputBrep != null)
            {
                OutputBrep.Translate(motion);
            }
            if (TangentCurves.Count > 0)
            {
                for (int i = 0; i < TangentCurves.Count; i++)
                {
                    TangentCurves[i].Translate(motion);
                }
            }
            if (SelectedPoints.Count > 0)
            {
                for (int i = 0; i < SelectedPoints.Count; i++)
                {
                    // Point3d is a struct, so the moved value must be written back into the list.
                    SelectedPoints[i] += motion;
                }
            }
        }

        /// <summary>
        /// Rotates about the world Z axis through center. As usual in RhinoCommon, angle is in
        /// radians.
        /// </summary>
        public void Rotate4(double angle, Point3d center)
        {
            Vector3d axis = new Vector3d(0, 0, 1);
            if (OutputBrep != null)
            {
                OutputBrep.Rotate(angle, axis, center);
            }
            if (PulledCurve != null)
            {
                PulledCurve.Rotate(angle, axis, center);
            }
            if (TangentCurve != null)
            {
                TangentCurve.Rotate(angle, axis, center);
            }
            if (TangentCurves.Count > 0)
            {
                TangentCurves.ForEach(crv => crv.Rotate(angle, axis, center));
            }
            // Points cannot rotate themselves, so one Transform is built and applied to each
            // through TransformPoint.
            Transform rotation = Transform.Rotation(angle, axis, center);
            InnerStartPoint = TransformPoint(InnerStartPoint, rotation);
            EndPoint = TransformPoint(EndPoint, rotation);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, rotation);
            RightInnerPoint = TransformPoint(RightInnerPoint, rotation);
            TopPoint = TransformPoint(TopPoint, rotation);
            TopInnerPoint = TransformPoint(TopInnerPoint, rotation);
            if (SelectedPoints.Count > 0)
            {
                for (int i = 0; i < SelectedPoints.Count; i++)
                {
                    SelectedPoints[i] = TransformPoint(SelectedPoints[i], rotation);
                }
            }
        }

        /// <summary>
        /// The brep and the six named points are mirrored and then flattened onto world XY.
        /// PulledCurve, TangentCurve, TangentCurves and SelectedPoints are only mirrored.
        /// </summary>
        public void MirrorToPlane(Plane plane)
        {
            Transform mirror = Transform.Mirror(plane);
            Transform projection = Transform.PlanarProjection(Plane.WorldXY);
            if (OutputBrep != null)
            {
                OutputBrep.Transform(mirror);
                OutputBrep.Transform(projection);
            }
            if (PulledCurve != null)
            {
                PulledCurve.Transform(mirror);
            }
            if (TangentCurve != null)
            {
                TangentCurve.Transform(mirror);
            }
            if (TangentCurves.Count > 0)
            {
                for (int i = 0; i < TangentCurves.Count; i++)
                {
                    // TangentCurves entries are replaced by mirrored duplicates, so outside
                    // references to the old elements keep their unmirrored geometry. PulledCurve
                    // and TangentCurve are instead changed in place.
                    Curve mirrored = TangentCurves[i].DuplicateCurve();
                    mirrored.Transform(mirror);
                    TangentCurves[i] = mirrored;
                }
            }
            InnerStartPoint = TransformPoint(InnerStartPoint, mirror);
            InnerStartPoint = TransformPoint(InnerStartPoint, projection);
            EndPoint = TransformPoint(EndPoint, mirror);
            EndPoint = TransformPoint(EndPoint, projection);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, mirror);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, projection);
            RightInnerPoint = TransformPoint(RightInnerPoint, mirror);
            RightInnerPoint = TransformPoint(RightInnerPoint, projection);
            TopPoint = TransformPoint(TopPoint, mirror);
            TopPoint = TransformPoint(TopPoint, projection);
            TopInnerPoint = TransformPoint(TopInnerPoint, mirror);
            TopInnerPoint = TransformPoint(TopInnerPoint, projection);
            for (int i = 0; i < SelectedPoints.Count; i++)
            {
                SelectedPoints[i] = TransformPoint(SelectedPoints[i], mirror);
            }
        }

        /// <summary>
        /// Mirrors only when the midpoint of the left and right inner points lies below the
        /// midpoint of the top edge in Y.
        /// </summary>
        public void OrientPlane()
        {
            Point3d topMid = new LineCurve(TopPoint, TopInnerPoint).PointAtNormalizedLength(0.5);
            if (new LineCurve(LeftInnerPoint, RightInnerPoint).PointAtNormalizedLength(0.5).Y < topMid.Y)
            {
                Vector3d normal = TopInnerPoint - TopPoint;
                normal.Unitize();
                // Turning the top-edge direction by -90° about Z gives a plane that contains that
                // edge. The mirror therefore flips the set across the edge's line. For example, an
                // edge from (0,0,0) to (2,0,0) gives normal (0,-1,0) through (1,0,0), which sends
                // a point at Y=-3 to Y=3.
                normal.Rotate(-Math.PI / 2, new Vector3d(0, 0, 1));
                Plane mirrorPlane = new Plane(topMid, normal);
                MirrorToPlane(mirrorPlane);
            }
        }

        public BrepCurveSet Duplicate()
        {
            // The input brep is always deep-copied. Everything else is copied only when OutputBrep
            // exists, so a set not yet built copies just its input and trim flags.
            BrepCurveSet copy = new BrepCurveSet(InputBrep.DuplicateBrep(), StartTrimmed, EndTrimmed);
            if (OutputBrep != null)
            {
                copy.OutputBrep = OutputBrep.DuplicateBrep();
                copy.TopPoint = new Point3d(TopPoint);
                copy.TopInnerPoint = new Point3d(TopInnerPoint);
                copy.LeftInnerPoint = new Point3d(LeftInnerPoint);
                copy.RightInnerPoint = new Point3d(RightInnerPoint);
                copy.InnerStartPoint = new Point3d(InnerStartPoint);
                copy.EndPoint = new Point3d(EndPoint);
                if (PulledCurve != null)
                {
                    copy.PulledCurve = PulledCurve.DuplicateCurve();
                }
                if (TangentCurve != null)
                {
                    copy.TangentCurve = TangentCurve.DuplicateCurve();
                }
                if (TangentCurves.Count > 0)
                {
                    // Each curve is duplicated, so transforming the copy leaves this instance's
                    // geometry untouched.
                    copy.TangentCurves = TangentCurves.Select(crv => crv.DuplicateCurve()).ToList();
                }
                if (SelectedPoints.Count > 0)
                {
                    // Point3d values copy by value, so the new lists are fully independent. Labels
                    // are copied alongside the points to keep the two lists aligned.
                    copy.SelectedPoints = new List<Point3d>(SelectedPoints);
                    copy.SelectedLabels = new List<string>(SelectedLabels);
                }
            }
            return copy;
        }

        public void DuplicateCurves()
        {
            // TrimmedCurves is always replaced, and is empty when TangentCurves is empty.
            // ExtraCurve and SecondExtraCurve keep their previous values when the matching source
            // curve is null.
            TrimmedCurves = TangentCurves.Select(crv => crv.DuplicateCurve()).ToList();
            if (TangentCurve != null)
            {
                ExtraCurve = TangentCurve.DuplicateCurve();
            }
            if (PulledCurve != null)
            {
                SecondExtraCurve = PulledCurve.DuplicateCurve();
            }
        }
        
        #endregion
    }
}
