/*
 * Runs two kinds of simulation on the current wing. Each method recomputes the wing from the
 * workbook, builds a solver from wingCalculator.Result, runs it on a thread-pool task and bakes
 * the outcome into the active Rhino document, reporting status through mainViewModel.ErrorText.
 * Each stores a fresh CancellationTokenSource in _simulationCts, which AbortSimulation cancels.
 * Cancellation arrives as OperationCanceledException and becomes an "aborted" status. The first
 * method bakes every interim report as well as the final one; the second exports, bakes once and
 * adds a trimmed path detail when the result is not enabled.
 */
using Canopy;
using Rhino;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calleria.UI.Stores
{
    public partial class ParameterStore
    {
        // ── Kangaroo simulation ──
        public async Task RunSimulationAsync(IProgress<int> progressPct)
        {
            // This replaces the field that AbortSimulation reads, so an abort reaches only the run
            // that started last.
            _simulationCts = new CancellationTokenSource();
            var ct = _simulationCts.Token;

            if (mainViewModel != null)
                mainViewModel.ErrorText = "Recomputing wing...";
            // RecomputeWing is called without arguments, so ComputeWing takes its synchronous
            // branch and wingCalculator holds the new model when this returns. ComputeWing catches
            // its own errors, so the null check below is the only failure signal here.
            RecomputeWing();

            // Throwing here, before any solver exists, means a caller awaiting this task sees the
            // failure as a faulted task.
            if (wingCalculator?.Result == null)
                throw new InvalidOperationException("Wing could not be computed.");

            var settings = new TuningParameters();
            // SimScope is cast to SimulationScope and passed to Strategy. Without a view model,
            // the settings keep whatever their constructor set.
            if (mainViewModel != null)
                settings.Strategy((SimulationScope)mainViewModel.SimScope);

            var sim = new SimulationSolver(wingCalculator.Result, settings);

            // Progress<T> captures the synchronization context it is created on. When it is
            // created on the UI thread, each interim bake and status write runs there rather than
            // on the solver's worker.
            var onInterval = new Progress<SolveReport>(interim =>
            {
                sim.BakeResult(interim, RhinoDoc.ActiveDoc);
                // For example, iteration 120 of 1000 with a residual of 0.00345 shows "Iter
                // 120/1000  |  KE: 3.45E-003".
                if (mainViewModel != null)
                    mainViewModel.ErrorText = $"Iter {interim.GetIterationCount()}/{settings.MaxIterations()}  |  " +
                                              $"KE: {interim.GetMaxResidual():E2}";
            });

            var statusMsg = new Progress<string>(msg =>
            {
                if (mainViewModel != null)
                    mainViewModel.ErrorText = msg;
            });

            if (mainViewModel != null)
                mainViewModel.ErrorText = "Preparing simulation…";

            try
            {
                // Solve runs on a thread-pool thread. The await resumes on the captured context,
                // so the final bake below happens back on the caller's thread when the caller is
                // the UI thread.
                var result = await Task.Run(() => sim.Solve(
                    progressPct, onInterval, ct, statusMsg));

                sim.BakeResult(result, RhinoDoc.ActiveDoc);

                if (mainViewModel != null)
                    mainViewModel.ErrorText = result.Describe();
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught. Any other exception from Solve or BakeResult
                // propagates to the caller awaiting this task.
                if (mainViewModel != null)
                    mainViewModel.ErrorText = "Simulation aborted.";
            }
        }

        // ── Kiwi3D simulation ──
        public async Task RunKiwi3DSimulationAsync(IProgress<int> progressPct)
        {
            _simulationCts = new CancellationTokenSource();
            var ct = _simulationCts.Token;

            if (mainViewModel != null)
                mainViewModel.ErrorText = "Recomputing wing...";
            RecomputeWing();

            if (wingCalculator?.Result == null)
                throw new InvalidOperationException("Wing could not be computed.");

            // Unlike the first simulation, the settings here are used as constructed, and the view
            // model's scope is not applied.
            var settings = new SimulationSettings();
            var sim = new SimulationExporter(wingCalculator.Result, settings);

            var statusMsg = new Progress<string>(msg =>
            {
                if (mainViewModel != null)
                    mainViewModel.ErrorText = msg;
            });

            if (mainViewModel != null)
                mainViewModel.ErrorText = "Preparing Kiwi3D simulation…";

            try
            {
                var result = await Task.Run(() => sim.Export(progressPct, statusMsg, ct));

                sim.BakeToDocument(result, RhinoDoc.ActiveDoc);

                if (mainViewModel != null)
                {
                    // An enabled result shows only its description; otherwise a detail is
                    // appended.
                    if (result.IsEnabled())
                        mainViewModel.ErrorText = result.Describe();
                    else
                    {
                        // The detail prefers OutputPath, then SourcePath, then "No output", and
                        // blank values are skipped.
                        var detail = !string.IsNullOrWhiteSpace(result.OutputPath())
                            ? result.OutputPath().Trim()
                            : !string.IsNullOrWhiteSpace(result.SourcePath())
                                ? result.SourcePath().Trim()
                                : "No output";
                        // For example, a 450-character path keeps its first 300 characters plus an
                        // ellipsis, 301 characters in all.
                        if (detail.Length > 300)
                            detail = detail.Substring(0, 300) + "…";
                        mainViewModel.ErrorText = result.Describe() + " | " + detail;

                        // Also log the full outputs to the Rhino command
                        // history so the user can inspect them without truncation.
                        RhinoApp.WriteLine("[Kiwi3D] Input: "  + result.Label());
                        RhinoApp.WriteLine("[Kiwi3D] Errors: " + result.OutputPath());
                        RhinoApp.WriteLine("[Kiwi3D] Log: "    + result.SourcePath());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (mainViewModel != null)
                    mainViewModel.ErrorText = "Kiwi3D simulation aborted.";
            }
        }
    }
}
