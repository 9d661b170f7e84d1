/*
 * Lets the user tune two offset values with numeric steppers and shows a live preview of two
 * numbers derived from them. It can also take a list of values through a caller-supplied callback.
 * The caller shows the dialog modally and then reads the results through the getters. GetApplied
 * is true only if OK was pressed. The ellipse-selection group exists only when a callback is
 * passed to the constructor.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using App.Resources;

namespace Canopy
{
    /// <summary>
    /// Dialog that lets the user control parallel ellipse offsetting.
    /// Shows the computed offset values and allows the user to adjust them.
    /// </summary>
    public class TuningDialog : Dialog
    {
        /// <summary>
        /// Holds the rounded constructor default until the user moves the stepper, then holds the
        /// stepper's value.
        /// </summary>
        private double _offset;
        private double _neckOffset;
        /// <summary>
        /// Stays false unless OK is clicked, so closing the window any other way reports it as not
        /// applied.
        /// </summary>
        private bool _confirmed;

        // Values of the selected ellipse
        private System.Collections.Generic.List<double>? _selectedValues;

        // Steppers for the two offset values
        private readonly NumericStepper _offsetStepper;
        private readonly NumericStepper _neckOffsetStepper;

        // Store preview label for updating when values change
        private readonly Label _coorPointsOffsetLabel;

        // Ellipse selection UI
        private Label _ellipseStatusLabel;
        /// <summary>
        /// Invoked on each Select click. When it is null, no selection group is built and
        /// _ellipseStatusLabel is never assigned.
        /// </summary>
        private readonly System.Func<System.Collections.Generic.List<double>?>? _getSelectedEllipse;

        public double GetFirstValue() => _offset;
        public double GetSecondValue() => _neckOffset;
        public bool GetApplied() => _confirmed;
        /// <summary>
        /// Returns an empty list, not null, until a callback returns a non-empty list. The returned
        /// list is the callback's own list object.
        /// </summary>
        public List<double>? GetValues() => _selectedValues;

        /// <summary>
        /// Update the preview based on the current offset values
        /// </summary>
        private void UpdatePreview()
        {
            // Update the label text
            _coorPointsOffsetLabel.Text = FormatOffsets(_offset, _neckOffset);
        }

        /// <summary>
        /// Geometric mean of the two offsets, scaled by 1000
        /// </summary>
        private static double CalculateGeometricMeanOffset(double offset, double neckOffset)
        {
            // Calculate geometric mean using Math.Sqrt
            double geometricMean = Math.Sqrt(offset * neckOffset);

            // For example, offset 4 and neck offset 1 give Math.Sqrt(4) = 2, shown as 2000.
            return geometricMean * 1000;
        }

        /// <summary>
        /// Square root of the ratio of the two offsets, scaled by 1000
        /// </summary>
        private static double CalculateArithmeticMeanOffset(double offset, double neckOffset)
        {
            // This is the square root of the ratio: offset 4 and neck offset 1 give 2, shown as
            // 2000, while offset 1 and neck offset 4 give 0.5, shown as 500.
            double arithmeticMean = Math.Sqrt(offset / neckOffset);

            return arithmeticMean * 1000;
        }

        /// <summary>
        /// Format both computed offset values for the preview label
        /// </summary>
        private static string FormatOffsets(double offset, double neckOffset)
        {
            // The string-table format receives the geometric value as its first argument and the
            // ratio value as its second. The constructor and UpdatePreview both use this method,
            // so the preview always looks the same.
            return string.Format(StringTable2.GetString15(), CalculateGeometricMeanOffset(offset, neckOffset), CalculateArithmeticMeanOffset(offset, neckOffset));
        }

        public TuningDialog(double defaultOffset, double defaultNeckOffset, System.Func<System.Collections.Generic.List<double>?>? getSelectedEllipse = null)
        {
            _selectedValues = new List<double>();

            // Rounding to two places matches the steppers' DecimalPlaces, so 3.14159 becomes 3.14.
            // The instruction label below still shows the unrounded defaults.
            _offset = Math.Round(defaultOffset, 2);
            _neckOffset = Math.Round(defaultNeckOffset, 2);
            _getSelectedEllipse = getSelectedEllipse;

            Title = StringTable2.GetString2();
            // The extra minimum height leaves room for the ellipse-selection group, which is added
            // only when a callback is supplied.
            MinimumSize = new Size(420, (getSelectedEllipse != null) ? 320 : 230);
            Resizable = false;
            Padding = 16;

            var instructionLabel = new Label
            {
                Text = string.Format(StringTable2.GetString3(), defaultOffset, defaultNeckOffset),
                TextColor = Colors.Gray,
            };

            // The offset can range from 0.5 to 30 in steps of 0.1. The neck offset stepper below
            // allows 0.5 to 8 in steps of 0.05.
            _offsetStepper = new NumericStepper
            {
                MinValue = 0.5,
                MaxValue = 30.0,
                Increment = 0.1,
                DecimalPlaces = 2,
                Value = _offset
            };

            _neckOffsetStepper = new NumericStepper
            {
                MinValue = 0.5,
                MaxValue = 8.0,
                Increment = 0.05,
                DecimalPlaces = 2,
                Value = _neckOffset
            };

            _coorPointsOffsetLabel = new Label { Text = FormatOffsets(_offset, _neckOffset) };

            // Handlers are attached after each stepper's Value is set, so the initial values do
            // not trigger an extra preview update.
            _offsetStepper.ValueChanged += OnOffsetChanged;
            _neckOffsetStepper.ValueChanged += OnNeckOffsetChanged;

            var okButton = new Button { Text = StringTable2.GetString4() };
            var cancelButton = new Button { Text = StringTable2.GetString5() };

            okButton.Click += OnOkClick;
            cancelButton.Click += OnCancelClick;

            var layout = new StackLayout
            {
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    instructionLabel,
                    new GroupBox
                    {
                        Text = StringTable2.GetString6(),
                        Padding = new Eto.Drawing.Padding(8),
                        Content = new TableLayout
                        {
                            Spacing = new Size(8, 6),
                            Rows =
                            {
                                new TableRow(new TableCell(new Label { Text = StringTable2.GetString7() }), new TableCell(_offsetStepper, true)),
                                new TableRow(new TableCell(new Label { Text = StringTable2.GetString8() }), new TableCell(_neckOffsetStepper, true))
                            }
                        }
                    },
                    _coorPointsOffsetLabel
                }
            };

            // When the group exists, it is placed after the preview label and before the OK/Cancel
            // row.
            var selectionGroup = BuildEllipseSelectionGroup();
            if (selectionGroup != null)
            {
                layout.Items.Add(selectionGroup);
            }

            layout.Items.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Items = { new StackLayoutItem(okButton, true), new StackLayoutItem(cancelButton, true) }
            });

            Content = layout;
        }

        /// <summary>
        /// Build the optional ellipse selection group. Returns null when no picker provider is supplied.
        /// </summary>
        private GroupBox? BuildEllipseSelectionGroup()
        {
            // Returning early is what leaves _ellipseStatusLabel unassigned. This is harmless
            // because its only user, OnSelectEllipseClick, is wired up only after the label is
            // created below.
            if (_getSelectedEllipse == null)
            {
                return null;
            }

            _ellipseStatusLabel = new Label
            {
                Text = StringTable2.GetString9(),
                TextColor = Colors.Gray,
                Wrap = WrapMode.Word
            };

            var selectButton = new Button { Text = StringTable2.GetString10() };
            selectButton.Click += OnSelectEllipseClick;

            var layout = new StackLayout
            {
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    selectButton,
                    _ellipseStatusLabel
                }
            };

            return new GroupBox
            {
                Text = StringTable2.GetString11(),
                Padding = 8,
                Content = layout
            };
        }

        private void OnSelectEllipseClick(object? s, EventArgs e)
        {
            try
            {
                // A null or empty result, or an exception from the callback, shows a red message
                // and keeps the previously selected values.
                var selected = _getSelectedEllipse?.Invoke();
                if (selected == null || selected.Count == 0)
                {
                    _ellipseStatusLabel.Text = StringTable2.GetString12();
                    _ellipseStatusLabel.TextColor = Colors.Red;
                    return;
                }

                // A successful selection replaces the stored list and reports its count in green.
                _selectedValues = selected;
                _ellipseStatusLabel.Text = string.Format(StringTable2.GetString13(), selected.Count);
                _ellipseStatusLabel.TextColor = Colors.Green;
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed string-table prefix, so the user
                // can see why the callback failed.
                _ellipseStatusLabel.Text = StringTable2.GetString14() + ex.Message;
                _ellipseStatusLabel.TextColor = Colors.Red;
            }
        }

        private void OnOffsetChanged(object? s, EventArgs e)
        {
            // The field is updated before UpdatePreview, because the preview reads the fields
            // rather than the steppers.
            _offset = _offsetStepper.Value;
            UpdatePreview();
        }

        private void OnNeckOffsetChanged(object? s, EventArgs e)
        {
            _neckOffset = _neckOffsetStepper.Value;
            UpdatePreview();
        }

        private void OnOkClick(object? s, EventArgs e)
        {
            // The flag is set before Close, so the caller sees true as soon as ShowModal returns.
            _confirmed = true;
            Close();
        }

        private void OnCancelClick(object? s, EventArgs e)
        {
            _confirmed = false;
            Close();
        }
    }
}
