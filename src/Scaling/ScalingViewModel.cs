// RelayCommand2 (WingViewModel) is the same command class.
global using RelayCommand2 = Calleria.Scaling.RelayCommand;
using System;
using System.ComponentModel;
using System.Windows.Input;
using Rhino;
using Rhino.Geometry;
using Calleria.UI.Stores;

namespace Calleria.Scaling
{
    /// <summary>
    /// ViewModel for the scaling dialog.
    /// </summary>
    public class ScalingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared store. It supplies the wing calculator, Excel access and fresh wing data, and is
        /// also handed to WingScaler.
        /// </summary>
        private readonly ParameterStore _parameterStore;
        /// <summary>
        /// Created once per view model, so Preview, Apply and the ClearScaledPreview call in Reset
        /// all go through the same scaler instance.
        /// </summary>
        private readonly WingScaler _scaler;
        /// <summary>
        /// Single ScalingParameters instance that every bound property reads and writes. Preview
        /// and Apply pass this same live object to the scaler, not a copy.
        /// </summary>
        private readonly ScalingParameters _params = new ScalingParameters();

        public ScalingViewModel(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
            _scaler = new WingScaler(parameterStore);

            // No canExecute delegate is given, so each of these commands is always enabled.
            ApplyCommand = new RelayCommand(_ => Apply());
            ResetCommand = new RelayCommand(_ => Reset());
            // Close does no work itself. It raises OnRequestClose, which ScalingWindow subscribes
            // to in order to close.
            CloseCommand = new RelayCommand(_ => OnRequestClose?.Invoke());
            MatchFrameCommand = new RelayCommand(_ => MatchFrameToWing());
            PreviewCommand = new RelayCommand(_ => Preview());

            // Read current wing values for plane shape controls
            {
                // Writes go straight to _params, so no PropertyChanged fires; ScalingWindow
                // assigns DataContext only after construction, so the view reads these values
                // anyway. If no wing data is returned, the defaults 50, 40, 3 and 1 stay in place.
                var wingData = _parameterStore.GetFreshWingData();
                if (wingData != null)
                {
                    _params.WingtipPositionPct = wingData.Top();
                    _params.WingtipLengthPct = wingData.Bottom();
                    _params.WingtipAngle = wingData.Depth();
                    _params.CenterSweepAngle = wingData.Radius();
                }
            }
        }

        /// <summary>Raised when the window should close.</summary>
        public event Action OnRequestClose;

        // --- Commands ---
        public ICommand ApplyCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand MatchFrameCommand { get; }
        public ICommand PreviewCommand { get; }

        // --- Properties exposed to XAML ---

        public double SpanScale
        {
            get => _params.SpanScale;
            set
            {
                // A value within 1e-9 of the current one returns early without notifying, so a
                // binding that echoes the same value back raises no further events.
                if (Math.Abs(_params.SpanScale - value) < 1e-9) return;
                _params.SpanScale = value;

                RaisePropertyChanged(nameof(SpanScale));
                // SpanSlider reads the same field, so both names are raised to refresh both bound
                // controls.
                RaisePropertyChanged(nameof(SpanSlider));

                // Chain rule: when linked, Chord mirrors Span.
                if (_params.ChainSpanAndChord)
                {
                    // Chord is written to the field, not through the ChordScale setter, so the
                    // chord setter's mirror back to span never runs. Example: with the chain on,
                    // setting SpanScale to 1.2 leaves both at 1.2 after four notifications.
                    _params.ChordScale = value;
                    RaisePropertyChanged(nameof(ChordScale));
                    RaisePropertyChanged(nameof(ChordSlider));
                }
            }
        }

        // Alias for slider binding (same data, different binding site).
        public double SpanSlider
        {
            get => _params.SpanScale;
            // Slider input is rounded to four decimals before reaching SpanScale, e.g. 1.234567
            // becomes 1.2346. The SpanScale property itself keeps full precision.
            set => SpanScale = Math.Round(value, 4);
        }

        public double ChordScale
        {
            get => _params.ChordScale;
            set
            {
                if (Math.Abs(_params.ChordScale - value) < 1e-9) return;
                _params.ChordScale = value;

                RaisePropertyChanged(nameof(ChordScale));
                RaisePropertyChanged(nameof(ChordSlider));

                // Chain rule: when linked, Span mirrors Chord.
                if (_params.ChainSpanAndChord)
                {
                    // Mirror of the span case: written to the field directly, so no recursion back
                    // into ChordScale.
                    _params.SpanScale = value;
                    RaisePropertyChanged(nameof(SpanScale));
                    RaisePropertyChanged(nameof(SpanSlider));
                }
            }
        }

        // Alias for slider binding.
        public double ChordSlider
        {
            get => _params.ChordScale;
            // Same four-decimal rounding as SpanSlider.
            set => ChordScale = Math.Round(value, 4);
        }

        /// <summary>
        /// When linked, Span and Chord scales move together so that scaling
        /// is uniform across the wing. Unlink to scale chord independently
        /// (camber aspect ratio will change).
        /// </summary>
        public bool ChainSpanAndChord
        {
            get => _params.ChainSpanAndChord;
            set
            {
                if (_params.ChainSpanAndChord == value) return;
                _params.ChainSpanAndChord = value;
                RaisePropertyChanged(nameof(ChainSpanAndChord));

                // Re-snap chord to span when re-linking.
                if (value)
                {
                    // Re-linking snaps chord to the current span, so span wins: span 1.1 and chord
                    // 0.9 become 1.1 and 1.1. Unlinking leaves both values as they are.
                    _params.ChordScale = _params.SpanScale;
                    RaisePropertyChanged(nameof(ChordScale));
                    RaisePropertyChanged(nameof(ChordSlider));
                }
            }
        }

        public double DiameterScaleRatio
        {
            get => _params.DiameterScaleRatio;
            set
            {
                if (Math.Abs(_params.DiameterScaleRatio - value) < 1e-9) return;
                // The guard above compares the unclamped input, then the stored ratio is clamped
                // to 0..2: typing 3 stores 2.0 and typing -1 stores 0.0. With ChordScale 1.2 and
                // ratio 0.5, EffectiveDiameterScale is 1 + 0.2 × 0.5 = 1.1.
                _params.DiameterScaleRatio = Math.Max(0.0, Math.Min(2.0, value));
                RaisePropertyChanged(nameof(DiameterScaleRatio));
                RaisePropertyChanged(nameof(DiameterSlider));
            }
        }

        // Alias for slider binding.
        public double DiameterSlider
        {
            get => _params.DiameterScaleRatio;
            // Slider values are rounded to three decimals, one fewer than the span and chord
            // sliders.
            set => DiameterScaleRatio = Math.Round(value, 3);
        }

        public double LETubeProportion
        {
            get => _params.LETubeProportion;
            set
            {
                if (Math.Abs(_params.LETubeProportion - value) < 1e-9) return;
                // No clamp and no slider alias here, only the 1e-9 change guard.
                _params.LETubeProportion = value;
                RaisePropertyChanged(nameof(LETubeProportion));
            }
        }

        /// <summary>
        /// The four plane shape properties use the same guarded set-and-notify pattern, with no
        /// range limits.
        /// </summary>
        public double WingtipPositionPct
        {
            get => _params.WingtipPositionPct;
            set
            {
                if (Math.Abs(_params.WingtipPositionPct - value) < 1e-9) return;
                _params.WingtipPositionPct = value;
                RaisePropertyChanged(nameof(WingtipPositionPct));
            }
        }

        public double WingtipLengthPct
        {
            get => _params.WingtipLengthPct;
            set
            {
                if (Math.Abs(_params.WingtipLengthPct - value) < 1e-9) return;
                _params.WingtipLengthPct = value;
                RaisePropertyChanged(nameof(WingtipLengthPct));
            }
        }

        public double WingtipAngle
        {
            get => _params.WingtipAngle;
            set
            {
                if (Math.Abs(_params.WingtipAngle - value) < 1e-9) return;
                _params.WingtipAngle = value;
                RaisePropertyChanged(nameof(WingtipAngle));
            }
        }

        public double CenterSweepAngle
        {
            get => _params.CenterSweepAngle;
            set
            {
                if (Math.Abs(_params.CenterSweepAngle - value) < 1e-9) return;
                _params.CenterSweepAngle = value;
                RaisePropertyChanged(nameof(CenterSweepAngle));
            }
        }

        /// <summary>
        /// Recalculates wing profiles and pushes the result back to Excel and the UI.
        /// </summary>
        private void MatchFrameToWing()
        {
            // Failures here are logged to the Rhino command line and the method returns, rather
            // than throwing into the WPF command.
            var wing = _parameterStore.wingCalculator;
            if (wing == null)
            {
                RhinoApp.WriteLine("Wing calculator not available.");
                return;
            }

            var curveStraight = wing.LeadingCurve;
            var curveCurved = wing.ReferenceCurve;
            if (curveStraight == null || curveCurved == null)
            {
                RhinoApp.WriteLine("Leading edge or trailing edge not assigned.");
                return;
            }

            // Called before any getter below, so the Excel write and the four properties use
            // values read after this recomputation.
            wing.ComputeLayoutParameters();

            // Excel also receives span and chord length, but only the last four values are
            // mirrored into this dialog.
            _parameterStore.excelMan.WriteWingShapeToExcel(
                wing.GetSpan(),
                wing.GetChordLength(),
                wing.GetSlopePercent(),
                wing.GetOffsetPercent(),
                wing.GetTopAngle(),
                wing.GetBottomAngle());

            // Unlike the constructor, these go through the property setters, so PropertyChanged
            // refreshes the open dialog's controls.
            WingtipPositionPct = wing.GetSlopePercent();
            WingtipLengthPct = wing.GetOffsetPercent();
            WingtipAngle = wing.GetTopAngle();
            CenterSweepAngle = wing.GetBottomAngle();
        }

        private void Preview()
        {
            try
            {
                // Errors are written to the Rhino command line and the dialog stays open.
                _scaler.PreviewScaling(_params);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Preview error: " + ex.Message);
            }
        }

        private void Apply()
        {
            try
            {
                _scaler.ApplyScaling(_params);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Scaling error: " + ex.Message);
            }
        }

        private void Reset()
        {
            // ChainSpanAndChord may still be false here, so span and chord are each set to 1.0
            // before the link is restored. When chained, the second assignment hits the 1e-9 guard
            // and does nothing.
            SpanScale = 1.0;
            ChordScale = 1.0;
            ChainSpanAndChord = true;
            // DiameterScaleRatio and LETubeProportion return to 1.0, their ScalingParameters
            // defaults.
            DiameterScaleRatio = 1.0;
            LETubeProportion = 1.0;

            // Re-read wing values from Excel
            var wingData = _parameterStore.GetFreshWingData();
            // Plane shape values are reloaded from the store rather than reset to defaults. If no
            // data comes back, they keep their current values.
            if (wingData != null)
            {
                WingtipPositionPct = wingData.Top();
                WingtipLengthPct = wingData.Bottom();
                WingtipAngle = wingData.Depth();
                CenterSweepAngle = wingData.Radius();
            }

            // Clears the preview on the same scaler instance that Preview used.
            _scaler.ClearScaledPreview();
        }

        /// <summary>Call when the window closes.</summary>
        public void OnClosing()
        {
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // The null-conditional invoke means nothing is raised while no view has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Simple ICommand implementation for WPF binding.
    /// </summary>
    internal class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Declared for ICommand but never raised by this class.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// A null canExecute delegate means the command is always executable.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);
    }
}
