/*
 * Keeps an Excel workbook alongside the active Rhino document and reads its sail and canopy
 * parameters into a Canopy.ChannelData. A solve derives the workbook path from the document path
 * and copies a template there when no workbook exists. It then attaches to an Excel found through
 * the running object table, or starts one, and reads the file. Layout helpers bring older sheets
 * to the current cell layout in a fixed order, and _fastParamRead pulls every parameter from fixed
 * addresses, turning missing cells into zeros or empty strings. The attached application, workbook
 * and worksheet live in fields shared by these methods; saveExcel saves and relocates the
 * workbook, while the close methods release it, quit Excel under set rules and clear the attach
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using System.Timers;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Office.Interop.Excel;
using Rhino.Geometry;
using Excel = Microsoft.Office.Interop.Excel;
using Rhino.UI.Controls;

namespace Calleria.ExcelMan
{
    public partial class ExcelManager
    {
        /// <summary>
        /// Set by FindOrCreateAssociatedWorkbook on each solve; true only when a workbook sits at
        /// workbookPath after the lookup or the template copy.
        /// </summary>
        bool AssociatedWorkbookExists;
        /// <summary>
        /// Full path of the workbook beside the active document, rebuilt by FindWorkbookPath and
        /// pointed at the copy by saveExcel; empty when the document has no name or path.
        /// </summary>
        String workbookPath = "";

        /// <summary>
        /// Attached Excel instance, set by FindExcelApplication while ExcelAttached is false and
        /// released and nulled by the close methods.
        /// </summary>
        public Excel.Application xlApp;
        /// <summary>
        /// Workbook opened by saveExcel when it attaches, saved on each document save, and released
        /// and nulled by saveExcel for a new file name and by both close methods.
        /// </summary>
        public Excel.Workbook xlWorkbook;
        /// <summary>
        /// Static, so every ExcelManager shares one worksheet reference; WriteFileNameIntoWorkbook
        /// and WriteWingShapeToExcel write nothing while it is unset.
        /// </summary>
        static Excel._Worksheet xlWorksheet;
        static Excel.Range xlRange;
        /// <summary>
        /// Guards against attaching twice: getSailParameters and saveExcel look Excel up only while
        /// this is false, and both close methods reset it.
        /// </summary>
        private static bool ExcelAttached = false;
        /// <summary>
        /// True only when FindExcelApplication or FindExcelFromBackground started Excel itself; the
        /// close methods then quit it without checking for other workbooks, and CloseExcel may kill
        /// its process.
        /// </summary>
        private static bool WeCreatedExcel = false;
        /// <summary>
        /// Process id of the Excel started here, or 0 when none is tracked or the new instance had
        /// no window handle; CloseExcel uses it to kill a process that did not exit.
        /// </summary>
        private static int ExcelProcessId = 0;

        private List<Double> SailParameters = new List<Double>();

        /// <summary>
        /// Static and shared by all instances; each constructor call puts a new timer in this
        /// field, wired to that instance's handler.
        /// </summary>
        static public System.Timers.Timer debounceTimer;
        static public bool debounceTimerRunning = false;
        public static bool DocumentCloserRegistered = false;
        /// <summary>
        /// Serializes the stop-and-reset of the timer state in OnDebounceTimerElapsed.
        /// </summary>
        private static readonly object timerLock = new object();

        

        /// <summary>
        /// Creates a one-shot debounce timer; it does nothing until something starts it, and each
        /// start leads to one solve after the interval.
        /// </summary>
        public ExcelManager()
        {
            debounceTimer = new System.Timers.Timer();
            debounceTimer.Interval = 500; // Set the initial interval to 500 milliseconds (adjust as needed).
            // With AutoReset off, the timer raises Elapsed once per Start and then stays stopped
            // until it is started again.
            debounceTimer.AutoReset = false;
            debounceTimer.Elapsed += OnDebounceTimerElapsed;


        }


        /// <summary>
        /// Win32 call that writes the id of the process owning a window; GetExcelProcessId passes
        /// it the Excel main window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);


     
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no synchronizing object
        /// is set, so this handler and the solve it schedules run off the Rhino UI thread.
        /// </summary>
        private void OnDebounceTimerElapsed(object sender, ElapsedEventArgs e)
        {

            // The timer and its running flag are reset before the solve starts, so a Start issued
            // during the solve begins a fresh wait.
            lock (timerLock)
            {
                debounceTimer.Stop();
                debounceTimer.Enabled = false;
                debounceTimerRunning = false;
            }

            // Use Task.Delay to add a delay before updating the object

            Task.Delay(15).ContinueWith(task =>
            {
                // The three outputs are not used after the call.
                string test;
                bool test2;
                Canopy.ChannelData outSolutionData;

                // testBook.xlsx is a relative path, so File.Exists and File.Copy in
                // FindOrCreateAssociatedWorkbook resolve it against the current directory; when no
                // such file exists there, no template is copied.
                SolveInstance("testBook.xlsx", out test, out test2, out outSolutionData);
            });

        }



        /// <summary>
        /// Runs one solve: reads the parameters of the workbook tied to the active document, using
        /// inPath as a template when that workbook is missing, and reports whether the workbook
        /// exists and where. sortedWingData is null when getSailParameters skips a document that is
        /// still initializing or opening.
        /// </summary>
        public void SolveInstance(string inPath, out string AssociatedWorkbook, out bool outAssociatedWorkbookExists, out Canopy.ChannelData sortedWingData)
        {

            sortedWingData = new Canopy.ChannelData();

            var runningInstances = RotManager.GetRunningInstances("Excel.Application").Cast<Excel.Application>().ToList();



            string Wba = null;

            Wba = inPath;


            // Runs the path lookup, template copy, Excel attach and read, and updates the
            // AssociatedWorkbookExists and workbookPath fields that the outputs below copy.
            sortedWingData = getSailParameters(Wba);


            outAssociatedWorkbookExists = AssociatedWorkbookExists;

            // Without a workbook the path output carries a message instead of a path, so callers
            // must check outAssociatedWorkbookExists before using it as a file name.
            if (AssociatedWorkbookExists)
            {
                AssociatedWorkbook = workbookPath;
            }
            else
            {
                AssociatedWorkbook = "No Excel workbook is associated with this rhino document";

            }

        }


        /// <summary>
        /// Returns null while the document is initializing or opening, an empty ChannelData when no
        /// workbook exists or the file is missing on disk, and otherwise what readFile returns for
        /// the workbook and the attached Excel.
        /// </summary>
        public Canopy.ChannelData getSailParameters(string path)
        {

            // Both flags are evaluated with the non-short-circuit & operator; the branch runs only
            // when the document is neither initializing nor opening.
            if (RhinoDoc.ActiveDoc.IsInitializing == false & RhinoDoc.ActiveDoc.IsOpening == false)
            {



                Canopy.ChannelData sortedWingData = new Canopy.ChannelData();



                FindWorkbookPath();
                // Must run before the Excel lookup so workbookPath is current and a freshly copied
                // template already exists when Excel is searched for it.
                FindOrCreateAssociatedWorkbook(path);


                // Excel is located only on the first solve after an attach reset; later solves
                // reuse xlApp.
                if (ExcelAttached == false)
                {


                    // workbookPath is up to date here, so an Excel that already has this workbook
                    // open is preferred.
                    xlApp = FindExcelApplication(workbookPath);
                    ExcelAttached = true;
                    // since we need excel open from now
                }



                if (AssociatedWorkbookExists)
                {
                    if (System.IO.File.Exists(workbookPath))
                    {
                        sortedWingData = readFile(workbookPath, xlApp);
                    }
                }
                

               
                return sortedWingData;


            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Swaps the .3dm extension of the document name for .xlsx in the same folder. For a
        /// document named wing.3dm at D:\sails\wing.3dm, path becomes D:\sails\ and the result is
        /// D:\sails\wing.xlsx.
        /// </summary>
        public string FindWorkbookPath()
        {
            var doc = RhinoDoc.ActiveDoc;
            string docname = doc.Name;
            // An unsaved document has no name or path, so no workbook can be associated and the
            // path becomes empty.
            if (string.IsNullOrEmpty(docname) || doc.Path == null)
            {
                workbookPath = "";
                return workbookPath;
            }
            // Removing the name from the full path leaves the folder with its trailing separator.
            string path = doc.Path.Replace(docname, "");

            string newFilename = docname.Replace(".3dm", ".xlsx");

            workbookPath = path + newFilename;

   

            return workbookPath;
        }

        /// <summary>
        /// Sets AssociatedWorkbookExists. An existing workbook beside the document wins; otherwise
        /// an existing importPath is copied there as the new workbook; otherwise the flag is false
        /// and nothing is created.
        /// </summary>
        void FindOrCreateAssociatedWorkbook(string importPath)
        {
            
            FindWorkbookPath();
            if (workbookPath != null && workbookPath != "")
            {
                if (System.IO.File.Exists(workbookPath))
                {
                    AssociatedWorkbookExists = true;
                    return;
                }
                else if ((importPath != null && importPath != "") && System.IO.File.Exists(importPath))
                {
                    // The target was just found missing, so this copy without overwrite creates
                    // it.
                    System.IO.File.Copy(importPath, workbookPath);
                    AssociatedWorkbookExists = true;
                    return;
                }
                else
                {
                    AssociatedWorkbookExists = false;
                    return;
                }

               
            }
            else
            {
                AssociatedWorkbookExists = false;
            }
        }

        /// <summary>
        /// Returns an Excel instance for searchDoc: the first running instance for which IsOpened
        /// reports the document, else the first running instance, else a newly started Excel whose
        /// ownership and process id are recorded for the close methods.
        /// </summary>
        Excel.Application FindExcelApplication(String searchDoc)
        {

            Excel.Application? resolvedApp = null;
            bool found = false;

            // Instances come from the COM running object table under the Excel.Application ProgID,
            // so only Excel processes registered there are seen.
            var runningInstances = RotManager.GetRunningInstances("Excel.Application").Cast<Excel.Application>().ToList();

            if (runningInstances.Count > 0)
            {
                foreach (Excel.Application app in runningInstances)
                {

                    if ( IsOpened(searchDoc, app))
                    {
                        found = true;
                        resolvedApp = app;
                        break;
                    }

                }

                // use first found running instance if no other was found matching the searched document
                if (found == false)
                {
                    resolvedApp = runningInstances[0];
                }

            }
            else
            {
                // No running instance found, so create and track a new one
                resolvedApp = new Microsoft.Office.Interop.Excel.Application();
                // Marks this Excel as owned, so CloseExcel and CloseAttachedExcel quit it and
                // CloseExcel may kill its process.
                WeCreatedExcel = true;
                ExcelProcessId = GetExcelProcessId(resolvedApp); // track the process id
            }


            return resolvedApp;

        }

        /// <summary>
        /// Differs from FindExcelApplication in three ways: the last matching instance wins because
        /// the loop does not stop at a match, a new Excel is started when instances exist but none
        /// has the document, and the result is made visible.
        /// </summary>
        Excel.Application FindExcelFromBackground(string searchedDocument)
        {
            List<Excel.Application> runningInstances;

            
            runningInstances = RotManager.GetRunningInstances("Excel.Application").Cast<Excel.Application>().ToList();


            Excel.Application excelResolved;

            if (runningInstances.Count == 0)
            {
                // No running instance found, so create and track a new one. 
                excelResolved = new Microsoft.Office.Interop.Excel.Application();
                WeCreatedExcel = true;
                ExcelProcessId = GetExcelProcessId(excelResolved); // track the process id
        }
            else
            {
                int index = 0; //if none of the excel Instances has the file open load the instance with index 0
                bool matchFound = false;

                for (int i = 0; i < runningInstances.Count; i++)
                {
                    if (IsOpened(searchedDocument, runningInstances[i]))
                    {
                        index = i;

                        matchFound = true;
         
                    }

                }

                if(matchFound == true)
                {
                    excelResolved = runningInstances[index];
                }
                else
                {
                    excelResolved = new Microsoft.Office.Interop.Excel.Application();
                    WeCreatedExcel = true;
                    ExcelProcessId = GetExcelProcessId(excelResolved); // track the process id
                }
         

            }

            // A newly started Excel is hidden when created through interop, so this also shows it.
            excelResolved.Visible = true;

            return excelResolved;
        }

        /// <summary>
        /// Records the document name in A1 and keeps a history in I1. With A1 = old.3dm, I1 empty
        /// and the document named new.3dm, I1 becomes "[new.3dm]," and A1 becomes new.3dm. Nothing
        /// is written when A1 is empty or already holds the name.
        /// </summary>
        void WriteFileNameIntoWorkbook()
        {
            var doc = RhinoDoc.ActiveDoc;
            string name = doc.Name;


            Excel.Range range1 = null;
            Excel.Range range2 = null;

            try
            {
                // Writes only while Excel accepts user input; with Interactive false the method
                // returns without touching the sheet.
                if (xlApp.Interactive == true)
                {


                    range1 = (Excel.Range)xlWorksheet.Range["A1"];
                    range2 = (Excel.Range)xlWorksheet.Range["I1"];



                    if (range1.Value2 != null && range1.Value2.ToString() != name)
                    {
                        string previousNames = "";
                        if (range2.Value2 != null)
                            previousNames = range2.Value2.ToString();

                        string str1 = "[" + name + "]," + previousNames;
                        range2.Value2 = str1;
                        range1.Value2 = name;
                    }
                }

                return;
            }
            catch (System.Exception)
            {
                // Any COM or null-reference failure, for instance from an unset worksheet, ends
                // the method without a report; the finally block still releases both ranges.
                return;
            }
            finally
            {
                //cleanup

                if (range1 != null)
                    Marshal.ReleaseComObject(range1);
                if (range2 != null)
                    Marshal.ReleaseComObject(range2);

            }
        }



        /// <summary>
        /// Copies the unrolled surface area stored in the document string table into the cell at
        /// row 2, column 2 of the given range, only when Excel is not interactive and the stored
        /// text is non-empty.
        /// </summary>
        void WriteSurfaceAreaIntoWorkbook(Excel.Range range)
        {



            if (xlApp.Interactive == false)
            {

                var doc = RhinoDoc.ActiveDoc;




                String strinArea = "";

                // Section SailProperties, entry UnrolledSurfaceArea; the value is written as text
                // exactly as stored.
                strinArea = doc.Strings.GetValue("SailProperties", "UnrolledSurfaceArea");


                if (range.Cells[2, 2] != null && strinArea != null && strinArea.Length != 0)
                {
                    if (range.Cells[2, 2].Value2 != null)
                    {
                        // Writing only on change leaves a cell that already matches untouched.
                        if (range.Cells[2, 2].Value2.ToString() != strinArea)
                        {

                            range.Cells[2, 2].Value2 = strinArea;


                        }
                    }
                    else
                    {
                        range.Cells[2, 2].Value2 = strinArea;
                    }

                }
            }



        }

        /// <summary>
        /// Brings an older sheet to the current layout. The order matters: the first three helpers
        /// skip a sheet whose seam block is already shifted, the shift needs the Red marker that
        /// AddOffsetColorMarkers writes to D23, and InitializeDesignationColumn needs the shift
        /// done. On a fresh legacy sheet one call therefore writes the markers, shifts them to
        /// column E and labels the Designation columns.
        /// </summary>
        void HandleLegacyExcelFormatMigration(Excel._Worksheet xlWorksheet)
        {
            // Migration: replace "LE Continuous strut" with properly labelled LE mode row.
            // Value 1  → Continuous, displayed value -1
            Excel.Range cellName = null;
            Excel.Range cellValue = null;

            AddOffsetColorMarkers(xlWorksheet);
            AddCenterAndSailToOffsets(xlWorksheet);
            AddStrutBladderCells(xlWorksheet);
            InitializeStrutTensioningCell(xlWorksheet);
            MigrateStrutDividerColumns(xlWorksheet);
            try
            {
                // Keep migration focused on the legacy continuous-strut label only.
                // The Designation section is initialized later.
                var docMig = RhinoDoc.ActiveDoc;
                if (docMig == null) return;

                cellName = (Excel.Range)xlWorksheet.Range["A49"];
                Object obj = cellName.Value2;

                // Runs only on the legacy label, so a second call finds the new label and leaves
                // A49, B49 and LEMode alone.
                if (obj != null && obj.ToString() == "LE Continuous strut")
                {
                    cellValue = (Excel.Range)xlWorksheet.Range["B49"];
                    double toggleValue = ConvertToDouble(cellValue.Value2);

                    // Always rename the label to the new hybrid/ruleset name
                    cellName.Value2 = "Hybrid LE: smooth segment count";
                    cellName.Font.Name = "Bahnschrift";
                    cellName.Font.Size = 12;

                    // B49 is compared with a 0.001 tolerance because cell numbers arrive as
                    // doubles; a legacy 1 becomes -1. In both branches LEMode is stored as
                    // Continuous, which _fastParamRead turns into IsLocked(true).
                    if (Math.Abs(toggleValue - 1.0) < 0.001)
                    {
                        // Value 1 was Continuous mode: set mode to Continuous, displayed row=-1
                        docMig.Strings.SetString("LEMode", "Continuous");
                        cellValue.Value2 = -1;
                    }
                    else
                    {
                        // Only fill the Excel value when it is empty
                        docMig.Strings.SetString("LEMode", "Continuous");
                        if (cellValue.Value2 == null)
                            cellValue.Value2 = 0;
                    }
                }
            }
            catch (Exception)
            {
                // Silent failure - migration is best effort
            }
            finally
            {
                if (cellName != null)
                    Marshal.ReleaseComObject(cellName);
                if (cellValue != null)
                    Marshal.ReleaseComObject(cellValue);
            }

            ShiftSeamAllowanceBlockRight(xlWorksheet);
            InitializeDesignationColumn(xlWorksheet);
        }

        /// <summary>
        /// Adds the strut rotation row (D48/E48, default 0) and the tensioned strut trim row
        /// (D49/E49, default -1000). Each row is written only while its label cell is empty, so a
        /// rerun keeps user labels and values. _fastParamRead reads E48 and E49 into Width and
        /// LowerLimit.
        /// </summary>
        void InitializeStrutTensioningCell(Excel._Worksheet xlWorksheet)
        {
            Excel.Range labelCell = null;
            try
            {
                labelCell = (Excel.Range)xlWorksheet.Range["D48"];

                // Fill the D48/E48 block only while its label cell is still empty.
                if (labelCell.Value2 == null || string.IsNullOrEmpty(labelCell.Value2.ToString()))
                {
                    labelCell.Value2 = "Strut rotation (deg)";
                    labelCell.Font.Name = "Bahnschrift";
                    labelCell.Font.Size = 12;
                    labelCell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;

                    // Remove dropdown validation so E48 accepts the user's stored angle.
                    try { labelCell.Validation.Delete(); } catch { }

                    // E48 is the rotation angle value. Empty = 0.
                    Excel.Range eCell = (Excel.Range)xlWorksheet.Range["E48"];
                    if (eCell.Value2 == null)
                        eCell.Value2 = 0;
                    // Each Validation.Delete has its own try, so a failure there does not skip the
                    // value and border steps.
                    try { eCell.Validation.Delete(); } catch { }

                    // D48/E48 wrap-around border — same pattern as the offsets block
                    Excel.Range r48 = xlWorksheet.Range["D48", "E48"];
                    r48.BorderAround2(Excel.XlLineStyle.xlContinuous,
                        Excel.XlBorderWeight.xlThin, Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing, Type.Missing);
                    Marshal.ReleaseComObject(r48);
                    Marshal.ReleaseComObject(eCell);
                }

                Excel.Range labelCellOfI;
                Excel.Range valueCellOfE;

                // D49: Tensioned strut trim, default -1000 (same format as D48)
                labelCellOfI = (Excel.Range)xlWorksheet.Range["D49"];
                if (labelCellOfI.Value2 == null || string.IsNullOrEmpty(labelCellOfI.Value2.ToString()))
                {
                    labelCellOfI.Value2 = "Tensioned strut trim (mm)";

                    labelCellOfI.Font.Name = "Bahnschrift";
                    labelCellOfI.Font.Size = 12;
                    labelCellOfI.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                    try { labelCellOfI.Validation.Delete(); } catch { }



                    valueCellOfE = (Excel.Range)xlWorksheet.Range["E49"];
                    if (valueCellOfE.Value2 == null)
                        valueCellOfE.Value2 = -1000;
                    try { valueCellOfE.Validation.Delete(); } catch { }

                    // D49/E49 wrap-around border — same style as D48/E48
                    Excel.Range rActual = xlWorksheet.Range["D49", "E49"];
                    rActual.BorderAround2(Excel.XlLineStyle.xlContinuous,
                        Excel.XlBorderWeight.xlThin, Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing, Type.Missing);
                    Marshal.ReleaseComObject(rActual);
                    Marshal.ReleaseComObject(valueCellOfE);
                }

                // Released outside the if, since D49 is fetched whether or not its row was
                // written.
                Marshal.ReleaseComObject(labelCellOfI);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (labelCell != null) Marshal.ReleaseComObject(labelCell);
            }
        }

        /// <summary>
        /// Renames the legacy A50 label and greys B50:B58 with slate-grey text; any other A50 text
        /// is left untouched, so the rename happens at most once.
        /// </summary>
        void MigrateStrutDividerColumns(Excel._Worksheet xlWorksheet)
        {
            Excel.Range cellA50 = null;
            Excel.Range shadeRange = null;
            try
            {
                cellA50 = (Excel.Range)xlWorksheet.Range["A50"];
                Object obj = cellA50.Value2;

                if (obj != null && obj.ToString() == "Strut dividers front %")
                {
                    cellA50.Value2 = "Continuous strut dividers %";
                    cellA50.Font.Name = "Bahnschrift";
                    cellA50.Font.Size = 12;

                    shadeRange = (Excel.Range)xlWorksheet.Range["B50", "B58"];
                    // ToOle converts the .NET color to the OLE color integer that Interior.Color
                    // and Font.Color take.
                    shadeRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
                    shadeRange.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightSlateGray);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cellA50 != null) Marshal.ReleaseComObject(cellA50);
                if (shadeRange != null) Marshal.ReleaseComObject(shadeRange);
            }
        }

        /// <summary>
        /// Builds the wing shape block in K2:L9 unless K2 already reads Wing shape. Labels are
        /// always written, but a default goes into column L only where the cell is empty. Rows map
        /// one to one onto the L3:L9 reads in _fastParamRead and the L3:L8 writes in
        /// WriteWingShapeToExcel.
        /// </summary>
        void InitializeWingShapeTable(Excel._Worksheet xlWorksheet)
        {
            Excel.Range cellK2 = null;
            try
            {
                cellK2 = (Excel.Range)xlWorksheet.Range["K2"];
                object currentValue = cellK2.Value2;

                if (currentValue != null && currentValue.ToString() == "Wing shape")
                {
                    return;
                }

                cellK2.Value2 = "Wing shape";
                cellK2.Font.Name = "Bahnschrift";
                cellK2.Font.Size = 12;
                cellK2.Font.Bold = true;

                string[] labels = { "Span", "Chord", "Wingtip position % of chord", "Wingtip length % of chord", "Wingtip angle", "Center sweep angle", "Draw guide frame (0:no, 1:yes)" };
                double[] values = { 3200, 1700, 50, 30, 5, 10, 0 };

                for (int i = 0; i < labels.Length; i++)
                {
                    // Row 3 holds Span and row 9 the guide-frame flag; GetCellAddress turns column
                    // 11 into K and 12 into L.
                    int row = 3 + i;
                    Excel.Range labelCell = (Excel.Range)xlWorksheet.Range[GetCellAddress(row, 11)];
                    Excel.Range valueCell = (Excel.Range)xlWorksheet.Range[GetCellAddress(row, 12)];

                    labelCell.Value2 = labels[i];
                    labelCell.Font.Name = "Bahnschrift";
                    labelCell.Font.Size = 12;
                    labelCell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;

                    if (valueCell.Value2 == null)
                    {
                        valueCell.Value2 = values[i];
                    }

                    valueCell.Font.Name = "Bahnschrift";
                    valueCell.Font.Size = 12;

                    Marshal.ReleaseComObject(labelCell);
                    Marshal.ReleaseComObject(valueCell);
                }

                Excel.Range borderRange = (Excel.Range)xlWorksheet.Range["K2", "L9"];
                borderRange.BorderAround2(Excel.XlLineStyle.xlContinuous,
                    Excel.XlBorderWeight.xlThin, Excel.XlColorIndex.xlColorIndexAutomatic, Type.Missing, Type.Missing);

                // Inside borders draw the grid between rows and between label and value columns,
                // on top of the BorderAround2 outline.
                Excel.Borders borders = borderRange.Borders;
                borders[Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Excel.XlLineStyle.xlContinuous;
                borders[Excel.XlBordersIndex.xlInsideHorizontal].Weight = Excel.XlBorderWeight.xlThin;
                borders[Excel.XlBordersIndex.xlInsideVertical].LineStyle = Excel.XlLineStyle.xlContinuous;
                borders[Excel.XlBordersIndex.xlInsideVertical].Weight = Excel.XlBorderWeight.xlThin;

                Marshal.ReleaseComObject(borders);
                Marshal.ReleaseComObject(borderRange);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cellK2 != null) Marshal.ReleaseComObject(cellK2);
            }
        }

        /// <summary>
        /// Writes Red, Orange and Pink to D23:D25 of an unshifted sheet whose three cells are all
        /// empty. D23 = Red is what ShiftSeamAllowanceBlockRight looks for before moving the block.
        /// </summary>
        void AddOffsetColorMarkers(_Worksheet xlWorksheet)
        {
            Excel.Range labelRange = null;
            Excel.Range colorRange1 = null;
            Excel.Range colorRange2 = null;

            try
            {
                // On a shifted sheet these cells belong to the Designation column, so the method
                // stops.
                if (IsSeamBlockShifted(xlWorksheet))
                {
                    return;
                }

                labelRange = (Excel.Range)xlWorksheet.Range["D23"];
                colorRange1 = (Excel.Range)xlWorksheet.Range["D24"];
                colorRange2 = (Excel.Range)xlWorksheet.Range["D25"];

                // Only write the markers when all three cells are still empty
                bool allEmpty = (labelRange.Value2 == null || string.IsNullOrEmpty(labelRange.Value2.ToString()))
                    && (colorRange1.Value2 == null || string.IsNullOrEmpty(colorRange1.Value2.ToString()))
                    && (colorRange2.Value2 == null || string.IsNullOrEmpty(colorRange2.Value2.ToString()));

                if (!allEmpty)
                {
                    return;
                }

                labelRange.Value2 = "Red";
                labelRange.Font.Name = "Bahnschrift";
                labelRange.Font.Size = 12;
                labelRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;

                colorRange1.Value2 = "Orange";
                colorRange1.Font.Name = "Bahnschrift";
                colorRange1.Font.Size = 12;
                colorRange1.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;

                colorRange2.Value2 = "Pink";
                colorRange2.Font.Name = "Bahnschrift";
                colorRange2.Font.Size = 12;
                colorRange2.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (labelRange != null) Marshal.ReleaseComObject(labelRange);
                if (colorRange1 != null) Marshal.ReleaseComObject(colorRange1);
                if (colorRange2 != null) Marshal.ReleaseComObject(colorRange2);
            }
        }

        /// <summary>
        /// Moves the canopy center offset and trailing edge foldover rows from F27:G28 to F30:G31
        /// and puts the LE bladder extension and allowance rows in F27:G28. Three cases: already
        /// migrated (F30 holds the offset label), legacy (F27 holds the offset label or is empty),
        /// or other text in F27, which is left alone.
        /// </summary>
        void AddCenterAndSailToOffsets(_Worksheet xlWorksheet)
        {
            Excel.Range colorMarkerRange = null;
            Excel.Range F27 = null;
            Excel.Range G27 = null;
            Excel.Range F28 = null;
            Excel.Range G28 = null;
            Excel.Range F30 = null;
            Excel.Range G30 = null;
            Excel.Range F31 = null;
            Excel.Range G31 = null;


            try
            {
                if (IsSeamBlockShifted(xlWorksheet))
                {
                    return;
                }

                colorMarkerRange = (Excel.Range)xlWorksheet.Range["G26"];

                F27 = (Excel.Range)xlWorksheet.Range["F27"];
                G27 = (Excel.Range)xlWorksheet.Range["G27"];
                F28 = (Excel.Range)xlWorksheet.Range["F28"];
                G28 = (Excel.Range)xlWorksheet.Range["G28"];
                F30 = (Excel.Range)xlWorksheet.Range["F30"];
                G30 = (Excel.Range)xlWorksheet.Range["G30"];
                F31 = (Excel.Range)xlWorksheet.Range["F31"];
                G31 = (Excel.Range)xlWorksheet.Range["G31"];

                // Interior.Color arrives as a double holding the OLE color, with red in the low
                // byte, green in the next and blue in the third.
                long intC24Color = (long)(double)colorMarkerRange.Interior.Color;
                // Example: LightGray (211,211,211) is 211 + 211*256 + 211*65536 = 13882323, which
                // splits back into 211 for each channel.
                int red = (int)(intC24Color & 0x0000FF);
                int green = (int)((intC24Color & 0x00FF00) >> 8);
                int blue = (int)((intC24Color & 0xFF0000) >> 16);

                // Clear grey marker from G26 and put the default value there
                if (Math.Abs(red - green) < 20 && Math.Abs(green - blue) < 20 && red > 30 && red < 240)
                {
                    // Grey means all channels within 20 of each other and red between 30 and 240,
                    // so white (255 each) and black fills are kept; a grey G26 is cleared and set
                    // to 10.
                    colorMarkerRange.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
                    colorMarkerRange.Value2 = 10;
                    colorMarkerRange.Font.Name = "Bahnschrift";
                    colorMarkerRange.Font.Size = 12;
                    colorMarkerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                }

                string f27Text = F27.Value2?.ToString() ?? "";
                string f30Text = F30.Value2?.ToString() ?? "";
                bool hasBladderExtensionLabel = f27Text == "LE Bladder extension";
                bool hasCenterOffsetLabel = f27Text == "Canopy center offset";

                if (f30Text == "Canopy center offset")
                {
                    // Already migrated; preserve stored values and top up the two new LE Bladder rows.
                    if (!hasBladderExtensionLabel)
                    {
                        // Already migrated: F27 gets its label only when empty, so other text
                        // stays, but an empty G27 still receives 0.
                        if (string.IsNullOrEmpty(f27Text))
                        {
                            WriteRightAlignedLabel(F27, "LE Bladder extension");
                        }
                        if (G27.Value2 == null)
                        {
                            WriteRightAlignedValue(G27, 0.0);
                        }
                    }

                    // Same top-up for the allowance row in F28/G28.
                    string f28Text = F28.Value2?.ToString() ?? "";
                    if (f28Text != "LE Bladder allowance")
                    {
                        if (string.IsNullOrEmpty(f28Text))
                        {
                            WriteRightAlignedLabel(F28, "LE Bladder allowance");
                        }
                        if (G28.Value2 == null)
                        {
                            WriteRightAlignedValue(G28, 0.0);
                        }
                    }
                    return;
                }

                bool f27Empty = string.IsNullOrEmpty(f27Text);
                // F27 holds something other than the old offset label, so the sheet is not treated
                // as legacy.
                if (!hasCenterOffsetLabel && !f27Empty)
                {
                    return;
                }

                // Defaults used when F27 was empty: center offset 10, foldover 0.
                double centerOffset = 10.0;
                double trailingEdgeFoldover = 0.0;

                // Take over the values stored in the old F27 layout
                if (hasCenterOffsetLabel)
                {
                    // Legacy values move down: with G27 = 12 and G28 = 5, G30 becomes 12 and G31
                    // becomes 5, and G27 and G28 are then reset to 0 for the bladder rows.
                    centerOffset = ConvertToDouble(G27.Value2);
                    trailingEdgeFoldover = ConvertToDouble(G28.Value2);
                }

                // Add header labels and values
                WriteRightAlignedLabel(F30, "Canopy center offset");
                WriteRightAlignedValue(G30, centerOffset);

                WriteRightAlignedLabel(F31, "Trailing edge foldover");
                WriteRightAlignedValue(G31, trailingEdgeFoldover);

                WriteRightAlignedLabel(F27, "LE Bladder extension");
                WriteRightAlignedValue(G27, 0.0);

                WriteRightAlignedLabel(F28, "LE Bladder allowance");
                WriteRightAlignedValue(G28, 0.0);

                // Add border around F27:G28 — same style as D48:E49
                Excel.Range borderRangeCenter = xlWorksheet.Range["F27", "G28"];
                borderRangeCenter.BorderAround2(
                    Excel.XlLineStyle.xlContinuous,
                    Excel.XlBorderWeight.xlThin,
                    Excel.XlColorIndex.xlColorIndexAutomatic,
                    Type.Missing, Type.Missing);
                Marshal.ReleaseComObject(borderRangeCenter);

                // Add border around F30:G31 — same style as D48:E49
                Excel.Range borderRangeFoldover = xlWorksheet.Range["F30", "G31"];
                borderRangeFoldover.BorderAround2(
                    Excel.XlLineStyle.xlContinuous,
                    Excel.XlBorderWeight.xlThin,
                    Excel.XlColorIndex.xlColorIndexAutomatic,
                    Type.Missing, Type.Missing);
                Marshal.ReleaseComObject(borderRangeFoldover);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (colorMarkerRange != null) Marshal.ReleaseComObject(colorMarkerRange);
                if (F27 != null) Marshal.ReleaseComObject(F27);
                if (G27 != null) Marshal.ReleaseComObject(G27);
                if (F28 != null) Marshal.ReleaseComObject(F28);
                if (G28 != null) Marshal.ReleaseComObject(G28);
                if (F30 != null) Marshal.ReleaseComObject(F30);
                if (G30 != null) Marshal.ReleaseComObject(G30);
                if (F31 != null) Marshal.ReleaseComObject(F31);
                if (G31 != null) Marshal.ReleaseComObject(G31);
            }
        }

        /// <summary>
        /// Adds the strut bladder extension and allowance rows in I27:J28 on an unshifted sheet. A
        /// label is written only when its cell is empty, its value only when the value cell is also
        /// empty, and the outline is drawn when either label was added.
        /// </summary>
        void AddStrutBladderCells(_Worksheet xlWorksheet)
        {
            Excel.Range labelCellI27 = null;
            Excel.Range valueCellJ27 = null;
            Excel.Range labelCellI28 = null;
            Excel.Range valueCellJ28 = null;

            try
            {
                if (IsSeamBlockShifted(xlWorksheet))
                {
                    return;
                }

                labelCellI27 = (Excel.Range)xlWorksheet.Range["I27"];
                valueCellJ27 = (Excel.Range)xlWorksheet.Range["J27"];
                labelCellI28 = (Excel.Range)xlWorksheet.Range["I28"];
                valueCellJ28 = (Excel.Range)xlWorksheet.Range["J28"];

                // A null Value2 becomes the empty string, so null and empty labels are treated
                // alike.
                bool extensionLabelEmpty = string.IsNullOrEmpty(labelCellI27.Value2?.ToString() ?? "");
                bool allowanceLabelEmpty = string.IsNullOrEmpty(labelCellI28.Value2?.ToString() ?? "");

                // Add "Strut bladder extension" and value on one line
                if (extensionLabelEmpty)
                {
                    WriteRightAlignedLabel(labelCellI27, "Strut bladder extension");
                    if (valueCellJ27.Value2 == null)
                    {
                        WriteRightAlignedValue(valueCellJ27, 0.0);
                    }
                }

                // Add "Strut bladder allowance" and value on one line
                if (allowanceLabelEmpty)
                {
                    WriteRightAlignedLabel(labelCellI28, "Strut bladder allowance");
                    if (valueCellJ28.Value2 == null)
                    {
                        WriteRightAlignedValue(valueCellJ28, 0.0);
                    }
                }

                // Add borders around the I27:J28 block when at least one bladder row was added.
                if (extensionLabelEmpty || allowanceLabelEmpty)
                {
                    Excel.Range borderRange = xlWorksheet.Range["I27", "J28"];
                    borderRange.BorderAround2(
                        Excel.XlLineStyle.xlContinuous,
                        Excel.XlBorderWeight.xlThin,
                        Excel.XlColorIndex.xlColorIndexAutomatic,
                        Type.Missing, Type.Missing);
                    Marshal.ReleaseComObject(borderRange);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (labelCellI27 != null) Marshal.ReleaseComObject(labelCellI27);
                if (valueCellJ27 != null) Marshal.ReleaseComObject(valueCellJ27);
                if (labelCellI28 != null) Marshal.ReleaseComObject(labelCellI28);
                if (valueCellJ28 != null) Marshal.ReleaseComObject(valueCellJ28);
            }
        }

        /// <summary>
        /// Writes a label in the sheet's standard style: Bahnschrift 12, right-aligned.
        /// </summary>
        private static void WriteRightAlignedLabel(Excel.Range cell, string text)
        {
            cell.Value2 = text;
            cell.Font.Name = "Bahnschrift";
            cell.Font.Size = 12;
            cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
        }

        /// <summary>
        /// Same styling as WriteRightAlignedLabel, but stores a double, so the cell holds a number
        /// rather than text.
        /// </summary>
        private static void WriteRightAlignedValue(Excel.Range cell, double value)
        {
            cell.Value2 = value;
            cell.Font.Name = "Bahnschrift";
            cell.Font.Size = 12;
            cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
        }

        /// <summary>
        /// Tells a shifted sheet from an unshifted one: the shift moves the Red marker from D23 to
        /// E23. Any COM failure counts as not shifted.
        /// </summary>
        static bool IsSeamBlockShifted(Excel._Worksheet xlWorksheet)
        {
            Excel.Range markerCell = null;

            try
            {
                markerCell = (Excel.Range)xlWorksheet.Range["E23"];
                return markerCell.Value2?.ToString() == "Red";
            }
            catch
            {
                return false;
            }
            finally
            {
                if (markerCell != null) Marshal.ReleaseComObject(markerCell);
            }
        }

        /// <summary>
        /// Inserts blank cells at D21:D31, so Red, Orange and Pink land in E23:E25 and column D is
        /// free for the Designation labels. Runs only when the sheet is unshifted and D23 holds
        /// Red, so it shifts at most once.
        /// </summary>
        void ShiftSeamAllowanceBlockRight(_Worksheet xlWorksheet)
        {
            Excel.Range labelCell = null;
            Excel.Range blockToShift = null;

            try
            {
                if (IsSeamBlockShifted(xlWorksheet))
                {
                    return;
                }

                labelCell = (Excel.Range)xlWorksheet.Range["D23"];

                // Only shift once the color markers sit in column D
                if (labelCell.Value2?.ToString() != "Red")
                {
                    return;
                }


                blockToShift = xlWorksheet.Range["D21", "D31"];
                // Shifting right moves everything to the right in rows 21 to 31 by one column, so
                // values written earlier to G26:G31 and J27:J28 are the ones _fastParamRead reads
                // from H26:H31 and K27:K28.
                blockToShift.Insert(Excel.XlInsertShiftDirection.xlShiftToRight, Type.Missing);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (labelCell != null) Marshal.ReleaseComObject(labelCell);
                if (blockToShift != null) Marshal.ReleaseComObject(blockToShift);
            }
        }

        /// <summary>
        /// Labels D23 and D36 as Designation on a shifted sheet and outlines D23:D33 and D36:D46
        /// with medium borders; those columns hold the strings _fastParamRead reads from D24:D33
        /// and D37:D46. A D23 already reading Designation ends the method, so this happens once.
        /// </summary>
        void InitializeDesignationColumn(_Worksheet xlWorksheet)
        {
            Excel.Range labelCellD23 = null;
            Excel.Range labelCellD36 = null;
            Excel.Range borderRange = null;
            Excel.Range borderRange2 = null;

            try
            {
                // Only once the seam block has been shifted, place the Designation labels at D23/D36.
                if (!IsSeamBlockShifted(xlWorksheet))
                {
                    return;
                }

                labelCellD23 = (Excel.Range)xlWorksheet.Range["D23"];
                if (labelCellD23.Value2 != null && labelCellD23.Value2.ToString() == "Designation")
                {
                    return;
                }

                WriteRightAlignedLabel(labelCellD23, "Designation");
                labelCellD36 = (Excel.Range)xlWorksheet.Range["D36"];
                WriteRightAlignedLabel(labelCellD36, "Designation");

                // Add borders around Designation sections (medium weight)
                borderRange = xlWorksheet.Range["D23", "D33"];
                borderRange.BorderAround2(
                    Excel.XlLineStyle.xlContinuous,
                    Excel.XlBorderWeight.xlMedium,
                    Excel.XlColorIndex.xlColorIndexAutomatic,
                    Type.Missing, Type.Missing);

                borderRange2 = xlWorksheet.Range["D36", "D46"];
                borderRange2.BorderAround2(
                    Excel.XlLineStyle.xlContinuous,
                    Excel.XlBorderWeight.xlMedium,
                    Excel.XlColorIndex.xlColorIndexAutomatic,
                    Type.Missing, Type.Missing);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (labelCellD23 != null) Marshal.ReleaseComObject(labelCellD23);
                if (labelCellD36 != null) Marshal.ReleaseComObject(labelCellD36);
                if (borderRange != null) Marshal.ReleaseComObject(borderRange);
                if (borderRange2 != null) Marshal.ReleaseComObject(borderRange2);
            }
        }

        /// <summary>
        /// Fills a new ChannelData from fixed cells. Cell reads go through helpers that turn empty
        /// or unreadable cells into 0 or an empty string, so list lengths depend only on the row
        /// ranges. Column numbers are 1-based: 2 is B, 8 is H, 12 is L.
        /// </summary>
        void _fastParamRead(_Worksheet xlWorksheet, out Canopy.ChannelData sortedData)
        {
            sortedData = new Canopy.ChannelData();
            
            // Rows 5 to 18 give 14 values; Heights and Starts get no prepended value and keep 14
            // entries.
            sortedData.Heights = ReadSubRange(xlWorksheet, 5, 18, 2);
            sortedData.StartValue = ReadDoubleFromCell(xlWorksheet, 3, 3);
            sortedData.Starts = ReadSubRange(xlWorksheet, 5, 18, 3);

            // Row 3 is prepended and row 4 kept apart, so Widths holds D3 followed by D5:D18, 15
            // values, while D4 goes to WidthValue. Ends, Lefts, Rights and Offsets follow the same
            // pattern in columns E to H.
            double widthFirst = ReadDoubleFromCell(xlWorksheet, 3, 4);
            sortedData.WidthValue = ReadDoubleFromCell(xlWorksheet, 4, 4);
            sortedData.Widths = ReadSubRange(xlWorksheet, 5, 18, 4);
            sortedData.Widths.Insert(0, widthFirst);

            double endFirst = ReadDoubleFromCell(xlWorksheet, 3, 5);
            sortedData.EndValue = ReadDoubleFromCell(xlWorksheet, 4, 5);
            sortedData.Ends = ReadSubRange(xlWorksheet, 5, 18, 5);
            sortedData.Ends.Insert(0, endFirst);

            double leftFirst = ReadDoubleFromCell(xlWorksheet, 3, 6);
            sortedData.Gain(ReadDoubleFromCell(xlWorksheet, 4, 6));
            sortedData.Lefts(ReadSubRange(xlWorksheet, 5, 18, 6));
            sortedData.Lefts().Insert(0, leftFirst);

            double gainFirst = ReadDoubleFromCell(xlWorksheet, 3, 7);
            sortedData.Threshold(ReadDoubleFromCell(xlWorksheet, 4, 7));
            sortedData.Rights(ReadSubRange(xlWorksheet, 5, 18, 7));
            sortedData.Rights().Insert(0, gainFirst);

            // G2 still holding the Seam Points label means the seam column has not been moved
            // right; the user is warned, but reading continues and column G is still read as
            // Rights.
            if (xlWorksheet.Cells[2, 7].Value2?.ToString() == "Seam Points °")
            {
                System.Windows.Forms.MessageBox.Show("Please shift seam points column to the right to make place for the dihedral tensioning angles!");
            }

            double offsetFirst = ReadDoubleFromCell(xlWorksheet, 3, 8);
            sortedData.OffsetValue = ReadDoubleFromCell(xlWorksheet, 4, 8);
            sortedData.Offsets = ReadSubRange(xlWorksheet, 5, 18, 8);
            sortedData.Offsets.Insert(0, offsetFirst);

            sortedData.MinimumValue(ReadDoubleFromCell(xlWorksheet, 22, 2));

            // Tack data (Excel row 23)
            sortedData.Tops(ReadSubRange(xlWorksheet, 24, 33, 1));

            sortedData.Bottoms(ReadSubRange(xlWorksheet, 24, 33, 2));
            sortedData.Centers(ReadSubRange(xlWorksheet, 24, 33, 3));
            sortedData.Labels(ReadSubRangeStrings(xlWorksheet, 24, 33, 4));

            // Head data (Excel row 36)
            sortedData.Lows(ReadSubRange(xlWorksheet, 37, 46, 1));

            sortedData.Highs(ReadSubRange(xlWorksheet, 37, 46, 2));
            sortedData.Medians(ReadSubRange(xlWorksheet, 37, 46, 3));
            sortedData.Names(ReadSubRangeStrings(xlWorksheet, 37, 46, 4));

            // Marker data, with 0 inserted at the front
            var preliminaryMarkers = ReadSubRange(xlWorksheet, 5, 18, 9);
            // Markers come from I5:I18; with 0 prepended they line up with the 15-entry lists
            // above, and the cast to int truncates, so 2.7 becomes 2.
            preliminaryMarkers.Insert(0, 0.0);
            sortedData.Indices(preliminaryMarkers.Select(x => (int)x).ToList());



            // F23:F26, four values.
            sortedData.Samples(ReadSubRange(xlWorksheet, 23, 26, 6));
            sortedData.Slope(ReadDoubleFromCell(xlWorksheet, 24, 8));  // H24
            sortedData.Intercept(ReadDoubleFromCell(xlWorksheet, 25, 8));  // H25
            sortedData.SixthIndex((int)ReadDoubleFromCell(xlWorksheet, 26, 9));  // I26
            sortedData.FirstIndex((int)ReadDoubleFromCell(xlWorksheet, 24, 9));  // I24
            sortedData.SecondIndex((int)ReadDoubleFromCell(xlWorksheet, 25, 9));  // I25
            sortedData.Scale(ReadDoubleFromCell(xlWorksheet, 24, 11));  // K24
            sortedData.Offset(ReadDoubleFromCell(xlWorksheet, 25, 11));  // K25
            sortedData.Tolerance(ReadDoubleFromCell(xlWorksheet, 26, 11));  // K26
            sortedData.ThirdIndex((int)ReadDoubleFromCell(xlWorksheet, 24, 12)); // L24
            sortedData.FourthIndex((int)ReadDoubleFromCell(xlWorksheet, 25, 12)); // L25
            sortedData.FifthIndex((int)ReadDoubleFromCell(xlWorksheet, 26, 12)); // L26

            // LE mode: read from the Rhino document
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                string modeStr = doc.Strings.GetValue("LEMode");
                // Only the exact stored text Continuous locks; any other stored value, or none,
                // gives false. Without an active document the mode defaults to locked.
                sortedData.IsLocked(modeStr == "Continuous");
            }
            else
            {
                sortedData.IsLocked(true);
            }

            // B49 is the cell HandleLegacyExcelFormatMigration sets to -1 or 0 on legacy sheets;
            // the cast truncates toward zero.
            sortedData.Count((int)ReadDoubleFromCell(xlWorksheet, 49, 2));  // B49

            sortedData.Peaks(ReadSubRange(xlWorksheet, 51,
                58, 1));

            sortedData.Valleys(ReadSubRange(xlWorksheet, 51,
                58, 2));


            // Totals starts one row above Peaks and Valleys, so it holds 9 values from C50:C58
            // against 8 from rows 51 to 58.
            sortedData.Totals(ReadSubRange(xlWorksheet, 50
                , 58, 3));


            sortedData.Minimum(ReadDoubleFromCell(xlWorksheet, 60, 2));   // B60
            sortedData.Maximum(ReadDoubleFromCell(xlWorksheet, 61, 2));   // B61

            // H26 is where the G26 default of 10 from AddCenterAndSailToOffsets sits after the
            // seam block shift; H30 and H31 likewise hold the values written to G30 and G31.
            sortedData.Start(ReadDoubleFromCell(xlWorksheet, 26, 8)); // H26
            // H27 and H28 hold the LE bladder values written to G27 and G28 before the shift.
            sortedData.Yaw(ReadDoubleFromCell(xlWorksheet, 27, 8));   // H27
            sortedData.Zoom(ReadDoubleFromCell(xlWorksheet, 28, 8));   // H28
            // K27 and K28 hold the strut bladder values written to J27 and J28 before the shift.
            sortedData.Pitch(ReadDoubleFromCell(xlWorksheet, 27, 11));   // K27
            sortedData.Roll(ReadDoubleFromCell(xlWorksheet, 28, 11));   // K28
            sortedData.End(ReadDoubleFromCell(xlWorksheet, 30, 8));   // H30
            sortedData.Step(ReadDoubleFromCell(xlWorksheet, 31, 8));   // H31

            // Strut rotation and tensioned strut trim (E48/E49)
            sortedData.Width(ReadDoubleFromCell(xlWorksheet, 48, 5));
            // E48 and E49, defaults 0 and -1000 from InitializeStrutTensioningCell.
            sortedData.LowerLimit(ReadDoubleFromCell(xlWorksheet, 49, 5));

            // Wing shape data (L3:L9)
            sortedData.Left(ReadDoubleFromCell(xlWorksheet, 3, 12));
            sortedData.Right(ReadDoubleFromCell(xlWorksheet, 4, 12));
            sortedData.Top(ReadDoubleFromCell(xlWorksheet, 5, 12));
            sortedData.Bottom(ReadDoubleFromCell(xlWorksheet, 6, 12));
            sortedData.Depth(ReadDoubleFromCell(xlWorksheet, 7, 12));
            sortedData.Radius(ReadDoubleFromCell(xlWorksheet, 8, 12));
            // L9 is the guide-frame flag; any value of 1 or more counts as on, so 0 and 0.5 are
            // off.
            sortedData.IsVisible(ReadDoubleFromCell(xlWorksheet, 9, 12) >= 1.0);
        }

        /// <summary>
        /// Reads one column from startRow to endRow inclusive as doubles, one entry per row, with
        /// empty or unparsable cells as 0. Rows 5 to 18 thus give 14 values.
        /// </summary>
        static List<double> ReadSubRange(Excel._Worksheet xlWorksheet, int startRow, int endRow, int column)
        {
            List<double> result = new List<double>();
            Excel.Range range = null;

            try
            {
                // Handle single cell case (startRow == endRow)
                if (startRow == endRow)
                {
                    // A single-cell range returns a scalar Value2 rather than an array, so it goes
                    // through ReadDoubleFromCell.
                    double value = ReadDoubleFromCell(xlWorksheet, startRow, column);
                    result.Add(value);
                }
                else
                {
                    // Bulk read the entire range as a 2D array (much faster than reading cell-by-cell)
                    string startCell = GetCellAddress(startRow, column);
                    string endCell = GetCellAddress(endRow, column);
                    string rangeAddress = $"{startCell}:{endCell}";

                    range = (Excel.Range)xlWorksheet.Range[rangeAddress];
                    // One COM call fetches the whole column, avoiding a cross-process round trip
                    // per cell.
                    object rawData = range.Value2;

                    // Check if we got a 2D array (multiple cells) or single value (one cell)
                    if (rawData is object[,] dataArray)
                    {
                        // Read from the array
                        // The array is 1-indexed in the first dimension (rows) and 1-indexed in second dimension (columns)
                        int rowCount = endRow - startRow + 1;

                        for (int i = 1; i <= rowCount; i++)
                        {
                            // Column index 1 because the range is one column wide.
                            double value = ReadCellFromRangeArray(dataArray, i, 1, out bool isFaulty);
                            result.Add(value);
                        }
                    }
                    else if (rawData != null)
                    {
                        // Single cell value returned as non-array
                        double value = ConvertToDouble(rawData);
                        result.Add(value);
                    }
                    else
                    {
                        // Empty range - add zeros
                        int rowCount = endRow - startRow + 1;
                        for (int i = 0; i < rowCount; i++)
                        {
                            result.Add(0.0);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // If bulk read fails, fill with zeros
                int rowCount = endRow - startRow + 1;
                // On any failure the list is padded with one zero per row.
                for (int i = 0; i < rowCount; i++)
                {
                    result.Add(0.0);
                }
            }
            finally
            {
                if (range != null)
                    Marshal.ReleaseComObject(range);
            }

            return result;
        }

        /// <summary>
        /// String counterpart of ReadSubRange: one trimmed string per row, with null cells as empty
        /// strings.
        /// </summary>
        static List<string> ReadSubRangeStrings(Excel._Worksheet xlWorksheet, int startRow, int endRow, int column)
        {
            List<string> result = new List<string>();
            Excel.Range range = null;

            try
            {
                // Bulk read the entire range as a 2D array (much faster than reading cell-by-cell)
                string startCell = GetCellAddress(startRow, column);
                string endCell = GetCellAddress(endRow, column);
                string rangeAddress = $"{startCell}:{endCell}";

                range = (Excel.Range)xlWorksheet.Range[rangeAddress];
                object rawData = range.Value2;
                int rowCount = endRow - startRow + 1;

                // Check if we got a 2D array (multiple cells) or single value (one cell)
                if (rawData is object[,] dataArray)
                {
                    // Read from the array
                    // The array is 1-indexed in the first dimension (rows) and 1-indexed in second dimension (columns)
                    for (int i = 1; i <= rowCount; i++)
                    {
                        object rawValue = dataArray[i, 1];
                        string strValue = rawValue != null ? rawValue.ToString().Trim() : "";
                        result.Add(strValue);
                    }
                }
                else
                {
                    // Single cell value or no data
                    string strValue = rawData != null ? rawData.ToString().Trim() : "";
                    // A scalar result fills the first entry, and the rest are padded so the list
                    // still has one entry per row.
                    result.Add(strValue);

                    // Fill remaining rows with empty strings
                    for (int i = 1; i < rowCount; i++)
                    {
                        result.Add("");
                    }
                }
            }
            catch (System.Exception)
            {
                // If read fails, fill with empty strings
                int rowCount = endRow - startRow + 1;
                for (int i = 0; i < rowCount; i++)
                {
                    result.Add("");
                }
            }
            finally
            {
                if (range != null)
                    Marshal.ReleaseComObject(range);
            }

            return result;
        }

        /// <summary>
        /// Reads one element of a Value2 array as a double, returning 0 and setting faulty when the
        /// array is null, the index lies outside its bounds or the read throws. Bounds come from
        /// the array itself, since Excel's arrays start at 1.
        /// </summary>
        static double ReadCellFromRangeArray(object[,] matrixRead, int row, int col, out bool faulty)
        {
            faulty = false;
            try
            {
                // Validate array exists
                if (matrixRead == null)
                {
                    faulty = true;
                    return 0.0;
                }

                // Check bounds
                int minRow = matrixRead.GetLowerBound(0);
                int maxRow = matrixRead.GetUpperBound(0);
                int minCol = matrixRead.GetLowerBound(1);
                int maxCol = matrixRead.GetUpperBound(1);

                if (row < minRow || row > maxRow || col < minCol || col > maxCol)
                {
                    faulty = true;
                    return 0.0;
                }

                object rawValue = matrixRead[row, col];
                double output = ConvertToDouble(rawValue);
                return output;
            }
            catch (System.Exception)
            {
                faulty = true;
                return 0.0;
            }
        }

        /// <summary>
        /// Reads one cell as a double; a missing, empty, non-numeric or unreadable cell gives 0,
        /// and the range is released in every case.
        /// </summary>
        static double ReadDoubleFromCell(Excel._Worksheet xlWorksheet, int row, int column)
        {
            double result = 0;
            Excel.Range range = null;

            try
            {
                string cellAddress = GetCellAddress(row, column);
                range = (Excel.Range)xlWorksheet.Range[cellAddress];

                result = ConvertToDouble(range.Value2);
            }
            catch (System.Exception)
            {
                result = 0;
            }
            finally
            {
                if (range != null)
                    Marshal.ReleaseComObject(range);
            }

            return result;
        }

        static string GetCellAddress(int row, int column)
        {
            string columnLetter = GetColumnLetter(column);
            return $"{columnLetter}{row}";
        }

        /// <summary>
        /// Converts a 1-based column number to Excel letters. For 28: (28-1) % 26 = 1 gives B and
        /// the number becomes (28-1)/26 = 1; then 0 gives A and the number becomes 0, so the result
        /// is AB. For 26 the first step gives Z and ends. Zero or a negative number returns an
        /// empty string.
        /// </summary>
        static string GetColumnLetter(int columnNumber)
        {
            string columnLetter = "";
            while (columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                columnLetter = Convert.ToChar('A' + modulo) + columnLetter;
                columnNumber = (columnNumber - modulo) / 26;
            }
            return columnLetter;
        }

        static double ConvertToDouble(object value)
        {
            if (value == null)
                return 0;

            try
            {
                if (value is double dValue)
                    return dValue;
                if (value is float fValue)
                    return fValue;
                if (value is int iValue)
                    return iValue;
                if (value is long lValue)
                    return lValue;
                if (value is decimal mValue)
                    return (double)mValue;
                if (value is string strValue)
                {
                    if (double.TryParse(strValue, out double result))
                        return result;
                    return 0;
                }

                // Fallback (may throw for some types)
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }

        // Called whenever the Rhino document is saved. Saves the workbook and, when the
        // document is saved under a new name, copies the workbook next to it.
        public bool saveExcel(DocumentSaveEventArgs e) 
        {
            // Returns true only when the workbook was copied to a new document name and released.
            // A name ending in .tmp, or not ending in .3dm, still has the workbook attached and
            // saved but skips the copy step.
            string strFileName = e.FileName;
            bool leaveSaveEvent = false;
            if (strFileName.EndsWith(".tmp")) { leaveSaveEvent = true; }
            if (!strFileName.EndsWith(".3dm")) { leaveSaveEvent = true; }                      

            bool objectsSolved = false;
            // First save after an attach reset: Excel is looked up for the current workbookPath
            // and, when that file exists, the workbook is opened so it can be saved.
            if (!ExcelAttached)
            {





                xlApp = FindExcelApplication(workbookPath);

                ExcelAttached = true;

                // since we need excel open from now

                
                if (System.IO.File.Exists(workbookPath))
                {
                    var Workbooks = xlApp.Workbooks;
                    xlWorkbook = Workbooks.Open(workbookPath);
                    // The Workbooks collection is a separate COM object, released as soon as Open
                    // has returned the workbook.
                    Marshal.ReleaseComObject(Workbooks);
                }



                if (xlWorkbook != null)
                    xlWorkbook.Save();

                objectsSolved = false;


            }
            else 
            {
               if (xlWorkbook != null)
                {
                    xlWorkbook.Save();
                  


                }
                objectsSolved = false;
            }

            

            // Both operands of & are evaluated; the copy branch needs a .3dm file name that
            // differs from the active document's path.
            if (e.FileName != RhinoDoc.ActiveDoc.Path & leaveSaveEvent == false) {



                objectsSolved = true;





                // Every 3dm in the full file name becomes xlsx, so D:\sails\wing.3dm gives
                // D:\sails\wing.xlsx.
                String strinArea = e.FileName.Replace("3dm", "xlsx");

                // the file is replaced every time the document is saved
                if (System.IO.File.Exists(workbookPath))
                {
                    // A failed copy is ignored, and workbookPath still moves to the new name
                    // below.
                    try
                    {

                        System.IO.File.Copy(workbookPath, strinArea, true);

                    }
                    catch (System.Exception)
                    {
                    }



                    workbookPath = strinArea;

                    
                      // The open workbook belongs to the old path; it is saved, closed and
                      // released, and the fields are nulled further down, so xlWorkbook no longer
                      // refers to it.
                      if (xlWorkbook != null)
                    {
                        xlWorkbook.Save();
                        xlWorkbook.Close();
                    }

                    

                    



                    if (xlRange != null)
                        Marshal.ReleaseComObject(xlRange);

                    if (xlWorksheet != null)
                        Marshal.ReleaseComObject(xlWorksheet);

                    //close and release

                    if (xlWorkbook != null)
                        Marshal.ReleaseComObject(xlWorkbook);

                    if (xlApp != null)
                    {
                        // Excel keeps running, only hidden; xlApp and ExcelAttached are kept.
                        xlApp.Visible = false;
                    }

                    
                        if (xlWorkbook != null)
                        {
                            xlWorkbook = null;
                        }

                    
                        if (xlRange != null)
                        {
                            xlRange = null;
                        }

                    
                        if (xlWorksheet != null)
                        {
                            xlWorksheet = null;
                        }

                }





            }
            
            return objectsSolved;



        }

        /// <summary>
        /// Releases the currently attached Excel workbook and quits Excel if it was
        /// created here or if no other workbooks are open.
        /// </summary>
        private void CloseAttachedExcel()
        {
            // Releases the shared workbook, worksheet and range references without closing the
            // workbook, then quits Excel when it was started here or has no workbooks left open.
            // Does nothing when no attach is recorded.
            if (ExcelAttached)
            {
                // Cleared first, so a later solve or save attaches again.
                ExcelAttached = false;

                // Clean up references

                if (xlWorkbook != null)
                    Marshal.ReleaseComObject(xlWorkbook);


                if (xlWorksheet != null)
                    Marshal.ReleaseComObject(xlWorksheet);


                if (xlRange != null)
                    Marshal.ReleaseComObject(xlRange);


                xlWorkbook = null;
                xlWorksheet = null;
                xlRange = null;

                // Quit Excel only if we created it, or if no other workbooks are open
                if (xlApp != null)
                {
                    if (WeCreatedExcel)
                    {
                        xlApp.Quit();
                    }
                    else
                    {
                        // Check if any other workbooks are open before quitting
                        var Workbooks = xlApp.Workbooks;
                        // Counted through a separately released Workbooks collection; an Excel
                        // started elsewhere is quit only when it holds no workbooks.
                        int workbookCount = Workbooks.Count;
                        Marshal.ReleaseComObject(Workbooks);
                        
                        if (workbookCount == 0)
                        {
                            xlApp.Quit();
                        }
                    }

                    Marshal.ReleaseComObject(xlApp);
                    xlApp = null;
                }
                WeCreatedExcel = false;

                // Force garbage collection to clean up COM references
                GC.Collect();
                // Two collect-and-wait passes let wrappers freed only by the first pass's
                // finalizers be collected too, so leftover COM references do not keep Excel alive.
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Closes the workbook without saving, releases all COM references and quits Excel under
        /// the same rule as CloseAttachedExcel, then kills the Excel process started here if it is
        /// still running. On any failure it falls back to the kill; either way the fields and flags
        /// end up reset.
        /// </summary>
        public void CloseExcel()
        {
            try
            {




                if (xlWorkbook != null)
                {
                    // Close(false) discards unsaved changes; saveExcel is what writes them.
                    xlWorkbook.Close(false);
                }

                if (xlRange != null)
                    Marshal.ReleaseComObject(xlRange);
                if (xlWorksheet != null)
                    Marshal.ReleaseComObject(xlWorksheet);


                if (xlWorkbook != null)
                    Marshal.ReleaseComObject(xlWorkbook);

                xlWorkbook = null;
                xlRange = null;
                xlWorksheet = null;

                // close and release
                if (xlApp != null)
                {
                    // Quit Excel only if we created it, or if no other workbooks are open
                    if (WeCreatedExcel)
                    {
                        xlApp.Quit();
                    }
                    else
                    {
                        // Check if any other workbooks are open before quitting
                        var Workbooks = xlApp.Workbooks;
                        int workbookCount = Workbooks.Count;
                        Marshal.ReleaseComObject(Workbooks);
                        
                        if (workbookCount == 0)
                        {
                            xlApp.Quit();
                        }
                    }

                    Marshal.ReleaseComObject(xlApp);
                    xlApp = null;
                }

                ExcelAttached = false;

                // Force garbage collection to clean up COM references
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();


                
                // Try to terminate Excel process only if we created it.
                // This is a last resort if xlApp.Quit() didn't work properly.
                if (WeCreatedExcel && ExcelProcessId != 0)
                {
                    // HasExited skips a process that already quit; GetProcessById throws when the
                    // id no longer exists, which the empty catch absorbs.
                    try
                    {
                        System.Diagnostics.Process excelProcess = System.Diagnostics.Process.GetProcessById(ExcelProcessId);
                        if (!excelProcess.HasExited)
                        {

                            excelProcess.Kill();
                        }


                    }
                    catch
                    {
                        // Process doesn't exist anymore or could not be terminated
                    }
                }
                WeCreatedExcel = false;
                ExcelProcessId = 0;

            }
            catch (System.Exception)
            {
                // Try to kill Excel process as fallback
                if (WeCreatedExcel && ExcelProcessId != 0)
                {
                    try
                    {
                        System.Diagnostics.Process excelProcess = System.Diagnostics.Process.GetProcessById(ExcelProcessId);
                        if (!excelProcess.HasExited)
                        {
                            excelProcess.Kill();
                        }
                    }
                    catch { }
                }

                // Ensure cleanup happens even if exceptions occur
                xlApp = null;
                xlWorkbook = null;
                xlRange = null;
                xlWorksheet = null;
                ExcelAttached = false;
                WeCreatedExcel = false;
                ExcelProcessId = 0;

                // Force garbage collection
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Writes six wing shape values to L3:L8, the cells InitializeWingShapeTable labels Span
        /// through Center sweep angle; L9, the guide-frame flag, is left as is. Does nothing until
        /// a worksheet is set.
        /// </summary>
        public void WriteWingShapeToExcel(double span, double chord,
            double wingtipPositionPct, double wingtipLengthPct, double wingtipAngle, double centerSweepAngle)
        {
            if (xlWorksheet == null) return;

            WriteDoubleToCell(xlWorksheet, 3, 12, span);
            WriteDoubleToCell(xlWorksheet, 4, 12, chord);
            WriteDoubleToCell(xlWorksheet, 5, 12, wingtipPositionPct);
            WriteDoubleToCell(xlWorksheet, 6, 12, wingtipLengthPct);
            WriteDoubleToCell(xlWorksheet, 7, 12, wingtipAngle);
            WriteDoubleToCell(xlWorksheet, 8, 12, centerSweepAngle);
        }

        /// <summary>
        /// Writes one number and releases the range; failures are swallowed, so a failed write
        /// leaves the cell unchanged without notice.
        /// </summary>
        static void WriteDoubleToCell(Excel._Worksheet ws, int row, int column, double value)
        {
            Excel.Range range = null;
            try
            {
                string cellAddress = GetCellAddress(row, column);
                range = (Excel.Range)ws.Range[cellAddress];
                range.Value2 = value;
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (range != null)
                    Marshal.ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Maps excelApp to its process through the main window handle, which lets CloseExcel kill
        /// an instance started here.
        /// </summary>
        private static int GetExcelProcessId(Excel.Application excelApp)
        {
            // Use the window handle to find the process ID
            uint processId;
            if (excelApp.Hwnd == 0) return 0; // no Excel window (e.g. outside Windows): no process to track
            GetWindowThreadProcessId(new IntPtr(excelApp.Hwnd), out processId);
            // The uint from Win32 is cast to int for Process.GetProcessById.
            return (int)processId;
        }

    }


}
