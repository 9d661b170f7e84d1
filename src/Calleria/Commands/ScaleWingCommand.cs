/*
 * Scales a wing layout in the active Rhino document by values the user enters in a tuning dialog,
 * then writes the new dimensions back to the Excel workbook. Execute checks the shared store for
 * Excel, wing results and a primary curve, and seeds the dialog with the model's span and a
 * derived width. It then turns the dialog's values into X and Y/Z scale factors and applies them
 * to the stored bounding objects and twist curves inside one undo record. After that it writes
 * rounded millimetre values to cells L3 and L4 and asks the store to recompute. The dialog can
 * also run a callback that writes station angles to column E as a separate undoable step.
 */
using Calleria.UI.Commands;
using Calleria.UI.Stores;
using Rhino.Geometry;
using Rhino;
using System.Collections.Generic;
using System;
using Eto.Forms;
using Rhino.UI;
using Calleria.Localization;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Calleria.Core.Curves;
using App.Resources;
using App.Caching;
using App.Surfaces;

namespace Canopy
{
    public class ScaleWingCommand : CommandBase
    {
        /// <summary>
        /// Shared with the rest of the UI: it supplies the Excel handles, the wing calculator, the
        /// selected curves and the recompute entry point.
        /// </summary>
        private readonly ParameterStore _store;

        public ScaleWingCommand(ParameterStore store)
        {
            _store = store;
        }

        public override void Execute(object? parameter)
        {
            // Each guard shows a message and returns before anything is changed, so a failed
            // precondition leaves the document and the workbook untouched.
            if (!_store.ExcelInitialized)
            {
                Rhino.UI.Dialogs.ShowMessage(UiStrings.ExcelNotInitialized, UiStrings.ScaleErrorTitle);
                return;
            }

            CanopyModel2? calculator = _store.wingCalculator;
            if (calculator?.Result == null)
            {
                Rhino.UI.Dialogs.ShowMessage(UiStrings.NoWingData, UiStrings.ScaleErrorTitle);
                return;
            }

            CurvePageCache? selection = _store.selectedCurves;
            if (selection?.PrimaryCurve is not Curve selectedCurve)
            {
                Rhino.UI.Dialogs.ShowMessage(UiStrings.PrimaryCurveUnavailable, UiStrings.ScaleErrorTitle);
                return;
            }

            // EXCEL LOGIC: Height = Span (x), Width = Height (y)
            double excelHeight = calculator.Result.Span(); // x
            double excelWidth = calculator.Result.Height(); // y

            // Rejecting zero here also keeps the division on the next lines from dividing by zero.
            if (excelWidth <= 0.0 || excelHeight <= 0.0)
            {
                Rhino.UI.Dialogs.ShowMessage(UiStrings.ScaleMissingData, UiStrings.ScaleErrorTitle);
                return;
            }

            // For example, width 2 and height 4 give 2 * 2 / 4 = 1, and that value, not the raw
            // width, is what the dialog starts from.
            double invertedWidth = excelWidth * excelWidth / excelHeight; // = Height * Height / Length
            
            // Show Input Dialog
            Func<List<double>>? calculateCsVariables = CreateCsSummaryCallback(calculator);
            TuningDialog dialog = new(excelHeight, invertedWidth, calculateCsVariables);
            dialog.ShowModal(RhinoEtoApp.MainWindow);

            // Cancelling the dialog leaves everything unchanged, apart from anything the callback
            // may already have written.
            if (!dialog.GetApplied())
            {
                return;
            }

            double userInputHeight = dialog.GetFirstValue();
            double userInputWidth = dialog.GetSecondValue();

            // The user's values are passed with the values the dialog was seeded with, and two
            // factors come back: one for X and one shared by Y and Z.
            WingMath.ComputeScaleFactors(
                userInputHeight, userInputWidth,
                excelHeight, invertedWidth,
                out double scaleX, out double scaleY_Z);

            // The scale is anchored at the primary curve's endpoint with the larger X, so that
            // point stays fixed.
            Point3d scaleAnchor = NormalizeStart(selectedCurve);
            Transform scaleXY = Transform.Identity;
            scaleXY.M00 = scaleX;
            scaleXY.M11 = scaleY_Z;
            scaleXY.M22 = scaleY_Z;

            Transform translateToOrigin = Transform.Translation(-scaleAnchor.X, -scaleAnchor.Y, -scaleAnchor.Z);
            Transform translateBack = Transform.Translation(scaleAnchor.X, scaleAnchor.Y, scaleAnchor.Z);
            // Rhino applies the right-hand factor first, so a point is moved to the origin,
            // scaled, then moved back. With anchor (10,0,0) and scaleX 2, the point (12,0,0)
            // becomes (2,0,0), then (4,0,0), then (14,0,0).
            Transform transform = translateBack * scaleXY * translateToOrigin;

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            // Also scale the embedded twist curves
            Transform twistTransform = ComputeTwistZScaleProportional(calculator, selection, scaleY_Z);

            // Grouping every transform in one record lets a single undo revert the whole scale.
            // The finally block closes the record even if a transform throws.
            uint undoRecord = doc.BeginUndoRecord(UiStrings.CommandResetBounding);
            try
            {
                // Each stored bounding object is transformed only when its id is set. The true
                // argument tells Rhino to replace the object in place.
                if (selection.BoundingBox != Guid.Empty)
                {
                    doc.Objects.Transform(selection.BoundingBox, transform, true);
                }

                if (selection.BoundingRect != Guid.Empty)
                {
                    doc.Objects.Transform(selection.BoundingRect, transform, true);
                }

                if (selection.Diagonal != Guid.Empty)
                {
                    doc.Objects.Transform(selection.Diagonal, transform, true);
                }

                // Apply scaling to twist curves proportional to distance between twist pivot and trailing edge
                if (!twistTransform.Equals(Transform.Identity))
                {
                    ApplyTwistScalingToObjects(doc, twistTransform);
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }

            // Fresh workbook values are used when they are positive. Otherwise the millimetre
            // values are derived from the model dimensions read earlier.
            ChannelData? freshData = _store.GetFreshWingData();
            double excelHalfHeightMm = freshData != null && freshData.Left() > 0.0 ? freshData.Left() : excelWidth * 1000.0 / 2.0;
            double excelWidthMm = freshData != null && freshData.Right() > 0.0 ? freshData.Right() : excelHeight / excelWidth * 1000.0;

            // The values are rounded to whole millimetres. For example, 500 mm scaled by 1.2 gives
            // 600.
            double newHalfHeightMm = Math.Round(excelHalfHeightMm * scaleX, 0);
            double newWidthMm = Math.Round(excelWidthMm * scaleY_Z, 0);

            UpdateExcelWingData(newHalfHeightMm, newWidthMm);

            // The stored bounding ids are cleared only after the Excel write, once the transformed
            // objects have been used for this run.
            _store.selectedCurves.ClearBoundingBoxGuids();

            // Recompute CS with new bounding box
            _ = _store.RecomputeWing(forceCsRecalc: false);
        }

        private static Point3d NormalizeStart(Curve curve)
        {
            // On a tie in X, the start point wins.
            return curve.PointAtStart.X >= curve.PointAtEnd.X
                ? curve.PointAtStart
                : curve.PointAtEnd;
        }

        /// <summary>
        /// Computes the X-scaling transform for twist curves about the twist pivot, proportional to the distance between the pivot and the trailing edge.
        /// </summary>
        private static Transform ComputeTwistZScaleProportional(CanopyModel2 calculator, CurvePageCache? selection, double newScaleZ)
        {
            // Any missing wing data or curve gives the identity, which the caller reads as "no
            // twist scaling".
            SectionModel? updatedWing = calculator.Result?.GetUpdatedWingData();
            if (updatedWing == null || updatedWing.TopCurve == null || updatedWing.BottomCurve == null)
            {
                return Transform.Identity;
            }

            double rootGridY = updatedWing.Height;
            Curve gridLineHostCopy = updatedWing.BottomCurve.DuplicateCurve();
            // The grid line is a copy of the bottom curve shifted down by the wing height in Y.
            // The original curve is not moved.
            gridLineHostCopy.Translate(0.0, -rootGridY, 0.0);

            // Get Real Trailing Edge X
            double trailingEdgeX = Math.Max(updatedWing.TopCurve.PointAtStart.X, updatedWing.TopCurve.PointAtEnd.X);

            // Collect all twist curves
            List<Curve> allCurves = [];
            // The twist curves of all five groups are pooled. Null entries in the outer polyline
            // groups are skipped one by one.
            if (selection?.InnerTwistHigh != null) { allCurves.AddRange(selection.InnerTwistHigh); }
            if (selection?.InnerTwistLow != null) { allCurves.AddRange(selection.InnerTwistLow); }
            if (selection?.OuterTwistHighCurves != null)
            {
                foreach (PolylineCurve? curve in selection.OuterTwistHighCurves)
                {
                    if (curve != null)
                    {
                        allCurves.Add(curve);
                    }
                }
            }
            if (selection?.OuterTwistLowCurves != null)
            {
                foreach (PolylineCurve? curve in selection.OuterTwistLowCurves)
                {
                    if (curve != null)
                    {
                        allCurves.Add(curve);
                    }
                }
            }
            if (selection?.CenterTwist != null) { allCurves.AddRange(selection.CenterTwist); }

            if (allCurves.Count == 0)
            {
                return Transform.Identity;
            }

            // Use existing algorithm to find twist pivot
            Point3d twistPivot = FindTwistPivotInternal(allCurves, gridLineHostCopy);
            if (twistPivot == Point3d.Unset)
            {
                return Transform.Identity;
            }

            // New distance: proportional based on span change
            double newTrailingEdgeX = twistPivot.X + (trailingEdgeX - twistPivot.X) * newScaleZ;

            double oldDistance = trailingEdgeX - twistPivot.X;  // old trailing edge - twist pivot X

            if (Math.Abs(oldDistance) < 1e-6)
            {
                return Transform.Identity;
            }

            // This ratio reduces to newScaleZ. For example, pivot X 2, trailing edge X 10 and
            // factor 1.5 give a new edge at 14, and 12 / 8 = 1.5.
            double proportionalScale = (newTrailingEdgeX - twistPivot.X) / oldDistance;

            Transform translatePivotToOrigin = Transform.Translation(-twistPivot.X, -twistPivot.Y, -twistPivot.Z);
            Transform translateBack = Transform.Translation(twistPivot.X, twistPivot.Y, twistPivot.Z);
            Transform xScale = Transform.Identity;
            // Only X is scaled about the pivot, so Y and Z of the twist curves are kept.
            xScale.M00 = proportionalScale;

            return translateBack * xScale * translatePivotToOrigin;
        }

        /// <summary>
        /// Internal helper to find twist pivot point.
        /// </summary>
        private static Point3d FindTwistPivotInternal(List<Curve> allCurves, Curve gridLineHost)
        {
            // This sorts the caller's list in place by midpoint X, so the leftmost curve is tested
            // first.
            allCurves.Sort((a, b) => a.PointAtNormalizedLength(0.5).X.CompareTo(b.PointAtNormalizedLength(0.5).X));

            foreach (Curve? curve in allCurves)
            {
                if (curve != null)
                {
                    // Both the intersection and the overlap tolerance are 0.5. The first hit of
                    // the first intersecting curve wins, and PointA lies on the twist curve.
                    Rhino.Geometry.Intersect.CurveIntersections? intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(
                        curve, gridLineHost, 0.5, 0.5);
                    if (intersections != null && intersections.Count > 0)
                    {
                        return intersections[0].PointA;
                    }
                }
            }

            // Unset tells the caller that no twist curve meets the grid line.
            return Point3d.Unset;
        }

        /// <summary>
        /// Applies the twist scaling transform to all twist curve objects in the document.
        /// </summary>
        private void ApplyTwistScalingToObjects(RhinoDoc doc, Transform transform)
        {
            CurvePageCache selection = _store.selectedCurves;

            // Transform twist curves
            string[] allTwistIds =
            [
                selection.InnerTwistHighIds,
                selection.OuterTwistHighIds,
                selection.InnerTwistLowIds,
                selection.OuterTwistLowIds,
                selection.CenterTwistIds
            ];

            foreach (string twistIds in allTwistIds)
            {
                foreach (Guid guid in selection.ParseGuids(twistIds))
                {
                    if (guid != Guid.Empty)
                    {
                        _ = doc.Objects.Transform(guid, transform, true);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the new half-height and width values to Excel L3 and L4.
        /// </summary>
        private void UpdateExcelWingData(double halfHeightMm, double widthMm)
        {
            Excel._Worksheet? worksheet = null;
            try
            {
                // When the store already has a workbook open, its first sheet is used directly.
                Excel.Workbook? workbook = _store.excelMan?.xlWorkbook;
                if (workbook != null)
                {
                    worksheet = workbook.Sheets[1] as Excel._Worksheet;
                }
                else
                {
                    // Headless: open workbook off-screen
                    RhinoDoc? doc = RhinoDoc.ActiveDoc;
                    if (doc == null || string.IsNullOrEmpty(doc.Path))
                    {
                        return;
                    }

                    // Without an open workbook, this looks for a file next to the Rhino document
                    // with the document's base name and the default workbook extension. That file
                    // is opened through the existing Excel application, and each missing piece
                    // ends the method quietly.
                    string xlsxPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(doc.Path)!,
                        System.IO.Path.GetFileNameWithoutExtension(doc.Name) + DomainConstants.DefaultWorkbookExtension);
                    if (!System.IO.File.Exists(xlsxPath))
                    {
                        return;
                    }

                    Excel.Application? app = _store.excelMan?.xlApp;
                    if (app == null)
                    {
                        return;
                    }

                    workbook = app.Workbooks.Open(xlsxPath);
                    worksheet = workbook.Sheets[1] as Excel._Worksheet;
                }

                Excel.Range? cellL3 = null;
                Excel.Range? cellL4 = null;
                try
                {
                    // Worksheet cells are 1-based, so [3, 12] is L3 (half height) and [4, 12] is
                    // L4 (width).
                    cellL3 = (Excel.Range)worksheet.Cells[3, 12];
                    cellL4 = (Excel.Range)worksheet.Cells[4, 12];
                    cellL3.Value2 = halfHeightMm;
                    cellL4.Value2 = widthMm;

                    // Force calculation
                    worksheet.Parent.Calculate();
                }
                finally
                {
                    // Cell ranges are COM references. They are released in the inner finally so
                    // they do not stay alive in Excel when the write fails.
                    if (cellL3 != null)
                    {
                        _ = Marshal.ReleaseComObject(cellL3);
                    }

                    if (cellL4 != null)
                    {
                        _ = Marshal.ReleaseComObject(cellL4);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged to the command line. The geometry has already been
                // transformed and is not rolled back.
                RhinoApp.WriteLine($"[ScaleBounding] Failed to update Excel: {ex.Message}");
            }
            finally
            {
                if (worksheet != null)
                {
                    _ = Marshal.ReleaseComObject(worksheet);
                }
            }
        }

        private Func<List<double>>? CreateCsSummaryCallback(CanopyModel2 calculator)
        {
            WingBuilder? coordinateSystems = calculator.Result?.coordinateSystems;
            Curve? gridLineHost = calculator.Result?.GridLineHost;
            List<Point3d>? spanwiseCoordinateValues = calculator.Result?.SpanwiseCoordinateValues;

            if (coordinateSystems == null || gridLineHost == null || spanwiseCoordinateValues == null || spanwiseCoordinateValues.Count == 0)
            {
                return null;
            }

            // The station list is copied so the callback works on the points as they were when the
            // dialog opened.
            List<Point3d> stationPoints = new(spanwiseCoordinateValues);
            return () =>
            {
                // Each call computes the angles anew. A non-empty result is written and made
                // undoable, and the summary is returned either way.
                List<double> summary = new StationAngles(gridLineHost, coordinateSystems, stationPoints).ComputeAngles();
                if (summary.Count > 0)
                {
                    ApplyCsSummary(summary);
                }
                return summary;
            };
        }

        /// <summary>
        /// Writes the CS summary values to Excel as an undoable step and recomputes the wing.
        /// </summary>
        private void ApplyCsSummary(List<double> cs)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            ChannelData? freshData = _store.GetFreshWingData();
            if (freshData == null)
            {
                return;
            }

            // The current values are captured before writing, so undo can restore them. The count
            // matches the new summary.
            List<double> previousValues = CaptureCsSummary(freshData, cs.Count);
            uint undoRecord = doc.BeginUndoRecord(StringTable2.GetString542());
            try
            {
                UpdateExcelCsSummary(cs);
                UndoState state = new()
                {
                    BeforeValues = previousValues,
                    AfterValues = cs,
                    Owner = this
                };
                // Rhino keeps the state object and passes it back through the tag on undo and
                // redo. The recompute runs inside the same record.
                doc.AddCustomUndoEvent(StringTable2.GetString543(), OnCsSummaryUndo, state);
                _ = _store.RecomputeWing(forceCsRecalc: false);
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// This is static, so it reaches the command through the Owner field in the state. It
        /// writes the after values on redo and the before values on undo.
        /// </summary>
        private static void OnCsSummaryUndo(object? sender, Rhino.Commands.CustomUndoEventArgs e)
        {
            if (e.Tag is not UndoState state)
            {
                return;
            }

            List<double> values = e.CreatedByRedo ? state.AfterValues : state.BeforeValues;
            try
            {
                state.Owner.UpdateExcelCsSummary(values);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(StringTable2.GetString544() + ex.Message);
            }
        }

        /// <summary>
        /// Builds the current CS summary in the same layout as the computed one: root, spanwise values, tip.
        /// </summary>
        private static List<double> CaptureCsSummary(ChannelData data, int count)
        {
            // The order is root, the spanwise values, then tip. For a count of 4 that gives
            // [Ends[0], Ends[1], Ends[2], EndValue]. A missing entry becomes 0, and a count of 1
            // keeps only Ends[0].
            List<double> values = new(count);
            List<double> ends = data.Ends;
            for (int i = 0; i < count; i++)
            {
                if (i == 0)
                {
                    values.Add(ends != null && ends.Count > 0 ? ends[0] : 0.0);
                }
                else if (i == count - 1)
                {
                    values.Add(data.EndValue);
                }
                else
                {
                    values.Add(ends != null && i < ends.Count ? ends[i] : 0.0);
                }
            }
            return values;
        }

        /// <summary>
        /// Writes the CS summary values to Excel column E.
        /// Row 3 = cs[0] (root), Row 4 = last value (tip), Rows 5-18 = cs[1]..cs[count-2].
        /// </summary>
        private void UpdateExcelCsSummary(List<double> cs)
        {
            Excel._Worksheet? worksheet = null;
            try
            {
                Excel.Workbook? workbook = _store.excelMan?.xlWorkbook;
                // Unlike the wing-data write, this returns when no workbook is open and does not
                // open one from disk.
                if (workbook == null)
                {
                    return;
                }

                worksheet = workbook.Sheets[1] as Excel._Worksheet;
                if (worksheet == null)
                {
                    return;
                }

                int count = cs.Count;
                Excel.Range? range = null;
                try
                {
                    // Root → E3
                    if (count > 0)
                    {
                        range = (Excel.Range)worksheet.Cells[3, 5];
                        // Values are rounded to two decimals before they are written.
                        range.Value2 = Math.Round(cs[0], 2);
                        // Each range is released and set to null right after use, so the finally
                        // block only releases a range left over from a failed write.
                        _ = Marshal.ReleaseComObject(range);
                        range = null;
                    }

                    // Tip → E4
                    if (count > 1)
                    {
                        range = (Excel.Range)worksheet.Cells[4, 5];
                        range.Value2 = Math.Round(cs[count - 1], 2);
                        _ = Marshal.ReleaseComObject(range);
                        range = null;
                    }

                    // Spanwise → E5..E18
                    for (int i = 1; i < count - 1; i++)
                    {
                        // At most 14 spanwise values fit in E5 to E18, and any further ones are
                        // dropped. For example, a count of 5 writes cs[1] to cs[3] to E5 to E7.
                        int row = 5 + (i - 1);
                        if (row > 18)
                        {
                            break;
                        }

                        range = (Excel.Range)worksheet.Cells[row, 5];
                        range.Value2 = Math.Round(cs[i], 2);
                        _ = Marshal.ReleaseComObject(range);
                        range = null;
                    }

                    worksheet.Parent.Calculate();
                }
                finally
                {
                    if (range != null)
                    {
                        _ = Marshal.ReleaseComObject(range);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[ScaleBounding] Failed to update Excel CS summary: {ex.Message}");
            }
            finally
            {
                if (worksheet != null)
                {
                    _ = Marshal.ReleaseComObject(worksheet);
                }
            }
        }

        /// <summary>
        /// These fields are set by the object initializer in ApplyCsSummary. BeforeValues and
        /// AfterValues hold the same layout, so either can be written back.
        /// </summary>
        private sealed class UndoState
        {
            public List<double> BeforeValues = null!;
            public List<double> AfterValues = null!;
            public ScaleWingCommand Owner = null!;
        }
    }
}
