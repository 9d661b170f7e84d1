/*
 * Fills an Excel worksheet through COM interop with the values of a ChannelData object, then lays
 * out and styles the sheet. WriteSheet unmerges the used range and then runs the writers, which
 * place scalars and lists at fixed row and column positions. WriteHeaders adds label text for the
 * blocks at rows 23, 36 and 48–49. ApplySheetLayout sets sizes, labels, font, borders and merges
 * from a layout object. Most Range objects are taken in a try block and released in a finally
 * block, and where Excel could show a prompt, DisplayAlerts is switched off and then restored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Resources;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Canopy
{
   /// <summary>
   /// Holds no fields; every method works only on the worksheet and data passed in, so one instance
   /// can serve any number of sheets.
   /// </summary>
   public class WorksheetWriter
   {
      /// <summary>
      /// The unmerge comes first so the later writers put values into single cells rather than into
      /// merged areas.
      /// </summary>
      public void WriteSheet(_Worksheet sheet, ChannelData data)
      {
         UnmergeUsedRange(sheet);
         WriteChannelColumns(sheet, data);
         WriteListColumns(sheet, data);
         WriteParameters(sheet, data);
         WriteSummary(sheet, data);
         WriteGeometry(sheet, data);
         WriteLimits(sheet, data);
      }

      /// <summary>
      /// Writes fixed header texts and a zero around rows 48–49, plus the label rows for the two
      /// list blocks that WriteListColumns fills from rows 24 and 37, one row below each header.
      /// WriteSheet does not call it, so callers call it themselves when headers are wanted.
      /// </summary>
      public void WriteHeaders(_Worksheet sheet)
      {
         SetCell(sheet, 49, 1, StringTable2.GetString72());
         SetCell(sheet, 49, 2, 0);
         SetCell(sheet, 48, 3, StringTable2.GetString73());
         SetCell(sheet, 49, 3, StringTable2.GetString74());
         WriteBlockHeader(sheet, 23);
         WriteBlockHeader(sheet, 36);
      }

      /// <summary>
      /// Builds an address from two resource strings around the row number, unmerges that range,
      /// then writes three labels into columns 1 to 3 of the row. If building the range or
      /// unmerging fails, the error is ignored and the labels are still written; the range is
      /// released either way.
      /// </summary>
      private static void WriteBlockHeader(_Worksheet sheet, int row)
      {
         Range range = null;
         try
         {
            _Worksheet target = sheet;
            string address =
               $"{StringTable2.GetString75()}{row}{StringTable2.GetString76()}{row}";
            range = target.Range[address];
            range.UnMerge();
         }
         catch
         {
         }
         finally
         {
            if (range != null) Marshal.ReleaseComObject(range);
         }

         SetCell(sheet, row, 1, StringTable2.GetString77());
         SetCell(sheet, row, 2, StringTable2.GetString78());
         SetCell(sheet, row, 3, StringTable2.GetString79());
      }

      /// <summary>
      /// For most lists the first element goes to row 3, a related scalar to row 4, and elements 1
      /// to 14 fill rows 5 to 18 of columns 2 to 9. Example: Widths with 20 entries puts Widths[0]
      /// in D3 and Widths[1..14] in D5:D18, and the last five are not written.
      /// </summary>
      private void WriteChannelColumns(_Worksheet sheet, ChannelData data)
      {
         // Heights start at row 5 with nothing in row 3.
         WriteColumn(sheet, 5, 2, data.Heights);
         // Pads the column with zeros up to 14 rows in total: with 10 heights, zeros go into
         // B15:B18.
         WriteColumn(sheet, 5 + data.Heights.Count, 2, new List<double>(new double[14 - data.Heights.Count])); // no rib in the rows a longer wing left
         SetCell(sheet, 3, 3, data.StartValue);
         WriteColumn(sheet, 5, 3, data.Starts);
         if (data.Widths.Count > 0)
         {
            SetCell(sheet, 3, 4, data.Widths[0]);
            // Math.Min caps the tail at 14 values; a single-element list gives a count of 0, so
            // nothing more is written.
            List<double> rest = data.Widths.GetRange(1, Math.Min(data.Widths.Count - 1, 14));
            WriteColumn(sheet, 5, 4, rest);
         }

         // Row 4 is written whether or not the list above was empty.
         SetCell(sheet, 4, 4, data.WidthValue);
         if (data.Ends.Count > 0)
         {
            SetCell(sheet, 3, 5, data.Ends[0]);
            List<double> rest = data.Ends.GetRange(1, Math.Min(data.Ends.Count - 1, 14));
            WriteColumn(sheet, 5, 5, rest);
         }

         SetCell(sheet, 4, 5, data.EndValue);
         if (data.Lefts().Count > 0)
         {
            SetCell(sheet, 3, 6, data.Lefts()[0]);
            List<double> rest = data.Lefts().GetRange(1, Math.Min(data.Lefts().Count - 1, 14));
            WriteColumn(sheet, 5, 6, rest);
         }

         SetCell(sheet, 4, 6, data.Gain());
         if (data.Rights().Count > 0)
         {
            SetCell(sheet, 3, 7, data.Rights()[0]);
            List<double> rest = data.Rights().GetRange(1, Math.Min(data.Rights().Count - 1, 14));
            WriteColumn(sheet, 5, 7, rest);
         }

         SetCell(sheet, 4, 7, data.Threshold());
         if (data.Offsets.Count > 0)
         {
            SetCell(sheet, 3, 8, data.Offsets[0]);
            List<double> rest = data.Offsets.GetRange(1, Math.Min(data.Offsets.Count - 1, 14));
            WriteColumn(sheet, 5, 8, rest);
         }

         SetCell(sheet, 4, 8, data.OffsetValue);
         
         // Needs at least two entries because index 0 is skipped; elements 1 to 14 are converted
         // to double and written to column 9 from row 5.
         if (data.Indices().Count > 1)
         {
            List<double> rest = new List<double>();

            for (int i = 1; i < Math.Min(data.Indices().Count, 15); i++)
            {
               rest.Add((double)data.Indices()[i]);
            }

            WriteColumn(sheet, 5, 9, rest);
         }

         // A zero minimum leaves B22 as it was instead of writing 0.
         if (data.MinimumValue() != 0.0)
         {
            SetCell(sheet, 22, 2, data.MinimumValue());
         }
      }

      /// <summary>
      /// Writes two blocks of four columns each, starting one row under the headers WriteHeaders
      /// puts at rows 23 and 36. These lists have no length cap.
      /// </summary>
      private void WriteListColumns(_Worksheet sheet, ChannelData data)
      {
         WriteColumn(sheet, 24, 1, data.Tops());
         WriteColumn(sheet, 24, 2, data.Bottoms());
         WriteColumn(sheet, 24, 3, data.Centers());
         WriteColumn(sheet, 24, 4, data.Labels());
         WriteColumn(sheet, 37, 1, data.Lows());
         WriteColumn(sheet, 37, 2, data.Highs());
         WriteColumn(sheet, 37, 3, data.Medians());
         WriteColumn(sheet, 37, 4, data.Names());
      }

      private void WriteParameters(_Worksheet sheet, ChannelData data)
      {
         // Samples run down column 6 from row 23; the other values are single cells in columns 8,
         // 9, 11 and 12 of rows 24 to 31, and row 29 of column 8 is left untouched.
         WriteColumn(sheet, 23, 6, data.Samples());
         SetCell(sheet, 24, 8, data.Slope());
         SetCell(sheet, 25, 8, data.Intercept());
         SetCell(sheet, 26, 8, data.Start());
         SetCell(sheet, 27, 8, data.Yaw());
         SetCell(sheet, 28, 8, data.Zoom());
         SetCell(sheet, 30, 8, data.End());
         SetCell(sheet, 31, 8, data.Step());
         SetCell(sheet, 24, 9, data.FirstIndex());
         SetCell(sheet, 25, 9, data.SecondIndex());
         SetCell(sheet, 26, 9, data.SixthIndex());
         SetCell(sheet, 24, 11, data.Scale());
         SetCell(sheet, 25, 11, data.Offset());
         SetCell(sheet, 26, 11, data.Tolerance());
         SetCell(sheet, 27, 11, data.Pitch());
         SetCell(sheet, 28, 11, data.Roll());
         SetCell(sheet, 24, 12, data.ThirdIndex());
         SetCell(sheet, 25, 12, data.FourthIndex());
         SetCell(sheet, 26, 12, data.FifthIndex());
      }

      private void WriteSummary(_Worksheet sheet, ChannelData data)
      {
         // Column 3 starts one row higher than columns 1 and 2; the minimum and maximum go to B60
         // and B61.
         WriteColumn(sheet, 51, 1, data.Peaks());
         WriteColumn(sheet, 51, 2, data.Valleys());
         WriteColumn(sheet, 50, 3, data.Totals());
         SetCell(sheet, 60, 2, data.Minimum());
         SetCell(sheet, 61, 2, data.Maximum());
      }

/// <summary>
/// Writes eight label strings in column 11, rows 2 to 9, and values in column 12, rows 3 to 9, so
/// the row-2 label has no value beside it. The visibility flag is stored as 1 or 0.
/// </summary>
private void WriteGeometry(_Worksheet sheet, ChannelData data)
{
    SetCell(sheet, 2, 11, StringTable2.GetString80());
    SetCell(sheet, 3, 11, StringTable2.GetString81());
    SetCell(sheet, 4, 11, StringTable2.GetString82());
    SetCell(sheet, 5, 11, StringTable2.GetString83());
    SetCell(sheet, 6, 11, StringTable2.GetString84());
    SetCell(sheet, 7, 11, StringTable2.GetString85());
    SetCell(sheet, 8, 11, StringTable2.GetString86());
    SetCell(sheet, 9, 11, StringTable2.GetString87());
    SetCell(sheet, 3, 12, data.Left());
    SetCell(sheet, 4, 12, data.Right());
    SetCell(sheet, 5, 12, data.Top());
    SetCell(sheet, 6, 12, data.Bottom());
    SetCell(sheet, 7, 12, data.Depth());
    SetCell(sheet, 8, 12, data.Radius());
    SetCell(sheet, 9, 12, data.IsVisible() ? 1 : 0);
}

/// <summary>
/// Writes two values into column 5 at rows 48 and 49, in the rows where WriteHeaders also writes.
/// </summary>
private void WriteLimits(_Worksheet sheet, ChannelData data)
{
    SetCell(sheet, 48, 5, data.Width());
    SetCell(sheet, 49, 5, data.LowerLimit());
}

/// <summary>
/// A null layout does nothing. The steps run in this order: sizes, then labels with their number
/// formats, then the font over the used range, then borders, and last the merges. This puts the
/// font on label cells too and merges cells that are already formatted.
/// </summary>
public void ApplySheetLayout(_Worksheet sheet, WingLoader.WingParameters2 layout)
        {
            if (layout == null) return;

            if (layout.ColumnWidths != null)
            {
                // Only the first 12 columns are sized; index i maps to column i + 1 because Excel
                // counts from 1. A column that fails is skipped and the loop goes on.
                for (int i = 0; i < layout.ColumnWidths.Count && i < 12; i++)
                {
                    Microsoft.Office.Interop.Excel.Range col = null;
                    try { col = (Microsoft.Office.Interop.Excel.Range)sheet.Columns[i + 1]; col.ColumnWidth = layout.ColumnWidths[i]; }
                    catch { }
                    finally { if (col != null) Marshal.ReleaseComObject(col); }
                }
            }
            if (layout.RowHeights != null)
            {
                // In the same way, only rows 1 to 65 get heights.
                for (int i = 0; i < layout.RowHeights.Count && i < 65; i++)
                {
                    Microsoft.Office.Interop.Excel.Range row = null;
                    try { row = (Microsoft.Office.Interop.Excel.Range)sheet.Rows[i + 1]; row.RowHeight = layout.RowHeights[i]; }
                    catch { }
                    finally { if (row != null) Marshal.ReleaseComObject(row); }
                }
            }

            // Cells.
            Dictionary<(int, int), string> nfLookup = BuildNumberFormatLookup(layout.CellFormats);
            // When CellFormats is null, the lookup is null and labels are written without any
            // number format.
            if (layout.CellLabels != null)
            {
                foreach (WingLoader.CellLabel label in layout.CellLabels)
                {
                    // The format is set before the value so the value goes into a cell that
                    // already carries that format.
                    if (nfLookup != null && nfLookup.TryGetValue((label.Row, label.Column), out string nf))
                    {
                        SetNumberFormat(sheet, label.Row, label.Column, nf);
                    }
                    SetCell(sheet, label.Row, label.Column, label.CellValue);
                }
            }

            Microsoft.Office.Interop.Excel.Range font = null;
            try
            {
                // Runs after the labels are written so the used range includes them; the font name
                // comes from a resource string.
                font = sheet.UsedRange;
                font.Font.Name = StringTable2.GetString88();
                font.Font.Size = 11;
            }
            catch { }
            finally { if (font != null) Marshal.ReleaseComObject(font); }

            // Without explicit formats, the fixed default border scheme is drawn instead.
            if (layout.CellFormats != null)
            {
                ApplyCellFormats(sheet, layout.CellFormats);
            }
            else
            {
                ApplyDefaultBorders(sheet);
            }

            // Execute merges with alerts suppressed.
            Microsoft.Office.Interop.Excel.Application app = null;
            // Used for the restore if reading the current setting throws after app has been
            // obtained.
            bool wasDisplayAlerts = true;
            try
            {
                app = sheet.Application;
                if (app != null)
                {
                    wasDisplayAlerts = app.DisplayAlerts;
                    app.DisplayAlerts = false;
                }
                MergeHeaderCells(sheet);
            }
            finally
            {
                // Restored even if merging throws, so the application's alert setting is not left
                // off.
                if (app != null) app.DisplayAlerts = wasDisplayAlerts;
            }
        }

        /// <summary>
        /// Maps (row, column) to the number format of each entry that has one; entries without a
        /// format are skipped, and a later entry for the same cell replaces an earlier one. Returns
        /// null rather than an empty map for a null list.
        /// </summary>
        private static Dictionary<(int, int), string> BuildNumberFormatLookup(List<WingLoader.CellFormat> ranges)
        {
            if (ranges == null) return null;
            var result = new Dictionary<(int, int), string>();
            foreach (WingLoader.CellFormat r in ranges)
            {
                if (string.IsNullOrEmpty(r.NumberFormat)) continue;
                result[(r.RowIndex, r.ColumnIndex)] = r.NumberFormat;
            }
            return result;
        }

        /// <summary>
        /// Any error is ignored, leaving the cell's format unchanged, and the cell reference is
        /// released.
        /// </summary>
        private static void SetNumberFormat(_Worksheet sheet, int row, int column, string format)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try { cell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, column]; cell.NumberFormat = format; }
            catch { }
            finally { if (cell != null) Marshal.ReleaseComObject(cell); }
        }

        /// <summary>
        /// Each entry formats one cell: a negative BackgroundColor leaves the fill alone, and an
        /// empty NumberFormat leaves the format. A failure partway through skips the rest of that
        /// cell's settings but not the other entries.
        /// </summary>
        private static void ApplyCellFormats(_Worksheet sheet, List<WingLoader.CellFormat> formats)
        {
            foreach (WingLoader.CellFormat item in formats)
            {
                Microsoft.Office.Interop.Excel.Range cell = null;
                try
                {
                    cell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[item.RowIndex, item.ColumnIndex];
                    if (item.BackgroundColor >= 0) cell.Interior.Color = item.BackgroundColor;
                    if (!string.IsNullOrEmpty(item.NumberFormat)) cell.NumberFormat = item.NumberFormat;
                    ApplyBorder(cell.Borders[XlBordersIndex.xlEdgeTop], item.TopBorder);
                    ApplyBorder(cell.Borders[XlBordersIndex.xlEdgeRight], item.RightBorder);
                    ApplyBorder(cell.Borders[XlBordersIndex.xlEdgeBottom], item.BottomBorder);
                    ApplyBorder(cell.Borders[XlBordersIndex.xlEdgeLeft], item.LeftBorder);
                }
                catch { }
                finally { if (cell != null) Marshal.ReleaseComObject(cell); }
            }
        }

        /// <summary>
        /// A null style leaves that edge as it is; if one property fails, the remaining properties
        /// of that edge are skipped.
        /// </summary>
        private static void ApplyBorder(Border border, WingLoader.CellBorder style)
        {
            if (style == null)
            {
                return;
            }

            try
            {
                border.LineStyle = style.LineStyle;
                border.Weight = style.LineWeight;
                border.Color = style.LineColor;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges four resource-defined ranges, each into one cell (Merge(false) joins the whole
        /// area rather than row by row), and centres them. It runs with alerts off because Excel
        /// can ask about merging cells that hold several values.
        /// </summary>
        private static void MergeHeaderCells(_Worksheet sheet)
        {
            foreach (string address in new string[]
            {
                StringTable2.GetString89(), StringTable2.GetString90(),
                StringTable2.GetString91(), StringTable2.GetString92(),
            })
            {
                Microsoft.Office.Interop.Excel.Range range = null;
                try
                {
                    range = sheet.Range[address];
                    range.Merge(false);
                    range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                }
                catch
                {
                }
                finally { if (range != null) Marshal.ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// Draws the outer edges of eight resource-defined blocks with the heavier weight, then
        /// thin inner vertical and horizontal lines over one more range. A block that fails is
        /// skipped without affecting the others.
        /// </summary>
        private static void ApplyDefaultBorders(_Worksheet sheet)
        {
            foreach (string address in new string[]
            {
                StringTable2.GetString93(), StringTable2.GetString94(), StringTable2.GetString95(), StringTable2.GetString96(), StringTable2.GetString97(),
                StringTable2.GetString98(), StringTable2.GetString99(), StringTable2.GetString100(),
            })
            {
                Microsoft.Office.Interop.Excel.Range block = null;
                try
                {
                    block = sheet.Range[address];
                    Microsoft.Office.Interop.Excel.Borders borders =
                        block.Borders;
                    SetBorder(borders[XlBordersIndex.xlEdgeLeft], false);
                    SetBorder(borders[XlBordersIndex.xlEdgeTop], false);
                    SetBorder(borders[XlBordersIndex.xlEdgeBottom], false);
                    SetBorder(borders[XlBordersIndex.xlEdgeRight], false);
                    Marshal.ReleaseComObject(borders);
                }
                catch
                {
                }
                finally { if (block != null) Marshal.ReleaseComObject(block); }
            }

            Microsoft.Office.Interop.Excel.Range inner = null;
            try
            {
                inner = sheet.Range[StringTable2.GetString101()];
                Microsoft.Office.Interop.Excel.Borders innerBorders =
                    inner.Borders;
                SetBorder(innerBorders[XlBordersIndex.xlInsideVertical], true);
                SetBorder(innerBorders[XlBordersIndex.xlInsideHorizontal], true);
                Marshal.ReleaseComObject(innerBorders);
            }
            catch
            {
            }
            finally { if (inner != null) Marshal.ReleaseComObject(inner); }
        }

        /// <summary>
        /// thin selects xlThin; otherwise the weight is the enum value cast from 3. Errors are
        /// ignored so that one bad edge does not stop the rest.
        /// </summary>
        private static void SetBorder(Border border, bool thin = false)
        {
            try
            {
                border.LineStyle = XlLineStyle.xlContinuous;
                border.Weight = thin
                    ? XlBorderWeight.xlThin
                    : (XlBorderWeight)3;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unmerges everything in the used range with alerts off and restores the earlier alert
        /// setting afterwards. Any failure is ignored and the sheet keeps its merges.
        /// </summary>
        private static void UnmergeUsedRange(_Worksheet sheet)
        {
            Range usedRange = null;
            Microsoft.Office.Interop.Excel.Application app = null;
            bool wasDisplayAlerts = true;
            try
            {
                app = (Microsoft.Office.Interop.Excel.Application)sheet.Application;
                if (app != null) { wasDisplayAlerts = app.DisplayAlerts; app.DisplayAlerts = false; }
                usedRange = sheet.UsedRange;
                usedRange.UnMerge();
            }
            catch
            {
            }
            finally
            {
                if (app != null) app.DisplayAlerts = wasDisplayAlerts;
                if (usedRange != null) Marshal.ReleaseComObject(usedRange);
            }
        }

        /// <summary>
        /// Writes through Value2. Only COMException is swallowed, so other exceptions reach the
        /// caller; the cell reference is released in every case.
        /// </summary>
        private static void SetCell(_Worksheet sheet, int row, int column, object value)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try { cell = (Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, column]; cell.Value2 = value; }
            catch (System.Runtime.InteropServices.COMException)
            { }
            finally { if (cell != null) Marshal.ReleaseComObject(cell); }
        }

        /// <summary>
        /// Writes the list down one column starting at row; a null list writes nothing.
        /// </summary>
        private static void WriteColumn(_Worksheet sheet, int row, int column, List<double> values)
        {
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Count; i++)
            {
                SetCell(sheet, row + i, column, values[i]);
            }
        }

        /// <summary>
        /// Same as the double overload, for integer lists.
        /// </summary>
        private static void WriteColumn(_Worksheet sheet, int row, int column, List<int> values)
        {
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Count; i++)
            {
                SetCell(sheet, row + i, column, values[i]);
            }
        }

        /// <summary>
        /// Null or empty strings are skipped and leave their cell unchanged, while the next entry
        /// still goes to its own row.
        /// </summary>
        private static void WriteColumn(_Worksheet sheet, int row, int column, List<string> values)
        {
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Count; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                {
                    SetCell(sheet, row + i, column, values[i]);
                }
            }
        }
   }
}
