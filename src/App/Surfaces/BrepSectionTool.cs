/*
 * Traces boundary paths across a section brep, tags them, and keeps the resulting curves, points
 * and brep in step through later moves, mirrors, rotations, clones and splits. SnapCorners pulls
 * four picked points onto the input brep. BuildSectionCurves then traces paths on the output brep
 * between the inner points and on the input brep between the snapped points. The Pull methods
 * register curves under the three label strings, and BuildCurvesFromSpecs regroups the builder's
 * output curves by those same labels into TopEdges and ResultCurves. SplitIntoPieces cuts the
 * output brep along TopEdges and redistributes ResultCurves onto each piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using System.Drawing;
using Canopy;
using App.Resources;
using App.Caching;


namespace App.Surfaces
{
    public class BrepSectionTool : CurveSequenceBuilder
    {
        public Point3d CornerA { get; set; }

        public Point3d CornerB { get; set; }

        public Point3d CornerC { get; set; }

        public Point3d CornerD { get; set; }

        public List<Point3d> SamplePoints { get; set; } = new List<Point3d>();

        /// <summary>
        /// Group key shared by PullCurvesToFace and BuildCurvesFromSpecs, which sorts matching
        /// output curves into TopEdges.
        /// </summary>
        public string TopLabel { get; private set; } = StringTable2.GetString781();

        /// <summary>
        /// Cutting curves for SplitIntoPieces; filled by BuildCurvesFromSpecs and kept aligned by
        /// MoveBy, RotateAbout and TransformByPlane.
        /// </summary>
        public List<Curve> TopEdges { get; private set; } = new List<Curve>();

        public List<Curve> SideEdges { get; private set; } = new List<Curve>();

        /// <summary>
        /// Tagged curves carried through every transform and, in SplitIntoPieces, pulled onto each
        /// split piece with their user strings.
        /// </summary>
        public List<Curve> ResultCurves { get; private set; } = new List<Curve>();

        public Curve FrontCurve { get; private set; }

        public Curve BackCurve { get; private set; }

        public Curve HoleCurve { get; private set; }

        public Curve LeftCurve { get; private set; }

        public Curve RightCurve { get; private set; }

        public Curve BottomCurve { get; private set; }

        /// <summary>
        /// Group key shared by PullAndFilterCurves and BuildCurvesFromSpecs; curves in this group
        /// end up in ResultCurves with a green label.
        /// </summary>
        public string BackLabel { get; private set; } = StringTable2.GetString782();

        public List<Point3d> ExtraPoints { get; set; } = new List<Point3d>();

        /// <summary>
        /// Group key shared by PullCurvesWithLabels and BuildCurvesFromSpecs; curves in this group
        /// go to ResultCurves, relabelled from the stored label groups.
        /// </summary>
        public string ExtraLabel { get; private set; } = StringTable2.GetString783();


        /// <summary>
        /// Without a brep, InputBrep stays unset, so BuildInputBoundaryCurves returns early and
        /// nothing can be pulled to a face.
        /// </summary>
        public BrepSectionTool(Brep brep, bool startTrimmed, bool endTrimmed)
        {
            InputBrep = brep;
            StartTrimmed = startTrimmed;
            EndTrimmed = endTrimmed;

        }
        public BrepSectionTool(bool startTrimmed, bool endTrimmed)
        {
            StartTrimmed = startTrimmed;
            EndTrimmed = endTrimmed;
        }
        /// <summary>
        /// Curves are appended to ResultCurves without clearing it first, so a second call adds a
        /// second set. FrontCurve runs from InnerStartPoint to EndPoint and BackCurve runs from
        /// LeftInnerPoint to RightInnerPoint, both on OutputBrep.
        /// </summary>
        public void BuildSectionCurves()
        {
            FrontCurve = CurveHelper.GetBoundaryPathBetweenPoints(OutputBrep, InnerStartPoint, EndPoint);
            // A failed front path marks all four section points red so the user can see which
            // corners did not connect; BackCurve is still attempted.
            if (FrontCurve == null)
            {
                DrawPoint(Color.Red, InnerStartPoint, StringTable2.GetString102());
                DrawPoint(Color.Red, EndPoint, StringTable2.GetString102());
                DrawPoint(Color.Red, StartPoint, StringTable2.GetString102());
                DrawPoint(Color.Red, InnerEndPoint, StringTable2.GetString102());
            }

            BackCurve = CurveHelper.GetBoundaryPathBetweenPoints(OutputBrep, LeftInnerPoint, RightInnerPoint);
            if (FrontCurve != null)
            {
                // Each kept curve is tagged under the same user-string key with a different value,
                // so front, back and hole curves stay distinguishable after transforms and splits.
                FrontCurve.SetUserString(StringTable2.GetString497(), StringTable2.GetString499());
                ResultCurves.Add(FrontCurve);
            }
            if (BackCurve != null)
            {
                BackCurve.SetUserString(StringTable2.GetString497(), StringTable2.GetString500());
                ResultCurves.Add(BackCurve);
            }

            // The hole path, from InnerStartPoint to LeftInnerPoint, exists only when the end is
            // trimmed.
            if (EndTrimmed)
            {
                HoleCurve = CurveHelper.GetBoundaryPathBetweenPoints(OutputBrep, InnerStartPoint, LeftInnerPoint);
                if (HoleCurve != null)
                {
                    HoleCurve.SetUserString(StringTable2.GetString497(), StringTable2.GetString501());
                    ResultCurves.Add(HoleCurve);
                }

            }
            BuildInputBoundaryCurves();
        }

        /// <summary>
        /// Uses the corner points set by SnapCorners, so that method must run first or the paths
        /// start from default points.
        /// </summary>
        private void BuildInputBoundaryCurves()
        {
            if (InputBrep == null)
                return;
            LeftCurve = CurveHelper.GetBoundaryPathBetweenPoints(InputBrep, StartPoint, InnerEndPoint);
            RightCurve = CurveHelper.GetBoundaryPathBetweenPoints(InputBrep, LeftPoint, RightPoint);

            if (EndTrimmed)
            {
                BottomCurve = CurveHelper.GetBoundaryPathBetweenPoints(InputBrep, StartPoint, LeftPoint);
            }

        }
        /// <summary>
        /// Each parameter defaults to the origin. The snapped points map in order to StartPoint,
        /// InnerEndPoint, LeftPoint and RightPoint, and BuildInputBoundaryCurves reads them back as
        /// the left path (first to second), right path (third to fourth) and bottom path (first to
        /// third).
        /// </summary>
        public void SnapCorners(Point3d first = new Point3d(), Point3d second = new Point3d(), Point3d third = new Point3d(), Point3d fourth = new Point3d())
        {
            Point3d firstOnBrep = ClosestPointOnBrep(

                InputBrep,
                first,
                0.001
                );

            Point3d secondOnBrep = ClosestPointOnBrep(

               InputBrep,
               second,
               0.001
               );

            Point3d thirdOnBrep = ClosestPointOnBrep(

               InputBrep,
               third,
               0.001
               );

            Point3d fourthOnBrep = ClosestPointOnBrep(

               InputBrep,
               fourth,
               0.001
               );

            StartPoint = firstOnBrep;
            InnerEndPoint = secondOnBrep;
            LeftPoint = thirdOnBrep;
            RightPoint = fourthOnBrep;
        }


        /// <summary>
        /// Only the first face of InputBrep is targeted. Fragments of length 2 or less are dropped,
        /// and the rest are rebuilt as degree-3 curves with 50 control points and preserved end
        /// tangents before being registered under TopLabel.
        /// </summary>
        public void PullCurvesToFace(List<Curve> curves)
        {
            List<Curve> pulled = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                // Pulling can split one input curve into several fragments, and each fragment is
                // filtered on its own.
                Curve[] pieces = curves[i].PullToBrepFace(InputBrep.Faces[0], 0.001);


                foreach (Curve piece in pieces)
                {
                    if (piece.GetLength() > 2)
                    {
                        pulled.Add((Curve)piece.Rebuild(50, 3, true));
                    }
                }
            }

            AddUntrimmedCurves(pulled, TopLabel);


        }

        public void ResetState()
        {
        }
        /// <summary>
        /// Same pull and length filter as PullCurvesToFace, but fragments keep their pulled shape,
        /// are registered under BackLabel, and are also returned to the caller.
        /// </summary>
        public List<Curve> PullAndFilterCurves(List<Curve> curves)
        {
            List<Curve> pulled = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve[] pieces = curves[i].PullToBrepFace(InputBrep.Faces[0], 0.001);


                foreach (Curve piece in pieces)
                {
                    if (piece.GetLength() > 2)
                    {
                        pulled.Add(piece);
                    }
                }
            }

            AddUntrimmedCurves(pulled, BackLabel);

            return pulled;
        }
        /// <summary>
        /// Like PullCurvesToFace, but each rebuilt fragment inherits its source curve's two user
        /// strings, so labels survive the pull. The result is added as a group under ExtraLabel.
        /// </summary>
        public void PullCurvesWithLabels(List<Curve> curves)
        {
            List<Curve> pulled = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve[] pieces = curves[i].PullToBrepFace(InputBrep.Faces[0], 0.001);
                string label = curves[i].GetUserString(StringTable2.GetString418());
                string subLabel = curves[i].GetUserString(StringTable2.GetString497());

                foreach (Curve piece in pieces)
                {
                    if (piece.GetLength() > 2)
                    {
                        Curve rebuilt = piece.
                                    Rebuild(50, 3, true);

                        rebuilt.
                            SetUserString(StringTable2.GetString418(), label);

                        // The secondary tag is copied only when the source has one, so untagged
                        // sources leave fragments untagged under that key.
                        if (subLabel != null)

                        rebuilt.
                            SetUserString(StringTable2.GetString497(), subLabel);

                        pulled.Add(rebuilt);
                    }
                }
            }

            AddCurveGroup(pulled, ExtraLabel);


        }

        /// <summary>
        /// Rebuilds TopEdges, SideEdges and ResultCurves from scratch. If there are more label
        /// specs than output curves, nothing is collected and all three lists stay empty.
        /// </summary>
        public void BuildCurvesFromSpecs()
        {
            TopEdges = new List<Curve>();
            SideEdges = new List<Curve>();
            ResultCurves = new List<Curve>();

            if (CurveLabels.Count <= OutputCurves.Count)
            {
                for (int i = 0; i < CurveLabels.Count; i++)
                {
                    CurveLabel curveLabel = CurveLabels[i];
                    TopEdges.AddRange(GetCurvesForLabel(curveLabel, TopLabel));

                    List<Curve> backCurves = GetCurvesForLabel(curveLabel, BackLabel);

                    for (int j = 0; j < backCurves.Count; j++)
                    {
                        // Every curve in the BackLabel group is relabelled with the label derived
                        // from opaque green, overwriting any earlier label.
                        backCurves[j].SetUserString(StringTable2.GetString418(), ColorToLabel( Color.FromArgb(255, 0, 255, 0)));
                        ResultCurves.Add(backCurves[j]);
                    }

                    ResultCurves.AddRange(GetLabeledCurves(curveLabel, ExtraLabel));


                }
            }

        }

        /// <summary>
        /// Collects output curves for a spec whose text matches: one index, or an inclusive range
        /// clipped to the available curves. For example, range 2..4 with three output curves yields
        /// only curve 2. It then applies stored label and sublabel lists by position.
        /// </summary>
        private List<Curve> GetLabeledCurves(CurveLabel curveLabel, string text)
        {

            List<Curve> result = new List<Curve>();
            if (curveLabel.Text == text)
            {
                if (!curveLabel.IsRange)
                {
                    if ( OutputCurves.Count > curveLabel.Index)
                    {
                        result.Add(OutputCurves[curveLabel.Index]);
                    }
                }
                else
                {
                    for (int i = curveLabel.StartIndex; i <= curveLabel.EndIndex; i++)
                    {
                        if (i < OutputCurves.Count)
                            result.Add(OutputCurves[i]);
                    }


                }
            }

            for (int i = 0; i < groupNames.Count; i++)
            {
                if (groupNames[i] == text && i < labelGroups.Count)
                {
                    List<string> labels = labelGroups[i];
                    // Labels are applied only when the list length equals the number of collected
                    // curves; a mismatch leaves every curve's label unchanged rather than partly
                    // relabelled.
                    if (result.Count == labels.Count)
                    {
                        for (int j = 0; j < result.Count; j++)
                        {
                            result[j].SetUserString(StringTable2.GetString418(), labels[j]);
                        }
                    }
                }

            }

            for (int i = 0; i < subGroupNames.Count; i++)
            {
                if (subGroupNames[i] == text && i < subLabelGroups.Count)
                {
                    List<string> subLabels = subLabelGroups[i];
                    if (result.Count == subLabels.Count)
                    {
                        for (int j = 0; j < result.Count; j++)
                        {
                            // Null entries in the sublabel list skip that curve, keeping whatever
                            // sublabel it already had.
                            if (subLabels[j] != null)
                                result[j].SetUserString(StringTable2.GetString497(), subLabels[j]);
                        }
                    }
                }

            }

            return result;
        }
        /// <summary>
        /// Same index and range selection as GetLabeledCurves, without any relabelling.
        /// </summary>
        private List<Curve> GetCurvesForLabel(CurveLabel curveLabel, string text)
        {

            List<Curve> result = new List<Curve>();
            if (curveLabel.Text == text)
            {
                if (!curveLabel.IsRange)
                {
                    if (OutputCurves.Count > curveLabel.Index)
                    {
                        result.Add(OutputCurves[curveLabel.Index]);
                    }
                }
                else
                {
                    for (int i = curveLabel.StartIndex; i <= curveLabel.EndIndex; i++)
                    {
                        if (i < OutputCurves.Count)
                            result.Add(OutputCurves[i]);
                    }


                }
            }


            return result;
        }




        /// <summary>
        /// Mirrors everything only when LeftInner→RightInner and LeftInner→InnerStart turn
        /// clockwise seen from +Z. For example, along (1,0,0) and across (0,-1,0) give a
        /// cross-product Z of -1. The normal then becomes (0,1,0), and the mirror through the back
        /// line's midpoint flips across to (0,1,0), making Z +1.
        /// </summary>
        public void CreateSectionPlane()
        {
            LineCurve backLine = new LineCurve(LeftInnerPoint, RightInnerPoint);
            Vector3d along = new Vector3d(RightInnerPoint - LeftInnerPoint);
            Vector3d across = new Vector3d(InnerStartPoint - LeftInnerPoint);

            if (Vector3d.CrossProduct(along, across).Z < 0)
            {
                Vector3d normal = new Vector3d(along);
                normal.Rotate(Math.PI / 2, new Vector3d(0, 0, 1));
                TransformByPlane(new Plane(backLine.PointAtNormalizedLength(0.5), normal));
            }

        }

        public void TransformByPlane(Plane plane)
        {
            // The mirror is applied before the flattening onto world XY, for the brep, the four
            // inner points and ResultCurves.
            Transform mirror = Transform.Mirror(plane);
            Transform projection = Transform.PlanarProjection(Plane.WorldXY);
            OutputBrep.Transform(mirror);
            OutputBrep.Transform(projection);
            InnerStartPoint = TransformPoint( InnerStartPoint, mirror);
            InnerStartPoint = TransformPoint(InnerStartPoint, projection);
            EndPoint = TransformPoint(EndPoint, mirror);
            EndPoint = TransformPoint(EndPoint, projection);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, mirror);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, projection);
            RightInnerPoint = TransformPoint(RightInnerPoint, mirror);
            RightInnerPoint = TransformPoint(RightInnerPoint, projection);

            if (ResultCurves.Count > 0)
            {
                for (int i = 0; i < ResultCurves.Count; i++)
                {
                    // Result curves are replaced by transformed duplicates, so any other holder of
                    // the old instances is left untouched.
                    Curve copy = ResultCurves[i].DuplicateCurve();
                    copy.Transform(mirror);
                    copy.Transform(projection);
                    ResultCurves[i] = copy;
                }

            }
            if (TopEdges.Count > 0)
            {
                for (int i = 0; i < TopEdges.Count; i++)
                {
                    // Top and side edges receive the mirror only, without the planar projection.
                    Curve copy = TopEdges[i].DuplicateCurve();
                    copy.Transform(mirror);
                    TopEdges[i]=copy;
                }

            }
            if (SideEdges.Count > 0)
            {
                for (int i = 0; i < SideEdges.Count; i++)
                {
                    Curve copy = SideEdges[i].DuplicateCurve();
                    copy.Transform(mirror);
                    SideEdges[i] = copy;
                }

            }

            // Selected points are mirrored but not projected.
            for (int i = 0; i < SelectedPoints.Count; i++)
            {
                SelectedPoints[i]=TransformPoint(SelectedPoints[i], mirror);
            }
        }
        public Point3d ClosestPointOnBrep(Brep brep,Point3d point,double tolerance)
        {
            Point3d closest =brep.ClosestPoint(point);
            return closest;
        }
        /// <summary>
        /// Pulls onto the first face only. The world origin is returned when the brep has no faces
        /// or the pull yields no point.
        /// </summary>
        public Point3d ProjectPointToFace(Brep brep, Point3d point, double tolerance)
        {
            List<Point3d> points = new List<Point3d>();
            points.Add(point);
            Point3d result = new Point3d(0, 0, 0);
            if (brep.Faces.Count > 0)
            {
                Point3d[] pulled = brep.Faces[0].PullPointsToFace(points, tolerance);

                if (pulled.Length > 0)
                {
                    result = pulled[0];
                }
            }
                    
            return result;
        }






        /// <summary>
        /// Does nothing when OutputBrep is null. Curves are translated in place, so shared
        /// instances move too.
        /// </summary>
        internal void MoveBy(Vector3d offset)
        {


            if (OutputBrep == null)
                return;
            InnerStartPoint = InnerStartPoint + offset;
            EndPoint = EndPoint + offset;
            LeftInnerPoint = LeftInnerPoint + offset;
            RightInnerPoint = RightInnerPoint + offset;

            OutputBrep.Translate(offset);
            if (TopEdges.Count > 0)
            {
                for (int i = 0; i < TopEdges.Count; i++)
                {
                    TopEdges[i].Translate(offset);
                }

            }
            if (SideEdges.Count > 0)
            {
                for (int i = 0; i < SideEdges.Count; i++)
                {
                    SideEdges[i].Translate(offset);
                }

            }
            if (ResultCurves.Count > 0)
            {
                for (int i = 0; i < ResultCurves.Count; i++)
                {
                    ResultCurves[i].Translate(offset);
                }

            }
            if (SelectedPoints.Count > 0)
            {
                for (int i = 0; i < SelectedPoints.Count; i++)
                {
                    SelectedPoints[i] += offset;
                }

            }

        }
        /// <summary>
        /// Rotates about the world Z axis through center; angle is in radians, as RhinoCommon
        /// expects. Does nothing when OutputBrep is null.
        /// </summary>
        public void RotateAbout(double angle, Point3d center)
        {


            if (OutputBrep == null)
                return;
            Vector3d axis = new Vector3d(0, 0, 1);
            OutputBrep.Rotate(angle, axis, center);
            Transform rotation = Transform.Rotation(angle, axis, center);

            InnerStartPoint = TransformPoint(InnerStartPoint, rotation);
            EndPoint = TransformPoint(EndPoint, rotation);
            LeftInnerPoint = TransformPoint(LeftInnerPoint, rotation);
            RightInnerPoint = TransformPoint(RightInnerPoint, rotation);

            if (TopEdges.Count > 0) {
                for (int i = 0; i < TopEdges.Count; i++)
                {
                    TopEdges[i].Rotate(angle, axis, center);
                }
            }
            if (SideEdges.Count > 0)
            {
                for (int i = 0; i < SideEdges.Count; i++)
                {
                    SideEdges[i].Rotate(angle, axis, center);
                }
            }
            if (ResultCurves.Count > 0)
            {
                for (int i = 0; i < ResultCurves.Count; i++)
                {
                    ResultCurves[i].Rotate(angle, axis, center);
                }
            }
            if (SelectedPoints.Count > 0)
            {
                for (int i = 0; i < SelectedPoints.Count; i++)
                {
                    SelectedPoints[i] = TransformPoint(SelectedPoints[i], rotation);
                }
            }
        }



        /// <summary>
        /// When OutputBrep is null, only a duplicated input brep and the trim flags are carried
        /// over. Otherwise the output brep, four inner points, edges, result curves and selected
        /// points are deep-copied, so later transforms on either tool do not affect the other.
        /// Values not assigned here are whatever a freshly constructed tool holds.
        /// </summary>
        public BrepSectionTool Clone()
        {
            BrepSectionTool copy = new BrepSectionTool(InputBrep?.DuplicateBrep(), StartTrimmed, EndTrimmed);


            if (OutputBrep != null)
            {
                copy.OutputBrep = OutputBrep.DuplicateBrep();

                copy.LeftInnerPoint = new Point3d(LeftInnerPoint);
                copy.RightInnerPoint = new Point3d(RightInnerPoint);

                copy.InnerStartPoint = new Point3d(InnerStartPoint);
                copy.EndPoint = new Point3d(EndPoint);


                if (TopEdges.Count > 0)
                {
                    copy.TopEdges = TopEdges.Select(c => c.DuplicateCurve()).ToList();
                }
                if (SideEdges.Count > 0)
                {
                    copy.SideEdges = SideEdges.Select(c => c.DuplicateCurve()).ToList();
                }
                if (SelectedPoints.Count > 0)
                {
                    copy.SelectedPoints = new List<Point3d>(SelectedPoints);
                }

                if (ResultCurves.Count > 0)
                {
                    copy.ResultCurves = ResultCurves.Select(c => c.DuplicateCurve()).ToList();
                }
            }


            return copy;
        }

        /// <summary>
        /// Returns one snapshot per piece of OutputBrep, ordered left to right by bounding-box
        /// minimum X, each holding the piece and the ResultCurves pulled onto it.
        /// </summary>
        public List<BrepSnapshot> SplitIntoPieces()
        {
            List<BrepSnapshot> snapshots = new List<BrepSnapshot>();

            List<Curve> cutters = new List<Curve>();
            cutters.AddRange(TopEdges);

            List<Brep> cutterBreps = new List<Brep>();
            for (int i = 0; i < cutters.Count; i++)
            {
                Curve cutter = cutters[i].DuplicateCurve();
                // Each cutter is extended 30 units at both ends as straight lines and lowered 15
                // units, then extruded 30 up. The cutting wall spans 15 above and below the curve,
                // so it fully crosses a brep near the curve's height.
                cutter = cutter.Extend(CurveEnd.Both, 30, CurveExtensionStyle.Line);
                cutter.Translate(0, 0, -15);

                Surface extrusion = Surface.CreateExtrusion(cutter, new Vector3d(0, 0, 30));
                cutters[i] = cutter;
                cutterBreps.Add(extrusion.ToBrep());
            }
            Brep[] splitBreps = OutputBrep.Split(cutterBreps, 0.001);
            List<Brep> pieces = new List<Brep>();
            pieces.AddRange(splitBreps);
            pieces.Sort((left, right) => left.GetBoundingBox(false).Min.X.CompareTo(right.GetBoundingBox(false).Min.X));
            for (int i = 0; i < pieces.Count; i++)
            {
                BrepSnapshot snapshot = new BrepSnapshot();


                // Unused faces and surfaces are removed from each piece before it is stored.
                pieces[i].CullUnusedFaces();
                pieces[i].Compact();
                pieces[i].CullUnusedSurfaces();
                snapshot.Surface(pieces[i]);

                List<Curve> pulledCurves = new List<Curve>();
                if (ResultCurves.Count > 0)
                {
                    for (int j = 0; j < ResultCurves.Count; j++)
                    {
                        string label = ResultCurves[j].GetUserString(StringTable2.GetString418());
                        string subLabel = ResultCurves[j].GetUserString(StringTable2.GetString497());
                        // A looser tolerance of 0.1 is used here, and only the piece's first face
                        // is targeted. A curve that misses the piece contributes no fragments.
                        Curve[] pulled = ResultCurves[j].PullToBrepFace(pieces[i].Faces[0], 0.1);
                        // firstNew marks where this curve's fragments begin, so labels are copied
                        // only onto fragments from this source curve.
                        int firstNew = pulledCurves.Count;
                        pulledCurves.AddRange(pulled);
                        for (int k = firstNew; k < pulledCurves.Count; k++)
                        {
                            pulledCurves[k].SetUserString(StringTable2.GetString418(), label);

                            if (subLabel != null)
                                pulledCurves[k].SetUserString(StringTable2.GetString497(), subLabel);

                        }
                    }

                }

                snapshot.Curves(pulledCurves);


                snapshots.Add(snapshot);
            }

            return snapshots;
        }

        /// <summary>
        /// Matches an edge in either direction when both end vertices lie within 0.1 of the given
        /// points. The last matching edge wins, and -1 means none matched.
        /// </summary>
        private int FindEdgeIndex(Point3d start, Point3d end, Brep brep)
        {
            int index = -1;
            for (int i = 0; i < brep.Edges.Count; i++)
            {
                BrepEdge edge = brep.Edges[i];

                if (

                    edge.StartVertex.Location.
                    DistanceTo
                    (start) < 0.1 &&
                    edge.EndVertex.Location.DistanceTo
                    (end) < 0.1
                    )
                {
                    index = i;
                }
                else if  (edge.EndVertex.Location.DistanceTo(start) < 0.1 &&
                    edge.StartVertex.Location.DistanceTo(end) < 0.1)
                {
                    index = i;
                }





            }

            return index;




        }





        /// <summary>
        /// Appends the brep's sharp vertices to SamplePoints without clearing it, then assigns each
        /// sample to a corner when it lies within 3 units of a reference point. The checks are
        /// tried in order LeftInner→B, RightInner→A, InnerStart→D, End→C, so a sample near two
        /// references takes the first. A later sample overwrites an earlier one for the same
        /// corner.
        /// </summary>
        public void SnapPointsToCorners()
        {
            CollectCornerVertices(OutputBrep);

            for (int i = 0; i < SamplePoints.Count; i++)
            {
                Point3d point = SamplePoints[i];
                if (point.DistanceTo(LeftInnerPoint ) <3)
                {
                    CornerB = point;

                }
                else if (point.DistanceTo(RightInnerPoint) <3)
                {
                    CornerA = point;
                }
                else if (point.DistanceTo(InnerStartPoint) < 3)
                {
                    CornerD = point;
                }
                else if (point.DistanceTo(EndPoint) < 3)
                {
                    CornerC = point;
                }





            }

        }

        /// <summary>
        /// Keeps every vertex that IsSmoothVertex rejects, meaning any vertex that is not a
        /// near-straight join of exactly two edges.
        /// </summary>
        private void CollectCornerVertices(Brep brep)
        {
            foreach (var vertex in brep.Vertices)
            {
                if (!IsSmoothVertex(vertex, brep)) {
                    SamplePoints.Add(vertex.Location);
                }
            }


        }

        /// <summary>
        /// A vertex counts as smooth only when exactly two edges meet there and their in-plane
        /// tangent directions differ by less than 5 degrees. Any other edge count, or a failed
        /// angle measurement, counts as a corner.
        /// </summary>
        private bool IsSmoothVertex(BrepVertex vertex, Brep brep)
        {
            double maxAngle = 5;
            List<Curve> edges = new List<Curve>();
            List<int> edgeIndices = vertex.EdgeIndices().ToList();

            if (edgeIndices.Count==2)
            {
                for (int i = 0; i < edgeIndices.Count; i++)
                {

                    edges.Add(brep.Edges[edgeIndices[i]]);
                }
                    
                double angle = AngleBetweenEdgesAt(vertex, edges);

                // -1000 is the sentinel AngleBetweenEdgesAt returns when it could not get two
                // tangents.
                if (angle == -1000)
                {
                    return false;
                }
                angle = Math.Abs(angle * 180 / Math.PI);
                if (angle < maxAngle)
                {
                    return true;
                }
                return false;
            }
            
            return false;
            


        }
        private double AngleBetweenEdgesAt(BrepVertex vertex, List<Curve> edges)
        {
            
            Point3d location = vertex.Location;
            List<Vector3d> tangents = new List<Vector3d>();
            for (int i = 0; i < edges.Count; i++)
            {
                // Tangents are taken at the edge parameter closest to the vertex, searched within
                // a distance of 0.5.
                edges[i].ClosestPoint(location, out double parameter, 0.5);
                Vector3d tangent = edges[i].TangentAt(parameter);
                tangents.Add(tangent);

            }
            if (tangents.Count == 2)
            {
                return SignedAngle(tangents[0], tangents[1]);
            }
                return -1000;
        }
        /// <summary>
        /// Compares only the XY headings of the two vectors and wraps the difference into [-π, π].
        /// For example, headings of 170° and -170° give -340°, which wraps to +20°.
        /// </summary>
        private double SignedAngle(Vector3d first, Vector3d second)
        {
            Vector3d firstUnit = new Vector3d(first);
            Vector3d secondUnit = new Vector3d(second);

            firstUnit.Unitize();
            secondUnit.Unitize();
            double firstAngle = Math.Atan2(firstUnit.Y, firstUnit.X);
            double secondAngle = Math.Atan2(secondUnit.Y, secondUnit.X);
            double diff = secondAngle - firstAngle;
            if (diff > Math.PI) diff -= 2 * Math.PI;
            else if (diff < -Math.PI) diff += 2 * Math.PI;
            return diff;
        }







    }
}
