using System;
using Microsoft.Office.Interop.Excel;
using App.Resources;

namespace Canopy;

public class WingViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly Calleria.UI.Stores.ParameterStore store;

    // Event declaration (correct way for INotifyPropertyChanged)
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    // Input parameters
    private readonly WorksheetWriter dataManager = new WorksheetWriter();
    private int bayCount = 7;
    private bool hasRearWing = true;
    private int foreliftDivisions = 5;
    private bool temporaryPivotWing = true;
    private int rearliftDivisions = 3;
    private bool rearLift = true;
    private string excelPath = StringTable2.GetString102();

    // Commands
    private readonly System.Windows.Input.ICommand updateExcelCommand;
    private readonly System.Windows.Input.ICommand openExcelCommand;

    public WingViewModel(Calleria.UI.Stores.ParameterStore store)
    {
        this.store = store;
        updateExcelCommand = new RelayCommand2(ExecuteUpdateExcel, CanExecuteUpdateExcel);
        openExcelCommand = new RelayCommand2(ExecuteOpenExcel, null);
        LoadDefaults();
    }

    // Parameter properties with event notification
    public int BayCount
    {
        get => bayCount;
        set
        {
            bayCount = Math.Max(3, Math.Min(14, value));
            OnPropertyChanged(StringTable2.GetString32());
        }
    }

    public bool RearWingMode
    {
        get => hasRearWing;
        set
        {
            hasRearWing = value;
            OnPropertyChanged(StringTable2.GetString33());
            OnPropertyChanged(StringTable2.GetString124());
        }
    }

    public bool RearWingCenterMode
    {
        get => !hasRearWing;
        set => RearWingMode = !value;
    }

    public int ForeliftDivisions
    {
        get => foreliftDivisions;
        set
        {
            foreliftDivisions = value;
            OnPropertyChanged(StringTable2.GetString34());
        }
    }

    public bool IsCountMode
    {
        get => temporaryPivotWing;
        set
        {
            temporaryPivotWing = value;
            OnPropertyChanged(StringTable2.GetString35());
            OnPropertyChanged(StringTable2.GetString125());
        }
    }

    public bool IsPositionMode
    {
        get => !temporaryPivotWing;
        set => IsCountMode = !value;
    }

    public int SpanCount
    {
        get => rearliftDivisions;
        set
        {
            rearliftDivisions = value;
            OnPropertyChanged(StringTable2.GetString36());
        }
    }

    public bool IsLocked
    {
        get => rearLift;
        set
        {
            rearLift = value;
            OnPropertyChanged(StringTable2.GetString37());
            OnPropertyChanged(StringTable2.GetString126());
        }
    }

    public bool IsUnlocked
    {
        get => !rearLift;
        set => IsLocked = !value;
    }

    // The names ExcelSettingsDialog binds (it shows FirstSheetIndex + 1, i.e. the bay count).
    public int FirstSheetIndex { get => BayCount - 1; set => BayCount = value + 1; }
    public bool GIsSingle { get => RearWingMode; set => RearWingMode = value; }
    public bool GIsMultiple { get => RearWingCenterMode; set => RearWingCenterMode = value; }
    public int GNumber { get => ForeliftDivisions; set => ForeliftDivisions = value; }
    public bool OIsSingle { get => IsCountMode; set => IsCountMode = value; }
    public bool OIsMultiple { get => IsPositionMode; set => IsPositionMode = value; }


    public string FileName
    {
        get => excelPath;
        set
        {
            excelPath = value;
            OnPropertyChanged(StringTable2.GetString38());
        }
    }

    // Commands
    public System.Windows.Input.ICommand GenerateCommand => updateExcelCommand;
    public System.Windows.Input.ICommand ShowExcelCommand => openExcelCommand;

    public void LoadDefaults()
    {
        var data = store.GetFreshWingData();
        if (data == null) return;

        // Update ViewModel fields from stored values
        this.bayCount = data.Heights?.Count ?? 7;
        this.hasRearWing = data.IsLocked();
        this.foreliftDivisions = data.Peaks()?.Count > 0 ? data.Peaks().Count + 1 : 5;
        this.rearliftDivisions = data.Totals()?.Count > 0 ? data.Totals().Count + 1 : 3;

        // Notify UI of changes
        OnPropertyChanged(StringTable2.GetString32());
        OnPropertyChanged(StringTable2.GetString33());
        OnPropertyChanged(StringTable2.GetString124());
        OnPropertyChanged(StringTable2.GetString34());
        OnPropertyChanged(StringTable2.GetString35());
        OnPropertyChanged(StringTable2.GetString125());
        OnPropertyChanged(StringTable2.GetString36());
    }

    // Command execution methods
    private void ExecuteUpdateExcel(object parameter)
    {
        try
        {
            if (!store.ExcelInitialized)
            {
                FileName = StringTable2.GetString127();
                return;
            }

            var parameterList = ProfileLoader.LoadProfiles();
            var wing = parameterList.Count > 0 ? parameterList[0] : null;
            if (wing == null) return;

            var input = new ProfileSettings();
            input.SetProfile(wing);
            input.SetOuterSegments(BayCount);
            input.SetKind(RearWingMode ? ProfileKind.Primary : ProfileKind.Secondary);
            input.SetInnerSegments(ForeliftDivisions);
            input.SetMode(IsCountMode ? SweepMode.ByCount : SweepMode.ByPosition);
            input.SetLayerCount(SpanCount);
            input.SetSide(IsLocked ? ProfileSide.Bottom : ProfileSide.Top);

            double cgcx = GetWingMass();
            input.SetHeight(cgcx);
            input.SetWidth(GetInk());

            var initialData = WingMath.BuildWing(input);
            SaveToExcel(initialData);

            var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
            if (rhinoDoc != null)
            {
                string packingModeText = input.GetKind() == ProfileKind.Primary ? StringTable2.GetString20() : StringTable2.GetString21();
                rhinoDoc.Strings.SetString(StringTable2.GetString128(), packingModeText);
            }

            store.ComputeWing(true);

            FileName = $"{StringTable2.GetString129()}{BayCount}{StringTable2.GetString130()}{(RearWingMode ? StringTable2.GetString20() : StringTable2.GetString21())}{StringTable2.GetString131()}";
        }
        catch (Exception exception)
        {
            FileName = StringTable2.GetString14() + exception.Message;
        }
    }

    private bool CanExecuteUpdateExcel(object parameter)
    {
        return store.ExcelInitialized;
    }

    private void ExecuteOpenExcel(object parameter)
    {
        if (store.excelMan?.xlApp != null)
            store.excelMan.xlApp.Visible = true;
    }

    private void SaveToExcel(ChannelData data)
    {
        var excelManager = store.excelMan;
        if (excelManager?.xlApp == null) return;

        var xlApp = excelManager.xlApp;
        var originalEvents = xlApp.EnableEvents;
        var originalScreenUpdating = xlApp.ScreenUpdating;

        try
        {
            xlApp.EnableEvents = false;
            xlApp.ScreenUpdating = false;

            var worksheet = excelManager.xlWorkbook?.Sheets[1] as _Worksheet;
            if (worksheet == null) return;

            dataManager.WriteSheet(worksheet, data);
            excelManager.xlWorkbook.Save();
        }
        finally
        {
            xlApp.EnableEvents = originalEvents;
            xlApp.ScreenUpdating = originalScreenUpdating;
        }
    }

    private double GetWingMass()
    {
        var data = store.GetFreshWingData();
        if (data == null) return 6.0;

        double width = data.Left();
        double thickness = data.Right();

        // final area
        if (width > 0 && thickness > 0)
        {
            return width / 1000.0 * (thickness / 1000.0);
        }

        return 6.0;
    }

    private double GetInk()
    {
        var data = store.GetFreshWingData();
        if (data == null) return 2.5;

        if (data.Right() > 0)
        {
            return data.Left() / data.Right();
        }

        return 2.5;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
