using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Calleria.UI.Commands;
using Calleria.UI.Stores;

namespace Calleria.UI.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        public static MainViewModel Instance { get; private set; }
        public ParameterStore _parameterStore;
        public Dispatcher Dispatcher { get; set; }
        public ToolpathsViewModel ToolpathsViewModel { get; } = new ToolpathsViewModel();
        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand InitializeExcelCommand { get; }
        public ICommand ComputeWingCommand { get; }
        public ICommand RecomputeWingCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand UnrollCommand { get; }
        public ICommand OffsetCommand { get; }
        public ICommand BakeCommand { get; }
        public ICommand SimulationLauncherCommand { get; }
        public ICommand Kiwi3DSimulationLauncherCommand { get; }
        public ICommand AbortSimulationCommand { get; }
        public ICommand CanopyCanvasCommand { get; }
        public ICommand ScaleCommand { get; }
        public ICommand ScaleWingCommand { get; }
        public ICommand ExcelSettingsCommand { get; }
        public ICommand SaveAsWizardCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand UpdateViewCommand { get; }

        public MainViewModel(ParameterStore parameterStore)
        {
            _parameterStore = parameterStore;
            InitializeExcelCommand = new InitializeExcelCommand(parameterStore);
            ComputeWingCommand = new ComputeWingCommand(parameterStore);
            RecomputeWingCommand = new RecomputeWingCommand(parameterStore);
            SelectCommand = new SelectCommand(parameterStore);
            UnrollCommand = new UnrollCommand(parameterStore);
            OffsetCommand = new OffsetCommand(parameterStore);
            BakeCommand = new BakeCommand(parameterStore);
            SimulationLauncherCommand = new SimulationLauncherCommand(parameterStore);
            Kiwi3DSimulationLauncherCommand = new Kiwi3DSimulationLauncherCommand(parameterStore);
            AbortSimulationCommand = new AbortSimulationCommand(parameterStore);
            CanopyCanvasCommand = new CanopyCanvasCommand(parameterStore);
            ScaleCommand = new Calleria.Scaling.ScaleCommand(parameterStore);
            ScaleWingCommand = new Canopy.ScaleWingCommand(parameterStore);
            ExcelSettingsCommand = new Canopy.ExcelSettingsCommand(parameterStore);
            SaveAsWizardCommand = new Canopy.SaveAsWizardCommand(parameterStore);
            ExportCommand = new Canopy.WingShapeExporter(parameterStore);
            UpdateViewCommand = new UpdateViewCommand(this);
            Instance = this;
        }

        private string errorText = "";
        public string ErrorText { get => errorText; set { errorText = value; OnPropertyChanged(nameof(ErrorText)); } }

        private bool displayError;
        public bool DisplayError { get => displayError; set { displayError = value; OnPropertyChanged(nameof(DisplayError)); } }

        private int progressStatus;
        public int _ProgressStatus { get => progressStatus; set { progressStatus = value; OnPropertyChanged(nameof(_ProgressStatus)); } }

        private bool autoUnroll;
        public bool AutoUnroll { get => autoUnroll; set { autoUnroll = value; OnPropertyChanged(nameof(AutoUnroll)); } }

        private int simScope;
        public int SimScope { get => simScope; set { simScope = value; OnPropertyChanged(nameof(SimScope)); } }

        // Preview check boxes: each sets its flag and redraws the computed wing.
        public bool DrawCanopy { get => Preview.DrawCanopy; set { Preview.DrawCanopy = value; Redraw(); } }
        public bool DrawLeadingTube { get => Preview.DrawLeadingTube; set { Preview.DrawLeadingTube = value; Redraw(); } }
        public bool DrawProfiles { get => Preview.DrawProfiles; set { Preview.DrawProfiles = value; Redraw(); } }
        public bool DrawPoints { get => Preview.DrawPoints; set { Preview.DrawPoints = value; Redraw(); } }
        public bool DrawTensionedTube { get => Preview.DrawTensionedTube; set { Preview.DrawTensionedTube = value; Redraw(); } }
        public bool DrawMiddleStrout { get => Preview.DrawMiddleStrout; set { Preview.DrawMiddleStrout = value; Redraw(); } }
        public bool DrawTensionedMiddleStrut { get => Preview.DrawTensionedMiddleStrut; set { Preview.DrawTensionedMiddleStrut = value; Redraw(); } }
        public bool DrawLEFlairingVis { get => Preview.DrawLEFlairingVis; set { Preview.DrawLEFlairingVis = value; Redraw(); } }

        // Bake check boxes: the flags BakeCommand reads.
        public bool BakeCanopy { get => Bake.BakeCanopy; set => Bake.BakeCanopy = value; }
        public bool BakeLeadingTube { get => Bake.BakeLeadingTube; set => Bake.BakeLeadingTube = value; }
        public bool BakeProfiles { get => Bake.BakeProfiles; set => Bake.BakeProfiles = value; }
        public bool BakePoints { get => Bake.BakePoints; set => Bake.BakePoints = value; }
        public bool BakeTensionedTube { get => Bake.BakeTensionedTube; set => Bake.BakeTensionedTube = value; }
        public bool BakeMiddleStrut { get => Bake.BakeMiddleStrut; set => Bake.BakeMiddleStrut = value; }
        public bool BakeTensionedMiddleStrut { get => Bake.BakeTensionedMiddleStrut; set => Bake.BakeTensionedMiddleStrut = value; }
        public bool BakeWingDetails { get => Bake.BakeWingDetails; set => Bake.BakeWingDetails = value; }

        private PreviewPreferences Preview => _parameterStore.previewPreferences;
        private BakingPreferences Bake => _parameterStore.bakePreferences;

        private void Redraw()
        {
            _parameterStore.RedrawWing();
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
