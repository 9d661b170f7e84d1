using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Calleria.ExcelMan
{
    public partial class ExcelManager
    {
        // Opens the workbook in the given Excel (an already open one is reused), brings a legacy sheet 1 up to date
        // and reads the wing parameters from it.
        public Canopy.ChannelData readFile(string path, Excel.Application app)
        {
            xlApp = app;
            var Workbooks = app.Workbooks;
            xlWorkbook = Workbooks.Open(path);
            Marshal.ReleaseComObject(Workbooks);
            xlWorksheet = (Excel._Worksheet)xlWorkbook.Sheets[1];
            xlRange = xlWorksheet.UsedRange;

            // Our own writes must not come back through the sheet-change handler.
            bool enableEvents = app.EnableEvents;
            app.EnableEvents = false;
            try
            {
                HandleLegacyExcelFormatMigration(xlWorksheet);
                InitializeWingShapeTable(xlWorksheet);
                WriteFileNameIntoWorkbook();
                WriteSurfaceAreaIntoWorkbook(xlRange);
            }
            finally
            {
                app.EnableEvents = enableEvents;
            }

            _fastParamRead(xlWorksheet, out Canopy.ChannelData sortedData);
            sortedData.Process();
            return sortedData;
        }

        public bool IsOpened(string docPath, Excel.Application app)
        {
            var Workbooks = app.Workbooks;
            try
            {
                foreach (Excel.Workbook wb in Workbooks)
                {
                    if (string.Equals(wb.FullName, docPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            finally
            {
                Marshal.ReleaseComObject(Workbooks);
            }
        }
    }
}
