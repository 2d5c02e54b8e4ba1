/*
 * Converts each path in tobeconverted whose extension looks like .xls into an .xlsx workbook under
 * dirpathwo. Every source sheet becomes one output sheet of text values, and the first and then
 * every third non-empty value on a sheet is rewritten with a "Demo" prefix. Each file is first
 * read into the shared result DataSet with ExcelDataReader; if that read fails, the file is read
 * again with NPOI's HSSFWorkbook and its cells are copied at their own row and column indexes.
 * When the plain target name already exists, stopask, the Ask_Message dialog and the overrite,
 * rename and replace flags decide between deleting the old file and writing a numbered copy.
 * Progress goes to the wait window through inc, written files reach listBox2 through Invoke, and
 * the finally block resets the shared flags for the next run.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace TorteDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Converts the xls excel files into xlsx workbooks without keepheader
        /// </summary>
        private void ProgressWorkerMethodxlsxwithout(object sender, Jacksonsoft.WaitWindowEventArgs e)
        {
            // This try has no catch of its own, so an exception that escapes the per-file handlers
            // ends the run and propagates to the caller. The finally block still runs in that
            // case, so the dialog flags and stopask are reset whether the run ends normally, by a
            // break, or by an exception.
            try
            {
                // inc counts every file taken from tobeconverted in this run, including files that
                // are skipped, missing or not converted. After each file's outcome it is assigned
                // to IncrementMar, so the bar moves for every file whether or not an output
                // workbook was written.
                inc = 0;
                // The bar's maximum is the full list length, not the cap of five conversions. A
                // run that ends early through a cancel, the cap or a destination error therefore
                // finishes with the bar below its maximum.
                e.Window.maxBar = tobeconverted.Count;
                // The progress position starts at zero for this run; each later update assigns the
                // running inc value after a file has been handled.
                e.Window.IncrementMar = 0;
                e.Window.setvisible = false;
                // Files are handled in list order. The index i feeds only the list lookup and the
                // "Count:" text, while inc tracks the same count separately for the progress bar.
                for (int i = 0; i < tobeconverted.Count; i++)
                {
                    // The cancel flag is checked once per file, before any work on it. It is
                    // cleared on the way out so the next run does not stop at once. Inside the
                    // DataSet copy loops the same flag only cuts a sheet short, and this check
                    // then ends the run at the next file.
                    if (stopprocees)
                    {
                        stopprocees = false;
                        break;
                    }
                    // convlimit caps the run at five conversions. Paths are added before work
                    // starts and removed again when the file is missing or cannot be read, so
                    // mostly written files (and ones that ran out of memory) stay counted. Trace:
                    // with four entries the fifth file passes this test and is converted, making
                    // five, and the loop ends at the top of the next iteration. This method never
                    // clears convlimit, so entries left from an earlier run still count here.
                    if (convlimit.Count >= 5)
                    {
                        break;
                    }
                    // Entries are turned into strings with ToString. fileName has no folder and no
                    // extension, so "C:\data\Sales.xls" gives "Sales", which is then reused for
                    // both output names.
                    string path = tobeconverted[i].ToString();
                    string fileName = Path.GetFileNameWithoutExtension(path);
                    e.Window.Message = "Converting Files:" + path;
                    // Shows a one-based position, for example "Count:3/10" while the third of ten
                    // files is handled.
                    e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                    inc++;

                    // GetExtension includes the leading dot, such as ".xls"; a path without an
                    // extension gives an empty string, which fails the test below and is sent to
                    // savesameext.
                    string extension = Path.GetExtension(path);

                    // The test is a case-insensitive substring match, so ".xls" and ".XLS" pass
                    // and ".xlsx" fails. Any other extension that contains ".xls" but not ".xlsx",
                    // such as ".xlsm", also passes and is read as a binary workbook.
                    if (extension.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && extension.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        // The path takes a slot in the cap as soon as work begins; the not-found
                        // branch and the read-failure handlers below remove it again.
                        convlimit.Add(path);
                        // The handlers after this try decide whether a failure skips only this
                        // file or ends the whole run: out of memory and unclassified errors skip
                        // the file, while FileNotFoundException and other I/O errors show a
                        // message and stop.
                        try
                        {
                            // Declared outside the inner try so its catch can still dispose a
                            // reader that was created before the failure.
                            Excel.IExcelDataReader excelReader = null;
                            // Existence is checked at conversion time; a path that is gone by now
                            // is recorded in notfoundfile instead of being read.
                            if (System.IO.File.Exists(path))
                            {
                                System.IO.FileStream stream = null;
                                // Cleared per file so that a failed read falls back to NPOI
                                // instead of writing the previous file's tables.
                                result = null;
                                // Any exception while opening or reading with ExcelDataReader is
                                // swallowed here. result then stays null and the NPOI branch
                                // further down reads the same file instead.
                                try
                                {
                                    //Reading from a binary Excel file ('97-2003 format; *.xls)
                                    stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                    excelReader = Excel.ExcelReaderFactory.CreateBinaryReader(stream);
                                    stream.Close();
                                    // DataSet - The result of each spreadsheet will be created in the result.Tables
                                    result = excelReader.AsDataSet();
                                    excelReader.IsFirstRowAsColumnNames = false;
                                    // Free resources (IExcelDataReader is IDisposable)
                                    excelReader.Dispose();
                                    excelReader = null;
                                }
                                catch (Exception)
                                {
                                    // Cleanup failures are ignored so that the NPOI fallback still
                                    // gets its chance to read the file.
                                    try
                                    {
                                        if (stream != null)
                                            stream.Close();
                                        if (excelReader != null)
                                            excelReader.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                }
                                // w and table live outside the branches because the code after
                                // each sheet loop clears or disposes them once the workbook is
                                // saved.
                                OfficeOpenXml.ExcelWorksheet w = null;
                                System.Data.DataTable table = null;
                                // The output folder is created the first time it is needed. Only
                                // DirectoryNotFoundException is handled here; other failures from
                                // CreateDirectory, such as IOException, reach the handlers after
                                // the outer try.
                                if (!Directory.Exists(dirpathwo))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(dirpathwo);
                                    }
                                    catch (DirectoryNotFoundException)
                                    {
                                        // The break leaves the loop over files and ends the run.
                                        // Nothing is recorded for this path, which keeps its slot
                                        // in convlimit.
                                        MessageBox.Show("Unable to continue saving converted files" + System.Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                        break;
                                    }
                                }
                                // Checked again so that the conversion below runs only when the
                                // folder really exists after the create attempt.
                                if (Directory.Exists(dirpathwo))
                                {
                                    // file is the plain target name used when there is no clash
                                    // and by the overwrite choice; file1 is the numbered name used
                                    // by the rename and replace choices.
                                    string file = Path.Combine(dirpathwo, fileName + ".xlsx");
                                    string file1 = Path.Combine(dirpathwo, fileName + "_1.xlsx");
                                    // Finds the first free numbered name. Trace: with Sales_1.xlsx
                                    // and Sales_2.xlsx present, the loop builds Sales_1 (taken,
                                    // count becomes 2), then Sales_2 (taken, count 3), then
                                    // Sales_3, which is free. With Sales_1 absent the loop never
                                    // runs and file1 stays Sales_1.xlsx.
                                    int count = 1;
                                    while (System.IO.File.Exists(file1))
                                    {
                                        file1 = Path.Combine(dirpathwo, fileName + "_" + count + ".xlsx");
                                        count++;
                                    }
                                    // A non-null result means ExcelDataReader read this file; result
                                    // is cleared before each read, so no earlier file's DataSet is
                                    // reused.
                                    if (result != null)
                                    {
                                        // Only a clash with the plain name leads to the choice
                                        // below; file1 was already found free by the loop above.
                                        if (System.IO.File.Exists(file))
                                        {

                                            // The dialog is shown only while stopask is true. The
                                            // overwrite and rename branches set stopask to false,
                                            // and because overrite, rename and replace are reset
                                            // only in the finally block, later clashes in the same
                                            // run reuse the earlier choice without asking.
                                            if (stopask)
                                            {
                                                Ask_Message Am = new Ask_Message();
                                                Am.ShowDialog();
                                            }
                                            // The three choices are tested with separate ifs, not
                                            // else-if, so the flags are read in the order
                                            // overwrite, rename, replace.
                                            if (overrite)
                                            {
                                                stopask = false;
                                                // The FileInfo is built before the delete.
                                                // ExcelPackage opens a FileInfo's file when it
                                                // exists and starts a new workbook when it does not,
                                                // so deleting first makes Save write a fresh
                                                // workbook instead of adding sheets next to the old
                                                // ones.
                                                System.IO.FileInfo existingFile = new System.IO.FileInfo(file);
                                                if (System.IO.File.Exists(file))
                                                {
                                                    System.IO.File.Delete(file);
                                                }
                                                using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                {
                                                    // One output worksheet is added per DataTable, in
                                                    // the order the DataSet holds them.
                                                    for (int j = 0; j < result.Tables.Count; j++)
                                                    {
                                                        table = result.Tables[j];
                                                        // DataTable.ToString returns the table's name when
                                                        // no DisplayExpression is set, so each output sheet
                                                        // takes the name the reader gave the table.
                                                        string worksheetname = table.ToString();

                                                        //create a WorkSheet
                                                        w = package.Workbook.Worksheets.Add(worksheetname);
                                                        // add all the content from the DataTable, starting at cell A1
                                                        int colIndex1 = 1, rowIndex1 = 1, coun = 2;
                                                        // Rows and columns are written from A1 with
                                                        // one-based indexes. coun starts at 2, so the very
                                                        // first non-empty value on a sheet already reaches 3
                                                        // and receives the prefix.
                                                        foreach (System.Data.DataRow dataRow in table.Rows)
                                                        {
                                                            //new row   
                                                            foreach (System.Data.DataColumn dc in table.Columns)
                                                            {
                                                                // DBNull values are neither written nor counted, but
                                                                // their column still advances below, so later values
                                                                // in the row keep their positions.
                                                                if (dataRow[dc.ColumnName] != System.DBNull.Value)
                                                                {
                                                                    // coun is declared per table, so it carries across
                                                                    // rows within a sheet and restarts on the next
                                                                    // sheet. Trace: the 1st, 4th, 7th and so on
                                                                    // non-empty values of a sheet reach 3; after each
                                                                    // one the counter drops to 0 and climbs through 1
                                                                    // and 2 again.
                                                                    coun++;
                                                                    if (coun == 3)
                                                                    {
                                                                        try
                                                                        {
                                                                            // Remove(0, 2) drops the first two characters and
                                                                            // Insert puts "Demo" in front, so "AB123" becomes
                                                                            // "123" and then "Demo123".
                                                                            string cellText = dataRow[dc.ColumnName].ToString();
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            w.Cells[rowIndex1, colIndex1].Value = demoText;
                                                                            coun = 0;
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            // A value shorter than two characters makes Remove
                                                                            // throw; the cell is then left empty and the counter
                                                                            // still restarts. Trace: "7" throws, nothing is
                                                                            // written, and the next prefixed value is three
                                                                            // non-empty values later.
                                                                            coun = 0;
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        // Values go in as the text from ToString, so numbers
                                                                        // and dates are stored as strings formatted by the
                                                                        // current culture rather than as typed cells.
                                                                        w.Cells[rowIndex1, colIndex1].Value = dataRow[dc.ColumnName].ToString();
                                                                    }
                                                                }
                                                                // cell   
                                                                colIndex1++;

                                                            }
                                                            // Moves to the next output row and back to column A
                                                            // for every source row, including rows whose values
                                                            // were all DBNull.
                                                            rowIndex1++;
                                                            colIndex1 = 1;
                                                            // The cancel flag is checked after each full row. It
                                                            // stays set, so each later table in the same file
                                                            // gets only its first row copied before this break,
                                                            // and the partly filled workbook is still saved.
                                                            if (stopprocees)
                                                                break;
                                                        }
                                                        w = null;
                                                    }
                                                    package.Save();
                                                    package.Dispose();
                                                }
                                                // The DataSet and the last copied table are disposed
                                                // once the workbook is saved; table always points at
                                                // the last DataTable of the loop.
                                                result.Dispose();
                                                table.Dispose();
                                                existingFile = null;
                                                w = null;
                                                result = null;
                                                // Forces a collection after the DataSet and the
                                                // package have been released, before the next file
                                                // is read.
                                                GC.Collect();
                                                // Control.Invoke runs AddItemconverted on the thread
                                                // that owns listBox2 and waits for it to finish; the
                                                // list receives the plain name, which now holds the
                                                // new workbook.
                                                listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file });
                                                e.Window.IncrementMar = inc;
                                            }
                                            // The rename choice keeps the existing file and writes
                                            // to the free numbered name. Setting stopask to false
                                            // means later clashes in this run are also renamed
                                            // without asking.
                                            if (rename)
                                            {
                                                stopask = false;
                                                // No delete is needed here, since file1 was found
                                                // free, so ExcelPackage starts a new workbook at
                                                // that path.
                                                System.IO.FileInfo existingFile = new System.IO.FileInfo(file1);
                                                using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                {
                                                    for (int j = 0; j < result.Tables.Count; j++)
                                                    {
                                                        table = result.Tables[j];
                                                        string worksheetname = table.ToString();
                                                        //create a WorkSheet
                                                        w = package.Workbook.Worksheets.Add(worksheetname);

                                                        // add all the content from the DataTable, starting at cell A1
                                                        int colIndex = 1, rowIndex = 1, cou = 2;
                                                        // Copies the table exactly as in the overwrite
                                                        // branch: one-based positions from A1, DBNull values
                                                        // skipped without counting, and the first then every
                                                        // third counted value prefixed with "Demo".
                                                        foreach (System.Data.DataRow dataRow in table.Rows)
                                                        {
                                                            //new row   
                                                            foreach (System.Data.DataColumn dc in table.Columns)
                                                            {
                                                                if (dataRow[dc.ColumnName] != System.DBNull.Value)
                                                                {
                                                                    cou++;
                                                                    if (cou == 3)
                                                                    {
                                                                        try
                                                                        {
                                                                            string cellText = dataRow[dc.ColumnName].ToString();
                                                                            // Same rewrite as above: "AB123" becomes "Demo123",
                                                                            // and text shorter than two characters throws and
                                                                            // leaves the cell empty.
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            w.Cells[rowIndex, colIndex].Value = demoText;
                                                                            cou = 0;
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            cou = 0;
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        w.Cells[rowIndex, colIndex].Value = dataRow[dc.ColumnName].ToString();
                                                                    }
                                                                }
                                                                // cell   
                                                                colIndex++;
                                                            }
                                                            rowIndex++;
                                                            colIndex = 1;
                                                            // The cancel check works per row here too; the
                                                            // numbered workbook is still saved with whatever
                                                            // rows were copied.
                                                            if (stopprocees)
                                                                break;
                                                        }
                                                        w = null;
                                                    }
                                                    package.Save();
                                                    package.Dispose();
                                                }
                                                existingFile = null;
                                                w = null;
                                                result.Dispose();
                                                table.Dispose();
                                                result = null;
                                                table = null;
                                                // The list receives the numbered name, because that
                                                // is where this branch wrote the workbook.
                                                listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file1 });
                                                e.Window.IncrementMar = inc;


                                            }
                                            // The replace choice also writes to the numbered name,
                                            // like rename; it differs in setting stopask back to
                                            // true, so the dialog appears again at the next clash
                                            // in this run.
                                            if (replace)
                                            {
                                                stopask = true;
                                                // file1 is free, so a new workbook is started at the
                                                // numbered path.
                                                System.IO.FileInfo existingFile = new System.IO.FileInfo(file1);
                                                using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                {


                                                    for (int j = 0; j < result.Tables.Count; j++)
                                                    {
                                                        table = result.Tables[j];
                                                        string worksheetname = table.ToString();
                                                        //create a WorkSheet
                                                        w = package.Workbook.Worksheets.Add(worksheetname);

                                                        // add all the content from the DataTable, starting at cell A1
                                                        int colIndex = 1, rowIndex = 1, cou = 2;
                                                        // Same copy loop as the other branches; cou restarts
                                                        // at 2 for each table, so the first non-empty value
                                                        // of each sheet gets the prefix.
                                                        foreach (System.Data.DataRow dataRow in table.Rows)
                                                        {
                                                            //new row   
                                                            foreach (System.Data.DataColumn dc in table.Columns)
                                                            {
                                                                if (dataRow[dc.ColumnName] != System.DBNull.Value)
                                                                {
                                                                    cou++;
                                                                    if (cou == 3)
                                                                    {
                                                                        try
                                                                        {
                                                                            string cellText = dataRow[dc.ColumnName].ToString();
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            w.Cells[rowIndex, colIndex].Value = demoText;
                                                                            cou = 0;
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            cou = 0;
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        w.Cells[rowIndex, colIndex].Value = dataRow[dc.ColumnName].ToString();
                                                                    }
                                                                }
                                                                // cell   
                                                                colIndex++;
                                                            }
                                                            rowIndex++;
                                                            colIndex = 1;
                                                            // Rows stop at a cancel request while the remaining
                                                            // tables each still get a first row.
                                                            if (stopprocees)
                                                                break;
                                                        }
                                                        w = null;
                                                    }
                                                    package.Save();
                                                    package.Dispose();
                                                }
                                                // Releases the DataSet and the last table before the
                                                // next file, as the other branches do.
                                                result.Dispose();
                                                table.Dispose();
                                                existingFile = null;
                                                w = null;
                                                result = null;
                                                table = null;
                                                GC.Collect();
                                                // Reports the numbered name that now holds the
                                                // workbook.
                                                listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file1 });
                                                e.Window.IncrementMar = inc;
                                            }
                                        }
                                        else
                                        {
                                            // No clash: the plain name is free, so no dialog is
                                            // shown and ExcelPackage starts a new workbook at that
                                            // path.
                                            System.IO.FileInfo existingFile = new System.IO.FileInfo(file);
                                            using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                            {


                                                // One output sheet per DataTable, filled with the
                                                // same counting and prefix rule as the clash
                                                // branches.
                                                for (int j = 0; j < result.Tables.Count; j++)
                                                {
                                                    table = result.Tables[j];
                                                    string worksheetname = table.ToString();

                                                    //create a WorkSheet
                                                    w = package.Workbook.Worksheets.Add(worksheetname);

                                                    // add all the content from the DataTable, starting at cell A1
                                                    int colIndex = 1, rowIndex = 1, cou = 2;
                                                    foreach (System.Data.DataRow dataRow in table.Rows)
                                                    {
                                                        //new row   
                                                        foreach (System.Data.DataColumn dc in table.Columns)
                                                        {
                                                            // DBNull values leave their cell empty and do not
                                                            // advance cou, although the column index still moves
                                                            // on.
                                                            if (dataRow[dc.ColumnName] != System.DBNull.Value)
                                                            {
                                                                cou++;
                                                                if (cou == 3)
                                                                {
                                                                    try
                                                                    {
                                                                        string cellText = dataRow[dc.ColumnName].ToString();
                                                                        string trimmedText = cellText.Remove(0, 2);
                                                                        string demoText = trimmedText.Insert(0, "Demo");
                                                                        w.Cells[rowIndex, colIndex].Value = demoText;
                                                                        cou = 0;
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                        cou = 0;
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    w.Cells[rowIndex, colIndex].Value = dataRow[dc.ColumnName].ToString();
                                                                }
                                                            }
                                                            // cell   
                                                            colIndex++;

                                                        }
                                                        rowIndex++;
                                                        colIndex = 1;
                                                        // A cancel request ends the current sheet after its
                                                        // current row; the file is still saved and listed.
                                                        if (stopprocees)
                                                            break;
                                                    }
                                                    w = null;
                                                }
                                                package.Save();
                                                package.Dispose();
                                            }
                                            existingFile = null;
                                            // table is disposed before result here; both refer to
                                            // data already written to the saved package.
                                            table.Dispose();
                                            result.Dispose();
                                            result = null;
                                            table = null;
                                            GC.Collect();
                                            // The list receives the plain name this branch wrote
                                            // to.
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file });
                                            e.Window.IncrementMar = inc;
                                        }
                                    }
                                    else
                                    {
                                        // Reached only when result is null, meaning the
                                        // ExcelDataReader read failed; NPOI then reads the same
                                        // path as a binary workbook.
                                        NPOI.HSSF.UserModel.HSSFWorkbook hssfwb = null;
                                        System.IO.FileStream hstream = null;
                                        try
                                        {
                                            hstream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                            hssfwb = new NPOI.HSSF.UserModel.HSSFWorkbook(hstream);
                                            hstream.Close();
                                        }
                                        catch
                                        {
                                            // On a failed NPOI read the stream is closed, ignoring
                                            // any error from Close itself.
                                            try
                                            {
                                                if (hstream != null)
                                                    hstream.Close();
                                            }
                                            catch
                                            {
                                            }
                                            // Unless a cancel is pending, the path gives back its
                                            // slot in the cap, is handed to savenotconverted, and
                                            // the bar moves on. With a cancel pending nothing is
                                            // recorded, the slot stays taken, and the loop top
                                            // then ends the run.
                                            if (!stopprocees)
                                            {
                                                convlimit.Remove(path);
                                                savenotconverted(path);
                                                e.Window.IncrementMar = inc;
                                            }
                                        }
                                        // hssfwb stays null when the read failed, and then nothing
                                        // more is done for this file.
                                        if (hssfwb != null)
                                        {
                                            // The evaluator and formatter are built once per file
                                            // and passed to GetValue for every cell; the formatter
                                            // uses the fixed en-US culture rather than the
                                            // machine's culture.
                                            NPOI.SS.UserModel.IFormulaEvaluator formulaEvaluator = new NPOI.HSSF.UserModel.HSSFFormulaEvaluator(hssfwb);
                                            NPOI.SS.UserModel.DataFormatter dataFormat = new NPOI.HSSF.UserModel.HSSFDataFormatter(new System.Globalization.CultureInfo("en-US"));
                                            // Clash handling matches the DataSet path: the dialog
                                            // only while stopask is true, then overwrite, rename
                                            // and replace tested one after another.
                                            if (System.IO.File.Exists(file))
                                            {

                                                if (stopask)
                                                {
                                                    Ask_Message Am = new Ask_Message();
                                                    Am.ShowDialog();
                                                }
                                                // Overwrite deletes the old file first, so
                                                // ExcelPackage starts a new workbook instead of
                                                // opening the existing one.
                                                if (overrite)
                                                {
                                                    stopask = false;
                                                    System.IO.FileInfo existingFile = new System.IO.FileInfo(file);
                                                    if (System.IO.File.Exists(file))
                                                    {
                                                        System.IO.File.Delete(file);
                                                    }
                                                    using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                    {

                                                        // One output sheet per source sheet, in workbook
                                                        // order, each named with the source sheet's own
                                                        // name.
                                                        for (int sh = 0; sh < hssfwb.NumberOfSheets; sh++)
                                                        {
                                                            NPOI.SS.UserModel.ISheet sheet = hssfwb.GetSheetAt(sh); //get sheet
                                                            // The counters are declared per sheet, so the prefix
                                                            // count restarts on each sheet and the first cell of
                                                            // a sheet gets the prefix.
                                                            int colIndex1 = 1, rowIndex1 = 1, coun = 2;
                                                            w = package.Workbook.Worksheets.Add(sheet.SheetName);
                                                            // NPOI enumerates only the rows and cells that exist
                                                            // in the file. Output positions come from the rows'
                                                            // and cells' own indexes, so gaps stay where they are.
                                                            foreach (NPOI.SS.UserModel.IRow row in sheet)
                                                            {
                                                                // RowNum is zero-based and EPPlus rows are
                                                                // one-based, so source row 0 lands in output row 1.
                                                                rowIndex1 = row.RowNum + 1;
                                                                foreach (NPOI.SS.UserModel.ICell cell in row)
                                                                {
                                                                    // ColumnIndex is zero-based too, so a cell at index
                                                                    // 2 lands in column 3, which is column C.
                                                                    colIndex1 = cell.ColumnIndex + 1;
                                                                    // Unlike the DataSet path, the counter advances for
                                                                    // every cell NPOI yields, including present cells
                                                                    // whose text turns out empty, and it advances before
                                                                    // GetValue is called.
                                                                    coun++;
                                                                    try
                                                                    {
                                                                        // If GetValue throws, the outer catch leaves the cell
                                                                        // empty; the next cell still takes its own column.
                                                                        string cellText = GetValue(cell, dataFormat, formulaEvaluator);
                                                                        if (coun == 3)
                                                                        {
                                                                            try
                                                                            {
                                                                                // Same rewrite as the DataSet path: "AB123" becomes
                                                                                // "Demo123", and text shorter than two characters
                                                                                // throws, leaving the cell empty and resetting the
                                                                                // counter.
                                                                                string trimmedText = cellText.Remove(0, 2);
                                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                                w.Cells[rowIndex1, colIndex1].Value = demoText;
                                                                                coun = 0;
                                                                            }
                                                                            catch (Exception)
                                                                            {
                                                                                coun = 0;
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            // Values are written as the formatted text from
                                                                            // GetValue, not as typed numbers or dates.
                                                                            w.Cells[rowIndex1, colIndex1].Value = cellText;
                                                                        }
                                                                        colIndex1++;
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                    }
                                                                }
                                                                rowIndex1++;
                                                                colIndex1 = 1;
                                                            }
                                                        }
                                                        package.Save();
                                                        package.Dispose();
                                                    }
                                                    existingFile = null;
                                                    w = null;
                                                    // Only the package is released here; hssfwb is a
                                                    // local that goes out of use when this file's
                                                    // iteration ends.
                                                    GC.Collect();
                                                    // Reports the plain name that the overwrite branch
                                                    // rewrote.
                                                    listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file });
                                                    e.Window.IncrementMar = inc;
                                                }
                                                // Rename writes the NPOI copy to the free numbered
                                                // name and stops asking for later clashes in this
                                                // run.
                                                if (rename)
                                                {
                                                    stopask = false;
                                                    System.IO.FileInfo existingFile = new System.IO.FileInfo(file1);
                                                    using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                    {

                                                        for (int sh = 0; sh < hssfwb.NumberOfSheets; sh++)
                                                        {
                                                            NPOI.SS.UserModel.ISheet sheet = hssfwb.GetSheetAt(sh); //get sheet
                                                            int colIndex = 1, rowIndex = 1, cou = 2;
                                                            w = package.Workbook.Worksheets.Add(sheet.SheetName);
                                                            // Rows and cells are placed by their own zero-based
                                                            // indexes plus one, as in the overwrite branch.
                                                            foreach (NPOI.SS.UserModel.IRow row in sheet)
                                                            {
                                                                rowIndex = row.RowNum + 1;
                                                                foreach (NPOI.SS.UserModel.ICell cell in row)
                                                                {
                                                                    colIndex = cell.ColumnIndex + 1;
                                                                    cou++;
                                                                    try
                                                                    {
                                                                        string cellText = GetValue(cell, dataFormat, formulaEvaluator);
                                                                        if (cou == 3)
                                                                        {
                                                                            try
                                                                            {
                                                                                // "AB123" becomes "Demo123"; text shorter than two
                                                                                // characters leaves the cell empty and resets cou.
                                                                                string trimmedText = cellText.Remove(0, 2);
                                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                                w.Cells[rowIndex, colIndex].Value = demoText;
                                                                                cou = 0;
                                                                            }
                                                                            catch (Exception)
                                                                            {
                                                                                cou = 0;
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            w.Cells[rowIndex, colIndex].Value = cellText;
                                                                        }
                                                                        colIndex++;
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                    }
                                                                }
                                                                rowIndex++;
                                                                colIndex = 1;
                                                            }
                                                        }
                                                        package.Save();
                                                        package.Dispose();
                                                    }
                                                    existingFile = null;
                                                    w = null;
                                                    GC.Collect();
                                                    // Reports the numbered name that holds this
                                                    // workbook.
                                                    listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file1 });
                                                    e.Window.IncrementMar = inc;
                                                }
                                                // Replace writes the numbered copy as rename does,
                                                // but sets stopask to true so the next clash shows
                                                // the dialog again.
                                                if (replace)
                                                {
                                                    stopask = true;
                                                    System.IO.FileInfo existingFile = new System.IO.FileInfo(file1);
                                                    using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                    {

                                                        for (int sh = 0; sh < hssfwb.NumberOfSheets; sh++)
                                                        {
                                                            NPOI.SS.UserModel.ISheet sheet = hssfwb.GetSheetAt(sh); //get sheet
                                                            int colIndex = 1, rowIndex = 1, cou = 2;
                                                            w = package.Workbook.Worksheets.Add(sheet.SheetName);
                                                            // Same placement by source indexes; rows and cells
                                                            // that are absent from the file leave empty output
                                                            // cells.
                                                            foreach (NPOI.SS.UserModel.IRow row in sheet)
                                                            {
                                                                rowIndex = row.RowNum + 1;
                                                                foreach (NPOI.SS.UserModel.ICell cell in row)
                                                                {
                                                                    colIndex = cell.ColumnIndex + 1;
                                                                    cou++;
                                                                    try
                                                                    {
                                                                        string cellText = GetValue(cell, dataFormat, formulaEvaluator);
                                                                        if (cou == 3)
                                                                        {
                                                                            try
                                                                            {
                                                                                // Same prefix rewrite; a short value throws, leaves
                                                                                // the cell empty and resets the counter.
                                                                                string trimmedText = cellText.Remove(0, 2);
                                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                                w.Cells[rowIndex, colIndex].Value = demoText;
                                                                                cou = 0;
                                                                            }
                                                                            catch (Exception)
                                                                            {
                                                                                cou = 0;
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            w.Cells[rowIndex, colIndex].Value = cellText;
                                                                        }
                                                                        colIndex++;
                                                                    }
                                                                    catch (Exception)
                                                                    {
                                                                    }
                                                                }
                                                                rowIndex++;
                                                                colIndex = 1;
                                                            }
                                                        }
                                                        package.Save();
                                                        package.Dispose();
                                                    }
                                                    existingFile = null;
                                                    w = null;
                                                    GC.Collect();
                                                    // Reports the numbered name written by the replace
                                                    // branch.
                                                    listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file1 });
                                                    e.Window.IncrementMar = inc;
                                                }
                                            }
                                            else
                                            {
                                                // No clash: the plain name is free, so the NPOI copy
                                                // is written there without a dialog.
                                                System.IO.FileInfo existingFile = new System.IO.FileInfo(file);
                                                using (OfficeOpenXml.ExcelPackage package = new OfficeOpenXml.ExcelPackage(existingFile))
                                                {

                                                    for (int sh = 0; sh < hssfwb.NumberOfSheets; sh++)
                                                    {
                                                        NPOI.SS.UserModel.ISheet sheet = hssfwb.GetSheetAt(sh); //get sheet
                                                        int colIndex = 1, rowIndex = 1, cou = 2;
                                                        w = package.Workbook.Worksheets.Add(sheet.SheetName);
                                                        // Rows and cells are placed by their own indexes;
                                                        // the counter still covers every present cell, from
                                                        // the first cell of the sheet onward.
                                                        foreach (NPOI.SS.UserModel.IRow row in sheet)
                                                        {
                                                            rowIndex = row.RowNum + 1;
                                                            foreach (NPOI.SS.UserModel.ICell cell in row)
                                                            {
                                                                colIndex = cell.ColumnIndex + 1;
                                                                cou++;
                                                                try
                                                                {
                                                                    string cellText = GetValue(cell, dataFormat, formulaEvaluator);
                                                                    if (cou == 3)
                                                                    {
                                                                        try
                                                                        {
                                                                            // "AB123" becomes "Demo123"; text shorter than two
                                                                            // characters leaves the cell empty and resets cou.
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            w.Cells[rowIndex, colIndex].Value = demoText;
                                                                            cou = 0;
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            cou = 0;
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        w.Cells[rowIndex, colIndex].Value = cellText;
                                                                    }
                                                                    colIndex++;
                                                                }
                                                                catch (Exception)
                                                                {
                                                                }
                                                            }
                                                            rowIndex++;
                                                            colIndex = 1;
                                                        }
                                                    }
                                                    package.Save();
                                                    package.Dispose();
                                                }
                                                existingFile = null;
                                                w = null;
                                                GC.Collect();
                                                // Reports the plain name written in the no-clash
                                                // case.
                                                listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { file });
                                                e.Window.IncrementMar = inc;
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A missing source file is listed in notfoundfile, gives back its
                                // slot in the cap, and still moves the progress bar.
                                notfoundfile.Add(path);
                                convlimit.Remove(path);
                                e.Window.IncrementMar = inc;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // Recorded as not converted; it stays counted toward the cap.
                            savenotconverted(path);
                            // Progress still moves for a file that ran out of memory, so the bar
                            // counts it as handled.
                            e.Window.IncrementMar = inc;
                        }
                        catch (FileNotFoundException)
                        {
                            // FileNotFoundException derives from IOException, so it has to be
                            // caught first; C# rejects a catch for a derived type after one for
                            // its base type. The break ends the whole run.
                            MessageBox.Show("Unable to continue saving converted data" + System.Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            break;
                        }
                        catch (System.IO.IOException)
                        {
                            // Other I/O failures, for example while deleting, saving or creating
                            // the folder, show the same message and end the run; the path keeps
                            // its slot in convlimit.
                            MessageBox.Show("Unable to continue saving converted data" + System.Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            break;
                        }
                        catch
                        {
                            // Any other exception skips only this file. Unless a cancel is
                            // pending, it gives back its slot, is recorded through
                            // savenotconverted, and the bar moves on.
                            if (!stopprocees)
                            {
                                convlimit.Remove(path);
                                savenotconverted(path);
                                e.Window.IncrementMar = inc;
                            }
                        }

                    }
                    else
                    {
                        // Files whose extension fails the test go to savesameext instead; they
                        // never enter convlimit, so they take no slot in the cap of five.
                        savesameext(path);
                        e.Window.IncrementMar = inc;
                    }
                }
            }
            finally
            {
                // Forces a final collection after the last file, whether the loop ended normally,
                // by a break or by an exception.
                GC.Collect();
                // Clears the clash choices and turns asking back on, so the next run shows the
                // dialog at its first clash instead of reusing this run's answer.
                replace = rename = overrite = false;
                stopask = true;
            }
        }
    }
}
