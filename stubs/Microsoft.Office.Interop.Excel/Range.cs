// Stand-in for Excel's interop assembly (Excel is a host program): worksheets and ranges over cells kept in memory.
// Values follow Excel: numbers are doubles, text that reads as a number becomes one, "" empties a cell; formulas are not evaluated.
// Where a multi-cell range has mixed formats, Excel answers null; the stand-in answers with the top-left cell's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class Cell
    {
        public object V;
        public string Nf = "General", FontName = "Calibri";
        public int HAlign = (int)XlHAlign.xlHAlignGeneral;
        public double FontSize = 11, FontColor;
        public bool Bold;
        public int? Fill; // BGR like Excel's Color; null = no fill
        public readonly int[] Ls = { -4142, -4142, -4142, -4142 }, Wt = { 2, 2, 2, 2 }; // edges: top, right, bottom, left
        public readonly double[] Bc = new double[4];
    }

    public class _Worksheet
    {
        internal const int MaxRow = 1048576, MaxCol = 16384;
        internal readonly Dictionary<(int, int), Cell> Map = new Dictionary<(int, int), Cell>();
        internal readonly Dictionary<int, double> ColW = new Dictionary<int, double>(), RowH = new Dictionary<int, double>();
        internal readonly List<int[]> Merges = new List<int[]>(); // r1, c1, r2, c2
        internal _Worksheet(Workbook wb, string name) { Parent = wb; Name = name; }
        public string Name { get; set; }
        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public Range Cells => new Range(this, 1, 1, MaxRow, MaxCol);
        public Range Range => Cells;
        public Range Rows => new Range(this, 1, 1, MaxRow, MaxCol, 'r');
        public Range Columns => new Range(this, 1, 1, MaxRow, MaxCol, 'k');
        public Range UsedRange => Map.Count == 0 ? new Range(this, 1, 1, 1, 1)
            : new Range(this, Map.Keys.Min(k => k.Item1), Map.Keys.Min(k => k.Item2), Map.Keys.Max(k => k.Item1), Map.Keys.Max(k => k.Item2));

        internal Cell Get(int r, int c, bool create)
        {
            if (!Map.TryGetValue((r, c), out var cell) && create) Map[(r, c)] = cell = new Cell();
            return cell;
        }
    }

    public class Worksheet : _Worksheet
    {
        internal Worksheet(Workbook wb, string name) : base(wb, name) { }
    }

    public class Range
    {
        internal readonly _Worksheet Sheet;
        internal readonly int R1, C1, R2, C2;
        readonly char kind; // 'c' cells, 'r' rows, 'k' columns: what a single index counts

        internal Range(_Worksheet sheet, int r1, int c1, int r2, int c2, char kind = 'c')
        {
            if (r1 < 1 || c1 < 1 || r2 > _Worksheet.MaxRow || c2 > _Worksheet.MaxCol || r1 > r2 || c1 > c2)
                throw new COMException("Exception from HRESULT: 0x800A03EC");
            Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; this.kind = kind;
        }

        // Addresses ("B3", "A1:C4", "D48","E48") are relative to the range's top-left cell; numbers index cells, rows or columns.
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (RowIndex is string a)
                {
                    var p = Parse(a);
                    if (ColumnIndex is string b) { var q = Parse(b); p = new[] { Math.Min(p[0], q[0]), Math.Min(p[1], q[1]), Math.Max(p[2], q[2]), Math.Max(p[3], q[3]) }; }
                    return new Range(Sheet, R1 + p[0] - 1, C1 + p[1] - 1, Math.Min(R1 + p[2] - 1, _Worksheet.MaxRow), Math.Min(C1 + p[3] - 1, _Worksheet.MaxCol));
                }
                int i = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null && !(ColumnIndex is Missing))
                {
                    int r = R1 + i - 1, c = C1 + Convert.ToInt32(ColumnIndex) - 1;
                    return new Range(Sheet, r, c, r, c);
                }
                if (kind == 'r') return new Range(Sheet, R1 + i - 1, C1, R1 + i - 1, C2);
                if (kind == 'k') return new Range(Sheet, R1, C1 + i - 1, R2, C1 + i - 1);
                int w = C2 - C1 + 1, rr = R1 + (i - 1) / w, cc = C1 + (i - 1) % w;
                return new Range(Sheet, rr, cc, rr, cc);
            }
        }

        public Range Cells => new Range(Sheet, R1, C1, R2, C2);

        // One cell: its value (double, string, bool or null). Several: object[1..rows, 1..columns].
        public object Value2
        {
            get
            {
                if (R1 == R2 && C1 == C2) return Sheet.Get(R1, C1, false)?.V;
                var a = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
                foreach (var kv in Sheet.Map)
                    if (Inside(kv.Key.Item1, kv.Key.Item2)) a[kv.Key.Item1 - R1 + 1, kv.Key.Item2 - C1 + 1] = kv.Value.V;
                return a;
            }
            set
            {
                if (value is object[,] a)
                {
                    for (int i = 0; i < Math.Min(a.GetLength(0), R2 - R1 + 1); i++)
                        for (int j = 0; j < Math.Min(a.GetLength(1), C2 - C1 + 1); j++)
                            Set(R1 + i, C1 + j, Norm(a[a.GetLowerBound(0) + i, a.GetLowerBound(1) + j]));
                }
                else
                {
                    object v = Norm(value);
                    for (int r = R1; r <= R2; r++) for (int c = C1; c <= C2; c++) Set(r, c, v);
                }
                Sheet.Parent.Changed((Worksheet)Sheet, this);
            }
        }

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);
        // The stand-in keeps no data validation rules, so there is none to delete.
        public Validation Validation => new Validation();
        public object NumberFormat { get => First.Nf; set => Each(c => c.Nf = value?.ToString() ?? "General"); }
        public object HorizontalAlignment { get => First.HAlign; set => Each(c => c.HAlign = Convert.ToInt32(value)); }

        public object ColumnWidth
        {
            get => Sheet.ColW.TryGetValue(C1, out double w) ? w : 8.43;
            set { for (int c = C1; c <= C2; c++) Sheet.ColW[c] = Convert.ToDouble(value); Sheet.Parent.Saved = false; }
        }

        public object RowHeight
        {
            get => Sheet.RowH.TryGetValue(R1, out double h) ? h : 15.0;
            set { for (int r = R1; r <= R2; r++) Sheet.RowH[r] = Convert.ToDouble(value); Sheet.Parent.Saved = false; }
        }

        // Like Excel, merging keeps only the top-left value of each merged area.
        public void Merge(object Across = null)
        {
            bool across = Across is bool b && b;
            for (int r = R1; r <= (across ? R2 : R1); r++)
            {
                var area = new Range(Sheet, r, C1, across ? r : R2, C2);
                area.UnMerge();
                if (area.R1 == area.R2 && C1 == C2) continue;
                foreach (var kv in Sheet.Map)
                    if (area.Inside(kv.Key.Item1, kv.Key.Item2) && !(kv.Key.Item1 == r && kv.Key.Item2 == C1)) kv.Value.V = null;
                Sheet.Merges.Add(new[] { area.R1, C1, area.R2, C2 });
            }
            Sheet.Parent.Saved = false;
        }

        // Unmerges every merged area that touches this range.
        public void UnMerge()
        {
            Sheet.Merges.RemoveAll(m => m[0] <= R2 && m[2] >= R1 && m[1] <= C2 && m[3] >= C1);
            Sheet.Parent.Saved = false;
        }

        // Moves the cells from this range onward right (or down) by its width (or height); without Shift, Excel's choice by shape.
        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            bool right = Shift != null && !(Shift is Missing) ? Convert.ToInt32(Shift) == (int)XlInsertShiftDirection.xlShiftToRight : R2 - R1 > C2 - C1;
            int n = right ? C2 - C1 + 1 : R2 - R1 + 1;
            bool Moves(int r, int c) => right ? r >= R1 && r <= R2 && c >= C1 : c >= C1 && c <= C2 && r >= R1;
            var moved = Sheet.Map.Where(kv => Moves(kv.Key.Item1, kv.Key.Item2)).ToList();
            foreach (var kv in moved) Sheet.Map.Remove(kv.Key);
            foreach (var kv in moved)
            {
                var k = right ? (kv.Key.Item1, kv.Key.Item2 + n) : (kv.Key.Item1 + n, kv.Key.Item2);
                if (k.Item1 <= _Worksheet.MaxRow && k.Item2 <= _Worksheet.MaxCol) Sheet.Map[k] = kv.Value;
            }
            foreach (var m in Sheet.Merges)
                if (Moves(m[0], m[1]) && Moves(m[2], m[3])) { if (right) { m[1] += n; m[3] += n; } else { m[0] += n; m[2] += n; } }
            Sheet.Parent.Changed((Worksheet)Sheet, this);
            return true;
        }

        // Draws the outline; ColorIndex automatic means black.
        public object BorderAround2(object LineStyle = null, object Weight = null, object ColorIndex = null, object Color = null, object ThemeColor = null)
        {
            object Given(object o) => o == null || o is Missing ? null : o;
            int ci = Given(ColorIndex) is object x ? Convert.ToInt32(x) : 0;
            object color = Given(Color) ?? (ci >= 1 && ci <= 56 ? Interior.Palette[ci - 1] : 0);
            foreach (var i in new[] { XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeLeft })
            {
                var b = Borders[i];
                b.LineStyle = Given(LineStyle) ?? XlLineStyle.xlContinuous;
                b.Weight = Given(Weight) ?? XlBorderWeight.xlThin;
                b.Color = color;
            }
            return true;
        }

        internal static readonly Cell Blank = new Cell();
        internal Cell First => Sheet.Get(R1, C1, false) ?? Blank;
        internal bool Inside(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;

        internal void Each(Action<Cell> f)
        {
            for (int r = R1; r <= R2; r++) for (int c = C1; c <= C2; c++) f(Sheet.Get(r, c, true));
            Sheet.Parent.Saved = false;
        }

        void Set(int r, int c, object v)
        {
            if (v != null) Sheet.Get(r, c, true).V = v;
            else if (Sheet.Get(r, c, false) is Cell cell) cell.V = null;
        }

        static object Norm(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s:
                    if (s.Length == 0) return null;
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double d)
                        && !double.IsNaN(d) && !double.IsInfinity(d) ? (object)d : s;
                case bool b: return b;
                case DateTime t: return t.ToOADate();
                case Enum _:
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _:
                case long _: case ulong _: case float _: case double _: case decimal _:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        // "A1", "$B$2:C3", "A:A", "3:3" -> r1, c1, r2, c2 (1-based).
        internal static int[] Parse(string address)
        {
            try
            {
                var ends = address.Replace("$", "").Split(':').Select(s =>
                {
                    int i = 0, c = 0;
                    for (; i < s.Length && char.IsLetter(s[i]); i++) c = c * 26 + char.ToUpperInvariant(s[i]) - 'A' + 1;
                    return new[] { i < s.Length ? int.Parse(s.Substring(i), CultureInfo.InvariantCulture) : 0, c };
                }).ToArray();
                var p = ends[0]; var q = ends[ends.Length - 1];
                if (ends.Length > 2 || (p[0] == 0 && p[1] == 0) || (p[0] == 0) != (q[0] == 0) || (p[1] == 0) != (q[1] == 0)) throw new FormatException();
                return new[] { p[0] == 0 ? 1 : Math.Min(p[0], q[0]), p[1] == 0 ? 1 : Math.Min(p[1], q[1]),
                    p[0] == 0 ? _Worksheet.MaxRow : Math.Max(p[0], q[0]), p[1] == 0 ? _Worksheet.MaxCol : Math.Max(p[1], q[1]) };
            }
            catch (FormatException) { throw new COMException("Exception from HRESULT: 0x800A03EC (address '" + address + "')"); }
        }

        internal static string Address(int r, int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s + r;
        }
    }

    public class Font
    {
        readonly Range r;
        internal Font(Range r) { this.r = r; }
        public object Name { get => r.First.FontName; set => r.Each(c => c.FontName = value?.ToString()); }
        public object Size { get => r.First.FontSize; set => r.Each(c => c.FontSize = Convert.ToDouble(value)); }
        public object Bold { get => r.First.Bold; set => r.Each(c => c.Bold = Convert.ToBoolean(value)); }
        public object Color { get => r.First.FontColor; set => r.Each(c => c.FontColor = Convert.ToDouble(value)); }
    }

    public class Interior
    {
        // Excel's default 56-colour palette (ColorIndex 1..56), as BGR values like Range.Interior.Color.
        internal static readonly int[] Palette = new[] {
            0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF, 0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080,
            0xC0C0C0, 0x808080, 0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF, 0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF,
            0x800080, 0x800000, 0x008080, 0x0000FF, 0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99, 0x3366FF, 0x33CCCC,
            0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696, 0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333,
        }.Select(rgb => (rgb >> 16) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16)).ToArray();

        readonly Range r;
        internal Interior(Range r) { this.r = r; }
        public object Color { get => (double)(r.First.Fill ?? 0xFFFFFF); set => r.Each(c => c.Fill = Convert.ToInt32(value)); }

        // Without a fill: xlColorIndexNone; with one: the nearest palette entry, as Excel answers.
        public object ColorIndex
        {
            get
            {
                if (!(r.First.Fill is int f)) return (int)XlColorIndex.xlColorIndexNone;
                int D(int p) => Enumerable.Range(0, 3).Sum(k => ((p >> 8 * k & 255) - (f >> 8 * k & 255)) * ((p >> 8 * k & 255) - (f >> 8 * k & 255)));
                return Enumerable.Range(0, 56).OrderBy(i => D(Palette[i])).First() + 1;
            }
            set { int i = Convert.ToInt32(value); r.Each(c => c.Fill = i >= 1 && i <= 56 ? Palette[i - 1] : (int?)null); }
        }
    }

    public class Borders
    {
        readonly Range r;
        internal Borders(Range r) { this.r = r; }
        public Border this[XlBordersIndex Index] => new Border(r, Index);
    }

    // One edge kind of a range. Each cell keeps its own edges; reading an edge the cell lacks
    // shows its neighbour's facing edge, as Excel displays it.
    public class Border
    {
        readonly Range r;
        readonly XlBordersIndex index;
        internal Border(Range r, XlBordersIndex index) { this.r = r; this.index = index; }
        public object LineStyle { get => Read((c, e) => c.Ls[e]); set => Write((c, e) => c.Ls[e] = Convert.ToInt32(value)); }
        public object Weight { get => Read((c, e) => c.Wt[e]); set => Write((c, e) => c.Wt[e] = Convert.ToInt32(value)); }
        public object Color { get => Read((c, e) => c.Bc[e]); set => Write((c, e) => c.Bc[e] = Convert.ToDouble(value)); }

        IEnumerable<(int r, int c, int e)> Edges()
        {
            for (int row = r.R1; row <= r.R2; row++)
                for (int col = r.C1; col <= r.C2; col++)
                    switch (index)
                    {
                        case XlBordersIndex.xlEdgeTop: if (row == r.R1) yield return (row, col, 0); break;
                        case XlBordersIndex.xlEdgeRight: if (col == r.C2) yield return (row, col, 1); break;
                        case XlBordersIndex.xlEdgeBottom: if (row == r.R2) yield return (row, col, 2); break;
                        case XlBordersIndex.xlEdgeLeft: if (col == r.C1) yield return (row, col, 3); break;
                        case XlBordersIndex.xlInsideHorizontal: if (row < r.R2) yield return (row, col, 2); break;
                        case XlBordersIndex.xlInsideVertical: if (col < r.C2) yield return (row, col, 1); break;
                    }
        }

        object Read(Func<Cell, int, object> get)
        {
            bool Has(Cell c, int e) => c != null && c.Ls[e] != (int)XlLineStyle.xlLineStyleNone;
            foreach (var (row, col, e) in Edges())
            {
                var own = r.Sheet.Get(row, col, false);
                var next = r.Sheet.Get(row + (e == 0 ? -1 : e == 2 ? 1 : 0), col + (e == 1 ? 1 : e == 3 ? -1 : 0), false);
                return Has(own, e) || !Has(next, (e + 2) % 4) ? get(own ?? Range.Blank, e) : get(next, (e + 2) % 4);
            }
            return get(Range.Blank, 0);
        }

        void Write(Action<Cell, int> set)
        {
            foreach (var (row, col, e) in Edges()) set(r.Sheet.Get(row, col, true), e);
            r.Sheet.Parent.Saved = false;
        }
    }

    public class Validation
    {
        public void Delete() { }
    }
}
