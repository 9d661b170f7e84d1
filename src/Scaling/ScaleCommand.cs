using System;
using System.Windows;
using Rhino;
using Calleria.UI.Commands;
using Calleria.UI.Stores;

namespace Calleria.Scaling
{
    /// <summary>
    /// Command that opens the wing scaling dialog.
    /// </summary>
    public class ScaleCommand : CommandBase
    {
        private readonly ParameterStore _parameterStore;
        // The window (WPF) is held as object and opened in ShowWindow, so that the checks also run where WPF is missing (Mono).
        private object _windowObject;
        /// <summary>
        /// Casts on every access. Storing anything other than a ScalingWindow in _windowObject
        /// would make this getter throw.
        /// </summary>
        private ScalingWindow _window { get => (ScalingWindow)_windowObject; set => _windowObject = value; }

        public ScaleCommand(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override void Execute(object parameter)
        {
            if (!_parameterStore.ExcelInitialized)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Calleria hasn't been initialized. Please use the Initialize button first.");
                return;
            }

            // Scaling needs a computed wing result. A null wingCalculator also ends up here
            // through the null-conditional.
            if (_parameterStore.wingCalculator?.Result == null)
            {
                System.Windows.Forms.MessageBox.Show("Please compute the wing first (click Update).");
                return;
            }

            ShowWindow();
        }

        private void ShowWindow()
        {
            // Bring existing window to front instead of opening a duplicate
            if (_window != null && _window.IsLoaded)
            {
                _window.Activate();
                return;
            }

            var viewModel = new ScalingViewModel(_parameterStore);
            // The reference is kept so a later Execute can reuse the open window. After it closes,
            // IsLoaded is false and a new window and view model are built.
            _window = new ScalingWindow(viewModel);

            // Set Rhino as owner
            var rhinoPtr = Rhino.RhinoApp.MainWindowHandle();
            // Owner is set only when Rhino reports a main window handle. Otherwise the dialog
            // opens without an owner.
            if (rhinoPtr != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                helper.Owner = rhinoPtr;
            }

            // Show rather than ShowDialog, so Rhino stays usable while the dialog is open.
            _window.Show();
        }
    }
}
