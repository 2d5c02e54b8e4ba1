/*
 * Handles each file of a batch in one of three ways: it converts .xlsx workbooks to the older
 * binary .xls format, passes every other file to savesameext, and hands failed conversions to
 * savenotconverted. ProgressWorkerMethodxlswithout drives the loop over tobeconverted and reports
 * progress through the wait window's fields. It reads each workbook with ExcelDataReader, or with
 * EPPlus if that read fails, and copies the cell text into an NPOI HSSFWorkbook. Every third cell
 * is written in a changed form. The leftover-file methods copy, list, recycle or delete a file
 * according to boolean option fields. State is shared through fields such as stopprocees,
 * maxmemory, convlimit, notfoundfile and the overrite/rename/replace/stopask flags.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using OfficeOpenXml;
using Jacksonsoft;
using Microsoft.VisualBasic.FileIO;
namespace TorteDex
{
    public partial class Form1 : Form
    {
        #region Leftover files
        /// <summary>
        /// Runs the actions chosen for a file that was not converted. Each option flag is tested on
        /// its own, so several can apply to one file, in the order listed. Copies run before
        /// recycle and delete, so a file can be copied and then removed. If recycle and delete are
        /// both set, delete finds the file gone and records it in notfoundfile.
        /// </summary>
        private void savenotconverted(string fileName)
        {
            try
            {
                // Only lists the original path in listBox3 and touches no file.
                if (noactionnotconverted)
                {
                    // listBox3 is updated through Invoke, which runs AddItemnotconverted on the
                    // thread that owns the control.
                    listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { fileName });
                }
                if (savespecifiednotcon)
                {
                    // If the target folder is missing, it is created and this file is copied there.
                    if (Directory.Exists(notconvertedpath) || Directory.CreateDirectory(notconvertedpath).Exists)
                    {
                        // The copy keeps the source's file name. It is renamed only when a file of
                        // that name is already in the target folder.
                        string destFile = Path.GetFileName(fileName);
                        string addLocation = Path.Combine(notconvertedpath, destFile);
                        if (File.Exists(fileName))
                        {
                            // Example of the naming: if report.xls is already there, the copy
                            // becomes report(copy).xls. If that exists too, it becomes
                            // report(copy)(1).xls, then report(copy)(2).xls, and so on until a
                            // name is free.
                            if (File.Exists(Path.Combine(notconvertedpath, destFile)))
                            {
                                string extension = Path.GetExtension(fileName);
                                string fl = Path.GetFileNameWithoutExtension(fileName);
                                addLocation = Path.Combine(notconvertedpath, fl + "(copy)" + extension);
                                int i = 1;
                                while (File.Exists(addLocation))
                                {
                                    string fl1 = Path.GetFileNameWithoutExtension(fileName);
                                    addLocation = Path.Combine(notconvertedpath, fl1 + "(copy)(" + i + ")" + extension);
                                    i++;
                                }
                            }
                            // The chosen name is free at this point, so the overwrite flag only
                            // matters if a file appears between the check and the copy.
                            File.Copy(fileName, addLocation, true);
                            // The list shows where the copy went, not the source path.
                            listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { addLocation });
                        }
                        else
                        {
                            // A source that has vanished is collected in notfoundfile rather than
                            // raising an error.
                            notfoundfile.Add(fileName);
                        }
                    }
                    else
                    {
                        // Reached only when the folder neither existed nor reported existing after
                        // being created. It tries once more to create the folder, and this file is
                        // not copied.
                        System.IO.Directory.CreateDirectory(notconvertedpath);
                    }
                }
                // Uses the same notconvertedpath as the option above. If both are set, the file is
                // copied there twice, and the second copy gets a (copy) name.
                if (saveatdesnotcon)
                {
                    if (Directory.Exists(notconvertedpath) || Directory.CreateDirectory(notconvertedpath).Exists)
                    {
                        string destFile = Path.GetFileName(fileName);
                        string addLocation = Path.Combine(notconvertedpath, destFile);
                        if (File.Exists(fileName))
                        {
                            if (File.Exists(Path.Combine(notconvertedpath, destFile)))
                            {
                                string extension = Path.GetExtension(fileName);
                                string fl = Path.GetFileNameWithoutExtension(fileName);
                                addLocation = Path.Combine(notconvertedpath, fl + "(copy)" + extension);
                               
                                int i = 1;
                                while (File.Exists(addLocation))
                                {
                                    string fl1 = Path.GetFileNameWithoutExtension(fileName);
                                    addLocation = Path.Combine(notconvertedpath, fl1 + "(copy)(" + i + ")" + extension);
                                    i++;
                                }
                            }
                            File.Copy(fileName, addLocation, true);
                            listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { addLocation });
                        }
                        else
                        {
                            notfoundfile.Add(fileName);
                        }
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(notconvertedpath);
                    }
                }
                // Copies the file into its own folder. The source always holds the plain name, so
                // the suffix is applied from the start. The naming is the same as above:
                // name(copy).ext, then name(copy)(1).ext, and so on.
                if (savesamedesnotcon)
                {
                    string d1 = Path.GetDirectoryName(fileName);
                    string filename = Path.GetFileNameWithoutExtension(fileName);
                    string extension = System.IO.Path.GetExtension(fileName);
                    string pFilePath = System.IO.Path.Combine(d1, filename + "(copy)" + extension);
                    int i = 1;
                    while (File.Exists(pFilePath))
                    {
                        pFilePath = System.IO.Path.Combine(d1, filename + "(copy)(" + i + ")" + extension);
                        i++;
                    }
                    // The name is worked out before the source is checked. A missing source still
                    // ends in notfoundfile, and no copy is made.
                    if (File.Exists(fileName))
                    {
                        File.Copy(fileName, pFilePath, true);
                        listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { pFilePath });
                    }
                    else
                    {
                        notfoundfile.Add(fileName);
                    }     
                }
                
                // Sends the file to the Recycle Bin through the Visual Basic file API. Only error
                // dialogs are shown and no confirmation is asked.
                if (recycle)
                {
                    if (File.Exists(fileName))
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fileName, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                        listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { fileName });
                    }
                    else
                    {
                        notfoundfile.Add(fileName);
                    }
                    
                }
                // Deletes the file permanently through FileInfo, not to the Recycle Bin.
                if (delete)
                {
                    if (File.Exists(fileName))
                    {
                        System.IO.FileInfo fin = new System.IO.FileInfo(fileName);
                        fin.Delete();
                        listBox3.Invoke(new Action<string>(AddItemnotconverted), new object[] { fileName });
                    }
                    else
                    {
                        notfoundfile.Add(fileName);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // Missing-file, I/O and any other errors show one message for this file.
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (IOException)
            {
                // An exception stops the remaining actions for this file only. The caller goes on
                // to its next file.
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Handles a file whose type needs no conversion. It copies and lists it like
        /// savenotconverted, but uses folderpath and listBox4.
        /// </summary>
        private void savesameext(string fileName)
        {
            try
            {
                // savesameselected and savedestinationuser form an else-if pair, so only the first
                // one set runs. The later savesamedestination and noaction checks are independent
                // of both.
                if (savesameselected)
                {
                    // As in savenotconverted, a missing folder is created and this file is
                    // copied there.
                    if (Directory.Exists(folderpath) || Directory.CreateDirectory(folderpath).Exists)
                    {
                        string destFile = Path.GetFileName(fileName);
                        string addLocation = Path.Combine(folderpath, destFile);
                        if (File.Exists(fileName))
                        {
                            // Duplicate names follow the same pattern as in savenotconverted. For
                            // data.csv: data(copy).csv, then data(copy)(1).csv, and so on.
                            if (File.Exists(Path.Combine(folderpath, destFile)))
                            {
                                string extension = Path.GetExtension(fileName);
                                string fl = Path.GetFileNameWithoutExtension(fileName);
                                addLocation = Path.Combine(folderpath, fl + "(copy)" + extension);
                                int i = 1;
                                while (File.Exists(addLocation))
                                {
                                    string fl1 = Path.GetFileNameWithoutExtension(fileName);
                                    addLocation = Path.Combine(folderpath, fl1 + "(copy)(" + i + ")" + extension);
                                    i++;
                                }
                            }
                            File.Copy(fileName, addLocation, true);


                            listBox4.Invoke(new Action<string>(AddItemsame), new object[] { addLocation });
                        }
                        else
                        {
                            notfoundfile.Add(fileName);
                        }
                    }
                    else
                    {
                        // Runs only if creating folderpath did not report success. This file is
                        // skipped, and the create call is simply repeated.
                        System.IO.Directory.CreateDirectory(folderpath);
                    }
                }
                else if (savedestinationuser)
                {
                    if (Directory.Exists(folderpath) || Directory.CreateDirectory(folderpath).Exists)
                    {
                        string destFile = Path.GetFileName(fileName);
                        string addLocation = Path.Combine(folderpath, destFile);
                        if (File.Exists(fileName))
                        {
                            if (File.Exists(Path.Combine(folderpath, destFile)))
                            {
                                string extension = Path.GetExtension(fileName);
                                string fl = Path.GetFileNameWithoutExtension(fileName);
                                addLocation = Path.Combine(folderpath, fl + "(copy)" + extension);
                                int i = 1;
                                while (File.Exists(addLocation))
                                {
                                    string fl1 = Path.GetFileNameWithoutExtension(fileName);
                                    addLocation = Path.Combine(folderpath, fl1 + "(copy)(" + i + ")" + extension);
                                    i++;
                                }
                            }
                            File.Copy(fileName, addLocation, true);


                            listBox4.Invoke(new Action<string>(AddItemsame), new object[] { addLocation });
                        }
                        else
                        {
                            notfoundfile.Add(fileName);
                        }
                    }
                    else
                    {
                        System.IO.Directory.CreateDirectory(folderpath);
                    }
                }
                // Puts a suffixed copy beside the source in its own directory. This can happen as
                // well as a copy made by one of the branches above.
                if(savesamedestination)
                {
                    string d1 = Path.GetDirectoryName(fileName);
                    string filename = Path.GetFileNameWithoutExtension(fileName);
                    string extension = System.IO.Path.GetExtension(fileName);
                    string pFilePath = System.IO.Path.Combine(d1, filename + "(copy)" + extension);
                    int i = 1;
                    while (File.Exists(pFilePath))
                    {
                        pFilePath = System.IO.Path.Combine(d1, filename + "(copy)(" + i + ")" + extension);
                        i++;
                    }
                    if (File.Exists(fileName))
                    {
                        File.Copy(fileName, pFilePath, true);
                        listBox4.Invoke(new Action<string>(AddItemsame), new object[] { pFilePath });
                    }
                    else
                    {
                        notfoundfile.Add(fileName);
                    }     
                }
                // Lists the original path without copying. It can add a second entry for a file
                // that was also copied above.
                if(noaction)
                {
                    listBox4.Invoke(new Action<string>(AddItemsame), new object[] { fileName });
                }
               

            }
            catch (FileNotFoundException)
            {
                // One message covers every failure. The rest of this file's actions are skipped,
                // and the caller continues.
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (IOException)
            {
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to continue saving files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        #endregion
        #region xlswithout
        //xls
        private void ProgressWorkerMethodxlswithout(object sender, WaitWindowEventArgs e)
        {
            // Converts the files in tobeconverted one at a time. The finally block below runs even
            // if the loop exits early or throws, so the prompt flags always start fresh on the
            // next run.
            try
            {
                // inc counts the files handled so far. After each file it is written to
                // IncrementMar, so the bar runs from 0 up to maxBar, the file count.
                inc = 0;
                e.Window.maxBar = tobeconverted.Count;
                e.Window.IncrementMar = 0;
                e.Window.setvisible = false;
                for (int i = 0; i < tobeconverted.Count; i++)
                {
                    // The stop flag is cleared as it is consumed, so a later run is not cancelled
                    // straight away. The cell loops below only break their own loop, and this
                    // check then ends the whole batch on the next pass.
                    if (stopprocees == true)
                    {
                        stopprocees = false;
                        break;
                    }
                    // Stops the batch once five entries are in convlimit. Entries are added only
                    // for .xlsx files. Files missing from disk, or failing with a general error,
                    // are removed again. Files that ran out of memory stay in the count. The list
                    // is not cleared in this method, so entries left from an earlier call also
                    // count.
                    if (convlimit.Count >= 5)
                    {
                        break;
                    }
                    // flename, the name without its extension, is later used to build the .xls
                    // output name.
                    string fileName = tobeconverted[i].ToString();
                    string flename = Path.GetFileNameWithoutExtension(fileName);
                    
                 
                    e.Window.Message = "Converting Files:" + fileName;
                    e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                  
                    inc++;

                    string extend = Path.GetExtension(fileName);
                   
                    // The test is a case-insensitive substring check on the extension, so .XLSX is
                    // also converted. Every other file goes to savesameext unchanged.
                    if (extend.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // Added before any work is done, so a file counts toward the cap even if
                        // its conversion fails in the outer catch for I/O errors.
                        convlimit.Add(fileName);
                        try
                        {

                            IExcelDataReader excelReader = null;
                            if (File.Exists(fileName))
                            {
                                FileStream stream = null;
                                // Cleared per file so that a failed read falls back to EPPlus
                                // instead of writing the previous file's tables.
                                result = null;
                                try
                                {
                                    // Opened read-only, so workbooks with read-only attributes can
                                    // still be read.
                                    stream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                                    // The stream is closed straight after the reader is created
                                    // and before AsDataSet is called. If reading fails, the catch
                                    // only closes the stream.
                                    stream.Close();
                                    // With this false, the first sheet row stays a data row and is
                                    // copied as row 0 of the output.
                                    excelReader.IsFirstRowAsColumnNames = false;
                                    // AsDataSet returns one DataTable per worksheet. The tables
                                    // are copied in that order below.
                                    result = excelReader.AsDataSet();
                                    excelReader.Dispose();
                                    excelReader = null;
                                }
                                catch
                                {
                                    // A read failure is swallowed here. result stays null, and
                                    // that selects the EPPlus branch further down.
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
                                // One output workbook is filled by whichever reader succeeded,
                                // then written once per file.
                                HSSFWorkbook workbook = new HSSFWorkbook();
                                if (result != null && result.Tables.Count > 0)
                                {
                                    DataTable dt = new DataTable();
                                    int rows = 0;
                                    int cols = 0;
                                    if (result != null)
                                    {
                                        for (int workSheetIndex = 0; workSheetIndex < result.Tables.Count; workSheetIndex++)
                                        {
                                            dt = result.Tables[workSheetIndex];
                                            // The table's name is used as the name of the new
                                            // sheet.
                                            string sheetName = dt.ToString();
                                            ISheet sheet = workbook.CreateSheet(sheetName);
                                            // The older binary format holds at most 65536 rows and
                                            // 256 columns, so larger tables are cut to fit. Row
                                            // and column indices run from 0 to below these bounds.
                                            if (dt.Rows.Count >= 65536)
                                            {
                                                rows = 65536;
                                            }
                                            else
                                            {
                                                rows = dt.Rows.Count;
                                            }
                                            if (dt.Columns.Count >= 256)
                                            {
                                                cols = 256;
                                            }
                                            else
                                            {
                                                cols = dt.Columns.Count;
                                            }
                                            // t is reset for each sheet and raised before each
                                            // cell, so it first reaches 3 on the first cell. After
                                            // that, every third cell in row-major order hits the t
                                            // == 3 branch. For example, with 2 columns the changed
                                            // cells are (0,0), (1,0), (2,1), (4,0) and so on.
                                            int t = 2;

                                            for (int i1 = 0; i1 < rows; i1++)
                                            {
                                                IRow dataRow = sheet.CreateRow(i1);
                                                for (int j = 0; j < cols; j++)
                                                {

                                                    try
                                                    {
                                                        ICell cell = dataRow.CreateCell(j);
                                                        t++;
                                                        if (t == 3)
                                                        {
                                                            try
                                                            {
                                                                // The changed form drops the first two characters
                                                                // and puts "Demo" in front, so "AB123" becomes
                                                                // "Demo123".
                                                                string cellText = dt.Rows[i1][j].ToString();

                                                                // Text shorter than two characters makes Remove
                                                                // throw. The catch below then leaves the cell empty
                                                                // and still resets t, so the pattern keeps going.
                                                                string trimmedText = cellText.Remove(0, 2);

                                                                string demoText = trimmedText.Insert(0, "Demo");

                                                                cell.SetCellValue(demoText);
                                                                t = 0;
                                                                // continue skips the normal write and the stop check
                                                                // for this cell.
                                                                continue;
                                                            }
                                                            catch
                                                            {
                                                                t = 0;
                                                                continue;
                                                            }
                                                        }
                                                        // Any exception from a single cell is swallowed below.
                                                        // Only that cell is left empty and the copy goes on.
                                                        cell.SetCellValue(dt.Rows[i1][j].ToString());
                                                        // This ends only the column loop for the current
                                                        // row. The row loop and the outer file loop react to
                                                        // the stop flag later.
                                                        if (stopprocees == true)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {

                                                    }
                                                }
                                                // maxmemory is set outside this method. When it is
                                                // set, the flag is cleared, a collection is forced,
                                                // and the rest of this sheet's rows are skipped. The
                                                // next sheet is still copied.
                                                if (maxmemory == true)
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


                                    // Fallback read of the same .xlsx through EPPlus, used when
                                    // ExcelDataReader gave no tables or failed.
                                    FileInfo existingFile = new FileInfo(fileName);
                                    using (ExcelPackage package = new ExcelPackage(existingFile))
                                    {
                                        // EPPlus numbers worksheets, rows and columns from 1,
                                        // while NPOI numbers from 0. That is why the code writes
                                        // i1 - 1 and j1 - 1.
                                        for (int j = 1; j <= package.Workbook.Worksheets.Count; j++)
                                        {
                                            // This is a try per sheet. A sheet with no cells has a
                                            // null Dimension, and the exception ends that sheet
                                            // after its empty output sheet has been created. Other
                                            // sheets are still copied.
                                            try
                                            {
                                                ExcelWorksheet worksheet = package.Workbook.Worksheets[j];
                                                ISheet sheet = workbook.CreateSheet(worksheet.Name);
                                                // Same every-third-cell rule as in the first branch,
                                                // with the count reset for each sheet.
                                                int t = 2;
                                                for (int i1 = 1; i1 <= worksheet.Dimension.End.Row; i1++)
                                                {
                                                    IRow dataRow = sheet.CreateRow(i1 - 1);
                                                    for (int j1 = 1; j1 <= worksheet.Dimension.End.Column; j1++)
                                                    {
                                                        try
                                                        {
                                                            ICell cell = dataRow.CreateCell(j1 - 1);
                                                            t++;
                                                            if (t == 3)
                                                            {
                                                                try
                                                                {
                                                                    // A cell with no value gives a null Value, so
                                                                    // ToString throws. The catch leaves the cell empty
                                                                    // and resets t.
                                                                    string cellText = worksheet.Cells[i1, j1].Value.ToString();

                                                                    string trimmedText = cellText.Remove(0, 2);

                                                                    string demoText = trimmedText.Insert(0, "Demo");

                                                                    cell.SetCellValue(demoText);
                                                                    t = 0;
                                                                    continue;
                                                                }
                                                                catch
                                                                {
                                                                    t = 0;
                                                                    continue;
                                                                }
                                                            }
                                                            // Empty source cells throw on ToString here too. The
                                                            // catch below leaves them blank.
                                                            cell.SetCellValue(worksheet.Cells[i1, j1].Value.ToString());
                                                            if (stopprocees == true)
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {

                                                        }
                                                    }
                                                    // Same memory rule as above: the flag is cleared, a
                                                    // collection is forced, and the rest of this sheet
                                                    // is dropped.
                                                    if (maxmemory == true)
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
                                // The output folder is created on demand. If creation fails with
                                // DirectoryNotFoundException, the message is shown and the whole
                                // batch stops, not just this file.
                                if (!(System.IO.Directory.Exists(dirpathwo)))
                                {
                                    try
                                    {
                                        System.IO.Directory.CreateDirectory(dirpathwo);
                                    }
                                    catch (DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted files" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        break;
                                    }
                                }
                                if (System.IO.Directory.Exists(dirpathwo))
                                {
                                    // The output keeps the source's base name with an .xls
                                    // extension, so Book.xlsx becomes Book.xls.
                                    string savpath = Path.Combine(dirpathwo, flename + ".xls");
                                    // savpath1 is the first free numbered name. If Book_1.xls and
                                    // Book_2.xls exist, the loop ends at Book_3.xls. The first
                                    // pass re-tests _1, because k also starts at 1.
                                    string savpath1 = Path.Combine(dirpathwo, flename + "_1.xls");
                                    int k = 1;
                                    while (File.Exists(savpath1))
                                    {
                                        savpath1 = Path.Combine(dirpathwo, flename + "_" + k + ".xls");
                                        k++;
                                    }
                                    // The numbered name is used only when Book.xls already exists
                                    // and the user's choice calls for it.
                                    if (File.Exists(savpath))
                                    {
                                        if (stopask == true)
                                        {
                                            // The dialog is shown modally and only while stopask
                                            // is true. After it closes, the overrite, rename and
                                            // replace fields decide what is written. If none of
                                            // them is true, this file is neither written nor
                                            // listed.
                                            Ask_Message fk = new Ask_Message();
                                            fk.ShowDialog();
                                        }
                                        if (overrite == true)
                                        {
                                            // Turning stopask off means later name clashes in this
                                            // run skip the dialog. Because overrite stays true
                                            // until the finally block, they reuse the same choice.
                                            stopask = false;
                                            using (var exportData = new FileStream(savpath, FileMode.Create))
                                            {
                                                // FileMode.Create truncates the existing file, so
                                                // the old .xls is replaced in full.
                                                workbook.Write(exportData);
                                            }
                                            // The reference is dropped after each write so the
                                            // workbook can be collected before the next file.
                                            workbook = null;
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savpath });
                                            e.Window.IncrementMar = inc;
                                        }
                                        if (rename == true)
                                        {
                                            // Writes to the free numbered name instead of the
                                            // plain name, and stops asking for the rest of the
                                            // run.
                                            stopask = false;
                                            using (var exportData = new FileStream(savpath1, FileMode.Create))
                                            {
                                                workbook.Write(exportData);
                                            }
                                            workbook = null;
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savpath1 });
                                            e.Window.IncrementMar = inc;
                                        }
                                        if (replace == true)
                                        {
                                            // Also writes to the numbered name, but leaves stopask
                                            // on, so the dialog appears again at the next clash.
                                            stopask = true;
                                            using (var exportData = new FileStream(savpath1, FileMode.Create))
                                            {
                                                workbook.Write(exportData);
                                            }
                                            workbook = null;
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savpath1 });
                                            e.Window.IncrementMar = inc;
                                        }
                                    }
                                    else
                                    {
                                        // Normal case with no clash: the workbook is written to
                                        // the plain .xls name and the path is listed in listBox2.
                                        using (var exportData = new FileStream(savpath, FileMode.Create))
                                        {
                                            workbook.Write(exportData);
                                        }
                                        e.Window.IncrementMar = inc;
                                        workbook = null;
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savpath });
                                        e.Window.IncrementMar = inc;
                                    }

                                }
                            }
                            else
                            {

                                // A file missing on disk is recorded and taken out of convlimit,
                                // so it does not count toward the five-file cap.
                                notfoundfile.Add(fileName);
                                convlimit.Remove(fileName);
                                e.Window.IncrementMar = inc;
                            }

                        }
                        catch (OutOfMemoryException)
                        {
                            // Recorded as not converted; it stays counted toward the cap.
                            savenotconverted(fileName);
                            // The progress bar still advances, so the count stays in step even
                            // though the file was not converted.
                            e.Window.IncrementMar = inc;
                        }
                        catch (FileNotFoundException)
                        {
                            // A missing-file or I/O error while saving shows a message and ends
                            // the whole batch, since later saves would fail the same way.
                            MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        }
                        catch (IOException)
                        {
                            MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            break;
                        }
                        catch
                        {
                            // Other errors are recorded as not converted and removed from the cap.
                            // During a stop request they are skipped, so a cancelled file is not
                            // moved or deleted by savenotconverted.
                            if (stopprocees == false)
                            {
                                convlimit.Remove(fileName);
                                savenotconverted(fileName);
                                e.Window.IncrementMar = inc;
                            }
                        }
                      
                    }
                    else
                    {
                        
                            // A file that is not .xlsx is handled by the options in savesameext
                            // and counted in the progress, but never added to convlimit.
                            savesameext(fileName);
                            e.Window.IncrementMar = inc;
                      
                    }
                }


            }
            finally
            {
                // The prompt flags are reset here so that the next run asks again before writing
                // over an existing file.
                GC.Collect();
                replace = false;
                rename = false;
                overrite = false;
                stopask = true;
            }
        }

        #endregion
    }
}
