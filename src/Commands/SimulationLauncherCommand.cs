/*
 * Runs the main simulation on the shared ParameterStore asynchronously and keeps a second launch
 * from starting while one is in progress. Execute checks ExcelInitialized, sets _isRunning and
 * raises CanExecuteChanged so CanExecute reports false. It then fires RunAsync without awaiting
 * it. Progress values go to the main view model's _ProgressStatus. RunAsync turns any exception
 * into an error message box, and its finally block always re-enables the command and resets
 * progress to 0.
 */
using Calleria.UI.Stores;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Calleria.UI.Commands
{
    public class SimulationLauncherCommand : CommandBase
    {
        private readonly ParameterStore _parameterStore;
        private bool _isRunning;

        public SimulationLauncherCommand(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
        }

        public override bool CanExecute(object parameter) => !_isRunning;

        public override void Execute(object parameter)
        {
            if (!_parameterStore.ExcelInitialized)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Calleria hasn't been initialized. Please use the Initialize button first.");
                return;
            }

            // Covers direct calls to Execute that bypass CanExecute.
            if (_isRunning)
                return;

            _isRunning = true;
            OnCanExecuteChanged();

            // Created on the calling thread, so Progress<int> posts each percentage back through
            // that thread's synchronization context.
            var progress = new Progress<int>(pct =>
            {
                if (_parameterStore.mainViewModel != null)
                    _parameterStore.mainViewModel._ProgressStatus = pct;
            });

            // Fire-and-forget; RunAsync catches Exception itself, so the discarded task carries no
            // unobserved failure from the simulation.
            _ = RunAsync(progress);
        }

        private async Task RunAsync(IProgress<int> progress)
        {
            try
            {
                await _parameterStore.RunSimulationAsync(progress);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Simulation failed: " + ex.Message,
                    "Calleria Simulation",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                _isRunning = false;
                OnCanExecuteChanged();
                if (_parameterStore.mainViewModel != null)
                    _parameterStore.mainViewModel._ProgressStatus = 0;
            }
        }
    }
}
