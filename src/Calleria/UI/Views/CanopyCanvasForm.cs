using System;
using System.Windows.Forms;
using Calleria.UI.Stores;
using Canopy;

namespace Calleria.UI.Views
{
    // The canopy canvas window: capture drawn curves against an anchor of the flattened canopy and manage them.
    public class CanopyCanvasForm : Form
    {
        private readonly ParameterStore store;
        private readonly ComboBox anchorBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly ListBox curveList = new ListBox { Width = 360, Height = 160 };
        private readonly CheckBox previewBox = new CheckBox { Text = "Show preview", Checked = true, AutoSize = true };
        private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(360, 0) };

        public CanopyCanvasForm(ParameterStore store)
        {
            this.store = store;
            Text = "Canopy canvas";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            foreach (CanopyAnchor anchor in Enum.GetValues(typeof(CanopyAnchor)))
                anchorBox.Items.Add(anchor);
            anchorBox.SelectedIndex = 0;
            previewBox.CheckedChanged += (s, e) => Run(() => store.SetCanopyCanvasPreviewVisible(previewBox.Checked));

            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
            layout.Controls.Add(new Label { Text = "Anchor", AutoSize = true });
            layout.Controls.Add(anchorBox);
            layout.Controls.Add(MakeButton("Capture selected curve", () => store.CaptureCanopyCanvasCurve((CanopyAnchor)anchorBox.SelectedItem)));
            layout.Controls.Add(curveList);
            layout.Controls.Add(MakeButton("Remove selected", () => { if (curveList.SelectedIndex >= 0) store.RemoveCanopyCanvasCurveAt(curveList.SelectedIndex); }));
            layout.Controls.Add(MakeButton("Clear all", store.ClearCanopyCanvasCurves));
            layout.Controls.Add(previewBox);
            layout.Controls.Add(MakeButton("Rebuild on canopy", store.RebuildCanopyCanvasCurves));
            layout.Controls.Add(MakeButton("Bake spine diagnostics", store.BakeCanopyCanvasSpineDiagnostics));
            layout.Controls.Add(MakeButton("Bake flattened check", store.BakeCanopyCanvasFlattenedCheck));
            layout.Controls.Add(statusLabel);
            Controls.Add(layout);
            Run(() => store.SetCanopyCanvasPreviewVisible(previewBox.Checked));   // the preview follows the box from the start
        }

        private Button MakeButton(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => Run(action);
            return button;
        }

        private void Run(Action action)
        {
            try { action(); }
            catch (Exception exc) { statusLabel.Text = exc.Message; return; }
            RefreshView();
        }

        private void RefreshView()
        {
            curveList.Items.Clear();
            foreach (var profile in store.CanopyCanvas.Curves())
                curveList.Items.Add(profile.Describe());
            statusLabel.Text = store.mainViewModel?.ErrorText ?? "";
        }
    }
}
