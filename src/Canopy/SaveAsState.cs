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

        public SaveAsState(ParameterStore e)
        {
            store = e;
            backCommand = new RelayCommand2(_ => SetPage(page - 1), _ => page > 0);
            nextCommand = new RelayCommand2(_ => SetPage(page + 1), _ => page < 3);
            finishCommand = new RelayCommand2(Finish, _ => page == 3 && awm().Length == 0);
            cancelCommand = new RelayCommand2(_ => closeAction?.Invoke(), null);
            profiles = ProfileLoader.LoadProfiles();
            if (profiles.Count > 0)
            {
                avp(0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // CurrentPage; close callback; Size; option one (RearWingMode) selected
        public int avo() => page;
        public void avo(Action e) => closeAction = e;
        public void avo(double e) { if (size != e) { size = e; Changed(StringTable2.GetString62()); } }
        public void avo(bool e) => SetRearWingMode(!e);

        // Title; selected profile; Gap; option one selected
        public string avp() => StringTable2.GetString39() + " (" + (page + 1) + "/4)";
        public void avp(int e)
        {
            profileIndex = e;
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
        public void avp(double e) { if (gap != e) { gap = e; Changed(StringTable2.GetString59()); } }
        public void avp(bool e) => SetRearWingMode(e);

        // profiles; option two value; method two (IsCountMode) selected
        public IEnumerable<ProfileData> avq() => profiles;
        public void avq(int e) { if (optionTwoValue != e) { optionTwoValue = e; Changed(StringTable2.GetString66()); } }
        public void avq(bool e) => SetCountMode(e);

        // selected profile index; method one selected
        public int avr() => profileIndex;
        public void avr(bool e) => SetCountMode(!e);

        // profile description; option one value; output one (IsLocked) selected
        public string avs()
        {
            ProfileData profile = SelectedProfile();
            if (profile == null) return "";
            return profile.GetCategory() + Environment.NewLine + "Size " + profile.GetMarginTop().ToString("0.0") + " to " + profile.GetMarginBottom().ToString("0.0")
                + ", gap " + profile.GetMarginLeft().ToString("F2") + " to " + profile.GetMarginRight().ToString("F2");
        }
        public void avs(int e) { if (optionOneValue != e) { optionOneValue = e; Changed(StringTable2.GetString63()); } }
        public void avs(bool e) => SetLocked(e);

        // Size; method two value (odd 3..9); output two selected
        public double avt() => size;
        public void avt(int e) { if (methodTwoValue != e) { methodTwoValue = e; Changed(null); } }
        public void avt(bool e) => SetLocked(!e);

        // Gap; method one value
        public double avu() => gap;
        public void avu(int e) { if (methodOneValue != e) { methodOneValue = e; Changed(null); } }

        public bool avv() => !rearWingMode;
        public bool avw() => rearWingMode;
        public int avx() => optionTwoValue;
        public int avz() => optionOneValue;
        public bool awa() => countMode;
        public bool awb() => !countMode;
        public int awc() => methodTwoValue;
        public int awd() => methodOneValue;
        public bool awe() => locked;
        public bool awf() => !locked;

        public string awg()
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
        public string awm()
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

        public ICommand awi() => backCommand;
        public ICommand awh() => nextCommand;
        public ICommand awj() => finishCommand;
        public ICommand awk() => cancelCommand;

        private ProfileData SelectedProfile() => profileIndex >= 0 && profileIndex < profiles.Count ? profiles[profileIndex] : null;

        private void SetPage(int e)
        {
            page = Math.Max(0, Math.Min(3, e));
            Raise(StringTable2.GetString61());
            Raise(StringTable2.GetString58());
        }

        private void SetRearWingMode(bool e)
        {
            if (rearWingMode == e) return;
            rearWingMode = e;
            Raise(StringTable2.GetString33());
            Changed(StringTable2.GetString124());
        }

        private void SetCountMode(bool e)
        {
            if (countMode == e) return;
            countMode = e;
            Raise(StringTable2.GetString35());
            Changed(StringTable2.GetString125());
        }

        private void SetLocked(bool e)
        {
            if (locked == e) return;
            locked = e;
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

        private void Finish(object e)
        {
            error = "";
            if (awm().Length > 0)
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
        private void Changed(string e)
        {
            error = "";
            if (e != null) Raise(e);
            Raise(StringTable2.GetString60());
            Raise(StringTable2.GetString65());
        }

        private void Raise(string e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e));
        }
    }
}
