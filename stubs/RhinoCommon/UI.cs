// Stand-in for RhinoCommon (Rhino is the CAD host, not served here): Rhino.UI. Panels is a registry whose open/closed state the
// start reads and drives; no panel window is shown (the plug-in's panels are WPF, which does not run here). Dialogs.ShowMessage prints.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.UI
{
    public enum PanelType { PerDoc = 0, System = 1 }
    public enum ShowMessageResult { None = 0, OK = 1 }

    public static class Panels
    {
        sealed class Registration { public Guid Id; public Type PanelType; public string Caption; public bool Visible; }
        static readonly List<Registration> s_panels = new List<Registration>();
        static Registration Find(Guid panelId) { return s_panels.FirstOrDefault(p => p.Id == panelId); }
        /// <summary>Registers the panel host class under its Guid (the host is not created: it wraps a WPF control here).</summary>
        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugin, Type panelType, string caption, Icon icon, PanelType panelKind)
        {
            if (panelType != null && Find(panelType.GUID) == null) s_panels.Add(new Registration { Id = panelType.GUID, PanelType = panelType, Caption = caption });
        }
        public static void OpenPanel(Guid panelId) { var p = Find(panelId); if (p != null) p.Visible = true; }
        public static void ClosePanel(Guid panelId) { var p = Find(panelId); if (p != null) p.Visible = false; }
        public static bool IsPanelVisible(Guid panelId) { return Find(panelId)?.Visible == true; }
        public static Guid[] GetOpenPanelIds() { return s_panels.Where(p => p.Visible).Select(p => p.Id).ToArray(); }
    }

    public static class Dialogs
    {
        /// <summary>Prints the message box as "[title] message"; it is answered OK.</summary>
        public static ShowMessageResult ShowMessage(string message, string title) { Console.WriteLine("[" + title + "] " + message); return ShowMessageResult.OK; }
    }

    /// <summary>Rhino's Eto main window. The stand-in has none: dialogs owned by it open without an owner.</summary>
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => null;
    }
}

// Namespaces the project names in using directives without using their types.
namespace Rhino.UI.Controls { public static class ControlsNamespace { } }
namespace Rhino.ApplicationSettings { public static class ApplicationSettingsNamespace { } }
namespace Rhino.Render.Fields { public static class FieldsNamespace { } }
