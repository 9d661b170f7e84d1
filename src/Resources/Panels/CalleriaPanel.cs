/*
 * Registers two Rhino panels that host WPF views, plus two commands that open, close or toggle
 * them. Each command's constructor records itself as the static instance and registers its host
 * type. RunCommand finds the panel through the host's Guid attribute. When the parameter panel
 * host is built, it uses its command's flag to subscribe the parameter store's document and idle
 * handlers once, so that command must be constructed before the host.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoWindows.Controls;
using System;
using System.Windows.Controls;

namespace Canopy
{
  /// <summary>
  /// This Guid is the panel id; RunCommand reads it back through typeof(TestPanelHost).GUID, so
  /// changing it changes which panel the command opens.
  /// </summary>
  [System.Runtime.InteropServices.Guid("1a30644d-b830-4d34-b995-cb7010a6a6e9")]
  public class TestPanelHost : WpfElementHost
  {
    public TestPanelHost(uint documentSerialNumber) : base(new Calleria.UI.Views.TestControl(), null) { }
  }

  public class TestPanelCommand : Command
  {
    private static TestPanelCommand _instance;

    public TestPanelCommand()
    {
      SetInstance(this);
      // Registration uses EnglishName as the panel caption and gives Rhino the host type, which
      // Rhino creates when the panel is shown.
      Rhino.UI.Panels.RegisterPanel(CalleriaPlugIn.Instance(), typeof(TestPanelHost), EnglishName, System.Drawing.SystemIcons.WinLogo, Rhino.UI.PanelType.System);
    }

    /// <summary>The only instance of this command.</summary>
    public static TestPanelCommand GetInstance()
    {
      return _instance;
    }

    private static void SetInstance(TestPanelCommand instance)
    {
      _instance = instance;
    }

    public override string EnglishName => "CalleriaPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      Guid panelId = typeof(TestPanelHost).GUID;

      // Interactive runs open the panel straight away; only scripted runs reach the
      // Hide/Show/Toggle prompt.
      if (mode == RunMode.Interactive)
      {
        Rhino.UI.Panels.OpenPanel(panelId);
        return Result.Success;
      }

      // Check current panel state
      bool isVisible = Rhino.UI.Panels.IsPanelVisible(panelId);
      // Visibility is read once, before prompting, and every branch below acts on that snapshot.
      string buttonText = isVisible ? "Hide panel" : "Show panel";
      var go = new GetOption();
      go.SetCommandPrompt(buttonText);

      const string hideString = "Hide";
      const string showString = "Show";
      const string toggleString = "Toggle";

      var showHideOptionIndex = go.AddOption(hideString);
      var showOptionIndex = go.AddOption(showString);
      var toggleOptionIndex = go.AddOption(toggleString);

      go.Get();

      // A cancel, or any other non-success result from the prompt, is returned unchanged.
      if (go.CommandResult() != Result.Success)
      {
        return go.CommandResult();
      }

      var option = go.Option();
      // If no option was chosen, the command reports failure.
      if (option == null)
        return Result.Failure;
      var index = option.Index;

      // Handle toggle or explicit show/hide
      if (index == showHideOptionIndex)  // "Hide"
      {
        // Hide and Show do nothing when the panel is already in the requested state.
        if (isVisible)
        {
          Rhino.UI.Panels.ClosePanel(panelId);
        }
      }
      else if (index == showOptionIndex)  // "Show"
      {
        if (!isVisible)
        {
          Rhino.UI.Panels.OpenPanel(panelId);
        }
      }
      else if (index == toggleOptionIndex)  // "Toggle"
      {
        if (isVisible)
          Rhino.UI.Panels.ClosePanel(panelId);
        else
          Rhino.UI.Panels.OpenPanel(panelId);
      }

      return Result.Success;
    }
  }

  [System.Runtime.InteropServices.Guid("bc5a3b36-0590-42fd-9cfc-0bb1d3eba28c")]
  public class ParameterPanelHost : WpfElementHost
  {
    public ParameterPanelHost(uint documentSerialNumber) :
      base(new MainView(), null)
    {
      // The flag lives on the single ParameterPanelCommand instance, so GetInstance must return
      // non-null, which means the command exists before Rhino builds this host.
      if (!ParameterPanelCommand.GetInstance().GetHandlersAttached())
      {
        // Register document events only once per plugin lifecycle
        RhinoDoc.CloseDocument -= Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnDocumentClose;
        // Each handler is removed just before it is added, so repeated runs leave one subscription
        // to it.
        RhinoDoc.CloseDocument += Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnDocumentClose;

        RhinoDoc.EndSaveDocument -= Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnSaveDocument;
        RhinoDoc.EndSaveDocument += Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnSaveDocument;

        RhinoDoc.EndOpenDocumentInitialViewUpdate -= Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnDocumentOpen;
        RhinoDoc.EndOpenDocumentInitialViewUpdate += Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnDocumentOpen;

        // RhinoApp.Idle fires repeatedly while Rhino is idle, so OnIdleEvent runs many times after
        // this.
        RhinoApp.Idle -= Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnIdleEvent;
        RhinoApp.Idle += Calleria.UI.ViewModels.MainViewModel.Instance._parameterStore.OnIdleEvent;

        // Set only after all four subscriptions, so hosts built later skip this block.
        ParameterPanelCommand.GetInstance().SetHandlersAttached(true);
      }
    }
  }

  public class ParameterPanelCommand : Command
  {
    private bool _handlersAttached;
    private static ParameterPanelCommand _instance;

    public bool GetHandlersAttached()
    {
      return _handlersAttached;
    }

    public void SetHandlersAttached(bool value)
    {
      _handlersAttached = value;
    }

    public ParameterPanelCommand()
    {
      SetInstance(this);
      // Registers under the name CalleriaInspectorPanel, the same text EnglishName returns.
      Rhino.UI.Panels.RegisterPanel(CalleriaPlugIn.Instance(), typeof(ParameterPanelHost), "CalleriaInspectorPanel", System.Drawing.SystemIcons.WinLogo, Rhino.UI.PanelType.System);
    }

    /// <summary>The only instance of this command.</summary>
    public static ParameterPanelCommand GetInstance()
    {
      return _instance;
    }

    /// <summary>
    /// Unlike in the test command, SetInstance is public here, so other code can replace the
    /// instance that the host reads.
    /// </summary>
    public static void SetInstance(ParameterPanelCommand instance)
    {
      _instance = instance;
    }

    public override string EnglishName => "CalleriaInspectorPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Same prompt flow as the test panel command, aimed at the inspector panel's Guid.
      Guid panelId = typeof(ParameterPanelHost).GUID;

      // Open directly when run interactively
      if (mode == RunMode.Interactive)
      {
        Rhino.UI.Panels.OpenPanel(panelId);
        return Result.Success;
      }

      // Check current panel state
      bool isVisible = Rhino.UI.Panels.IsPanelVisible(panelId);
      string buttonText = isVisible ? "Hide panel" : "Show panel";
      var go = new GetOption();
      go.SetCommandPrompt(buttonText);

      const string hideString = "Hide";
      const string showString = "Show";
      const string toggleString = "Toggle";

      var showHideOptionIndex = go.AddOption(hideString);
      var showOptionIndex = go.AddOption(showString);
      var toggleOptionIndex = go.AddOption(toggleString);

      go.Get();

      if (go.CommandResult() != Result.Success)
      {
        return go.CommandResult();
      }

      var option = go.Option();
      if (option == null)
        return Result.Failure;
      var index = option.Index;

      // Handle toggle or explicit show/hide
      if (index == showHideOptionIndex)  // "Hide"
      {
        if (isVisible)
          Rhino.UI.Panels.ClosePanel(panelId);
      }
      else if (index == showOptionIndex)  // "Show"
      {
        if (!isVisible)
          Rhino.UI.Panels.OpenPanel(panelId);
      }
      else if (index == toggleOptionIndex)  // "Toggle"
      {
        if (isVisible)
          Rhino.UI.Panels.ClosePanel(panelId);
        else
          Rhino.UI.Panels.OpenPanel(panelId);
      }

      return Result.Success;
    }
  }
}
