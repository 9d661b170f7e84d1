using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calleria.UI.ViewModels;
using Canopy;
using Rhino;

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
            var answered = new System.Collections.Generic.HashSet<Form>();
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

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Calleria.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
