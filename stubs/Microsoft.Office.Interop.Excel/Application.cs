// Stand-in for Excel's interop assembly (Excel is a host program): application, workbooks and sheets kept in memory;
// Workbooks.Open reads and Save/SaveAs write real .xlsx files (Xlsx.cs). No Excel process or window exists here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IOPath = System.IO.Path;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void WorkbookEvents_SheetChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        public Application() { Workbooks = new Workbooks(this); }
        public Workbooks Workbooks { get; }
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public int Hwnd => 0; // no main window exists
        public Workbook ActiveWorkbook => Workbooks.Active;
        // Closes every workbook; unsaved changes are dropped (no prompt is shown here).
        public void Quit() { foreach (var wb in Workbooks.List.ToArray()) wb.Close(false); }
    }

    public class Workbooks : IEnumerable
    {
        internal readonly List<Workbook> List = new List<Workbook>();
        internal Workbook Active;
        int added;
        internal Workbooks(Application app) { Application = app; }
        public Application Application { get; }
        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        // An already open workbook of the same file is returned as it is, as Excel does.
        public Workbook Open(string Filename)
        {
            string full = IOPath.GetFullPath(Filename);
            var wb = List.Find(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (wb == null)
            {
                if (!System.IO.File.Exists(full)) throw new COMException("'" + Filename + "' could not be found.");
                wb = new Workbook(Application, full);
                Xlsx.Read(full, wb);
                List.Add(wb);
            }
            return Active = wb;
        }

        public Workbook Add()
        {
            var wb = new Workbook(Application, null) { BookName = "Book" + ++added };
            wb.AddSheet("Sheet1");
            List.Add(wb);
            return Active = wb;
        }
    }

    public class _Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal string File, BookName;
        internal _Workbook(Application app, string file) { Application = app; File = file; Saved = true; }
        public Application Application { get; }
        public Sheets Sheets => new Sheets(this);
        public string FullName => File ?? BookName;
        public bool Saved { get; set; }

        internal Worksheet AddSheet(string name) { var ws = new Worksheet((Workbook)this, name); SheetList.Add(ws); return ws; }
        // The stand-in keeps values, not formulas, so there is nothing to recalculate.
        // (Excel's own Workbook has no Calculate; a late-bound call fails there.)
        public void Calculate() { }

        // A workbook never saved goes to the working folder under its name, as Excel uses its default folder.
        public void Save() => SaveAs(File ?? IOPath.Combine(Environment.CurrentDirectory, BookName + ".xlsx"));

        // Always writes an Open XML workbook (.xlsx); FileFormat and AccessMode change nothing here.
        public void SaveAs(object Filename, object FileFormat = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange)
        {
            string full = IOPath.GetFullPath(Filename.ToString());
            Xlsx.Write(full, this);
            File = full;
            Saved = true;
        }

        // Saves first when SaveChanges is true (under Filename if given); otherwise unsaved changes are dropped.
        public void Close(object SaveChanges = null, object Filename = null)
        {
            if (SaveChanges is bool save && save)
            {
                if (Filename is string f) SaveAs(f); else Save();
            }
            var books = Application.Workbooks;
            books.List.Remove((Workbook)this);
            if (books.Active == this) books.Active = books.List.Count > 0 ? books.List[books.List.Count - 1] : null;
        }
    }

    public class Workbook : _Workbook
    {
        internal Workbook(Application app, string file) : base(app, file) { }
        public event WorkbookEvents_SheetChangeEventHandler SheetChange;

        internal void Changed(Worksheet ws, Range target)
        {
            Saved = false;
            if (!Application.EnableEvents || SheetChange == null) return;
            foreach (WorkbookEvents_SheetChangeEventHandler handler in SheetChange.GetInvocationList())
            {
                // Excel calls its event sinks through COM and ignores their failures: the write stands. The failure is shown here.
                try { handler(ws, target); }
                catch (Exception e) { Console.Error.WriteLine("Excel SheetChange handler failed: " + (e.InnerException ?? e).Message); }
            }
        }
    }

    public class Sheets : IEnumerable
    {
        readonly _Workbook wb;
        internal Sheets(_Workbook wb) { this.wb = wb; }
        public object this[object Index] => Index is string s
            ? wb.SheetList.Find(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new COMException("No sheet named " + s)
            : wb.SheetList[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => wb.SheetList.GetEnumerator();
    }
}
