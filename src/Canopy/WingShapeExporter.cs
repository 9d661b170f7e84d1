/*
 * Collects canopy curves and worksheet inputs into one JSON file written beside the active Rhino
 * document. Execute first checks that Excel data is initialized and that the document has a path.
 * It then fills an ExportDocument with five curves, resolved from document string entries into
 * control points and sampled points. It also adds the first worksheet's values, text labels,
 * column and row sizes and per-cell formatting. Problems that don't stop the export go into a
 * shared warnings list that is written into the file, and each Range the helpers take from Excel
 * is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using App.Caching;
using App.Resources;
using Microsoft.Office.Interop.Excel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Calleria.UI.Commands;
using Calleria.UI.Stores;
using Border = Microsoft.Office.Interop.Excel.Border;
using Range = Microsoft.Office.Interop.Excel.Range;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Canopy
{
    /// <summary>
    /// Exports the canopy source curves, the wing shape inputs and the spreadsheet
    /// layout and formatting to a JSON file next to the .3dm, so an external builder
    /// can reproduce the geometry.
    /// </summary>
    public class WingShapeExporter : CommandBase
    {
        /// <summary>
        /// Root of the JSON output. The key names come from the DataMember Name values, so renaming
        /// a C# property leaves the file unchanged, while changing a Name changes the format that
        /// readers of the file see.
        /// </summary>
        [DataContract]
        private class ExportDocument
        {
            /// <summary>
            /// Set to 2 here and never reassigned in this class, so every written file carries 2.
            /// </summary>
            [DataMember(Name = "schemaVersion")] public int SchemaVersion { get; set; } = 2;

            [DataMember(Name = "sourceDocument")] public string? SourceDocument { get; set; }

            [DataMember(Name = "sourceDocumentPath")]
            public string? SourceDocumentPath { get; set; }

            /// <summary>
            /// Filled in Execute from DateTime.UtcNow, formatted with a pattern taken from the
            /// string table.
            /// </summary>
            [DataMember(Name = "extractedAtUtc")] public string? ExtractedAtUtc { get; set; }

            [DataMember(Name = "curves")] public CurveSet? Curves { get; set; }

            [DataMember(Name = "excel")] public WingShapeData? ExcelData { get; set; }

            /// <summary>
            /// Problems from curve lookup and worksheet reading are appended here instead of
            /// aborting, so the file is still written with whatever could be read.
            /// </summary>
            [DataMember(Name = "warnings")] public List<string>? Warnings { get; set; }
        }

        /// <summary>
        /// After Execute none of the five slots is null, because ReadCurve and ReadIndexedCurve
        /// return a CurveData even when the lookup fails.
        /// </summary>
        [DataContract]
        private class CurveSet
        {
            [DataMember(Name = "leadingEdge")] public CurveData? LeadingEdge { get; set; }

            [DataMember(Name = "trailingEdge")] public CurveData? TrailingEdge { get; set; }

            [DataMember(Name = "middleProfile")] public CurveData? MiddleProfile { get; set; }

            [DataMember(Name = "strutTop")] public CurveData? StrutTop { get; set; }

            [DataMember(Name = "strutBottom")] public CurveData? StrutBottom { get; set; }
        }

        /// <summary>
        /// On a failed lookup only Id, possibly CurveGuid, and Warning are set. Degree and
        /// ControlPointCount then stay 0 and both point lists stay null.
        /// </summary>
        [DataContract]
        private class CurveData
        {
            [DataMember(Name = "id")] public string? Id { get; set; }

            [DataMember(Name = "guid")] public string? CurveGuid { get; set; }

            [DataMember(Name = "degree")] public int Degree { get; set; }

            [DataMember(Name = "controlPointCount")]
            public int ControlPointCount { get; set; }

            [DataMember(Name = "controlPoints")] public List<ControlPoint2>? ControlPoints { get; set; }

            /// <summary>
            /// Points evaluated evenly over the curve's parameter domain by FlattenCurve, never
            /// fewer than 12.
            /// </summary>
            [DataMember(Name = "sampledPoints")] public List<ControlPoint2>? SampledPoints { get; set; }

            [DataMember(Name = "warning")] public string? Warning { get; set; }
        }

        /// <summary>
        /// Plain coordinate record shared by control points and sampled points.
        /// </summary>
        [DataContract]
        private class ControlPoint2
        {
            [DataMember(Name = "x")] public double X { get; set; }

            [DataMember(Name = "y")] public double Y { get; set; }

            [DataMember(Name = "z")] public double Z { get; set; }
        }

        /// <summary>
        /// Non-blank text of one cell, with 1-based Excel row and column.
        /// </summary>
        [DataContract]
        private class CellLabel
        {
            [DataMember(Name = "row")] public int Row { get; set; }

            [DataMember(Name = "col")] public int Column { get; set; }

            [DataMember(Name = "value")] public string? Text { get; set; }
        }

        /// <summary>
        /// Filled by ReadBorder. ls and w hold the raw numeric LineStyle and Weight, and c holds
        /// the value read from the border's Color property, or 0 if that read failed.
        /// </summary>
        [DataContract]
        private class BorderStyle
        {
            [DataMember(Name = "ls")] public int LineStyle { get; set; }

            [DataMember(Name = "w")] public int Weight { get; set; }

            [DataMember(Name = "c")] public int ColorIndex { get; set; }
        }

        [DataContract]
        private class CellFormat
        {
            /// <summary>
            /// 1-based row, 1 to 65 as produced by the format loop in ReadExcelData.
            /// </summary>
            [DataMember(Name = "row")] public int Row { get; set; }


            /// <summary>
            /// 1-based column, 1 to 12 (A to L).
            /// </summary>
            [DataMember(Name = "col")] public int Column { get; set; }

            /// <summary>Excel Interior.Color, -1 if automatic or unreadable.</summary>
            [DataMember(Name = "bg")]
            public int Background { get; set; }


            /// <summary>
            /// With EmitDefaultValue false, a null here or in the border slots below is left out of
            /// the JSON instead of being written as null. Background has no such flag and is always
            /// written.
            /// </summary>
            [DataMember(Name = "nf", EmitDefaultValue = false)]
            public string? NumberFormat { get; set; }


            [DataMember(Name = "bt", EmitDefaultValue = false)]
            public BorderStyle? BorderTop { get; set; }


            [DataMember(Name = "br", EmitDefaultValue = false)]
            public BorderStyle? BorderRight { get; set; }


            [DataMember(Name = "bb", EmitDefaultValue = false)]
            public BorderStyle? BorderBottom { get; set; }


            [DataMember(Name = "bl", EmitDefaultValue = false)]
            public BorderStyle? BorderLeft { get; set; }
        }

        /// <summary>
        /// Flat copy of the sheet's inputs plus its layout. The cell each field comes from is fixed
        /// in ReadExcelData, not in this class.
        /// </summary>
        [DataContract]
        private class WingShapeData
        {
            /// <summary>
            /// List fields read from a column range hold one entry per row of that range, with
            /// unreadable cells as 0.0, or are empty if the whole read failed.
            /// </summary>
            [DataMember(Name = "ribSpacings")]
            public List<double> RibSpacings { get; set; }

            [DataMember(Name = "middleDihedral")] public double MiddleDihedral { get; set; }

            [DataMember(Name = "dihedralAngles")] public List<double> DihedralAngles { get; set; }

            [DataMember(Name = "midDiameter")] public double MidDiameter { get; set; }

            [DataMember(Name = "endDiameter")] public double EndDiameter { get; set; }

            [DataMember(Name = "diameters")] public List<double> Diameters { get; set; }

            [DataMember(Name = "midSowToAngle")] public double MidSowToAngle { get; set; }

            [DataMember(Name = "endSowToAngle")] public double EndSowToAngle { get; set; }

            [DataMember(Name = "sowToAngles")] public List<double> SowToAngles { get; set; }

            [DataMember(Name = "midSweepAngle")] public double MidSweepAngle { get; set; }

            [DataMember(Name = "endSweepAngle")] public double EndSweepAngle { get; set; }

            [DataMember(Name = "leTensioningSweepAngles")]
            public List<double> LeTensioningSweepAngles { get; set; }

            [DataMember(Name = "midDihedralAdjAngle")]
            public double MidDihedralAdjAngle { get; set; }

            [DataMember(Name = "endDihedralAdjAngle")]
            public double EndDihedralAdjAngle { get; set; }

            [DataMember(Name = "leTensioningDihedralAngles")]
            public List<double> LeTensioningDihedralAngles { get; set; }

            [DataMember(Name = "midClosingSeamAngle")]
            public double MidClosingSeamAngle { get; set; }

            [DataMember(Name = "endClosingSeamAngle")]
            public double EndClosingSeamAngle { get; set; }

            [DataMember(Name = "closingSeamPointAngles")]
            public List<double> ClosingSeamPointAngles { get; set; }

            /// <summary>
            /// Filled from sheet values truncated toward zero, so 3.7 becomes 3.
            /// </summary>
            [DataMember(Name = "splittingRibs")] public List<int> SplittingRibs { get; set; }

            [DataMember(Name = "longPanelWidthPercentage")]
            public double LongPanelWidthPercentage { get; set; }

            [DataMember(Name = "strutHandlePositions")]
            public List<double> StrutHandlePositions { get; set; }

            [DataMember(Name = "strutHandleAngles")]
            public List<double> StrutHandleAngles { get; set; }

            [DataMember(Name = "strutHandleLengths")]
            public List<double> StrutHandleLengths { get; set; }

            [DataMember(Name = "strutMarkPointDesignations")]
            public List<string> StrutMarkPointDesignations { get; set; }

            [DataMember(Name = "leHandlePositions")]
            public List<double> LeHandlePositions { get; set; }

            [DataMember(Name = "leHandleAngles")]
            public List<double> LeHandleAngles { get; set; }

            [DataMember(Name = "leHandleLengths")]
            public List<double> LeHandleLengths { get; set; }

            [DataMember(Name = "leMarkPointDesignations")]
            public List<string> LeMarkPointDesignations { get; set; }

            [DataMember(Name = "offsets")] public List<double> Offsets { get; set; }

            [DataMember(Name = "leIntersegmentOffset")]
            public double LeIntersegmentOffset { get; set; }

            [DataMember(Name = "leClosingSeamOffset")]
            public double LeClosingSeamOffset { get; set; }

            [DataMember(Name = "sowToLineOffset")] public double SowToLineOffset { get; set; }

            [DataMember(Name = "leadingEdgeBladderExtension")]
            public double LeadingEdgeBladderExtension { get; set; }

            [DataMember(Name = "leadingEdgeBladderAllowance")]
            public double LeadingEdgeBladderAllowance { get; set; }

            [DataMember(Name = "canopyCenterOffset")]
            public double CanopyCenterOffset { get; set; }

            [DataMember(Name = "trailingEdgeFoldover")]
            public double TrailingEdgeFoldover { get; set; }

            [DataMember(Name = "leSowtolinePointDensity")]
            public int LeSowtolinePointDensity { get; set; }

            [DataMember(Name = "leIntersegmentPointDensity")]
            public int LeIntersegmentPointDensity { get; set; }

            [DataMember(Name = "leClosingSeamPointDensity")]
            public int LeClosingSeamPointDensity { get; set; }

            [DataMember(Name = "strutIntersegmentOffset")]
            public double StrutIntersegmentOffset { get; set; }

            [DataMember(Name = "strutClosingSeamOffset")]
            public double StrutClosingSeamOffset { get; set; }

            [DataMember(Name = "leIntersectionSeamAllowance")]
            public double LeIntersectionSeamAllowance { get; set; }

            [DataMember(Name = "middleStrutBladderExtension")]
            public double MiddleStrutBladderExtension { get; set; }

            [DataMember(Name = "middleStrutBladderAllowance")]
            public double MiddleStrutBladderAllowance { get; set; }

            [DataMember(Name = "strutIntersegmentPointDensity")]
            public int StrutIntersegmentPointDensity { get; set; }

            [DataMember(Name = "strutClosingSeamPointDensity")]
            public int StrutClosingSeamPointDensity { get; set; }

            [DataMember(Name = "leIntersectionPointDensity")]
            public int LeIntersectionPointDensity { get; set; }

            [DataMember(Name = "continuousLeMode")]
            public bool ContinuousLeMode { get; set; }

            [DataMember(Name = "continuousLeRibCount")]
            public int ContinuousLeRibCount { get; set; }

            [DataMember(Name = "continuousLeFrontSubdividers")]
            public List<double> ContinuousLeFrontSubdividers { get; set; }

            [DataMember(Name = "continuousLeBackSubdividers")]
            public List<double> ContinuousLeBackSubdividers { get; set; }

            [DataMember(Name = "middleStrutDividerPercentages")]
            public List<double> MiddleStrutDividerPercentages { get; set; }

            [DataMember(Name = "continuousLeResolution")]
            public double ContinuousLeResolution { get; set; }

            [DataMember(Name = "continuousLeMiddleSegmentLength")]
            public double ContinuousLeMiddleSegmentLength { get; set; }

            [DataMember(Name = "strutTensioningRotation")]
            public double StrutTensioningRotation { get; set; }

            [DataMember(Name = "tensionedStrutTrimming")]
            public double TensionedStrutTrimming { get; set; }

            [DataMember(Name = "wingShapeSpan")] public double WingShapeSpan { get; set; }

            [DataMember(Name = "wingShapeChord")] public double WingShapeChord { get; set; }

            [DataMember(Name = "wingShapeWingtipPositionPct")]
            public double WingShapeWingtipPositionPct { get; set; }

            [DataMember(Name = "wingShapeWingtipLengthPct")]
            public double WingShapeWingtipLengthPct { get; set; }

            [DataMember(Name = "wingShapeWingtipAngle")]
            public double WingShapeWingtipAngle { get; set; }

            [DataMember(Name = "wingShapeCenterSweepAngle")]
            public double WingShapeCenterSweepAngle { get; set; }

            [DataMember(Name = "wingShapeDrawGuideFrame")]
            public bool WingShapeDrawGuideFrame { get; set; }

            /// <summary>
            /// Stays 0 unless span and chord are both positive.
            /// </summary>
            [DataMember(Name = "computedReferenceAreaM2")]
            public double ComputedReferenceAreaM2 { get; set; }

            [DataMember(Name = "computedReferenceAspectRatio")]
            public double ComputedReferenceAspectRatio { get; set; }

            /// <summary>
            /// Stays 0 unless a canopy result exists with a positive active area.
            /// </summary>
            [DataMember(Name = "computedReferenceProjectedAreaM2")]
            public double ComputedReferenceProjectedAreaM2 { get; set; }

            [DataMember(Name = "computedReferenceProjectedAR")]
            public double ComputedReferenceProjectedAR { get; set; }

            [DataMember(Name = "cellLabels")] public List<CellLabel>? CellLabels { get; set; }

            [DataMember(Name = "columnWidths")] public List<double>? ColumnWidths { get; set; }

            [DataMember(Name = "rowHeights")] public List<double>? RowHeights { get; set; }

            [DataMember(Name = "cellFormats")] public List<CellFormat>? CellFormats { get; set; }
        }

        /// <summary>
        /// Shared store that supplies the Excel-initialized flag, the open workbook and the
        /// calculator result. This class only reads from it.
        /// </summary>
        private readonly ParameterStore wingParameter;

        public WingShapeExporter(ParameterStore wingParameters)
        {
            wingParameter = wingParameters;
        }

        public override void Execute(object? parameter)
        {
            // Without initialized Excel data nothing is exported: the user is warned and the
            // method returns before touching the document.
            if (!wingParameter.ExcelInitialized)
            {
                MessageBox.Show(StringTable2.GetString507(), StringTable2.GetString508(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            // The output path is derived from doc.Path, so a document without a path is refused
            // here rather than failing later.
            if (doc == null || string.IsNullOrEmpty(doc.Path))
            {
                MessageBox.Show(StringTable2.GetString509(), StringTable2.GetString508(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Every sub-object and list is created up front, so the read helpers below can
                // write into them without null checks.
                var spec = new ExportDocument
                {
                    SourceDocument = doc.Name,
                    SourceDocumentPath = doc.Path,
                    ExtractedAtUtc = DateTime.UtcNow.ToString(StringTable2.GetString510()),
                    Curves = new CurveSet(),
                    ExcelData = new WingShapeData(),
                    Warnings = new List<string>()
                };

                // The three single curves are looked up by key, and the two strut curves take
                // index 0 of their families. None of these calls throws on a missing curve. Each
                // returns a CurveData that carries a warning.
                spec.Curves.LeadingEdge = ReadCurve(doc, StringTable2.GetString149(), spec.Warnings);
                spec.Curves.TrailingEdge = ReadCurve(doc, StringTable2.GetString150(), spec.Warnings);
                spec.Curves.MiddleProfile = ReadCurve(doc, StringTable2.GetString151(), spec.Warnings);
                spec.Curves.StrutTop = ReadIndexedCurve(doc, StringTable2.GetString152(), 0, spec.Warnings);
                spec.Curves.StrutBottom = ReadIndexedCurve(doc, StringTable2.GetString153(), 0, spec.Warnings);

                // Worksheet problems are recorded in Warnings rather than thrown, so the file is
                // still written with defaults for anything that couldn't be read.
                ReadExcelData(doc, spec.ExcelData, spec.Warnings);

                // ChangeExtension with null strips the extension, and a suffix from the string
                // table is appended. For example, dir\wing.3dm becomes dir\wing followed by that
                // suffix. WriteAllText overwrites any file already at that path.
                string outPath = Path.ChangeExtension(doc.Path, null) + StringTable2.GetString511();
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(outPath, Serialize(spec), new UTF8Encoding(false));

                RhinoApp.WriteLine(StringTable2.GetString512() + outPath);
                MessageBox.Show(StringTable2.GetString513() + outPath,
                    StringTable2.GetString508(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here, including a failed write. If it
                // happens before WriteAllText, no file is produced.
                MessageBox.Show(StringTable2.GetString514() + ex.Message,
                    StringTable2.GetString508(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies fixed cells of the first worksheet into data. Positions are 1-based (row,
        /// column), so ReadCell(ws, 3, 4) reads D3.
        /// </summary>
        private void ReadExcelData(RhinoDoc doc, WingShapeData data, List<string> warnings)
        {
            // A missing workbook only adds a warning. data then keeps its defaults: zeros, false
            // and null lists.
            var wb = wingParameter.excelMan?.xlWorkbook;
            if (wb == null)
            {
                warnings.Add(StringTable2.GetString515());
                return;
            }

            // Sheet values are read with Value2 (raw cell content) rather than the
            // displayed, culture-dependent text.
            Microsoft.Office.Interop.Excel._Worksheet ws;
            try
            {
                // Excel's Sheets collection is 1-based, so index 1 is the first sheet.
                ws = wb.Sheets[1] as Microsoft.Office.Interop.Excel._Worksheet;
            }
            catch (Exception ex)
            {
                warnings.Add(StringTable2.GetString516() + ex.Message);
                return;
            }

            try
            {
                // Cells
                data.RibSpacings = ReadColumn(ws, 5, 18, 2);
                // Column reads such as (5, 18, 3) cover C5:C18 and yield 14 values. Single-cell
                // reads return 0.0 when blank, non-numeric or unreadable, so a real zero and a
                // missing value look the same in the output.
                data.MiddleDihedral = ReadCell(ws, 3, 3);
                data.DihedralAngles = ReadColumn(ws, 5, 18, 3);
                data.MidDiameter = ReadCell(ws, 3, 4);
                data.EndDiameter = ReadCell(ws, 4, 4);
                data.Diameters = ReadColumn(ws, 5, 18, 4);
                data.MidSowToAngle = ReadCell(ws, 3, 5);
                data.EndSowToAngle = ReadCell(ws, 4, 5);
                data.SowToAngles = ReadColumn(ws, 5, 18, 5);
                data.MidSweepAngle = ReadCell(ws, 3, 6);
                data.EndSweepAngle = ReadCell(ws, 4, 6);
                data.LeTensioningSweepAngles = ReadColumn(ws, 5, 18, 6);
                data.MidDihedralAdjAngle = ReadCell(ws, 3, 7);
                data.EndDihedralAdjAngle = ReadCell(ws, 4, 7);
                data.LeTensioningDihedralAngles = ReadColumn(ws, 5, 18, 7);
                data.MidClosingSeamAngle = ReadCell(ws, 3, 8);
                data.EndClosingSeamAngle = ReadCell(ws, 4, 8);
                data.ClosingSeamPointAngles = ReadColumn(ws, 5, 18, 8);
                // The cast truncates each value toward zero.
                data.SplittingRibs = ReadColumn(ws, 5, 18, 9).Select(d => (int)d).ToList();
                data.LongPanelWidthPercentage = ReadCell(ws, 22, 2);
                data.StrutHandlePositions = ReadColumn(ws, 24, 33, 1);
                data.StrutHandleAngles = ReadColumn(ws, 24, 33, 2);
                data.StrutHandleLengths = ReadColumn(ws, 24, 33, 3);
                data.StrutMarkPointDesignations = ReadTextColumn(ws, 24, 33, 4);
                data.LeHandlePositions = ReadColumn(ws, 37, 46, 1);
                data.LeHandleAngles = ReadColumn(ws, 37, 46, 2);
                data.LeHandleLengths = ReadColumn(ws, 37, 46, 3);
                data.LeMarkPointDesignations = ReadTextColumn(ws, 37, 46, 4);
                // F23:F26 gives four values.
                data.Offsets = ReadColumn(ws, 23, 26, 6);
                data.LeIntersegmentOffset = ReadCell(ws, 24, 8);
                data.LeClosingSeamOffset = ReadCell(ws, 25, 8);
                data.SowToLineOffset = ReadCell(ws, 26, 8);
                data.LeadingEdgeBladderExtension = ReadCell(ws, 27, 8);
                data.LeadingEdgeBladderAllowance = ReadCell(ws, 28, 8);
                data.CanopyCenterOffset = ReadCell(ws, 30, 8);
                data.TrailingEdgeFoldover = ReadCell(ws, 31, 8);
                // Point densities are read as doubles and truncated to int, so 7.9 becomes 7.
                data.LeSowtolinePointDensity = (int)ReadCell(ws, 26, 9);
                data.LeIntersegmentPointDensity = (int)ReadCell(ws, 24, 9);
                data.LeClosingSeamPointDensity = (int)ReadCell(ws, 25, 9);
                data.StrutIntersegmentOffset = ReadCell(ws, 24, 11);
                data.StrutClosingSeamOffset = ReadCell(ws, 25, 11);
                data.LeIntersectionSeamAllowance = ReadCell(ws, 26, 11);
                data.MiddleStrutBladderExtension = ReadCell(ws, 27, 11);
                data.MiddleStrutBladderAllowance = ReadCell(ws, 28, 11);
                data.StrutIntersegmentPointDensity = (int)ReadCell(ws, 24, 12);
                data.StrutClosingSeamPointDensity = (int)ReadCell(ws, 25, 12);
                data.LeIntersectionPointDensity = (int)ReadCell(ws, 26, 12);

                // The mode comes from a document string entry, not the sheet. It is true only when
                // the entry equals one specific string-table value, and a missing entry gives
                // false.
                string continuousLe = doc.Strings.GetValue(StringTable2.GetString128());
                data.ContinuousLeMode = continuousLe == StringTable2.GetString20();
                data.ContinuousLeRibCount = (int)ReadCell(ws, 49, 2);
                data.ContinuousLeFrontSubdividers = ReadColumn(ws, 51, 58, 1);
                data.ContinuousLeBackSubdividers = ReadColumn(ws, 51, 58, 2);
                // This range starts one row earlier than the two subdivider ranges above, so it
                // yields 9 values (rows 50 to 58) against their 8.
                data.MiddleStrutDividerPercentages = ReadColumn(ws, 50, 58, 3);
                data.ContinuousLeResolution = ReadCell(ws, 60, 2);
                data.ContinuousLeMiddleSegmentLength = ReadCell(ws, 61, 2);
                data.StrutTensioningRotation = ReadCell(ws, 48, 5);
                data.TensionedStrutTrimming = ReadCell(ws, 49, 5);
                // Wing shape inputs (column L, rows 3-9).
                data.WingShapeSpan = ReadCell(ws, 3, 12);
                // Every wing shape input reads from column 12 (L), one row each.
                data.WingShapeChord = ReadCell(ws, 4, 12);
                data.WingShapeWingtipPositionPct = ReadCell(ws, 5, 12);
                data.WingShapeWingtipLengthPct = ReadCell(ws, 6, 12);
                data.WingShapeWingtipAngle = ReadCell(ws, 7, 12);
                data.WingShapeCenterSweepAngle = ReadCell(ws, 8, 12);
                // True when the cell holds 1 or more; a blank cell reads as 0 and gives false.
                data.WingShapeDrawGuideFrame = ReadCell(ws, 9, 12) >= 1;

                // Both values are divided by 1000 before use. For example, span 10000 and chord
                // 2000 give 10 and 2, so the area is 20 and the aspect ratio is 5. The positivity
                // check also prevents a division by zero.
                if (data.WingShapeSpan > 0 && data.WingShapeChord > 0)
                {
                    double spanM = data.WingShapeSpan / 1000.0;
                    double chordM = data.WingShapeChord / 1000.0;
                    data.ComputedReferenceAreaM2 = spanM * chordM;
                    data.ComputedReferenceAspectRatio = spanM / chordM;
                }

                // If there is no calculator or no result yet, the projected fields keep their 0
                // defaults.
                App.Caching.CanopyModel? canopy = wingParameter.wingCalculator?.Result;
                if (canopy != null)
                {
                    double activeArea = canopy.ActiveArea();
                    double spanWidth = canopy.SpanWidth();
                    if (activeArea > 0)
                    {
                        data.ComputedReferenceProjectedAreaM2 = activeArea;
                        // Aspect ratio is span squared over area. For example, spanWidth 9 and
                        // activeArea 18 give 81 / 18 = 4.5. The area is stored exactly as
                        // ActiveArea returns it, with no scaling.
                        data.ComputedReferenceProjectedAR = spanWidth * spanWidth / activeArea;
                    }
                }

                // Cell labels of the sheet's text areas; unreadable cells are skipped.
                var labels = new List<CellLabel>();
                // Each entry is {firstRow, firstCol, lastRow, lastCol}, inclusive. Labels are
                // appended in this array order and row by row within each area.
                foreach (int[] r in new[]
                {
                    new[] { 1, 1, 1, 9 }, // A1:I1
                    new[] { 2, 1, 2, 9 }, // A2:I2
                    new[] { 3, 1, 18, 1 }, // A3:A18
                    new[] { 21, 1, 21, 3 }, // A21:C21
                    new[] { 21, 6, 21, 12 }, // F21:L21
                    new[] { 22, 5, 26, 12 }, // E22:L26
                    new[] { 23, 1, 23, 3 }, // A23:C23
                    new[] { 27, 7, 31, 7 }, // G27:G31
                    new[] { 35, 1, 35, 3 }, // A35:C35
                    new[] { 48, 1, 48, 2 }, // A48:B48
                    new[] { 50, 1, 50, 2 }, // A50:B50
                    new[] { 60, 1, 61, 1 } // A60:A61
                })
                {
                    // Unreadable or blank cells are skipped inside ReadCellLabels, so one bad cell
                    // doesn't stop the other areas.
                    ReadCellLabels(ws, r[0], r[1], r[2], r[3], labels);
                }

                // Assigned only after all areas are read. An exception thrown earlier leaves this
                // null.
                data.CellLabels = labels;

                // Column widths for A-L and row heights for rows 1-65.
                var colWidths = new List<double>();
                // Columns 1 to 12 (A to L). Any failure adds 8.43 instead, so the list always has
                // exactly 12 entries in column order.
                for (int c = 1; c <= 12; c++)
                {
                    Range? w = null;
                    try
                    {
                        // The column reference is its letter joined to a string-table value. A
                        // ColumnWidth that isn't a double is recorded as 8.43.
                        w = ws.Range[ColumnLetter(c) + StringTable2.GetString465(), Type.Missing];
                        colWidths.Add(w.ColumnWidth is double cw ? cw : 8.43);
                    }
                    catch
                    {
                        colWidths.Add(8.43);
                    }
                    finally
                    {
                        if (w != null) Marshal.ReleaseComObject(w);
                    }
                }

                data.ColumnWidths = colWidths;

                var rowHeights = new List<double>();
                // Rows 1 to 65. A failure or a non-double RowHeight adds 15.0, so the list always
                // has 65 entries in row order.
                for (int r = 1; r <= 65; r++)
                {
                    Range? rh = null;
                    try
                    {
                        rh = ws.Range[StringTable2.GetString75() + r, Type.Missing];
                        rowHeights.Add(rh.RowHeight is double rhh ? rhh : 15.0);
                    }
                    catch
                    {
                        rowHeights.Add(15.0);
                    }
                    finally
                    {
                        if (rh != null) Marshal.ReleaseComObject(rh);
                    }
                }

                data.RowHeights = rowHeights;

                // Per-cell formatting: background color, number format and borders.
                // Only cells with at least one of these set are recorded; -1 means
                // the background is automatic or unreadable.
                var cellFormats = new List<CellFormat>();
                // Scans the same 65 by 12 block covered by the size lists: 780 cells, each fetched
                // and released on its own.
                for (int r = 1; r <= 65; r++)
                {
                    for (int c = 1; c <= 12; c++)
                    {
                        Range? cell = null;
                        try
                        {
                            cell = (Range)ws.Cells[r, c];
                            // -1 stays unless a non-automatic fill is found.
                            int color = -1;
                            try
                            {
                                // Interior.ColorIndex comes back as either an Int32 or a
                                // Double; -4142 is xlColorIndexAutomatic.
                                object ciRaw = cell.Interior.ColorIndex;
                                // Interior.Color is read only when the color index isn't
                                // automatic. It is cast through double and truncated to int.
                                if (ciRaw is int ci1 && ci1 != -4142)
                                    color = (int)(double)cell.Interior.Color;
                                else if (ciRaw is double cid && (int)cid != -4142)
                                    color = (int)(double)cell.Interior.Color;
                            }
                            catch
                            {
                                /* leave -1 */
                            }

                            // Each edge stays null when it has no line or when reading the Borders
                            // collection fails.
                            BorderStyle? top = null, right = null, bottom = null, left = null;
                            try
                            {
                                var borders = cell.Borders;
                                // -4142 is passed as the no-line sentinel, so an edge whose
                                // LineStyle equals it is returned as null.
                                top = ReadBorder(borders[XlBordersIndex.xlEdgeTop], -4142);
                                right = ReadBorder(borders[XlBordersIndex.xlEdgeRight], -4142);
                                bottom = ReadBorder(borders[XlBordersIndex.xlEdgeBottom], -4142);
                                left = ReadBorder(borders[XlBordersIndex.xlEdgeLeft], -4142);
                                // The Borders collection is released after use. If a read above
                                // throws, this line is skipped.
                                Marshal.ReleaseComObject(borders);
                            }
                            catch
                            {
                                /* leave null */
                            }

                            string? nf = null;
                            try
                            {
                                // A NumberFormat that isn't a string becomes null through the as
                                // cast.
                                nf = cell.NumberFormat as string;
                                // A format equal to this string-table value counts as unset, so it
                                // alone doesn't cause a record.
                                if (nf == StringTable2.GetString519()) nf = null; // skip the default
                            }
                            catch
                            {
                            }

                            // A cell is recorded only if at least one of fill, number format or
                            // edge is set. This keeps the list to cells that differ from the
                            // defaults.
                            if (color != -1 || nf != null || top != null || right != null || bottom != null || left != null)
                                cellFormats.Add(new CellFormat { Row = r, Column = c, Background = color, NumberFormat = nf, BorderTop = top, BorderRight = right, BorderBottom = bottom, BorderLeft = left });
                        }
                        catch
                        {
                            /* keep going */
                        }
                        finally
                        {
                            // Runs for every cell, including ones where a read threw, so no Range
                            // reference is left held in Excel.
                            if (cell != null) Marshal.ReleaseComObject(cell);
                        }
                    }
                }

                data.CellFormats = cellFormats;
            }
            catch (Exception ex1)
            {
                // Fields assigned before the exception keep their values, and later ones keep
                // their defaults. Only the message is kept.
                warnings.Add(StringTable2.GetString520() + ex1.Message);
            }
        }

        /// <summary>
        /// Returns null for an edge with no line or on any read failure. Otherwise it returns the
        /// raw numeric style, weight and color.
        /// </summary>
        private static BorderStyle? ReadBorder(Border b, int linestyleNone)
        {
            try
            {
                object lineStyle = b.LineStyle;
                // Through COM, LineStyle may arrive as int or double. Any other type falls back to
                // the sentinel and so returns null.
                int ls = lineStyle is int v ? v : lineStyle is double vd ? (int)vd : linestyleNone;
                if (ls == linestyleNone) return null;

                object weight = b.Weight;
                // A weight that isn't numeric is recorded as 2, which is xlThin.
                int w = weight is int vw ? vw : weight is double vwd ? (int)vwd : 2;

                int c = 0;
                try
                {
                    // A failed or non-double Color read leaves c at 0 without discarding the rest
                    // of the border.
                    c = (int)(double)b.Color;
                }
                catch
                {
                }

                return new BorderStyle { LineStyle = ls, Weight = w, ColorIndex = c };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the inclusive rectangle from r0,c0 to r1,c1, row by row and left to right, and
        /// appends each non-blank cell's text to sink.
        /// </summary>
        private static void ReadCellLabels(Microsoft.Office.Interop.Excel._Worksheet ws, int r0, int c0, int r1, int c1, List<CellLabel> sink)
        {
            for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                Range? cell = null;
                try
                {
                    cell = (Range)ws.Cells[r, c];
                    object? v = cell.Value2;
                    // continue inside the try still runs the finally block, so blank cells are
                    // released too.
                    if (v == null) continue;
                    // A double is formatted invariantly; a string that only parses as a
                    // number in the current culture is re-formatted invariantly.
                    string? text;
                    // Numeric cells are written with the invariant culture, so 1.5 is stored as
                    // "1.5" on every machine.
                    if (v is double d)
                    {
                        text = d.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        text = v.ToString();
                        // Example under a culture with a comma decimal separator: "1,5" parses as
                        // 1.5 there but fails the invariant parse, so it is stored as "1.5". Text
                        // such as "Span" fails the first parse and is kept unchanged.
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var dCur) &&
                            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var dInv))
                            text = dCur.ToString(CultureInfo.InvariantCulture);
                    }

                    // Whitespace-only results are dropped as well as nulls.
                    if (!string.IsNullOrWhiteSpace(text))
                        sink.Add(new CellLabel { Row = r, Column = c, Text = text });
                }
                catch
                {
                    /* skip unreadable cells */
                }
                finally
                {
                    if (cell != null) Marshal.ReleaseComObject(cell);
                }
            }
        }

        /// <summary>
        /// Returns the cell's number, or 0.0 for blank, non-numeric or unreadable cells. It never
        /// throws.
        /// </summary>
        private static double ReadCell(Microsoft.Office.Interop.Excel._Worksheet ws, int row, int col)
        {
            Microsoft.Office.Interop.Excel.Range? rng = null;
            try
            {
                // For example, row 3 and column 12 give the reference "L3".
                rng = ws.Range[ColumnLetter(col) + row, Type.Missing];
                object? v = rng.Value2;
                if (v is double d) return d;
                if (v is int i) return i;
                // TryParse is given no format provider, so text is parsed with the current
                // culture.
                if (v != null && double.TryParse(v.ToString(), out var dbl)) return dbl;
                return 0.0;
            }
            catch
            {
                return 0.0;
            }
            finally
            {
                if (rng != null) Marshal.ReleaseComObject(rng);
            }
        }

        /// <summary>
        /// Reads one column from row0 to row1 inclusive. Each row becomes one list entry, with 0.0
        /// for a cell that isn't numeric, so positions line up with rows. An exception yields an
        /// empty list.
        /// </summary>
        private static List<double> ReadColumn(Microsoft.Office.Interop.Excel._Worksheet ws, int row0, int row1, int col)
        {
            var list = new List<double>();
            Microsoft.Office.Interop.Excel.Range? r = null;
            try
            {
                // The reference joins start and end cells, such as column 2 with rows 5 and 18
                // giving B5 and B18 around a string-table separator.
                r = ws.Range[
                    ColumnLetter(col) + row0 + StringTable2.GetString523() + ColumnLetter(col) + row1, Type.Missing];
                object? v = r.Value2;

                // For a multi-cell range Value2 is a 1-based object[,], so the loop runs from 1
                // and reads column index 1.
                if (v is object[,] arr)
                {
                    for (int i = 1; i <= arr.GetLength(0); i++)
                    {
                        object? cell = arr[i, 1];
                        if (cell is double d) list.Add(d);
                        else if (cell is int n) list.Add(n);
                        else if (cell != null && double.TryParse(cell.ToString(), out var p)) list.Add(p);
                        else list.Add(0.0);
                    }
                }
                else if (v is double scalar)
                {
                    list.Add(scalar);
                }
                else if (v != null && double.TryParse(v.ToString(), out var parsed))
                {
                    list.Add(parsed);
                }
                else
                {
                    list.Add(0.0);
                }
            }
            catch
            {
                /* empty */
            }
            finally
            {
                if (r != null) Marshal.ReleaseComObject(r);
            }

            return list;
        }

        /// <summary>Text variant of <see cref="ReadColumn" />. Blank cells keep their
        /// index in the list.</summary>
        private static List<string> ReadTextColumn(Microsoft.Office.Interop.Excel._Worksheet ws, int row0, int row1, int col)
        {
            // Reads the column range the same way as ReadColumn. Each blank cell becomes the
            // string-table value used for blanks, so the list has one entry per row.
            var list = new List<string>();
            Microsoft.Office.Interop.Excel.Range? r = null;
            try
            {
                r = ws.Range[
                    ColumnLetter(col) + row0 + StringTable2.GetString523() + ColumnLetter(col) + row1, Type.Missing];
                object? v = r.Value2;

                if (v is object[,] arr)
                {
                    for (int i = 1; i <= arr.GetLength(0); i++)
                        list.Add(arr[i, 1]?.ToString() ?? StringTable2.GetString102());
                }
                else
                {
                    list.Add(v?.ToString() ?? StringTable2.GetString102());
                }
            }
            catch
            {
                /* empty */
            }
            finally
            {
                if (r != null) Marshal.ReleaseComObject(r);
            }

            return list;
        }

        /// <summary>Convert a 1-based column number to its A-style label (1 -&gt; A, 26 -&gt; Z, 27 -&gt; AA).</summary>
        private static string ColumnLetter(int col)
        {
            // Letters are added in front of this starting label.
            string label = StringTable2.GetString102();
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                label = (char)('A' + rem) + label;
                // Subtracting rem before dividing gives 1-based digits with no zero. For example,
                // 28 gives rem 1 ('B') and then col 1, which gives rem 0 ('A'), so B and then A go
                // in front of the label.
                col = (col - rem) / 26;
            }

            return label;
        }

        /// <summary>
        /// Returns a flattened curve, or a CurveData with a Warning. The shared warnings list is
        /// extended only when no stored value is found at all.
        /// </summary>
        private CurveData ReadCurve(RhinoDoc doc, string key, List<string> warnings)
        {
            string? value = doc.Strings.GetValue(key);
            // Falls back to a lookup in a string-table section when the plain entry is empty or
            // equals one specific string-table value.
            if (string.IsNullOrEmpty(value) || value == StringTable2.GetString417())
                value = doc.Strings.GetValue(StringTable2.GetString524(), key);

            if (string.IsNullOrEmpty(value))
            {
                warnings.Add(StringTable2.GetString525() + key + StringTable2.GetString526());
                return new CurveData { Id = key, Warning = StringTable2.GetString527() };
            }

            Guid id;
            // A stored value that isn't a Guid is kept as CurveGuid with a warning, so the raw
            // text shows up in the output.
            if (!Guid.TryParse(value, out id))
            {
                return new CurveData { Id = key, CurveGuid = value, Warning = StringTable2.GetString528() };
            }

            // The Guid may name an object no longer in the document. That case is reported but not
            // thrown.
            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj == null)
            {
                return new CurveData { Id = key, CurveGuid = id.ToString(), Warning = StringTable2.GetString529() };
            }

            // The object exists but isn't a curve, for example a surface.
            var curve = obj.Geometry as Curve;
            if (curve == null)
            {
                return new CurveData { Id = key, CurveGuid = id.ToString(), Warning = StringTable2.GetString530() };
            }

            return FlattenCurve(key, id.ToString(), curve);
        }

        /// <summary>
        /// Looks the curve up by family and index in this order: a section entry for the composite
        /// key, a plain entry for the composite key, then the family section with a prefixed index.
        /// Only if all three are empty does it scan the family's ids.
        /// </summary>
        private CurveData ReadIndexedCurve(RhinoDoc doc, string family, int index, List<string> warnings)
        {
            string compositeKey = family + StringTable2.GetString531() + index;
            string? value = doc.Strings.GetValue(StringTable2.GetString524(), compositeKey);
            if (string.IsNullOrEmpty(value)) value = doc.Strings.GetValue(compositeKey);
            // The third lookup reads the family section with a string-table prefix and the index
            // as the key.
            if (string.IsNullOrEmpty(value)) value = doc.Strings.GetValue(family, StringTable2.GetString651() + index); // as the strut selection keeps them (SaveGuidsToStrings)

            if (string.IsNullOrEmpty(value))
            {
                // Uses the index-th id found by CollectFamilyCurveIds. If that object is missing
                // or not a curve, control falls through to the warning below.
                var fromDoc = CollectFamilyCurveIds(doc, family);
                if (fromDoc.Count > index)
                {
                    RhinoObject? objFallback = doc.Objects.FindId(fromDoc[index]);
                    if (objFallback?.Geometry is Curve fallback)
                        return FlattenCurve(compositeKey, fromDoc[index].ToString(), fallback);
                }

                warnings.Add(StringTable2.GetString532() + compositeKey + StringTable2.GetString533());
                return new CurveData { Id = compositeKey, Warning = StringTable2.GetString527() };
            }

            Guid id;
            if (!Guid.TryParse(value, out id))
            {
                return new CurveData { Id = compositeKey, CurveGuid = value, Warning = StringTable2.GetString528() };
            }

            RhinoObject? obj = doc.Objects.FindId(id);
            if (obj?.Geometry is Curve curve0)
                return FlattenCurve(compositeKey, id.ToString(), curve0);

            return new CurveData { Id = compositeKey, CurveGuid = id.ToString(), Warning = StringTable2.GetString529() };
        }

        /// <summary>
        /// Gathers family ids for indices 0 to 19 and stops at the first index with no stored
        /// value. If 0 and 2 exist but 1 doesn't, only id 0 is returned. Values that aren't Guids
        /// are skipped, so a list position can differ from its key index.
        /// </summary>
        private List<Guid> CollectFamilyCurveIds(RhinoDoc doc, string family)
        {
            var ids = new List<Guid>();
            for (int i = 0; i < 20; i++)
            {
                string compositeKey = family + StringTable2.GetString531() + i;
                string? value = doc.Strings.GetValue(StringTable2.GetString524(), compositeKey);
                if (string.IsNullOrEmpty(value)) value = doc.Strings.GetValue(compositeKey);
                if (string.IsNullOrEmpty(value)) break;

                if (Guid.TryParse(value, out var id)) ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Converts the curve to NURBS and records its degree, its control points in order, and
        /// evenly spread points evaluated on it.
        /// </summary>
        private CurveData FlattenCurve(string key, string guid, Curve curve)
        {
            // ToNurbsCurve can return null. That curve is then reported with a warning instead of
            // points.
            NurbsCurve? nc = curve.ToNurbsCurve();
            if (nc == null)
            {
                return new CurveData { Id = key, CurveGuid = guid, Warning = StringTable2.GetString534() };
            }

            var controls = new List<ControlPoint2>();
            for (int i = 0; i < nc.Points.Count; i++)
            {
                Point3d p = nc.Points[i].Location;
                controls.Add(new ControlPoint2 { X = p.X, Y = p.Y, Z = p.Z });
            }

            // At least 12 samples, so the divisor below is at least 11 and never zero. A 20-point
            // curve gets 20 samples.
            int samples = Math.Max(nc.Points.Count, 12);
            var evaluated = new List<ControlPoint2>();
            for (int i = 0; i < samples; i++)
            {
                // t runs from 0 to 1 inclusive, for example 0, 1/11, …, 1 with 12 samples.
                // ParameterAt maps it into the curve's domain, so t = 0.5 on a [0, 10] domain
                // gives 5. Even steps in parameter need not be even in length along the curve.
                double t = (double)i / (samples - 1);
                double pt = nc.Domain.ParameterAt(t);
                Point3d p = nc.PointAt(pt);
                evaluated.Add(new ControlPoint2 { X = p.X, Y = p.Y, Z = p.Z });
            }

            return new CurveData
            {
                Id = key,
                CurveGuid = guid,
                Degree = nc.Degree,
                ControlPointCount = controls.Count,
                ControlPoints = controls,
                SampledPoints = evaluated
            };
        }

        /// <summary>
        /// Writes the whole object graph with DataContractJsonSerializer, using the DataMember
        /// names.
        /// </summary>
        private static string Serialize(ExportDocument obj)
        {
            var settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };
            var ser = new DataContractJsonSerializer(typeof(ExportDocument), settings);
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                // The serializer writes UTF-8 bytes into the stream. They are decoded back to a
                // string here and encoded again by File.WriteAllText in Execute.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
