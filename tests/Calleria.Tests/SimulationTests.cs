using System.Reflection;
using System.Threading;
using App.Surfaces;
using Calleria.UI.Stores;

namespace Calleria.Tests
{
    // Jobs 14 and 15: the form-finding simulation (Kangaroo goals, abort) and the Kiwi3D simulation (input deck, outside solver, results).
    // Both start with RecomputeWing, which meets the licence check; the tests behind it give SimulationSolver and SimulationExporter
    // the computed model they would get, built from stand-in geometry.
    public class SimulationTests
    {
        // A small inflatable tube as WingBuilder gives it (half wing, mirror origin at the world origin): three rib rings at x = 0, -60,
        // -120 lofted where the code calls the native loft. The tip ring is warped out of its plane, so that no planar plate closes it:
        // the stand-in meshes each face on its own, and a plate not welded to the tube would drift away under pressure.
        static App.Caching.CanopyModel SmallTube()
        {
            var ribs = new[] { 0.0, -60, -120 }.Select(x => new App.Caching.CircleCurveDriver { Path = new PolylineCurve(Enumerable.Range(0, 25).Select(i => i * Math.PI / 12)
                .Select(a => new Point3d(x + (x < -100 ? 3 * Math.Sin(2 * a) : 0), (30 + x / 10) * Math.Cos(a), (30 + x / 10) * Math.Sin(a)))) }).ToList();
            var wing = new WingBuilder(null, null) { Ribs = ribs };
            wing.SetSurfaces(Brep.CreateFromLoft(ribs.Select(r => r.Path), Point3d.Unset, Point3d.Unset, LoftType.Normal, false).ToList());
            return new App.Caching.CanopyModel { BackSource = wing };
        }

        // From the panel both buttons need the workbook, then run into the licence check through RecomputeWing; the error box shows it.
        // Abort then cancels the store's token of that run: a solve given it stops at its next report.
        [Fact]
        public void SimulationsStopAtTheLicenceCheckAndAbortCancels()
        {
            var host = new Host();
            var vm = host.ViewModel;
            var store = host.PlugIn.Store;
            Assert.Equal("", Host.Answer(DialogResult.OK, () => vm.SimulationLauncherCommand.Execute(null)));   // "Calleria hasn't been initialized..."
            vm.InitializeExcelCommand.Execute(null);
            try
            {
                Assert.Equal("Calleria Kiwi3D Simulation", Host.Answer(DialogResult.OK, () => vm.Kiwi3DSimulationLauncherCommand.Execute(null)));
                Assert.Equal("Calleria Simulation", Host.Answer(DialogResult.OK, () => vm.SimulationLauncherCommand.Execute(null)));
                Assert.Equal("Recomputing wing...", vm.ErrorText);
                Assert.True(vm.SimulationLauncherCommand.CanExecute(null) && vm.Kiwi3DSimulationLauncherCommand.CanExecute(null));   // not left running
                Assert.Null(store.wingCalculator);
                var refusal = Assert.IsType<TypeInitializationException>(store.RunSimulationAsync(null).Exception.InnerException);   // what the box said
                Assert.Equal("nativeUnrolligClassses.UnsafeNativeMethods", refusal.TypeName);
            }
            finally { store.OnDocumentClose(null, null); }

            var cts = (CancellationTokenSource)typeof(ParameterStore).GetField("_simulationCts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store);
            var sim = new SimulationSolver(SmallTube(), new TuningParameters());
            int reports = 0;
            Assert.Throws<OperationCanceledException>(() => sim.Solve(null, new Sink<SolveReport>(r => { reports++; vm.AbortSimulationCommand.Execute(null); }), cts.Token));
            Assert.Equal(1, reports);
        }

        // The goals of the tube (springs, pressure, one anchor) settle under the tolerance; the result is baked on the simulation layer
        // with the rib paths and their mirrors, and a second bake replaces the first.
        [Fact]
        public void FormFindingConvergesAndBakes()
        {
            var host = new Host();
            var parameters = new TuningParameters();
            var sim = new SimulationSolver(SmallTube(), parameters);
            var interim = new List<SolveReport>();
            var report = sim.Solve(null, new Sink<SolveReport>(interim.Add));
            Assert.True(report.GetConverged(), report.Describe());
            Assert.True(report.GetMaxResidual() <= parameters.Tolerance() && report.GetIterationCount() < parameters.MaxIterations());
            Assert.Equal(report.GetIterationCount() / parameters.DecimalPlaces(), interim.Count);
            var mesh = report.GetMeshes().Single();
            var box = mesh.GetBoundingBox(true);
            Assert.Equal(-box.Min.X, box.Max.X, 6);                                     // the half tube and its mirror, solved together
            Assert.True(Radius(mesh) > Radius(interim[0].GetMeshes()[0]), "inflated by the pressure");

            for (int bake = 0; bake < 2; bake++)
            {
                sim.BakeResult(report, host.Doc);
                int layer = host.Doc.Layers.FindByFullPath(parameters.Source(), -1);
                var baked = host.Doc.Objects.Where(o => o.Attributes.LayerIndex == layer).ToList();
                Assert.Equal((1, 6), (baked.Count(o => o.Geometry is Mesh), baked.Count(o => o.Geometry is Curve)));
                Assert.Equal(baked.Select(o => o.Id.ToString()).OrderBy(s => s), host.Doc.Strings.GetValue(StringTable2.GetString218()).Split(';').OrderBy(s => s));
            }
        }

        // The round trip through the outside solver with the settings RunKiwi3DSimulationAsync gives it (the solver found beside the
        // plug-in): the deck written, the solver started (its progress lines reported), its results read back as surfaces and meshes, and baked.
        [Fact]
        public void Kiwi3DRoundTripThroughTheSolver()
        {
            var host = new Host();
            var settings = new SimulationSettings();
            var model = SmallTube();
            var exporter = new SimulationExporter(model, settings);
            var messages = new List<string>();
            var result = exporter.Export(null, new Sink<string>(messages.Add));
            Assert.True(result.IsEnabled(), result.OutputPath());
            Assert.Contains("Solver: step 10/10", messages.Select(m => m.Substring(0, Math.Min(m.Length, 18))));
            Assert.Contains("FINISHED", result.SourcePath());
            Assert.StartsWith(Path.Combine(Path.GetTempPath(), "CalleriaKiwi3D", "CalleriaModel"), result.Label());

            var source = model.BackSource.GetSurfaces()[0].Faces[0].UnderlyingSurface().ToNurbsSurface();
            var solved = result.Surfaces()[0];
            Assert.Equal(Enumerable.Range(0, source.KnotsU.Count).Select(i => source.KnotsU[i]), Enumerable.Range(0, solved.KnotsU.Count).Select(i => solved.KnotsU[i]));
            // the result file's patches in turn, each control point (CP <node> W <weight>) at its NODE line's coordinates
            var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(result.Label()), settings.ModelName() + StringTable2.GetString377()));
            var nodes = lines.Where(l => l.StartsWith("NODE ")).Select(l => l.Split(' ')).ToDictionary(t => t[1], t => new Point3d(double.Parse(t[3]), double.Parse(t[5]), double.Parse(t[7])));
            Assert.Equal(lines.Where(l => l.StartsWith("CP ")).Select(l => nodes[l.Split(' ')[1]]), result.Surfaces().SelectMany(Points));

            for (int bake = 0; bake < 2; bake++)
            {
                exporter.BakeToDocument(result, host.Doc);
                int layer = host.Doc.Layers.FindByFullPath(settings.LayerFullPath(), -1);
                var baked = host.Doc.Objects.Where(o => o.Attributes.LayerIndex == layer).ToList();
                Assert.Equal(result.Surfaces().Select(Points), baked.Where(o => o.Geometry is Brep).Select(o => Points(((Brep)o.Geometry).Faces[0].UnderlyingSurface().ToNurbsSurface())));
                Assert.Equal(result.Meshes().Count, baked.Count(o => o.Geometry is Mesh));
            }
        }

        // Without the solver (a wrong executable path, and the one built beside the plug-in moved away meanwhile) the deck is written
        // and the result says what is missing.
        [Fact]
        public void Kiwi3DWithoutTheSolverReportsIt()
        {
            var settings = new SimulationSettings();
            settings.ExecutablePath(Path.Combine(Path.GetTempPath(), "no-such-folder", "Kiwi3DSolver.exe"));
            string beside = Path.Combine(Path.GetDirectoryName(typeof(SimulationExporter).Assembly.Location), StringTable2.GetString410());
            File.Move(beside, beside + ".away");
            ImportSettings result;
            try { result = new SimulationExporter(SmallTube(), settings).Export(); } finally { File.Move(beside + ".away", beside); }
            Assert.False(result.IsEnabled());
            Assert.Equal(StringTable2.GetString406() + StringTable2.GetString410(), result.OutputPath());
            Assert.True(File.Exists(result.Label()));
            Assert.Null(result.Surfaces());
        }

        static List<Point3d> Points(NurbsSurface s) =>
            Enumerable.Range(0, s.Points.CountV).SelectMany(j => Enumerable.Range(0, s.Points.CountU).Select(i => s.Points.GetControlPoint(i, j).Location)).ToList();
        static double Radius(Mesh m) => Enumerable.Range(0, m.Vertices.Count).Select(i => (Point3d)m.Vertices[i]).Average(p => Math.Sqrt(p.Y * p.Y + p.Z * p.Z));

        class Sink<T> : IProgress<T> { readonly Action<T> report; public Sink(Action<T> report) { this.report = report; } public void Report(T value) => report(value); }
    }
}
