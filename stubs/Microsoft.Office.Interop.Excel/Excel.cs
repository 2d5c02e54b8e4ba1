// Stand-in for Excel's automation model (Microsoft.Office.Interop.Excel and Microsoft.Office.Core).
// Excel is a host program this machine lacks; this plain replacement holds only the members the
// converter calls and hands the workbook work on to NPOI. Quit, Close and the flags do nothing.
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Core
{
    public enum MsoAutomationSecurity
    {
        msoAutomationSecurityForceDisable = 3
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlPlatform { xlWindows = 2 }
    public enum XlFileFormat { xlWorkbookNormal = -4143, xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlExclusive = 3 }
    public enum XlPasteType { xlPasteAll = -4104 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }

    public class Application
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool EnableEvents { get; set; }
        public bool ScreenUpdating { get; set; }
        public Microsoft.Office.Core.MsoAutomationSecurity AutomationSecurity { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
        }
    }

    public class ApplicationClass : Application
    {
    }

    public class Workbooks
    {
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter,
            object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            // This stub ignores every argument except Filename, including Password and ReadOnly,
            // whereas Excel uses Password to open a protected workbook.
            using (FileStream stream = File.OpenRead(Filename))
            {
                return new Workbook(WorkbookFactory.Create(stream));
            }
        }
    }

    public class Workbook
    {
        internal readonly IWorkbook book;

        internal Workbook(IWorkbook book)
        {
            this.book = book;
            Worksheets = new Sheets(this);
        }

        public Sheets Worksheets { get; }
        public bool RemovePersonalInformation { get; set; }
        public bool Saved { get; set; }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }

        /// <summary>
        /// Writes a real .xls (xlWorkbookNormal, cut to 65536 rows and 256 columns) or .xlsx
        /// (xlOpenXMLWorkbook) by copying every sheet's cell values.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage,
            object TextVisualLayout, object Local)
        {
            // Copies only cell values, with formulas saved as their cached results and no
            // formatting or the other options, whereas Excel's SaveAs writes the whole workbook.
            bool xls = FileFormat is XlFileFormat && (XlFileFormat)FileFormat == XlFileFormat.xlWorkbookNormal;
            IWorkbook target = xls ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            for (int index = 0; index < book.NumberOfSheets; index++)
            {
                ISheet from = book.GetSheetAt(index);
                ISheet to = target.CreateSheet(from.SheetName);
                foreach (IRow row in from)
                {
                    if (xls && row.RowNum > 65535)
                        break;
                    Range.CopyRow(row, to.CreateRow(row.RowNum), 0, xls ? 256 : int.MaxValue);
                }
            }
            using (FileStream stream = new FileStream(Filename.ToString(), FileMode.Create))
            {
                target.Write(stream);
            }
        }
    }

    public class Sheets
    {
        private readonly Workbook workbook;

        internal Sheets(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public int Count
        {
            get { return workbook.book.NumberOfSheets; }
        }

        [System.Runtime.CompilerServices.IndexerName("Items")]
        public object this[object Index]
        {
            get { return get_Item(Index); }
        }

        public object get_Item(object Index)
        {
            // Only a 1-based number works here, whereas Excel also accepts a sheet name.
            return new Worksheet(workbook.book, workbook.book.GetSheetAt(Convert.ToInt32(Index) - 1));
        }

        /// <summary>Adds an empty sheet after the last one.</summary>
        public object Add(object Before, object After, object Count, object Type)
        {
            // Before, After, Count and Type are ignored and the new sheet always goes last. Excel
            // puts it before the active sheet when neither Before nor After is given.
            int number = workbook.book.NumberOfSheets + 1;
            while (workbook.book.GetSheet("Sheet" + number) != null)
                number++;
            return new Worksheet(workbook.book, workbook.book.CreateSheet("Sheet" + number));
        }
    }

    public class Worksheet
    {
        private readonly IWorkbook book;
        internal readonly ISheet sheet;

        internal Worksheet(IWorkbook book, ISheet sheet)
        {
            this.book = book;
            this.sheet = sheet;
        }

        /// <summary>From A1 to the last row and column that hold a cell.</summary>
        public Range UsedRange
        {
            get
            {
                int columns = 1;
                foreach (IRow row in sheet)
                    columns = Math.Max(columns, (int)row.LastCellNum);
                return new Range(sheet, 1, 1, Math.Max(sheet.LastRowNum + 1, 1), columns);
            }
        }

        public Range Cells
        {
            get { return new Range(sheet, 1, 1, 1048576, 16384); }
        }

        /// <summary>The rectangle between two A1-style addresses.</summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            NPOI.SS.Util.CellReference first = new NPOI.SS.Util.CellReference(Cell1.ToString());
            NPOI.SS.Util.CellReference last = new NPOI.SS.Util.CellReference(Cell2.ToString());
            return new Range(sheet, first.Row + 1, first.Col + 1, last.Row + 1, last.Col + 1);
        }

        /// <summary>Moves the sheet to just after the sheet given as After.</summary>
        public void Move(object Before, object After)
        {
            // Before is ignored, and a missing After makes this do nothing. Excel, given neither
            // Before nor After, moves the sheet into a new workbook.
            Worksheet after = After as Worksheet;
            if (after == null)
                return;
            int from = book.GetSheetIndex(sheet);
            int to = book.GetSheetIndex(after.sheet);
            book.SetSheetOrder(sheet.SheetName, from > to ? to + 1 : to);
        }
    }

    /// <summary>A rectangle of cells, rows and columns counted from 1.</summary>
    public class Range
    {
        private static Range copied;
        private readonly ISheet sheet;
        private readonly int firstRow, firstColumn, lastRow, lastColumn;
        private bool countColumns;

        internal Range(ISheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
        }

        public Range Rows
        {
            get { return this; }
        }

        public Range Columns
        {
            get { return new Range(sheet, firstRow, firstColumn, lastRow, lastColumn) { countColumns = true }; }
        }

        public int Count
        {
            get { return countColumns ? lastColumn - firstColumn + 1 : lastRow - firstRow + 1; }
        }

        public Range EntireRow
        {
            get { return new Range(sheet, firstRow, 1, lastRow, 16384); }
        }

        /// <summary>The first cell as it is shown, an empty string when it holds nothing.</summary>
        public object Text
        {
            get
            {
                IRow row = sheet.GetRow(firstRow - 1);
                ICell cell = row == null ? null : row.GetCell(firstColumn - 1);
                return cell == null ? string.Empty : new DataFormatter().FormatCellValue(cell);
            }
        }

        /// <summary>The single cell at a row and column counted from this range's first cell; a set writes its text.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = firstRow + Convert.ToInt32(RowIndex) - 1;
                int column = firstColumn + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(sheet, row, column, row, column);
            }
            set
            {
                int row = firstRow + Convert.ToInt32(RowIndex) - 2;
                int column = firstColumn + Convert.ToInt32(ColumnIndex) - 2;
                // The value is always written as text, whereas Excel stores a number as a number.
                IRow cells = sheet.GetRow(row) ?? sheet.CreateRow(row);
                (cells.GetCell(column) ?? cells.CreateCell(column)).SetCellValue(Convert.ToString(value));
            }
        }

        public object Copy(object Destination)
        {
            // Destination is ignored and nothing reaches the clipboard; the range is only kept for
            // the next PasteSpecial. Excel copies to Destination or the clipboard.
            copied = this;
            return true;
        }

        /// <summary>Pastes the copied cells with this range's first cell as their top left.</summary>
        public object PasteSpecial(XlPasteType Paste, XlPasteSpecialOperation Operation, object SkipBlanks, object Transpose)
        {
            // Paste, Operation, SkipBlanks and Transpose are ignored and only values are pasted,
            // whereas Excel's xlPasteAll also brings formulas and formats.
            for (int index = copied.firstRow - 1; index < copied.lastRow; index++)
            {
                IRow from = copied.sheet.GetRow(index);
                if (from == null)
                    continue;
                int target = firstRow - 1 + index - (copied.firstRow - 1);
                CopyRow(from, sheet.GetRow(target) ?? sheet.CreateRow(target), copied.firstColumn - 1, copied.lastColumn,
                    firstColumn - 1 - (copied.firstColumn - 1));
            }
            return true;
        }

        /// <summary>Copies the values of the cells in columns [first, last) of one row into another.</summary>
        internal static void CopyRow(IRow from, IRow to, int first, int last, int shift = 0)
        {
            foreach (ICell cell in from)
            {
                if (cell.ColumnIndex < first || cell.ColumnIndex >= last)
                    continue;
                ICell copy = to.CreateCell(cell.ColumnIndex + shift);
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                if (type == CellType.Numeric)
                    copy.SetCellValue(cell.NumericCellValue);
                else if (type == CellType.Boolean)
                    copy.SetCellValue(cell.BooleanCellValue);
                else if (type == CellType.String)
                    copy.SetCellValue(cell.StringCellValue);
            }
        }
    }
}
