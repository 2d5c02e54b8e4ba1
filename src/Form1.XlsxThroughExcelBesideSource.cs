/*
 * Converts a list of spreadsheet files through a hidden Excel instance driven by COM interop, and
 * reports progress to a wait window. For each path in tobeconverted, a file whose extension
 * contains ".xls" but not ".xlsx" is opened, every third non-empty cell on each worksheet gets a
 * "Demo" prefix, and the workbook is handed to saveselfxslx. Any other file goes to savesameext.
 * The run stops once convlimit holds five entries, and the stopprocees flag can end it between
 * files. The worker shares the Excel objects, the tracked Excel process id and the run lists with
 * the rest of the form through fields, and its finally block resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace TorteDex
{
using Excel = Microsoft.Office.Interop.Excel;
    public partial class Form1 : Form
    {
        #region ProgressWorkerMethod

       
        /// <summary>
        /// Worker callback for the wait window, so it runs away from the UI thread, which is why
        /// listBox2 is reached through Invoke. Both branches walk tobeconverted in order, set
        /// e.Window.IncrementMar to the running count after each file, and leave the Excel fields
        /// null on normal completion. Errors while opening or processing a file do not stop the
        /// loop unless they are I/O or disk-full errors.
        /// </summary>
        private void ProgressWorkerMethodxlsxself(object sender, Jacksonsoft.WaitWindowEventArgs e)
        {
            // The checked and unchecked branches differ only in the Workbooks.Open arguments:
            // checked opens the file read-write and editable, unchecked opens it read-only.
            if (checkBox3.Checked)
            {

                try
                {
                    // Paired with ResetCurrentCulture in the finally block, so the culture change
                    // lasts only for the Excel work.
                    SetNewCurrentCulture();


                    try
                    {
                        // Excel is found by comparing process lists taken just before and just
                        // after the interop object is created, so pid can later be passed to
                        // KillProcess when Excel has to be torn down.
                        Process[] before = Process.GetProcessesByName("Excel");
                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                        Process[] after = Process.GetProcessesByName("Excel");
                        int n = 0;
                        // With one or no process afterwards, n stays 0 and after[0] is taken. If
                        // the loop finds no new id, n ends at after.Length, the index throws, the
                        // empty catch swallows it, and pid keeps its previous value.
                        if (after.Length > 1)
                        {
                            for (n = 0; n < after.Length; n++)
                            {
                                int o;
                                for (o = 0; o < before.Length; o++)
                                {
                                    // The inner loop runs o up to before.Length only when after[n]
                                    // is missing from the earlier snapshot. Example: before holds
                                    // id 100 and after holds 100 and 200; n=0 matches at o=0, and
                                    // n=1 runs o to 1, which equals before.Length, so the loop
                                    // breaks with n=1 and pid becomes 200.
                                    if (before[o].Id == after[n].Id)
                                    {
                                        break;
                                    }
                                }

                                if (o == before.Length)
                                    break;
                            }
                        }
                        Process process = after[n];
                        pid = process.Id;
                    }
                    catch
                    {

                    }
                    // If creating Excel threw, the empty catch above left xlApp unchanged. A null
                    // here throws out of the method after the finally block has run.
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;



                    // inc counts files handled in this run, whatever their type, and is what the
                    // progress bar is set to after each file.
                    inc = 0;


                    // The bar's maximum is the full list length, even though the convlimit cap can
                    // end the loop before every file is reached.
                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;

                    for (int i = 0; i < tobeconverted.Count; i++)
                    {
                        // A stop request is honoured only between files. The flag is cleared first
                        // so the next run starts unblocked. The COM objects are released before
                        // Excel quits, and the return still passes through the finally block
                        // below.
                        if (stopprocees == true)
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
                                return;
                            }
                            catch
                            {
                            }
                        }

                        // convlimit is never cleared in this method, so its count carries over
                        // from earlier runs on the same form. With five entries already present,
                        // the loop ends before the next file is touched.
                        if ((convlimit.Count) >= 5)
                        {
                            break;
                        }
                        // Filename is a public field rather than a local, so other members of the
                        // form see the path currently being processed.
                        Filename = tobeconverted[i].ToString();
                        sourcefolder = Path.GetDirectoryName(Filename);
                        string filename1 = Path.GetFileNameWithoutExtension(Filename);
                        // The counter text is 1-based: the third file of ten shows "Count:3/10".
                        e.Window.Message = "Converting Files:" + Filename; e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;



                        inc++;
                        string ext = Path.GetExtension(Filename);

                        // This is a substring test on the extension, ignoring case, not an exact
                        // match. ".xls" and ".XLS" pass, and so do ".xlsm" and ".xlsb" because
                        // they contain ".xls" but not ".xlsx". ".xlsx" and ".csv" fall to the
                        // savesameext branch.
                        if ((ext.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1) && (ext.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1))
                        {
                            // The path is counted against the cap before any work on it. Only the
                            // not-found and general-exception paths remove it again, so the entry
                            // stays after a success and after a break on an I/O error.
                            convlimit.Add(Filename);
                            try
                            {
                                if (File.Exists(Filename))
                                {
                                    // Opened read-write and editable, with alerts and events
                                    // already off so no dialog blocks the hidden instance.
                                    xlWorkBook = xlApp.Workbooks.Open(Filename, 0, false, 5, "", "", true, Excel.XlPlatform.xlWindows, "\t", true, false, 0, true, false, false);
                                    // Personal-information removal stays off while the cells are
                                    // edited and is switched on just before the workbook is
                                    // closed.
                                    xlWorkBook.RemovePersonalInformation = false;
                                    xlApp.Visible = false;
                                }
                                else
                                {
                                    // A missing file is recorded and still advances the progress
                                    // bar. xlWorkBook is cleared, so the conversion block below is
                                    // skipped.
                                    notfoundfile.Add(Filename);
                                    xlWorkBook = null;
                                    convlimit.Remove(Filename);
                                    
                                    e.Window.IncrementMar = inc;
                                }
                                if (xlWorkBook != null)
                                {
                                    // sourcefolder is the folder of the file just opened. If it is
                                    // missing, the workbook is not processed or closed here, and
                                    // the loop goes on to the next file.
                                    if (Directory.Exists(sourcefolder))
                                    {
                                        // Excel's Worksheets collection is 1-based, hence d runs
                                        // from 1 to Count inclusive. A failure on one sheet is
                                        // swallowed and the next sheet is tried.
                                        for (int d = 1; d <= xlWorkBook.Worksheets.Count; d++)
                                        {
                                            try
                                            {
                                                xlWorkSheet = xlWorkBook.Worksheets.get_Item(d) as Excel.Worksheet;
                                                Excel.Range usedRange = xlWorkSheet.UsedRange;
                                                // Starting demo at 2 makes the first non-empty cell
                                                // hit 3. Non-empty cells number 1, 4, 7 and so on on
                                                // each sheet are rewritten, because demo is reset to
                                                // 0 after every rewrite and starts again at 2 on
                                                // every sheet.
                                                int demo = 2;
                                                // The bounds come from the used range's row and
                                                // column counts, while the cells are addressed
                                                // through the sheet's Cells from row 1 and column 1.
                                                for (int rowCnt = 1; rowCnt <= usedRange.Rows.Count; rowCnt++)
                                                {
                                                    for (int colCnt = 1; colCnt <= usedRange.Columns.Count; colCnt++)
                                                    {
                                                        try
                                                        {
                                                            Excel.Range cCell = (xlWorkSheet.Cells[rowCnt, colCnt] as Excel.Range);
                                                            // Text is the cell's displayed text, so a formula
                                                            // cell is judged by its shown result.
                                                            if ((cCell.Text != null && cCell.Text.ToString() != string.Empty))
                                                            {
                                                                demo++;
                                                                if (demo == 3)
                                                                {
                                                                    string cellText = cCell.Text.ToString();
                                                                    // Example: "Ab12" becomes "12" and then "Demo12".
                                                                    // Text shorter than two characters makes Remove
                                                                    // throw, and the catch below resets demo.
                                                                    string trimmedText = cellText.Remove(0, 2);
                                                                    string demoText = trimmedText.Insert(0, "Demo");
                                                                    // Assigning a string replaces the cell's value or
                                                                    // formula with plain text.
                                                                    xlWorkSheet.Cells[rowCnt, colCnt] = demoText;
                                                                    demo = 0;
                                                                }

                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // After a failed cell, demo restarts at 0, so the
                                                            // next rewrite comes on the third non-empty cell
                                                            // after it.
                                                            demo = 0;
                                                        }
                                                    }
                                                    // Checked once per row so the instance is re-hidden
                                                    // if anything made it visible while the cells were
                                                    // edited.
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
                                        // Called with the bare file name and no extension. The
                                        // edited content has to be written out by this call,
                                        // because the workbook is closed below without saving.
                                        saveselfxslx(filename1);

                                        xlWorkBook.RemovePersonalInformation = true;
                                        // Closing with SaveChanges false discards the in-memory
                                        // edits, so this call does not rewrite the source file.
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                        e.Window.IncrementMar = inc;

                                        // References are released sheet first, then workbook, and
                                        // each field is nulled so the finally block and the stop
                                        // path do not release it twice. ws is only read in this
                                        // method.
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
                                        // Invoke marshals the list update onto the UI thread that
                                        // owns listBox2, passing savedpath as it stands after
                                        // saveselfxslx.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), savedpath);
                                        Rows_Extra = false;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Only a DirectoryNotFoundException from creating the
                                            // folder is handled here. Any other exception falls to
                                            // the handlers below.
                                            System.IO.Directory.CreateDirectory(sourcefolder);
                                        }
                                        catch (DirectoryNotFoundException)
                                        {
                                            System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            // This break leaves the file loop, ending the whole
                                            // run. The path stays in convlimit.
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // FileNotFoundException derives from IOException, so it must be
                                // caught first. Both end the run with the same message.
                                System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }
                            catch (IOException)
                            {
                                System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Disk-full is detected by comparing the exception's message text,
                                // so it only matches when that exact English message is produced.
                                if (ex.Message == "The disk is full.")
                                {
                                    System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;
                                }
                                else
                                {
                                    // Recovery is skipped when a stop has been requested, and the
                                    // file is then just recorded as not converted.
                                    if (stopprocees == false)
                                    {
                                        // A message mentioning RPC is taken to mean the Excel
                                        // process is no longer answering. The tracked process is
                                        // killed, and a fresh instance is started and configured
                                        // like the first, with its id found by the same
                                        // before-and-after comparison.
                                        if ((ex.Message.Contains("RPC")) || (ex.Message.Contains("The remote procedure call failed")) || (ex.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))"))
                                        {
                                            KillProcess(pid, "Excel");
                                            try
                                            {
                                                Process[] before = Process.GetProcessesByName("Excel");
                                                xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                Process[] after = Process.GetProcessesByName("Excel");
                                                int n = 0;
                                                if (after.Length > 1)
                                                {
                                                    for (n = 0; n < after.Length; n++)
                                                    {
                                                        int o;
                                                        for (o = 0; o < before.Length; o++)
                                                        {
                                                            if (before[o].Id == after[n].Id)
                                                            {
                                                                break;
                                                            }
                                                        }

                                                        if (o == before.Length)
                                                            break;
                                                    }
                                                }
                                                Process process = after[n];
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
                                        else
                                        {
                                            // For other errors, setting Visible is used as a
                                            // probe: if even that call fails with an RPC message,
                                            // Excel is restarted the same way.
                                            try
                                            {
                                                xlApp.Visible = false;
                                            }
                                            catch (Exception ex1)
                                            {
                                                if ((ex1.Message.Contains("RPC")) || (ex1.Message.Contains("The remote procedure call failed")) || (ex1.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))"))
                                                {
                                                    KillProcess(pid, "Excel");
                                                    try
                                                    {
                                                        Process[] before = Process.GetProcessesByName("Excel");
                                                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                        Process[] after = Process.GetProcessesByName("Excel");
                                                        int n = 0;
                                                        if (after.Length > 1)
                                                        {
                                                            for (n = 0; n < after.Length; n++)
                                                            {
                                                                int o;
                                                                for (o = 0; o < before.Length; o++)
                                                                {
                                                                    if (before[o].Id == after[n].Id)
                                                                    {
                                                                        break;
                                                                    }
                                                                }

                                                                if (o == before.Length)
                                                                    break;
                                                            }
                                                        }
                                                        Process process = after[n];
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
                                        // A failed file is taken off the cap so it does not count
                                        // toward the five, passed to savenotconverted, and still
                                        // advances the progress bar.
                                        convlimit.Remove(Filename);
                                        savenotconverted(Filename);
                                        e.Window.IncrementMar = inc;
                                    }

                                }
                                continue;

                            }
                        }
                        else
                        {
                            // Non-matching extensions bypass Excel entirely and do not count
                            // toward convlimit.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                            continue;
                        }
                    }
                }

                finally
                {
                    // The overwrite, replace and rename flags are cleared and stopask is set on
                    // every exit path, including the stop-request return and a thrown exception.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;

                    try
                    {
                        // Any failure in this block jumps to the empty catch and skips every step
                        // after it, including the culture reset and the releases.
                        xlApp.ScreenUpdating = true;

                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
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
                            // Excel is asked to quit a second time after the workbook and sheet
                            // references are released. The process is then passed to KillProcess
                            // in case it lingers.
                            xlApp.Quit();
                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            KillProcess(pid, "EXCEL");
                        }
                        // Forces a collection after the COM references are dropped, so wrappers
                        // left unreleased are finalized now rather than later.
                        System.GC.Collect();
                    }
                    catch
                    {
                        // Error while quiting
                    }

                }
            }
            else
            {

                // Same flow as the checked branch above. Only the Workbooks.Open call differs.
                try
                {
                    SetNewCurrentCulture();


                    try
                    {
                        // Same before-and-after process comparison as in the checked branch, with
                        // the same edge cases.
                        Process[] before = Process.GetProcessesByName("Excel");
                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                        Process[] after = Process.GetProcessesByName("Excel");
                        int n = 0;
                        if (after.Length > 1)
                        {
                            for (n = 0; n < after.Length; n++)
                            {
                                int o;
                                for (o = 0; o < before.Length; o++)
                                {
                                    if (before[o].Id == after[n].Id)
                                    {
                                        break;
                                    }
                                }

                                if (o == before.Length)
                                    break;
                            }
                        }
                        Process process = after[n];
                        pid = process.Id;
                    }
                    catch
                    {

                    }
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;




                    inc = 0;


                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;

                    for (int i = 0; i < tobeconverted.Count; i++)
                    {
                        // Stop handling matches the checked branch: clear the flag, release, quit,
                        // hand pid to KillProcess, and return through the finally block.
                        if (stopprocees == true)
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
                                return;
                            }
                            catch
                            {
                            }
                        }

                        // The same five-entry cap on convlimit applies in this branch.
                        if ((convlimit.Count) >= 5)
                        {
                            break;
                        }
                        Filename = tobeconverted[i].ToString();
                        sourcefolder = Path.GetDirectoryName(Filename);
                        string filename1 = Path.GetFileNameWithoutExtension(Filename);
                        e.Window.Message = "Converting Files:" + Filename; e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;

                        inc++;
                        string ext = Path.GetExtension(Filename);

                        // Same extension rule: ".xls" and ".xlsm" pass, ".xlsx" does not.
                        if ((ext.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1) && (ext.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) == -1))
                        {
                            convlimit.Add(Filename);
                            try
                            {
                                if (File.Exists(Filename))
                                {
                                    // Opened read-only and not editable. Password arguments are
                                    // passed as Type.Missing instead of empty strings.
                                    xlWorkBook = xlApp.Workbooks.Open(Filename, 0, true, 5, Type.Missing, Type.Missing, true, Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
                                    xlWorkBook.RemovePersonalInformation = false;
                                    xlApp.Visible = false;
                                }
                                else
                                {
                                    notfoundfile.Add(Filename);
                                    xlWorkBook = null;
                                    convlimit.Remove(Filename);
                                   
                                    e.Window.IncrementMar = inc;
                                }
                                if (xlWorkBook != null)
                                {
                                    if (Directory.Exists(sourcefolder))
                                    {
                                        for (int d = 1; d <= xlWorkBook.Worksheets.Count; d++)
                                        {
                                            try
                                            {
                                                xlWorkSheet = xlWorkBook.Worksheets.get_Item(d) as Excel.Worksheet;
                                                Excel.Range usedRange = xlWorkSheet.UsedRange;
                                                // The same every-third-non-empty-cell rule applies
                                                // per sheet: cells 1, 4, 7 and so on get the "Demo"
                                                // prefix.
                                                int demo = 2;
                                                for (int rowCnt = 1; rowCnt <= usedRange.Rows.Count; rowCnt++)
                                                {
                                                    for (int colCnt = 1; colCnt <= usedRange.Columns.Count; colCnt++)
                                                    {
                                                        try
                                                        {

                                                            Excel.Range cCell = (xlWorkSheet.Cells[rowCnt, colCnt] as Excel.Range);
                                                            if ((cCell.Text != null && cCell.Text.ToString() != string.Empty))
                                                            {
                                                                demo++;
                                                                if (demo == 3)
                                                                {
                                                                    string cellText = cCell.Text.ToString();
                                                                    // Text shorter than two characters throws here and
                                                                    // resets the counter through the catch below.
                                                                    string trimmedText = cellText.Remove(0, 2);
                                                                    string demoText = trimmedText.Insert(0, "Demo");
                                                                    xlWorkSheet.Cells[rowCnt, colCnt] = demoText;
                                                                    demo = 0;
                                                                }

                                                            }
                                                        }
                                                        catch
                                                        {
                                                            demo = 0;
                                                        }
                                                    }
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
                                        // The edited workbook goes to saveselfxslx by bare name
                                        // before the discarding close below.
                                        saveselfxslx(filename1);
                                        xlWorkBook.RemovePersonalInformation = true;
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);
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

                                        // The UI list is updated through Invoke because this code
                                        // runs off the UI thread.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), savedpath);
                                        Rows_Extra = false;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            System.IO.Directory.CreateDirectory(sourcefolder);
                                        }
                                        catch (DirectoryNotFoundException)
                                        {
                                            System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // Catch order matters for the same reason as in the checked
                                // branch: FileNotFoundException derives from IOException.
                                System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }
                            catch (IOException)
                            {
                                System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message == "The disk is full.")
                                {
                                    System.Windows.Forms.MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    break;
                                }
                                else
                                {
                                    if (stopprocees == false)
                                    {
                                        // An RPC-related message triggers the same
                                        // kill-and-restart of Excel as in the checked branch,
                                        // updating pid to the new process.
                                        if ((ex.Message.Contains("RPC")) || (ex.Message.Contains("The remote procedure call failed")) || (ex.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))"))
                                        {
                                            KillProcess(pid, "Excel");
                                            try
                                            {
                                                Process[] before = Process.GetProcessesByName("Excel");
                                                xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                Process[] after = Process.GetProcessesByName("Excel");
                                                int n = 0;
                                                if (after.Length > 1)
                                                {
                                                    for (n = 0; n < after.Length; n++)
                                                    {
                                                        int o;
                                                        for (o = 0; o < before.Length; o++)
                                                        {
                                                            if (before[o].Id == after[n].Id)
                                                            {
                                                                break;
                                                            }
                                                        }

                                                        if (o == before.Length)
                                                            break;
                                                    }
                                                }
                                                Process process = after[n];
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
                                        else
                                        {
                                            try
                                            {
                                                // Visible is again set only as a probe of whether
                                                // Excel still answers.
                                                xlApp.Visible = false;
                                            }
                                            catch (Exception ex1)
                                            {
                                                if ((ex1.Message.Contains("RPC")) || (ex1.Message.Contains("The remote procedure call failed")) || (ex1.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))"))
                                                {
                                                    KillProcess(pid, "Excel");
                                                    try
                                                    {
                                                        Process[] before = Process.GetProcessesByName("Excel");
                                                        xlApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                                                        Process[] after = Process.GetProcessesByName("Excel");
                                                        int n = 0;
                                                        if (after.Length > 1)
                                                        {
                                                            for (n = 0; n < after.Length; n++)
                                                            {
                                                                int o;
                                                                for (o = 0; o < before.Length; o++)
                                                                {
                                                                    if (before[o].Id == after[n].Id)
                                                                    {
                                                                        break;
                                                                    }
                                                                }

                                                                if (o == before.Length)
                                                                    break;
                                                            }
                                                        }
                                                        Process process = after[n];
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

                                        // The failed file leaves the cap count, is passed to
                                        // savenotconverted, and still moves the progress bar.
                                        convlimit.Remove(Filename);
                                        savenotconverted(Filename);
                                        e.Window.IncrementMar = inc;
                                    }

                                }
                                continue;

                            }
                        }
                        else
                        {
                            // Non-spreadsheet extensions are handed to savesameext without
                            // involving Excel.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                            continue;
                        }
                    }
                }

                finally
                {
                    // Same flag reset as the checked branch, run on every exit from the try block.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;

                    try
                    {
                        // As above, a failure on any line, such as xlApp already being null, skips
                        // the rest of the cleanup.
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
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
                        // Collects after the COM releases so any remaining wrappers are finalized
                        // promptly.
                        System.GC.Collect();
                    }
                    catch
                    {
                        // Error while quiting
                    }

                }
            }
        }	
		#endregion
		
        /// <summary>
        /// One Excel instance is shared by the whole run. It is replaced when an RPC failure
        /// triggers a restart and nulled when the run finishes.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application xlApp = null;
        /// <summary>
        /// Holds the workbook currently open. It is nulled after each file so the cleanup blocks
        /// can tell whether anything is still open.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Workbook xlWorkBook;
        private Microsoft.Office.Interop.Excel.Worksheet xlWorkSheet;
        private System.Windows.Forms.ListBox listBox2;
        private System.Windows.Forms.CheckBox checkBox3;

        public bool overrite = false;
        public bool replace = false;
        public bool rename = false;
        public bool stopprocees = false;
        
        public String Filename;
        String sourcefolder;

       
        bool Rows_Extra;

        Excel.Worksheet ws;
        /// <summary>
        /// Id of the Excel process started by this form, found by comparing process lists before
        /// and after creation. It keeps its last value when detection fails.
        /// </summary>
        public int pid = 0;
        /// <summary>
        /// Count of files handled in the current run. It feeds the progress bar and is reset at the
        /// start of each run.
        /// </summary>
        int inc;
       
        string savedpath;
        bool xls;
        
        
        
        
        bool stopask = true;
        #region Run lists
        /// <summary>
        /// Paths that did not exist when their turn came. Entries are added here and never removed
        /// by this method.
        /// </summary>
        private List<string> notfoundfile = new List<string>();
        /// <summary>
        /// Spreadsheet paths counted toward the five-file cap. An entry is added before each
        /// attempt and removed again when the file is missing or its processing throws a general
        /// exception.
        /// </summary>
        private List<string> convlimit = new List<string>();
        /// <summary>
        /// The ordered input list for the run. Each entry's ToString result is used as a full file
        /// path.
        /// </summary>
        private List<string> tobeconverted = new List<string>();
		#endregion
    }
}
