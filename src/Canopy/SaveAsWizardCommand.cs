/*
 * Runs a Rhino script command taken from the string table, with echo off. While the script runs,
 * the parameter store's WizardSaveAsInProgress flag is set, and the finally block clears it even
 * if the script throws. Afterwards, a SettingsDialog built on a new SaveAsState is opened only if
 * the active document exists and now has a non-empty path.
 */
using System.IO;
using Eto.Forms;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using App.Resources;
using Calleria.UI.Commands;
using Calleria.UI.Stores;

namespace Canopy
{
    /// <summary>
    /// Runs Rhino's "Save As" command and then opens the settings dialog.
    /// </summary>
    public class SaveAsWizardCommand : CommandBase
    {
        private readonly ParameterStore _parameterStore;

        public SaveAsWizardCommand(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override void Execute(object? parameter)
        {
            // The flag is set before RunScript so that other code reading the store during the
            // script can see the wizard is running.
            _parameterStore.WizardSaveAsInProgress = true;
            try
            {
                RhinoApp.RunScript(StringTable2.GetString506(), false);
            }
            finally
            {
                _parameterStore.WizardSaveAsInProgress = false;
            }

            // Auto-open the dialog only when the document is now actually saved.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null && !string.IsNullOrEmpty(doc.Path))
            {
                var dialog = new SettingsDialog(new SaveAsState(_parameterStore));
                dialog.ShowModal(RhinoEtoApp.MainWindow);
            }
        }
    }
}
