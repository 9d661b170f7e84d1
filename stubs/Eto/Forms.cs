// Stand-in for Eto.Forms (Eto UI toolkit, not served here): each control wraps its WinForms counterpart,
// so Dialog.ShowModal opens a real modal window (under Mono: Xvfb) and native events reach the handlers.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public enum Orientation { Horizontal, Vertical }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom }
    public enum WrapMode { None, Word }
    public enum BorderType { Bezel, Line, None }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum DialogResult { None, Ok }

    /// <summary>A collection that tells its owner when it changes, so the native control is brought up to date.</summary>
    public class EtoCollection<T> : Collection<T>
    {
        internal Action Changed;
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed?.Invoke(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Changed?.Invoke(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Changed?.Invoke(); }
        protected override void ClearItems() { base.ClearItems(); Changed?.Invoke(); }
    }

    /// <summary>An Eto control: wraps a WinForms control. Layout is the stand-in's own: Measure gives the size a control
    /// wants for a given width, Arrange places it; the window arranges everything again whenever something changes.</summary>
    public abstract class Control
    {
        internal readonly SWF.Control Native;
        internal Control Parent;
        private readonly SD.Size defaultSize;
        private bool visible = true;
        private int width = -1, height = -1;
        protected Control(SWF.Control native) { Native = native; native.AutoSize = false; defaultSize = native.Size; }
        /// <summary>The WinForms control this one wraps (Eto: the platform control).</summary>
        public bool Enabled { get => Native.Enabled; set => Native.Enabled = value; }
        public bool Visible { get => visible; set { visible = value; Native.Visible = value; Relayout(); } }
        public int Width { get => width >= 0 ? width : Native.Width; set { width = value; Native.Width = value; Relayout(); } }
        public int Height { get => height >= 0 ? height : Native.Height; set { height = value; Native.Height = value; Relayout(); } }

        internal SD.Size Measure(int maxWidth)
        {
            if (!visible) return SD.Size.Empty;
            var s = Natural(maxWidth);
            return new SD.Size(width >= 0 ? width : s.Width, height >= 0 ? height : s.Height);
        }
        protected virtual SD.Size Natural(int maxWidth) => defaultSize;
        internal virtual void Arrange(SD.Rectangle r) => Native.Bounds = r;

        internal void Adopt(Control child) { if (child == null) return; child.Parent = this; Native.Controls.Add(child.Native); }
        internal void Relayout()
        {
            var top = this;
            while (top.Parent != null) top = top.Parent;
            (top as Window)?.ArrangeContent();
        }
        protected static SD.Size MeasureText(SWF.Control c, int maxWidth, bool wrap)
        {
            var s = SWF.TextRenderer.MeasureText(c.Text.Length == 0 ? " " : c.Text, c.Font, new SD.Size(wrap ? Math.Max(maxWidth, 20) : int.MaxValue, int.MaxValue),
                wrap ? SWF.TextFormatFlags.WordBreak : SWF.TextFormatFlags.SingleLine);
            return new SD.Size(c.Text.Length == 0 ? 0 : s.Width, Math.Max(s.Height, c.Font.Height));
        }
    }

    public abstract class TextControl : Control
    {
        private Font font;
        protected TextControl(SWF.Control native) : base(native) { }
        public string Text { get => Native.Text; set { Native.Text = value ?? ""; Relayout(); } }
        public Font Font { get => font; set { font = value; if (value != null) Native.Font = value.Native; Relayout(); } }
        public Color TextColor { get => Color.FromSD(Native.ForeColor); set => Native.ForeColor = value.ToSD(); }
    }

    public class Label : TextControl
    {
        private VerticalAlignment vertical;
        public Label() : base(new SWF.Label()) { }
        /// <summary>Word (Eto's default) wraps the text at the width the layout gives.</summary>
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public VerticalAlignment VerticalAlignment
        {
            get => vertical;
            set
            {
                vertical = value;
                ((SWF.Label)Native).TextAlign = value == VerticalAlignment.Center ? SD.ContentAlignment.MiddleLeft
                    : value == VerticalAlignment.Bottom ? SD.ContentAlignment.BottomLeft : SD.ContentAlignment.TopLeft;
            }
        }
        protected override SD.Size Natural(int maxWidth) => MeasureText(Native, maxWidth, Wrap != WrapMode.None) + new SD.Size(4, 2);
    }

    public class Button : TextControl
    {
        public Button() : base(new SWF.Button()) { Native.Click += (s, e) => Click?.Invoke(this, EventArgs.Empty); }
        public event EventHandler<EventArgs> Click;
        protected override SD.Size Natural(int maxWidth)
        {
            var t = MeasureText(Native, maxWidth, false);
            return new SD.Size(Math.Max(t.Width + 20, 75), Math.Max(t.Height + 10, 24));
        }
    }

    public class TextBox : TextControl
    {
        public TextBox() : base(new SWF.TextBox()) { Native.TextChanged += (s, e) => TextChanged?.Invoke(this, EventArgs.Empty); }
        public event EventHandler<EventArgs> TextChanged;
    }

    public class RadioButton : TextControl
    {
        private readonly System.Collections.Generic.List<RadioButton> group;
        public RadioButton() : this(null) { }
        /// <summary>Joins the group of <paramref name="controller"/>: checking one unchecks the others.</summary>
        public RadioButton(RadioButton controller) : base(new SWF.RadioButton { AutoCheck = false })
        {
            group = controller?.group ?? new System.Collections.Generic.List<RadioButton>();
            group.Add(this);
            Native.Click += (s, e) => Checked = true;
            ((SWF.RadioButton)Native).CheckedChanged += (s, e) => CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
        public bool Checked
        {
            get => ((SWF.RadioButton)Native).Checked;
            set
            {
                ((SWF.RadioButton)Native).Checked = value;
                if (value)
                    foreach (var other in group.Where(r => r != this)) other.Checked = false;
            }
        }
        public event EventHandler<EventArgs> CheckedChanged;
        protected override SD.Size Natural(int maxWidth) => MeasureText(Native, maxWidth, false) + new SD.Size(24, 6);
    }

    public class NumericStepper : Control
    {
        private SWF.NumericUpDown Box => (SWF.NumericUpDown)Native;
        public NumericStepper() : base(new SWF.NumericUpDown { Minimum = -1e27m, Maximum = 1e27m })
        {
            Box.ValueChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
        }
        private static decimal Dec(double v) => (decimal)Math.Max(-1e27, Math.Min(1e27, v));
        public double MinValue { get => (double)Box.Minimum; set => Box.Minimum = Dec(value); }
        public double MaxValue { get => (double)Box.Maximum; set => Box.Maximum = Dec(value); }
        public double Increment { get => (double)Box.Increment; set => Box.Increment = Dec(value); }
        public int DecimalPlaces { get => Box.DecimalPlaces; set => Box.DecimalPlaces = value; }
        public double Value { get => (double)Box.Value; set => Box.Value = Math.Max(Box.Minimum, Math.Min(Box.Maximum, Dec(value))); }
        public event EventHandler<EventArgs> ValueChanged;
    }

    public class Slider : Control
    {
        private SWF.TrackBar Bar => (SWF.TrackBar)Native;
        public Slider() : base(new SWF.TrackBar()) { Bar.ValueChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty); }
        public int MinValue { get => Bar.Minimum; set => Bar.Minimum = value; }
        public int MaxValue { get => Bar.Maximum; set => Bar.Maximum = value; }
        public int Value { get => Bar.Value; set => Bar.Value = Math.Max(Bar.Minimum, Math.Min(Bar.Maximum, value)); }
        public int TickFrequency { get => Bar.TickFrequency; set => Bar.TickFrequency = value; }
        /// <summary>The TrackBar moves in whole steps anyway, so snapping to the ticks needs nothing more.</summary>
        public bool SnapToTick { get; set; }
        public event EventHandler<EventArgs> ValueChanged;
    }

    public class ListItem
    {
        private string key;
        public string Text { get; set; }
        public string Key { get => key ?? Text; set => key = value; }
        public override string ToString() => Text;
    }

    /// <summary>ListBox and DropDown: a list of ListItems shown by a WinForms ListControl.</summary>
    public abstract class ListControl : Control
    {
        protected ListControl(SWF.ListControl native) : base(native)
        {
            Items.Changed = () =>
            {
                var list = native is SWF.ListBox lb ? (System.Collections.IList)lb.Items : ((SWF.ComboBox)native).Items;
                list.Clear();
                foreach (var item in Items) list.Add(item);
            };
            EventHandler changed = (s, e) => { SelectedIndexChanged?.Invoke(this, EventArgs.Empty); OnSelectedIndexChanged(); };
            if (native is SWF.ListBox box) box.SelectedIndexChanged += changed; else ((SWF.ComboBox)native).SelectedIndexChanged += changed;
        }
        public EtoCollection<ListItem> Items { get; } = new EtoCollection<ListItem>();
        public int SelectedIndex { get => ((SWF.ListControl)Native).SelectedIndex; set => ((SWF.ListControl)Native).SelectedIndex = value; }
        public event EventHandler<EventArgs> SelectedIndexChanged;
        protected virtual void OnSelectedIndexChanged() { }
    }

    public class ListBox : ListControl
    {
        public ListBox() : base(new SWF.ListBox { IntegralHeight = false }) { }
    }

    public class DropDown : ListControl
    {
        public DropDown() : base(new SWF.ComboBox { DropDownStyle = SWF.ComboBoxStyle.DropDownList }) { }
        public string SelectedKey
        {
            get => SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Key : null;
            set => SelectedIndex = Items.ToList().FindIndex(i => i.Key == value);
        }
        public event EventHandler<EventArgs> SelectedKeyChanged;
        protected override void OnSelectedIndexChanged() => SelectedKeyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A container with one Content control that fills it (less the Padding).</summary>
    public class Panel : Control
    {
        private Control content;
        private Padding padding;
        private readonly SWF.Padding frame;
        public Panel() : this(new SWF.Panel()) { }
        protected Panel(SWF.Control native) : base(native)
        {
            var d = native.DisplayRectangle;
            frame = native is SWF.Form ? SWF.Padding.Empty : new SWF.Padding(d.X, d.Y, native.Width - d.Right, native.Height - d.Bottom);
        }
        public Control Content
        {
            get => content;
            set
            {
                if (content != null) { Native.Controls.Remove(content.Native); content.Parent = null; }
                content = value;
                Adopt(value);
                Relayout();
            }
        }
        public Padding Padding { get => padding; set { padding = value; Relayout(); } }
        private SWF.Padding Inset => new SWF.Padding(frame.Left + padding.Left, frame.Top + padding.Top, frame.Right + padding.Right, frame.Bottom + padding.Bottom);
        protected override SD.Size Natural(int maxWidth) => (content?.Measure(maxWidth - Inset.Horizontal) ?? SD.Size.Empty) + Inset.Size;
        internal override void Arrange(SD.Rectangle r)
        {
            base.Arrange(r);
            ArrangeInside(r.Size);
        }
        internal virtual void ArrangeInside(SD.Size size)
        {
            var i = Inset;
            content?.Arrange(new SD.Rectangle(i.Left, i.Top, Math.Max(0, size.Width - i.Horizontal), Math.Max(0, size.Height - i.Vertical)));
        }
    }

    public class GroupBox : Panel
    {
        public GroupBox() : base(new SWF.GroupBox()) { }
        public string Text { get => Native.Text; set => Native.Text = value ?? ""; }
    }

    /// <summary>Gives its content the size it wants, at least the visible area, and scrolls over the rest.</summary>
    public class Scrollable : Panel
    {
        public Scrollable() : base(new SWF.Panel { AutoScroll = true }) { }
        public BorderType Border
        {
            get => ((SWF.Panel)Native).BorderStyle == SWF.BorderStyle.None ? BorderType.None : BorderType.Bezel;
            set => ((SWF.Panel)Native).BorderStyle = value == BorderType.None ? SWF.BorderStyle.None
                : value == BorderType.Line ? SWF.BorderStyle.FixedSingle : SWF.BorderStyle.Fixed3D;
        }
        internal override void ArrangeInside(SD.Size size)
        {
            var want = Content?.Measure(size.Width - SWF.SystemInformation.VerticalScrollBarWidth) ?? SD.Size.Empty;
            Content?.Arrange(new SD.Rectangle(0, 0, Math.Max(want.Width, size.Width - (want.Height > size.Height ? SWF.SystemInformation.VerticalScrollBarWidth : 0)), Math.Max(want.Height, size.Height)));
        }
    }

    public abstract class Window : Panel
    {
        protected Window() : base(new SWF.Form { StartPosition = SWF.FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
        {
            Resizable = true;
            Form.Resize += (s, e) => ArrangeContent();
        }
        internal SWF.Form Form => (SWF.Form)Native;
        public string Title { get => Form.Text; set => Form.Text = value ?? ""; }
        public Size MinimumSize { get => new Size(Form.MinimumSize.Width, Form.MinimumSize.Height); set => Form.MinimumSize = value.ToSD(); }
        public bool Resizable
        {
            get => Form.FormBorderStyle == SWF.FormBorderStyle.Sizable;
            set => Form.FormBorderStyle = value ? SWF.FormBorderStyle.Sizable : SWF.FormBorderStyle.FixedDialog;
        }
        public void Close() => Form.Close();
        internal void ArrangeContent() => ArrangeInside(Form.ClientSize);
    }

    public class Dialog : Window
    {
        /// <summary>Sizes the window to its content (at least MinimumSize) and shows it modally until Close.</summary>
        public void ShowModal(Control owner)
        {
            var frame = Form.Size - Form.ClientSize;
            var least = Form.MinimumSize - frame;
            var want = Measure(least.Width > 0 ? least.Width : 600);
            Form.ClientSize = new SD.Size(Math.Max(want.Width, least.Width), Math.Max(want.Height, least.Height));
            ArrangeContent();
            if (owner?.Native is SWF.Form ownerForm) Form.ShowDialog(ownerForm);
            else Form.ShowDialog();
        }
    }

    public static class MessageBox
    {
        public static DialogResult Show(string text, MessageBoxType type = MessageBoxType.Information)
        {
            var icon = type == MessageBoxType.Error ? SWF.MessageBoxIcon.Error : type == MessageBoxType.Warning ? SWF.MessageBoxIcon.Warning
                : type == MessageBoxType.Question ? SWF.MessageBoxIcon.Question : SWF.MessageBoxIcon.Information;
            SWF.MessageBox.Show(text, "", SWF.MessageBoxButtons.OK, icon);
            return DialogResult.Ok;
        }
    }
}
