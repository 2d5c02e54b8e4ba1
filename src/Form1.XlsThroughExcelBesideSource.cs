/*
 * Converts a batch of files listed in tobeconverted by driving a hidden Excel instance through
 * COM. For each .xlsx file, it prefixes every third non-empty cell with "Demo" and then hands the
 * workbook to a save helper; other files go to savesameext. ProgressWorkerMethodxlsself runs one
 * of two near-identical passes, chosen by checkBox3; they differ mainly in whether workbooks are
 * opened writable or read-only. checkBox4 adds a row-count scan that sends workbooks with a very
 * tall sheet to a separate save helper. The pass shares Form1 fields: xlApp, xlWorkBook,
 * xlWorkSheet and ws hold the live COM objects, pid holds the Excel process started here,
 * convlimit caps the run at five kept .xlsx files, and stopprocees lets a cancel take effect
 * between files. Progress goes to the wait window through e.Window and saved paths go to listBox2;
 * a finally block restores Excel's settings, releases the COM objects and ends the process.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TorteDex
{
using Excel = Microsoft.Office.Interop.Excel;
    public partial class Form1 : Form
    {
        #region Methods

        /// <summary>
        /// Worker body for the wait window: e.Window carries the progress bar (maxBar,
        /// IncrementMar) and two status lines. Each branch wraps its whole pass in try/finally, so
        /// every exit runs that branch's cleanup: the normal end, the early return on cancel, and
        /// the breaks on disk errors or the five-file cap.
        /// </summary>
        private void ProgressWorkerMethodxlsself(object sender, global::Jacksonsoft.WaitWindowEventArgs e)
        {
            // checkBox3 picks the branch. Checked opens each workbook writable (ReadOnly false,
            // Editable true); unchecked opens it read-only. The cell stamping, the optional row
            // scan, the choice of save helper and the cleanup are the same in both.
            if (checkBox3.Checked)
            {
                try
                {
                    // The culture is switched before any Excel call and restored by
                    // ResetCurrentCulture in the finally block, so the COM calls of this pass run
                    // under the culture SetNewCurrentCulture sets.
                    SetNewCurrentCulture();
                    //Start a new Excel instance
                    try
                    {
                        // Excel's process id is found by difference: the Excel process list is
                        // read before and after creating the Application, and the first process
                        // afterwards whose Id is not in the earlier list is taken as the new one.
                        // Example: before holds Ids 100 and 200, after holds 100, 200 and 300;
                        // entries 0 and 1 both match, entry 2 runs j up to 2, the loop breaks with
                        // i = 2, and pid becomes 300.
                        System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                        xlApp = new Excel.Application();
                        System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                        int i = 0;
                        // With a single Excel process afterwards, the search is skipped and i
                        // stays 0, so that one process is taken. If every process afterwards was
                        // already present, i ends equal to processesAfter.Length and the index
                        // below throws. An empty list throws the same way. In both cases the empty
                        // catch swallows the exception and pid keeps whatever value it had.
                        if (processesAfter.Length > 1)
                        {
                            for (i = 0; i < processesAfter.Length; i++)
                            {
                                int j = 0;
                                for (; j < processesBefore.Length; j++)
                                {

                                    // A match means this process existed before creation; j stops
                                    // short of processesBefore.Length and the outer loop tries the
                                    // next process.
                                    if (processesBefore[j].Id == processesAfter[i].Id) break;

                                }

                                // j reaching the end of processesBefore means no earlier process
                                // had this Id, so the outer loop stops with i pointing at it.
                                if (j == processesBefore.Length) break;

                            }
                        }
                        Process process = processesAfter[i];

                        pid = process.Id;
                    }
                    catch { }

                    //You can access Excels Alert to when user salve the file
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    // ForceDisable keeps macros in the workbooks opened by this instance from
                    // running. With EnableEvents and DisplayAlerts off as well, opening and
                    // editing a workbook raises no prompts and runs none of the workbook's own
                    // code.
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    // inc counts every entry taken from tobeconverted in this pass, including
                    // missing, failed and non-.xlsx files. It is written to IncrementMar after
                    // each file, so with maxBar equal to the list length the bar fills only if the
                    // loop visits every entry.
                    inc = 0;
                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;
                    // Entries are handled in list order. A break ends the whole batch and leaves
                    // later entries untouched; the continue in the general catch moves on to the
                    // next entry.
                    for (int i = 0; i < tobeconverted.Count; i++)
                    {
                        // stopprocees is read only here, between files, so a cancel takes effect
                        // once the current workbook is done. The flag is cleared first so that the
                        // next run does not start cancelled.
                        if (stopprocees)
                        {
                            stopprocees = false;
                            try
                            {
                                // Alerts and events are switched back on before Quit. The COM
                                // objects are released child first (ws, sheet, book, application),
                                // and KillProcess then receives the pid recorded when this
                                // instance was started.
                                xlApp.EnableEvents = true;
                                xlApp.DisplayAlerts = true;
                                if (ws != null)
                                {
                                    Marshal.ReleaseComObject(ws);
                                    ws = null;
                                }
                                if (xlWorkSheet != null)
                                {
                                    Marshal.ReleaseComObject(xlWorkSheet);
                                    xlWorkSheet = null;
                                }
                                if (xlWorkBook != null)
                                {
                                    Marshal.ReleaseComObject(xlWorkBook);
                                    xlWorkBook = null;
                                }
                                if (xlApp != null)
                                {
                                    xlApp.Quit();
                                    Marshal.ReleaseComObject(xlApp);
                                    xlApp = null;
                                    KillProcess(pid, "EXCEL");
                                }
                                // This return still runs the finally block below, which resets
                                // replace, rename, overrite and stopask before the method exits.
                                return;
                            }
                            catch { }
                        }
                        // convlimit holds the .xlsx files taken in so far, and the loop stops once
                        // it reaches five. Missing files and files that fail in the general catch
                        // are removed again, so they do not use up a slot. This method never
                        // clears the list, so entries left from an earlier call also count toward
                        // the five.
                        if (convlimit.Count >= 5)
                        {
                            break;
                        }
                        // Filename and sourcefolder are Form1 members rather than locals. They are
                        // assigned here for each entry and keep the last entry's values after the
                        // loop.
                        Filename = tobeconverted[i].ToString();
                        sourcefolder = Path.GetDirectoryName(Filename);
                        // goodname is the file name without folder or extension; a path ending in
                        // book.xlsx gives book. Only this name is passed to the save helpers.
                        string goodname = Path.GetFileNameWithoutExtension(Filename);
                        e.Window.Message = "Converting Files:" + Filename;
                        // The status count is 1-based, so the third of ten entries shows
                        // Count:3/10.
                        e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                        inc = inc + 1;
                        string Ext = Path.GetExtension(Filename);
                        // The extension test is a case-insensitive substring search, so .xlsx and
                        // .XLSX are opened in Excel. .xls, .xlsm and every other extension fail it
                        // and go to savesameext instead.
                        if (Ext.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            // The file takes a slot before it is opened; the missing-file path and
                            // the general catch give the slot back.
                            convlimit.Add(Filename);
                            try
                            {
                                if (File.Exists(Filename))
                                {
                                    // Writable open: UpdateLinks 0 leaves external links as they
                                    // are, ReadOnly false with Editable true, and
                                    // IgnoreReadOnlyRecommended true so no read-only prompt
                                    // appears. The Format and delimiter arguments (5 and tab) only
                                    // affect text files.
                                    xlWorkBook = xlApp.Workbooks.Open(Filename, 0, false, 5, "", "", true, Excel.XlPlatform.xlWindows, "\t", true, false, 0, true, false, false);
                                    // Personal-information removal is off while the workbook is
                                    // processed and is switched on just before the close below.
                                    xlWorkBook.RemovePersonalInformation = false;
                                    // Visible is forced off right after the open. The stamping
                                    // loops re-check it after every row, so the instance stays
                                    // hidden for the whole pass.
                                    xlApp.Visible = false;
                                }
                                else
                                {
                                    // A missing file is recorded in notfoundfile and takes no
                                    // trial slot. xlWorkBook is cleared, so the null check below
                                    // skips the conversion.
                                    notfoundfile.Add(Filename);
                                    xlWorkBook = null;
                                    convlimit.Remove(Filename);
                                    e.Window.IncrementMar = inc;
                                }
                                // xlWorkBook is null here only when the file was missing, because
                                // it is either set by Open or cleared in the else branch; only
                                // opened workbooks go on to be stamped.
                                if (xlWorkBook != null)
                                {
                                    // sourcefolder is the folder of the file just opened. When it
                                    // does not exist, the else branch only tries to create it, and
                                    // this workbook is neither stamped nor saved in this pass.
                                    if (Directory.Exists(sourcefolder))
                                    {
                                        // With checkBox4 checked, every sheet is measured first
                                        // and the result decides the save helper. Unchecked, every
                                        // workbook is stamped and saved through saveselfxsl.
                                        if (checkBox4.Checked)
                                        {
                                            // Rows_Extra is cleared before the scan, so a tall
                                            // sheet in an earlier workbook cannot send this one to
                                            // saveselfxsldiffersheet.
                                            Rows_Extra = false;
                                            // Worksheets are indexed from 1 in Excel's COM model,
                                            // so ii runs from 1 to Count inclusive.
                                            for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                            {
                                                xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                Excel.Range xlRange1 = xlWorkSheet.UsedRange;
                                                // Rows.Count is the height of the used range, not
                                                // the number of its last row; a used range from row
                                                // 5 to row 70000 counts 69996.
                                                double rows = xlRange1.Rows.Count;
                                                // Any sheet taller than 65536 rows sets the flag. ws
                                                // keeps the last such sheet and is released after
                                                // the workbook is closed.
                                                if (rows > 65536)
                                                {
                                                    Rows_Extra = true;
                                                    ws = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                }
                                            }

                                            // No sheet exceeded the limit: every sheet is stamped
                                            // and the workbook goes to saveselfxsl.
                                            if (Rows_Extra == false)
                                            {
                                                for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                {
                                                    try
                                                    {

                                                        // Each sheet is stamped inside its own try, so a
                                                        // sheet that throws is skipped and the remaining
                                                        // sheets are still processed.
                                                        xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                        Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                        // j counts non-empty cells and starts at 2 on every
                                                        // sheet, so the first non-empty cell is stamped.
                                                        // After each stamp j returns to 0, so the next stamp
                                                        // falls on the third non-empty cell after it.
                                                        // Example: with non-empty cells a, b, c, d, e, f, g
                                                        // in reading order, a, d and g are stamped.
                                                        int j = 2;
                                                        // The loop bounds come from the used range's size,
                                                        // but Cells is addressed from row 1 and column 1.
                                                        // The walk therefore covers a block of that size
                                                        // anchored at the sheet's top-left corner, row by
                                                        // row from left to right.
                                                        for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                        {
                                                            for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                            {
                                                                try
                                                                {
                                                                    Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                    // Text is the cell's displayed text. Blank cells
                                                                    // neither advance nor reset the counter.
                                                                    if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                    {
                                                                        j = j + 1;
                                                                        if (j == 3)
                                                                        {
                                                                            string cellText = xlRange2.Text.ToString();
                                                                            // The first two characters are dropped and Demo is
                                                                            // put in front: AB123 becomes Demo123, and a cell
                                                                            // showing 4500 becomes Demo00. Writing the string
                                                                            // replaces the cell's value or formula with that
                                                                            // plain text.
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[i1, j1] = demoText;
                                                                            j = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    // A non-empty cell with fewer than two characters
                                                                    // makes Remove throw before anything is written. The
                                                                    // catch restarts the count at 0, so that cell stays
                                                                    // as it was and the next stamp falls three non-empty
                                                                    // cells later.
                                                                    j = 0;
                                                                }
                                                            }
                                                            // Visibility is forced off again after every row, in
                                                            // case the instance became visible while the row was
                                                            // processed.
                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                if (xlApp.Visible == true)
                                                {
                                                    xlApp.Visible = false;
                                                }
                                                // The stamped workbook is still open in xlWorkBook
                                                // when saveselfxsl is called; only the base name is
                                                // passed.
                                                saveselfxsl(goodname);
                                            }
                                            else
                                            {
                                                // At least one sheet exceeded the limit. The
                                                // stamping is the same, but the workbook goes to
                                                // saveselfxsldiffersheet, with ws still referring to
                                                // the last oversized sheet.
                                                for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                {
                                                    try
                                                    {

                                                        xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                        Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                        int j = 2;
                                                        for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                        {
                                                            for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                            {
                                                                try
                                                                {
                                                                    Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                    if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                    {
                                                                        j = j + 1;
                                                                        if (j == 3)
                                                                        {
                                                                            string cellText = xlRange2.Text.ToString();
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[i1, j1] = demoText;
                                                                            j = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    j = 0;
                                                                }
                                                            }
                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                if (xlApp.Visible == true)
                                                {
                                                    xlApp.Visible = false;
                                                }

                                                saveselfxsldiffersheet(goodname);
                                            }
                                        }
                                        else
                                        {
                                            // No row scan: every sheet is stamped the same way and
                                            // the workbook always goes to saveselfxsl.
                                            for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                            {
                                                try
                                                {

                                                    xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                    Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                    int j = 2;
                                                    for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                    {
                                                        for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                        {
                                                            try
                                                            {
                                                                Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                {
                                                                    j = j + 1;
                                                                    if (j == 3)
                                                                    {
                                                                        string cellText = xlRange2.Text.ToString();
                                                                        string trimmedText = cellText.Remove(0, 2);
                                                                        string demoText = trimmedText.Insert(0, "Demo");
                                                                        xlWorkSheet.Cells[i1, j1] = demoText;
                                                                        j = 0;
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {
                                                                j = 0;
                                                            }
                                                        }
                                                        if (xlApp.Visible == true)
                                                        {
                                                            xlApp.Visible = false;
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                            if (xlApp.Visible == true)
                                            {
                                                xlApp.Visible = false;
                                            }
                                            saveselfxsl(goodname);
                                        }
                                        // Close(false) closes without saving, so any changes not
                                        // already written out by the save helper are discarded
                                        // from the open copy.
                                        xlWorkBook.RemovePersonalInformation = true;
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);

                                        //  RAM Released in Excel after exit
                                        e.Window.IncrementMar = inc;
                                        // Progress for this file is reported before the release.
                                        // Only ws, the sheet and the book are released here; xlApp
                                        // stays alive for the next file.
                                        try
                                        {
                                            if (ws != null)
                                            {
                                                Marshal.ReleaseComObject(ws);
                                                ws = null;
                                            }
                                            if (xlWorkSheet != null)
                                            {
                                                Marshal.ReleaseComObject(xlWorkSheet);
                                                xlWorkSheet = null;
                                            }
                                            if (xlWorkBook != null)
                                            {
                                                Marshal.ReleaseComObject(xlWorkBook);
                                                xlWorkBook = null;
                                            }

                                            // Invoke runs AddItemconverted on the thread that
                                            // created listBox2 and passes savedpath as it stands
                                            // after the save call.
                                            listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });
                                            // Rows_Extra is per workbook; it is cleared here and
                                            // again before the next workbook's scan.
                                            Rows_Extra = false;
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Creation errors other than
                                            // DirectoryNotFoundException leave this inner try and
                                            // reach the IOException or general handlers below.
                                            Directory.CreateDirectory(sourcefolder);
                                        }
                                        catch (System.IO.DirectoryNotFoundException)
                                        {
                                            MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            // This break ends the whole batch, not just the
                                            // current file.
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                // FileNotFoundException derives from IOException, so its handler
                                // has to come before the IOException one. Both show the same
                                // message and end the batch, and the file stays in convlimit.
                                MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;

                            }
                            catch (System.IO.IOException)
                            {
                                MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;

                            }
                            catch (Exception e1)
                            {
                                // The disk-full case is matched on the exact message text; any
                                // other wording falls through to the recovery below.
                                if (e1.Message == "The disk is full.")
                                {
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;

                                }
                                // Recovery is skipped when a cancel is pending. The file then
                                // stays in convlimit, and the stop check at the top of the next
                                // iteration does the cleanup.
                                if (!stopprocees)
                                {
                                    // These messages mark a failed call into the Excel process.
                                    // The recorded pid goes to KillProcess, and a new instance is
                                    // started and identified by the same before/after difference
                                    // used at the start of the pass.
                                    if (e1.Message.Contains("RPC") || e1.Message.Contains("The remote procedure call failed") || e1.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                    {
                                        KillProcess(pid, "Excel");
                                        try
                                        {
                                            System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                                            // The new instance gets the same settings as the first
                                            // (hidden, alerts and events off, macros disabled), so
                                            // the next file opens under the same conditions.
                                            xlApp = new Excel.Application();
                                            System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                                            int k = 0;
                                            // If this search throws, the empty catch leaves pid
                                            // still holding the Id of the process that was just
                                            // passed to KillProcess.
                                            if (processesAfter.Length > 1)
                                            {
                                                for (k = 0; k < processesAfter.Length; k++)
                                                {
                                                    int j = 0;
                                                    for (; j < processesBefore.Length; j++)
                                                    {

                                                        if (processesBefore[j].Id == processesAfter[k].Id) break;

                                                    }

                                                    if (j == processesBefore.Length) break;

                                                }
                                            }
                                            Process process = processesAfter[k];

                                            pid = process.Id;
                                            xlApp.Visible = false;
                                            xlApp.EnableEvents = false;
                                            xlApp.DisplayAlerts = false;
                                            xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                        }
                                        catch { }
                                    }
                                    // A Visible write serves as a check on xlApp. If it fails with
                                    // one of the same RPC messages, the instance is replaced again
                                    // in the same way.
                                    try
                                    {

                                        xlApp.Visible = false;
                                    }
                                    catch (Exception e2)
                                    {
                                        if (e2.Message.Contains("RPC") || e2.Message.Contains("The remote procedure call failed") || e2.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                        {
                                            KillProcess(pid, "Excel");
                                            try
                                            {
                                                System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                xlApp = new Excel.Application();
                                                System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                int k = 0;
                                                if (processesAfter.Length > 1)
                                                {
                                                    for (k = 0; k < processesAfter.Length; k++)
                                                    {
                                                        int j = 0;
                                                        for (; j < processesBefore.Length; j++)
                                                        {

                                                            if (processesBefore[j].Id == processesAfter[k].Id) break;

                                                        }

                                                        if (j == processesBefore.Length) break;

                                                    }
                                                }
                                                Process process = processesAfter[k];

                                                pid = process.Id;
                                                xlApp.Visible = false;
                                                xlApp.EnableEvents = false;
                                                xlApp.DisplayAlerts = false;
                                                xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                            }
                                            catch { }
                                        }
                                    }
                                    // The failed file gives its slot back and is passed to
                                    // savenotconverted. IncrementMar still advances so that the
                                    // bar counts the file.
                                    convlimit.Remove(Filename);
                                    savenotconverted(Filename);
                                    e.Window.IncrementMar = inc;
                                }
                                // The continue is reached whether or not recovery ran, and moves
                                // on to the next entry.
                                continue;
                            }
                        }
                        else
                        {

                            // A file that is not .xlsx goes to savesameext without Excel being
                            // involved and does not take one of the five slots.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                        }
                    }//for loop

                }
                finally
                {
                    // Runs on every exit from the checked branch. replace, rename and overrite are
                    // cleared and stopask is set, whatever state the run left them in.
                    replace = false;
                    rename = false;
                    overrite = false;

                    stopask = true;
                    try
                    {
                        // Settings are restored before Quit. The block is a single try, so a
                        // failure at any step skips all the steps after it.
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;

                        // Quit is called here and again below while xlApp is set. The release goes
                        // sheet, book, application, and KillProcess then receives the recorded
                        // pid.
                        xlApp.Quit();
                        ResetCurrentCulture();
                        if (xlWorkSheet != null)
                        {
                            Marshal.ReleaseComObject(xlWorkSheet);
                            xlWorkSheet = null;
                        }
                        if (xlWorkBook != null)
                        {
                            Marshal.ReleaseComObject(xlWorkBook);
                            xlWorkBook = null;
                        }
                        if (xlApp != null)
                        {
                            xlApp.Quit();
                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            KillProcess(pid, "EXCEL");

                        }


                        // GC.Collect gives the runtime a chance to finalize the remaining COM
                        // wrappers from this pass, such as the Range objects created during
                        // stamping.
                        GC.Collect();


                    }
                    catch { }
                }
            }
            else
            {
                // Unchecked branch: the same pass as above, except that each workbook is opened
                // read-only and the non-.xlsx copy runs inside its own try.
                try
                {
                    {
                        // The culture change is undone by ResetCurrentCulture in this branch's
                        // finally block.
                        SetNewCurrentCulture();
                        //Start a new Excel instance
                        try
                        {
                            // Same before/after process search as in the checked branch. Example:
                            // before holds 100, after holds 100 and 300; k = 0 matches, k = 1
                            // finds no match, the loop breaks with k = 1, and pid becomes 300.
                            System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                            xlApp = new Excel.Application();
                            System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                            int k = 0;
                            if (processesAfter.Length > 1)
                            {
                                for (k = 0; k < processesAfter.Length; k++)
                                {
                                    int j = 0;
                                    for (; j < processesBefore.Length; j++)
                                    {

                                        if (processesBefore[j].Id == processesAfter[k].Id) break;

                                    }

                                    if (j == processesBefore.Length) break;

                                }
                            }
                            Process process = processesAfter[k];

                            pid = process.Id;
                        }
                        catch { }


                        //You can access Excels Alert to when user salve the file
                        xlApp.DisplayAlerts = false;

                        //You can access Excel Events
                        xlApp.EnableEvents = false;
                        // Alerts, events and macros are disabled before the first workbook is
                        // opened; Visible is only set after each open.
                        xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                        e.Window.maxBar = tobeconverted.Count;
                        e.Window.IncrementMar = 0;
                        // inc restarts at 0 for this pass; it is written to IncrementMar after
                        // each file, against maxBar equal to the list length.
                        inc = 0;
                        for (int i = 0; i < tobeconverted.Count; i++)
                        {
                            // The cancel is checked once per entry, before the slot check, so a
                            // pending stop wins over the cap.
                            if (stopprocees)
                            {
                                stopprocees = false;
                                try
                                {
                                    xlApp.EnableEvents = true;
                                    xlApp.DisplayAlerts = true;
                                    if (ws != null)
                                    {
                                        Marshal.ReleaseComObject(ws);
                                        ws = null;
                                    }
                                    if (xlWorkSheet != null)
                                    {
                                        Marshal.ReleaseComObject(xlWorkSheet);
                                        xlWorkSheet = null;
                                    }
                                    if (xlWorkBook != null)
                                    {
                                        Marshal.ReleaseComObject(xlWorkBook);
                                        xlWorkBook = null;
                                    }
                                    if (xlApp != null)
                                    {
                                        xlApp.Quit();
                                        Marshal.ReleaseComObject(xlApp);
                                        xlApp = null;
                                        KillProcess(pid, "EXCEL");
                                    }
                                    // This return passes through this branch's finally block,
                                    // which resets the shared flags.
                                    return;
                                }
                                catch { }
                            }
                            // The same five-file cap as in the checked branch; the list is shared
                            // and is not cleared here.
                            if (convlimit.Count >= 5)
                            {
                                break;
                            }
                            // Filename and sourcefolder are Form1 members, overwritten for each
                            // entry.
                            Filename = tobeconverted[i].ToString();
                            sourcefolder = Path.GetDirectoryName(Filename);
                            e.Window.Message = "Converting Files:" + Filename;
                            e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                            inc = inc + 1;
                            // goodpath is the file name without folder or extension; a path ending
                            // in report.xlsx gives report.
                            string goodpath = Path.GetFileNameWithoutExtension(Filename);
                            string Ext = Path.GetExtension(Filename);
                            // A case-insensitive substring test on the extension; only names whose
                            // extension contains .xlsx are opened in Excel.
                            if (Ext.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                convlimit.Add(Filename);
                                try
                                {
                                    if (File.Exists(Filename))
                                    {
                                        // Read-only open (ReadOnly true, Editable false), with
                                        // Local 1 and CorruptLoad 0; the stamping below changes
                                        // only the open copy.
                                        xlWorkBook = xlApp.Workbooks.Open(Filename, 0, true, 5, Type.Missing, Type.Missing, true, Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
                                        xlWorkBook.RemovePersonalInformation = false;
                                        xlApp.Visible = false;

                                    }
                                    else
                                    {
                                        // A missing file is listed in notfoundfile and gives its
                                        // slot back; the null xlWorkBook skips the conversion.
                                        notfoundfile.Add(Filename);
                                        xlWorkBook = null;
                                        convlimit.Remove(Filename);
                                        e.Window.IncrementMar = inc;
                                    }
                                    // Reached with a workbook only when the open succeeded.
                                    if (xlWorkBook != null)
                                    {
                                        // If the folder is missing, this pass only tries to create
                                        // it and the workbook is neither stamped nor saved.
                                        if (Directory.Exists(sourcefolder))
                                        {
                                            if (checkBox4.Checked)
                                            {
                                                // Cleared before the scan so the flag reflects only
                                                // this workbook's sheets.
                                                Rows_Extra = false;
                                                for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                {
                                                    xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);

                                                    Excel.Range xlRange1 = xlWorkSheet.UsedRange;
                                                    // The used range's height; a range from row 1 to row
                                                    // 70000 counts 70000 and sets the flag.
                                                    double rows = xlRange1.Rows.Count;
                                                    if (rows > 65536)
                                                    {
                                                        Rows_Extra = true;
                                                        ws = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                    }
                                                }

                                                // Flag still false: every sheet is stamped and the
                                                // workbook goes to saveselfxsl.
                                                if (Rows_Extra == false)
                                                {
                                                    for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                    {
                                                        try
                                                        {

                                                            xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                            Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                            // Starting at 2 stamps the first non-empty cell of
                                                            // each sheet, then every third one after it.
                                                            int j = 2;
                                                            for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                            {
                                                                for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                                {
                                                                    try
                                                                    {
                                                                        Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                        // Empty displayed text leaves the counter unchanged.
                                                                        if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                        {
                                                                            j = j + 1;
                                                                            if (j == 3)
                                                                            {
                                                                                string cellText = xlRange2.Text.ToString();
                                                                                // Two leading characters are replaced by Demo; XY-9
                                                                                // becomes Demo-9.
                                                                                string trimmedText = cellText.Remove(0, 2);
                                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                                xlWorkSheet.Cells[i1, j1] = demoText;
                                                                                j = 0;
                                                                            }
                                                                        }
                                                                    }
                                                                    catch
                                                                    {
                                                                        // Text shorter than two characters makes Remove
                                                                        // throw; the cell is left as it was and the count
                                                                        // restarts at 0.
                                                                        j = 0;
                                                                    }
                                                                }
                                                                // Visible is forced off after each row.
                                                                if (xlApp.Visible == true)
                                                                {
                                                                    xlApp.Visible = false;
                                                                }
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                    if (xlApp.Visible == true)
                                                    {
                                                        xlApp.Visible = false;
                                                    }
                                                    // The workbook is still open in xlWorkBook when the
                                                    // save helper runs.
                                                    saveselfxsl(goodpath);
                                                }
                                                else
                                                {
                                                    // At least one sheet is over the limit: the stamping
                                                    // is the same, but the workbook goes to
                                                    // saveselfxsldiffersheet.
                                                    for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                    {
                                                        try
                                                        {

                                                            xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                            Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                            int j = 2;
                                                            for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                            {
                                                                for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                                {
                                                                    try
                                                                    {
                                                                        Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                        if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                        {
                                                                            j = j + 1;
                                                                            if (j == 3)
                                                                            {
                                                                                string cellText = xlRange2.Text.ToString();
                                                                                string trimmedText = cellText.Remove(0, 2);
                                                                                string demoText = trimmedText.Insert(0, "Demo");
                                                                                xlWorkSheet.Cells[i1, j1] = demoText;
                                                                                j = 0;
                                                                            }
                                                                        }
                                                                    }
                                                                    catch
                                                                    {
                                                                        j = 0;
                                                                    }
                                                                }
                                                                if (xlApp.Visible == true)
                                                                {
                                                                    xlApp.Visible = false;
                                                                }
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                    if (xlApp.Visible == true)
                                                    {
                                                        xlApp.Visible = false;
                                                    }
                                                    // ws still refers to the last oversized sheet at
                                                    // this call.
                                                    saveselfxsldiffersheet(goodpath);
                                                }
                                            }
                                            else
                                            {
                                                // No row scan when checkBox4 is unchecked; every
                                                // workbook is stamped and goes to saveselfxsl.
                                                for (int ii = 1; ii <= xlWorkBook.Worksheets.Count; ii++)
                                                {
                                                    try
                                                    {

                                                        xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets.get_Item(ii);
                                                        Excel.Range xlRange = xlWorkSheet.UsedRange;

                                                        int j = 2;
                                                        for (int i1 = 1; i1 <= xlRange.Rows.Count; i1++)
                                                        {
                                                            for (int j1 = 1; j1 <= xlRange.Columns.Count; j1++)
                                                            {
                                                                try
                                                                {
                                                                    Excel.Range xlRange2 = (Excel.Range)xlWorkSheet.Cells[i1, j1];
                                                                    if (xlRange2.Text != null && xlRange2.Text.ToString() != string.Empty)
                                                                    {
                                                                        j = j + 1;
                                                                        if (j == 3)
                                                                        {
                                                                            string cellText = xlRange2.Text.ToString();
                                                                            string trimmedText = cellText.Remove(0, 2);
                                                                            string demoText = trimmedText.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[i1, j1] = demoText;
                                                                            j = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    j = 0;
                                                                }
                                                            }
                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                if (xlApp.Visible == true)
                                                {
                                                    xlApp.Visible = false;
                                                }
                                                saveselfxsl(goodpath);
                                            }
                                            // Personal-information removal is switched on only
                                            // just before the close.
                                            xlWorkBook.RemovePersonalInformation = true;
                                            // Closed without saving, so the open copy's edits are
                                            // dropped here.
                                            xlWorkBook.Close(false, Type.Missing, Type.Missing);

                                            //  RAM Released in Excel after exit


                                            try
                                            {
                                                // Progress is reported, then ws, the sheet and the
                                                // book are released while xlApp stays open for the
                                                // next file.
                                                e.Window.IncrementMar = inc;
                                                if (ws != null)
                                                {
                                                    Marshal.ReleaseComObject(ws);
                                                    ws = null;
                                                }
                                                if (xlWorkSheet != null)
                                                {
                                                    Marshal.ReleaseComObject(xlWorkSheet);
                                                    xlWorkSheet = null;
                                                }
                                                if (xlWorkBook != null)
                                                {
                                                    Marshal.ReleaseComObject(xlWorkBook);
                                                    xlWorkBook = null;
                                                }

                                                // AddItemconverted runs through Invoke on listBox2's
                                                // thread with the current savedpath.
                                                listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });
                                                // Cleared so the next workbook starts its scan from
                                                // false.
                                                Rows_Extra = false;
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Other creation errors pass to the outer handlers
                                                // below.
                                                Directory.CreateDirectory(sourcefolder);
                                            }
                                            catch (System.IO.DirectoryNotFoundException)
                                            {
                                                MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                                // Ends the whole batch.
                                                break;
                                            }
                                        }
                                    }
                                }

                                catch (System.IO.FileNotFoundException)
                                {
                                    // Handled before IOException because it derives from it; both
                                    // show the disk message and end the batch.
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;

                                }
                                catch (System.IO.IOException)
                                {
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;

                                }
                                catch (Exception e1)
                                {
                                    // The disk-full case is matched on the exact message text
                                    // only.
                                    if (e1.Message == "The disk is full.")
                                    {
                                        MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        break;

                                    }
                                    // With a cancel pending, recovery is skipped and the next
                                    // iteration's stop check cleans up.
                                    if (!stopprocees)
                                    {
                                        // On an RPC failure, the recorded process is killed and
                                        // replaced by a fresh hidden instance with the same
                                        // settings.
                                        if (e1.Message.Contains("RPC") || e1.Message.Contains("The remote procedure call failed") || e1.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                        {
                                            KillProcess(pid, "Excel");
                                            try
                                            {
                                                System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                xlApp = new Excel.Application();
                                                System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                int k = 0;
                                                if (processesAfter.Length > 1)
                                                {
                                                    for (k = 0; k < processesAfter.Length; k++)
                                                    {
                                                        int j = 0;
                                                        for (; j < processesBefore.Length; j++)
                                                        {

                                                            if (processesBefore[j].Id == processesAfter[k].Id) break;

                                                        }

                                                        if (j == processesBefore.Length) break;

                                                    }
                                                }
                                                Process process = processesAfter[k];

                                                pid = process.Id;
                                                // The replacement instance repeats the start-up
                                                // settings before the next file is opened.
                                                xlApp.Visible = false;
                                                xlApp.EnableEvents = false;
                                                xlApp.DisplayAlerts = false;
                                                xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                            }
                                            catch { }
                                        }
                                        // Visible is written to test xlApp; a second RPC failure
                                        // here replaces the instance once more.
                                        try
                                        {

                                            xlApp.Visible = false;
                                        }
                                        catch (Exception e2)
                                        {
                                            if (e2.Message.Contains("RPC") || e2.Message.Contains("The remote procedure call failed") || e2.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                            {
                                                KillProcess(pid, "Excel");
                                                try
                                                {
                                                    System.Diagnostics.Process[] processesBefore = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                    xlApp = new Excel.Application();
                                                    System.Diagnostics.Process[] processesAfter = System.Diagnostics.Process.GetProcessesByName("Excel");
                                                    int k = 0;
                                                    if (processesAfter.Length > 1)
                                                    {
                                                        for (k = 0; k < processesAfter.Length; k++)
                                                        {
                                                            int j = 0;
                                                            for (; j < processesBefore.Length; j++)
                                                            {

                                                                if (processesBefore[j].Id == processesAfter[k].Id) break;

                                                            }

                                                            if (j == processesBefore.Length) break;

                                                        }
                                                    }
                                                    Process process = processesAfter[k];

                                                    pid = process.Id;
                                                    xlApp.Visible = false;
                                                    xlApp.EnableEvents = false;
                                                    xlApp.DisplayAlerts = false;
                                                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                                }
                                                catch { }
                                            }
                                        }
                                        // The file gives its slot back, goes to savenotconverted
                                        // and is counted on the progress bar.
                                        convlimit.Remove(Filename);
                                        savenotconverted(Filename);
                                        e.Window.IncrementMar = inc;
                                    }
                                    // Moves on to the next entry whether or not recovery ran.
                                    continue;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Non-.xlsx files are handled by savesameext. In this branch
                                    // an exception from it is swallowed and the loop goes on,
                                    // skipping that file's progress update.
                                    savesameext(Filename);
                                    e.Window.IncrementMar = inc;

                                }
                                catch { }
                            }
                        }//for loop

                    }

                }
                finally
                {
                    // Runs on every exit from this branch; the four flags are reset just as in the
                    // checked branch.
                    replace = false;
                    rename = false;
                    overrite = false;

                    stopask = true;
                    try
                    {
                        // Excel's settings are restored before Quit; a failure at any step skips
                        // the rest of this try.
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;

                        // Quit is repeated below while xlApp is set, followed by release and
                        // KillProcess with the recorded pid.
                        xlApp.Quit();
                        ResetCurrentCulture();
                        if (xlWorkSheet != null)
                        {
                            Marshal.ReleaseComObject(xlWorkSheet);
                            xlWorkSheet = null;
                        }
                        if (xlWorkBook != null)
                        {
                            Marshal.ReleaseComObject(xlWorkBook);
                            xlWorkBook = null;
                        }
                        if (xlApp != null)
                        {
                            xlApp.Quit();
                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            KillProcess(pid, "EXCEL");

                        }


                        // The collection gives the runtime a chance to finalize COM wrappers left
                        // from the stamping loops.
                        GC.Collect();


                    }
                    catch { }
                }
            }
        }
        #endregion
    }
}
