// Stand-in for Excel's interop assembly (Excel is a host program): reads and writes .xlsx files through DocumentFormat.OpenXml.
// Kept in the file: sheet names, cell values (numbers, text, booleans; a formula by its last computed value), column widths,
// row heights and merged areas. Fonts, fills, borders, alignment and number formats stay in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Xlsx
    {
        // Excel's column width (characters of the default font) against the file's width (with padding), Calibri 11.
        static double ToFile(double w) => Math.Truncate((w * 7 + 5) / 7 * 256) / 256;
        static double FromFile(double w) => Math.Truncate((w * 7 - 5) / 7 * 100 + 0.5) / 100;

        internal static void Read(string path, _Workbook wb)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var wbp = doc.WorkbookPart;
                var strings = wbp.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList();
                foreach (var sheet in wbp.Workbook.Sheets.Elements<S.Sheet>())
                {
                    if (!(wbp.GetPartById(sheet.Id) is WorksheetPart wsp)) continue; // chart sheets
                    var ws = wb.AddSheet(sheet.Name);
                    int r = 0;
                    foreach (var row in wsp.Worksheet.Descendants<S.Row>())
                    {
                        r = (int)(row.RowIndex?.Value ?? (uint)r + 1);
                        if (row.CustomHeight?.Value == true && row.Height != null) ws.RowH[r] = row.Height.Value;
                        int c = 0;
                        foreach (var cell in row.Elements<S.Cell>())
                        {
                            c = cell.CellReference?.Value is string a ? Range.Parse(a)[1] : c + 1;
                            object v = Value(cell, strings);
                            if (v != null) ws.Get(r, c, true).V = v;
                        }
                    }
                    foreach (var col in wsp.Worksheet.Descendants<S.Column>())
                        if (col.Width != null && col.Min != null && col.Max != null)
                            for (uint i = col.Min.Value; i <= Math.Min(col.Max.Value, (uint)_Worksheet.MaxCol); i++) ws.ColW[(int)i] = FromFile(col.Width.Value);
                    foreach (var m in wsp.Worksheet.Descendants<S.MergeCell>())
                        if (m.Reference?.Value is string a) ws.Merges.Add(Range.Parse(a));
                }
            }
            if (wb.SheetList.Count == 0) throw new System.Runtime.InteropServices.COMException("'" + path + "' has no worksheet.");
        }

        static object Value(S.Cell cell, List<string> strings)
        {
            var type = cell.DataType?.Value;
            if (type == S.CellValues.InlineString) return cell.InlineString?.InnerText;
            string t = cell.CellValue?.Text;
            if (string.IsNullOrEmpty(t)) return null;
            if (type == S.CellValues.SharedString) return strings[int.Parse(t, CultureInfo.InvariantCulture)];
            if (type == S.CellValues.Boolean) return t == "1" || t == "true";
            if (type == S.CellValues.Date) return DateTime.Parse(t, CultureInfo.InvariantCulture).ToOADate();
            if (type == S.CellValues.String || type == S.CellValues.Error) return t; // formula text results; error codes kept as their text
            return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static void Write(string path, _Workbook wb)
        {
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wbp = doc.AddWorkbookPart();
                var sheets = new S.Sheets();
                wbp.Workbook = new S.Workbook(sheets);
                uint id = 1;
                foreach (var ws in wb.SheetList)
                {
                    var wsp = wbp.AddNewPart<WorksheetPart>();
                    var parts = new List<OpenXmlElement>();
                    if (ws.ColW.Count > 0)
                        parts.Add(new S.Columns(ws.ColW.OrderBy(k => k.Key).Select(k =>
                            new S.Column { Min = (uint)k.Key, Max = (uint)k.Key, Width = ToFile(k.Value), CustomWidth = true })));
                    var data = new S.SheetData();
                    var cells = ws.Map.Where(k => k.Value.V != null).ToLookup(k => k.Key.Item1);
                    foreach (int r in cells.Select(g => g.Key).Union(ws.RowH.Keys).OrderBy(r => r))
                    {
                        var row = new S.Row { RowIndex = (uint)r };
                        if (ws.RowH.TryGetValue(r, out double h)) { row.Height = h; row.CustomHeight = true; }
                        foreach (var k in cells[r].OrderBy(k => k.Key.Item2)) row.Append(Cell(Range.Address(r, k.Key.Item2), k.Value.V));
                        data.Append(row);
                    }
                    parts.Add(data);
                    if (ws.Merges.Count > 0)
                        parts.Add(new S.MergeCells(ws.Merges.Select(m => new S.MergeCell { Reference = Range.Address(m[0], m[1]) + ":" + Range.Address(m[2], m[3]) }))
                            { Count = (uint)ws.Merges.Count });
                    wsp.Worksheet = new S.Worksheet(parts);
                    sheets.Append(new S.Sheet { Id = wbp.GetIdOfPart(wsp), SheetId = id++, Name = ws.Name });
                }
            }
        }

        static S.Cell Cell(string reference, object v)
        {
            var cell = new S.Cell { CellReference = reference };
            switch (v)
            {
                case double d: cell.CellValue = new S.CellValue(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case bool b: cell.DataType = S.CellValues.Boolean; cell.CellValue = new S.CellValue(b ? "1" : "0"); break;
                default:
                    cell.DataType = S.CellValues.InlineString;
                    cell.InlineString = new S.InlineString(new S.Text(v.ToString()) { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }
            return cell;
        }
    }
}
