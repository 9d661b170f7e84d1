// Stand-in for Eto.Forms layouts (Eto UI toolkit, not served here): StackLayout and TableLayout place their WinForms children themselves.
using System;
using System.Linq;
using Eto.Drawing;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.Forms
{
    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public Control Control { get; set; }
        public bool Expand { get; set; }
        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class TableCell
    {
        public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
        public Control Control { get; set; }
        public bool ScaleWidth { get; set; }
    }

    public class TableRow
    {
        public TableRow(params TableCell[] cells) { Cells.AddRange(cells); }
        public System.Collections.Generic.List<TableCell> Cells { get; } = new System.Collections.Generic.List<TableCell>();
    }

    public abstract class Layout : Control
    {
        protected Layout() : base(new SWF.Panel()) { }
        /// <summary>Makes the given controls the native children and lays the window out again.</summary>
        protected void Sync(System.Collections.Generic.IEnumerable<Control> children)
        {
            Native.SuspendLayout();
            foreach (SWF.Control c in Native.Controls.Cast<SWF.Control>().ToList()) Native.Controls.Remove(c);
            foreach (var c in children.Where(c => c != null)) Adopt(c);
            Native.ResumeLayout(false);
            Relayout();
        }
    }

    /// <summary>Items one after another; null items and expanded items share the space left over.</summary>
    public class StackLayout : Layout
    {
        private Orientation orientation = Orientation.Vertical;
        private int spacing;
        private HorizontalAlignment horizontal = HorizontalAlignment.Left;

        public StackLayout() { Items.Changed = () => Sync(Items.Select(i => i?.Control)); }
        public EtoCollection<StackLayoutItem> Items { get; } = new EtoCollection<StackLayoutItem>();
        public Orientation Orientation { get => orientation; set { orientation = value; Relayout(); } }
        public int Spacing { get => spacing; set { spacing = value; Relayout(); } }
        public HorizontalAlignment HorizontalContentAlignment { get => horizontal; set { horizontal = value; Relayout(); } }

        private System.Collections.Generic.List<StackLayoutItem> Shown => Items.Where(i => i?.Control == null || i.Control.Visible).ToList();
        private bool Across => orientation == Orientation.Horizontal;

        protected override SD.Size Natural(int maxWidth)
        {
            var sizes = Shown.Select(i => i?.Control?.Measure(maxWidth) ?? SD.Size.Empty).ToList();
            int gaps = Math.Max(0, sizes.Count - 1) * spacing;
            return Across ? new SD.Size(sizes.Sum(s => s.Width) + gaps, sizes.Select(s => s.Height).DefaultIfEmpty().Max())
                          : new SD.Size(sizes.Select(s => s.Width).DefaultIfEmpty().Max(), sizes.Sum(s => s.Height) + gaps);
        }

        internal override void Arrange(SD.Rectangle r)
        {
            base.Arrange(r);
            var items = Shown;
            var sizes = items.Select(i => i?.Control?.Measure(r.Width) ?? SD.Size.Empty).ToList();
            int gaps = Math.Max(0, items.Count - 1) * spacing;
            int used = (Across ? sizes.Sum(s => s.Width) : sizes.Sum(s => s.Height)) + gaps;
            int growers = items.Count(i => i == null || i.Expand);
            int share = growers == 0 ? 0 : Math.Max(0, (Across ? r.Width : r.Height) - used) / growers;
            int at = 0;
            for (int k = 0; k < items.Count; k++)
            {
                var item = items[k];
                var s = sizes[k];
                int along = (Across ? s.Width : s.Height) + (item == null || item.Expand ? share : 0);
                if (item?.Control != null)
                {
                    if (Across) // across a row the items are centred vertically
                        item.Control.Arrange(new SD.Rectangle(at, Math.Max(0, (r.Height - s.Height) / 2), along, Math.Min(s.Height, r.Height)));
                    else
                    {
                        int w = horizontal == HorizontalAlignment.Stretch ? r.Width : Math.Min(s.Width, r.Width);
                        int x = horizontal == HorizontalAlignment.Right ? r.Width - w : horizontal == HorizontalAlignment.Center ? (r.Width - w) / 2 : 0;
                        item.Control.Arrange(new SD.Rectangle(x, at, w, along));
                    }
                }
                at += along + spacing;
            }
        }
    }

    /// <summary>Rows of cells filled by their controls; columns with a ScaleWidth cell share the width left over.</summary>
    public class TableLayout : Layout
    {
        private Size spacing;
        public TableLayout() { Rows.Changed = () => Sync(Rows.SelectMany(r => r.Cells).Select(c => c?.Control)); }
        public EtoCollection<TableRow> Rows { get; } = new EtoCollection<TableRow>();
        public Size Spacing { get => spacing; set { spacing = value; Relayout(); } }

        private int Columns => Rows.Select(r => r.Cells.Count).DefaultIfEmpty().Max();

        private (int[] widths, int[] heights) Grid(int maxWidth)
        {
            var widths = new int[Columns];
            var heights = new int[Rows.Count];
            for (int r = 0; r < Rows.Count; r++)
                for (int c = 0; c < Rows[r].Cells.Count; c++)
                {
                    var s = Rows[r].Cells[c]?.Control?.Measure(maxWidth) ?? SD.Size.Empty;
                    widths[c] = Math.Max(widths[c], s.Width);
                    heights[r] = Math.Max(heights[r], s.Height);
                }
            return (widths, heights);
        }

        protected override SD.Size Natural(int maxWidth)
        {
            var (w, h) = Grid(maxWidth);
            return new SD.Size(w.Sum() + Math.Max(0, w.Length - 1) * spacing.Width, h.Sum() + Math.Max(0, h.Length - 1) * spacing.Height);
        }

        internal override void Arrange(SD.Rectangle r)
        {
            base.Arrange(r);
            var (w, h) = Grid(r.Width);
            var scaled = Enumerable.Range(0, w.Length).Where(c => Rows.Any(row => c < row.Cells.Count && row.Cells[c]?.ScaleWidth == true)).ToList();
            int extra = r.Width - (w.Sum() + Math.Max(0, w.Length - 1) * spacing.Width);
            if (extra > 0) foreach (var c in scaled) w[c] += extra / scaled.Count;
            int y = 0;
            for (int row = 0; row < Rows.Count; row++)
            {
                int x = 0;
                for (int c = 0; c < Rows[row].Cells.Count; c++)
                {
                    Rows[row].Cells[c]?.Control?.Arrange(new SD.Rectangle(x, y, w[c], h[row]));
                    x += w[c] + spacing.Width;
                }
                y += h[row] + spacing.Height;
            }
        }
    }
}
