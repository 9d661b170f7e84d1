using System.Reflection;
using App.Caching;
using App.Surfaces;

namespace Calleria.Tests
{
    // Issue 12: UnrollCommand's parameters and OffsetCommand. From the panel each meets a licence check; behind the checks
    // the tests start from a computed wing built from the sample curves and the workbook (Computed below), once for the class:
    // each unroll lays out on its own layer, and what a test changes in the wing it puts back.
    public class UnrollTests : IClassFixture<UnrollTests.Computed>
    {
        public const string Refused = "The type initializer for 'nativeUnrolligClassses.UnsafeNativeMethods' threw an exception.";
        readonly Host h;
        readonly CanopyModel2 m;
        public UnrollTests(Computed c) { h = c.Host; m = c.Model; h.ViewModel.ErrorText = ""; h.ViewModel.DisplayError = false; }

        [Fact]
        public void Panel_EachUnrollRunsToItsResultOrALicenceCheck()
        {
            var vm = h.ViewModel;
            // the infill panel: the strut's solid turned a quarter about Y, then about Z, laid green on Preview and arranged in its slot
            var solid = m.Result.MiddleStrut2.Solid.GetBoundingBox(true);
            vm.UnrollCommand.Execute("InfillPanel");
            var laid = On(h, StringTable2.GetString476()).Single();
            Assert.IsType<Brep>(laid.Geometry);
            Assert.Equal(System.Drawing.Color.Green.ToArgb(), laid.Attributes.ObjectColor.ToArgb());
            var box = laid.Geometry.GetBoundingBox(true);   // its extents in x, y, z are the solid's in y, z, x
            Assert.Equal(solid.Max.Y - solid.Min.Y, box.Max.X - box.Min.X, 3);
            Assert.Equal(solid.Max.Z - solid.Min.Z, box.Max.Y - box.Min.Y, 3);
            Assert.Equal(solid.Max.X - solid.Min.X, box.Max.Z - box.Min.Z, 3);
            Assert.Equal(new GridLayout().GetSlotY(GridLayout.Slot.Preview, m.Result) - GridLayout.Margin, box.Max.Y, 3);
            Assert.False(vm.DisplayError);
            // the LE unroll builds a curve set per tube panel, then meets the native unroll: nothing laid out yet
            int patterns = On(h, StringTable2.GetString473()).Count;
            vm.UnrollCommand.Execute("LeadingEdge");
            Assert.Equal(Refused, vm.ErrorText);
            Assert.True(vm.DisplayError);
            Assert.Equal(patterns, On(h, StringTable2.GetString473()).Count);
            // the sail canopy first clears its layer, then meets the native unroll of the first panel
            vm.ErrorText = "";
            var old = h.Doc.Objects.AddPoint(new Point3d(1, 2, 3), new Rhino.DocObjects.ObjectAttributes { LayerIndex = h.Doc.Layers.FindName(StringTable2.GetString472()).Index });
            vm.UnrollCommand.Execute("SailCanopy");
            Assert.Equal(Refused, vm.ErrorText);
            Assert.Null(h.Doc.Objects.FindId(old));
            // the continuous LE and the middle strut recompute first: the licence check refuses and the computed wing stays
            foreach (var part in new[] { "ContinuousLeadingEdge", "MiddleStrut" })
            {
                vm.ErrorText = "";
                vm.UnrollCommand.Execute(part);
                Assert.Equal(Refused, vm.ErrorText);
                Assert.Same(m, h.PlugIn.Store.wingCalculator);
            }
        }

        [Fact]
        public void LeadingEdge_BehindTheNativeUnroll_LaysTheFlatPanelsOnPatterns_InTheMainSlot()
        {
            var back = m.Result.BackSource;
            int n = back.GetSurfaces().Count;
            // UnrollPanels' curve set per tube panel, flattened by the Rhino unroller where the plug-in unrolls natively
            var sets = back.GetSurfaces().Select((s, i) => new BrepCurveSet(s, i == 0, i == n - 1, back.GetInnerCurves()[i].DuplicateCurve())).ToList();
            foreach (var set in sets) { set.UnrollBrep(0.1, 0.1, 0.01); set.LoadPoints(true, true); set.AssignCurves(); }
            var unroll = new UnrollingCommand(m.Result, -1.0);
            Wing.Call(unroll, "DrawCurveSets", sets, true, "_");
            Wing.Call(unroll, "ArrangeUnrollLayer", sets);
            var laid = On(h, StringTable2.GetString473());
            Assert.Equal(n, laid.Count(o => o.Geometry is Brep));
            var box = Rhino.Geometry.BoundingBox.Empty;
            foreach (var o in laid) box.Union(o.Geometry.GetBoundingBox(true));
            Assert.Equal(new GridLayout().GetSlotY(GridLayout.Slot.Main, m.Result) - GridLayout.Margin, box.Max.Y, 3);
        }

        [Fact]
        public void MiddleStrut_WarnsOfItsDefault_OnlyWhenTheDividersAreEmpty()
        {
            // behind RecomputeWing's licence check
            var dividers = ((ChannelData)Wing.Field(m, "parameters")).Totals();
            var strut = m.Result.MiddleStrut2;
            var (kept, guides, outlines) = (dividers.ToList(), strut.GuideCurves.ToList(), strut.OutlineCurves.ToList());
            Assert.NotEmpty(dividers);
            try
            {
                Assert.Null(Host.Answer(DialogResult.OK, m.ApplySpacingDefaults));
                // the workbook's dividers empty: the strut with its guide and outline curves warns, takes its default and lays out
                dividers.Clear();
                Assert.Equal(StringTable2.GetString494(), Host.Answer(DialogResult.OK, m.ApplySpacingDefaults));
                // a strut without them has no sections to space: no warning
                strut.GuideCurves.Clear();
                strut.OutlineCurves.Clear();
                Assert.Null(Host.Answer(DialogResult.OK, m.ApplySpacingDefaults));
            }
            finally { dividers.Clear(); dividers.AddRange(kept); strut.GuideCurves.AddRange(guides); strut.OutlineCurves.AddRange(outlines); }
        }

        static List<Rhino.DocObjects.RhinoObject> On(Host h, string layer) =>
            h.Doc.Objects.Where(o => h.Doc.Layers[o.Attributes.LayerIndex].Name == layer).ToList();

        // The computed wing (Wing.Computed: CanopyModel2.Generate's steps behind the checks, the workbook attached as the panel does it),
        // and the middle strut that Generate's BuildMiddleStrut would make: SectionModel.Rebuild loads the strut curves, then lofts
        // natively (RibBuilder.Prepare); here its section surface is Rhino's loft between the strut's top and bottom profiles, and
        // that loft is also its solid, turned about the first rib's start.
        public sealed class Computed : Wing.Computed
        {
            public Computed() => AddStrut(Host, Model, P);
        }

        static void AddStrut(Host h, CanopyModel2 m, ChannelData p)
        {
            var ribs = m.Result.FrontSource.Ribs;
            var st = new SectionModel(h.PlugIn.Store.selectedCurves, p, Wing.SideProfiles[0], Wing.SideProfiles[1], ribs);
            foreach (var n in new[] { "PolylineGuides", "PolylineOutlines" }) Set(st, n, new List<PolylineCurve>());
            foreach (var n in new[] { "GuideCurves", "OutlineCurves" }) Set(st, n, new List<Curve>());
            Wing.Call(st, "LoadCurves", st.Height);
            st.IsFinal = st.GuideCurves.Count + st.OutlineCurves.Count > 0;
            st.Breps = Brep.CreateFromLoft(new[] { st.TopCurve, st.BottomCurve }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false).ToList();
            st.Solid = st.Breps[0];
            var loft = new App.Caching.RibBuilder(new List<CircleSectionComponent>(), ribs, new List<Curve>(), new List<Point3d>());
            Set(loft, "Origin", ribs[0].GetStartPoint());
            Wing.Call(st, "Loft", loft);
            m.Result.MiddleStrut2 = st;
        }

        static void Set(object target, string property, object value) => target.GetType().GetProperty(property).SetValue(target, value);
    }

    // OffsetCommand: its own document, no computed wing needed.
    public class OffsetTests
    {
        [Fact]
        public void Offset_SelectedCurvesMeetTheNativeOffset_NothingSelectedNothingHappens()
        {
            var h = new Host();
            h.ViewModel.InitializeExcelCommand.Execute(null);
            int count = h.Doc.Objects.Count;
            h.Doc.Objects.UnselectAll();
            h.ViewModel.OffsetCommand.Execute("1");    // nothing selected: nothing to offset
            Assert.Equal(count, h.Doc.Objects.Count);
            Assert.False(h.ViewModel.DisplayError);
            h.Select("LeadingEdge");
            h.ViewModel.OffsetCommand.Execute("4");
            Assert.Equal(UnrollTests.Refused, h.ViewModel.ErrorText);
            Assert.Equal(count, h.Doc.Objects.Count);
            h.PlugIn.Store.OnDocumentClose(null, null);
        }
    }
}
