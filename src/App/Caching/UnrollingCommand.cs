/*
 * Builds section curves for a canopy strut, unrolls the back-source surfaces into flat curve sets,
 * lays them out and draws them into document layers. A strut section model (the tensioned one when
 * present) is intersected with the panel breps mirrored across the plane of the first rib line,
 * and the resulting curves are stored on the section profiles and the model. UnrollPanels first
 * joins those curves into Context.BaseCurve2, then builds one BrepCurveSet per back surface,
 * flattens and chains the sets, mirrors them and emits profiling, cutout, offset and outline
 * geometry. Context must be set before any public method is called, because each one reads it
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nativeUnrolligClassses;
using App.Resources;
using App.Surfaces;
using Canopy;
using Rhino;
using Rhino.Geometry;

namespace App.Caching
{
    /// <summary>
    /// Holds the layout and output settings and runs the section and unroll steps against the
    /// CanopyModel in Context, using drawing and layer helpers inherited from CurveHelper.
    /// </summary>
    public class UnrollingCommand : CurveHelper
    {
        /// <summary>
        /// Shared model that every public method reads from and writes to. UnrollPanels also
        /// replaces its BaseCurve2.
        /// </summary>
        private CanopyModel context;
        /// <summary>
        /// Passed to ArrangeSections by RefreshLayout. The constructor defaults it to -1 when no
        /// scale is given.
        /// </summary>
        private double scale;
        /// <summary>
        /// OriginX and OriginY go to BrepEdgeOffsetter.OffsetSourceCurves together with the fixed
        /// value 500.
        /// </summary>
        private double originX;
        private double originY;
        /// <summary>
        /// Used in UnrollPanels as the offset amount for each set's PulledCurve, and only when it
        /// is greater than zero. A local variable named angle inside UnrollPanels hides this field,
        /// so only this.Angle reaches it.
        /// </summary>
        private double angle;
        private double spacing;
        /// <summary>
        /// These four ints are copied into each curve set in UnrollPanels: gridRows to Step,
        /// gridColumns to StartIndex, sampleCount to EndIndex and direction to Divisions.
        /// </summary>
        private int gridRows;
        private int gridColumns;
        private int sampleCount;
        private int direction;
        /// <summary>
        /// Page size handed to SectionBuilder.DrawSections when the unit sections are drawn.
        /// </summary>
        private double pageWidth;
        private double pageHeight;

        public CanopyModel Context
        {
            get { return this.context; }
            set { this.context = value; }
        }
        public double Scale
        {
            get { return this.scale; }
            set { this.scale = value; }
        }
        /// <summary>
        /// The getter and setter for the origin values are an overload pair of methods rather than
        /// a property: the call with no argument reads and the call with one argument writes.
        /// </summary>
        public double OriginX() => originX;
        public void OriginX(double e) => originX = e;
        public double OriginY() => originY;
        public void OriginY(double e) => originY = e;
        public double Angle
        {
            get { return this.angle; }
            set { this.angle = value; }
        }
        public double Spacing
        {
            get { return this.spacing; }
            set { this.spacing = value; }
        }
        public int GridRows() => gridRows;
        public void GridRows(int e) => gridRows = e;
        public int GridColumns() => gridColumns;
        public void GridColumns(int e) => gridColumns = e;
        public int SampleCount() => sampleCount;
        public void SampleCount(int e) => sampleCount = e;
        public int Direction() => direction;
        public void Direction(int e) => direction = e;
        /// <summary>
        /// Replaces Samples with the caller's list object itself, so later changes the caller makes
        /// to that list show up in the next RefreshLayout.
        /// </summary>
        public void SetSpacings(List<double> e) => Samples = e;
        public List<double> Samples
        {
            get { return this.samples; }
            set { this.samples = value; }
        }
        public double PageWidth
        {
            get { return this.pageWidth; }
            set { this.pageWidth = value; }
        }
        public double PageHeight
        {
            get { return this.pageHeight; }
            set { this.pageHeight = value; }
        }

        /// <summary>
        /// Starts empty, so Samples is never null unless a caller assigns null.
        /// </summary>
        private List<double> samples = new List<double>();

        /// <summary>
        /// Only stores the model and scale. No geometry is built until one of the public methods is
        /// called.
        /// </summary>
        public UnrollingCommand(CanopyModel model, double scale = -1)
        {
            this.Context = model;
            this.Scale = scale;

        }

        public void UpdateCurves()
        {
            // Uses the tensioned strut when it exists and otherwise falls back to MiddleStrut2.
            // The same choice is repeated in UnrollPanels and RefreshLayout.
            SectionModel sectionModel = this.Context.TensionedMiddleStrut != null ? this.Context.TensionedMiddleStrut : this.Context.MiddleStrut2;
            List<SectionProfile> profiles = sectionModel.BuildSectionObjects(this.Context);
            // BuildSectionCurves also writes the curves into the profiles, so profiles is updated
            // as a side effect.
            List<Curve> sectionCurves = this.BuildSectionCurves(profiles, this.Context, sectionModel);

            // Gives the panel a new list holding the same curves, so the panel and this method do
            // not share one list object.
            this.Context.TrailingPanel2.SetCurves(new List<Curve>(sectionCurves));
            this.Context.TrailingPanel2.Rebuild();

            //Display...
            GridLayout layout = new GridLayout();
            // Lays out the two named layers and the third name in the Main slot of the grid.
            layout.ArrangeLayers(GridLayout.Slot.Main, this.Context, new string[] { StringTable2.GetString475(), StringTable2.GetString678() }, StringTable2.GetString679());
        }

        /// <summary>
        /// Runs the full unroll. It rebuilds the section curves and the base curve, builds and
        /// flattens one curve set per back surface, chains and mirrors the sets, spreads them in a
        /// row, and then draws all outputs. Each stage depends on positions left by the stage
        /// before it, so the order of the blocks matters.
        /// </summary>
        public void UnrollPanels()
        {
            SectionModel sectionModel = this.Context.TensionedMiddleStrut != null ? this.Context.TensionedMiddleStrut : this.Context.MiddleStrut2;
            List<SectionProfile> profiles = sectionModel.BuildSectionObjects(this.Context);

            List<Curve> sectionCurves = this.BuildSectionCurves(profiles, this.Context, sectionModel);

            // When JoinCurves gives several pieces, only the first is kept. If joining gives none,
            // the first raw section curve is used instead, so BaseCurve2 is set whenever any
            // section curve exists.
            if (sectionCurves.Count > 0)
            {
                Curve joinedCrv = null;
                Curve[] joined = Curve.JoinCurves(sectionCurves);
                if (joined.Length > 0) joinedCrv = joined[0];

                if (joinedCrv != null) { this.Context.BaseCurve2 = joinedCrv; }
                else { this.Context.BaseCurve2 = sectionCurves[0]; }
            }

            List<BrepCurveSet> beamInfoW = new List<BrepCurveSet>();


            //build one curve set per surface
            Point3d firstTopPoint = new Point3d(0, 0, 0);
            // Builds curve sets only when the section, inner and outer curve lists all have one
            // entry per surface. Otherwise beamInfoW stays empty and the later loops have nothing
            // to process.
            if (this.Context.BackSource.GetSectionCurves().Count == this.Context.BackSource.GetSurfaces().Count && this.Context.BackSource.GetInnerCurves().Count == this.Context.BackSource.GetSurfaces().Count && this.Context.BackSource.GetInnerCurves().Count == this.Context.BackSource.GetOuterCurves().Count)
            {
                for (int i = 0; i < this.Context.BackSource.GetSurfaces().Count; i++)
                {
                    //get inner and outer curves of the surface
                    Curve innerCrv = this.Context.BackSource.GetInnerCurves()[i].DuplicateCurve();
                    Curve outerCrv = this.Context.BackSource.GetOuterCurves()[i].DuplicateCurve();

                    //get curve set wrapper
                    BrepCurveSet tempBeamInfo = new BrepCurveSet(this.Context.BackSource.GetSurfaces()[i], i == 0, i == this.Context.BackSource.GetSurfaces().Count - 1, innerCrv);

                    //get section curve
                    Curve sectionCrv = this.Context.BackSource.GetSectionCurves()[i].DuplicateCurve();
                    Point3d sectionStart = sectionCrv.PointAtStart;
                    Point3d sectionEnd = sectionCrv.PointAtEnd;

                    //get curve endpoints
                    Point3d outerStart = outerCrv.PointAtStart;
                    Point3d outerEnd = outerCrv.PointAtEnd;

                    //rib midpoints on both sides
                    Point3d avgBrepLLPoint;
                    Point3d avgBrepULPoint;

                    // When there is one more rib than surfaces, surface i is taken to lie between
                    // rib i and rib i+1, and the midpoints by length of those two rib profiles are
                    // used. In every other case both points fall back to the origin.
                    if (this.Context.BackSource.GetSurfaces().Count == this.Context.BackSource.Ribs.Count - 1)
                    {
                        avgBrepLLPoint = this.Context.BackSource.Ribs[i].Profile.PointAtNormalizedLength(0.5);
                        avgBrepULPoint = this.Context.BackSource.Ribs[i + 1].Profile.PointAtNormalizedLength(0.5);

                    }
                    else
                    {
                        avgBrepLLPoint = new Point3d();
                        avgBrepULPoint = new Point3d();
                    }

                    // Each curve is duplicated before its endpoints are read, so later pulls and
                    // moves never change the curves stored in BackSource.
                    tempBeamInfo.SetControlPoints(sectionStart, sectionEnd, outerStart, outerEnd, avgBrepLLPoint, avgBrepULPoint);

                    //pull section curve onto the surface
                    tempBeamInfo.PullToFace(sectionCrv);

                    //if first curve set in list...
                    if (i == 0)
                    {
                        // Only the first set gets a back curve. It is a copy of BaseCurve2 pulled
                        // onto face 0 of the first surface with tolerance 0.1, and the unpulled
                        // copy is kept if the pull returns nothing.
                        if (this.Context.BaseCurve2 != null)
                        {
                            //get base curve
                            Curve backCurve = this.Context.BaseCurve2.DuplicateCurve();
                            Curve[] pulled = backCurve.PullToBrepFace(this.Context.BackSource.GetSurfaces()[i].Faces[0], 0.1);
                            if (pulled.Length > 0)
                            {
                                backCurve = pulled[0];
                            }
                            tempBeamInfo.SetBackCurve(backCurve);
                        }
                    }


                    beamInfoW.Add(tempBeamInfo);

                }
            }

            //assign projected points and labels
            this.AssignPoints(beamInfoW, this.Context.BackSource.GetProjectedPoints(), this.Context.BackSource.GetLabels());

            //REORIENTATION STEPS
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                // Per-set flattening sequence: layout, unroll with the tolerances 0.1, 0.1 and
                // 0.01, reload points, then assign curves.
                beamInfoW[i].ApplyLayout(true, true);
                beamInfoW[i].UnrollAndFilter(0.1, 0.1, 0.01);
                beamInfoW[i].LoadPoints(true, true);
                beamInfoW[i].AssignCurves();
            }

            //Relocation Steps
            if (beamInfoW.Count > 0 && this.Context.Anchors.Count > 0)
            {
                Vector3d moveVector = (new Point3d(this.Context.Anchors[0].X, this.Context.Anchors[0].Y, 0) - beamInfoW[0].TopPoint);
                moveVector = moveVector + new Vector3d(0, -10000, 0);
                beamInfoW[0].Translate4(moveVector);

                //save locations
                firstTopPoint = beamInfoW[0].TopPoint;

            }
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                beamInfoW[i].OrientPlane();
            }


            //Rotation steps
            double angle = 0;
            Vector3d baseV = new Vector3d(1, 0, 0);
            baseV.Rotate(angle, new Vector3d(0, 0, 1));
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                BrepCurveSet curveSet = beamInfoW[i];

                Vector3d checkUI = curveSet.TopInnerPoint - curveSet.TopPoint;
                double angleToRotate = this.SignedAngleBetweenXY(baseV, checkUI);
                curveSet.Rotate4(-angleToRotate, curveSet.TopPoint);
            }

            //Continuance Steps
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                BrepCurveSet curUI = beamInfoW[i];

                if (curUI.StartTrimmed == false)
                {
                    Point3d curStart = beamInfoW[i].TopPoint;
                    Vector3d prevNE_curStart = beamInfoW[i - 1].TopInnerPoint - curStart;
                    curUI.Translate4(prevNE_curStart);
                }
            }

            //Output section drawings
            this.DrawUnitSections(beamInfoW);
            //Output mirrored curve sets
            List<BrepCurveSet> subBeams = new List<BrepCurveSet>();

            // The WorldYZ normal is the X axis, so this plane reflects X about firstTopPoint.X.
            // For example, with firstTopPoint.X = 50, a point at X = 80 maps to X = 20.
            Plane mirrorPlane = new Plane(firstTopPoint, Plane.WorldYZ.Normal);
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                // Each set is duplicated before mirroring, so the originals stay in place and the
                // list ends up twice as long.
                BrepCurveSet mirrored = beamInfoW[i].Duplicate();
                mirrored.MirrorToPlane(mirrorPlane);
                subBeams.Add(mirrored);
            }

            //Add mirrored sets to beamInfoW...
            beamInfoW.AddRange(subBeams);
            //Output curve set data
            this.DrawCurveSets(beamInfoW, true, StringTable2.GetString680());

            //Profiling Section
            double beamSpacingInX = 300;
            double totalOffsetInX = beamSpacingInX * (beamInfoW.Count - 1);
            beamInfoW.Sort((x, y) => { return x.OutputBrep.GetBoundingBox(true).Center.X.CompareTo(y.OutputBrep.GetBoundingBox(true).Center.X); });

            List<Point3d> compiledXYPointsFromBeams = new List<Point3d>();
            List<Curve> compiledProfilingCurvesFromBeams = new List<Curve>();
            List<Curve> compiledCutoutCurvesFromBeams = new List<Curve>();
            List<Curve> compiledOffsetCurvesFromBeams = new List<Curve>();
            for (int i = 0; i < beamInfoW.Count; i++)
            {
                beamInfoW[i].Translate4(new Vector3d(-(totalOffsetInX / 2) + (i * beamSpacingInX), -1500, 0));

                //OutputWorkingCurves
                BrepEdgeOffsetter offsetter = new BrepEdgeOffsetter();
                // Collects the offsetter's joined curves as profiling output and its result curves
                // as cutout output.
                offsetter.OffsetSourceCurves(beamInfoW[i], this.OriginX(), this.OriginY(), 500);
                compiledProfilingCurvesFromBeams.AddRange(offsetter.JoinedCurves);
                compiledCutoutCurvesFromBeams.AddRange(offsetter.ResultCurves);

                //MARKING
                if (offsetter.ResultCurves.Count > 0)
                {
                    // The mark is the document short name, a separator string and the 1-based set
                    // index. It is placed in the box that encloses all of this set's cutout
                    // curves, built up from BoundingBox.Empty.
                    string baseText = CurveHelper.GetDocumentShortName();

                    Rhino.Geometry.BoundingBox botBox = Rhino.Geometry.BoundingBox.Empty;
                    foreach (Curve crv in offsetter.ResultCurves)
                    {
                        botBox.Union(crv.GetBoundingBox(true));
                    }

                    string finalMark = baseText + StringTable2.GetString681() + (i + 1);
                    this.DrawTextInBox(botBox, finalMark, StringTable2.GetString473());
                }



                //ADDITION OF SELECTED POINTS
                if (beamInfoW[i].SelectedPoints.Count > 0)
                {
                    // Draws the selected points in white and places each set's labels at its
                    // points.
                    this.DrawBreps(System.Drawing.Color.White, beamInfoW[i].SelectedPoints, StringTable2.GetString473());
                    this.DrawTextAtPoints(beamInfoW[i].SelectedPoints, beamInfoW[i].SelectedLabels, StringTable2.GetString473());
                }


                //ADDITION OF OFFSET CURVES
                if (beamInfoW[i].PulledCurve != null && this.Angle > 0)
                {
                    Curve pulledCurve = beamInfoW[i].PulledCurve;
                    List<Curve> positiveOffsets;
                    // Calls OffsetCurves twice with 0.01 and with +Angle then -Angle, so offset
                    // curves are produced on both sides of the pulled curve.
                    Utility.OffsetCurves(pulledCurve, out positiveOffsets, 0.01, this.Angle);
                    List<Curve> negativeOffsets;
                    Utility.OffsetCurves(pulledCurve, out negativeOffsets, 0.01, -this.Angle);
                    compiledOffsetCurvesFromBeams.AddRange(positiveOffsets);
                    compiledOffsetCurvesFromBeams.AddRange(negativeOffsets);
                }

                beamInfoW[i].Step = this.GridRows();
                beamInfoW[i].StartIndex = this.GridColumns();
                beamInfoW[i].EndIndex = this.SampleCount();
                beamInfoW[i].Divisions = this.Direction();

                //REORIENTED FACES
                beamInfoW[i].DuplicateCurves();

                compiledXYPointsFromBeams.AddRange(beamInfoW[i].BuildOutlinePoints());
            }

            //output profile, cutout and offset curves
            this.AddBrepsToLayer(System.Drawing.Color.FromArgb(255, 0, 255, 0), StringTable2.GetString682(), StringTable2.GetString683(), compiledProfilingCurvesFromBeams, StringTable2.GetString473(), -1);
            this.AddBrepsToLayer(System.Drawing.Color.Red, StringTable2.GetString684(), StringTable2.GetString685(), compiledCutoutCurvesFromBeams, StringTable2.GetString473(), -1);
            this.AddBrepsToLayer(System.Drawing.Color.FromArgb(255, 0, 255, 0), StringTable2.GetString686(), StringTable2.GetString687(), compiledOffsetCurvesFromBeams, StringTable2.GetString473(), -1);
            //outline points
            compiledXYPointsFromBeams = this.CullDuplicatePoints(compiledXYPointsFromBeams);
            this.AddBrepsToLayer(System.Drawing.Color.FromArgb(255, 0, 255, 0), StringTable2.GetString688(), StringTable2.GetString685(), compiledXYPointsFromBeams, StringTable2.GetString473(), -1);
            //curve sets and layout
            this.DrawCurveSets(beamInfoW, false, StringTable2.GetString689());
            this.ArrangeUnrollLayer(beamInfoW);

        }

        /// <summary>
        /// Arranges the shared output layer in the Main slot of the grid.
        /// </summary>
        private void ArrangeUnrollLayer(List<BrepCurveSet> curveSets)
        {
            GridLayout layout = new GridLayout();
            layout.ArrangeLayer(GridLayout.Slot.Main, this.Context, StringTable2.GetString473(), null);
        }

        /// <summary>
        /// Builds one network unit per set from a copy of its output brep, an empty point list and
        /// copies of its selected points and labels. It then draws the sections at page size with
        /// the offset -3000.
        /// </summary>
        private void DrawUnitSections(List<BrepCurveSet> curveSets)
        {
            SectionBuilder builder = new SectionBuilder();

            CurveNetworkBuilder network = new CurveNetworkBuilder(false);
            network.Points = new List<Point3d>();

            for (int i = 0; i < curveSets.Count; i++)
            {
                List<Point3d> tempListP3d = new List<Point3d>(curveSets[i].SelectedPoints);
                List<string> tempListString = new List<string>(curveSets[i].SelectedLabels);
                network.AddUnit(curveSets[i].OutputBrep.DuplicateBrep(), new List<Point3d>(), tempListP3d, tempListString);
            }
            builder.DrawSections(this.PageWidth, this.PageHeight, network, -3000.0);
        }

        /// <summary>
        /// A point goes to every set whose InputBrep lies within 0.1 of it, so a point on a shared
        /// edge can land in two sets. Labels are matched by the same index j, so labels must line
        /// up with points, and missing trailing labels are skipped. Sets with no matching points
        /// keep their earlier points and labels. An empty points list changes nothing.
        /// </summary>
        private void AssignPoints(List<BrepCurveSet> curveSets, List<Point3d> points, List<string> labels = null)
        {
            if (points.Count > 0)
            {
                for (int i = 0; i < curveSets.Count; i++)
                {
                    List<Point3d> tempHolder = new List<Point3d>();
                    List<string> tempStrHolder = new List<string>();
                    for (int j = 0; j < points.Count; j++)
                    {
                        if (curveSets[i].InputBrep.ClosestPoint(points[j]).DistanceTo(points[j]) < 0.1)
                        {
                            tempHolder.Add(points[j]);
                            if (labels != null)
                                if (j < labels.Count)
                                    tempStrHolder.Add(labels[j]);
                        }
                    }

                    if (tempHolder.Count > 0)
                    {
                        // The matched points are stored under the set's own selectedPointsKey, and
                        // the matched labels replace SelectedLabels.
                        curveSets[i].AddPoints(tempHolder, curveSets[i].selectedPointsKey);
                        curveSets[i].SelectedLabels = tempStrHolder;

                    }
                }
            }
        }

        /// <summary>
        /// Picks one of two ways to build section curves, using a bool stored in the first envelope
        /// brep's user dictionary. The solid branch returns at most one fitted curve and stores it
        /// in profiles[0]. The other branch returns nothing unless there are at least 10 profiles,
        /// and then intersects the first 10 section breps.
        /// </summary>
        private List<Curve> BuildSectionCurves(List<SectionProfile> profiles, CanopyModel model, SectionModel sectionModel)
        {
            List<Curve> curves = new List<Curve>();

            WingBuilder tempApplication = model.BackSource;

            Curve customOrigin = null;
            if (tempApplication.GetRibLines().Count > 0 && tempApplication.GetRibLines()[0] != null)
                customOrigin = tempApplication.GetRibLines()[0];

            Brep envelope = sectionModel.Breps[0];
            // When the key is absent, the flag stays false and the non-solid branch runs.
            envelope.UserDictionary.TryGetBool(StringTable2.GetString492(), out bool isTempBrepSolid);
            // The duplicate is handed to TrimSolidEnvelope by ref and may be replaced there, while
            // the original envelope is the one that gets split.
            Brep breps = envelope.DuplicateBrep();
            List<Brep> panelBreps = model.LeadingPanelBreps2();
            if (model.IsTensioned2)
            {
                // For tensioned models, only the first 30 tensioned panels are used. For example,
                // 12 panels gives 12 and 45 panels gives 30.
                int maxLimInit = 30;
                if (model.TensionedPanelBreps2.Count < maxLimInit)
                    maxLimInit = model.TensionedPanelBreps2.Count;
                panelBreps = new List<Brep>(model.TensionedPanelBreps2.GetRange(0, maxLimInit));
            }

            if (isTempBrepSolid == true)
            {
                Curve tempListCurve = null;
                this.TrimSolidEnvelope(panelBreps, tempApplication, ref tempListCurve, customOrigin, envelope, isTempBrepSolid, ref breps, sectionModel);

                if (tempListCurve == null) return curves;
                // Refits the section as a degree-3 curve with the tolerances 0.001 and 0.01 before
                // storing it in profile 0.
                tempListCurve = tempListCurve.Fit(3, 0.001, 0.01);

                profiles[0].AddMainCurve(tempListCurve);

                curves.Add(tempListCurve);
            }
            else
            {
                int limit = 10;

                if (profiles.Count >= limit)
                {
                    for (int i = 0; i < limit; i++)
                    {
                        // Each of the first 10 section breps is intersected separately, and its
                        // curves are both added to the result and stored on the profile with the
                        // same index.
                        List<Curve> tempListCurve = this.IntersectWithMirroredBreps(panelBreps, tempApplication, customOrigin, sectionModel.Breps[i], sectionModel);

                        curves.AddRange(tempListCurve);

                        profiles[i].SetSectionCurves(tempListCurve);

                    }
                }
            }

            return curves;
        }

        /// <summary>
        /// Gets a plane from the first rib line with tolerance 1.0, mirrors and combines the panel
        /// breps across it, and collects every non-null brep-brep intersection curve at 0.01. It
        /// returns the joined curves, or an empty list when there are no rib lines or no
        /// intersections.
        /// </summary>
        private List<Curve> IntersectWithMirroredBreps(List<Brep> panelBreps, WingBuilder wing, Curve customOrigin, Brep envelope, SectionModel sectionModel)
        {
            List<Curve> result = new List<Curve>();
            if (wing.GetRibLines().Count > 0)
            {
                wing.GetRibLines()[0].TryGetPlane(out Plane tempPlane, 1.0);
                // Copies the list before passing it to MirrorAndCombineBreps, so the caller's list
                // is not the one handed over.
                List<Brep> tempBreps = new List<Brep>(panelBreps);
                List<Brep> twoBrepsList = this.MirrorAndCombineBreps(tempPlane, tempBreps);
                List<Curve> cAllVarients = new List<Curve>();
                for (int i = 0; i < twoBrepsList.Count; i++)
                {
                    Curve[] curves;
                    Point3d[] points;
                    bool intersected = Rhino.Geometry.Intersect.Intersection.BrepBrep(envelope, twoBrepsList[i], 0.01, out curves, out points);
                    if (intersected)
                    {
                        foreach (Curve crv in curves)
                        {
                            if (crv != null)
                                cAllVarients.Add(crv);
                        }

                    }

                }

                if (cAllVarients.Count > 0)
                {
                    Curve[] joined = Curve.JoinCurves(cAllVarients);
                    result.AddRange(joined);
                }
            }
            return result;
        }

        /// <summary>
        /// Intersects the solid with the mirrored panel breps in the same way as
        /// IntersectWithMirroredBreps. It passes the first joined curve back as sectionCurve,
        /// splits the envelope with all joined curves, and replaces solid with a chosen piece. Both
        /// ref arguments are left as they were when there are no rib lines or no intersections.
        /// </summary>
        private void TrimSolidEnvelope(List<Brep> panelBreps, WingBuilder wing, ref Curve sectionCurve, Curve customOrigin, Brep envelope, bool isSolid, ref Brep solid, SectionModel sectionModel)
        {
            if (wing.GetRibLines().Count > 0)
            {
                wing.GetRibLines()[0].TryGetPlane(out Plane tempPlane, 1.0);
                List<Brep> tempBreps = new List<Brep>(panelBreps);
                List<Brep> twoBrepsList = this.MirrorAndCombineBreps(tempPlane, tempBreps);
                List<Curve> cAllVarients = new List<Curve>();
                for (int i = 0; i < twoBrepsList.Count; i++)
                {
                    Curve[] curves;
                    Point3d[] points;
                    bool intersected = Rhino.Geometry.Intersect.Intersection.BrepBrep(solid, twoBrepsList[i], 0.01, out curves, out points);
                    if (intersected)
                    {
                        foreach (Curve crv in curves)
                        {
                            if (crv != null)
                                cAllVarients.Add(crv);
                        }
                    }
                }


                if (cAllVarients.Count > 0)
                {
                    Curve[] joined = Curve.JoinCurves(cAllVarients);

                    Curve firstCurve = joined[0];
                    if (firstCurve != null)
                        sectionCurve = firstCurve.DuplicateCurve();

                    //split the envelope with the intersection curves
                    Brep[] pieces = envelope.Split(joined, 0.01);
                    if (pieces.Length > 0)
                    {
                        List<Brep> sortedPieces = new List<Brep>(pieces);
                        // Sorts the pieces by bounding-box center Y, highest first, because the
                        // comparator puts j before i. Centers at Y = 5, 20 and 10 sort as 20, 10,
                        // 5.
                        sortedPieces.Sort((i, j) => j.GetBoundingBox(true).Center.Y.CompareTo(i.GetBoundingBox(true).Center.Y));
                        if (sortedPieces.Count >= 4)
                        {
                            Brep[] joinedPair = Brep.JoinBreps(new List<Brep>() { sortedPieces[0], sortedPieces[1] }, 0.01);
                            if (joinedPair.Length > 0)
                                solid = joinedPair[0];
                        }

                        solid = sortedPieces[0];
                    }
                }
            }
            // Writes the flag onto whichever brep solid refers to at this point, so a replacement
            // piece also carries it. This runs even when no rib lines exist.
            solid.UserDictionary.Set(StringTable2.GetString492(), isSolid);

        }

        /// <summary>
        /// Gathers each set's output brep, pulled curve, back curve (when present) and pulled
        /// curves, and draws them to layers whose names end with suffix. The face breps are drawn
        /// only when drawBreps is true.
        /// </summary>
        private void DrawCurveSets(List<BrepCurveSet> curveSets, bool drawBreps = true, string suffix = "_")
        {
            List<Brep> beamFacesBreps = new List<Brep>();
            List<Curve> webCenterCurves = new List<Curve>();
            List<Curve> finalCurves = new List<Curve>();
            List<Point3d> selectedPoints = new List<Point3d>();
            for (int i = 0; i < curveSets.Count; i++)
            {
                beamFacesBreps.Add(curveSets[i].OutputBrep);
                webCenterCurves.Add(curveSets[i].PulledCurve);
                selectedPoints.AddRange(curveSets[i].SelectedPoints);

                if (curveSets[i].GetBackCurve() != null)
                {
                    finalCurves.Add(curveSets[i].GetBackCurve());
                }

                if (curveSets[i].GetPulledCurves().Count > 0)
                {
                    finalCurves.AddRange(curveSets[i].GetPulledCurves());
                }
            }

            if (drawBreps == true)
            {
                this.AddBrepsToLayer(System.Drawing.Color.White, StringTable2.GetString690(), StringTable2.GetString691(), beamFacesBreps, StringTable2.GetString473(), -1);
            }
            this.AddBrepsToLayer(System.Drawing.Color.FromArgb(255, 0, 255, 0), StringTable2.GetString692() + suffix, StringTable2.GetString687(), webCenterCurves, StringTable2.GetString473(), -1);
            this.AddBrepsToLayer(System.Drawing.Color.FromArgb(255, 0, 255, 0), StringTable2.GetString693() + suffix, StringTable2.GetString694(), finalCurves, StringTable2.GetString473(), -1);
            this.AddBrepsToLayer(System.Drawing.Color.Blue, StringTable2.GetString695() + suffix, StringTable2.GetString685(), selectedPoints, StringTable2.GetString473(), -1);
        }

        /// <summary>
        /// The only public method that checks the chosen section model for null. BuildSectionCurves
        /// is called only to fill the profiles, and its return value is ignored.
        /// </summary>
        public void RefreshLayout()
        {
            SectionModel sectionModel = this.Context.TensionedMiddleStrut != null ? this.Context.TensionedMiddleStrut : this.Context.MiddleStrut2;

            if (sectionModel != null)
            {
                List<SectionProfile> profiles = sectionModel.BuildSectionObjects(this.Context);
                this.BuildSectionCurves(profiles, this.Context, sectionModel);

                GridLayout layout = new GridLayout();
                double slotY = layout.GetSlotY(GridLayout.Slot.Sections, this.Context);


                //arrange the section objects in their layout slot
                sectionModel.ArrangeSections(this.Context, this.Scale, profiles, this.Samples, new Vector3d(0, 0, 0), slotY);

                layout.ArrangeLayer(GridLayout.Slot.Sections, this.Context, StringTable2.GetString474(), null);
            }
        }

        /// <summary>
        /// Draws a green preview copy of the MiddleStrut2 solid, rotated a quarter turn about Y and
        /// then about Z, around its loft center, and arranges it in the Preview slot. The two
        /// rotations do not commute, so swapping them changes the result. Nothing is drawn when the
        /// solid is null.
        /// </summary>
        internal void PreviewRotatedBrep()
        {
            if (this.Context.MiddleStrut2.Solid != null)
            {
                //Extract and Rotate solid
                Brep brepCopyC0 = this.Context.MiddleStrut2.Solid.DuplicateBrep();
                double angleRotate = Math.PI / 2;
                Point3d center = this.Context.MiddleStrut2.Loft().GetCenterPoint();

                brepCopyC0.Rotate(-angleRotate, new Vector3d(0, 1, 0), center);
                brepCopyC0.Rotate(-angleRotate, new Vector3d(0, 0, 1), center);

                this.DrawBrep(System.Drawing.Color.Green, brepCopyC0, StringTable2.GetString476());

                GridLayout layout = new GridLayout();
                layout.ArrangeLayer(GridLayout.Slot.Preview, this.Context, StringTable2.GetString476(), null);
            }
        }
    }
}
