using App.Caching;
using Rhino.DocObjects;

namespace Calleria.Tests
{
    // Job 3, assign the design curves: the panel's Select buttons (MainViewModel.SelectCommand with its eight parameters).
    public class SelectTests
    {
        // Per button: the sample objects it is pressed with, its document-string keys, the sub-layer it moves them to and the label it writes
        // (null: the button doesn't; leading/trailing edge and middle profile go to their layers when the document is loaded, see the reload test),
        // and the slots that the computation reads them from (ParameterStore, CanopyModel2, SectionModel).
        static readonly Dictionary<string, (string name, Func<CurvePageCache, string[]> keys, string layer, string label, Func<CurvePageCache, IEnumerable<Curve>> read)> Buttons =
            new Dictionary<string, (string, Func<CurvePageCache, string[]>, string, string, Func<CurvePageCache, IEnumerable<Curve>>)>
        {
            ["LeadingEdge"] = ("LeadingEdge", c => new[] { c.BaseCurveKey }, null, StringTable2.GetString648(), c => new[] { c.LEadingCurve }),
            ["TrailingEdge"] = ("TrailingEdge", c => new[] { c.GuideCurveKey }, null, StringTable2.GetString649(), c => new[] { c.TEdgeCurve }),
            ["MiddleProfile"] = ("MiddleProfile", c => new[] { c.AreaCurveKey }, null, null, c => new[] { c.TopEdge }),
            ["StroutTop"] = ("StrutTop", c => new[] { c.ObstacleCurvesKey, c.ObstaclePolylinesKey }, StringTable2.GetString478(), StringTable2.GetString653(), c => c.UpperCurves.Concat(c.UpperPolylines)),
            ["StroutBottomCurve"] = ("StrutBottom", c => new[] { c.BuildingCurvesKey, c.BuildingPolylinesKey }, StringTable2.GetString479(), StringTable2.GetString650(), c => c.LowerCurves.Concat(c.LowerPolylines)),
            ["StrutRibLine"] = ("StrutRib", c => new[] { c.ComponentCurvesKey }, StringTable2.GetString480(), StringTable2.GetString654(), c => c.ExtraCurves),
            ["InfillPanelEdges"] = ("InfillPanelEdge", c => new[] { c.TextThickness }, StringTable2.GetString481(), StringTable2.GetString655(), c => c.GetProfileCurves()),
            ["CurvesOnCanopy"] = ("CanopyCurve", c => new[] { c.LayerTop, c.LayerCW }, null, null, c => c.curvesTop.Concat(c.polyCW)),
        };
        public static IEnumerable<object[]> Parameters => Buttons.Keys.Select(k => new object[] { k });

        [Theory, MemberData(nameof(Parameters))]
        public void ButtonStoresMovesAndLabelsTheSelectedCurves(string parameter)
        {
            var host = new Host();
            var b = Buttons[parameter];
            var picked = host.Doc.Objects.Where(o => o.Name == b.name).ToList();
            var drawn = picked.Select(o => Shape((Curve)o.Geometry)).ToList();
            Assert.NotEmpty(picked);
            host.Select(b.name);
            host.ViewModel.SelectCommand.Execute(parameter);
            Assert.False(host.ViewModel.DisplayError, host.ViewModel.ErrorText);

            var cache = host.PlugIn.Store.selectedCurves;
            Assert.Equal(Ids(picked), Ids(b.keys(cache).SelectMany(k => Stored(host.Doc, k))));
            Assert.Equal(Mids(picked.Select(o => (Curve)o.Geometry)), Mids(b.read(cache)));
            Assert.Equal(drawn, picked.Select(o => Shape((Curve)host.Doc.Objects.FindId(o.Id).Geometry)));   // the document keeps the curves as drawn
            if (b.layer != null)
                Assert.All(picked, o => Assert.Equal(b.layer, host.Doc.Layers[host.Doc.Objects.FindId(o.Id).Attributes.LayerIndex].Name));
            var labels = host.Doc.Objects.Where(o => o.Name != null && o.Name.StartsWith(StringTable2.GetString656() + b.label + "_")).ToList();
            Assert.Equal(b.label == null ? 0 : picked.Count, labels.Count);
            Assert.All(labels, l => Assert.True(l.IsLocked && l.Geometry is TextEntity t && t.PlainText.StartsWith(b.label)));
        }

        [Fact]
        public void ReopenedDocumentReloadsTheAssignment()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            foreach (var p in new[] { "LeadingEdge", "TrailingEdge", "StroutTop", "StroutBottomCurve" }) { host.Select(Buttons[p].name); host.ViewModel.SelectCommand.Execute(p); }
            host.Doc.Objects.Delete(host.Doc.Objects.Single(o => o.Name == "StrutBottom"), true);   // an assigned curve deleted since is left out
            Assert.True(host.Doc.Write());
            var before = store.selectedCurves;
            RhinoDoc.EndOpenDocumentInitialViewUpdate += store.OnDocumentOpen;   // as the panel attaches it
            try { RhinoDoc.Open(host.Doc.Path); }
            finally { RhinoDoc.EndOpenDocumentInitialViewUpdate -= store.OnDocumentOpen; }

            var doc = RhinoDoc.ActiveDoc;
            var cache = store.selectedCurves;
            Assert.NotSame(before, cache);
            RhinoObject Obj(string name) => doc.Objects.Single(o => o.Name == name);
            Assert.Equal(Obj("LeadingEdge").Id, cache.MidStrutCurve);
            Assert.Equal(Obj("TrailingEdge").Id, cache.BottomEdge);
            Assert.Equal(Mids(new[] { (Curve)Obj("LeadingEdge").Geometry }), Mids(new[] { cache.LEadingCurve }));
            Assert.Equal(Mids(doc.Objects.Where(o => o.Name == "StrutTop").Select(o => (Curve)o.Geometry)), Mids(Buttons["StroutTop"].read(cache)));
            Assert.Empty(Buttons["StroutBottomCurve"].read(cache));
            Assert.Equal(StringTable2.GetString485(), doc.Layers[Obj("LeadingEdge").Attributes.LayerIndex].Name);
            Assert.Equal(StringTable2.GetString486(), doc.Layers[Obj("TrailingEdge").Attributes.LayerIndex].Name);
            Assert.Single(doc.Objects, o => o.Name == StringTable2.GetString656() + StringTable2.GetString648() + "_0");
        }

        // The single-curve buttons warn with a modal WinForms MessageBox (CurveHelper.TryGetSelectedCurve), answered here by Host.Answer.
        [Fact]
        public void SelectionThatIsNotACurveIsReported()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            host.Select("LeadingEdge");
            host.ViewModel.SelectCommand.Execute("LeadingEdge");
            string assigned = host.Doc.Strings.GetValue(store.selectedCurves.BaseCurveKey);
            host.Doc.Objects.AddPoint(new Point3d(0, 0, 0), new ObjectAttributes { Name = "Point" });
            host.Select("Point");

            Assert.Equal(StringTable2.GetString420(), Host.Answer(DialogResult.Cancel, () => host.ViewModel.SelectCommand.Execute("LeadingEdge")));
            Assert.Equal(assigned, host.Doc.Strings.GetValue(store.selectedCurves.BaseCurveKey));   // Cancel keeps the assignment
            Assert.NotNull(store.selectedCurves.LEadingCurve);
            Assert.Equal(StringTable2.GetString420(), Host.Answer(DialogResult.OK, () => host.ViewModel.SelectCommand.Execute("LeadingEdge")));
            Assert.Null(store.selectedCurves.LEadingCurve);                                          // OK clears it
            Assert.Equal(Guid.Empty.ToString(), host.Doc.Strings.GetValue(store.selectedCurves.BaseCurveKey));
        }

        // A polyline that the document holds as another kind of curve (here a poly-curve of lines) is assigned as a polyline.
        [Fact]
        public void StrutTopDrawnAsLinesIsAssignedAsAPolyline()
        {
            var host = new Host();
            var drawn = new PolyCurve();
            drawn.Append(new LineCurve(new Point3d(-7000, 0, 0), new Point3d(-6200, 250, 0)));
            drawn.Append(new LineCurve(new Point3d(-6200, 250, 0), new Point3d(-5300, 0, 0)));
            host.Doc.Objects.AddCurve(drawn, new ObjectAttributes { Name = "Lines" });
            host.Select("Lines");
            host.ViewModel.SelectCommand.Execute("StroutTop");
            Assert.False(host.ViewModel.DisplayError, host.ViewModel.ErrorText);
            Assert.Equal(Mids(new Curve[] { drawn }), Mids(host.PlugIn.Store.selectedCurves.UpperPolylines));
        }

        // The ids stored under a key: its value, or its entries (SaveGuidsToStrings).
        static IEnumerable<string> Stored(RhinoDoc doc, string key) =>
            new[] { doc.Strings.GetValue(key) }.Concat(doc.Strings.GetEntryNames(key).Select(e => doc.Strings.GetValue(key, e))).Where(v => v != null);
        static string Ids(IEnumerable<RhinoObject> objects) => Ids(objects.Select(o => o.Id.ToString()));
        static string Ids(IEnumerable<string> ids) => string.Join(" ", ids.OrderBy(s => s));
        // Where the curves lie in plan (the strut curves are read projected to the XY plane, the trailing edge extended at both ends).
        static string Mids(IEnumerable<Curve> curves) =>
            string.Join(" ", curves.Select(c => c.PointAtNormalizedLength(0.5)).Select(p => $"{Math.Round(p.X, 2) + 0.0:R},{Math.Round(p.Y, 2) + 0.0:R}").OrderBy(s => s));
        static string Shape(Curve c) => c.PointAtStart + " " + c.PointAtNormalizedLength(0.5) + " " + c.PointAtEnd;
    }
}
