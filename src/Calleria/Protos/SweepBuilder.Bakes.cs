/*
 * Builds a swept body from a wing's rib circles and turns it into flat, laid-out pieces for
 * printing. Generate sweeps either every rib (BuildFull) or only the ribs before StationIndex
 * (BuildPartial). It fills Segments, Solids, rails, anchors and stations from a RibBuilder, then
 * interpolates Outlines at the requested percentages. The partial path also lofts panels past the
 * station, writes the new rib points back into Source.Ribs and rejoins the rails, and it is the
 * only path that sets IsComplete. Execute reads that state: BuildSegments pulls Guides onto the
 * segments, unrolls them and sections them into networks, and BuildStrips runs only after a
 * partial build. Generate must therefore run before Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Caching;
using App.Resources;
using Canopy;
using Rhino.Geometry;

namespace App.Surfaces
{
    public partial class SweepBuilder : RibBuilder2
    {
        #region Properties

        /// <summary>
        /// The wing that supplies Ribs, Parameters (rib and seam angles, offsets), section points,
        /// left points and LeadingEdgeCurve to every build step; it is set once by the constructor.
        /// </summary>
        public WingBuilder Source
        {
            get;
            set;
        }

        public List<Curve> Curves
        {
            get;
            set;
        }

        /// <summary>
        /// Stored by the constructor; the sweep path used by SweepRibs is interpolated afresh from
        /// the rib centers rather than read from here.
        /// </summary>
        public Curve Spine
        {
            get;
            set;
        }

        /// <summary>
        /// Replaced several times during a build: first by splitting the guide curve at its points,
        /// then by the builder's GetCurves output, and in a partial build finally by splitting the
        /// joined CapCurve in UpdateRails.
        /// </summary>
        public List<Curve> Rails
        {
            get;
            set;
        } = new List<Curve>();

        /// <summary>
        /// Guide points projected onto the sweep; entry 0 is later overwritten with the larger-X
        /// end of the trimmed last rail, and UpdateRails extends a copy of this list with the
        /// extension's end points.
        /// </summary>
        public List<Point3d> Endpoints { get; internal set; } = new List<Point3d>();

        /// <summary>
        /// Starts as the builder's intersections; after a partial build it holds Endpoints plus the
        /// extension end points. BuildSegments hands these to each segment as start points.
        /// </summary>
        public List<Point3d> Anchors
        {
            get;
            private set;
        } = new List<Point3d>();

        /// <summary>
        /// Source left points snapped to the nearest solid by ProjectLeftPoints; BuildSegments
        /// assigns them to segments as selected points.
        /// </summary>
        public List<Point3d> SamplePoints { get; private set; }

        public double Tolerance { get; private set; }

        public double Spacing { get; private set; }

        public int StepCount { get; private set; }

        public int Start { get; private set; }

        public int Station { get; private set; }

        public double Length { get; private set; }

        /// <summary>
        /// Profiles produced by the RibBuilder; their InputBreps are copied into Solids in the same
        /// order, so Solids[i] matches Segments[i] for every i below Segments.Count.
        /// </summary>
        public List<SectionProfile> Segments
        {
            get;
            private set;
        } = new List<SectionProfile>();

        /// <summary>
        /// Percent values: BuildOutlines uses only those strictly between 0 and 100, and
        /// BuildSegments counts the positive ones to size the panel set.
        /// </summary>
        public List<double> Percentages
        {
            get;
            set;
        } = new List<double>();

        /// <summary>
        /// Passed alongside Percentages to BrepSectioner.BuildPanels; the other partial sets it
        /// through Thickness.
        /// </summary>
        public List<double> Offsets
        {
            get;
            set;
        } = new List<double>();


        /// <summary>
        /// A copy of the swept brep; BuildOutlines snaps outline points onto it and falls back to
        /// joining Solids when it is null.
        /// </summary>
        public Brep SectionBrep
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the segment breps first, then in a partial build the extension lofts appended
        /// after them; ReplaceEndSegment swaps the last segment entry before the lofts are added.
        /// </summary>
        public List<Brep> Solids
        {
            get;
            set;
        } = new List<Brep>();

        /// <summary>
        /// One interpolated curve per usable percentage, rebuilt on every Generate.
        /// </summary>
        public List<Curve> Outlines
        {
            get;
            private set;
        } = new List<Curve>();

        /// <summary>
        /// Taken from the builder's Profile; in a partial build UpdateRails moves one end to the
        /// first node's start point and joins it with a polyline through the node start points.
        /// </summary>
        public Curve LeftRail { get; internal set; }
        /// <summary>
        /// Taken from the builder's Rail; UpdateRails extends it the same way through the node mid
        /// points.
        /// </summary>
        public Curve RightRail { get; internal set; }
        /// <summary>
        /// Taken from GetCurves; UpdateRails extends it through the node end points and re-splits
        /// Rails from it.
        /// </summary>
        public Curve CapCurve { get; internal set; }
        /// <summary>
        /// The getter returns the stored list itself, so callers share it; the internal overload
        /// replaces it with the copy made at the end of each build.
        /// </summary>
        private List<CircleSectionComponent> stations = new List<CircleSectionComponent>(); public List<CircleSectionComponent> Stations() => stations; internal void Stations(List<CircleSectionComponent> e) => stations = e;
        /// <summary>
        /// The builder's Joints list as produced by the last build.
        /// </summary>
        public List<CircleSectionComponent> Frames { get; set; }

        /// <summary>
        /// Width and Height are handed to the RibBuilder as StartParameter and EndParameter before
        /// it builds.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Number of leading ribs swept in a partial build; it is also the first Source rib index
        /// used for the extension. Generate treats 0, negatives and values equal to the rib count
        /// as a full build.
        /// </summary>
        public int StationIndex { get; set; }
        
        /// <summary>
        /// Curves pulled onto face 0 of each segment in BuildSegments; the other partial sets them
        /// through SetCurves.
        /// </summary>
        public List<Curve> Guides { get; set; } = new List<Curve>();
        private bool isLooped; public void IsLooped(bool e) => isLooped = e;
        /// <summary>
        /// Set only by BuildPartial and never reset here; Execute skips BuildStrips while it is
        /// false.
        /// </summary>
        public bool IsComplete { get; private set; }
        /// <summary>
        /// The oriented drivers of the extension: two rebuilt from the builder's last sections, the
        /// Source ribs past the station, and the appended end rib. BuildStrips draws lines between
        /// consecutive entries.
        /// </summary>
        public List<CircleCurveDriver> Nodes { get; private set; } = new List<CircleCurveDriver>();
        /// <summary>
        /// Copies of the lofts between consecutive Nodes. BuildStrips needs exactly one panel per
        /// node pair, which holds when each loft call yields a single brep.
        /// </summary>
        public List<Brep> Panels { get; private set; } = new List<Brep>();

        /// <summary>
        /// Margin and Depth are passed to BrepSectioner.ProcessSlice in BuildSegments.
        /// </summary>
        public double Margin { get; set; }
        public double Depth { get; set; }

        #endregion

        /// <summary>
        /// Only stores its inputs; nothing is computed until Generate is called.
        /// </summary>
        public SweepBuilder(WingBuilder source, Curve spine, int stationIndex)
        {
            Source = source;
            Spine = spine;
            StationIndex = stationIndex;
        }

        #region Methods

        /// <summary>
        /// Example with 10 ribs: StationIndex 4 sweeps ribs 0 to 3 and extends past them, while
        /// StationIndex 0 or 10 sweeps all ten. Outlines are rebuilt after either path because they
        /// depend on SectionBrep and Solids.
        /// </summary>
        public void Generate()
        {
            if (StationIndex > 0 && StationIndex != Source.Ribs.Count)
            {
                BuildPartial();
            }
            else
            {
                BuildFull();
            }
            BuildOutlines();
        }

        /// <summary>
        /// For each percentage p, each rib k yields the point at its seam angle plus 360 * p / 100
        /// degrees. For example, seam angle 30 and p = 25 give 120. The point is snapped to the
        /// swept body when one exists, and the points are interpolated with degree 3 and chord
        /// knots.
        /// </summary>
        void BuildOutlines()
        {
            Outlines.Clear();
            var ribs = Source.Ribs;
            var angles = Source.Parameters.SeamAngles;
            // With fewer than two ribs no outline can be interpolated; Outlines was already
            // cleared, so it stays empty.
            if (ribs == null || ribs.Count < 2)
            {
                return;
            }
            // Taking the minimum keeps angles[k] in range when SeamAngles is shorter than Ribs.
            var count = System.Math.Min(ribs.Count, angles.Count);
            var joined = SectionBrep;
            // In a partial build SectionBrep is set, so the join is only a fallback; only the
            // first joined piece (tolerance 0.1) is used for snapping.
            if (joined == null && Solids.Count > 0)
            {
                var joinedBreps = Brep.JoinBreps(Solids, 0.1);
                if (joinedBreps != null && joinedBreps.Length > 0)
                {
                    joined = joinedBreps[0];
                }
            }
            foreach (var i in Percentages)
            {
                // At 0 and 100 the added angle is 0 or 360 degrees, which both land back on the
                // seam itself.
                if (i <= 0 || i >= 100)
                {
                    continue;
                }
                var fraction = i / 100;
                List<Point3d> points = new List<Point3d>();
                for (int k = 0; k < count; k++)
                {
                    // Ribs without a path are skipped, so an outline may have fewer points than
                    // count.
                    if (ribs[k].Path == null)
                    {
                        continue;
                    }
                    var angle = angles[k] + 360 * fraction;
                    var pt = ribs[k].GetPointAtAngle(angle);
                    if (joined != null)
                    {
                        pt = joined.ClosestPoint(pt);
                    }
                    points.Add(pt);
                }
                // Interpolation needs at least two points; otherwise that percentage produces no
                // outline.
                if (points.Count < 2)
                {
                    continue;
                }
                Outlines.Add(Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord));
            }
        }

        /// <summary>
        /// IsComplete is set first so Execute will later run BuildStrips. The steps run in a fixed
        /// order: sweep the leading ribs, project the guide and rail points, let RibBuilder make
        /// the segments, trim the last rail, extend past the station, then project the left points
        /// onto the final Solids.
        /// </summary>
        void BuildPartial()
        {
            IsComplete = true;
            List<CircleCurveDriver> order = new List<CircleCurveDriver>(Source.Ribs);
            var ribCount = order.Count;
            var firstIndex = 0;
            // Indices 0 to StationIndex - 1 are taken. The range check drops any index past the
            // rib count, which Generate already prevents by calling this only when StationIndex is
            // below Ribs.Count.
            var lastIndex = StationIndex - 1;
            List<CircleCurveDriver> ribs = new List<CircleCurveDriver>();
            for (int s = firstIndex; s <= lastIndex; s++)
            {
                if (s >= 0 && s < ribCount)
                {
                    ribs.Add(order[s]);
                }
            }
            Curve path;
            Brep sweep;
            SweepRibs(ribs, out path, out sweep);
            SectionBrep = sweep.DuplicateBrep();
            List<Point3d> guidePoints, leftPoints, rightPoints;
            // Only the first StationIndex section points and ribs are projected, matching the ribs
            // that were swept.
            ProjectPointsToStation(sweep, out guidePoints, out leftPoints, out rightPoints);
            Endpoints = guidePoints;
            // Degree-5 chord interpolation; these curves become the builder's guide, left and
            // right inputs.
            Curve guideCurve = Curve.CreateInterpolatedCurve(guidePoints, 5, CurveKnotStyle.Chord);
            Curve leftCurve = Curve.CreateInterpolatedCurve(leftPoints, 5, CurveKnotStyle.Chord);
            Curve rightCurve = Curve.CreateInterpolatedCurve(rightPoints, 5, CurveKnotStyle.Chord);
            // Provisional rails from splitting the guide curve; they are replaced by GetCurves
            // further down.
            Rails = new List<Curve>(SplitAndSort(guideCurve, guidePoints));
            // After these reversals both side curves run from larger X to smaller X, giving the
            // builder a consistent direction.
            if (rightCurve.PointAtStart.X < rightCurve.PointAtEnd.X)
            {
                rightCurve.Reverse();
            }
            if (leftCurve.PointAtStart.X < leftCurve.PointAtEnd.X)
            {
                leftCurve.Reverse();
            }

            RibBuilder builder = new RibBuilder(ribs, path, guideCurve, leftCurve, rightCurve);
            // Focus ends on whichever end of the leading edge has the larger X; the start is kept
            // on a tie.
            builder.Focus = Source.LeadingEdgeCurve.PointAtStart;
            builder.StartParameter = Width;
            builder.EndParameter = Height;

            if (Source.LeadingEdgeCurve.PointAtEnd.X > Source.LeadingEdgeCurve.PointAtStart.X)
            {
                builder.Focus = Source.LeadingEdgeCurve.PointAtEnd;
            }
            builder.Build();
            Segments = builder.Segments;
            Anchors = new List<Point3d>(builder.Intersections);
            LeftRail = builder.Profile;
            RightRail = builder.Rail;
            // Reset so the segment breps occupy the first Segments.Count slots of Solids.
            Solids = new List<Brep>();

            var capCurve = builder.GetCurves(out var rails);
            CapCurve = capCurve;
            Rails = rails;
            for (int i = 0; i < Segments.Count; i++)
            {
                Solids.Add(Segments[i].InputBrep);
            }
            if (Rails.Count > 0)
            {
                // The last rail is trimmed to the builder's profile. Endpoints[0] then takes that
                // rail's larger-X end (its end point on a tie), so the first guide point sits on
                // the trimmed rail.
                Rails[Rails.Count - 1] = builder.TrimToProfile(Rails[Rails.Count - 1]);
                if (Endpoints.Count > 0)
                {
                    var lastRail = Rails[Rails.Count - 1].DuplicateCurve();
                    Endpoints[0] = lastRail.PointAtEnd;
                    if (lastRail.PointAtStart.X > lastRail.PointAtEnd.X)
                    {
                        Endpoints[0] = lastRail.PointAtStart;
                    }
                }
            }
            // A copy of the builder's sections is stored; later edits to the builder list do not
            // reach Stations.
            Stations(new List<CircleSectionComponent>(builder.Sections));
            Frames = builder.Joints;
            // Must run after Solids holds the segments, because ReplaceEndSegment overwrites the
            // last one. It must also run before ProjectLeftPoints, so that the sample points can
            // land on the extension panels.
            ExtendBeyondStation(builder, ribs.Count);
            SamplePoints = ProjectLeftPoints();
        }

        /// <summary>
        /// Copies one section's geometry into a new driver. The mapping crosses names:
        /// StartDirection goes to Offset, EndDirection to Displacement, EndOffset to Tangent,
        /// StartOffset to Direction, and Radius to SetAngle. The path is duplicated so the driver
        /// does not share the section's curve.
        /// </summary>
        CircleCurveDriver ToDriver(CircleSectionComponent section)
        {
            CircleCurveDriver driver = new CircleCurveDriver();
            driver.SetStartPoint(section.StartPoint);
            driver.SetFarPoint(section.EndPoint);
            driver.SetAngle(section.Radius);
            driver.BaseCircle = section.Circle;
            driver.Offset = new Vector3d(section.StartDirection);
            driver.Displacement = new Vector3d(section.EndDirection);
            driver.Tangent = new Vector3d(section.EndOffset);
            driver.Direction = new Vector3d(section.StartOffset);
            driver.SetLocked(section.ForceClosed);
            driver.SetMirrored(section.ReverseStart);
            driver.SetAligned(section.ReverseEnd);
            if (section.InputCurve != null)
            {
                driver.Path = section.InputCurve.DuplicateCurve();
            }
            driver.SetEndPoint(section.SeamPoint);
            driver.SetMidPoint(section.ProjectedStart);
            return driver;
        }

        /// <summary>
        /// Example with 10 ribs and StationIndex 4: the list becomes the drivers from the
        /// second-last and last builder sections followed by ribs 4 to 9, which is 8 drivers, and
        /// PrepareRibs appends an end rib to give 9.
        /// </summary>
        void ExtendBeyondStation(RibBuilder builder, int builtCount)
        {
            // Two builder sections are needed to make the two leading drivers.
            if (builder.Sections.Count < 2)
            {
                return;
            }
            List<CircleCurveDriver> ribs = new List<CircleCurveDriver>();
            for (int i = StationIndex; i < Source.Ribs.Count; i++)
            {
                ribs.Add(Source.Ribs[i]);
            }
            var lastDriver = ToDriver(builder.Sections[builder.Sections.Count - 1]);
            var previousDriver = ToDriver(builder.Sections[builder.Sections.Count - 2]);
            ribs.Insert(0, lastDriver);
            ribs.Insert(0, previousDriver);
            if (ribs.Count == 0)
            {
                return;
            }
            // Appends the end rib and orients the whole list; the result, not ribs, is used from
            // here on.
            var orientedRibs = PrepareRibs(ribs);
            Nodes = new List<CircleCurveDriver>();
            for (int i = 0; i < orientedRibs.Count; i++)
            {
                Nodes.Add(orientedRibs[i]);
            }

            var ribAngles = new List<double>();
            var seamAngles = new List<double>();
            // Collects parameters from index StationIndex - 1 onward, so oriented rib k gets
            // RibAngles[StationIndex - 1 + k]. With the example above that is 7 values, and the
            // last two oriented ribs get no angle.
            for (int m = StationIndex - 1; m < Source.Ribs.Count; m++)
            {
                ribAngles.Add(Source.Parameters.RibAngles[m]);
                seamAngles.Add(Source.Parameters.SeamAngles[m]);
            }
            for (int k = 0; k < orientedRibs.Count; k++)
            {
                // Each rib is snapped to its plane, then placed at its rib angle, then at its seam
                // angle; the seam placement comes last.
                orientedRibs[k].SnapPointToPlane();
                if (k < ribAngles.Count)
                {
                    orientedRibs[k].PlaceAtAngle(ribAngles[k]);
                }
                if (k < seamAngles.Count)
                {
                    orientedRibs[k].PlaceAtAngleAndNext(seamAngles[k]);
                }
            }
            for (int i = 0; i < orientedRibs.Count; i++)
            {
                // Oriented rib i is written back to Source rib StationIndex + i - 1; with
                // StationIndex 4, i = 1 maps to rib 4 and i = 6 to rib 9. Entry 0 and entries past
                // the last rib are skipped. This changes the shared wing, so later reads of
                // Source.Ribs see the moved points.
                var ribIndex = StationIndex + i - 1;
                if (ribIndex < StationIndex || ribIndex >= Source.Ribs.Count)
                {
                    continue;
                }
                Source.Ribs[ribIndex].SetStartPoint(orientedRibs[i].GetStartPoint());
                Source.Ribs[ribIndex].SetEndPoint(orientedRibs[i].GetEndPoint());
                Source.Ribs[ribIndex].SetMidPoint(orientedRibs[i].GetMidPoint());
            }

            for (int i = 0; i < orientedRibs.Count; i++)
            {
                // Paths are rebuilt only after every point has been placed, so the lofts follow
                // the final points.
                orientedRibs[i].RebuildPath(true);
            }
            // N oriented ribs give N - 1 loft pairs; Panels receives copies while Solids receives
            // the lofts themselves.
            var lofts = LoftRibs(orientedRibs);
            for (int s = 0; s < lofts.Count; s++)
            {
                Panels.Add(lofts[s].DuplicateBrep());
            }
            if (orientedRibs.Count > 0)
            {
                // Runs before the lofts are appended, so Solids.Count - 1 still points at the last
                // segment.
                ReplaceEndSegment(builder, orientedRibs[0]);
            }
            Solids.AddRange(lofts);
            UpdateRails(orientedRibs);
        }

        /// <summary>
        /// Rebuilds the last segment between the second-last section and the first oriented rib,
        /// keeping Solids and builder.Segments in step. A null result leaves both unchanged.
        /// </summary>
        void ReplaceEndSegment(RibBuilder builder, CircleCurveDriver endRib)
        {
            CircleSectionComponent section = builder.Sections[builder.Sections.Count - 2];
            var endSegment = builder.BuildEndSegment(section, endRib);
            if (endSegment != null)
            {
                Solids[Solids.Count - 1] = endSegment.InputBrep;
                builder.Segments[builder.Segments.Count - 1] = endSegment;
            }
        }

        /// <summary>
        /// Returns every solid except the last, followed by lofts between the second-last section's
        /// curve and endRib's path. A direction mismatch reverses the section's own InputCurve
        /// object, because the list holds that curve rather than a copy.
        /// </summary>
        List<Brep> LoftWithEndSection(RibBuilder builder, CircleCurveDriver endRib)
        {
            List<Brep> result = new List<Brep>();

            for (int k = 0; k < Solids.Count - 1; k++)
            {
                result.Add(Solids[k]);
            }

            if (builder.Sections.Count > 1)
            {
                CircleSectionComponent section = builder.Sections[builder.Sections.Count - 2];
                List<Curve> loftCurves = new List<Curve>();
                loftCurves.Add(section.InputCurve);
                loftCurves.Add(endRib.Path);
                if (!Curve.DoDirectionsMatch(loftCurves[0], loftCurves[1]))
                {
                    loftCurves[0].Reverse();
                }
                var lofts = Brep.CreateFromLoftRebuild(loftCurves,
                                                        Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50);
                if (lofts != null)
                {
                    foreach (var i in lofts)
                    {
                        if (i == null)
                        {
                            continue;
                        }
                        i.Repair(0.1);
                        result.Add(i);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Both helpers read order before the end rib exists, and ribsCopy is a snapshot taken
        /// before the append; the caller's list is changed because the end rib is added to it.
        /// </summary>
        List<CircleCurveDriver> PrepareRibs(List<CircleCurveDriver> order)
        {
            List<Point3d> extendedPoints = ExtendPoints(order);
            List<double> widths = GetRibWidths(order);

            var ribsCopy = new List<CircleCurveDriver>(order);
            CircleCurveDriver endRib = this.CreateEndRib(order, extendedPoints, widths, ribsCopy);
            order.Add(endRib);

            return OrientRibs(order, false);
        }
        
        /// <summary>
        /// Lofts each consecutive pair of paths, rebuilt to 50 points, unclosed and of normal type.
        /// If the directions differ the first path object is reversed in place. A pair can
        /// contribute zero or several breps, which shifts the pairing between Panels and Nodes.
        /// </summary>
        List<Brep> LoftRibs(List<CircleCurveDriver> order)
        {
            List<Brep> re = new List<Brep>();
            for (int s = 0; s < order.Count - 1; s++)
            {
                List<Curve> loftCurves = new List<Curve>();
                loftCurves.Add(order[s].Path);
                loftCurves.Add(order[s + 1].Path);
                if (!Curve.DoDirectionsMatch(loftCurves[0], loftCurves[1]))
                {
                    loftCurves[0].Reverse();
                }
                var lofts = Brep.CreateFromLoftRebuild(loftCurves,
                                                        Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50);
                if (lofts != null)
                {
                    foreach (var i in lofts)
                    {
                        if (i == null)
                            continue;
                        i.Repair(0.1); // will fix invalid lofts
                        re.Add(i);
                    }
                }
            }
            return re;
        }

        /// <summary>
        /// Each rail is converted to NURBS, and its control point nearer the matching point of the
        /// first node is moved onto it: start point for LeftRail, mid point for RightRail, end
        /// point for CapCurve. Each rail is then joined at tolerance 0.1 with a polyline through
        /// all the nodes' matching points.
        /// </summary>
        void UpdateRails(List<CircleCurveDriver> order)
        {
            if (order.Count == 0)
            {
                return;
            }
            List<Point3d> endPoints = new List<Point3d>();
            List<Point3d> startPoints = new List<Point3d>();
            List<Point3d> midPoints = new List<Point3d>();
            for (int k = 0; k < order.Count; k++)
            {
                endPoints.Add(order[k].GetEndPoint());
                startPoints.Add(order[k].GetStartPoint());
                midPoints.Add(order[k].GetMidPoint());
            }
            // A polyline needs at least two points, so a single node leaves the rails untouched.
            if (endPoints.Count <= 1)
            {
                return;
            }
            var leftRail = LeftRail;
            if (leftRail != null)
            {
                var da = leftRail.ToNurbsCurve();
                if (da != null)
                {
                    if (da.Points.Count > 0)
                    {
                        var target = startPoints[0];
                        var startDistance = da.PointAtStart.DistanceTo(target);
                        // The nearer end is moved, so the rail touches the polyline's first vertex
                        // before joining; the start end wins a tie.
                        if (da.PointAtEnd.DistanceTo(target) < startDistance)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, target);
                        }
                        else
                        {
                            da.Points.SetPoint(0, target);
                        }
                        LeftRail = da;
                    }
                }
            }
            var bottom = RightRail;
            if (bottom != null)
            {
                var da = bottom.ToNurbsCurve();
                if (da != null)
                {
                    if (da.Points.Count > 0)
                    {
                        var target = midPoints[0];
                        var startDistance = da.PointAtStart.DistanceTo(target);
                        if (da.PointAtEnd.DistanceTo(target) < startDistance)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, target);
                        }
                        else
                        {
                            da.Points.SetPoint(0, target);
                        }
                        RightRail = da;
                    }
                }
            }
            var top = CapCurve;
            if (top != null)
            {
                var da = top.ToNurbsCurve();
                if (da != null)
                {
                    if (da.Points.Count > 0)
                    {
                        var target = endPoints[0];
                        var startDistance = da.PointAtStart.DistanceTo(target);
                        if (da.PointAtEnd.DistanceTo(target) < startDistance)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, target);
                        }
                        else
                        {
                            da.Points.SetPoint(0, target);
                        }
                        CapCurve = da;
                    }
                }
            }

            Polyline startPolyline = new Polyline(startPoints);
            Polyline midPolyline = new Polyline(midPoints);
            Polyline endPolyline = new Polyline(endPoints);
            var startNurbs = startPolyline.ToNurbsCurve();
            var midNurbs = midPolyline.ToNurbsCurve();
            var endNurbs = endPolyline.ToNurbsCurve();
            var lines = new List<Curve>(new Curve[] { LeftRail, startNurbs });
            var midLines = new List<Curve>(new Curve[] { RightRail, midNurbs });
            var endLines = new List<Curve>();
            endLines.Add(CapCurve);
            endLines.Add(endNurbs);
            var joinedLeft = Curve.JoinCurves(lines, 0.1);
            var joinedRight = Curve.JoinCurves(midLines, 0.1);
            var joinedCap = Curve.JoinCurves(endLines, 0.1);
            // JoinCurves may return several pieces; only the first is kept, and an empty result
            // leaves the NURBS-edited rail in place.
            if (joinedLeft.Length > 0)
            {
                LeftRail = joinedLeft[0];
            }
            if (joinedRight.Length > 0)
            {
                RightRail = joinedRight[0];
            }
            if (joinedCap.Length > 0)
            {
                CapCurve = joinedCap[0];
                // Node end point 0 is skipped, so it is not added to the guide points. Example: 4
                // Endpoints and 9 nodes give 12 points, and SplitAndSort cuts the cap at the 10
                // inner ones.
                var dat = new List<Point3d>(Endpoints);
                for (int i = 1; i < endPoints.Count; i++)
                {
                    dat.Add(endPoints[i]);
                }
                Rails = new List<Curve>(SplitAndSort(CapCurve, dat));
                Anchors = new List<Point3d>(dat);
            }
        }

        #region Printing

        
        /// <summary>
        /// Same sequence as BuildPartial but over every rib and every projected point, with no
        /// extension and no change to IsComplete, so Execute will not build strips afterwards.
        /// </summary>
        void BuildFull()
        {
            List<CircleCurveDriver> ribs = new List<CircleCurveDriver>(Source.Ribs);
            Curve crv;
            Brep brep;
            SweepRibs(ribs, out crv, out brep);
            SectionBrep = brep.DuplicateBrep();
            List<Point3d> guidePoints, leftPoints, rightPoints;
            ProjectAllPoints(brep, out guidePoints, out leftPoints, out rightPoints);
            Endpoints = guidePoints;
            
            Curve p1;
            Curve p2;
            Curve p3;
            p1 = Curve.CreateInterpolatedCurve(guidePoints, 5, CurveKnotStyle.Chord);
            p2 = Curve.CreateInterpolatedCurve(leftPoints, 5, CurveKnotStyle.Chord);
            p3 = Curve.CreateInterpolatedCurve(rightPoints, 5, CurveKnotStyle.Chord);
            Rails = new List<Curve>(SplitAndSort(p1, guidePoints));
            if (p3.PointAtStart.X < p3.PointAtEnd.X)
            {
                p3.Reverse();
            }
            if (p2.PointAtStart.X < p2.PointAtEnd.X)
            {
                p2.Reverse();
            }

            RibBuilder builder = new RibBuilder(ribs, crv, p1, p2, p3);
            builder.Focus = Source.LeadingEdgeCurve.PointAtStart;
            builder.StartParameter = Width;
            builder.EndParameter = Height;

            if (Source.LeadingEdgeCurve.PointAtEnd.X > Source.LeadingEdgeCurve.PointAtStart.X)
            {
                builder.Focus = Source.LeadingEdgeCurve.PointAtEnd;
            }
            builder.Build();
            Segments = builder.Segments;
            Anchors = new List<Point3d>(builder.Intersections);
            LeftRail = builder.Profile;
            RightRail = builder.Rail;
            Solids = new List<Brep>();

            Curve capCurve = builder.GetCurves(out var rails);
            CapCurve = capCurve;
            Rails = rails;
            for (int i = 0; i < Segments.Count; i++)
            {
                Solids.Add(Segments[i].InputBrep);
            }
            if (Rails.Count > 0)
            {
                Rails[Rails.Count - 1] = builder.TrimToProfile(Rails[Rails.Count - 1]);
                if (Endpoints.Count > 0)
                {
                    var lastRail = Rails[Rails.Count - 1].DuplicateCurve();
                    Endpoints[0] = lastRail.PointAtEnd;
                    if (lastRail.PointAtStart.X > lastRail.PointAtEnd.X)
                    {
                        Endpoints[0] = lastRail.PointAtStart;
                    }
                }
            }
            Stations(new List<CircleSectionComponent>(builder.Sections));
            Frames = builder.Joints;
            SamplePoints = ProjectLeftPoints();
        }

        /// <summary>
        /// Produces one guide point per Source section point and one left and one right point per
        /// rib. All three lists stay empty when the brep is null or has no faces.
        /// </summary>
        void ProjectAllPoints(Brep brep, out List<Point3d> guidePoints, out List<Point3d> leftPoints, out List<Point3d> rightPoints)
        {
            guidePoints = new List<Point3d>();
            leftPoints = new List<Point3d>();
            rightPoints = new List<Point3d>();
            if (brep == null || brep.Faces.Count <= 0)
            {
                return;
            }
            for (int k = 0; k < Source.GetSectionPoints().Count; k++)
            {
                var guidePoint = brep.ClosestPoint(Source.GetSectionPoints()[k]);
                guidePoints.Add(guidePoint);
            }
            for (int k = 0; k < Source.Ribs.Count; k++)
            {
                var leftPoint = brep.ClosestPoint(Source.Ribs[k].GetStartPoint());
                leftPoints.Add(leftPoint);
                var rightPoint = brep.ClosestPoint(Source.Ribs[k].GetMidPoint());
                rightPoints.Add(rightPoint);
            }
        }

        /// <summary>
        /// Same as ProjectAllPoints but capped at StationIndex entries for both the section points
        /// and the ribs.
        /// </summary>
        void ProjectPointsToStation(Brep brep, out List<Point3d> guidePoints, out List<Point3d> leftPoints, out List<Point3d> rightPoints)
        {
            guidePoints = new List<Point3d>();
            leftPoints = new List<Point3d>();
            rightPoints = new List<Point3d>();
            if (brep == null || brep.Faces.Count <= 0)
            {
                return;
            }
            for (int k = 0; k < Math.Min(StationIndex, Source.GetSectionPoints().Count); k++)
            {
                var guidePoint = brep.ClosestPoint(Source.GetSectionPoints()[k]);
                guidePoints.Add(guidePoint);
            }
            for (int k = 0; k < Math.Min(StationIndex, Source.Ribs.Count); k++)
            {
                var leftPoint = brep.ClosestPoint(Source.Ribs[k].GetStartPoint());
                leftPoints.Add(leftPoint);
                var rightPoint = brep.ClosestPoint(Source.Ribs[k].GetMidPoint());
                rightPoints.Add(rightPoint);
            }
        }

        /// <summary>
        /// Each rib's center is fitted and projected, then a degree-5 path is interpolated through
        /// the centers. Every section is a circle of the rib's base radius in the plane normal to
        /// the path at that center, with its seam moved to the rib's mid point. Only the first
        /// sweep result is returned.
        /// </summary>
        void SweepRibs(List<CircleCurveDriver> ribs, out Curve crv, out Brep brep)
        {
            List<Point3d> centers = new List<Point3d>();
            List<Curve> sections = new List<Curve>();
            List<Circle> circles = new List<Circle>();
            for (int i = 0; i < ribs.Count; i++)
            {
                ribs[i].FitCenterFromEllipse();
                centers.Add(ribs[i].GetProjectedPoint());
            }
            crv = Curve.CreateInterpolatedCurve(centers, 5, CurveKnotStyle.Chord);
            for (int i = 0; i < ribs.Count; i++)
            {
                var center = ribs[i].GetProjectedPoint();
                crv.ClosestPoint(center, out var parameter);
                var tangent = crv.TangentAt(parameter);
                // The plane normal is the path tangent at the closest parameter, so each circle
                // stands square to the path.
                var circle = new Circle(new Plane(center, tangent), center, ribs[i].BaseCircle.Radius);
                Curve section = circle.ToNurbsCurve();
                section = SeamCurveAt(section, ribs[i].GetMidPoint());
                sections.Add(section);
                circles.Add(circle);
            }
            // The sweep is unclosed with tolerance 0.01. An empty result triggers one retry with
            // each section rebuilt to 50 control points at its own degree.
            var sweeps = Brep.CreateFromSweep(crv, sections, false, 0.01);
            if (sweeps.Length == 0)
            {
                for (int k = 0; k < sections.Count; k++)
                {
                    sections[k] = sections[k].Rebuild(50, sections[k].Degree, true);
                }
                sweeps = Brep.CreateFromSweep(crv, sections, false, 0.01);
            }
            // After the second failure the path, sections and their start points are drawn for
            // inspection, and brep is returned as null.
            if (sweeps.Length == 0)
            {
                CurveHelper.DrawCurve(System.Drawing.Color.Orange, crv, StringTable2.GetString102());
                DrawBreps(System.Drawing.Color.White, sections, StringTable2.GetString102());
                for (int k = 0; k < sections.Count; k++)
                {
                    DrawPoint(System.Drawing.Color.Blue, sections[k].PointAtStart, StringTable2.GetString102());
                }
                brep = null;
            }
            else
            {
                if (sweeps[0] != null)
                {
                    brep = sweeps[0].DuplicateBrep();
                }
                else
                {
                    brep = null;
                }
            }
        }

        /// <summary>
        /// Needs more than two points: the first and last are dropped and the curve is split at the
        /// rest. Pieces are then ordered by the distance of their starts from the curve end with
        /// the smaller X. For example, 5 points give 3 split points and up to 4 pieces. Fewer than
        /// 3 points give an empty list.
        /// </summary>
        List<Curve> SplitAndSort(Curve curve, List<Point3d> points)
        {
            List<Curve> result = new List<Curve>();
            if (points.Count > 2)
            {
                var innerPoints = new List<Point3d>(points);
                innerPoints.RemoveAt(0);
                innerPoints.RemoveAt(innerPoints.Count - 1);
                var pieces = new List<Curve>(CurveHelper.SplitCurveByParameters(curve, innerPoints));
                var start = curve.PointAtStart;
                if (curve.PointAtEnd.X < curve.PointAtStart.X)
                {
                    start = curve.PointAtEnd;
                }
                pieces.Sort((a, b) =>
                {
                    var aStart = a.PointAtStart;
                    var distance = aStart.DistanceTo(start);
                    return distance.CompareTo(b.PointAtStart.DistanceTo(start));
                });
                result = new List<Curve>(pieces);
            }
            return result;
        }

        /// <summary>
        /// Moves the closed curve's seam to the point nearest the given point, searching within a
        /// distance of 300. The seam change is applied to the input curve and again to a duplicate.
        /// The returned curve is that duplicate rebuilt to 80 points at the same degree, so the
        /// caller's curve is also altered. A null curve returns null.
        /// </summary>
        public Curve SeamCurveAt(Curve curve, Point3d point)
        {
            var s = curve;
            if (s != null)
            {
                double parameter;
                s.ClosestPoint(point, out parameter, 300);
                Point3d seamPoint = s.PointAt(parameter);
                s.ChangeClosedCurveSeam(parameter);
                s.SetStartPoint(seamPoint);
                var copy = s.DuplicateCurve();
                copy.ChangeClosedCurveSeam(parameter);
                copy.SetStartPoint(seamPoint);
                s = copy;
                s = s.Rebuild(80, s.Degree, true);
                return s;
            }
            return null;
        }

        /// <summary>
        /// Each point goes to the segment whose InputBrep has the nearest closest point; on equal
        /// distance the lower index wins because only a strictly smaller distance replaces it.
        /// Points are grouped per segment in input order and added under selectedPointsKey. With no
        /// segments every point is dropped.
        /// </summary>
        void AssignSelectedPoints(List<SectionProfile> boats, List<Point3d> mmia)
        {
            if (mmia == null || mmia.Count == 0)
            {
                return;
            }
            Dictionary<int, List<Point3d>> pointsByProfile = new Dictionary<int, List<Point3d>>();
            for (int m = 0; m < mmia.Count; m++)
            {
                double mina = double.MaxValue;
                int indx = -1;
                Point3d cp = Point3d.Unset;
                for (int j = 0; j < boats.Count; j++)
                {
                    var rap = boats[j].InputBrep.ClosestPoint(mmia[m]);
                    var dist = rap.DistanceTo(mmia[m]);
                    if (dist >= mina)
                    {
                        continue;
                    }

                    mina = dist;
                    indx = j;
                    cp = rap;
                }
                if (indx < 0)
                {
                    continue;
                }
                if (!pointsByProfile.ContainsKey(indx))
                {
                    pointsByProfile[indx] = new List<Point3d>();
                }
                pointsByProfile[indx].Add(cp);
            }
            foreach (var pair in pointsByProfile)
            {
                boats[pair.Key].AddPoints(pair.Value, boats[pair.Key].selectedPointsKey);
            }
        }

        /// <summary>
        /// Same nearest-segment grouping as AssignSelectedPoints, but the points are stored under
        /// startPointsKey.
        /// </summary>
        void AssignStartPoints(List<SectionProfile> boats, List<Point3d> mmia)
        {
            if (mmia == null || mmia.Count == 0)
            {
                return;
            }
            Dictionary<int, List<Point3d>> pointsByProfile = new Dictionary<int, List<Point3d>>();
            for (int m = 0; m < mmia.Count; m++)
            {
                double mina = double.MaxValue;
                int indx = -1;
                Point3d cp = Point3d.Unset;
                for (int j = 0; j < boats.Count; j++)
                {
                    var rap = boats[j].InputBrep.ClosestPoint(mmia[m]);
                    var dist = rap.DistanceTo(mmia[m]);
                    if (dist >= mina)
                    {
                        continue;
                    }

                    mina = dist;
                    indx = j;
                    cp = rap;
                }
                if (indx < 0)
                {
                    continue;
                }
                if (!pointsByProfile.ContainsKey(indx))
                {
                    pointsByProfile[indx] = new List<Point3d>();
                }
                pointsByProfile[indx].Add(cp);
            }
            foreach (var pair in pointsByProfile)
            {
                boats[pair.Key].AddPoints(pair.Value, boats[pair.Key].startPointsKey);
            }
        }

        /// <summary>
        /// Each Source left point is replaced by its closest point on the nearest solid. Points are
        /// dropped when Solids is empty, so the result can be shorter than the source list.
        /// </summary>
        List<Point3d> ProjectLeftPoints()
        {
            List<Point3d> re = new List<Point3d>();
            if (Source.GetLeftPoints() == null || Source.GetLeftPoints().Count == 0)
            {
                return re;
            }
            for (int j = 0; j < Source.GetLeftPoints().Count; j++)
            {
                Point3d e = Source.GetLeftPoints()[j];
                Point3d cp = Point3d.Unset;
                var minDistance = double.MaxValue;  
                for (int i = 0; i < Solids.Count; i++)
                {
                    Point3d r = Solids[i].ClosestPoint(e);
                    var distance = r.DistanceTo(e);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        cp = r;
                    }
                }
                if (cp == Point3d.Unset)
                {
                    continue;
                }
                re.Add(cp);
            }
            return re;
        }
        
        #region Selfmapping

        /// <summary>
        /// BuildSegments runs on every call; strips follow only when a partial build has set
        /// IsComplete.
        /// </summary>
        public void Execute()
        {
            #region Uvw
            BuildSegments();
            #endregion


            #region SM

            if (!IsComplete)
            {
                return;
            }

            BuildStrips();
            #endregion
        }
        
        /// <summary>
        /// Turns the extension Panels into flat strips. For each pair of Nodes it draws lines
        /// between their end, mid and axis points, and creates one strip per panel only when the
        /// panel count equals the line count. Each strip is then unrolled, mirrored, rotated so its
        /// top edge lies along X, chained end to end, sorted, spaced, aligned to the segments,
        /// offset and drawn.
        /// </summary>
        void BuildStrips()
        {
            int bake = Segments.Count;
            List<Brep> l = new List<Brep>();
            for (int j = bake; j < Solids.Count; j++)
            {
                l.Add(Solids[j]);
            }
            // The strips are built from Panels, which pairs each one with order[k] and order[k +
            // 1].
            l = Panels;
            if (l.Count == 0)
            {
                return;
            }
            var order = Nodes;
            if (order.Count == 0)
            {
                return;
            }
            List<Curve> b1 = new List<Curve>();
            List<Curve> b2 = new List<Curve>();
            List<Curve> b3 = new List<Curve>();

            for (int i = 0; i < order.Count - 1; i++)
            {
                var emu = order[i].GetEndPoint();
                var mom = order[i + 1].GetEndPoint();
                Curve b = new LineCurve(emu, mom);
                b1.Add(b);

                var mn = order[i].GetMidPoint();
                var m = order[i + 1].GetMidPoint();
                Curve db = new LineCurve(mn, m);
                b2.Add(db);

                var hot = order[i].GetAxisPoint();
                var hem = order[i + 1].GetAxisPoint();
                Curve dbe = new LineCurve(hot, hem);
                b3.Add(dbe);
            }
            List<BrepCurveSet> crvs = new List<BrepCurveSet>();
            // The count check needs exactly one panel per node pair, so a loft that yielded extra
            // or no breps means no strips at all.
            if (l.Count == b1.Count && l.Count == b2.Count && l.Count == b3.Count && order.Count > 0)
            {
                for (int k = 0; k < l.Count; k++)
                {
                    bool first = false;
                    bool last = false;
                    if (k == 0)
                    {
                        first = true;
                    }
                    if (k == l.Count - 1)
                    {
                        last = true;
                    }
                    Curve midLine = b2[k].DuplicateCurve();
                    Curve axisLine = b3[k].DuplicateCurve();

                    BrepCurveSet strip = new BrepCurveSet(l[k], first, last, midLine);
                    Curve endLine = b1[k].DuplicateCurve();
                    var endLineStart = endLine.PointAtStart;
                    var endLineEnd = endLine.PointAtEnd;
                    // The midpoints by length of the two bounding node paths serve as control
                    // points together with the end and axis lines.
                    var pathMidStart = order[k].Path.PointAtNormalizedLength(0.5);
                    var pathMidEnd = order[k+1].Path.PointAtNormalizedLength(0.5);
                    var axisStart = axisLine.PointAtStart;
                    var axisEnd = axisLine.PointAtEnd;
                    strip.SetControlPoints(endLineStart, endLineEnd, axisStart, axisEnd, pathMidStart, pathMidEnd);
                    strip.PullToFace(endLine);

                    crvs.Add(strip);
                }
            }
            for (int i = 0; i < crvs.Count; i++)
            {
                // Layout, unroll (0.1, 0.1, 0.01), point loading and curve assignment run in this
                // order for every strip before any strip is oriented.
                crvs[i].ApplyLayout(true, true);
                crvs[i].UnrollAndFilter(0.1, 0.1, 0.01);
                crvs[i].LoadPoints(true, true);
                crvs[i].AssignCurves();
            }
            for (int i = 0; i < crvs.Count; i++)
            {
                crvs[i].OrientPlane();
            }

            #region Strips so column the plane xy is on the global plane

            for (int i = 0; i < crvs.Count; i++)
            {
                var m = crvs[i];
                // The mirror plane passes through the middle of the top edge. Its normal is the
                // top-edge direction turned -90 degrees about Z, so the plane contains the top
                // edge's direction.
                var midPoint = new LineCurve(m.TopPoint, m.TopInnerPoint).PointAtNormalizedLength(0.5);
                var vector = m.TopInnerPoint - m.TopPoint;
                vector.Unitize();
                vector.Rotate(-Math.PI / 2, new Vector3d(0, 0, 1));
                var plane = new Plane(midPoint, vector);
                m.MirrorToPlane(plane);
            }
            #endregion
            // With angle 0 the rotation leaves xAxis as world X, so each strip is turned until its
            // TopPoint to TopInnerPoint direction lies along X.
            double angle = 0;
            var xAxis = new Vector3d(1, 0, 0);
            xAxis.Rotate(angle, new Vector3d(0, 0, 1));

            #region Rotate

            for (int i = 0; i < crvs.Count; i++)
            {
                var m = crvs[i];
                var leap = m.TopInnerPoint - m.TopPoint;

                double rotation = SignedAngleBetweenXY(xAxis, leap);
                m.Rotate4(-rotation, m.TopPoint);
            }
            #endregion

            #region Displace
            for (int i = 0; i < crvs.Count; i++)
            {
                var m = crvs[i];
                // A strip not trimmed at its start is moved so its TopPoint lands on the previous
                // strip's TopInnerPoint, chaining the strips in list order.
                if (!m.StartTrimmed)
                {
                    var topPoint = crvs[i].TopPoint;
                    var shift = crvs[i - 1].TopInnerPoint - topPoint;
                    m.Translate4(shift);
                }
            }
            #endregion


            #region Magnetize
            double distance = 300.0;
            double totalWidth = distance * (crvs.Count - 1);
            // Strips are ordered by the X of their output bounding-box centers before spacing.
            crvs.Sort((ge, e) =>
            {
                Rhino.Geometry.BoundingBox bBox = ((Rhino.Geometry.GeometryBase)ge.OutputBrep).GetBoundingBox(true);
                Rhino.Geometry.Point3d center = bBox.Center;
                double x = center.X;

                bBox = ((Rhino.Geometry.GeometryBase)e.OutputBrep).GetBoundingBox(true);
                center = bBox.Center;

                return x.CompareTo(center.X);
            });
            // These are relative moves. With 4 strips the total width is 900, so they shift by
            // -450, -150, 150 and 450 in X, and each also moves by -1500 in Y.
            for (int i = 0; i < crvs.Count; i++)
            {
                crvs[i].Translate4(new Vector3d(-totalWidth / 2 + i * distance, -1500, 0));
            }
            #endregion
            // Done after the spacing, so the whole row moves together next to the last segment.
            AlignStrips(crvs);

            #region WeirdSm

            List<Point3d> de = new List<Point3d>();
            for (int i = 0; i < crvs.Count; i++)
            {
                BrepEdgeOffsetter r = new BrepEdgeOffsetter();
                // Each strip's source curves are offset by the two offsets from the wing
                // parameters with a value of 500, and both the joined and the result curves are
                // drawn.
                r.OffsetSourceCurves(crvs[i], Source.Parameters.GetFirstOffset(), Source.Parameters.GetSecondOffset(), 500);
                DrawBreps(System.Drawing.Color.LightGreen, r.JoinedCurves, StringTable2.GetString678());
                DrawBreps(System.Drawing.Color.Red, r.ResultCurves, StringTable2.GetString678());
                // The counters are zeroed before DuplicateCurves and BuildOutlinePoints; the
                // outline points of all strips are collected and culled for duplicates as one set.
                crvs[i].Step = 0;
                crvs[i].StartIndex = 0;
                crvs[i].EndIndex = 0;
                crvs[i].Divisions = 0;
                crvs[i].DuplicateCurves();
                de.AddRange(crvs[i].BuildOutlinePoints());
            }
            de = CullDuplicatePoints(de);
            DrawBreps(System.Drawing.Color.LightGreen, de, StringTable2.GetString678());
            #endregion
            #region PutToScreen
            var bakes = crvs;
            List<Brep> breps = new List<Brep>();
            List<Curve> cvs = new List<Curve>();
            for (int i = 0; i < bakes.Count; i++)
            {
                breps.Add(bakes[i].OutputBrep);
                if (bakes[i].PulledCurve != null)
                {
                    cvs.Add(bakes[i].PulledCurve);
                }
            }
            DrawBreps(System.Drawing.Color.White, breps, StringTable2.GetString475());
            DrawBreps(System.Drawing.Color.Magenta, cvs, StringTable2.GetString475());
            #endregion
        }

        /// <summary>
        /// Every strip moves by the same vector. That vector carries the first strip's TopPoint
        /// onto the last segment's TopInnerPoint plus 200 in X, so the row keeps its spacing.
        /// Nothing moves when there are no strips or no segments.
        /// </summary>
        void AlignStrips(List<BrepCurveSet> crvs)
        {
            if (crvs.Count == 0 || Segments.Count == 0)
            {
                return;
            }
            SectionProfile gray = Segments[Segments.Count - 1];
            var old = gray.TopInnerPoint;
            var vec = old - crvs[0].TopPoint;
            vec += new Vector3d(200, 0, 0);
            for (int i = 0; i < crvs.Count; i++)
            {
                crvs[i].Translate4(vec);
            }
        }

        /// <summary>
        /// Works on the Segments left by Generate. Guides are pulled onto each segment, points are
        /// assigned, and each segment is unrolled and laid out. The segments are then sectioned
        /// into curve networks, which are arranged and mirrored. Every intermediate stage is drawn.
        /// </summary>
        void BuildSegments()
        {
            #region Trims
            var boca = Segments;

            for (int i = 0; i < boca.Count; i++)
            {
                List<Curve> lai = new List<Curve>();
                foreach (var cc in Guides)
                {
                    // Each guide is pulled onto face 0 of the segment's input brep at tolerance
                    // 0.1. One resulting curve becomes the main curve, several are added as a set,
                    // and none leaves the segment without guide curves.
                    Curve[] pulled = cc.PullToBrepFace(boca[i].InputBrep.Faces[0], 0.1);
                    lai.AddRange(pulled);
                }
                if (lai.Count <= 0)
                {
                    continue;
                }
                if (lai.Count == 1)
                {
                    boca[i].AddMainCurve(lai[0]);
                }
                else
                    boca[i].AddCurves(lai);
            }
            // Points are assigned before the unroll loop, so they are carried through layout and
            // unrolling with their segment.
            AssignSelectedPoints(boca, SamplePoints);
            AssignStartPoints(boca, Anchors);
            for (int i = 0; i < boca.Count; i++)
            {
                boca[i].ApplyLayout(true, true);
                boca[i].UnrollAndFilter(0.1, 0.1, 0.01);
                boca[i].LoadPoints(true, true);
                boca[i].AssignCurvesToSegments();
            }
            List<Brep> curBreps;
            List<Curve> curCurves;
            // The profiles are moved in place, and the drawing below reads their new positions.
            LayoutSegments(boca);
            curBreps = new List<Brep>();
            curCurves = new List<Curve>();
            for (int i = 0; i < boca.Count; i++)
            {
                curBreps.Add(boca[i].OutputBrep);
                curCurves.Add(boca[i].RightCurve());

            }
            DrawBreps(System.Drawing.Color.Khaki, curBreps, StringTable2.GetString475());
            DrawBreps(System.Drawing.Color.Magenta, curCurves, StringTable2.GetString475());

            List<Point3d> selectedPoints = new List<Point3d>();
            List<Point3d> startPoints = new List<Point3d>();
            for (int i = 0; i < boca.Count; i++)
            {
                if (boca[i].SelectedPoints.Count > 0)
                {
                    selectedPoints.AddRange(boca[i].SelectedPoints);
                }
                if (boca[i].StartPoints().Count > 0)
                {
                    startPoints.AddRange(boca[i].StartPoints());
                }
            }
            DrawBreps(System.Drawing.Color.Red, selectedPoints, StringTable2.GetString475());
            DrawBreps(System.Drawing.Color.Green, startPoints, StringTable2.GetString475());

            #endregion
            List<SectionProfile> profiles = new List<SectionProfile>();
            for (int i = 0; i < boca.Count; i++)
            {
                profiles.Add(boca[i]);
            }
            BrepSectioner f = new BrepSectioner(profiles);
            List<CurveNetworkBuilder> clothes = new List<CurveNetworkBuilder>();
            // One more than the number of positive percentages, so [25, 50, 0] gives 3 panels;
            // negative and zero entries add nothing.
            int panelCount = 1;
            for (int i = 0; i < Percentages.Count; i++)
            {
                if (Percentages[i] > 0)
                {
                    panelCount++;
                }
            }
            f.BuildPanels(panelCount, Percentages, Offsets);
            f.ProcessSlice(Margin, Depth);
            var dm = f.Parts;
            clothes.AddRange(dm);
            ArrangeNetworks(clothes);
            DrawBreps(System.Drawing.Color.White, clothes, StringTable2.GetString475());
            double mirrorX = 0;
            // The mirror plane is x = mirrorX with its normal along world X, 100 units left of the
            // first unit's start or corner, whichever X is smaller. With no networks or units it
            // is x = 0.
            if (clothes.Count > 0 && clothes[0].Units.Count > 0)
            {
                Point3d startPoint = clothes[0].Units[0].GetStartPoint();
                Point3d cornerPoint = clothes[0].Units[0].GetCornerPoint();
                mirrorX = Math.Min(startPoint.X, cornerPoint.X) - 100;
            }
            Plane th = new Plane(new Point3d(mirrorX, 0, 0), Plane.WorldYZ.Normal);
            for (int i = 0; i < clothes.Count; i++)
            {
                clothes[i].Mirror(th);
            }
            DrawBreps(System.Drawing.Color.White, clothes, StringTable2.GetString475());
        }
        void ArrangeNetworks(List<CurveNetworkBuilder> clothes)
        { // possition the strips to avoid collision before printing
            // Every network first moves 1400 down in Y.
            for (int i = 0; i < clothes.Count; i++)
            {
                clothes[i].Translate3(0, -1400);
            }
            for (int i = 0; i < clothes.Count; i++)
            {
                // A network with more than two units is rotated about its first unit's start, by
                // the signed XY angle between world X and the direction from that start to the
                // last unit's end.
                if (clothes[i].Units.Count > 2)
                {
                    var ed = clothes[i].Units[0].GetStartPoint();
                    var ey = clothes[i].Units[clothes[i].Units.Count - 1].GetEndPoint();
                    Point3d d = ed;
                    Vector3d front = ey - ed;
                    front.Unitize();
                    double pz = SignedAngleBetweenXY(front, new Vector3d(1, 0, 0));
                    clothes[i].Rotate3(d, pz, new Vector3d(0, 0, 1));
                }
            }
            double max = 100;
            // Each network is moved so the top of its first joined brep sits 100 below the bottom
            // of the previous one, measured after the previous one's own shift. Example: previous
            // Min.Y -1600 and current Max.Y -1400 give a shift of -300.
            for (int i = 1; i < clothes.Count; i++)
            {
                if (clothes[i - 1].JoinedBreps.Count <= 0 || clothes[i].JoinedBreps.Count <= 0)
                {
                    continue;
                }
                var previousBox = clothes[i - 1].JoinedBreps[0].GetBoundingBox(true);
                var box = clothes[i].JoinedBreps[0].GetBoundingBox(true);
                var shift = previousBox.Min.Y - box.Max.Y - max;
                clothes[i].Translate3(0, shift);
            }
        }
        /// <summary>
        /// For each network with joined breps, its naked edges are joined into one boundary. A
        /// cleaned duplicate of the first joined brep is trimmed by that boundary and put back in
        /// its place. The same list is returned after being changed in place.
        /// </summary>
        List<CurveNetworkBuilder> TrimNetworks(List<CurveNetworkBuilder> clothes)
        {
            for (int s = 0; s < clothes.Count; s++)
            {
                if (clothes[s].JoinedBreps.Count > 0)
                {
                    List<Curve> cmb = new List<Curve>();
                    cmb.AddRange(clothes[s].NakedEdges);
                    var boundary = JoinToSingleCurve(cmb);
                    Brep csb = clothes[s].JoinedBreps[0].DuplicateBrep();
                    CurveHelper.DrawCurve(System.Drawing.Color.Blue, boundary, StringTable2.GetString475());
                    csb.JoinNakedEdges(0.1);
                    csb.CullUnusedEdges();
                    csb.CullUnusedFaces();
                    csb.Compact();
                    csb.Repair(0.1);
                    var trimmed = TrimBrepWithOpenCurve(csb, boundary);
                    clothes[s].JoinedBreps[0] = trimmed.DuplicateBrep();
                }
            }
            return clothes;
        }

        /// <summary>
        /// Each profile is oriented by its winding. Profiles not trimmed at the start then move
        /// cumulatively along X: the first by 800, the next by 1600, and so on.
        /// </summary>
        Brep LayoutSegments(List<SectionProfile> boats)
        {
            Brep result = null;
            double trimmedOffsetY = -2000;
            double dd = 30;
            var da = new Vector3d(0, 0, 0);
            for (int i = 0; i < boats.Count; i++)
            {
                SectionProfile abo = boats[i];
                abo.OrientByWinding();
                if (abo.StartTrimmed)
                {
                    continue;
                }
                da += new Vector3d(800, 0, 0);
                abo.MoveBy(da);
            } // moving away

            // rotate
            double angle = 0;
            var xAxis = new Vector3d(1, 0, 0);
            xAxis.Rotate(angle, new Vector3d(0, 0, 1));
            // As in BuildStrips, xAxis stays world X, so each profile is turned about its TopPoint
            // until its top edge lies along X.
            for (int i = 0; i < boats.Count; i++)
            {
                SectionProfile abo = boats[i];
                var leap = abo.TopInnerPoint - abo.TopPoint;

                double rotation = SignedAngleBetweenXY(xAxis, leap);
                abo.RotateAbout(-rotation, abo.TopPoint);
            }
            for (int i = 0; i < boats.Count; i++)
            {
                SectionProfile abo = boats[i];
                // Start-trimmed profiles drop 2000 in Y. The others are chained so their TopPoint
                // lands 30 units in X past the previous profile's TopInnerPoint, in list order.
                if (abo.StartTrimmed)
                {
                    abo.MoveBy(new Vector3d(0, trimmedOffsetY, 0));
                }
                if (!abo.StartTrimmed)
                {
                    var topPoint = boats[i].TopPoint;
                    var shift = boats[i - 1].TopInnerPoint - topPoint;
                    shift += new Vector3d(dd, 0, 0);
                    abo.MoveBy(shift);
                }
                DrawBreps(System.Drawing.Color.Blue, abo.SectionCurves(), StringTable2.GetString475());
                CurveHelper.DrawCurve(System.Drawing.Color.Brown, abo.LeftCurve(), StringTable2.GetString475());
            }
            return result;
        }

        #endregion


        #endregion

        #endregion

    }
}
