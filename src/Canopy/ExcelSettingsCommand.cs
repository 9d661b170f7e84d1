/*
 * Shows the Excel settings dialog only after Excel setup has happened. If the parameter store's
 * ExcelInitialized flag is false, it shows an information message and returns. Otherwise it wraps
 * the same store in a WingViewModel and shows ExcelSettingsDialog modally over the Rhino main
 * window.
 */
using Eto.Forms;
using Rhino;
using Rhino.UI;
using App.Resources;
using Calleria.UI.Commands;
using Calleria.UI.Stores;

namespace Canopy
{
    /// <summary>
    /// Opens the Excel settings dialog once Excel has been initialized.
    /// </summary>
    public class ExcelSettingsCommand : CommandBase
    {
        private readonly ParameterStore _parameterStore;

        public ExcelSettingsCommand(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override void Execute(object? parameter)
        {
            if (!_parameterStore.ExcelInitialized)
            {
                MessageBox.Show(StringTable2.GetString505(), MessageBoxType.Information);
                return;
            }

            var store = new WingViewModel(_parameterStore);
            // Defaults must be loaded before the dialog is built, because the dialog's constructor
            // reads the view model once to fill its controls.
            store.LoadDefaults();

            var dialog = new ExcelSettingsDialog(store);
            dialog.ShowModal(RhinoEtoApp.MainWindow);
        }
    }
}
