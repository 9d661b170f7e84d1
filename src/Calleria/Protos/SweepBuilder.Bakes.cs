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

        public Curve Spine
        {
            get;
            set;
        }

        public List<Curve> Rails
        {
            get;
            set;
        } = new List<Curve>();

        public List<Point3d> Endpoints { get; internal set; } = new List<Point3d>();

        public List<Point3d> Anchors
        {
            get;
            private set;
        } = new List<Point3d>();

        public List<Point3d> SamplePoints { get; private set; }

        public double Tolerance { get; private set; }

        public double Spacing { get; private set; }

        public int StepCount { get; private set; }

        public int Start { get; private set; }

        public int Station { get; private set; }

        public double Length { get; private set; }

        public List<SectionProfile> Segments
        {
            get;
            private set;
        } = new List<SectionProfile>();

        public List<double> Percentages
        {
            get;
            set;
        } = new List<double>();

        public List<double> Offsets
        {
            get;
            set;
        } = new List<double>();


        public Brep SectionBrep
        {
            get;
            set;
        }

        public List<Brep> Solids
        {
            get;
            set;
        } = new List<Brep>();

        public List<Curve> Outlines
        {
            get;
            private set;
        } = new List<Curve>();

        public Curve LeftRail { get; internal set; }
        public Curve RightRail { get; internal set; }
        public Curve CapCurve { get; internal set; }
        private List<CircleSectionComponent> stations = new List<CircleSectionComponent>(); public List<CircleSectionComponent> Stations() => stations; internal void Stations(List<CircleSectionComponent> e) => stations = e;
        public List<CircleSectionComponent> Frames { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }
        public int StationIndex { get; set; }
        
        public List<Curve> Guides { get; set; } = new List<Curve>();
        private bool isLooped; public void IsLooped(bool e) => isLooped = e;
        public bool IsComplete { get; private set; }
        public List<CircleCurveDriver> Nodes { get; private set; } = new List<CircleCurveDriver>();
        public List<Brep> Panels { get; private set; } = new List<Brep>();

        public double Margin { get; set; }
        public double Depth { get; set; }

        #endregion

        public SweepBuilder(WingBuilder source, Curve spine, int stationIndex)
        {
            Source = source;
            Spine = spine;
            StationIndex = stationIndex;
        }

        #region Methods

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

        void BuildOutlines()
        {
            Outlines.Clear();
            var ribs = Source.Ribs;
            var angles = Source.Parameters.SeamAngles;
            if (ribs == null || ribs.Count < 2)
            {
                return;
            }
            var count = System.Math.Min(ribs.Count, angles.Count);
            var joined = SectionBrep;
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
                if (i <= 0 || i >= 100)
                {
                    continue;
                }
                var fraction = i / 100;
                List<Point3d> points = new List<Point3d>();
                for (int k = 0; k < count; k++)
                {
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
                if (points.Count < 2)
                {
                    continue;
                }
                Outlines.Add(Curve.CreateInterpolatedCurve(points, 3, CurveKnotStyle.Chord));
            }
        }

        void BuildPartial()
        {
            IsComplete = true;
            List<CircleCurveDriver> order = new List<CircleCurveDriver>(Source.Ribs);
            var tar = order.Count;
            var pux = 0;
            var uux = StationIndex - 1;
            List<CircleCurveDriver> bakes = new List<CircleCurveDriver>();
            for (int s = pux; s <= uux; s++)
            {
                if (s >= 0 && s < tar)
                {
                    bakes.Add(order[s]);
                }
            }
            Curve path;
            Brep sweep;
            SweepRibs(bakes, out path, out sweep);
            SectionBrep = sweep.DuplicateBrep();
            List<Point3d> guidePoints, leftPoints, rightPoints;
            ProjectPointsToStation(sweep, out guidePoints, out leftPoints, out rightPoints);
            Endpoints = guidePoints;
            Curve mn = Curve.CreateInterpolatedCurve(guidePoints, 5, CurveKnotStyle.Chord);
            Curve q = Curve.CreateInterpolatedCurve(leftPoints, 5, CurveKnotStyle.Chord);
            Curve ca = Curve.CreateInterpolatedCurve(rightPoints, 5, CurveKnotStyle.Chord);
            Rails = new List<Curve>(SplitAndSort(mn, guidePoints));
            if (ca.PointAtStart.X < ca.PointAtEnd.X)
            {
                ca.Reverse();
            }
            if (q.PointAtStart.X < q.PointAtEnd.X)
            {
                q.Reverse();
            }

            RibBuilder coas = new RibBuilder(bakes, path, mn, q, ca);
            coas.Focus = Source.LeadingEdgeCurve.PointAtStart;
            coas.StartParameter = Width;
            coas.EndParameter = Height;

            if (Source.LeadingEdgeCurve.PointAtEnd.X > Source.LeadingEdgeCurve.PointAtStart.X)
            {
                coas.Focus = Source.LeadingEdgeCurve.PointAtEnd;
            }
            coas.Build();
            Segments = coas.Segments;
            Anchors = new List<Point3d>(coas.Intersections);
            LeftRail = coas.Profile;
            RightRail = coas.Rail;
            Solids = new List<Brep>();

            var qib = coas.GetCurves(out var pip);
            CapCurve = qib;
            Rails = pip;
            for (int i = 0; i < Segments.Count; i++)
            {
                Solids.Add(Segments[i].InputBrep);
            }
            if (Rails.Count > 0)
            {
                Rails[Rails.Count - 1] = coas.TrimToProfile(Rails[Rails.Count - 1]);
                if (Endpoints.Count > 0)
                {
                    var ky = Rails[Rails.Count - 1].DuplicateCurve();
                    Endpoints[0] = ky.PointAtEnd;
                    if (ky.PointAtStart.X > ky.PointAtEnd.X)
                    {
                        Endpoints[0] = ky.PointAtStart;
                    }
                }
            }
            Stations(new List<CircleSectionComponent>(coas.Sections));
            Frames = coas.Joints;
            ExtendBeyondStation(coas, bakes.Count);
            SamplePoints = ProjectLeftPoints();
        }

        CircleCurveDriver ToDriver(CircleSectionComponent jep)
        {
            CircleCurveDriver hyy = new CircleCurveDriver();
            hyy.SetStartPoint(jep.StartPoint);
            hyy.SetFarPoint(jep.EndPoint);
            hyy.SetAngle(jep.Radius);
            hyy.BaseCircle = jep.Circle;
            hyy.Offset = new Vector3d(jep.StartDirection);
            hyy.Displacement = new Vector3d(jep.EndDirection);
            hyy.Tangent = new Vector3d(jep.EndOffset);
            hyy.Direction = new Vector3d(jep.StartOffset);
            hyy.SetLocked(jep.ForceClosed);
            hyy.SetMirrored(jep.ReverseStart);
            hyy.SetAligned(jep.ReverseEnd);
            if (jep.InputCurve != null)
            {
                hyy.Path = jep.InputCurve.DuplicateCurve();
            }
            hyy.SetEndPoint(jep.SeamPoint);
            hyy.SetMidPoint(jep.ProjectedStart);
            return hyy;
        }

        void ExtendBeyondStation(RibBuilder coas, int gre)
        {
            if (coas.Sections.Count < 2)
            {
                return;
            }
            List<CircleCurveDriver> bakes = new List<CircleCurveDriver>();
            for (int i = StationIndex; i < Source.Ribs.Count; i++)
            {
                bakes.Add(Source.Ribs[i]);
            }
            var cha = ToDriver(coas.Sections[coas.Sections.Count - 1]);
            var chappa = ToDriver(coas.Sections[coas.Sections.Count - 2]);
            bakes.Insert(0, cha);
            bakes.Insert(0, chappa);
            if (bakes.Count == 0)
            {
                return;
            }
            var bykes = PrepareRibs(bakes);
            Nodes = new List<CircleCurveDriver>();
            for (int i = 0; i < bykes.Count; i++)
            {
                Nodes.Add(bykes[i]);
            }

            var mb = new List<double>();
            var nm = new List<double>();
            for (int m = StationIndex - 1; m < Source.Ribs.Count; m++)
            {
                mb.Add(Source.Parameters.RibAngles[m]);
                nm.Add(Source.Parameters.SeamAngles[m]);
            }
            for (int k = 0; k < bykes.Count; k++)
            {
                bykes[k].SnapPointToPlane();
                if (k < mb.Count)
                {
                    bykes[k].PlaceAtAngle(mb[k]);
                }
                if (k < nm.Count)
                {
                    bykes[k].PlaceAtAngleAndNext(nm[k]);
                }
            }
            for (int i = 0; i < bykes.Count; i++)
            {
                var gio = StationIndex + i - 1;
                if (gio < StationIndex || gio >= Source.Ribs.Count)
                {
                    continue;
                }
                Source.Ribs[gio].SetStartPoint(bykes[i].GetStartPoint());
                Source.Ribs[gio].SetEndPoint(bykes[i].GetEndPoint());
                Source.Ribs[gio].SetMidPoint(bykes[i].GetMidPoint());
            }

            for (int i = 0; i < bykes.Count; i++)
            {
                bykes[i].RebuildPath(true);
            }
            var anc = LoftRibs(bykes);
            for (int s = 0; s < anc.Count; s++)
            {
                Panels.Add(anc[s].DuplicateBrep());
            }
            if (bykes.Count > 0)
            {
                ReplaceEndSegment(coas, bykes[0]);
            }
            Solids.AddRange(anc);
            UpdateRails(bykes);
        }

        void ReplaceEndSegment(RibBuilder coas, CircleCurveDriver snb)
        {
            CircleSectionComponent dop = coas.Sections[coas.Sections.Count - 2];
            var sade = coas.BuildEndSegment(dop, snb);
            if (sade != null)
            {
                Solids[Solids.Count - 1] = sade.InputBrep;
                coas.Segments[coas.Segments.Count - 1] = sade;
            }
        }

        List<Brep> LoftWithEndSection(RibBuilder coas, CircleCurveDriver snb)
        {
            List<Brep> op = new List<Brep>();

            for (int k = 0; k < Solids.Count - 1; k++)
            {
                op.Add(Solids[k]);
            }

            if (coas.Sections.Count > 1)
            {
                CircleSectionComponent hob = coas.Sections[coas.Sections.Count - 2];
                List<Curve> bleps = new List<Curve>();
                bleps.Add(hob.InputCurve);
                bleps.Add(snb.Path);
                if (!Curve.DoDirectionsMatch(bleps[0], bleps[1]))
                {
                    bleps[0].Reverse();
                }
                var grammar = Brep.CreateFromLoftRebuild(bleps,
                                                        Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50);
                if (grammar != null)
                {
                    foreach (var i in grammar)
                    {
                        if (i == null)
                        {
                            continue;
                        }
                        i.Repair(0.1);
                        op.Add(i);
                    }
                }
            }
            return op;
        }

        List<CircleCurveDriver> PrepareRibs(List<CircleCurveDriver> order)
        {
            List<Point3d> cpo = ExtendPoints(order);
            List<double> gra = GetRibWidths(order);

            var appar = new List<CircleCurveDriver>(order);
            CircleCurveDriver maos = this.CreateEndRib(order, cpo, gra, appar);
            order.Add(maos);

            return OrientRibs(order, false);
        }
        
        List<Brep> LoftRibs(List<CircleCurveDriver> order)
        {
            List<Brep> re = new List<Brep>();
            for (int s = 0; s < order.Count - 1; s++)
            {
                List<Curve> maior = new List<Curve>();
                maior.Add(order[s].Path);
                maior.Add(order[s + 1].Path);
                if (!Curve.DoDirectionsMatch(maior[0], maior[1]))
                {
                    maior[0].Reverse();
                }
                var gra = Brep.CreateFromLoftRebuild(maior,
                                                        Point3d.Unset, Point3d.Unset, LoftType.Normal, false, 50);
                if (gra != null)
                {
                    foreach (var i in gra)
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

        void UpdateRails(List<CircleCurveDriver> order)
        {
            if (order.Count == 0)
            {
                return;
            }
            List<Point3d> sjn = new List<Point3d>();
            List<Point3d> emu = new List<Point3d>();
            List<Point3d> des = new List<Point3d>();
            for (int k = 0; k < order.Count; k++)
            {
                sjn.Add(order[k].GetEndPoint());
                emu.Add(order[k].GetStartPoint());
                des.Add(order[k].GetMidPoint());
            }
            if (sjn.Count <= 1)
            {
                return;
            }
            var per = LeftRail;
            if (per != null)
            {
                var da = per.ToNurbsCurve();
                if (da != null)
                {
                    if (da.Points.Count > 0)
                    {
                        var castro = emu[0];
                        var memia = da.PointAtStart.DistanceTo(castro);
                        if (da.PointAtEnd.DistanceTo(castro) < memia)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, castro);
                        }
                        else
                        {
                            da.Points.SetPoint(0, castro);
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
                        var castro = des[0];
                        var memia = da.PointAtStart.DistanceTo(castro);
                        if (da.PointAtEnd.DistanceTo(castro) < memia)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, castro);
                        }
                        else
                        {
                            da.Points.SetPoint(0, castro);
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
                        var castro = sjn[0];
                        var memia = da.PointAtStart.DistanceTo(castro);
                        if (da.PointAtEnd.DistanceTo(castro) < memia)
                        {
                            da.Points.SetPoint(da.Points.Count - 1, castro);
                        }
                        else
                        {
                            da.Points.SetPoint(0, castro);
                        }
                        CapCurve = da;
                    }
                }
            }

            Polyline per_ = new Polyline(emu);
            Polyline pur = new Polyline(des);
            Polyline pun = new Polyline(sjn);
            var nurbs_ = per_.ToNurbsCurve();
            var nurbs_mer = pur.ToNurbsCurve();
            var nurbs_mom = pun.ToNurbsCurve();
            var lines = new List<Curve>(new Curve[] { LeftRail, nurbs_ });
            var lines_mer = new List<Curve>(new Curve[] { RightRail, nurbs_mer });
            var lines_mom = new List<Curve>();
            lines_mom.Add(CapCurve);
            lines_mom.Add(nurbs_mom);
            var dopa = Curve.JoinCurves(lines, 0.1);
            var dopamer = Curve.JoinCurves(lines_mer, 0.1);
            var dopamom = Curve.JoinCurves(lines_mom, 0.1);
            if (dopa.Length > 0)
            {
                LeftRail = dopa[0];
            }
            if (dopamer.Length > 0)
            {
                RightRail = dopamer[0];
            }
            if (dopamom.Length > 0)
            {
                CapCurve = dopamom[0];
                var dat = new List<Point3d>(Endpoints);
                for (int i = 1; i < sjn.Count; i++)
                {
                    dat.Add(sjn[i]);
                }
                Rails = new List<Curve>(SplitAndSort(CapCurve, dat));
                Anchors = new List<Point3d>(dat);
            }
        }

        #region Printing

        
        void BuildFull()
        {
            List<CircleCurveDriver> bakes = new List<CircleCurveDriver>(Source.Ribs);
            Curve crv;
            Brep brep;
            SweepRibs(bakes, out crv, out brep);
            SectionBrep = brep.DuplicateBrep();
            List<Point3d> mn, q, ca;
            ProjectAllPoints(brep, out mn, out q, out ca);
            Endpoints = mn;
            
            Curve p1;
            Curve p2;
            Curve p3;
            p1 = Curve.CreateInterpolatedCurve(mn, 5, CurveKnotStyle.Chord);
            p2 = Curve.CreateInterpolatedCurve(q, 5, CurveKnotStyle.Chord);
            p3 = Curve.CreateInterpolatedCurve(ca, 5, CurveKnotStyle.Chord);
            Rails = new List<Curve>(SplitAndSort(p1, mn));
            if (p3.PointAtStart.X < p3.PointAtEnd.X)
            {
                p3.Reverse();
            }
            if (p2.PointAtStart.X < p2.PointAtEnd.X)
            {
                p2.Reverse();
            }

            RibBuilder coas = new RibBuilder(bakes, crv, p1, p2, p3);
            coas.Focus = Source.LeadingEdgeCurve.PointAtStart;
            coas.StartParameter = Width;
            coas.EndParameter = Height;

            if (Source.LeadingEdgeCurve.PointAtEnd.X > Source.LeadingEdgeCurve.PointAtStart.X)
            {
                coas.Focus = Source.LeadingEdgeCurve.PointAtEnd;
            }
            coas.Build();
            Segments = coas.Segments;
            Anchors = new List<Point3d>(coas.Intersections);
            LeftRail = coas.Profile;
            RightRail = coas.Rail;
            Solids = new List<Brep>();

            Curve qib = coas.GetCurves(out var pip);
            CapCurve = qib;
            Rails = pip;
            for (int i = 0; i < Segments.Count; i++)
            {
                Solids.Add(Segments[i].InputBrep);
            }
            if (Rails.Count > 0)
            {
                Rails[Rails.Count - 1] = coas.TrimToProfile(Rails[Rails.Count - 1]);
                if (Endpoints.Count > 0)
                {
                    var ky = Rails[Rails.Count - 1].DuplicateCurve();
                    Endpoints[0] = ky.PointAtEnd;
                    if (ky.PointAtStart.X > ky.PointAtEnd.X)
                    {
                        Endpoints[0] = ky.PointAtStart;
                    }
                }
            }
            Stations(new List<CircleSectionComponent>(coas.Sections));
            Frames = coas.Joints;
            SamplePoints = ProjectLeftPoints();
        }

        void ProjectAllPoints(Brep brep, out List<Point3d> mn, out List<Point3d> q, out List<Point3d> ca)
        {
            mn = new List<Point3d>();
            q = new List<Point3d>();
            ca = new List<Point3d>();
            if (brep == null || brep.Faces.Count <= 0)
            {
                return;
            }
            for (int k = 0; k < Source.GetSectionPoints().Count; k++)
            {
                var jem = brep.ClosestPoint(Source.GetSectionPoints()[k]);
                mn.Add(jem);
            }
            for (int k = 0; k < Source.Ribs.Count; k++)
            {
                var bz = brep.ClosestPoint(Source.Ribs[k].GetStartPoint());
                q.Add(bz);
                var bzz = brep.ClosestPoint(Source.Ribs[k].GetMidPoint());
                ca.Add(bzz);
            }
        }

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
                var gio = brep.ClosestPoint(Source.GetSectionPoints()[k]);
                guidePoints.Add(gio);
            }
            for (int k = 0; k < Math.Min(StationIndex, Source.Ribs.Count); k++)
            {
                var bz = brep.ClosestPoint(Source.Ribs[k].GetStartPoint());
                leftPoints.Add(bz);
                var beg = brep.ClosestPoint(Source.Ribs[k].GetMidPoint());
                rightPoints.Add(beg);
            }
        }

        void SweepRibs(List<CircleCurveDriver> bakes, out Curve crv, out Brep brep)
        {
            List<Point3d> pypa = new List<Point3d>();
            List<Curve> fap = new List<Curve>();
            List<Circle> cik = new List<Circle>();
            for (int emu = 0; emu < bakes.Count; emu++)
            {
                bakes[emu].FitCenterFromEllipse();
                pypa.Add(bakes[emu].GetProjectedPoint());
            }
            crv = Curve.CreateInterpolatedCurve(pypa, 5, CurveKnotStyle.Chord);
            for (int emu = 0; emu < bakes.Count; emu++)
            {
                var gyilku = bakes[emu].GetProjectedPoint();
                crv.ClosestPoint(gyilku, out var pomgama);
                var mamapa = crv.TangentAt(pomgama);
                var gegphoto = new Circle(new Plane(gyilku, mamapa), gyilku, bakes[emu].BaseCircle.Radius);
                Curve cbio = gegphoto.ToNurbsCurve();
                cbio = SeamCurveAt(cbio, bakes[emu].GetMidPoint());
                fap.Add(cbio);
                cik.Add(gegphoto);
            }
            var phala = Brep.CreateFromSweep(crv, fap, false, 0.01);
            if (phala.Length == 0)
            {
                for (int k = 0; k < fap.Count; k++)
                {
                    fap[k] = (Curve)fap[k].Rebuild(50, fap[k].Degree, true);
                }
                phala = Brep.CreateFromSweep(crv, fap, false, 0.01);
            }
            if (phala.Length == 0)
            {
                CurveHelper.DrawCurve(System.Drawing.Color.Orange, crv, StringTable2.GetString102());
                DrawBreps(System.Drawing.Color.White, fap, StringTable2.GetString102());
                for (int k = 0; k < fap.Count; k++)
                {
                    DrawPoint(System.Drawing.Color.Blue, fap[k].PointAtStart, StringTable2.GetString102());
                }
                brep = null;
            }
            else
            {
                if (phala[0] != null)
                {
                    brep = phala[0].DuplicateBrep();
                }
                else
                {
                    brep = null;
                }
            }
        }

        List<Curve> SplitAndSort(Curve iee, List<Point3d> gyui)
        {
            List<Curve> cvom = new List<Curve>();
            if (gyui.Count > 2)
            {
                var gimgim = new List<Point3d>(gyui);
                gimgim.RemoveAt(0);
                gimgim.RemoveAt(gimgim.Count - 1);
                var hug = new List<Curve>(CurveHelper.SplitCurveByParameters(iee, gimgim));
                var bak = iee.PointAtStart;
                if (iee.PointAtEnd.X < iee.PointAtStart.X)
                {
                    bak = iee.PointAtEnd;
                }
                hug.Sort((couchpotato, tomato) =>
                {
                    var fat = couchpotato.PointAtStart;
                    var lean = fat.DistanceTo(bak);
                    return lean.CompareTo(tomato.PointAtStart.DistanceTo(bak));
                });
                cvom = new List<Curve>(hug);
            }
            return cvom;
        }

        public Curve SeamCurveAt(Curve curve, Point3d point)
        {
            Point3d bye = point;
            var s = curve;
            if (s != null)
            {
                double ml;
                s.ClosestPoint(bye, out ml, 300);
                Point3d l = s.PointAt(ml);
                s.ChangeClosedCurveSeam(ml);
                s.SetStartPoint(l);
                var richard = s.DuplicateCurve();
                richard.ChangeClosedCurveSeam(ml);
                richard.SetStartPoint(l);
                s = richard;
                s = s.Rebuild(80, s.Degree, true);
                return s;
            }
            return null;
        }

        void AssignSelectedPoints(List<SectionProfile> boats, List<Point3d> mmia)
        {
            if (mmia == null || mmia.Count == 0)
            {
                return;
            }
            Dictionary<int, List<Point3d>> dico = new Dictionary<int, List<Point3d>>();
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
                if (!dico.ContainsKey(indx))
                {
                    dico[indx] = new List<Point3d>();
                }
                dico[indx].Add(cp);
            }
            foreach (var zoozoo in dico)
            {
                boats[zoozoo.Key].AddPoints(zoozoo.Value, boats[zoozoo.Key].selectedPointsKey);
            }
        }

        void AssignStartPoints(List<SectionProfile> boats, List<Point3d> mmia)
        {
            if (mmia == null || mmia.Count == 0)
            {
                return;
            }
            Dictionary<int, List<Point3d>> dico = new Dictionary<int, List<Point3d>>();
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
                if (!dico.ContainsKey(indx))
                {
                    dico[indx] = new List<Point3d>();
                }
                dico[indx].Add(cp);
            }
            foreach (var zoozoo in dico)
            {
                boats[zoozoo.Key].AddPoints(zoozoo.Value, boats[zoozoo.Key].startPointsKey);
            }
        }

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
                var da = double.MaxValue;  
                for (int i = 0; i < Solids.Count; i++)
                {
                    Point3d r = Solids[i].ClosestPoint(e);
                    var dima = r.DistanceTo(e);
                    if (dima < da)
                    {
                        da = dima;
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
        
        void BuildStrips()
        {
            int bake = Segments.Count;
            List<Brep> l = new List<Brep>();
            for (int j = bake; j < Solids.Count; j++)
            {
                l.Add(Solids[j]);
            }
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
                    Curve southsoot = b2[k].DuplicateCurve();
                    Curve westwoot = b3[k].DuplicateCurve();

                    BrepCurveSet eacro = new BrepCurveSet(l[k], first, last, southsoot);
                    Curve northna = b1[k].DuplicateCurve();
                    var northstart = northna.PointAtStart;
                    var northend = northna.PointAtEnd;
                    var zoneastart = order[k].Path.PointAtNormalizedLength(0.5);
                    var zoneaend = order[k+1].Path.PointAtNormalizedLength(0.5);
                    var sunan = westwoot.PointAtStart;
                    var sunaend = westwoot.PointAtEnd;
                    eacro.SetControlPoints(northstart, northend, sunan, sunaend, zoneastart, zoneaend);
                    eacro.PullToFace(northna);

                    crvs.Add(eacro);
                }
            }
            for (int i = 0; i < crvs.Count; i++)
            {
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
                var csta = ((Curve)new LineCurve(m.TopPoint, m.TopInnerPoint)).PointAtNormalizedLength(0.5);
                var vector = m.TopInnerPoint - m.TopPoint;
                vector.Unitize();
                vector.Rotate(-Math.PI / 2, new Vector3d(0, 0, 1));
                var plane = new Plane(csta, vector);
                m.MirrorToPlane(plane);
            }
            #endregion
            double ford = 0;
            var xAxis = new Vector3d(1, 0, 0);
            xAxis.Rotate(ford, new Vector3d(0, 0, 1));

            #region Rotate

            for (int i = 0; i < crvs.Count; i++)
            {
                var m = crvs[i];
                var leap = m.TopInnerPoint - m.TopPoint;

                double myn = SignedAngleBetweenXY(xAxis, leap);
                m.Rotate4(-myn, m.TopPoint);
            }
            #endregion

            #region Displace
            for (int i = 0; i < crvs.Count; i++)
            {
                var m = crvs[i];
                if (!m.StartTrimmed)
                {
                    var moyo = crvs[i].TopPoint;
                    var mmy = crvs[i - 1].TopInnerPoint - moyo;
                    m.Translate4(mmy);
                }
            }
            #endregion


            #region Magnetize
            double distance = 300.0;
            double tediousTedium = distance * (crvs.Count - 1);
            crvs.Sort((ge, e) =>
            {
                Rhino.Geometry.BoundingBox bBox = ((Rhino.Geometry.GeometryBase)ge.OutputBrep).GetBoundingBox(true);
                Rhino.Geometry.Point3d center = bBox.Center;
                double gedog = center.X;

                bBox = ((Rhino.Geometry.GeometryBase)e.OutputBrep).GetBoundingBox(true);
                center = bBox.Center;

                return gedog.CompareTo(center.X);
            });
            for (int i = 0; i < crvs.Count; i++)
            {
                crvs[i].Translate4(new Vector3d(-tediousTedium / 2 + i * distance, -1500, 0));
            }
            #endregion
            AlignStrips(crvs);

            #region WeirdSm

            List<Point3d> de = new List<Point3d>();
            for (int i = 0; i < crvs.Count; i++)
            {
                BrepEdgeOffsetter r = new BrepEdgeOffsetter();
                r.OffsetSourceCurves(crvs[i], Source.Parameters.GetFirstOffset(), Source.Parameters.GetSecondOffset(), 500);
                DrawBreps(System.Drawing.Color.LightGreen, r.JoinedCurves, StringTable2.GetString678());
                DrawBreps(System.Drawing.Color.Red, r.ResultCurves, StringTable2.GetString678());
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

        void BuildSegments()
        {
            #region Trims
            var boca = Segments;

            for (int i = 0; i < boca.Count; i++)
            {
                List<Curve> lai = new List<Curve>();
                foreach (var cc in Guides)
                {
                    Curve[] laic = cc.PullToBrepFace(boca[i].InputBrep.Faces[0], 0.1);
                    lai.AddRange(laic);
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
            List<SectionProfile> gau = new List<SectionProfile>();
            for (int i = 0; i < boca.Count; i++)
            {
                gau.Add(boca[i]);
            }
            BrepSectioner f = new BrepSectioner(gau);
            List<CurveNetworkBuilder> clothes = new List<CurveNetworkBuilder>();
            int GigaG = 1;
            for (int i = 0; i < Percentages.Count; i++)
            {
                if (Percentages[i] > 0)
                {
                    GigaG++;
                }
            }
            f.BuildPanels(GigaG, Percentages, Offsets);
            f.ProcessSlice(Margin, Depth);
            var dm = f.Parts;
            clothes.AddRange(dm);
            ArrangeNetworks(clothes);
            DrawBreps(System.Drawing.Color.White, clothes, StringTable2.GetString475());
            double sqo = 0;
            if (clothes.Count > 0 && clothes[0].Units.Count > 0)
            {
                Point3d bbt = clothes[0].Units[0].GetStartPoint();
                Point3d bbl = clothes[0].Units[0].GetCornerPoint();
                sqo = Math.Min(bbt.X, bbl.X) - 100;
            }
            Plane th = new Plane(new Point3d(sqo, 0, 0), Plane.WorldYZ.Normal);
            for (int i = 0; i < clothes.Count; i++)
            {
                clothes[i].Mirror(th);
            }
            DrawBreps(System.Drawing.Color.White, clothes, StringTable2.GetString475());
        }
        void ArrangeNetworks(List<CurveNetworkBuilder> clothes)
        { // possition the strips to avoid collision before printing
            for (int i = 0; i < clothes.Count; i++)
            {
                clothes[i].Translate3(0, -1400);
            }
            for (int i = 0; i < clothes.Count; i++)
            {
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
            for (int i = 1; i < clothes.Count; i++)
            {
                if (clothes[i - 1].JoinedBreps.Count <= 0 || clothes[i].JoinedBreps.Count <= 0)
                {
                    continue;
                }
                var miman = clothes[i - 1].JoinedBreps[0].GetBoundingBox(true);
                var bodob = clothes[i].JoinedBreps[0].GetBoundingBox(true);
                var soap = miman.Min.Y - bodob.Max.Y - max;
                clothes[i].Translate3(0, soap);
            }
        }
        List<CurveNetworkBuilder> TrimNetworks(List<CurveNetworkBuilder> clothes)
        {
            for (int s = 0; s < clothes.Count; s++)
            {
                if (clothes[s].JoinedBreps.Count > 0)
                {
                    List<Curve> cmb = new List<Curve>();
                    cmb.AddRange(clothes[s].NakedEdges);
                    var kndls = JoinToSingleCurve(cmb);
                    Brep csb = clothes[s].JoinedBreps[0].DuplicateBrep();
                    CurveHelper.DrawCurve(System.Drawing.Color.Blue, kndls, StringTable2.GetString475());
                    csb.JoinNakedEdges(0.1);
                    csb.CullUnusedEdges();
                    csb.CullUnusedFaces();
                    csb.Compact();
                    csb.Repair(0.1);
                    var eri = TrimBrepWithOpenCurve(csb, kndls);
                    clothes[s].JoinedBreps[0] = eri.DuplicateBrep();
                }
            }
            return clothes;
        }

        Brep LayoutSegments(List<SectionProfile> boats)
        {
            Brep gogo = null;
            double lol = -2000;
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
            double jh = 0;
            var xAxis = new Vector3d(1, 0, 0);
            xAxis.Rotate(jh, new Vector3d(0, 0, 1));
            for (int i = 0; i < boats.Count; i++)
            {
                SectionProfile abo = boats[i];
                var leap = abo.TopInnerPoint - abo.TopPoint;

                double myn = SignedAngleBetweenXY(xAxis, leap);
                abo.RotateAbout(-myn, abo.TopPoint);
            }
            for (int i = 0; i < boats.Count; i++)
            {
                SectionProfile abo = boats[i];
                if (abo.StartTrimmed)
                {
                    abo.MoveBy(new Vector3d(0, lol, 0));
                }
                if (!abo.StartTrimmed)
                {
                    var mqrm = boats[i].TopPoint;
                    var mqpa = boats[i - 1].TopInnerPoint - mqrm;
                    mqpa += new Vector3d(dd, 0, 0);
                    abo.MoveBy(mqpa);
                }
                DrawBreps(System.Drawing.Color.Blue, abo.SectionCurves(), StringTable2.GetString475());
                CurveHelper.DrawCurve(System.Drawing.Color.Brown, abo.LeftCurve(), StringTable2.GetString475());
            }
            return gogo;
        }

        #endregion


        #endregion

        #endregion

    }
}
