/*
 * Converts a queued list of .xlsx workbooks into legacy .xls workbooks written into each source
 * file's own folder, and reports progress to a wait window. Each file is first read with
 * ExcelDataReader into a DataSet; if that read yields nothing, the file is read again with EPPlus.
 * Either way the cells are copied as text into an NPOI HSSFWorkbook. The save step checks for name
 * collisions and may prompt through Ask_Message, using the form flags overrite, rename, replace
 * and stopask, which persist across files within a batch. Converted paths are added to listBox2 on
 * the UI thread, and files that fail are routed to savenotconverted or notfoundfile.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Excel;
using Jacksonsoft;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
namespace TorteDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs on the wait window's worker thread: converts each queued .xlsx path to .xls beside
        /// the source and reports progress. Form fields (inc, sourcefolder, result, overrite, rename,
        /// replace, stopask) carry state between files, so the finally block resets the prompt
        /// flags for the next batch.
        /// </summary>
        private void ProgressWorkerMethodxlswithoutself(object sender, WaitWindowEventArgs e)
        {
            // The finally block must run even when a break or an unexpected exception ends the
            // batch, so the prompt flags never leak into the next run.
            try
            {
                // inc counts every file visited, converted or not, and is what IncrementMar is set
                // to after each file, so the bar advances once per queued path.
                inc = 0;
                e.Window.maxBar = tobeconverted.Count;
                e.Window.IncrementMar = 0;
                e.Window.setvisible = false;
                for (int indexi = 0; indexi < tobeconverted.Count; indexi++)
                {
                    // The stop request is consumed here, so the next batch starts without it set.
                    if (stopprocees)
                    {
                        stopprocees = false;
                        break;
                    }
                    // convlimit is never cleared in this method, so once it holds five entries the
                    // loop ends before the next file, counting entries left from earlier batches
                    // as well.
                    if (convlimit.Count >= 5)
                    {
                        break;
                    }
                    string filepath = tobeconverted[indexi].ToString();
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filepath);
                    // sourcefolder is a form field shared with the save step below; it is set from each
                    // file in turn, so outputs land next to their source.
                    sourcefolder = Path.GetDirectoryName(filepath);
                    e.Window.Message = "Converting Files:" + filepath;
                    e.Window.MessageText = "Count:" + (indexi + 1) + "/" + tobeconverted.Count;
                    inc++;
                    string ext = Path.GetExtension(filepath);
                    // The match is on the extension text, ignoring case, so ".XLSX" is converted
                    // while ".xls" or ".csv" goes to savesameext below.
                    if (ext.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // The path is counted before any reading, so it stays counted unless a
                        // later branch removes it (missing file or a general failure).
                        convlimit.Add(filepath);
                        try
                        {
                            IExcelDataReader excelReader = null;
                            if (File.Exists(filepath))
                            {
                                FileStream stream = null;
                                // result is a form field; clearing it means a failed read of this
                                // file cannot reuse the previous file's DataSet.
                                result = null;
                                try
                                {
                                    stream = File.Open(filepath, FileMode.Open, FileAccess.Read);
                                    //For .x lsx files extract data using below method 
                                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                                    stream.Close();
                                    excelReader.IsFirstRowAsColumnNames = false;
                                    // With IsFirstRowAsColumnNames false the header row stays as
                                    // data row 0, so it is copied like any other row.
                                    result = excelReader.AsDataSet();
                                    excelReader.Dispose();
                                    excelReader = null;
                                }
                                catch
                                {                                                                        
                                    // Any read failure is swallowed here after best-effort
                                    // cleanup; result then stays null and the EPPlus branch below
                                    // is taken instead.
                                    try
                                    {
                                        if (stream != null)
                                        {
                                            stream.Close();
                                        }
                                        if (excelReader != null)
                                        {
                                            excelReader.Dispose();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }                                
                                HSSFWorkbook xlsworkbook = new HSSFWorkbook();
                                // A DataSet with no tables also falls through to the EPPlus
                                // branch, not just a failed read.
                                if (result != null && result.Tables.Count > 0)
                                {
                                    System.Data.DataTable myexceldata = new System.Data.DataTable();
                                    int minrows = 0, mincols = 0;
                                    if (result != null)
                                    {
                                        for (int sheetIndex = 0; sheetIndex < result.Tables.Count; sheetIndex++)
                                        {
                                            myexceldata = result.Tables[sheetIndex];
                                            // DataTable.ToString returns the table name, which
                                            // becomes the .xls sheet name.
                                            string sheetname = myexceldata.ToString();
                                            ISheet xlssheet = xlsworkbook.CreateSheet(sheetname);
                                            // The .xls format allows 65536 rows and 256 columns.
                                            // Rows are capped at 65536 here, so a 70000-row sheet
                                            // keeps rows 0..65535 and the rest are dropped.
                                            if (myexceldata.Rows.Count >= 65536)
                                            {
                                                minrows = 65536;
                                            }
                                            else
                                            {
                                                minrows = myexceldata.Rows.Count;
                                            }
                                            if (myexceldata.Columns.Count >= 256)
                                            {
                                                mincols = 256;
                                            }
                                            else
                                            {
                                                mincols = myexceldata.Columns.Count;
                                            }
                                            // z starts at 2 and is not reset per row, so in
                                            // row-major order the 1st, 4th, 7th… cells of each
                                            // sheet take the altered path: cell 1 makes z 3 and
                                            // resets it to 0, cells 2 and 3 make it 1 and 2, cell
                                            // 4 makes it 3 again.
                                            int z = 2;
                                            for (int row = 0; row < minrows; row++)
                                            {
                                                IRow xlsrow = xlssheet.CreateRow(row);
                                                for (int col = 0; col < mincols; col++)
                                                {
                                                    try
                                                    {
                                                        ICell xlscell = xlsrow.CreateCell(col);
                                                        z += 1;
                                                        if (z == 3)
                                                        {
                                                            try
                                                            {
                                                                string cellText = myexceldata.Rows[row][col].ToString();
                                                                // Drops the first two characters before "Demo" is
                                                                // prefixed, so "AB123" becomes "Demo123"; text
                                                                // shorter than two characters throws, the catch
                                                                // resets z and the cell is left empty.
                                                                string trimmedText = cellText.Remove(0, 2);
                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                xlscell.SetCellValue(demoText);
                                                                z = 0;
                                                            }
                                                            catch
                                                            {
                                                                z = 0;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Every value is written as a string through
                                                            // ToString(), so numbers and dates land in the .xls
                                                            // as text.
                                                            xlscell.SetCellValue(myexceldata.Rows[row][col].ToString());
                                                        }
                                                        // This break only leaves the column loop for the
                                                        // current row.
                                                        if (stopprocees)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // A failure on one cell leaves that cell empty and
                                                        // moves on to the next column.
                                                        continue;
                                                    }
                                                }
                                                // maxmemory is a flag shared with other code; when
                                                // set it is cleared, a collection is forced and the
                                                // remaining rows of this sheet are dropped, while
                                                // later sheets are still copied.
                                                if (maxmemory)
                                                {
                                                    maxmemory = false;
                                                    GC.Collect();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Fallback reader: EPPlus opens the file directly and its
                                    // worksheets and cells are indexed from 1.
                                    FileInfo excelFile = new FileInfo(filepath);
                                    using (OfficeOpenXml.ExcelPackage excelPackage = new OfficeOpenXml.ExcelPackage(excelFile))
                                    {
                                        //Loop all worksheets
                                        for (int sheetIndex = 1; sheetIndex <= excelPackage.Workbook.Worksheets.Count; sheetIndex++)
                                        {
                                            try
                                            {
                                                // Any failure inside a worksheet abandons the rest
                                                // of that sheet only; the empty catch moves on to
                                                // the next worksheet.
                                                OfficeOpenXml.ExcelWorksheet worksheetInfo = excelPackage.Workbook.Worksheets[sheetIndex];
                                                // The sheet is created before Dimension is read, so
                                                // a worksheet whose Dimension is null still appears
                                                // in the output as an empty sheet.
                                                ISheet xlssheet = xlsworkbook.CreateSheet(worksheetInfo.Name);
                                                // The same one-in-three counter as in the DataSet
                                                // branch restarts at 2 for each worksheet.
                                                int z = 2;
                                                //Loop all rows                                    
                                                for (int row = 1; row <= worksheetInfo.Dimension.End.Row; row++)
                                                {
                                                    // EPPlus row 1 maps to NPOI row 0, and column 1 to
                                                    // cell 0 below; unlike the DataSet branch no
                                                    // 65536-row or 256-column cap is applied here.
                                                    IRow xlsrow = xlssheet.CreateRow(row - 1);
                                                    for (int column = 1; column <= worksheetInfo.Dimension.End.Column; column++)
                                                    {
                                                        try
                                                        {
                                                            ICell xlscell = xlsrow.CreateCell(column - 1);
                                                            z += 1;
                                                            if (z == 3)
                                                            {
                                                                try
                                                                {
                                                                    // An empty EPPlus cell has a null Value, so ToString
                                                                    // throws; the catch resets z and leaves the cell
                                                                    // blank.
                                                                    string cellText = worksheetInfo.Cells[row, column].Value.ToString();
                                                                    string trimmedText = cellText.Remove(0, 2);
                                                                    string demoText = trimmedText.Insert(0, "Demo");
                                                                    xlscell.SetCellValue(demoText);
                                                                    z = 0;
                                                                }
                                                                catch
                                                                {
                                                                    z = 0;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A null Value here throws into the cell catch,
                                                                // which skips the cell and keeps it blank.
                                                                xlscell.SetCellValue(worksheetInfo.Cells[row, column].Value.ToString());
                                                            }
                                                            if (stopprocees)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                            continue;
                                                        }
                                                    }
                                                    // Same memory-pressure cut-off as in the DataSet
                                                    // branch: the rest of this worksheet is dropped.
                                                    if (maxmemory)
                                                    {
                                                        maxmemory = false;
                                                        GC.Collect();
                                                        break;
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                // sourcefolder was taken from this file's path, so normally it
                                // exists and the workbook is saved beside the source.
                                if (Directory.Exists(sourcefolder))
                                {
                                    string backfilepath = Path.Combine(sourcefolder, fileNameWithoutExtension + ".xls");
                                    // backfilepath1 is the alternative name used by rename and
                                    // replace when the plain .xls name is taken.
                                    string backfilepath1 = Path.Combine(sourcefolder, fileNameWithoutExtension + "_1.xls");
                                    int ind = 1;
                                    // Finds the first free numbered name: with Book_1.xls and
                                    // Book_2.xls present, the loop tries _1, then _1 again with
                                    // ind 2, then _2, and stops at Book_3.xls.
                                    while (File.Exists(backfilepath1))
                                    {
                                        backfilepath1 = Path.Combine(sourcefolder, fileNameWithoutExtension + "_" + ind + ".xls");
                                        ind++;
                                    }
                                    if (File.Exists(backfilepath))
                                    {
                                        // The dialog is shown only while stopask is true; the
                                        // choice is read back from the overrite, rename and
                                        // replace flags right after it.
                                        if (stopask)
                                        {
                                            Ask_Message objmsg = new Ask_Message();
                                            objmsg.ShowDialog();
                                        }
                                        // Overwrite replaces the existing .xls; clearing stopask
                                        // makes later collisions in this batch reuse this choice
                                        // without asking.
                                        if (overrite)
                                        {
                                            stopask = false;
                                            using (FileStream fl = new FileStream(backfilepath, FileMode.Create))
                                            {
                                                xlsworkbook.Write(fl);
                                            }
                                            xlsworkbook = null;
                                            // Control.Invoke runs AddItemconverted on the UI
                                            // thread, since this method runs on the wait window's
                                            // worker.
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { backfilepath });
                                            e.Window.IncrementMar = inc;
                                        }
                                        // Rename writes to the numbered name and also clears
                                        // stopask, so the rest of the batch is renamed without
                                        // prompting.
                                        if (rename)
                                        {
                                            stopask = false;
                                            using (FileStream fl = new FileStream(backfilepath1, FileMode.Create))
                                            {
                                                xlsworkbook.Write(fl);
                                            }
                                            xlsworkbook = null;
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { backfilepath1 });
                                            e.Window.IncrementMar = inc;
                                        }
                                        // Replace also writes to the numbered name but sets
                                        // stopask to true, so the next collision asks again.
                                        if (replace)
                                        {
                                            stopask = true;
                                            using (FileStream fl = new FileStream(backfilepath1, FileMode.Create))
                                            {
                                                xlsworkbook.Write(fl);
                                            }
                                            xlsworkbook = null;
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { backfilepath1 });
                                            e.Window.IncrementMar = inc;
                                        }
                                    }
                                    else
                                    {
                                        // No collision: the workbook goes straight to <name>.xls,
                                        // created or truncated by FileMode.Create.
                                        using (FileStream fl = new FileStream(backfilepath, FileMode.Create))
                                        {
                                            xlsworkbook.Write(fl);
                                        }
                                        xlsworkbook = null;
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { backfilepath });
                                        e.Window.IncrementMar = inc;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // When the folder is missing it is only created here and
                                        // nothing is written for this file on this pass.
                                        Directory.CreateDirectory(sourcefolder);
                                    }
                                    catch (DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted files" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                        // A missing drive or path ends the whole batch, not just
                                        // this file.
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A queued path that no longer exists is recorded separately and
                                // removed from convlimit, so it does not count toward the
                                // five-file stop.
                                notfoundfile.Add(filepath);
                                convlimit.Remove(filepath);
                                e.Window.IncrementMar = inc;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // Out-of-memory records this file as not converted and leaves it
                            // counted in convlimit.
                            savenotconverted(filepath);
                            e.Window.IncrementMar = inc;
                            continue;
                        }
                        catch (FileNotFoundException)
                        {
                            // FileNotFoundException derives from IOException, so it has to be
                            // caught first; both end the batch with the same message.
                            MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            break;
                        }
                        catch (IOException)
                        {
                            // Any other I/O failure during reading or writing also stops the batch
                            // instead of continuing to the next file.
                            MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            break;
                        }
                        catch (Exception)
                        {
                            // When a stop was requested the failure is not recorded, and the file
                            // stays counted in convlimit.
                            if (!stopprocees)
                            {
                                convlimit.Remove(filepath);
                                savenotconverted(filepath);
                                e.Window.IncrementMar = inc;
                            }
                            continue;
                        }
                    }
                    else
                    {
                        // Non-.xlsx paths are passed to savesameext unchanged and still advance
                        // the progress bar.
                        savesameext(filepath);
                        e.Window.IncrementMar = inc;
                    }
                }
            }
            finally
            {
                // Forces a collection after the batch because each file's DataSet and workbook can
                // hold many cells.
                GC.Collect();
                replace = false;
                rename = false;
                overrite = false;
                // Resetting stopask to true makes the first collision of the next batch prompt
                // again, and clearing the three choice flags keeps an old answer from being
                // reused.
                stopask = true;
            }
        }        
        /// <summary>
        /// Returns a cell's text as it would be displayed, for a caller that supplies NPOI's
        /// DataFormatter and formula evaluator.
        /// </summary>
        private string GetValue(ICell cell, NPOI.SS.UserModel.DataFormatter dataFormatter, IFormulaEvaluator formulaEvaluator)
        {
            string value = string.Empty;
            // A missing cell (null, as for unused cells in a row) gives an empty string instead of
            // throwing.
            if (cell == null)
            {
                return value;
            }
            // With an evaluator, formula cells are formatted by their computed result rather than
            // the formula text.
            value = dataFormatter.FormatCellValue(cell, formulaEvaluator);
            // Only "\n" is replaced, so "a\nb" becomes "a b" while "a\r\nb" becomes "a\r b".
            return value.Replace("\n"," ");
        }
    }
}
