using App.Caching;
using App.Surfaces;
using Calleria.Localization;
using Calleria.Scaling;
using Calleria.UI.Stores;

namespace Calleria.Tests
{
    // Jobs 16 and 17: scale the wing (the view model of the WPF ScalingWindow, and WingScaler) and resize it to a target area and
    // aspect ratio (ScaleWingCommand with the Eto TuningDialog), on the sample wing.
    // The wing tests share one computed wing (Wing.Compute, behind the licence check, with the workbook attached); what they
    // change in the document and the workbook they undo, or it does not matter to the others (Match frame's wing shape).
    public class ScaleTests : IClassFixture<Wing.Computed>
    {
        readonly Host host;
        readonly CanopyModel2 wing;
        ParameterStore Store => host.PlugIn.Store;
        public ScaleTests(Wing.Computed c) { host = c.Host; wing = c.Model; }

        // Resize: the dialog offers the wing's area (m²) and aspect ratio; OK with new ones scales the leading and trailing edge (same objects)
        // about the leading edge's centre end, span by sqrt(area*AR) and chord by sqrt(area/AR), in one undo record, writes span and chord
        // (L3, L4) and recomputes, which meets the licence check.
        [Fact]
        public void ResizeScalesTheCurvesUndoablyAndWritesSpanAndChord()
        {
            var r = wing.Result;
            double area = r.Span(), ar = r.Height() * r.Height() / area, l3 = Cell("L3"), l4 = Cell("L4");
            var objects = new[] { "LeadingEdge", "TrailingEdge" }.Select(n => host.Doc.Objects.Single(x => x.Name == n).Id).ToList();
            var before = objects.Select(Points).ToList();
            decimal[] offered = null;
            Assert.Throws<TypeInitializationException>(() => Host.Answer(dialog =>
            {
                var steppers = Host.All(dialog).OfType<NumericUpDown>().ToList();
                offered = steppers.Select(s => s.Value).ToArray();
                steppers[0].Value = 6m; steppers[1].Value = 3m;
                Press(dialog, StringTable2.GetString4());
            }, () => host.ViewModel.ScaleWingCommand.Execute(null)));

            Assert.True(area > 0);
            Assert.Equal(new[] { r.ActiveArea(), r.SpanWidth() * r.SpanWidth() / r.ActiveArea() }.Select(v => Math.Round(v, 2)), offered.Select(v => (double)v));
            double sx = Math.Sqrt(6 * 3 / (area * ar)), sy = Math.Sqrt(6 / 3.0 / (area / ar));
            var a = Ends(Store.selectedCurves.LEadingCurve)[0];
            for (int i = 0; i < objects.Count; i++)
                Assert.Equal(before[i].Select(p => new Point3d(a.X + (p.X - a.X) * sx, a.Y + (p.Y - a.Y) * sy, a.Z + (p.Z - a.Z) * sy)), Points(objects[i]), new PointComparer());
            Assert.Equal(new[] { Math.Round(l3 * sx), Math.Round(l4 * sy) }, new[] { Cell("L3"), Cell("L4") });
            Assert.True(host.Doc.Undo());
            Assert.Equal(before, objects.Select(Points), new ListComparer());
        }

        // Resize, the dialog's cross-section button: the station angles of the ribs go to E3 (root), E4 (tip) and E5.. (the others) in an
        // undo record of their own; the recompute after it meets the licence check, which the dialog shows; undo writes the old values back.
        [Fact]
        public void ResizeWritesTheStationAnglesUndoably()
        {
            var r = wing.Result;
            var cs = new StationAngles(r.GridLineHost, r.coordinateSystems, r.SpanwiseCoordinateValues).ComputeAngles();
            var rows = Enumerable.Range(3, 16).Select(row => "E" + row).ToList();
            var before = rows.Select(Cell).ToList();
            string status = null;
            Host.Answer(dialog =>
            {
                Press(dialog, StringTable2.GetString10());
                status = Host.All(dialog).OfType<Label>().Last().Text;
                Press(dialog, StringTable2.GetString5());
            }, () => host.ViewModel.ScaleWingCommand.Execute(null));

            Assert.Contains("UnsafeNativeMethods", status);
            var expected = new[] { cs[0], cs[cs.Count - 1] }.Concat(cs.Skip(1).Take(cs.Count - 2)).Select(v => Math.Round(v, 2));
            Assert.Equal(expected.Concat(before.Skip(cs.Count)), rows.Select(Cell));
            Assert.True(host.Doc.Undo());
            Assert.Equal(before, rows.Select(Cell));
        }

        // The scaling window's view model: filled from the workbook's wing shape (L5:L8); Match frame measures the wing's curves and writes
        // the wing shape (L3:L8) and takes it; Reset goes back to scale 1 and the workbook's values; Preview and Apply compute the scaled
        // wing, which meets the licence check at its loft: reported, nothing baked.
        [Fact]
        public void ScalingViewModelMatchesTheFrameResetsAndReportsTheLicenceCheck()
        {
            var scaling = new ScalingViewModel(Store);
            Func<double[]> shape = () => new[] { scaling.WingtipPositionPct, scaling.WingtipLengthPct, scaling.WingtipAngle, scaling.CenterSweepAngle };
            Assert.Equal(new[] { "L5", "L6", "L7", "L8" }.Select(Cell), shape());
            scaling.MatchFrameCommand.Execute(null);
            var le = Ends(wing.LeadingCurve);
            double chord = le[0].DistanceTo(Ends(wing.ReferenceCurve)[0]);
            Assert.Equal(new[] { 2 * (le[0].X - le[1].X), chord, (le[1].Y - le[0].Y - chord / 8) / chord * 100, 25 }, new[] { "L3", "L4", "L5", "L6" }.Select(Cell), new DoubleComparer());
            Assert.Equal(new[] { "L5", "L6", "L7", "L8" }.Select(Cell), shape());
            Assert.NotEqual(0, scaling.WingtipAngle);
            var matched = shape();
            scaling.SpanScale = 1.3; scaling.WingtipAngle = 1;
            scaling.ResetCommand.Execute(null);
            Assert.Equal(new[] { 1.0, 1.0 }, new[] { scaling.SpanScale, scaling.ChordScale });
            Assert.Equal(matched, shape());
            var said = Host.Said(() => { scaling.PreviewCommand.Execute(null); scaling.ApplyCommand.Execute(null); });
            foreach (var error in new[] { "Preview error: ", "Scaling error: " })
                Assert.Contains(error + "The type initializer for 'nativeUnrolligClassses.UnsafeNativeMethods'", said);
            Assert.DoesNotContain(host.Doc.Objects, x => host.Doc.Layers[x.Attributes.LayerIndex].Name == "Scaled Wing");
        }

        double Cell(string address) => Convert.ToDouble(host.Sheet[address].Value2);
        List<Point3d> Points(Guid id)
        {
            var c = (Curve)host.Doc.Objects.FindId(id).Geometry;
            return new[] { 0, 0.3, 0.7, 1 }.Select(t => c.PointAt(c.Domain.ParameterAt(t))).ToList();
        }
        // A curve's ends, the one at the centre (greater x) first.
        static Point3d[] Ends(Curve c) => new[] { c.PointAtStart, c.PointAtEnd }.OrderByDescending(p => p.X).ToArray();
                static void Press(Form dialog, string text) => Host.All(dialog).OfType<Button>().Single(b => b.Text == text).PerformClick();
        // Presses the command and closes the message box it shows; returns its text.
        internal static string MessageBox(System.Windows.Input.ICommand command)
        {
            string text = null;
            Host.Answer(box => { text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box); box.Close(); },
                () => command.Execute(null));
            return text;
        }
        class PointComparer : IEqualityComparer<Point3d> { public bool Equals(Point3d a, Point3d b) => a.DistanceTo(b) < 1e-6; public int GetHashCode(Point3d p) => 0; }
        class ListComparer : IEqualityComparer<List<Point3d>> { public bool Equals(List<Point3d> a, List<Point3d> b) => a.SequenceEqual(b, new PointComparer()); public int GetHashCode(List<Point3d> p) => 0; }
        class DoubleComparer : IEqualityComparer<double> { public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6; public int GetHashCode(double d) => 0; }
    }

    public class ScaleCommandTests
    {
        // Without a workbook, then without a computed wing, both commands and the scaling window's commands say so and change nothing.
        [Fact]
        public void CommandsReportTheMissingWorkbookAndWing()
        {
            var host = new Host();
            try
            {
                Assert.Equal("Calleria hasn't been initialized. Please use the Initialize button first.", ScaleTests.MessageBox(host.ViewModel.ScaleCommand));
                Assert.Contains(UiStrings.ExcelNotInitialized, Host.Said(() => host.ViewModel.ScaleWingCommand.Execute(null)));
                host.ViewModel.InitializeExcelCommand.Execute(null);
                int count = host.Doc.Objects.Count;
                Assert.Equal("Please compute the wing first (click Update).", ScaleTests.MessageBox(host.ViewModel.ScaleCommand));
                var said = Host.Said(() =>
                {
                    host.ViewModel.ScaleWingCommand.Execute(null);
                    var scaling = new ScalingViewModel(host.PlugIn.Store);
                    foreach (var command in new[] { scaling.PreviewCommand, scaling.ApplyCommand, scaling.MatchFrameCommand }) command.Execute(null);
                });
                foreach (var text in new[] { UiStrings.NoWingData, "Preview: No computed wing available.", "Scaling: No computed wing available.", "Wing calculator not available." })
                    Assert.Contains(text, said);
                Assert.Equal(count, host.Doc.Objects.Count);
            }
            finally { host.PlugIn.Store.OnDocumentClose(null, null); }
        }
    }
}
