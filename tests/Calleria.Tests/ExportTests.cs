namespace Calleria.Tests
{
    // Jobs 18-20: export the wing shape as JSON (read back by WingLoader as a template), regenerate the workbook from the
    // template wing (Excel settings), and the new-wing wizard after Save As (SaveAsState, RhinoExcelExporter).
    public class ExportTests
    {
        // The export, as a user runs it: refused (a warning) until the workbook is attached; then, with the curves assigned, the
        // JSON beside the document holds the curves, the workbook's inputs and its labels, and WingLoader reads it as a template.
        [Fact]
        public void ExportedWingShapeReadsBackAsATemplate()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            string json = Path.ChangeExtension(host.Doc.Path, null) + StringTable2.GetString511();
            try
            {
                Assert.Equal(StringTable2.GetString508(), Host.Answer(DialogResult.OK, () => host.ViewModel.ExportCommand.Execute(null)));
                Assert.False(File.Exists(json));

                host.ViewModel.InitializeExcelCommand.Execute(null);
                var assigned = Wing.Inputs.Take(5).ToList();   // edges, middle profile, strut top and bottom
                foreach (var a in assigned) { host.Select(a[1]); host.ViewModel.SelectCommand.Execute(a[0]); }
                Assert.Equal(StringTable2.GetString508(), Host.Answer(DialogResult.OK, () => host.ViewModel.ExportCommand.Execute(null)));

                var wing = WingLoader.ReadWingFile(json);
                Assert.Equal("SampleWing", wing.GetName());
                var read = new[] { wing.GetOuterPoints(), wing.GetInnerPoints(), wing.GetLeftPoints(), wing.GetRightPoints(), wing.GetTopPoints() };
                foreach (var (points, name) in read.Zip(assigned, (p, a) => (p, a[1])))
                {
                    var curve = (Curve)host.Doc.Objects.First(o => o.Name == name).Geometry;
                    Assert.True(points.Length > 2 && points[0].DistanceTo(curve.PointAtStart) < 1e-9 && points.Last().DistanceTo(curve.PointAtEnd) < 1e-9, name);
                    Assert.All(points, p => Assert.True(curve.ClosestPoint(p, out double t) && curve.PointAt(t).DistanceTo(p) < 1e-6, name));
                }
                var inputs = wing.GetLayer();
                var data = store.GetFreshWingData();
                Assert.Equal((data.Left(), data.Right(), data.Radius()), (inputs.WingShapeSpan, inputs.WingShapeChord, inputs.WingShapeCenterSweepAngle));
                Assert.Equal(data.Heights, inputs.RibSpacings.Take(data.Heights.Count));
                Assert.Equal(5.44, wing.GetThickness(), 12);   // the template's area (m²) and aspect ratio
                Assert.Equal(3200 / 1700.0, wing.GetRadius(), 12);
                Assert.Contains(inputs.CellLabels, l => l.Row == 2 && l.Column == 2 && l.CellValue == "Rib position % of LE");
            }
            finally { store.OnDocumentClose(null, null); }
        }

        // Generate (the Excel settings dialog's button): the workbook is rewritten from template wing [0] with the dialog's bay count
        // and LE mode, saved, and the wing recomputed, which meets the licence check; Show shows Excel.
        [Fact]
        public void GenerateRewritesTheWorkbookFromTheTemplateWing()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            try
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                var vm = new WingViewModel(store);
                Assert.Equal(6, vm.FirstSheetIndex + 1);   // the sample's six bays, as the dialog shows them
                vm.FirstSheetIndex = 3;                    // four bays
                vm.GIsSingle = true;                       // continuous leading edge
                vm.GenerateCommand.Execute(null);
                Assert.StartsWith(StringTable2.GetString14(), vm.FileName);   // the recompute's refusal: the licence gate (UnsafeNativeMethods)
                Assert.Contains("UnsafeNativeMethods", vm.FileName);
                Assert.Equal(StringTable2.GetString20(), host.Doc.Strings.GetValue(StringTable2.GetString128()));

                // The template's six rib positions 16..92 resampled to four bays, in the saved file and in what the computation reads.
                var saved = Host.Cells(Path.ChangeExtension(host.Doc.Path, ".xlsx"), "B5", "B6", "B7", "B8", "L3", "L4");
                Assert.Equal(new object[] { 16.0, 42.7, 69.3, 92.0, 3200.0, 1700.0 }, saved);
                Assert.Equal(new[] { 16.0, 42.7, 69.3, 92.0 }, store.GetFreshWingData().Heights);

                store.excelMan.xlApp.Visible = false;
                vm.ShowExcelCommand.Execute(null);
                Assert.True(store.excelMan.xlApp.Visible);
            }
            finally { store.OnDocumentClose(null, null); }
        }

        // The wizard as a user goes through it: Save As asks for the new name, the dialog opens on the template list; Next three
        // times, then Finish writes <new>.xlsx (span x chord = the size in m², span / chord = the gap), replaces the document's
        // objects by the template's leading edge, trailing edge and middle profile scaled to it, and attaches the new workbook.
        [Fact]
        public void WizardFinishCreatesTheWorkbookAndTheSeedCurves()
        {
            var host = new Host();
            var store = host.PlugIn.Store;
            string path = Path.Combine(host.Folder, "NewWing.3dm");
            try
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                Rhino.Input.RhinoGet.Answers.Enqueue(path);
                var pages = new List<string>();
                Host.Answer(form =>
                {
                    foreach (var text in new[] { "Next >", "Next >", "Next >", "Finish" })
                    {
                        pages.Add(Host.All(form).OfType<Label>().First().Text);
                        Host.All(form).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
                    }
                }, () => host.ViewModel.SaveAsWizardCommand.Execute(null));
                Assert.Equal(new[] { "Save As (1/4)", "Save As (2/4)", "Save As (3/4)", "Save As (4/4)" }, pages);
                Assert.Equal(path, RhinoDoc.ActiveDoc.Path);

                var size = Host.Cells(Path.ChangeExtension(path, ".xlsx"), "L3", "L4", "B22");
                double span = (double)size[0], chord = (double)size[1];
                Assert.Equal(50.0, size[2]);   // the long-panel width %, beside the merged title rows
                Assert.Equal(5.44, span * chord / 1e6, 2);   // the template's size, the gap clamped to its range 2.00..2.82
                Assert.Equal(2.0, span / chord, 2);

                var doc = RhinoDoc.ActiveDoc;
                var curves = doc.Objects.Where(o => o.Geometry is Curve).ToDictionary(o => o.Name, o => (Curve)o.Geometry);
                Assert.Equal(new[] { StringTable2.GetString158(), StringTable2.GetString159(), StringTable2.GetString160() }, curves.Keys);
                Assert.Equal(doc.Objects.First(o => o.Name == StringTable2.GetString158()).Id.ToString(), doc.Strings.GetValue(StringTable2.GetString149()));
                var end = curves[StringTable2.GetString158()].PointAtEnd;   // the sample's LE end (-1600, 850) scaled as span and chord
                Assert.True(end.DistanceTo(new Point3d(-1600 * span / 3200, 850 * chord / 1700, 0)) < 1, end.ToString());
                Assert.Equal(StringTable2.GetString20(), doc.Strings.GetValue(StringTable2.GetString128()));
                Assert.Equal((span, 50.0), (store.GetFreshWingData().Left(), store.GetFreshWingData().MinimumValue()));   // the store works on the new workbook
            }
            finally { store.OnDocumentClose(null, null); }
        }

        // An invalid choice (the size beyond the chosen template's range): the summary page shows why, Finish is disabled, and
        // pressing it anyway writes nothing and leaves the document alone.
        [Fact]
        public void WizardRefusesASizeOutsideTheTemplatesRange()
        {
            var host = new Host();
            var state = new SaveAsState(host.PlugIn.Store);
            var objects = host.Doc.Objects.Select(o => o.Id).ToList();
            state.SelectProfile(state.Profiles().ToList().FindIndex(p => p.GetName() == "SmallWing"));   // 3.48 m²: sizes 1.0 to 8.7
            state.SetSize(9.0);
            for (int i = 0; i < 3; i++) state.NextCommand().Execute(null);
            Assert.Equal(3, state.CurrentPage());
            Assert.Equal("The size must lie between 1.0 and 8.7.", state.Error());
            Assert.False(state.FinishCommand().CanExecute(null));
            state.FinishCommand().Execute(null);
            Assert.Empty(Directory.GetFiles(host.Folder, "*.xlsx"));
            Assert.Equal(objects, host.Doc.Objects.Select(o => o.Id));
        }
    }
}
