using Calleria.UI.Stores;

namespace Calleria.Tests
{
    // Jobs 2 and 21: the parameter workbook <doc>.xlsx beside the document (InitializeExcel, the reader, save, Save As, close, open).
    public class WorkbookTests
    {
        // The panel's Initialize Excel creates the workbook from the template; the user's edits in Excel are read back under the
        // consumers' members, saved with the document, and read again when the document is reopened (initialized by itself).
        [Fact]
        public void InitializeExcelCreatesTheWorkbookAndReadsBackTheUsersEdit()
        {
            var host = new Host();
            string book = Path.Combine(host.Folder, "SampleWing.xlsx");
            Assert.False(File.Exists(book));
            WithDocumentEvents(host, store =>
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                Assert.True(File.Exists(book));
                Assert.True(store.ExcelInitialized);
                var data = store.GetFreshWingData();
                Assert.Equal((3200.0, 1700.0, 10.0), (data.Left(), data.Right(), data.Radius()));   // span L3, chord L4, centre sweep L8

                host.Sheet["L3"].Value2 = 3500;   // the user types a new span into the sheet
                Assert.Equal(3500, store.GetFreshWingData().Left());

                host.Doc.Write();                   // Save: the workbook is saved with the document
                Assert.Equal(3500.0, Host.Cells(book, "L3")[0]);

                RhinoDoc.Open(host.Doc.Path);       // closes the document (and its workbook) and opens it again
                Assert.False(store.ExcelInitialized);
                IdleUntil(() => store.ExcelInitialized);   // after the open debounce (1500 ms) it initializes again
                Assert.True(store.ExcelInitialized);
                Assert.Equal(3500, store.GetFreshWingData().Left());
            });
        }

        // Save As copies the workbook (with the edits not yet saved) to the new name; after the debounce the store works on that copy.
        [Fact]
        public void SaveAsCarriesTheWorkbookToTheNewName()
        {
            var host = new Host();
            string old = Path.Combine(host.Folder, "SampleWing.xlsx"), copy = Path.Combine(host.Folder, "Wing2.xlsx");
            WithDocumentEvents(host, store =>
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                host.Sheet["L4"].Value2 = 1800;   // chord
                host.Doc.Write(Path.Combine(host.Folder, "Wing2.3dm"));
                Assert.True(File.Exists(copy));
                Assert.Null(store.excelMan.xlWorkbook);
                IdleUntil(() => store.excelMan.xlWorkbook != null);   // the Save As debounce (500 ms) initializes Excel for the new name
                Assert.Equal(copy, store.excelMan.xlWorkbook.FullName);
                Assert.Equal(1800, store.GetFreshWingData().Right());

                host.Sheet["L4"].Value2 = 1900;   // later edits go to the new workbook only
                host.Doc.Write();
                Assert.Equal(new object[] { 1900.0 }, Host.Cells(copy, "L4"));
                Assert.Equal(new object[] { 1800.0 }, Host.Cells(old, "L4"));
            });
        }

        // The reader (ChannelData.Process) takes a rib as present only where its position (column B) is filled: an emptied cell drops
        // that rib from every per-rib column, as the template's empty rows 11-18 are dropped.
        [Fact]
        public void AnEmptyRibPositionDropsThatRibFromEveryColumn()
        {
            var host = new Host();
            WithDocumentEvents(host, store =>
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                host.Sheet["B7"].Value2 = "";     // rib 3 (48 %, diameter 165, sow-to angle 75)
                var data = store.GetFreshWingData();
                Assert.Equal(new double[] { 16, 32, 64, 80, 92 }, data.Heights);
                Assert.Equal(new double[] { 200, 190, 180, 150, 130, 110, 90 }, data.Widths);   // middle D3, ribs, end D4
                Assert.Equal(new double[] { 50, 65, 70, 80, 85, 90, 90 }, data.Ends);
                Assert.Equal(6, data.Indices().Count);
                Assert.Equal(new double[] { 40 }, data.Totals());   // strut dividers C50:C58: empty cells are left out as well
            });
        }

        // A workbook of the old layout (A49 "LE Continuous strut" = 1) is migrated when it is read: the document goes to continuous
        // LE mode, B49 becomes -1 under its new label, and the reader follows both.
        [Fact]
        public void LegacyContinuousStrutRowIsMigrated()
        {
            var host = new Host();
            string book = Path.Combine(host.Folder, "SampleWing.xlsx");
            var app = new Excel.Application();
            var wb = app.Workbooks.Open(Path.Combine(Path.GetDirectoryName(typeof(ParameterStore).Assembly.Location), "test.xlsx"));
            var ws = (Excel._Worksheet)wb.Sheets[1];
            ws.Range["A49"].Value2 = "LE Continuous strut";
            ws.Range["B49"].Value2 = 1;
            wb.Close(true, book);
            WithDocumentEvents(host, store =>
            {
                host.ViewModel.InitializeExcelCommand.Execute(null);
                var data = store.GetFreshWingData();
                Assert.Equal("Continuous", host.Doc.Strings.GetValue("LEMode"));
                Assert.True(data.IsLocked());
                Assert.Equal(-1, data.Count());
                Assert.Equal("Hybrid LE: smooth segment count", host.Sheet["A49"].Value2);
            });
        }

        // Rhino sits idle (its timers run) until done, for at most 20 s.
        static void IdleUntil(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) RhinoApp.RunIdle(200);
        }

        // Rhino's document events reach the store as the panel attaches them (CalleriaPanel.cs); afterwards they are detached and
        // Excel is closed (its attachment is static).
        static void WithDocumentEvents(Host host, Action<ParameterStore> run)
        {
            var store = host.PlugIn.Store;
            RhinoDoc.CloseDocument += store.OnDocumentClose;
            RhinoDoc.EndSaveDocument += store.OnSaveDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate += store.OnDocumentOpen;
            RhinoApp.Idle += store.OnIdleEvent;
            try { run(store); }
            finally
            {
                RhinoDoc.CloseDocument -= store.OnDocumentClose;
                RhinoDoc.EndSaveDocument -= store.OnSaveDocument;
                RhinoDoc.EndOpenDocumentInitialViewUpdate -= store.OnDocumentOpen;
                RhinoApp.Idle -= store.OnIdleEvent;
                store.OnDocumentClose(null, null);
            }
        }
    }
}
