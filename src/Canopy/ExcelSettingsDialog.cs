/*
 * Binds a set of sheet-position controls to a WingViewModel in both directions. The constructor
 * copies the current view-model values into text boxes and paired radio buttons, then wires each
 * control's change event to a handler that writes back to the view model. It then subscribes to
 * the view model's PropertyChanged event, so later model changes refresh the matching control. The
 * first-sheet box shows a one-based number, while the model keeps a zero-based index. The two
 * buttons only run commands owned by the view model.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using App.Resources;
using Calleria.UI.Commands;
using Calleria.UI.Stores;

namespace Canopy
{
    /// <summary>
    /// Dialog for configuring the Excel workbook sheet positions.
    /// </summary>
    public class ExcelSettingsDialog : Dialog
    {
        /// <summary>
        /// The same view model is read to build the controls, written by every control handler, and
        /// observed through PropertyChanged, so it is the single source of truth while the dialog
        /// is open.
        /// </summary>
        private readonly WingViewModel _store;
        private readonly TextBox _firstSheetBox;
        private readonly RadioButton _gSingleRadio;
        private readonly RadioButton _gMultipleRadio;
        private readonly TextBox _gSheetBox;
        private readonly RadioButton _oSingleRadio;
        private readonly RadioButton _oMultipleRadio;
        private readonly TextBox _oSheetBox;
        private readonly RadioButton _rAutoRadio;
        private readonly RadioButton _rConflictRadio;
        private readonly Label _statusLabel;

        public ExcelSettingsDialog(WingViewModel store)
        {
            _store = store;

            Title = StringTable2.GetString16();
            MinimumSize = new Size(340, 420);
            Padding = 12;

            // The model index is zero-based but shown one-based: a FirstSheetIndex of 0 displays
            // as "1", and OnFirstSheetChanged subtracts 1 again when the text is read back.
            _firstSheetBox = new TextBox { Text = (_store.FirstSheetIndex + 1).ToString(), Width = 45 };
            _firstSheetBox.TextChanged += OnFirstSheetChanged;

            var firstGroup = new GroupBox
            {
                Text = StringTable2.GetString17(),
                Padding = 8,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        new Label { Text = StringTable2.GetString18(), VerticalAlignment = VerticalAlignment.Center },
                        _firstSheetBox,
                        new Label { Text = StringTable2.GetString19(), TextColor = Colors.Gray, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            };

            _gSingleRadio = new RadioButton { Text = StringTable2.GetString20(), Checked = _store.GIsSingle };
            // Passing _gSingleRadio as the controller puts both buttons in one exclusive group, so
            // checking one unchecks the other. The O and R pairs below use the same pattern.
            _gMultipleRadio = new RadioButton(_gSingleRadio) { Text = StringTable2.GetString21(), Checked = _store.GIsMultiple };
            // GNumber is shown as plain text and written back through OnGSheetChanged, which
            // ignores text that is not an integer.
            _gSheetBox = new TextBox { Text = _store.GNumber.ToString(), Width = 40 };
            _gSingleRadio.CheckedChanged += OnGSingleChanged;
            _gMultipleRadio.CheckedChanged += OnGMultipleChanged;
            _gSheetBox.TextChanged += OnGSheetChanged;

            var gGroup = new GroupBox
            {
                Text = StringTable2.GetString22(),
                Padding = 8,
                Content = new StackLayout
                {
                    Spacing = 4,
                    Items =
                    {
                        _gSingleRadio,
                        _gMultipleRadio,
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Items =
                            {
                                new Label { Text = StringTable2.GetString23(), VerticalAlignment = VerticalAlignment.Center },
                                _gSheetBox
                            }
                        }
                    }
                }
            };

            _oSingleRadio = new RadioButton { Text = StringTable2.GetString20(), Checked = _store.OIsSingle };
            _oMultipleRadio = new RadioButton(_oSingleRadio) { Text = StringTable2.GetString21(), Checked = _store.OIsMultiple };
            // This box shows and edits SpanCount, even though it sits in the second
            // single/multiple group alongside the O flags.
            _oSheetBox = new TextBox { Text = _store.SpanCount.ToString(), Width = 40 };
            _oSingleRadio.CheckedChanged += OnOSingleChanged;
            _oMultipleRadio.CheckedChanged += OnOMultipleChanged;
            _oSheetBox.TextChanged += OnOSheetChanged;

            var oGroup = new GroupBox
            {
                Text = StringTable2.GetString24(),
                Padding = 8,
                Content = new StackLayout
                {
                    Spacing = 4,
                    Items =
                    {
                        _oSingleRadio,
                        _oMultipleRadio,
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Items =
                            {
                                new Label { Text = StringTable2.GetString23(), VerticalAlignment = VerticalAlignment.Center },
                                _oSheetBox
                            }
                        }
                    }
                }
            };

            // The R pair maps to IsLocked and IsUnlocked. Only IsLocked is pushed back from the
            // model, in OnStorePropertyChanged.
            _rAutoRadio = new RadioButton { Text = StringTable2.GetString25(), Checked = _store.IsLocked };
            _rConflictRadio = new RadioButton(_rAutoRadio) { Text = StringTable2.GetString26(), Checked = _store.IsUnlocked };
            _rAutoRadio.CheckedChanged += OnRAutoChanged;
            _rConflictRadio.CheckedChanged += OnRConflictChanged;

            var rGroup = new GroupBox
            {
                Text = StringTable2.GetString27(),
                Padding = 8,
                Content = new StackLayout
                {
                    Spacing = 4,
                    Items = { _rAutoRadio, _rConflictRadio }
                }
            };

            // Starts with the model's FileName and is refreshed whenever the matching
            // property-change name arrives.
            _statusLabel = new Label
            {
                Text = _store.FileName,
                TextColor = Colors.Green
            };

            var generateButton = new Button { Text = StringTable2.GetString28(), Width = 110 };
            var showExcelButton = new Button { Text = StringTable2.GetString29(), Width = 90 };
            generateButton.Click += OnGenerate;
            showExcelButton.Click += OnShowExcel;

            // The leading null item acts as an expanding spacer, pushing both buttons to the right
            // edge of the row.
            var buttonRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items =
                {
                    null,
                    generateButton,
                    showExcelButton
                }
            };

            // The null item between rGroup and buttonRow takes up the spare vertical space,
            // keeping the buttons and status label at the bottom when the dialog grows.
            var layout = new StackLayout
            {
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label
                    {
                        Text = StringTable2.GetString30(),
                        Font = new Font(SystemFont.Bold, 14)
                    },
                    new Label
                    {
                        Text = StringTable2.GetString31(),
                        TextColor = Colors.Gray,
                        Wrap = WrapMode.Word
                    },
                    firstGroup,
                    gGroup,
                    oGroup,
                    rGroup,
                    null,
                    buttonRow,
                    _statusLabel
                }
            };

            Content = layout;

            // Subscribing last ensures every control field is assigned before the handler can
            // touch any of them.
            _store.PropertyChanged += OnStorePropertyChanged;
        }

        /// <summary>
        /// Matches the changed property name against string-table entries, and each branch
        /// refreshes one control. A null name refreshes nothing. Text boxes are written only when
        /// their text differs from the model value. For example, typing "3" stores index 2, and the
        /// echoed "3" equals the box text, so the user's text and caret are left alone. Typing "03"
        /// stores 2 as well, but the box is then rewritten to "3".
        /// </summary>
        private void OnStorePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            string? name = e.PropertyName;
            if (name == null)
                return;

            if (name == StringTable2.GetString32())
            {
                string fsText = (_store.FirstSheetIndex + 1).ToString();
                if (_firstSheetBox.Text != fsText)
                    _firstSheetBox.Text = fsText;
            }
            else if (name == StringTable2.GetString33())
            {
                // Only the single button of the pair is set from the model here; the multiple
                // button is never written by this handler.
                _gSingleRadio.Checked = _store.GIsSingle;
            }
            else if (name == StringTable2.GetString34())
            {
                string gnText = _store.GNumber.ToString();
                if (_gSheetBox.Text != gnText)
                    _gSheetBox.Text = gnText;
            }
            else if (name == StringTable2.GetString35())
            {
                _oSingleRadio.Checked = _store.OIsSingle;
            }
            else if (name == StringTable2.GetString36())
            {
                string onText = _store.SpanCount.ToString();
                if (_oSheetBox.Text != onText)
                    _oSheetBox.Text = onText;
            }
            else if (name == StringTable2.GetString37())
            {
                _rAutoRadio.Checked = _store.IsLocked;
            }
            else if (name == StringTable2.GetString38())
            {
                _statusLabel.Text = _store.FileName;
            }
        }

        /// <summary>
        /// Text that is empty or not an integer leaves the model unchanged. Any integer is passed
        /// on minus one, so typing "0" stores -1.
        /// </summary>
        private void OnFirstSheetChanged(object? sender, EventArgs e)
        {
            if (int.TryParse(_firstSheetBox.Text, out int fs))
            {
                _store.FirstSheetIndex = fs - 1;
            }
        }

        /// <summary>
        /// The Checked test means only the button that is now checked writes to the model, and it
        /// always writes true. The paired handler sets the opposite flag, so the model decides how
        /// the two flags relate.
        /// </summary>
        private void OnGSingleChanged(object? sender, EventArgs e)
        {
            if (_gSingleRadio.Checked) { _store.GIsSingle = true; }
        }

        private void OnGMultipleChanged(object? sender, EventArgs e)
        {
            if (_gMultipleRadio.Checked) { _store.GIsMultiple = true; }
        }

        private void OnGSheetChanged(object? sender, EventArgs e)
        {
            // Same parse rule as the first-sheet box, but the number is stored exactly as typed,
            // with no offset.
            if (int.TryParse(_gSheetBox.Text, out int gn))
            {
                _store.GNumber = gn;
            }
        }

        private void OnOSingleChanged(object? sender, EventArgs e)
        {
            if (_oSingleRadio.Checked) { _store.OIsSingle = true; }
        }

        private void OnOMultipleChanged(object? sender, EventArgs e)
        {
            if (_oMultipleRadio.Checked) { _store.OIsMultiple = true; }
        }

        /// <summary>
        /// Unparsable text leaves SpanCount unchanged. A valid integer replaces it directly.
        /// </summary>
        private void OnOSheetChanged(object? sender, EventArgs e)
        {
            if (int.TryParse(_oSheetBox.Text, out int on))
            {
                _store.SpanCount = on;
            }
        }

        private void OnRAutoChanged(object? sender, EventArgs e)
        {
            // Selecting the first R button sets IsLocked, and selecting the second sets
            // IsUnlocked. Each write is true-only, as with the other pairs.
            if (_rAutoRadio.Checked) { _store.IsLocked = true; }
        }

        private void OnRConflictChanged(object? sender, EventArgs e)
        {
            if (_rConflictRadio.Checked) { _store.IsUnlocked = true; }
        }

        /// <summary>
        /// The command runs with a null parameter. Any result reaches the dialog only through the
        /// model's property changes, such as FileName updating the status label.
        /// </summary>
        private void OnGenerate(object? sender, EventArgs e)
        {
            _store.GenerateCommand.Execute(null);
        }

        private void OnShowExcel(object? sender, EventArgs e)
        {
            // Delegates to the view model's show-Excel command with a null parameter.
            _store.ShowExcelCommand.Execute(null);
        }
    }
}
