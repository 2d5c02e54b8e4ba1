/*
 * Converts queued Excel files by running them through a hidden Excel automation instance. For each
 * path in tobeconverted, a path whose extension contains .xls but not .xlsx is opened, every third
 * non-empty cell on each sheet is rewritten with a Demo prefix, and the result is saved through
 * savexslx; any other path goes to savesameext. checkBox3 picks one of two branches that differ
 * mainly in the Workbooks.Open arguments and in the order of checks in the general catch. Both
 * branches share Form1 fields (xlApp, xlWorkBook, xlWorkSheet, ws, pid, Filename, convlimit,
 * stopprocees) and report progress through e.Window. SetNewCurrentCulture runs before Excel
 * starts, and a finally block resets the prompt flags and tries to quit Excel and restore the
 * culture.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using Jacksonsoft;

namespace TorteDex
{
using Excel = Microsoft.Office.Interop.Excel;
    public partial class Form1 : Form
    {
        #region ProgressWorkerMethod
        /// <summary>
        /// Worker for the wait window: e.Window receives the progress bar maximum, the increments
        /// and the status text, while listBox2 is reached only through Invoke. Completed, missing
        /// and failed files end up in the listBox, notfoundfile and savenotconverted respectively.
        /// </summary>
        private void ProgressWorkerMethodxlsx(object sender, WaitWindowEventArgs e)
        {
            // checkBox3 chooses the branch. The checked branch opens workbooks writable and
            // editable, and the other opens them read-only with a tab delimiter. Otherwise both
            // run the same sequence of steps.
            if (this.checkBox3.Checked)
            {
                try
                {
                    // Paired with ResetCurrentCulture in the finally below. It runs before the
                    // Excel instance is created, so every interop call in this branch happens
                    // under the culture it sets.
                    SetNewCurrentCulture();

                    try
                    {
                        // Excel process Ids are recorded before the new instance starts, so the
                        // one this method creates can be told apart from Excel processes already
                        // running.
                        Process[] before = Process.GetProcessesByName("Excel");
                        // Starts a new Excel automation server and stores it in the shared field
                        // xlApp. Every later Excel call in this branch, and the finally, goes
                        // through this field.
                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();

                        Process[] after = Process.GetProcessesByName("Excel");
                        // index selects the new process. If at most one Excel process exists
                        // afterwards, the search is skipped and index stays 0, so after[0] is
                        // taken.
                        int index = 0;
                        if (after.Length > 1)
                        {
                            // Finds the first Id in after that is not in before. Example: before
                            // holds 100, after holds 100 and 240. For 100 the inner scan breaks at
                            // i = 0. For 240 it runs to i = 1 = before.Length, so the outer loop
                            // stops with index 1 and pid becomes 240.
                            for (index = 0; index < after.Length; index++)
                            {
                                int i = 0;
                                for (; i < before.Length; i++)
                                {
                                    if (before[i].Id == after[index].Id)
                                        break;
                                }

                                // i only reaches before.Length when no Id in before matched, which
                                // marks after[index] as the newly started process.
                                if (i == before.Length)
                                    break;
                            }
                        }
                        // If every Id in after was already in before, index ends equal to
                        // after.Length. This access then throws, and the empty catch leaves pid as
                        // it was.
                        Process process = after[index];
                        // pid is what KillProcess receives on a stop request, after an RPC failure
                        // forces a restart, and in the finally.
                        pid = process.Id;
                    }

                    catch
                    {
                    }


                    // Disables workbook events, prompts and macros in opened files. With these
                    // off, no dialog or macro waits for input in the invisible instance while
                    // files are processed one after another.
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    // inc counts the files reached in this run and is the value shown by the
                    // progress bar. maxBar is the queue length, so a full pass ends with the bar
                    // at its maximum.
                    inc = 0;
                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;
                    // One iteration handles one queued path: first the stop check, then the limit
                    // check, then either conversion or savesameext.
                    for (int k = 0; k < tobeconverted.Count; k++)
                    {
                        // stopprocees is only checked here, at the top of an iteration, so a stop
                        // takes effect after the current file is finished. It is cleared so a
                        // later run does not stop at once.
                        if (stopprocees)
                        {
                            stopprocees = false;
                            try
                            {
                                // Events and alerts are restored before quitting. COM objects are
                                // then released from the inside out (ws, sheet, workbook,
                                // application), and each field is nulled so the finally skips it.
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
                                    // Close(false) discards unsaved changes in the workbook still
                                    // open before its wrapper is released.
                                    xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                    Marshal.ReleaseComObject(xlWorkBook);
                                    xlWorkBook = null;
                                }
                                if (xlApp != null)
                                {
                                    // After Quit and release, the pid captured when this instance
                                    // started is passed to KillProcess.
                                    xlApp.Quit();
                                    Marshal.ReleaseComObject(xlApp);
                                    xlApp = null;
                                    //Kill Excel Process
                                    KillProcess(pid, "EXCEL");
                                }
                                // Leaves the file loop, and the finally still runs. A failure
                                // anywhere in this cleanup also leaves the loop, through the
                                // catch.
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }

                        // convlimit is not cleared in this method, so paths added in earlier runs
                        // count too. Once it holds 5 paths the loop stops, and the remaining
                        // queued files are not reached. Missing and failed files are removed from
                        // it again, so only the other files stay counted.
                        if (convlimit.Count >= 5)
                        {
                            break;
                        }
                        // Filename is a shared field. The catch blocks and savenotconverted below
                        // rely on it still naming the file being processed.
                        Filename = tobeconverted[k].ToString();
                        string filenamenew = Path.GetFileNameWithoutExtension(Filename);
                        // k + 1 makes the count 1-based, so the second of seven files shows
                        // "Count:2/7".
                        e.Window.Message = "Converting Files:" + Filename;
                        e.Window.MessageText = "Count:" + (k + 1).ToString() + "/" + tobeconverted.Count;
                        inc = inc + 1;
                        String orgExt = Path.GetExtension(Filename);

                        // Matches any extension that contains ".xls" but not ".xlsx", ignoring
                        // case. For example, ".XLS", ".xlsm" and ".xlsb" are converted, while
                        // ".xlsx" and ".csv" go to savesameext.
                        if (orgExt.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && orgExt.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            try
                            {
                                // Added before the output folder and file are checked, so the file
                                // counts toward the limit while it is processed. The missing-file
                                // path and the general catch remove it again.
                                convlimit.Add(Filename);

                              
                                // dirpath is the output folder and is created on demand. A
                                // DirectoryNotFoundException from CreateDirectory shows a message
                                // and breaks out of the file loop, ending the run. Other IO errors
                                // there reach the IOException catch below, which also ends the
                                // run.
                                if (!Directory.Exists(dirpath))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(dirpath);
                                    }
                                    catch (DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        break;
                                    }
                                }
                              
                                
                                // Checked again because the folder may still be absent after
                                // creation. In that case the file gets no further step and stays
                                // in convlimit.
                                if (Directory.Exists(dirpath))
                                {

                                    if (File.Exists(Filename))
                                    {
                                        // Opens the workbook writable and editable (ReadOnly
                                        // false, Editable true), with UpdateLinks 0, ignoring any
                                        // read-only recommendation and without notify. The result
                                        // is held in the shared field xlWorkBook.
                                        xlWorkBook = xlApp.Workbooks.Open(Filename, 0, false, 5, "", "", true, Excel.XlPlatform.xlWindows, Type.Missing, true, false, 0, true, false, false);

                                        // In Excel's object model this flag strips personal
                                        // information when the workbook is saved. It is cleared
                                        // here, before savexslx runs, and set to true again only
                                        // before Close(false), which does not save.
                                        if (xlWorkBook.RemovePersonalInformation)
                                        {
                                            xlWorkBook.RemovePersonalInformation = false;
                                        }
                                        // Keeps the instance hidden. The per-row check in the cell
                                        // loop repeats this.
                                        xlApp.Visible = false;

                                    }
                                    else
                                    {
                                        // A queued path that no longer exists is recorded in
                                        // notfoundfile and removed from the limit, and it still
                                        // advances the progress bar. xlWorkBook is nulled so the
                                        // conversion block below is skipped.
                                        notfoundfile.Add(Filename);
                                        xlWorkBook = null;
                                        convlimit.Remove(Filename);
                                        e.Window.IncrementMar = inc;
                                    }

                                    // xlWorkBook is null here when no workbook was opened: a
                                    // missing file clears it above.
                                    if (xlWorkBook != null)
                                    {
                                        // Worksheets are indexed from 1. Each sheet is processed
                                        // inside its own try, so a failure skips only the rest of
                                        // that sheet, and the workbook is still saved afterwards.
                                        for (int x = 1; x <= xlWorkBook.Worksheets.Count; x++)
                                        {
                                            try
                                            {
                                                xlWorkSheet = xlWorkBook.Worksheets.get_Item(x) as Excel.Worksheet;
                                                // UsedRange supplies only the row and column counts
                                                // that bound the scan. Cells are addressed through
                                                // xlWorkSheet.Cells, starting at row 1, column 1.
                                                Excel.Range usedRange = xlWorkSheet.UsedRange;

                                                // count starts at 2, so the first non-empty cell of a
                                                // sheet is tagged. After that, every third non-empty
                                                // cell is tagged, counting across row ends. For
                                                // example, non-empty cells 1, 4, 7 and so on are
                                                // tagged.
                                                int count = 2;
                                                for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                {
                                                    for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                    {

                                                        try
                                                        {
                                                            // Cell.Text is the displayed, formatted text, so
                                                            // both the empty test and the rewrite work on what
                                                            // the sheet shows.
                                                            Excel.Range cell = xlWorkSheet.Cells[row, col] as Excel.Range;
                                                            if (cell.Text != null)
                                                            {
                                                                if (cell.Text.ToString() != string.Empty)
                                                                {
                                                                    count = count + 1;
                                                                    if (count == 3)
                                                                    {
                                                                        string cellText = cell.Text.ToString();
                                                                        // Drops the first two characters and prefixes
                                                                        // "Demo", so "AB1234" becomes "Demo1234". A text
                                                                        // shorter than two characters makes Remove throw,
                                                                        // leaving the cell unchanged, and the catch resets
                                                                        // count.
                                                                        string trimmedText = cellText.Remove(0, 2);
                                                                        string demoText = trimmedText.Insert(0, "Demo");
                                                                        // Assigning to the cell replaces whatever it held,
                                                                        // including a formula, with the plain string.
                                                                        xlWorkSheet.Cells[row, col] = demoText;
                                                                        count = 0;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // After a failed cell, count is 0, so the next tag
                                                            // falls on the third following non-empty cell rather
                                                            // than the next one.
                                                            count = 0;
                                                        }
                                                    }

                                                    // Checked once per row, so Excel is hidden again if
                                                    // anything made it visible while cells were being
                                                    // written.
                                                    if (xlApp.Visible)
                                                    {
                                                        xlApp.Visible = false;

                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }

                                        }

                                        // savexslx receives only the base name without its
                                        // extension. savedpath, read below, is the value added to
                                        // listBox2 afterwards.
                                        savexslx(filenamenew);

                                        // Close(false) does not save, so the edits reach disk only
                                        // through savexslx above.
                                        xlWorkBook.RemovePersonalInformation = true;
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                        // Progress moves only after the save and close, so the bar
                                        // counts finished files.
                                        e.Window.IncrementMar = inc;

                                        // Wrappers are released and their fields nulled after each
                                        // file, so the next file starts without leftover
                                        // references and the finally does not release them a
                                        // second time.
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

                                        // Invoke runs AddItemconverted on the thread that owns
                                        // listBox2, with savedpath as its only argument.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });

                                        // Rows_Extra is shared state that is reset after each
                                        // converted file and is not read in this method.
                                        Rows_Extra = false;
                                    }
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // FileNotFoundException derives from IOException, so this catch
                                // must stay before the IOException catch. Both show the message
                                // and end the whole run, not just this file.
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }

                            catch (IOException)
                            {
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }

                            catch (Exception ex)
                            {
                                // When a stop was requested, the disk-full test and the Excel
                                // recovery are skipped. The file still leaves convlimit and goes
                                // to savenotconverted below.
                                if (!stopprocees)
                                {
                                    // Matched on the exact message text. A match shows the message
                                    // and ends the run, like the IO catches.
                                    if (ex.Message == "The disk is full.")
                                    {
                                        MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        break;
                                    }
                                    else
                                        if (ex.Message.Contains("RPC") || ex.Message.Contains("The remote procedure call failed") || ex.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                        {
                                            // An RPC failure is taken to mean the Excel server no
                                            // longer answers. The process named by pid is killed
                                            // and a fresh instance is started, using the same
                                            // before/after Id search, so pid names the new process
                                            // from then on.
                                            KillProcess(pid, "Excel");

                                            try
                                            {
                                                Process[] before = Process.GetProcessesByName("Excel");
                                                xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();

                                                Process[] after = Process.GetProcessesByName("Excel");
                                                int index = 0;
                                                if (after.Length > 1)
                                                {
                                                    for (index = 0; index < after.Length; index++)
                                                    {
                                                        int i = 0;
                                                        for (; i < before.Length; i++)
                                                        {
                                                            if (before[i].Id == after[index].Id)
                                                                break;
                                                        }

                                                        if (i == before.Length)
                                                            break;
                                                    }
                                                }
                                                Process process = after[index];
                                                pid = process.Id;
                                                
                                                
                                                // The new instance gets the same hidden, no-alert,
                                                // no-events, macros-disabled settings as at startup.
                                                // A failure during restart is swallowed, and the
                                                // next file uses whatever xlApp now holds.
                                                xlApp.Visible = false;
                                                xlApp.EnableEvents = false;
                                                xlApp.DisplayAlerts = false;
                                                xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            // For any other error, Excel is probed by setting
                                            // Visible. If that call itself fails with an RPC
                                            // error, the server is treated as gone and restarted
                                            // the same way.
                                            try
                                            {
                                                xlApp.Visible = false;
                                            }
                                            catch (Exception arx)
                                            {
                                                if (arx.Message.Contains("RPC") || arx.Message.Contains("The remote procedure call failed") || arx.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                                {
                                                    // The same kill-and-restart as for a direct RPC
                                                    // error, reached when the probe shows the server has
                                                    // stopped answering.
                                                    KillProcess(pid, "Excel");

                                                    try
                                                    {
                                                        Process[] before = Process.GetProcessesByName("Excel");
                                                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                        Process[] after = Process.GetProcessesByName("Excel");
                                                        int index = 0;
                                                        if (after.Length > 1)
                                                        {
                                                            for (index = 0; index < after.Length; index++)
                                                            {
                                                                int i = 0;
                                                                for (; i < before.Length; i++)
                                                                {
                                                                    if (before[i].Id == after[index].Id)
                                                                        break;
                                                                }

                                                                if (i == before.Length)
                                                                    break;
                                                            }
                                                        }
                                                        Process process = after[index];
                                                        pid = process.Id;
                                                        xlApp.Visible = false;
                                                        xlApp.EnableEvents = false;
                                                        xlApp.DisplayAlerts = false;
                                                        xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                        }

                                    // Every file that reaches this point in the general catch,
                                    // whether or not Excel was restarted, is removed from the
                                    // limit and passed to savenotconverted, and progress still
                                    // advances.
                                    convlimit.Remove(Filename);
                                    savenotconverted(Filename);
                                    e.Window.IncrementMar = inc;
                                    
                                }

                                // Moves on to the next queued file.
                                continue;
                            }
                        }
                        else
                        {
                            // Files outside the .xls family are not opened in Excel here. They are
                            // handed to savesameext and still count toward progress.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                        }
                    }
                }
                finally
                {
                    // Runs however the loop ends: finished, stopped, at the limit or after a
                    // breaking error. It clears replace, rename and overrite, sets stopask, then
                    // tries to restore Excel settings and shut the instance down.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;
                    // All cleanup steps share one try with an empty catch, so the first call that
                    // throws ends the remaining steps here.
                    try
                    {
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
                        xlApp.Quit();
                        // Undoes SetNewCurrentCulture from the start of this branch.
                        ResetCurrentCulture();
                        // Fields that were already nulled by the per-file cleanup or the stop path
                        // are skipped. Only objects left behind by an exception are released here.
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
                            // After release, the pid captured at startup or at the last restart is
                            // passed to KillProcess.
                            xlApp.Quit();

                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            //Kill Excel Process
                            KillProcess(pid, "EXCEL");
                        }
                        // Forces a collection so wrappers never released explicitly, such as the
                        // Range objects from the cell loops, can be finalized.
                        GC.Collect();
                    }
                    catch
                    { }
                }
            }

            else
            {
                // Unchecked branch: the same steps as above, except for the read-only Open call
                // and the general catch, where the disk-full test comes before the stop check.
                try
                {

                    // As in the checked branch, the culture is set before Excel starts and
                    // restored in this branch's finally.
                    SetNewCurrentCulture();

                    try
                    {
                        // The same before/after Id comparison as in the checked branch, so pid
                        // names the Excel process created by the next line.
                        Process[] before = Process.GetProcessesByName("Excel");
                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();

                        Process[] after = Process.GetProcessesByName("Excel");
                        int index = 0;
                        if (after.Length > 1)
                        {
                            for (index = 0; index < after.Length; index++)
                            {
                                int i = 0;
                                for (; i < before.Length; i++)
                                {
                                    if (before[i].Id == after[index].Id)
                                        break;
                                }

                                if (i == before.Length)
                                    break;
                            }
                        }
                        Process process = after[index];
                        pid = process.Id;
                    }
                    catch
                    {
                    }


                    // The same hidden-instance settings as in the checked branch: no events, no
                    // prompts, macros disabled for opened files.
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    // Progress starts at 0 with a maximum equal to the queue length, and it
                    // advances once per file reached.
                    inc = 0;
                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;
                    // Each pass runs the stop check, the limit check, then either conversion or
                    // savesameext for the path at k.
                    for (int k = 0; k < tobeconverted.Count; k++)
                    {
                        // A stop request is handled only at the start of an iteration. The flag is
                        // cleared, Excel is shut down, and the loop ends.
                        if (stopprocees)
                        {
                            stopprocees = false;
                            try
                            {
                                // Releases COM objects from the inside out, nulling each field,
                                // then quits Excel and passes pid to KillProcess.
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
                                    xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                    Marshal.ReleaseComObject(xlWorkBook);
                                    xlWorkBook = null;
                                }
                                if (xlApp != null)
                                {
                                    xlApp.Quit();
                                    Marshal.ReleaseComObject(xlApp);
                                    xlApp = null;
                                    //Kill Excel Process
                                    KillProcess(pid, "EXCEL");
                                }
                                // Ends the file loop, and the finally still runs. A failure during
                                // cleanup ends it through the catch.
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }

                        // Stops once convlimit holds 5 paths, counting entries from earlier runs,
                        // since the list is not cleared here.
                        if (convlimit.Count >= 5)
                        {
                            break;
                        }
                        // Sets the shared Filename that the catches and savenotconverted use for
                        // the current file.
                        Filename = tobeconverted[k].ToString();
                        string filenamenew = Path.GetFileNameWithoutExtension(Filename);
                        e.Window.Message = "Converting Files:" + Filename;
                        e.Window.MessageText = "Count:" + (k + 1).ToString() + "/" + tobeconverted.Count;
                        inc = inc + 1;
                        // The extension decides the route. Only names whose extension contains
                        // .xls and not .xlsx, ignoring case, are opened in Excel.
                        String orgExt = Path.GetExtension(Filename);

                        if (orgExt.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && orgExt.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            // Here the path joins convlimit outside the try, before the output
                            // folder is checked.
                            convlimit.Add(Filename);

                            try
                            {
                                
                                // Creates the output folder if needed. A
                                // DirectoryNotFoundException ends the run after the message.
                                if (!Directory.Exists(dirpath))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(dirpath);
                                    }

                                    catch (DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        break;
                                    }
                                }

                                // If the folder is still absent, the file gets no further step and
                                // remains in convlimit.
                                if (Directory.Exists(dirpath))
                                {
                                    // A missing source file is routed to notfoundfile instead of
                                    // being opened.
                                    if (File.Exists(Filename))
                                    {
                                        // Opens the workbook read-only (ReadOnly true, Editable
                                        // false) with UpdateLinks 0, a tab delimiter, Local passed
                                        // as 1 and CorruptLoad passed as 0.
                                        xlWorkBook = xlApp.Workbooks.Open(Filename, 0, true, 5, Type.Missing, Type.Missing, true, Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
                                        // The personal-information flag is cleared before savexslx
                                        // and set to true again only before the close without
                                        // saving.
                                        if (xlWorkBook.RemovePersonalInformation)
                                        {
                                            xlWorkBook.RemovePersonalInformation = false;
                                        }
                                        xlApp.Visible = false;
                                    }
                                    else
                                    {
                                        // Records the missing path, frees its convlimit slot and
                                        // advances progress. The null workbook makes the
                                        // conversion block below skip.
                                        notfoundfile.Add(Filename);
                                        xlWorkBook = null;
                                        convlimit.Remove(Filename);
                                        e.Window.IncrementMar = inc;
                                    }
                                    // Only true when Workbooks.Open returned a workbook for an
                                    // existing file.
                                    if (xlWorkBook != null)
                                    {

                                        // Sheets are indexed from 1, and a failure inside one
                                        // sheet's try moves straight on to the next sheet.
                                        for (int x = 1; x <= xlWorkBook.Worksheets.Count; x++)
                                        {
                                            try
                                            {
                                                // The sheet is kept in the shared field xlWorkSheet,
                                                // which the per-file cleanup and the finally
                                                // release.
                                                xlWorkSheet = xlWorkBook.Worksheets.get_Item(x) as Excel.Worksheet;
                                                Excel.Range usedRange = xlWorkSheet.UsedRange;

                                                // Tagging follows the same rhythm as in the checked
                                                // branch. With five non-empty cells in a sheet,
                                                // cells 1 and 4 are tagged, and count restarts at 2
                                                // on every sheet.
                                                int count = 2;
                                                for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                {
                                                    for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                    {

                                                        try
                                                        {
                                                            // Cells are read by displayed text, so a formatted
                                                            // number is judged and rewritten as it appears.
                                                            Excel.Range cell = xlWorkSheet.Cells[row, col] as Excel.Range;
                                                            if (cell.Text != null)
                                                            {
                                                                if (cell.Text.ToString() != string.Empty)
                                                                {
                                                                    count = count + 1;
                                                                    if (count == 3)
                                                                    {
                                                                        string cellText = cell.Text.ToString();
                                                                        // "XY99" becomes "Demo99". A one-character text
                                                                        // throws here and leaves the cell as it was.
                                                                        string trimmedText = cellText.Remove(0, 2);
                                                                        string demoText = trimmedText.Insert(0, "Demo");
                                                                        xlWorkSheet.Cells[row, col] = demoText;
                                                                        count = 0;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // A failed cell resets the rhythm, so the next tag
                                                            // comes three non-empty cells later.
                                                            count = 0;
                                                        }
                                                    }

                                                    // Re-hides Excel once per row if it has become
                                                    // visible.
                                                    if (xlApp.Visible)
                                                    {
                                                        xlApp.Visible = false;

                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        // The save goes through savexslx with the base file name
                                        // only. The source file was opened read-only.
                                        savexslx(filenamenew);

                                        // Set back on just before Close(false), which closes
                                        // without saving.
                                        xlWorkBook.RemovePersonalInformation = true;
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                        // Advances progress only after this file is saved and
                                        // closed.
                                        e.Window.IncrementMar = inc;

                                        // Releases the per-file wrappers and nulls their fields
                                        // before the next file.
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

                                        // Adds savedpath to listBox2 on the thread that owns the
                                        // list.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });

                                        // Reset after each converted file.
                                        Rows_Extra = false;
                                    }
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // Must precede the IOException catch, since FileNotFoundException
                                // derives from it. Either one ends the run.
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }

                            catch (IOException)
                            {
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }

                            catch (Exception ex)
                            {
                                // Unlike the checked branch, the disk-full test runs before
                                // stopprocees is checked, so it ends the run even after a stop
                                // request.
                                if (ex.Message == "The disk is full.")
                                {
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;
                                }

                                // Excel recovery runs only if no stop was requested. The file is
                                // marked as not converted in either case.
                                if (!stopprocees)
                                {
                                    if (ex.Message.Contains("RPC") || ex.Message.Contains("The remote procedure call failed") || ex.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                    {
                                        // On an RPC error the tracked Excel process is killed and
                                        // a new instance is started, and pid is updated from the
                                        // before/after Id comparison.
                                        KillProcess(pid, "Excel");

                                        try
                                        {
                                            Process[] before = Process.GetProcessesByName("Excel");
                                            xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();

                                            Process[] after = Process.GetProcessesByName("Excel");
                                            int index = 0;
                                            if (after.Length > 1)
                                            {
                                                for (index = 0; index < after.Length; index++)
                                                {
                                                    int i = 0;
                                                    for (; i < before.Length; i++)
                                                    {
                                                        if (before[i].Id == after[index].Id)
                                                            break;
                                                    }

                                                    if (i == before.Length)
                                                        break;
                                                }
                                            }
                                            Process process = after[index];
                                            pid = process.Id;


                                            // Applies the standard hidden settings to the
                                            // restarted instance. Errors during restart are
                                            // swallowed.
                                            xlApp.Visible = false;
                                            xlApp.EnableEvents = false;
                                            xlApp.DisplayAlerts = false;
                                            xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        // For other errors, setting Visible tests whether Excel
                                        // still answers, and an RPC failure there triggers the
                                        // same restart.
                                        try
                                        {
                                            xlApp.Visible = false;
                                        }
                                        catch (Exception arx)
                                        {
                                            if (arx.Message.Contains("RPC") || arx.Message.Contains("The remote procedure call failed") || arx.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                            {
                                                // Kill-and-restart, reached when the probe shows the
                                                // server is gone.
                                                KillProcess(pid, "Excel");

                                                try
                                                {
                                                    Process[] before = Process.GetProcessesByName("Excel");
                                                    xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                    Process[] after = Process.GetProcessesByName("Excel");
                                                    int index = 0;
                                                    if (after.Length > 1)
                                                    {
                                                        for (index = 0; index < after.Length; index++)
                                                        {
                                                            int i = 0;
                                                            for (; i < before.Length; i++)
                                                            {
                                                                if (before[i].Id == after[index].Id)
                                                                    break;
                                                            }

                                                            if (i == before.Length)
                                                                break;
                                                        }
                                                    }
                                                    Process process = after[index];
                                                    pid = process.Id;
                                                    xlApp.Visible = false;
                                                    xlApp.EnableEvents = false;
                                                    xlApp.DisplayAlerts = false;
                                                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }


                                    // Failed files leave the limit, go to savenotconverted, and
                                    // still move the progress bar.
                                    convlimit.Remove(Filename);
                                    savenotconverted(Filename);
                                    e.Window.IncrementMar = inc;
                                    
                                }
                                // Proceeds to the next queued file after a handled failure.
                                continue;
                            }
                        }
                        else
                        {
                            // Non-.xls files take the savesameext route without Excel.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                        }
                    }
                }
                finally
                {
                    // Resets the shared prompt flags whichever way the loop ended.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;
                    try
                    {
                        // Restores screen updating, alerts and events, then quits. Any exception
                        // here skips every later cleanup step.
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
                        xlApp.Quit();
                        // Restores the culture set at the start of this branch.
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
                        // Releases and nulls xlApp, then passes the tracked pid to KillProcess.
                        if (xlApp != null)
                        {
                            xlApp.Quit();

                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            //Kill Excel Process
                            KillProcess(pid, "EXCEL");
                        }
                        // Collects remaining unreleased wrappers, such as the cell and used-range
                        // Range objects.
                        GC.Collect();
                    }
                    catch
                    { }
                }
            }
        }
        #endregion
    }
}
