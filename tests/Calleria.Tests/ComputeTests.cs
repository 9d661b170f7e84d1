namespace Calleria.Tests
{
    // Jobs 4-6 (issue 11): compute the wing, preview it, bake it. Pressing Compute meets the licence check; the rest starts behind it
    // (Wing.Compute: Generate's steps with the stand-in's lofts in place of the native one). The wing is computed once for the class.
    public class ComputeTests : IClassFixture<Wing.Computed>
    {
        readonly Host host;
        readonly ChannelData p;
        readonly CanopyModel2 m;
        App.Caching.CanopyModel r => m.Result;

        public ComputeTests(Wing.Computed c) { host = c.Host; p = c.P; m = c.Model; }

        [Fact]
        public void ComputeButtonMeetsTheLicenceCheck()
        {
            Wing.Assign(host);
            var e = Assert.Throws<TypeInitializationException>(() => host.ViewModel.ComputeWingCommand.Execute(null));
            Assert.Contains("Licence token not found", e.InnerException.Message);
            Assert.Same(m, host.PlugIn.Store.wingCalculator); // nothing computed
            Assert.DoesNotContain("days remaining", host.ViewModel.ErrorText);
        }

        [Fact]
        public void GenerateRunsUpToTheNativeLoft()
        {
            var g = new CanopyModel2(p, host.PlugIn.Store.globalPreviewConduit) { LeadingCurve = host.PlugIn.Store.selectedCurves.LEadingCurve };
            // Mono has no Dispatcher.Invoke<T>(Func<T>): Generate must still compile, and run to WingBuilder's loft.
            var e = Assert.Throws<TypeInitializationException>(() => g.Generate(false));
            Assert.IsType<DllNotFoundException>(e.InnerException);
        }

        [Fact]
        public void WingIsBuiltFromTheSampleCurvesAndTheWorkbook()
        {
            var front = r.FrontSource;
            int n = front.Ribs.Count;
            // ribs: one per workbook row with a position, and an end rib on each side; their circles have the row's diameter
            Assert.Equal(p.Heights.Count + 2, n);
            for (int k = 0; k < n; k++) Assert.Equal(p.Widths[k], front.Ribs[k].BaseCircle.Diameter, 6);
            // the support points lie on the trailing edge, straight behind the tips (+Y)
            Assert.Equal(2 * n, r.Supports.Count); // and their mirror images
            var te = host.PlugIn.Store.selectedCurves.TEdgeCurve;
            for (int i = 0; i < n; i++)
            {
                var s = new Point3d(r.Supports[i].X, r.Supports[i].Y, 0);
                Assert.Equal(r.Tips[i].X, s.X, 3);
                Assert.True(r.Tips[i].Y < s.Y);
                te.ClosestPoint(s, out double t);
                Assert.True(te.PointAt(t).DistanceTo(s) < 1.0);
            }
            // the middle profile spans tip 0 to support 0 and is cambered upwards
            Assert.True(r.ProfileCurve.PointAtStart.DistanceTo(r.Tips[0]) < 1e-6);
            Assert.True(r.ProfileCurve.PointAtEnd.DistanceTo(r.Supports[0]) < 1e-6);
            Assert.True(r.ProfileCurve.PointAtNormalizedLength(0.4).Z > r.Tips[0].Z + 50);
            // side charts and canopy
            Assert.NotEmpty(r.LeftWing2.AxisCurves);
            Assert.NotEmpty(r.RightWing2.MainCurves);
            Assert.NotEmpty(r.CanopyBreps);
            // the mirror: every tube loft has its twin on the other side of the centre plane x = 0
            Assert.Equal((n - 1) * 2, r.TubeBreps.Count);
            foreach (var b in r.TubeBreps.Select(x => x.GetBoundingBox(true)))
                Assert.Contains(r.TubeBreps, o => { var ob = o.GetBoundingBox(true); return Math.Abs(ob.Min.X + b.Max.X) < 1 && Math.Abs(ob.Max.Y - b.Max.Y) < 1; });
        }

        // The form-finding's mesh of the computed wing (job 14 behind the licence check): BrepMeshBuilder meshes the mid wing's lofts,
        // the tip plates and their mirror images joined into one brep. The rib paths are closed loops about the size of the rib circles,
        // and neighbouring faces share their vertices along them, so the mesh welds into one closed surface: no naked edge.
        [Fact]
        public void SimulationMeshIsClosedAlongTheRibs()
        {
            var parameters = new TuningParameters();
            var builder = new App.Caching.BrepMeshBuilder();
            builder.BuildGoals(r, parameters);
            var system = new KangarooSolver.PhysicalSystem();
            builder.AssignParticleIndices(system, parameters.LearningRate());
            var mesh = builder.GetMeshes(system).Single();
            var uses = mesh.Faces.SelectMany(f => new[] { (f.A, f.B), (f.B, f.C), (f.C, f.A) }).GroupBy(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2)));
            Assert.All(r.BackSource.Ribs, x => Assert.True(x.Path.IsClosed && Math.Abs(x.Path.GetLength() / (Math.PI * x.BaseCircle.Diameter) - 1) < 0.02));
            Assert.DoesNotContain(uses, g => g.Count() == 1);
        }

        [Fact]
        public void SketchDrawsTheGuideFrameFromTheWingShapeCells()
        {
            Wing.Call(m, "DrawSketch", p); // Generate draws it when L9 (draw guide frame) is 1
            double chord = p.Right(), tipY = chord * p.Top() / 100 + chord * p.Bottom() / 100 / 2;
            Func<Point3d, Point3d, bool> line = (a, b) => host.Doc.Objects.Any(o => o.Geometry is Curve c && c.PointAtStart.DistanceTo(a) < 1e-6 && c.PointAtEnd.DistanceTo(b) < 1e-6);
            Assert.True(line(Point3d.Origin, new Point3d(0, chord, 0)));
            Assert.True(line(new Point3d(0, chord, 0), new Point3d(-p.Left() / 2, tipY, 0)));
        }

        [Fact]
        public void MidWingKeepsTheSowLineLengthsOfTheFrontWing()
        {
            var mid = r.BackSource.GetSectionCurves();
            Assert.Equal(2 * mid.Count, r.MainCurves.Count); // the front wing's, and their mirror images
            for (int i = 0; i < mid.Count; i++) Assert.Equal(r.MainCurves[i].GetLength(), mid[i].GetLength(), 0);
        }

        [Fact]
        public void MiddleStrutIsBuiltFromTheStrutCurvesUpToItsNativeLoft()
        {
            var curves = host.PlugIn.Store.selectedCurves;
            // as CanopyModel2.BuildMiddleStrut makes it
            var s = new App.Caching.SectionModel(curves, p, Wing.SideProfiles[0], Wing.SideProfiles[1], r.FrontSource.Ribs) { IsMirrored = false };
            s.Scale(p.Scale()); s.Offset(p.Offset()); s.Thickness(p.Tolerance());
            s.Rows(p.ThirdIndex()); s.Columns(p.FourthIndex()); s.Layers(p.FifthIndex());
            var e = Assert.Throws<TypeInitializationException>(() => s.Rebuild());
            Assert.IsType<DllNotFoundException>(e.InnerException);
            // before the loft: the strut's top and bottom curves and its side profiles, moved up by its height; the profiles drawn
            Assert.Single(s.GuideCurves);
            Assert.Single(s.OutlineCurves);
            Assert.Equal(curves.UpperCurves[0].PointAtStart.Y + s.Height, s.GuideCurves[0].PointAtStart.Y, 6);
            Assert.Equal(curves.LowerCurves[0].PointAtEnd.Y + s.Height, s.OutlineCurves[0].PointAtEnd.Y, 6);
            Assert.Equal(Wing.SideProfiles[0].PointAtStart.Y + s.Height, s.TopCurve.PointAtStart.Y, 6);
            Assert.Contains(host.Doc.Objects, o => o.Geometry is Curve c && c.PointAtStart.DistanceTo(s.TopCurve.PointAtStart) < 1e-6);
        }

        [Fact]
        public void ContinuousLeadingEdgeSweepsRunUpToTheirNativeLoft()
        {
            // as Generate configures pProfilesGen and pProfilesGenMid in continuous-LE mode (which first asks the licence: MarkContinuousLEStart)
            foreach (var looped in new[] { false, true })
            {
                var sweep = new App.Surfaces.SweepBuilder(looped ? r.BackSource : r.FrontSource, m.ReferenceCurve, p.Count()) { Percentages = p.Peaks(), Width = p.Minimum(), Height = p.Maximum() };
                sweep.Thickness(p.Valleys());
                if (looped) { sweep.Depth = p.Zoom(); sweep.Margin = p.Yaw(); }
                sweep.IsLooped(looped);
                var e = Assert.Throws<TypeInitializationException>(() => sweep.Generate());
                Assert.IsType<DllNotFoundException>(e.InnerException);
            }
        }

        [Fact]
        public void RedrawShowsWhatThePreviewFlagsAllow()
        {
            var vm = host.ViewModel;
            Func<IEnumerable<object>, bool> drawn = items => host.Doc.Views.ActiveView.LastFrame.Drawn.Any(d => items.Contains(d.Geometry));
            try
            {
                host.Doc.Views.Redraw();
                Assert.True(drawn(r.CanopyBreps) && drawn(r.TubeBreps) && drawn(r.Spans));
                vm.DrawCanopy = false; // the check box: sets the flag and redraws the computed wing
                Assert.False(drawn(r.CanopyBreps));
                Assert.True(drawn(r.TubeBreps) && drawn(r.Spans));
                vm.DrawLeadingTube = false;
                Assert.False(drawn(r.TubeBreps) || drawn(r.Spans));
                vm.DrawCanopy = true;
                Assert.True(drawn(r.CanopyBreps));
            }
            finally { vm.DrawCanopy = vm.DrawLeadingTube = true; }
        }

        [Fact]
        public void BakePutsTheFlaggedComponentsOnTheirLayers()
        {
            var vm = host.ViewModel;
            Func<string, int> breps = layer => host.Doc.Objects.Count(o => o.Geometry is Brep && host.Doc.Layers[o.Attributes.LayerIndex].Name == layer);
            Func<string, int> curves = layer => host.Doc.Objects.Count(o => o.Geometry is Curve && host.Doc.Layers[o.Attributes.LayerIndex].Name == layer);
            int canopy = breps(StringTable2.GetString221()), profiles = curves(StringTable2.GetString470()), tube = breps(StringTable2.GetString22());
            vm.BakeCanopy = vm.BakeProfiles = true;
            vm.BakeLeadingTube = false;
            vm.BakeCommand.Execute(null);
            Assert.Equal(canopy + r.CanopyBreps.Count, breps(StringTable2.GetString221()));
            Assert.Equal(profiles + r.MainCurves.Count + r.UpperTubes.Count + r.LowerTubes.Count, curves(StringTable2.GetString470()));
            Assert.Equal(tube, breps(StringTable2.GetString22()));
            vm.BakeCanopy = vm.BakeProfiles = false;
            vm.BakeLeadingTube = true;
            vm.BakeCommand.Execute(null);
            Assert.Equal(tube + r.TubeBreps.Count, breps(StringTable2.GetString22()));
            Assert.Equal(canopy + r.CanopyBreps.Count, breps(StringTable2.GetString221())); // not baked twice
        }
    }

    // Computing the wing from other curves than the sample's, in a document of their own (the class above keeps its computed wing).
    public class ComputeOtherWingTests
    {
        // A smaller wing, its leading and trailing edges drawn at 0.9 of the sample's: the middle point at which RebuildPath re-seams the
        // tip rib's closed path lies within rounding of the path's start, a seam that Rhino takes as already there. The wing computes,
        // the tip rib's path starting at its middle point.
        [Fact]
        public void WingComputesWhenARibSeamFallsAtItsPathStart()
        {
            var host = new Host();
            foreach (var name in new[] { "LeadingEdge", "TrailingEdge" })
                host.Doc.Objects.Transform(host.Doc.Objects.Single(o => o.Attributes.Name == name).Id, Transform.Scale(Point3d.Origin, 0.9), true);
            try
            {
                var p = Wing.Parameters(host);
                var wing = Wing.Compute(host, p).Result;
                var ribs = wing.FrontSource.Ribs;
                Assert.Equal(p.Heights.Count + 2, ribs.Count);
                Assert.Equal(2 * (ribs.Count - 1), wing.TubeBreps.Count);
                var tip = ribs[ribs.Count - 1];
                Assert.True(tip.Path.IsClosed && tip.Path.PointAtStart.DistanceTo(tip.GetMidPoint()) < 1e-6);
            }
            finally { host.PlugIn.Store.globalPreviewConduit.Enabled = false; host.PlugIn.Store.OnDocumentClose(null, null); }
        }
    }
}
