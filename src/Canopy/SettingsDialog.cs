/*
 * Builds a fixed-size, four-page wizard dialog on top of a SaveAsState object, which holds the
 * values the pages show and the navigation commands. Control events push user edits into the state
 * through its setters. The state's PropertyChanged notifications come back into
 * OnStatePropertyChanged, which refreshes only the controls tied to the changed property. Page
 * switching also goes through the state: the buttons execute its commands, and the page
 * notification makes ShowPage swap the hosted panel and re-read each command's CanExecute. The
 * state is also given a close action, so it can close the dialog itself.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using App.Resources;
using Eto.Drawing;
using Eto.Forms;

// ReSharper disable All

namespace Canopy;

/// <summary>
/// A wizard view with no logic of its own beyond converting control values into the state's units
/// and back.
/// </summary>
public class SettingsDialog : Dialog
{
    /// <summary>
    /// The shared model behind every page. The dialog reads it when building controls and on each
    /// notification, and each input handler writes to it.
    /// </summary>
    private readonly SaveAsState state;

    /// <summary>
    /// A single slot whose Content is swapped among the four page panels, so only the current page
    /// is shown.
    /// </summary>
    private readonly Panel pageHost;
    private readonly Label titleLabel;
    /// <summary>
    /// The Enabled flags of the navigation buttons mirror the state's commands, but they are
    /// refreshed only inside ShowPage.
    /// </summary>
    private readonly Button backButton;
    private readonly Button nextButton;
    private readonly Button finishButton;

    private readonly ListBox profileListBox;
    private readonly Label profileDescriptionLabel;

    /// <summary>
    /// An integer slider that holds twice the size, so it can step in halves.
    /// </summary>
    private readonly Slider sizeSlider;
    private readonly Label sizeLabel;

    /// <summary>
    /// An integer slider that holds ten times the gap, so it can step in tenths.
    /// </summary>
    private readonly Slider gapSlider;

    private readonly Label gapLabel;

    private readonly RadioButton optionTwoRadio;
    private readonly RadioButton optionOneRadio;
    private readonly TextBox optionTwoTextBox;
    private readonly TextBox optionOneTextBox;
    private readonly StackLayout optionOneRow;
    private readonly StackLayout optionTwoRow;
    private readonly RadioButton methodTwoRadio;
    private readonly RadioButton methodOneRadio;
    private readonly DropDown methodTwoDropDown;
    private readonly TextBox methodOneTextBox;
    private readonly StackLayout methodOneRow;
    private readonly StackLayout methodTwoRow;
    private readonly RadioButton outputOneRadio;
    private readonly RadioButton outputTwoRadio;
    private readonly Label summaryLabel;
    private readonly Label errorLabel;

    /// <summary>
    /// Each page panel is built once and kept, so leaving a page and coming back shows the same
    /// controls with their values intact.
    /// </summary>
    private readonly Panel profilePage;

    private readonly Panel sizePage;

    private readonly Panel optionsPage;

    private readonly Panel summaryPage;

    /// <summary>
    /// Builds every page up front from the state's current values, then wires control events to
    /// state setters. The state subscription comes last.
    /// </summary>
    public SettingsDialog(SaveAsState saveAsState)
    {
        state = saveAsState;
        // Hands the state a way to close this dialog, so its commands can end the wizard without a
        // reference to the view.
        state.SetCloseAction(CloseDialog);
        Title = StringTable2.GetString39();
        MinimumSize = new Size(580, 520);
        Resizable = false;
        Padding = 16;

        titleLabel = new Label
        {
            Text = state.Title(),
            Font = new Font(SystemFont.Bold, 16.0f)
        };
        profileListBox = new ListBox { Height = 280 };
        foreach (ProfileData profile in state.Profiles())
        {
            // Text and Key are both the profile name, but selection travels to the state by
            // position, so two profiles with the same name still resolve to different entries.
            profileListBox.Items.Add(new ListItem { Text = profile.GetName(), Key = profile.GetName() });
        }

        // Set before SelectedIndexChanged is hooked, so the initial selection does not call
        // SelectProfile back into the state.
        profileListBox.SelectedIndex = state.SelectedProfileIndex();
        profileDescriptionLabel = new Label
        {
            Text = state.ProfileDescription(),
            TextColor = Colors.Gray,
            Wrap = WrapMode.Word
        };
        profileListBox.SelectedIndexChanged += OnProfileSelected;
        profilePage = new Panel
        {
            Content = new StackLayout
            {
                Spacing = 10,
                Items =
                {
                    new Label { Text = StringTable2.GetString40() },
                    new StackLayoutItem(profileListBox, true),
                    profileDescriptionLabel
                }
            }
        };

        //
        // page 1
        //

        sizeLabel = new Label { Text = FormatSize(state.Size()) };
        // A range of 2–20 at twice the size covers sizes 1.0 to 10.0 in 0.5 steps. For example, a
        // size of 3.5 gives 7. The cast truncates, so 3.7 gives 7.4, which becomes 7. The value is
        // set before ValueChanged is hooked, so building the slider does not call SetSize.
        sizeSlider = new Slider
        {
            MinValue = 2,
            MaxValue = 20,
            Value = (int)(state.Size() * 2.0),
            SnapToTick = true,
            TickFrequency = 1
        };

        sizeSlider.ValueChanged += OnSizeChanged;
        gapLabel = new Label { Text = FormatGap(state.Gap()) };
        // A range of 10–40 at ten times the gap covers gaps 1.0 to 4.0 in 0.1 steps. For example,
        // a gap of 2.5 gives 25.
        gapSlider = new Slider
        {
            MinValue = 10,
            MaxValue = 40,
            Value = (int)(state.Gap() * 10.0),
            SnapToTick = true,
            TickFrequency = 1
        };
        gapSlider.ValueChanged += OnGapChanged;
        sizePage = new Panel
        {
            Content = new StackLayout
            {
                Spacing = 8,
                Items =
                {
                    new Label { Text = StringTable2.GetString41() },
                    null, // empty space
                    sizeLabel,
                    sizeSlider,
                    null, // empty space
                    gapLabel,
                    gapSlider,
                    null, // empty space
                    new Label
                    {
                        Text = StringTable2.GetString42(),
                        TextColor = Colors.Gray,
                        Wrap = WrapMode.Word
                    }
                }
            }
        };

        //
        // page 2
        //

        optionOneRadio = new RadioButton { Text = StringTable2.GetString43(), Checked = state.OptionOneSelected() };
        // Passing the first radio as the controller puts both in one group, so checking one
        // unchecks the other.
        optionTwoRadio = new RadioButton(optionOneRadio) { Text = StringTable2.GetString44(), Checked = state.OptionTwoSelected() };
        optionOneTextBox = new TextBox { Text = state.OptionOneValue().ToString(), Width = 50 };
        optionTwoTextBox = new TextBox { Text = state.OptionTwoValue().ToString(), Width = 50 };
        // Each detail row is visible only while its radio is the selected one. The Checked
        // handlers and the state notification keep that in step.
        optionOneRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visible = state.OptionOneSelected(),
            Items = { new Label { Text = StringTable2.GetString18(), VerticalAlignment = VerticalAlignment.Center }, optionOneTextBox }
        };
        optionTwoRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visible = state.OptionTwoSelected(),
            Items = { new Label { Text = StringTable2.GetString45(), VerticalAlignment = VerticalAlignment.Center }, optionTwoTextBox }
        };
        // Hooked only after the initial Checked and Text values are in place, so construction
        // writes nothing back to the state.
        optionOneRadio.CheckedChanged += OnOptionOneChecked;
        optionTwoRadio.CheckedChanged += OnOptionTwoChecked;
        optionOneTextBox.TextChanged += OnOptionOneTextChanged;
        optionTwoTextBox.TextChanged += OnOptionTwoTextChanged;
        var optionGroup = new GroupBox
        {
            Text = StringTable2.GetString22(),
            Padding = 8,
            Content = new StackLayout
            {
                Spacing = 4,
                Items =
                {
                    optionOneRadio,
                    optionOneRow,
                    optionTwoRadio,
                    optionTwoRow
                }
            }
        };

        //
        // page 3
        //
        methodOneRadio = new RadioButton { Text = StringTable2.GetString21(), Checked = state.MethodOneSelected() };
        methodTwoRadio = new RadioButton(methodOneRadio) { Text = StringTable2.GetString46(), Checked = state.MethodTwoSelected() };
        methodOneTextBox = new TextBox { Text = state.MethodOneValue().ToString(), Width = 50 };
        methodTwoDropDown = new DropDown { Width = 60 };
        // The second method offers only the odd values 3, 5, 7 and 9.
        foreach (var value in new[] { 3, 5, 7, 9 })
        {
            methodTwoDropDown.Items.Add(new ListItem { Text = value.ToString(), Key = value.ToString() });
        }

        // ClampOdd maps any stored value onto one of the four keys, so the drop-down always has a
        // selection. For example, a stored 6 selects "5" and 12 selects "9".
        methodTwoDropDown.SelectedKey = ClampOdd(state.MethodTwoValue()).ToString();
        methodOneRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visible = state.MethodOneSelected(),
            Items = { new Label { Text = StringTable2.GetString47(), VerticalAlignment = VerticalAlignment.Center }, methodOneTextBox }
        };
        methodTwoRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visible = state.MethodTwoSelected(),
            Items = { new Label { Text = StringTable2.GetString23(), VerticalAlignment = VerticalAlignment.Center }, methodTwoDropDown }
        };
        methodOneRadio.CheckedChanged += OnMethodOneChecked;
        methodTwoRadio.CheckedChanged += OnMethodTwoChecked;
        methodOneTextBox.TextChanged += OnMethodOneTextChanged;
        methodTwoDropDown.SelectedKeyChanged += OnMethodTwoKeyChanged;
        var methodGroup = new GroupBox
        {
            Text = StringTable2.GetString24(),
            Padding = 8,
            Content = new StackLayout
            {
                Spacing = 4,
                Items =
                {
                    methodOneRadio,
                    methodOneRow,
                    methodTwoRadio,
                    methodTwoRow
                }
            }
        };

        //
        // page 4
        //
        outputOneRadio = new RadioButton { Text = StringTable2.GetString48(), Checked = state.OutputOneSelected() };
        outputTwoRadio = new RadioButton(outputOneRadio) { Text = StringTable2.GetString49(), Checked = state.OutputTwoSelected() };
        outputOneRadio.CheckedChanged += OnOutputOneChecked;
        outputTwoRadio.CheckedChanged += OnOutputTwoChecked;
        var outputGroup = new GroupBox
        {
            Text = StringTable2.GetString50(),
            Padding = 8,
            Content = new StackLayout
            {
                Spacing = 4,
                Items =
                {
                    outputOneRadio,
                    outputTwoRadio
                }
            }
        };
        // Wrapped in a Scrollable because the three groups share a dialog that cannot be resized.
        optionsPage = new Panel
        {
            Content = new Scrollable
            {
                Border = BorderType.None,
                Content = new StackLayout
                {
                    Spacing = 10,
                    Items =
                    {
                        new Label { Text = StringTable2.GetString51() },
                        optionGroup,
                        methodGroup,
                        outputGroup
                    }
                }
            }
        };

        summaryLabel = new Label
        {
            Text = state.Summary(),
            Font = new Font(StringTable2.GetString52(), 12, FontStyle.None)
        };

        // Empty until the state reports an error through its notification.
        errorLabel = new Label
        {
            TextColor = Colors.Red,
            Wrap = WrapMode.Word
        };
        summaryPage = new Panel
        {
            Content = new StackLayout
            {
                Spacing = 12,
                Items =
                {
                    new Label { Text = StringTable2.GetString53() },
                    new GroupBox
                    {
                        Padding = 12,
                        Content = summaryLabel
                    },
                    errorLabel
                }
            }
        };
        // The wizard opens on the profile page, with Back and Finish disabled until ShowPage
        // re-reads the commands.
        pageHost = new Panel { Content = profilePage };
        backButton = new Button { Text = StringTable2.GetString54(), Width = 80, Enabled = false };
        nextButton = new Button { Text = StringTable2.GetString55(), Width = 80 };
        finishButton = new Button { Text = StringTable2.GetString56(), Width = 110, Enabled = false };
        var cancelButton = new Button { Text = StringTable2.GetString57(), Width = 80 };
        backButton.Click += OnBackClick;
        nextButton.Click += OnNextClick;
        finishButton.Click += OnFinishClick;
        cancelButton.Click += OnCancelClick;
        var buttonRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Items =
            {
                null, // empty space
                backButton,
                nextButton,
                finishButton,
                cancelButton
            }
        };
        Content = new StackLayout
        {
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                titleLabel,
                new StackLayoutItem(pageHost, true),
                buttonRow
            }
        };

        // Subscribed last so that no notification can reach the handler before every control field
        // it touches has been assigned.
        state.PropertyChanged += OnStatePropertyChanged;
    }

    /// <summary>
    /// Dispatches on the changed property's name, compared against string table entries. Only the
    /// controls bound to that property are refreshed, and a name that matches no branch is ignored.
    /// </summary>
    private void OnStatePropertyChanged(object s, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // A notification without a property name refreshes nothing.
        if (name == null)
        {
            return;
        }

        if (name == StringTable2.GetString58())
        {
            // Navigation results arrive here, not in the button handlers, so the page and button
            // states always follow the state's current page.
            ShowPage(state.CurrentPage());
        }
        else if (name == StringTable2.GetString61())
        {
            titleLabel.Text = state.Title();
        }
        else if (name == StringTable2.GetString62())
        {
            sizeLabel.Text = FormatSize(state.Size());
            // The slider is written only when it shows a different value. A change that started at
            // the slider is therefore not written back, which would raise ValueChanged and call
            // SetSize again. The same truncation as in the constructor applies here.
            if (sizeSlider.Value != (int)(state.Size() * 2.0))
            {
                sizeSlider.Value = (int)(state.Size() * 2.0);
            }
        }
        else if (name == StringTable2.GetString59())
        {
            gapLabel.Text = FormatGap(state.Gap());
            if (gapSlider.Value != (int)(state.Gap() * 10.0))
            {
                gapSlider.Value = (int)(state.Gap() * 10.0);
            }
        }
        else if (name == StringTable2.GetString64())
        {
            profileDescriptionLabel.Text = state.ProfileDescription();
        }
        else if (name == StringTable2.GetString60())
        {
            summaryLabel.Text = state.Summary();
        }
        else if (name == StringTable2.GetString65())
        {
            errorLabel.Text = state.Error();
        }
        else if (name == StringTable2.GetString63())
        {
            // The text is rewritten only when it differs from the state's number, so a typed "12"
            // for a value of 12 stays as typed. A typed "012" is replaced by "12" once the state
            // reports 12.
            if (optionOneTextBox.Text != state.OptionOneValue().ToString())
            {
                optionOneTextBox.Text = state.OptionOneValue().ToString();
            }
        }
        else if (name == StringTable2.GetString66())
        {
            if (optionTwoTextBox.Text != state.OptionTwoValue().ToString())
            {
                optionTwoTextBox.Text = state.OptionTwoValue().ToString();
            }
        }
        else if (name == StringTable2.GetString33())
        {
            // The radios and their detail rows are both set from the state, which also covers a
            // selection changed by the state rather than by a click.
            optionOneRadio.Checked = state.OptionOneSelected();
            optionTwoRadio.Checked = state.OptionTwoSelected();
            optionOneRow.Visible = state.OptionOneSelected();
            optionTwoRow.Visible = state.OptionTwoSelected();
        }
        else if (name == StringTable2.GetString35())
        {
            methodOneRadio.Checked = state.MethodOneSelected();
            methodTwoRadio.Checked = state.MethodTwoSelected();
            methodOneRow.Visible = state.MethodOneSelected();
            methodTwoRow.Visible = state.MethodTwoSelected();
        }
        else if (name == StringTable2.GetString37())
        {
            outputOneRadio.Checked = state.OutputOneSelected();
        }
    }

    /// <summary>
    /// Maps pages 0 to 3 onto their panels. Any other number leaves the current panel in place. The
    /// three buttons are re-enabled from CanExecute on every call, whatever the page.
    /// </summary>
    private void ShowPage(int page)
    {
        switch (page)
        {
            case 0:
                pageHost.Content = profilePage;
                break;
            case 1:
                pageHost.Content = sizePage;
                break;
            case 2:
                pageHost.Content = optionsPage;
                break;
            case 3:
                pageHost.Content = summaryPage;
                break;
        }

        backButton.Enabled = state.BackCommand().CanExecute(null);
        nextButton.Enabled = state.NextCommand().CanExecute(null);
        finishButton.Enabled = state.FinishCommand().CanExecute(null);
    }

    private static string FormatSize(double e)
    {
        // Wraps the number, formatted with a string table format, between a string table prefix
        // and suffix.
        return StringTable2.GetString67() + e.ToString(StringTable2.GetString68()) + StringTable2.GetString69();
    }

    private static string FormatGap(double e)
    {
        return StringTable2.GetString70() + e.ToString(StringTable2.GetString71());
    }

    /// <summary>
    /// Clamps to the range 3–9 and rounds even values down to the odd value below. For example, 1
    /// gives 3, 3 stays 3, 8 gives 7 and 10 gives 9.
    /// </summary>
    private static int ClampOdd(int e)
    {
        return e < 3 ? 3 :
            e > 9 ? 9 :
            e % 2 != 0 ? e : e - 1;
    }

    /// <summary>
    /// Handed to the state in the constructor as its close action.
    /// </summary>
    private void CloseDialog()
    {
        Close();
    }


    private void OnProfileSelected(object s, EventArgs e)
    {
        // Passes the raw index, which is -1 when the list has no selection.
        state.SelectProfile(profileListBox.SelectedIndex);
    }

    private void OnSizeChanged(object s, EventArgs e)
    {
        // Converts the slider value back to the state's units. For example, 7 gives 3.5.
        state.SetSize(sizeSlider.Value / 2.0);
    }

    private void OnGapChanged(object s, EventArgs e)
    {
        // For example, a slider value of 25 gives 2.5.
        state.SetGap(gapSlider.Value / 10.0);
    }

    /// <summary>
    /// CheckedChanged fires on both the radio that gains the check and the one that loses it. The
    /// guard lets only the newly checked radio update the state and the rows.
    /// </summary>
    private void OnOptionOneChecked(object s, EventArgs e)
    {
        if (optionOneRadio.Checked)
        {
            state.SetOptionOneSelected(true);
            optionOneRow.Visible = true;
            optionTwoRow.Visible = false;
        }
    }

    private void OnOptionTwoChecked(object s, EventArgs e)
    {
        if (optionTwoRadio.Checked)
        {
            state.SetOptionTwoSelected(true);
            optionOneRow.Visible = false;
            optionTwoRow.Visible = true;
        }
    }

    private void OnOptionOneTextChanged(object s, EventArgs e)
    {
        // Empty, non-numeric or out-of-range text fails TryParse and is ignored, so the state
        // keeps its last valid value. For example, "abc" leaves the value unchanged.
        if (int.TryParse(optionOneTextBox.Text, out var t))
        {
            state.SetOptionOneValue(t);
        }
    }

    private void OnOptionTwoTextChanged(object s, EventArgs e)
    {
        if (int.TryParse(optionTwoTextBox.Text, out var t))
        {
            state.SetOptionTwoValue(t);
        }
    }

    private void OnMethodOneChecked(object s, EventArgs e)
    {
        if (methodOneRadio.Checked)
        {
            state.SetMethodOneSelected(true);
            methodOneRow.Visible = true;
            methodTwoRow.Visible = false;
        }
    }

    private void OnMethodTwoChecked(object s, EventArgs e)
    {
        if (methodTwoRadio.Checked)
        {
            state.SetMethodTwoSelected(true);
            methodOneRow.Visible = false;
            methodTwoRow.Visible = true;
        }
    }

    private void OnMethodOneTextChanged(object s, EventArgs e)
    {
        if (int.TryParse(methodOneTextBox.Text, out var t))
        {
            state.SetMethodOneValue(t);
        }
    }

    private void OnMethodTwoKeyChanged(object s, EventArgs e)
    {
        // SelectedKey is null when nothing is selected, so TryParse fails and the state is left
        // unchanged.
        if (int.TryParse(methodTwoDropDown.SelectedKey, out var t))
        {
            state.SetMethodTwoValue(t);
        }
    }

    private void OnOutputOneChecked(object s, EventArgs e)
    {
        // The same guard as the option radios, so only the checked output radio reaches the state.
        if (outputOneRadio.Checked)
        {
            state.SetOutputOneSelected(true);
        }
    }

    private void OnOutputTwoChecked(object s, EventArgs e)
    {
        if (outputTwoRadio.Checked)
        {
            state.SetOutputTwoSelected(true);
        }
    }

    private void OnBackClick(object s, EventArgs e)
    {
        // This only runs the command. The page switch and button refresh follow from the state's
        // notification.
        state.BackCommand().Execute(null);
    }

    private void OnNextClick(object s, EventArgs e)
    {
        state.NextCommand().Execute(null);
    }

    private void OnFinishClick(object s, EventArgs e)
    {
        state.FinishCommand().Execute(null);
    }

    private void OnCancelClick(object s, EventArgs e)
    {
        // The dialog does not close itself here. The state's command decides, and it holds the
        // close action given in the constructor.
        state.CancelCommand().Execute(null);
    }
}
