using System.Reflection;
using App.Caching;
using App.Surfaces;
using Calleria.UI.Stores;

namespace Calleria.Tests
{
    // The wing computed behind the licence checks, for the jobs that start from a computed wing (preview, bake, unroll, ...):
    // what ParameterStore.ComputeWing and CanopyModel2.Generate do after ValidateLicenceC, step by step through the project's own
    // members, from the sample document's curves (assigned with SelectCommand) and the template workbook's parameters (readFile).
    // WingBuilder lofts its ribs with the native Utility.Loft, which meets the second licence check: BuildWing and
    // RecalculateFromRibs run up to that refusal, and the lofts between the same ribs come from the Rhino stand-in (Brep.CreateFromLoft).
    public static class Wing
    {
        // The side views of the middle profile and of the first rib that Generate draws (DrawSideProfiles) for the middle strut.
        public static Curve[] SideProfiles;

        public static readonly string[][] Inputs =
        {
            new[] { "LeadingEdge", "LeadingEdge" }, new[] { "TrailingEdge", "TrailingEdge" }, new[] { "MiddleProfile", "MiddleProfile" },
            new[] { "StroutTop", "StrutTop" }, new[] { "StroutBottomCurve", "StrutBottom" }, new[] { "StrutRibLine", "StrutRib" },
        };

        // Assigns the sample curves as a user does: select the named object, press the parameter's button.
        public static void Assign(Host host)
        {
            foreach (var i in Inputs) { host.Select(i[1]); host.ViewModel.SelectCommand.Execute(i[0]); }
        }

        // The template workbook's parameters, read as InitializeExcel reads <doc>.xlsx (a copy beside the document).
        public static ChannelData Parameters(Host host)
        {
            string book = Path.Combine(host.Folder, "Parameters.xlsx");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ParameterStore).Assembly.Location), "test.xlsx"), book, true);
            return host.PlugIn.Store.excelMan.readFile(book, new Microsoft.Office.Interop.Excel.Application());
        }

        // One computed wing for a test class (an xunit class fixture): the sample document, its workbook attached as the panel
        // does it (InitializeExcel), the wing computed once from the sample curves and the template's parameters.
        public class Computed : IDisposable
        {
            public readonly Host Host = new Host();
            public readonly ChannelData P;
            public readonly CanopyModel2 Model;
            public Computed() { Host.ViewModel.InitializeExcelCommand.Execute(null); P = Parameters(Host); Model = Compute(Host, P); }
            public void Dispose() { Host.PlugIn.Store.globalPreviewConduit.Enabled = false; Host.PlugIn.Store.OnDocumentClose(null, null); }
        }

        public static CanopyModel2 Compute(Host host, ChannelData p = null)
        {
            Assign(host);
            p = p ?? Parameters(host);
            var store = host.PlugIn.Store;
            var curves = store.selectedCurves;
            // ParameterStore.ComputeWing (not threaded)
            var m = new CanopyModel2(in p, store.globalPreviewConduit);
            curves.ResolveSplitFlapAssignments();
            m.BaseGeometry = curves;
            m.LeadingCurve = curves.LEadingCurve;
            m.LeadingCurveId = curves.MidStrutCurve;
            m.ReferenceCurve = curves.TEdgeCurve;
            m.ReferenceCurveId = curves.BottomEdge;
            m.ProfileCurve = curves.TopEdge;
            m.ProfileCurveId = curves.MiddleLeverPath;
            m.ApplyPreview(store.previewPreferences);
            store.wingCalculator = m;
            // CanopyModel2.Generate
            Call(m, p.IsVisible() ? "DrawSketch" : "ClearSketch", p.IsVisible() ? new object[] { p } : new object[0]);
            bool tensioned = (bool)Call(m, "CheckTensioned", true); // continuous LE would ask the licence (MarkContinuousLEStart): not the sample's mode
            Call(m, "EnsureLayers");
            var r = m.Result;
            r.LeftEdge2(m.LeadingCurve);
            r.RightEdge2 = m.ReferenceCurve;
            bool dihedral = RhinoDoc.ActiveDoc.Strings.GetValue(StringTable2.GetString134()) == StringTable2.GetString135();
            var front = new WingBuilder(p, m.LeadingCurve, dihedral);
            Loft(front, front.BuildWing, p);
            r.TubeBreps = front.GetSurfaces();
            r.TipCurve2 = m.ProfileCurve.DuplicateCurve();
            var mid = new WingBuilder(p, m.LeadingCurve, dihedral);
            mid.SetFrontCurves(new List<Curve>(front.GetSectionCurves()));
            Loft(mid, mid.RecalculateFromRibs, p); // its SegmentPoints stay the dihedral LE points: the wave points while keel/adjust angles are 0
            Assert.False(tensioned); // the SweepBuilders run in continuous-LE mode only
            r.Rings = front.Circles;
            r.Spans = front.GetRibLines();
            r.Tips = front.GetSectionPoints();
            r.MainCurves = front.GetSectionCurves();
            r.RearCurves = front.GetBackCurves();
            r.SecondaryCurves = front.GetInnerCurves();
            r.Anchors = front.SegmentPoints;
            r.Supports = (List<Point3d>)Call(m, "BuildSupportPoints");
            r.UpperTubes = (List<Curve>)Call(m, "BuildUpperTubes");
            r.ProfileCurve = (Curve)Call(m, "BuildProfileCurve");
            var side = new object[] { front, r.ProfileCurve, null, null };
            Call(m, "DrawSideProfiles", side);
            Curve curve = (Curve)side[2], curve2 = (Curve)side[3], curve3 = curve?.DuplicateCurve(), curve4 = curve2?.DuplicateCurve();
            r.BackSource = mid;
            r.FrontSource = front;
            r.LeadingPanelBreps2(mid.GetSurfaces());
            r.LeadingPanelCurves2 = mid.GetSectionCurves();
            r.FoldCurves2 = mid.GetInnerCurves();
            r.StrutCurves2 = mid.GetBackCurves();
            var chart = (ChartBuilder)Field(m, "chart");
            chart.SetSecondarySeries(front);
            chart.SetPrimarySeries(mid);
            chart.BuildChart();
            r.LeftWing2 = chart;
            SideProfiles = new[] { curve, curve2 };
            // BuildMiddleStrut: SectionModel.Rebuild lofts the strut's sections natively (RibBuilder.Prepare) and meets the licence
            // check there (see ComputeTests): the result keeps its empty default strut.
            var strut = Assert.Throws<TargetInvocationException>(() => Call(m, "BuildMiddleStrut", front, curve, curve2, mid));
            Assert.IsType<TypeInitializationException>(strut.InnerException);
            if ((p.Width() != 0.0 || (p.LowerLimit() != 0.0 && p.LowerLimit() != -1000.0)) && r.MiddleStrut2.IsBuilt())
                r.TensionedMiddleStrut = (SectionModel)Call(m, "BuildTensionedMiddleStrut", front, curve3, curve4, mid, r.MiddleStrut2);
            Call(m, "BuildLayout", tensioned);
            var plot = (SectionPlot)Field(m, "sectionPlot");
            plot.SetModel(front);
            plot.SetBreps(r.CanopyBreps);
            plot.SetSectionCurve(r.ProfileCurve);
            if (chart.Bounds().IsValid) plot.ExpandExtent(chart.Bounds().Max.X + 1000.0);
            plot.BuildPlot();
            r.RightWing2 = plot;
            r.ReprojectToPlane();
            m.RefreshPreview(); // Generate's last step: CollectPreviewGeometry with the preview flags
            return m;
        }

        // WingBuilder.BuildSurfaces stops at its native loft (the licence refusal); what it and its caller make from there on.
        static void Loft(WingBuilder wb, Action build, ChannelData p)
        {
            var refusal = Assert.Throws<TypeInitializationException>(build);
            Assert.IsType<DllNotFoundException>(refusal.InnerException);
            var ribs = wb.Ribs;
            var surfaces = new List<Brep>();
            wb.SetOuterCurves(new List<Curve>());
            for (int i = 0; i + 1 < ribs.Count; i++)
            {
                wb.GetOuterCurves().Add(new LineCurve(ribs[i].GetAxisPoint(), ribs[i + 1].GetAxisPoint()));
                if (!Curve.DoDirectionsMatch(ribs[i].Path, ribs[i + 1].Path)) ribs[i].Path.Reverse();
                foreach (var loft in Brep.CreateFromLoft(new[] { ribs[i].Path, ribs[i + 1].Path }, Point3d.Unset, Point3d.Unset, LoftType.Normal, false))
                {
                    loft.Repair(0.1);
                    surfaces.Add(loft);
                }
            }
            wb.SetSurfaces(surfaces);
            wb.SetRibLines(ribs.Select(x => x.Path).ToList());
            Call(wb, "SetProjectedPoints", Call(wb, "CalculatePolarPoints", ribs, p.Lows(), p.Highs(), p.Medians()));
            wb.SetBackCurves((List<Curve>)Call(wb, "BuildFarPointLines", ribs));
        }

        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Calls a member that Generate calls from inside its class (out arguments come back in args).
        public static object Call(object o, string name, params object[] args)
        {
            var m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length && x.GetParameters()
                .Select((q, i) => args[i] == null || (q.ParameterType.IsByRef ? q.ParameterType.GetElementType() : q.ParameterType).IsInstanceOfType(args[i])).All(b => b));
            return m.Invoke(o, args);
        }

        public static object Field(object o, string name) => o.GetType().GetField(name, All).GetValue(o);
    }
}
