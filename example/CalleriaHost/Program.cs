// CalleriaHost: does Rhino's part for the Calleria plug-in outside Rhino (see README).
// mono CalleriaHost.exe <document> <action>...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Calleria.UI.ViewModels;
using Canopy;
using Rhino;
using Rhino.Commands;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("usage: CalleriaHost <document> <action>..."); return 2; }
        Console.WriteLine("Actions: " + string.Join(", ", Actions.Keys) + ", Select:<parameter>=<names>, Unroll:<parameter>, Offset:<n>,\n  Preview:<flag>=on|off, BakeFlag:<flag>=on|off, AutoUnroll=on|off, SimScope=<n>, Panel:<command>[=Hide|Show|Toggle],\n  Save, SaveAs:<file>, Open[:<file>], Close, Idle:<ms>, Cell:<address>=<value> (typed into the workbook open in Excel),\n  Scale:<Apply|Reset|Preview|MatchFrame>|Scale:<property>=<value>, Resize[:<area>,<aspect ratio>|:cs],\n  Canvas:<Capture=<anchor>[,<name>]|Remove=<i>|Clear|Preview=on|off|Rebuild|BakeSpine|BakeCheck|Show=<ms>>,\n  Answer:<text> (the next command-line answer), Dialog:<button text or pause in ms>,... (pressed in turn in the dialogs to come)");

        // Rhino loads the plug-in and its commands; the commands register their panels.
        var plugIn = new CalleriaPlugIn();
        new TestPanelCommand();
        new ParameterPanelCommand();
        // In place of the WPF panel (MainView and ParameterPanelHost): the view model for the store and the document handlers.
        var vm = new MainViewModel(plugIn.Store) { Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher };
        plugIn.Store.mainViewModel = vm;
        var store = plugIn.Store;
        RhinoDoc.CloseDocument += store.OnDocumentClose;
        RhinoDoc.EndSaveDocument += store.OnSaveDocument;
        RhinoDoc.EndOpenDocumentInitialViewUpdate += store.OnDocumentOpen;
        RhinoApp.Idle += store.OnIdleEvent;
        ParameterPanelCommand.GetInstance().SetHandlersAttached(true);
        // A message box is answered as a user would: its text printed, then closed.
        var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
        dialogs.Tick += (s, e) =>
        {
            foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                Console.WriteLine("  message box: " + box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box));
                box.Close();
            }
        };
        dialogs.Start();

        var doc = RhinoDoc.Open(args[0]);
        if (doc == null) return 1;
        Console.WriteLine($"Opened {doc.Path}: {doc.Objects.Count} objects");
        string shown = vm.ErrorText, excel = null;
        foreach (var action in args.Skip(1))
        {
            Console.WriteLine("> " + action);
            try { Run(action, vm); }
            catch (Exception e) { Console.WriteLine("  failed: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message); }
            RhinoApp.RunIdle(50);
            if (vm.ErrorText != shown) Console.WriteLine("  panel: " + (vm.DisplayError ? "[error] " : "") + (shown = vm.ErrorText));
            if (vm._ProgressStatus != 0) Console.WriteLine("  progress: " + vm._ProgressStatus);
            var app = store.excelMan.xlApp; // what Excel's window shows
            string book = app != null && app.Visible ? app.ActiveWorkbook?.FullName : null;
            if (book != excel) Console.WriteLine("  Excel: " + ((excel = book) ?? "closed"));
        }
        if (string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path)) return 0; // closed: nothing to save
        RhinoDoc.ActiveDoc.Write();
        Console.WriteLine("Saved " + RhinoDoc.ActiveDoc.Path);
        return 0;
    }

    static readonly Dictionary<string, Func<MainViewModel, ICommand>> Actions = new Dictionary<string, Func<MainViewModel, ICommand>>
    {
        ["InitializeExcel"] = vm => vm.InitializeExcelCommand,
        ["Compute"] = vm => vm.ComputeWingCommand,
        ["Recompute"] = vm => vm.RecomputeWingCommand,
        ["Bake"] = vm => vm.BakeCommand,
        ["Simulate"] = vm => vm.SimulationLauncherCommand,
        ["Kiwi3D"] = vm => vm.Kiwi3DSimulationLauncherCommand,
        ["Abort"] = vm => vm.AbortSimulationCommand,
        ["CanopyCanvas"] = vm => vm.CanopyCanvasCommand,
        ["Scale"] = vm => vm.ScaleCommand,
        ["ExcelSettings"] = vm => vm.ExcelSettingsCommand,
        ["SaveAsWizard"] = vm => vm.SaveAsWizardCommand,
        ["Export"] = vm => vm.ExportCommand,
    };

    static void Run(string action, MainViewModel vm)
    {
        string name = action.Split(':', '=')[0];
        string arg = action.Length > name.Length ? action.Substring(name.Length + 1) : null;
        var doc = RhinoDoc.ActiveDoc;
        switch (name)
        {
            case "Select":   // Select:<parameter>=<object names>: select the named objects, then press the parameter's button
                var parts = arg.Split('=');
                doc.Objects.UnselectAll();
                foreach (var n in parts[1].Split(','))
                    foreach (var o in doc.Objects.Where(o => o.Attributes.Name == n)) o.Select(true);
                Press(vm.SelectCommand, parts[0]);
                break;
            case "Unroll": Press(vm.UnrollCommand, arg); break;
            case "Scale" when arg != null:   // Scale:<Apply|Reset|Preview|MatchFrame> or Scale:<property>=<value>: the scaling window's view model (the window is WPF, not run here)
                scaling = scaling ?? new Calleria.Scaling.ScalingViewModel(vm._parameterStore);
                var sv = arg.Split('=');
                var member = typeof(Calleria.Scaling.ScalingViewModel).GetProperty(sv.Length > 1 ? sv[0] : sv[0] + "Command");
                if (sv.Length > 1) member.SetValue(scaling, Convert.ChangeType(sv[1], member.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                else Press((ICommand)member.GetValue(scaling), null);
                Console.WriteLine($"  scaling: span {scaling.SpanScale}, chord {scaling.ChordScale}, diameter {scaling.DiameterScaleRatio}, LE tube {scaling.LETubeProportion}, wingtip position {scaling.WingtipPositionPct} %, length {scaling.WingtipLengthPct} %, angle {scaling.WingtipAngle}, centre sweep {scaling.CenterSweepAngle}");
                break;
            case "Resize":   // Resize[:<area>,<aspect ratio>|:cs]: the resize dialog answered: OK with these values, its cross-section button then Cancel, or Cancel
                using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    answer.Tick += (s, e) =>
                    {
                        var dialog = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Modal && f.GetType().Name != "MessageBoxForm");
                        if (dialog == null) return;
                        answer.Stop();
                        var controls = All(dialog).ToList();
                        Console.WriteLine("  dialog: " + string.Join(" | ", controls.OfType<System.Windows.Forms.Label>().Select(l => l.Text)));
                        var buttons = controls.OfType<System.Windows.Forms.Button>().ToList();   // [cross-section,] OK, Cancel
                        if (arg == "cs") { buttons[0].PerformClick(); Console.WriteLine("  dialog: " + controls.OfType<System.Windows.Forms.Label>().Last().Text); }
                        else if (arg != null)
                            foreach (var (box, value) in controls.OfType<System.Windows.Forms.NumericUpDown>().Zip(arg.Split(','), (b, v) => (b, v)))
                                box.Value = decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        buttons[buttons.Count - (arg != null && arg != "cs" ? 2 : 1)].PerformClick();
                    };
                    answer.Start();
                    Press(vm.ScaleWingCommand, null);
                }
                break;
            case "Offset": Press(vm.OffsetCommand, arg); break;
            case "Preview": SetFlag(vm, "Draw", arg); break;
            case "BakeFlag": SetFlag(vm, "Bake", arg); break;
            case "AutoUnroll": vm.AutoUnroll = arg == "on"; break;
            case "SimScope": vm.SimScope = int.Parse(arg); break;
            case "Redraw": doc.Views.Redraw(); break;
            case "Panel":    // Panel:<command>[=option]: run the panel command, scripted with its option, else interactive
                var p = arg.Split('=');
                if (p.Length > 1) Rhino.Input.RhinoGet.Answers.Enqueue(p[1]);
                Console.WriteLine("  " + Command.RunCommand(p[0], doc, p.Length > 1 ? RunMode.Scripted : RunMode.Interactive)
                    + ", visible panels: " + Rhino.UI.Panels.GetOpenPanelIds().Length);
                break;
            case "Save": doc.Write(); break;
            case "SaveAs": doc.Write(arg); break;
            case "Open": RhinoDoc.Open(arg ?? doc.Path); break;
            case "Close": doc.Close(); break;
            case "Idle": RhinoApp.RunIdle(int.Parse(arg)); break;
            case "Answer": Rhino.Input.RhinoGet.Answers.Enqueue(arg); break;   // e.g. the file name that Save As asks for
            case "Dialog": Dialogs.Press(arg.Split(',')); break;
            case "Canvas":   // Canvas:<call>: the canopy canvas form's controls, i.e. the store's canvas calls; Show=<ms> opens the form for that long
                var cv = arg.Split('=', ',');
                var store = vm._parameterStore;
                switch (cv[0])
                {
                    case "Capture":  // Capture=<anchor>[,<object name>]: the named drawn curve selected (else the selection as it is), then captured
                        if (cv.Length > 2) { doc.Objects.UnselectAll(); foreach (var o in doc.Objects.Where(o => o.Attributes.Name == cv[2])) o.Select(true); }
                        store.CaptureCanopyCanvasCurve((CanopyAnchor)Enum.Parse(typeof(CanopyAnchor), cv[1])); break;
                    case "Remove": Console.WriteLine("  removed: " + store.RemoveCanopyCanvasCurveAt(int.Parse(cv[1]))); break;
                    case "Clear": store.ClearCanopyCanvasCurves(); break;
                    case "Preview": store.SetCanopyCanvasPreviewVisible(cv[1] == "on"); break;
                    case "Rebuild": store.RebuildCanopyCanvasCurves(); break;
                    case "BakeSpine": store.BakeCanopyCanvasSpineDiagnostics(); break;
                    case "BakeCheck": store.BakeCanopyCanvasFlattenedCheck(); break;
                    case "Show":     // the form shown, its messages pumped (it paints), its controls printed, then closed
                        Press(vm.CanopyCanvasCommand, null);
                        var form = System.Windows.Forms.Application.OpenForms.OfType<Calleria.UI.Views.CanopyCanvasForm>().Single();
                        for (var end = DateTime.UtcNow.AddMilliseconds(int.Parse(cv[1])); DateTime.UtcNow < end; System.Threading.Thread.Sleep(20))
                            System.Windows.Forms.Application.DoEvents();
                        Console.WriteLine("  form: " + form.Text + ": " + string.Join(" | ", All(form).Select(c => c is System.Windows.Forms.ListBox l ? l.Items.Count + " curves" : c.Text).Where(t => t != "")));
                        form.Close();
                        break;
                    default: throw new ArgumentException("unknown canvas call " + cv[0]);
                }
                Console.WriteLine("  canvas: " + string.Join("; ", store.CanopyCanvas.Curves().Select(c => c.Describe()).DefaultIfEmpty("no curves")));
                break;
            case "Cell":     // Cell:<address>=<value>: the user types a value into sheet 1 of the workbook open in Excel
                var cell = arg.Split('=');
                ((Microsoft.Office.Interop.Excel._Worksheet)vm._parameterStore.excelMan.xlApp.ActiveWorkbook.Sheets[1]).Range[cell[0]].Value2 = cell[1];
                break;
            default:
                if (!Actions.TryGetValue(name, out var command)) throw new ArgumentException("unknown action " + name);
                Press(command(vm), arg);
                break;
        }
    }

    static Calleria.Scaling.ScalingViewModel scaling;
    static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) => c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    // A user at the modal dialogs (message boxes are answered above): a WinForms timer (it ticks in the modal loop) prints the
    // dialog's title and controls, then presses the next button by its text; "Close" closes a dialog that has no such button.
    static class Dialogs
    {
        static readonly Queue<string> Buttons = new Queue<string>();
        static System.Windows.Forms.Timer timer;
        static DateTime wait;
        public static void Press(string[] buttons)
        {
            foreach (var b in buttons) Buttons.Enqueue(b);
            if (timer != null) return;
            timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) => Tick();
            timer.Start();
        }
        static void Tick()
        {
            var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault(f => f.Modal && f.Visible && f.GetType().Name != "MessageBoxForm");
            if (form == null || Buttons.Count == 0 || DateTime.UtcNow < wait) return;
            string text = Buttons.Dequeue();
            if (int.TryParse(text, out int ms)) { wait = DateTime.UtcNow.AddMilliseconds(ms); return; }
            var controls = All(form).Where(c => c.Visible).ToList();
            Console.WriteLine($"  [{form.Text}] " + string.Join(" | ", controls.Select(Show).Where(v => v != null)));
            var button = controls.OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Text.Replace("&", "").Trim('<', '>', ' ') == text);
            Console.WriteLine($"  [{form.Text}] press {text}" + (button != null ? (button.Enabled ? "" : ": disabled") : text == "Close" ? " (the window's close box)" : ": no such button"));
            if (button?.Enabled == true) button.PerformClick();
            else if (button == null && text == "Close") form.Close();
        }
        static string Show(System.Windows.Forms.Control c) => c switch
        {
            System.Windows.Forms.RadioButton r => (r.Checked ? "(o) " : "( ) ") + r.Text,
            System.Windows.Forms.CheckBox k => (k.Checked ? "[x] " : "[ ] ") + k.Text,
            System.Windows.Forms.NumericUpDown n => n.Value.ToString(),
            System.Windows.Forms.TrackBar t => "slider " + t.Value,
            System.Windows.Forms.ListControl l => "list: " + l.Text,
            System.Windows.Forms.Button b => "[" + b.Text.Replace("&", "") + (b.Enabled ? "]" : " (disabled)]"),
            System.Windows.Forms.TextBoxBase or System.Windows.Forms.Label => c.Text.Length > 0 ? c.Text.Replace("\n", " / ").Replace("\r", "") : null,
            _ => null
        };
    }

    static void Press(ICommand command, object parameter)
    {
        if (command.CanExecute(parameter)) command.Execute(parameter);
        else Console.WriteLine("  (disabled)");
    }

    static void SetFlag(MainViewModel vm, string prefix, string arg)
    {
        var p = arg.Split('=');
        typeof(MainViewModel).GetProperty(prefix + p[0]).SetValue(vm, p[1] == "on");
    }
}
