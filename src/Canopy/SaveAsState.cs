using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using App.Resources;
using Calleria.UI.Stores;

namespace Canopy
{
    /// <summary>
    /// State of the Save-As wizard shown by SettingsDialog: page 0 template wing, 1 size (projected area) and
    /// gap (aspect ratio), 2 options, 3 summary. The radio pairs mirror WingViewModel: RearWingMode (option one,
    /// continuous LE), IsCountMode (method two, odd divider count), IsLocked (output one).
    /// Finish writes the workbook and the seed curves through RhinoExcelExporter and ProfileBuilder.
    /// </summary>
    public class SaveAsState : INotifyPropertyChanged
    {
        private readonly ParameterStore store;
        private readonly List<ProfileData> profiles;
        private readonly ICommand backCommand;
        private readonly ICommand nextCommand;
        private readonly ICommand finishCommand;
        private readonly ICommand cancelCommand;
        private Action closeAction;
        private int page;
        private int profileIndex = -1;
        private double size = 6.0;
        private double gap = 1.6;
        private bool rearWingMode = true;
        private int optionOneValue = 7;
        private int optionTwoValue = 5;
        private bool countMode = true;
        private int methodOneValue = 5;
        private int methodTwoValue = 3;
        private bool locked = true;
        private string error = "";

        public SaveAsState(ParameterStore parameterStore)
        {
            store = parameterStore;
            backCommand = new RelayCommand2(_ => SetPage(page - 1), _ => page > 0);
            nextCommand = new RelayCommand2(_ => SetPage(page + 1), _ => page < 3);
            finishCommand = new RelayCommand2(Finish, _ => page == 3 && Error().Length == 0);
            cancelCommand = new RelayCommand2(_ => closeAction?.Invoke(), null);
            profiles = ProfileLoader.LoadProfiles();
            if (profiles.Count > 0)
            {
                SelectProfile(0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int CurrentPage() => page;
        public void SetCloseAction(Action close) => closeAction = close;
        public void SetSize(double value) { if (size != value) { size = value; Changed(StringTable2.GetString62()); } }
        public void SetOptionTwoSelected(bool selected) => SetRearWingMode(!selected);

        public string Title() => StringTable2.GetString39() + " (" + (page + 1) + "/4)";
        public void SelectProfile(int index)
        {
            profileIndex = index;
            ProfileData profile = SelectedProfile();
            if (profile != null)
            {
                size = Math.Max(profile.GetMarginTop(), Math.Min(profile.GetMarginBottom(), profile.GetThickness()));
                gap = Math.Max(profile.GetMarginLeft(), Math.Min(profile.GetMarginRight(), profile.GetRadius()));
                optionOneValue = profile.GetSegments();
                optionTwoValue = profile.GetSteps();
                methodTwoValue = profile.GetCount();
                Raise(StringTable2.GetString62());
                Raise(StringTable2.GetString59());
                Raise(StringTable2.GetString63());
                Raise(StringTable2.GetString66());
            }
            Changed(StringTable2.GetString64());
        }
        public void SetGap(double value) { if (gap != value) { gap = value; Changed(StringTable2.GetString59()); } }
        public void SetOptionOneSelected(bool selected) => SetRearWingMode(selected);

        public IEnumerable<ProfileData> Profiles() => profiles;
        public void SetOptionTwoValue(int value) { if (optionTwoValue != value) { optionTwoValue = value; Changed(StringTable2.GetString66()); } }
        public void SetMethodTwoSelected(bool selected) => SetCountMode(selected);

        public int SelectedProfileIndex() => profileIndex;
        public void SetMethodOneSelected(bool selected) => SetCountMode(!selected);

        public string ProfileDescription()
        {
            ProfileData profile = SelectedProfile();
            if (profile == null) return "";
            return profile.GetCategory() + Environment.NewLine + "Size " + profile.GetMarginTop().ToString("0.0") + " to " + profile.GetMarginBottom().ToString("0.0")
                + ", gap " + profile.GetMarginLeft().ToString("F2") + " to " + profile.GetMarginRight().ToString("F2");
        }
        public void SetOptionOneValue(int value) { if (optionOneValue != value) { optionOneValue = value; Changed(StringTable2.GetString63()); } }
        public void SetOutputOneSelected(bool selected) => SetLocked(selected);

        public double Size() => size;
        // method two value: odd, 3 to 9
        public void SetMethodTwoValue(int value) { if (methodTwoValue != value) { methodTwoValue = value; Changed(null); } }
        public void SetOutputTwoSelected(bool selected) => SetLocked(!selected);

        public double Gap() => gap;
        public void SetMethodOneValue(int value) { if (methodOneValue != value) { methodOneValue = value; Changed(null); } }

        public bool OptionTwoSelected() => !rearWingMode;
        public bool OptionOneSelected() => rearWingMode;
        public int OptionTwoValue() => optionTwoValue;
        public int OptionOneValue() => optionOneValue;
        public bool MethodTwoSelected() => countMode;
        public bool MethodOneSelected() => !countMode;
        public int MethodTwoValue() => methodTwoValue;
        public int MethodOneValue() => methodOneValue;
        public bool OutputOneSelected() => locked;
        public bool OutputTwoSelected() => !locked;

        public string Summary()
        {
            ProfileData profile = SelectedProfile();
            return "Profile:  " + (profile?.GetName() ?? "-") + Environment.NewLine
                + StringTable2.GetString67() + size.ToString(StringTable2.GetString68()) + StringTable2.GetString69() + Environment.NewLine
                + StringTable2.GetString70() + gap.ToString(StringTable2.GetString71()) + Environment.NewLine
                + "Leading edge: " + (rearWingMode ? StringTable2.GetString20() : StringTable2.GetString21())
                + ", " + optionOneValue + " segments, " + optionTwoValue + " divisions" + Environment.NewLine
                + "Struts: " + (countMode ? methodTwoValue + " dividers" : "by position") + ", " + methodOneValue + " profile segments" + Environment.NewLine
                + "Output: " + (locked ? StringTable2.GetString48() : StringTable2.GetString49());
        }

        // the error for an invalid choice, or the failure of Finish
        public string Error()
        {
            if (error.Length > 0) return error;
            ProfileData profile = SelectedProfile();
            if (profile == null) return "Choose a profile.";
            if (size < profile.GetMarginTop() || size > profile.GetMarginBottom())
                return "The size must lie between " + profile.GetMarginTop().ToString("0.0") + " and " + profile.GetMarginBottom().ToString("0.0") + ".";
            if (gap < profile.GetMarginLeft() || gap > profile.GetMarginRight())
                return "The gap must lie between " + profile.GetMarginLeft().ToString("F2") + " and " + profile.GetMarginRight().ToString("F2") + ".";
            if (optionOneValue < 3 || optionOneValue > 14) return "The segment count must lie between 3 and 14.";
            if (optionTwoValue < 1 || methodOneValue < 1) return "The counts must be at least 1.";
            return "";
        }

        public ICommand BackCommand() => backCommand;
        public ICommand NextCommand() => nextCommand;
        public ICommand FinishCommand() => finishCommand;
        public ICommand CancelCommand() => cancelCommand;

        private ProfileData SelectedProfile() => profileIndex >= 0 && profileIndex < profiles.Count ? profiles[profileIndex] : null;

        private void SetPage(int value)
        {
            page = Math.Max(0, Math.Min(3, value));
            Raise(StringTable2.GetString61());
            Raise(StringTable2.GetString58());
        }

        private void SetRearWingMode(bool value)
        {
            if (rearWingMode == value) return;
            rearWingMode = value;
            Raise(StringTable2.GetString33());
            Changed(StringTable2.GetString124());
        }

        private void SetCountMode(bool value)
        {
            if (countMode == value) return;
            countMode = value;
            Raise(StringTable2.GetString35());
            Changed(StringTable2.GetString125());
        }

        private void SetLocked(bool value)
        {
            if (locked == value) return;
            locked = value;
            Raise(StringTable2.GetString37());
            Changed(StringTable2.GetString126());
        }

        private ProfileSettings CreateSettings()
        {
            var settings = new ProfileSettings();
            settings.SetProfile(SelectedProfile());
            settings.SetHeight(size);
            settings.SetWidth(gap);
            settings.SetKind(rearWingMode ? ProfileKind.Primary : ProfileKind.Secondary);
            settings.SetOuterSegments(optionOneValue);
            settings.SetInnerSegments(optionTwoValue);
            settings.SetMode(countMode ? SweepMode.ByCount : SweepMode.ByPosition);
            settings.SetLayerCount(methodTwoValue);
            settings.SetSampleCount(methodOneValue);
            settings.SetSide(locked ? ProfileSide.Bottom : ProfileSide.Top);
            return settings;
        }

        private void Finish(object parameter)
        {
            error = "";
            if (Error().Length > 0)
            {
                Raise(StringTable2.GetString65());
                return;
            }
            try
            {
                ProfileSettings settings = CreateSettings();
                var exporter = new RhinoExcelExporter();
                Rhino.RhinoApp.WriteLine(exporter.ExportToExcel(settings));
                exporter.RefreshCurves(settings);
                store.OnDocumentClose(null, null);          // the old design's workbook is let go, and the new one attached,
                store.InitializeExcel("test.xlsx", false); // as ExpireSolution does after a plain Save As
                store.initSelectedCurves();
            }
            catch (Exception ex)
            {
                error = StringTable2.GetString14() + ex.Message;
                Raise(StringTable2.GetString65());
                return;
            }
            closeAction?.Invoke();
        }

        // a choice changed: the summary and the error follow it
        private void Changed(string propertyName)
        {
            error = "";
            if (propertyName != null) Raise(propertyName);
            Raise(StringTable2.GetString60());
            Raise(StringTable2.GetString65());
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
