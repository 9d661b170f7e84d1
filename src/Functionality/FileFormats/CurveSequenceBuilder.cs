/*
 * Feeds curves and labelled points into the inherited unroll collections and reads the unrolled
 * points back into named properties. Curves are split where they cross Guide, and each add appends
 * the pieces to InputCurves, records a CurveLabel over their index range and advances CurveIndex.
 * Points go in either by position (ApplyDefaultPoints, CollectCornerPoints) or by key through
 * AddPoint. They are read back from OutputPoints by the matching positional loader or by
 * MapPointsToKeys. Reading must use the same mode and the same StartTrimmed/EndTrimmed state as
 * writing, or values land in the wrong properties. BuildOutlinePoints samples the stored curves
 * into one point list.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

using App.Caching;
using App.Resources;

namespace App.Surfaces {

    public class CurveSequenceBuilder : BrepUnrollBase {
        /// <summary>
        /// Label keys compared with == against PointLabels text in MapPointsToKeys; a key must be
        /// the same when a point is added and when it is read back.
        /// </summary>
        public  string                        startPointKey = StringTable2.GetString771();
        public  string                        innerEndPointKey = StringTable2.GetString772();
        public  string                        leftPointKey = StringTable2.GetString773();
        public  string                        rightPointKey = StringTable2.GetString774();
        public  string                        topPointKey = StringTable2.GetString775();
        public  string                        bottomPointKey = StringTable2.GetString776();
        public  string                        selectedPointsKey = StringTable2.GetString777();
        public  string                        startPointsKey = StringTable2.GetString778();
        public  string                        endPointsKey = StringTable2.GetString779();
        /// <summary>
        /// Parallel lists filled only by AddCurveGroup: entry i of labelGroups and subLabelGroups
        /// belongs to entry i of groupNames and subGroupNames.
        /// </summary>
        protected List<List<string>>         labelGroups = new List<List<string>>();
        protected List<string>               groupNames = new List<string>();
        protected List<List<string>>         subLabelGroups = new List<List<string>>();
        protected List<string>               subGroupNames = new List<string>();

        public Curve Guide { get; set; }

        /// <summary>
        /// Outer points (StartPoint, LeftPoint, ...) are written in; the Inner and End variants are
        /// filled from the unrolled output by the Load and Map methods.
        /// </summary>
        public Point3d StartPoint { get; protected set; }

        public Point3d InnerStartPoint { get; protected set; }

        public Point3d InnerEndPoint { get; protected set; }

        public Point3d EndPoint { get; protected set; }

        public Point3d LeftPoint { get; set; }

        public Point3d LeftInnerPoint { get; protected set; }

        public Point3d RightPoint { get; set; }

        public Point3d RightInnerPoint { get; protected set; }

        /// <summary>
        /// Trim flags decide which two of the four corners are written and read positionally;
        /// StartTrimmed is tested first, so it wins if both are set.
        /// </summary>
        public bool StartTrimmed { get; protected set; }

        public bool EndTrimmed { get; protected set; }

        public Point3d TopPoint { get; set; }

        public Point3d TopInnerPoint { get; set; }

        public Point3d BottomPoint { get; set; }

        public Point3d BottomInnerPoint { get; set; }

        public List<Point3d> SelectedPoints { get; set; } = new List<Point3d>();

        public List<string> SelectedLabels { get; set; } = new List<string>();

        /// <summary>
        /// Getter and setter are two methods; the setter replaces the list reference rather than
        /// adding to it.
        /// </summary>
        private List<Point3d> startPoints = new List<Point3d>(); public List<Point3d> StartPoints() => startPoints; public void StartPoints(List<Point3d> e) => startPoints = e;

        public List<Point3d> EndPoints { get; set; } = new List<Point3d>();

        public List<string> Labels { get; set; } = new List<string>();

        public bool IsClosed { get; protected set; }

        public List<Curve> Curves { get; internal set; } = new List<Curve>();

        public int StartIndex { get; set; }

        public int EndIndex { get; set; }

        public int Step { get; set; }

        public int Divisions { get; set; }

        public List<Curve> TrimmedCurves { get; protected set; } = new List<Curve>();

        public Curve ExtraCurve { get; protected set; }

        public Curve SecondExtraCurve { get; protected set; }

        public bool Reversed { get; protected set; }

        public CurveSequenceBuilder() {
            
        }

        protected void AddCurve(Curve curve, string s) {
            // pieces holds the original curve when nothing was split; was_splitted chooses between
            // a single label and a range label.
            var pieces = SplitAtIntersection(curve, Guide, out bool was_splitted);
            if (was_splitted == false) { 
                InputCurves.Add(curve);
                CurveLabels.Add(new CurveLabel(CurveIndex, curve.GetLength(), s));
                CurveIndex = CurveIndex + 1;
            } else {
                List<double> ds = new List<double>();
                for (int i = 0; i < pieces.Count; i++) {
                    ds.Add(pieces[i].GetLength());
                }
                InputCurves.AddRange(pieces);
                // The range label spans CurveIndex to CurveIndex + count - 1. For example, with
                // CurveIndex 5 and two pieces it covers 5..6 and the index then moves to 7.
                CurveLabels.Add(new CurveLabel(CurveIndex, CurveIndex + pieces.Count - 1, ds, s));
                CurveIndex = CurveIndex + pieces.Count; 
            }

        }

        /// <summary>
        /// An empty list adds nothing at all: no curves, no label and no group entries.
        /// </summary>
        protected void AddCurveGroup(List<Curve> curves, string s) {
            List<string> names = new List<string>();
            List<string> ids = new List<string>();
            if (curves.Count > 0) {
                List<Curve> al = new List<Curve>();
                for (int i = 0; i < curves.Count; i++) {
                    // Name and id are read before splitting so every piece inherits its parent's
                    // strings.
                    string name = curves[i].GetUserString(StringTable2.GetString418());
                    string id = curves[i].GetUserString(StringTable2.GetString497());
                    var pieces = SplitAtIntersection(curves[i], Guide, out bool was_splitted);
                    if (was_splitted == false) {
                        names.Add(name);
                        ids.Add(id);
                        al.Add(curves[i]);
                    } else {
                        al.AddRange(pieces);
                        // One name and one id are added per piece, so names and ids stay aligned
                        // with al. For example, three curves where the second splits in two give
                        // four entries.
                        for (int j = 0; j < pieces.Count; j++) {
                            names.Add(name);
                            ids.Add(id);
                        }
                    }
                }
                List<double> ds = new List<double>();
                for (int i = 0; i < al.Count; i++) {
                    ds.Add(al[i].GetLength());
                }
                InputCurves.AddRange(al);
                CurveLabels.Add(new CurveLabel(CurveIndex, CurveIndex + al.Count - 1, ds, s));
                CurveIndex = CurveIndex + al.Count;
                // The same group name s goes into both name lists, pairing names with labelGroups
                // and ids with subLabelGroups.
                groupNames.Add(s);
                labelGroups.Add(names);
                subGroupNames.Add(s);
                subLabelGroups.Add(ids);
            }
        }

        /// <summary>
        /// Same as AddCurveGroup but with no per-curve name or id lists kept.
        /// </summary>
        protected void AddUntrimmedCurves(List<Curve> curves, string s) {
            if (curves.Count > 0) {
                List<Curve> al = new List<Curve>();
                for (int i = 0; i < curves.Count; i++) {
                    var pieces = SplitAtIntersection(curves[i], Guide, out bool was_splitted);
                    if (was_splitted == false) {
                        al.Add(curves[i]);
                    } else {
                        al.AddRange(pieces);
                    }

                }
                List<double> ds = new List<double>();
                for (int i = 0; i < al.Count; i++) {
                    ds.Add(al[i].GetLength());
                }
                InputCurves.AddRange(al);
                CurveLabels.Add(new CurveLabel(CurveIndex, CurveIndex + al.Count - 1, ds, s));
                CurveIndex = CurveIndex + al.Count; 
            }
        }

        protected List<Curve> SplitAtIntersection(Curve curve, Curve guide, out bool was_splitted) {
            was_splitted = false;
            List<Curve> result = new List<Curve>();
            // With no Guide, the curve is returned whole and was_splitted stays false.
            if (guide == null) {
                result.Add(curve);
                return result;
            }
            var intersections = Intersection.CurveCurve(curve, guide, 0.1, 0.1);
            Point3d knot = new Point3d();
            // Only point events count and the last one wins, so a curve crossing the guide several
            // times is cut at one place only; overlap events are ignored.
            foreach (IntersectionEvent ev in intersections) {
                if (ev.IsPoint) {
                    knot = ev.PointA;
                    was_splitted = true;
                }
            }
            if (was_splitted) {
                curve.ClosestPoint(knot, out double t);
                Curve[] parts;
                // Start and end within 1 unit (squared distance below 1.0) count as a closed loop.
                if (curve.PointAtStart.DistanceToSquared(curve.PointAtEnd) < 1.0) {
                    // The reseam applies only when the crossing's Y is within 30 of the start's Y.
                    if (Math.Abs(curve.PointAtStart.Y - knot.Y) < 30) {
                        var dups = curve.DuplicateCurve();
                        // Start and end are moved to the knot only when the knot is more than 2
                        // units from the start, so the midpoint is taken relative to the crossing.
                        if (knot.DistanceTo(curve.PointAtStart) > 2) {
                            dups.SetStartPoint(knot);
                            dups.SetEndPoint(knot);
                        }
                        // The seam is moved to the point halfway along the duplicate, and t is
                        // then recomputed on the reseamed NURBS copy, because the old parameter no
                        // longer fits it.
                        var middle = dups.PointAtNormalizedLength(0.5);
                        curve = curve.ToNurbsCurve();
                        curve.MakeClosed(0.001);
                        curve.ClosestPoint(middle, out double t1);
                        curve.ChangeClosedCurveSeam(t1);
                        curve.ClosestPoint(knot, out t);
                    }
                    
                }
                // t comes from the original curve unless the closed-loop branch recomputed it.
                parts = curve.Split(t);
                if (parts != null) {
                    result.AddRange(parts); // split is fine
                } else {
                    result.Add(curve);
                }
            } else {
                result.Add(curve);
            }
            return result;
        }

        /// <summary>
        /// With corners_only false the positional default points are used and with_bottom has no
        /// effect.
        /// </summary>
        public void ApplyLayout(bool corners_only = false, bool with_bottom = false) {
            if (corners_only == false) {
                ApplyDefaultPoints();
                return;
            }
            ApplyCornerPoints();
            if (with_bottom) {
                ApplyBottomPoints();
            }
        }

        protected void ApplyCornerPoints() {
            AddPoint(StartPoint, startPointKey);
            AddPoint(InnerEndPoint, innerEndPointKey);
            AddPoint(LeftPoint, leftPointKey);
            AddPoint(RightPoint, rightPointKey);
        }

        /// <summary>
        /// Adds the four corners positionally in the untrimmed order, which LoadBasePoints reads
        /// back as indices 0 to 3.
        /// </summary>
        protected void CollectCornerPoints() {
            InputPoints.Add(StartPoint);
            InputPoints.Add(InnerEndPoint);
            InputPoints.Add(LeftPoint);
            InputPoints.Add(RightPoint);
        }

        private void ApplyBottomPoints() {
            // BottomPoint is keyed with topPointKey and BottomInnerPoint with bottomPointKey;
            // MapPointsToKeys reads these back into TopPoint and TopInnerPoint.
            AddPoint(BottomPoint, topPointKey);
            AddPoint(BottomInnerPoint, bottomPointKey);
        }

        /// <summary>
        /// The order here must match LoadCornerPoints: StartTrimmed writes InnerEndPoint then
        /// RightPoint, read back as EndPoint and RightInnerPoint.
        /// </summary>
        protected void ApplyDefaultPoints() {
            if (StartTrimmed) {
                InputPoints.Add(InnerEndPoint);
                InputPoints.Add(RightPoint);
            } else if (EndTrimmed) {
                InputPoints.Add(StartPoint);
                InputPoints.Add(LeftPoint);
            } else {
                InputPoints.Add(StartPoint);
                InputPoints.Add(InnerEndPoint);
                InputPoints.Add(LeftPoint);
                InputPoints.Add(RightPoint);
            }
        }

        public void LoadPoints(bool by_keys = false, bool is2d = false) {
            if (by_keys == false) {
                LoadCornerPoints();
            } else {
                // Key mode must follow ApplyCornerPoints or ApplyBottomPoints, which write through
                // AddPoint with the key fields.
                MapPointsToKeys();
            }
        }

        public void MapPointsToKeys() {
            // When there are more labels than output points, nothing is read and no error is
            // raised.
            if (PointLabels.Count <= OutputPoints.Count) {
                for (int i = 0; i < PointLabels.Count; i++) {
                    var obj = PointLabels[i];
                    if (obj.Index >= OutputPoints.Count) {
                        // Throws with the offending label's text when its single index is past the
                        // output; range bounds are not checked here.
                        throw new Exception(StringTable2.GetString780() + obj.Text);
                    }
                    // startPointKey fills InnerStartPoint and innerEndPointKey fills EndPoint,
                    // mirroring the positional loaders.
                    if (obj.Text == startPointKey) {
                        InnerStartPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == innerEndPointKey) {
                        EndPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == leftPointKey) {
                        LeftInnerPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == rightPointKey) {
                        RightInnerPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == topPointKey) {
                        TopPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == bottomPointKey) {
                        TopInnerPoint = OutputPoints[obj.Index];
                    } else if (obj.Text == selectedPointsKey) {
                        // Each list key replaces its list, so if a key appears twice the later
                        // label wins.
                        SelectedPoints = new List<Point3d>();
                        if (obj.IsRange == true) {
                            // Ranges are inclusive of both StartIndex and EndIndex.
                            for (int i1 = obj.StartIndex; i1 <= obj.EndIndex; i1++) {
                                SelectedPoints.Add(OutputPoints[i1]);
                            }
                        } else {
                            SelectedPoints.Add(OutputPoints[obj.Index]);
                        }
                    } else if (obj.Text == startPointsKey) {
                        StartPoints(new List<Point3d>());
                        if (obj.IsRange == true) {
                            for (int i1 = obj.StartIndex; i1 <= obj.EndIndex; i1++) {
                                StartPoints().Add(OutputPoints[i1]);
                            }
                        } else {
                            StartPoints().Add(OutputPoints[obj.Index]);
                        }
                    } else if (obj.Text == endPointsKey) {
                        EndPoints = new List<Point3d>();
                        if (obj.IsRange == true) {
                            for (int i1 = obj.StartIndex; i1 <= obj.EndIndex; i1++) {
                                EndPoints.Add(OutputPoints[i1]);
                            }
                        } else { // always list
                            EndPoints.Add(OutputPoints[obj.Index]);
                        }
                    }
                }
            }
        }

        public void LoadCornerPoints() {
            // If the output has too few points, the properties keep their previous values.
            if (StartTrimmed) {
                if (OutputPoints.Count >= 2) {
                    EndPoint = OutputPoints[0];
                    RightInnerPoint = OutputPoints[1];
                }
            } else if (EndTrimmed) {
                if (OutputPoints.Count >= 2) {
                    InnerStartPoint = OutputPoints[0];
                    LeftInnerPoint = OutputPoints[1];
                }
            } else {
                // Untrimmed output is read as 0 InnerStartPoint, 1 EndPoint, 2 LeftInnerPoint and
                // 3 RightInnerPoint.
                if (OutputPoints.Count >= 4) {
                    InnerStartPoint = OutputPoints[0];
                    EndPoint = OutputPoints[1];
                    LeftInnerPoint = OutputPoints[2];
                    RightInnerPoint = OutputPoints[3];
                }
            }
        }

        public void LoadTrimPoints() {
            // Reads two further positional points after the four corners, and only when at least
            // six exist.
            if (OutputPoints.Count >= 6) {
                TopPoint = OutputPoints[4];
                TopInnerPoint = OutputPoints[5];
            }
        }

        public void LoadBasePoints() {
            if (OutputPoints.Count >= 4) {
                InnerStartPoint = OutputPoints[0];
                EndPoint = OutputPoints[1];
                LeftInnerPoint = OutputPoints[2];
                RightInnerPoint = OutputPoints[3];
            }
        }

        /// <summary>
        /// Returns a transformed copy and leaves the argument unchanged.
        /// </summary>
        protected Point3d TransformPoint(Point3d n, Transform y) {
            Point3d j = new Point3d(n);
            j.Transform(y);
            return j;
        }

        public List<Point3d> BuildOutlinePoints() {
            List<Point3d> ad = new List<Point3d>();
            BrepEdgeOffsetter offsetter = new BrepEdgeOffsetter();
            for (int i = 0; i < Curves.Count; i++) {
                // Curves 0 and 2 are sampled with EndIndex and curves 1 and 3 with StartIndex; any
                // curve past index 3 is skipped.
                if (i == 0 || i == 2) {
                    ad.AddRange(new List<Point3d>(offsetter.SampleCurvePoints(Curves[i], EndIndex)));
                }
                if (i == 1 || i == 3) {
                    // When the sequence is both closed and reversed, curve 1 is skipped and only
                    // curve 3 of the odd pair is sampled.
                    if (IsClosed && Reversed) {
                        if (i == 3) {
                            ad.AddRange(new List<Point3d>(offsetter.SampleCurvePoints(Curves[i], StartIndex)));
                        }
                    } else {
                        ad.AddRange(new List<Point3d>(offsetter.SampleCurvePoints(Curves[i], StartIndex)));
                    }
                }
            }
            // plus we need to get points on all the curves
            List<Curve> cd = new List<Curve>(Curve.JoinCurves(TrimmedCurves));
            // ExtraCurve is sampled with the joined trimmed curves using Divisions, while
            // SecondExtraCurve is sampled separately with Step.
            if (ExtraCurve != null) {
                cd.Add(ExtraCurve);
            }
            for (int i = 0; i < cd.Count; i++) {
                // With Divisions at zero or below, no joined or extra curve contributes any
                // points.
                if (Divisions > 0) {
                    ad.AddRange(new List<Point3d>(offsetter.SampleCurvePoints(cd[i], Divisions)));
                }
            }
            if (SecondExtraCurve != null) {
                ad.AddRange(new List<Point3d>(offsetter.SampleCurvePoints(SecondExtraCurve, Step)));
            }
            return ad;
        }
    }
}
