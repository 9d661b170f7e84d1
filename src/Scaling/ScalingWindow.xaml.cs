using System.Windows;
using System.Windows.Controls;

namespace Calleria.Scaling
{
    /// <summary>
    /// Code-behind for the wing scaling window.
    /// All scaling logic lives in ScalingViewModel / WingScaler.
    /// This file just wires the view to the ViewModel and forwards
    /// close events from the ViewModel back to the Window.
    /// </summary>
    public partial class ScalingWindow : Window
    {
        public ScalingWindow(ScalingViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The view model's close request closes this window. ScaleCommand builds a new view
            // model for each window, so each subscription serves exactly one window.
            viewModel.OnRequestClose += () => Close();
        }

        /// <summary>
        /// The view model is told first, and Closing handlers can still cancel inside
        /// base.OnClosing after that.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            (DataContext as ScalingViewModel)?.OnClosing();
            base.OnClosing(e);
        }
    }
}
