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
        Console.WriteLine("Actions: " + string.Join(", ", Actions.Keys) + ", Select:<parameter>=<names>, Unroll:<parameter>, Offset:<n>,\n  Preview:<flag>=on|off, BakeFlag:<flag>=on|off, AutoUnroll=on|off, SimScope=<n>, Panel:<command>[=Hide|Show|Toggle], SaveAs:<file>, Idle:<ms>");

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

        var doc = RhinoDoc.Open(args[0]);
        if (doc == null) return 1;
        Console.WriteLine($"Opened {doc.Path}: {doc.Objects.Count} objects");
        string shown = vm.ErrorText;
        foreach (var action in args.Skip(1))
        {
            Console.WriteLine("> " + action);
            try { Run(action, vm); }
            catch (Exception e) { Console.WriteLine("  failed: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message); }
            RhinoApp.RunIdle(50);
            if (vm.ErrorText != shown) Console.WriteLine("  panel: " + (vm.DisplayError ? "[error] " : "") + (shown = vm.ErrorText));
            if (vm._ProgressStatus != 0) Console.WriteLine("  progress: " + vm._ProgressStatus);
        }
        RhinoDoc.ActiveDoc?.Write();
        Console.WriteLine("Saved " + RhinoDoc.ActiveDoc?.Path);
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
        ["Resize"] = vm => vm.ScaleWingCommand,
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
            default:
                if (!Actions.TryGetValue(name, out var command)) throw new ArgumentException("unknown action " + name);
                Press(command(vm), arg);
                break;
        }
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
