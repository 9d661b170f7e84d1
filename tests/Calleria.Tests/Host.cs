global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Windows.Forms;
global using App.Resources;
global using Canopy;
global using Rhino;
global using Rhino.Geometry;
global using Xunit;
global using Excel = Microsoft.Office.Interop.Excel;
using Calleria.UI.ViewModels;

// RhinoDoc.ActiveDoc and the plug-in are process-wide, as in Rhino: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Calleria.Tests
{
    // Does Rhino's part for a test, as CalleriaHost does: the sample document opened from a fresh folder,
    // the plug-in loaded, and the panel's view model created for its store.
    public sealed class Host
    {
        public static readonly string Root = FindRoot();
        public readonly RhinoDoc Doc;
        public readonly CalleriaPlugIn PlugIn;
        public readonly MainViewModel ViewModel;

        public Host(string document = "example/SampleWing.3dm")
        {
            string folder = Path.Combine(Path.GetTempPath(), "calleria-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetFileName(document));
            File.Copy(Path.Combine(Root, document), path);
            Doc = RhinoDoc.Open(path);
            PlugIn = new CalleriaPlugIn();
            ViewModel = new MainViewModel(PlugIn.Store);
            PlugIn.Store.mainViewModel = ViewModel;
        }

        public string Folder => Path.GetDirectoryName(Doc.Path);

        // Selects the sample document's objects of these names, as a user picks them.
        public void Select(params string[] names)
        {
            Doc.Objects.UnselectAll();
            foreach (var obj in Doc.Objects)
                if (Array.IndexOf(names, obj.Attributes.Name) >= 0) obj.Select(true);
        }

        // Runs the action and answers the modal dialog it opens (a WinForms MessageBox or form) as the user would; returns its caption.
        public static string Answer(DialogResult answer, Action action)
        {
            string caption = null;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (dialog != null) { caption = dialog.Text; dialog.DialogResult = answer; }
                };
                timer.Start();
                action();
            }
            return caption;
        }

        // Runs the action and hands each modal dialog it opens, once, to answer, which closes it as the user would (sets values, presses a button).
        public static void Answer(Action<Form> answer, Action action)
        {
            var answered = new HashSet<Form>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !answered.Contains(f));
                    if (dialog != null && answered.Add(dialog)) answer(dialog);
                };
                timer.Start();
                action();
            }
        }

        // The first sheet of the workbook the store works on.
        public Excel.Range Sheet => ((Excel._Worksheet)PlugIn.Store.excelMan.xlWorkbook.Sheets[1]).Range;

        // The values of these cells in a saved workbook, as Excel opens it.
        public static object[] Cells(string book, params string[] addresses)
        {
            var wb = new Excel.Application().Workbooks.Open(book);
            try { return addresses.Select(a => ((Excel._Worksheet)wb.Sheets[1]).Range[a].Value2).ToArray(); } finally { wb.Close(false); }
        }

        // What the action prints on the command line (RhinoApp.WriteLine).
        public static string Said(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(console); }
            return output.ToString();
        }

        // A dialog's controls, nested ones too.
        public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Calleria.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
