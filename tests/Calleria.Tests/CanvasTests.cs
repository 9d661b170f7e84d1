using System.Drawing;
using App.Caching;
using Rhino.DocObjects;
using CanvasContext = Canopy.CanopyModel;

namespace Calleria.Tests
{
    // Job 12, the canopy canvas. Its context comes from unrolling the computed sail canopy (LayoutBuilder.BuildOutput after
    // CanopyModel2.PositionScene), which sits behind the licence check: the tests build that context from stand-in geometry.
    public class CanvasTests
    {
        // What unrolling the canopy leaves: a 3D canopy patch (a cone's piece) lofted between its left curve (edge D) and right curve
        // (edge E), and its flat layout, unrolled: side edge A (the image of D), bottom edge C (of E), top edge B at the tip.
        static CanvasContext Context()
        {
            var d = Curve.CreateInterpolatedCurve(new[] { new Point3d(0, 0, 400), new Point3d(-500, 0, 360), new Point3d(-1000, 0, 240), new Point3d(-1500, 0, 0) }, 3);
            var e = d.DuplicateCurve();
            e.Transform(Transform.Scale(new Point3d(-750, 4000, 200), 0.7));
            var patch = Brep.CreateFromLoft(new[] { d, e }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
            var unroller = new Unroller(patch);
            unroller.AddFollowingGeometry(new[] { d, e });
            var flatPatch = unroller.PerformUnroll(out var flat, out _, out _);
            return new CanvasContext
            {
                SideCurves = { flat[0] }, BottomCurves = { flat[1] }, TopCurves = { new LineCurve(flat[0].PointAtEnd, flat[1].PointAtEnd) },
                Surfaces = flatPatch.ToList(), LeftCurves = { d }, RightCurves = { e }, Anchor = d.PointAtStart, Patches = { patch },
                Markers = { new CanvasContext.Marker { Patch = patch, Guide = d } },
                Frame = new Plane(flat[0].PointAtStart, flat[0].TangentAtStart), // the centre line, square to the side edge's centre end
            };
        }

        // The point a fraction u along the edges and v across from the first edge to the second (the canopy's grid).
        static Point3d At(Curve first, Curve second, double u, double v)
        {
            Point3d a = first.PointAtNormalizedLength(u), b = second.PointAtNormalizedLength(u);
            return a + (b - a) * v;
        }

        // A curve the user draws on the flat canopy, selected.
        static Guid Draw(Host host, CanvasContext context)
        {
            var curve = Curve.CreateInterpolatedCurve(new[] { (0.2, 0.25), (0.45, 0.4), (0.7, 0.75) }.Select(p => At(context.EdgeA(), context.EdgeC(), p.Item1, p.Item2)), 3);
            var id = host.Doc.Objects.AddCurve(curve, new ObjectAttributes { Name = "Drawn", ObjectColor = Color.Blue, ColorSource = ObjectColorSource.ColorFromObject });
            host.Select("Drawn");
            return id;
        }

        static RhinoObject[] OnLayer(RhinoDoc doc, string layer) => doc.Objects.FindByLayer(doc.Layers.FindName(layer));

        static void Near(Point3d expected, Point3d actual, double tolerance = 1) =>
            Assert.True(expected.DistanceTo(actual) < tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void CapturedCurveIsMappedOntoTheCanopyKeptInTheDocumentAndReloaded()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            var context = Context();
            context.Refresh();                                          // PositionScene writes the context to the document strings
            store.wingCalculator = new CanopyModel2(new ChannelData()); // a computed wing: its canopy breps, no unrolled layout yet
            store.wingCalculator.Result.CanopyBreps.AddRange(context.Patches);
            store.wingCalculator.Result.MainRig2 = new LayoutBuilder();
            var drawn = Draw(host, context);
            var start = At(context.EdgeA(), context.EdgeC(), 0.2, 0.25);

            using (new Calleria.UI.Views.CanopyCanvasForm(store))      // the canvas window, its preview box ticked
                store.CaptureCanopyCanvasCurve(CanopyAnchor.Side);
            Assert.Equal("Canopy canvas: added Side curve (1 total), replaced the drawn original.", host.ViewModel.ErrorText);
            Assert.Null(host.Doc.Objects.FindId(drawn));
            Assert.Equal(new[] { "Profile-0" }, host.Doc.Strings.GetEntryNames("CanopyCanvasCurves"));
            var restored = store.GetCanopyCanvasContext();             // read back from the strings, the patches from the wing
            Assert.True(restored.IsFromDocument());
            Assert.Single(restored.Patches);
            // baked where it was drawn, in its colour, and mirrored about the frame
            var baked = OnLayer(host.Doc, "Canopy canvas").Select(o => (Curve)o.Geometry).ToArray();
            Assert.Equal(2, baked.Length);
            Near(start, baked[0].PointAtStart);
            var mirrored = start;
            mirrored.Transform(Transform.Mirror(context.Frame));
            Near(mirrored, baked[1].PointAtStart);
            Assert.Equal(Color.Blue.ToArgb(), store.CanopyCanvas.Curves()[0].Argb);
            // the preview: the flat curves, and the curves on the 3D canopy, at the same place of its grid
            Assert.Equal(2, store.globalPreviewConduit.PatternedPolylines().Count);
            Assert.Equal(2, store.globalPreviewConduit.Polylines().Count);
            Assert.Equal(4, host.Doc.Views.ActiveView.LastFrame.Drawn.Count(d => d.Kind == "PatternedPolyline"));   // both drawn
            Near(At(context.EdgeD(), context.EdgeE(), 0.2, 0.25), store.globalPreviewConduit.Polylines()[0].Polyline[0], 5);

            host.Doc.Write();                                           // save, reopen: the capture comes back from the document
            var doc = RhinoDoc.Open(host.Doc.Path);
            Assert.Single(store.CanopyCanvas.Curves());
            Near(start, store.CanopyCanvas.BuildCurve(store.CanopyCanvas.Curves()[0], store.GetCanopyCanvasContext()).PointAtStart);
            store.RebuildCanopyCanvasCurves();
            Assert.Equal(2, OnLayer(doc, "Canopy canvas").Length);

            Assert.True(store.RemoveCanopyCanvasCurveAt(0));
            Assert.False(store.RemoveCanopyCanvasCurveAt(0));
            Assert.Empty(doc.Strings.GetEntryNames("CanopyCanvasCurves"));
            Assert.Empty(OnLayer(doc, "Canopy canvas"));
        }

        [Fact]
        public void CaptureWithoutSelectedCurveOrContextIsReported()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            host.Select();                                              // nothing selected: the code asks to select a curve (OK goes on)
            Assert.Equal(App.Resources.StringTable2.GetString420(), Host.Answer(DialogResult.OK, () => store.CaptureCanopyCanvasCurve(CanopyAnchor.TopFace)));
            Assert.Equal("Canopy canvas: select a single drawn curve on the unrolled canopy, then assign it.", host.ViewModel.ErrorText);

            var drawn = Draw(host, Context());                          // a curve, but no canopy unrolled: no context
            store.CaptureCanopyCanvasCurve(CanopyAnchor.TopFace);
            Assert.Equal("Canopy canvas: The canopy model is not complete.", host.ViewModel.ErrorText);
            Assert.True(host.ViewModel.DisplayError);
            Assert.NotNull(host.Doc.Objects.FindId(drawn));
            Assert.Empty(store.CanopyCanvas.Curves());
        }

        [Fact]
        public void BakesTheEdgesAndTheFlattenedCheckOfACanvasCurve()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            var context = Context();
            context.Refresh();
            Draw(host, context);
            store.CaptureCanopyCanvasCurve(CanopyAnchor.TopFace);
            store.BakeCanopyCanvasSpineDiagnostics();
            store.BakeCanopyCanvasSpineDiagnostics();                   // a second bake replaces the first
            Assert.Equal(5, OnLayer(host.Doc, "Canopy canvas debug").Length);

            var said = Host.Said(() =>
            {
                store.BakeCanopyCanvasFlattenedCheck();                 // the context read from the document has no markers
                store.CanopyCanvas.ExportCurves(Context());             // the unrolled wing's context: the curve cut on the 3D patch, unrolled
            });
            Assert.Contains("No markers to flatten.", said);
            var check = OnLayer(host.Doc, "Canopy canvas debug").Select(o => (Curve)o.Geometry).Skip(5).Single();
            Near(At(context.EdgeA(), context.EdgeC(), 0.2, 0.25), check.PointAtStart, 5); // the flattened cut lies where the curve was drawn
            Near(At(context.EdgeA(), context.EdgeC(), 0.7, 0.75), check.PointAtEnd, 5);
        }

        // A canvas curve's colour profile is kept in the document strings: its version tag, separators, flags and
        // round-trip number format must read back what they wrote.
        [Fact]
        public void ColorProfileReadsBackWhatItWrites()
        {
            var profile = new ColorProfile { Mode = CanopyAnchor.TopFace, IsMirrored = true, IsReversed = true, Argb = -65536 };
            profile.Segments(5);
            profile.Points.Add(new ColorProfile.CurvePoint(0.1, 1.0 / 3.0, true));
            profile.Points.Add(new ColorProfile.CurvePoint(0.9, -2.5e-7));

            var read = ColorProfile.Parse(profile.Serialize(), out bool legacy);

            Assert.False(legacy);
            Assert.Equal(CanopyAnchor.TopFace, read.Mode);
            Assert.True(read.IsMirrored && read.IsReversed);
            Assert.Equal(5, read.Segments());
            Assert.Equal(-65536, read.Argb);
            Assert.Equal(1.0 / 3.0, read.Points[0].Y);
            Assert.True(read.Points[0].Smooth);
            Assert.Equal(-2.5e-7, read.Points[1].Y);
            Assert.False(read.Points[1].Smooth);
        }
    }
}
