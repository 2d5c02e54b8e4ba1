using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace TorteDex
{
using Excel = Microsoft.Office.Interop.Excel;
    public partial class Form1
    {
        /// <summary>
        /// Converts each .xlsx path in tobeconverted to .xls through a hidden Excel instance and
        /// marks Demo cells before each save. Files with any other extension go to savesameext. The
        /// run ends on a stop request, after five conversions, or on a disk error. xlApp,
        /// xlWorkBook, xlWorkSheet, ws and pid are fields, so each must be released and set to null
        /// before a later run reuses them.
        /// </summary>
        private void ProgressWorkerMethodxls(object sender, Jacksonsoft.WaitWindowEventArgs e)
        {
            // The two branches differ in how the workbook is opened (empty passwords and write
            // access here, read-only there) and in their exception handling. A change to one
            // usually belongs in both.
            if (checkBox3.Checked)
            {
                try
                {
                    SetNewCurrentCulture();

                    try
                    {
                        // The Excel process id is found by comparing the process list before and
                        // after creating the instance, so pid names the process this run started.
                        // Example: before {100, 200} and after {100, 200, 300} give pid 300.
                        Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                        xlApp = new Excel.ApplicationClass();
                        Process[] appsAfter = Process.GetProcessesByName("Excel");

                        int index = 0;
                        // With only one Excel process the loop does not run and index 0 is taken.
                        // If every listed process was already there, index ends past the array,
                        // the lookup throws, and the empty catch leaves pid unchanged.
                        while (appsAfter.Length > 1 && index < appsAfter.Length)
                        {
                            int index2 = 0;

                            while (index2 < existAppsBefore.Length)
                            {
                                if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                    break;
                                index2++;
                            }

                            if (index2 == existAppsBefore.Length) break;
                            index++;
                        }

                        Process newApp = appsAfter[index];
                        pid = newApp.Id;

                    }

                    catch
                    { 
                    }

                    // These are set before any workbook opens: no events, no prompts and macros
                    // disabled. Open, save and close then run without dialogs on the hidden
                    // instance.
                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    inc = 0;

                    // Progress runs from 0 to the file count. IncrementMar is set from inc after
                    // each file, not added to.
                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;

                    for (int i = 0; i < tobeconverted.Count; i++)
                    {
                        // A stop request is checked before each file. The flag is cleared for the
                        // next run, objects are released child first (sheets, then workbook, then
                        // the application), and the process is killed by pid in case Quit leaves
                        // it running.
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
                                    xlWorkBook.Close(false, Type.Missing, Type.Missing);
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
                            }

                            catch
                            { }
                            break;
                        }

                        // Demo limit of five conversions per run. convlimit gains a path for each
                        // .xlsx attempt and loses it when the file is missing or fails, so only
                        // converted files count. Files of other extensions never count.
                        if (convlimit.Count >= 5)
                        {
                            break;
                        }

                        Filename = tobeconverted[i].ToString();
                        string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(Filename);

                        e.Window.Message = "Converting Files:" + Filename;
                        e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                        // inc counts every file reached, whether converted, skipped or not found.
                        inc += 1;

                        // Matches any extension containing ".xlsx" without regard to case, for
                        // example "Book.XLSX". ".xls" does not match and goes to savesameext.
                        if (System.IO.Path.GetExtension(Filename).IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            convlimit.Add(Filename);
                            try
                            {
                                // Only DirectoryNotFoundException is caught here, and its break
                                // leaves the file loop and ends the run. Other IO errors from
                                // CreateDirectory reach the IOException catch below, which also
                                // ends the run.
                                if (!System.IO.Directory.Exists(dirpath))
                                {
                                    try
                                    {
                                        System.IO.Directory.CreateDirectory(dirpath);
                                    }
                                    catch (System.IO.DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                        break;
                                    }
                                }

                                // Checked again because CreateDirectory just above may have
                                // created the folder.
                                if (System.IO.Directory.Exists(dirpath))
                                {
                                    if (System.IO.File.Exists(Filename))
                                    {
                                        // The empty Password and WriteResPassword set this branch
                                        // apart. An Open that throws lands in the general catch
                                        // below, where the file goes to savenotconverted.
                                        xlWorkBook = xlApp.Workbooks.Open(Filename, 0, false, 5, "", "", true, Excel.XlPlatform.xlWindows, Type.Missing, true, false, 0, true, false, false);
                                        
                                        // Cleared so the saved copy keeps the document's personal
                                        // properties.
                                        if (xlWorkBook.RemovePersonalInformation == true)
                                        {
                                            xlWorkBook.RemovePersonalInformation = false;
                                        }

                                        xlApp.Visible = false;
                                    }
                                    else
                                    {
                                        // Missing files are recorded, do not count toward the
                                        // five, and still advance the progress bar.
                                        notfoundfile.Add(Filename);
                                        xlWorkBook = null;
                                        convlimit.Remove(Filename);
                                        e.Window.IncrementMar = inc;

                                    }

                                    if (xlWorkBook != null)
                                    {
                                        // 65536 is the row limit of the .xls format. Rows_Extra
                                        // becomes true if any sheet's used range is taller, and ws
                                        // keeps the last such sheet for savexsldiffersheet.
                                        if (checkBox4.Checked)
                                        {
                                            Rows_Extra = false;
                                            for (int Worksheetindex = 1; Worksheetindex <= xlWorkBook.Worksheets.Count; Worksheetindex++)
                                            {
                                                xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(Worksheetindex);
                                                Range range = xlWorkSheet.UsedRange;
                                                double rowscount = range.Rows.Count;

                                                if (rowscount > 65536)
                                                {
                                                    Rows_Extra = true;
                                                    ws = (Worksheet)xlWorkBook.Worksheets.get_Item(Worksheetindex);
                                                }
                                            }

                                            if (Rows_Extra == false)
                                            {
                                                for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                                {
                                                    try
                                                    {
                                                        xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                        Range usedRange = xlWorkSheet.UsedRange;
                                                        // count starts at 2, so the first filled cell of
                                                        // each sheet is marked and then every third one
                                                        // after it: filled cells 1, 4, 7 and so on, in row
                                                        // order. The count restarts on each sheet.
                                                        int count = 2;

                                                        for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                        {
                                                            for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                            {
                                                                try
                                                                {
                                                                    Range range = (Range)xlWorkSheet.Cells[row, col];

                                                                    // Range.Text is the displayed text, so the mark
                                                                    // replaces the cell's value or formula with plain
                                                                    // text. Example: 1234.5 shown as "1,234.50" becomes
                                                                    // "Demo234.50".
                                                                    if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                    {
                                                                        count += 1;

                                                                        if (count == 3)
                                                                        {
                                                                            string word = range.Text.ToString();
                                                                            // Remove(0, 2) throws on text shorter than two
                                                                            // characters. The catch then sets count to 0, so the
                                                                            // next mark lands three filled cells later.
                                                                            string convword = word.Remove(0, 2);
                                                                            string newword = convword.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[row, col] = newword;
                                                                            count = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    count = 0;
                                                                }
                                                            }

                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    { }
                                                }

                                                // Saved only after every sheet is marked; the marks
                                                // are made in the open workbook.
                                                savexsl(nameWithoutExt);
                                            }
                                            else
                                            {
                                                for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                                {
                                                    try
                                                    {
                                                        xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                        Range usedRange = xlWorkSheet.UsedRange;
                                                        int count = 2;

                                                        for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                        {
                                                            for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                            {
                                                                try
                                                                {
                                                                    Range range = (Range)xlWorkSheet.Cells[row, col];

                                                                    if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                    {
                                                                        count += 1;

                                                                        if (count == 3)
                                                                        {
                                                                            string word = range.Text.ToString();
                                                                            string convword = word.Remove(0, 2);
                                                                            string newword = convword.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[row, col] = newword;
                                                                            count = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    count = 0;
                                                                }
                                                            }

                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    { }
                                                }
                                                // Used only when some sheet is over 65536 rows; ws
                                                // holds that sheet.
                                                savexsldiffersheet(nameWithoutExt);
                                            }
                                        }
                                        else
                                        {
                                            for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                            {
                                                try
                                                {
                                                    xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                    Range usedRange = xlWorkSheet.UsedRange;
                                                    int count = 2;

                                                    for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                    {
                                                        for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                        {
                                                            try
                                                            {
                                                                Range range = (Range)xlWorkSheet.Cells[row, col];

                                                                if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                {
                                                                    count += 1;

                                                                    if (count == 3)
                                                                    {
                                                                        string word = range.Text.ToString();
                                                                        string convword = word.Remove(0, 2);
                                                                        string newword = convword.Insert(0, "Demo");
                                                                        xlWorkSheet.Cells[row, col] = newword;
                                                                        count = 0;
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {
                                                                count = 0;
                                                            }
                                                        }

                                                        if (xlApp.Visible == true)
                                                        {
                                                            xlApp.Visible = false;
                                                        }
                                                    }
                                                }
                                                catch
                                                { }
                                            }
                                            savexsl(nameWithoutExt);
                                        }

                                        // Close(false) discards changes, so neither the Demo marks
                                        // nor this flag reach the source file. Only the copy
                                        // written by the save call carries them.
                                        xlWorkBook.RemovePersonalInformation = true;
                                        xlWorkBook.Close(false, Type.Missing, Type.Missing);
                                        e.Window.IncrementMar = inc;

                                        // Released in the order sheet, then workbook, while the
                                        // application stays open for the next file.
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

                                        // Invoke runs AddItemconverted on listBox2's thread and
                                        // waits for it to finish.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });

                                        // Reset so the next workbook starts its own row check.
                                        Rows_Extra = false;
                                    }
                                }
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                // FileNotFoundException derives from IOException, so this catch
                                // must stay above the IOException one. Both show the message and
                                // end the whole run, not just this file.
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                break;
                            }
                            catch (System.IO.IOException)
                            {
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                break;
                            }
                            catch (Exception theException)
                            {
                                // Compared with the exact English message, so this break only
                                // fires where the system reports that text.
                                if (theException.Message == "The disk is full.")
                                {
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    break;
                                }

                                // When a stop has been requested, the file is neither restarted
                                // nor recorded as not converted. The next pass of the loop handles
                                // the stop.
                                if (!stopprocees)
                                {
                                    // A message naming RPC means the Excel process no longer
                                    // answers. It is killed by pid and replaced, the new pid is
                                    // found as at the start, and the hidden, no-alert, no-macro
                                    // settings are applied again, since a new instance starts
                                    // without them.
                                    if (theException.Message.Contains("RPC") == true || theException.Message.Contains("The remote procedure call failed") == true || theException.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                    {
                                        KillProcess(pid, "Excel");

                                        try
                                        {
                                            Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                                            xlApp = new Excel.ApplicationClass();
                                            Process[] appsAfter = Process.GetProcessesByName("Excel");

                                            int index = 0;
                                            while (appsAfter.Length > 1 && index < appsAfter.Length)
                                            {
                                                int index2 = 0;

                                                while (index2 < existAppsBefore.Length)
                                                {
                                                    if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                                        break;
                                                    index2++;
                                                }

                                                if (index2 == existAppsBefore.Length) break;
                                                index++;
                                            }

                                            Process newApp = appsAfter[index];
                                            pid = newApp.Id;
                                            xlApp.Visible = false;

                                            xlApp.EnableEvents = false;
                                            xlApp.DisplayAlerts = false;
                                            xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                        }

                                        catch
                                        { }
                                    }
                                    else
                                    try
                                    {
                                        // For other errors, setting Visible checks whether Excel
                                        // still answers. An RPC failure here restarts it the same
                                        // way.
                                        xlApp.Visible = false;
                                    }
                                    catch (System.Exception theExceptio)
                                    {
                                        if (theExceptio.Message.Contains("RPC") == true || theExceptio.Message.Contains("The remote procedure call failed") == true || theExceptio.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                        {
                                            KillProcess(pid, "Excel");

                                            try
                                            {
                                                Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                                                xlApp = new Excel.ApplicationClass();
                                                Process[] appsAfter = Process.GetProcessesByName("Excel");

                                                int index = 0;
                                                while (appsAfter.Length > 1 && index < appsAfter.Length)
                                                {
                                                    int index2 = 0;

                                                    while (index2 < existAppsBefore.Length)
                                                    {
                                                        if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                                            break;
                                                        index2++;
                                                    }

                                                    if (index2 == existAppsBefore.Length) break;
                                                    index++;
                                                }

                                                Process newApp = appsAfter[index];
                                                pid = newApp.Id;
                                                xlApp.Visible = false;

                                                xlApp.EnableEvents = false;
                                                xlApp.DisplayAlerts = false;
                                                xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                            }

                                            catch
                                            { }
                                        }
                                    }
                                    // The file no longer counts toward the five and goes to
                                    // savenotconverted. continue moves on to the next file.
                                    convlimit.Remove(Filename);
                                    savenotconverted(Filename);
                                    e.Window.IncrementMar = inc;

                                    continue;

                                }

                            }


                        }

                        else
                        {
                            // Files without ".xlsx" in the extension are handled by savesameext
                            // and never opened in Excel.
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                        }
                    }

                }
                finally
                {
                    // Reset however the loop ended (normally, by break or by an exception), so the
                    // next run starts with these flags cleared and stopask set.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;
                    try
                    {
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
                        xlApp.Quit();
                        // Pairs with SetNewCurrentCulture at the start of the branch. It runs only
                        // if the Excel calls above do not throw, since the whole block shares one
                        // empty catch.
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

                        // ReleaseComObject and Quit can leave the process alive while other
                        // wrappers still hold references, so KillProcess ends it by pid.
                        if (xlApp != null)
                        {
                            xlApp.Quit();
                            Marshal.ReleaseComObject(xlApp);
                            xlApp = null;
                            KillProcess(pid, "EXCEL");
                        }

                        // Collects COM wrappers that were never passed to ReleaseComObject, such
                        // as the Range objects used while marking.
                        GC.Collect();
                    }
                    catch
                    { }

                }

            }
            else
            {
                try
                {
                    // Same start-up as the branch above: culture first, then a hidden Excel
                    // instance whose pid is found by comparing process lists.
                    SetNewCurrentCulture();

                    try
                    {
                        Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                        xlApp = new Excel.ApplicationClass();
                        Process[] appsAfter = Process.GetProcessesByName("Excel");

                        int index = 0;
                        while (appsAfter.Length > 1 && index < appsAfter.Length)
                        {
                            int index2 = 0;

                            while (index2 < existAppsBefore.Length)
                            {
                                if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                    break;
                                index2++;
                            }

                            if (index2 == existAppsBefore.Length) break;
                            index++;
                        }

                        Process newApp = appsAfter[index];
                        pid = newApp.Id;
                    }

                    catch
                    { }

                    xlApp.EnableEvents = false;
                    xlApp.DisplayAlerts = false;
                    xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                    inc = 0;

                    e.Window.maxBar = tobeconverted.Count;
                    e.Window.IncrementMar = 0;

                    for (int i = 0; i < tobeconverted.Count; i++)
                    {
                        // Stop request handled as in the branch above: flag cleared, objects
                        // released child first, process killed by pid.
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
                                    xlWorkBook.Close(false, Type.Missing, Type.Missing);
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
                            }

                            catch
                            { }
                            break;
                        }

                        // Same demo limit of five conversions per run.
                        if (convlimit.Count >= 5)
                        {
                            break;
                        }
                        Filename = tobeconverted[i].ToString();
                        string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(Filename);

                        e.Window.Message = "Converting Files:" + Filename;
                        e.Window.MessageText = "Count:" + (i + 1) + "/" + tobeconverted.Count;
                        inc += 1;

                        // Same extension test: only extensions containing ".xlsx" are opened in
                        // Excel.
                        if (System.IO.Path.GetExtension(Filename).IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            convlimit.Add(Filename);
                            try
                            {
                                if (!System.IO.Directory.Exists(dirpath))
                                {
                                    try
                                    {
                                        System.IO.Directory.CreateDirectory(dirpath);
                                    }
                                    catch (System.IO.DirectoryNotFoundException)
                                    {
                                        MessageBox.Show("Unable to continue saving converted data" + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to save converted data", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                        break;
                                    }
                                }
                                if (System.IO.Directory.Exists(dirpath))
                                {
                                    if (System.IO.File.Exists(Filename))
                                    {
                                        // Opened read-only and not editable, with Type.Missing for
                                        // the passwords. The open workbook is still marked, and
                                        // savexsl or savexsldiffersheet writes it elsewhere.
                                        xlWorkBook = xlApp.Workbooks.Open(Filename, 0, true, 5, Type.Missing, Type.Missing, true, Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
                                        if (xlWorkBook.RemovePersonalInformation == true)
                                        {
                                            xlWorkBook.RemovePersonalInformation = false;
                                        }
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
                                        if (checkBox4.Checked)
                                        {
                                            Rows_Extra = false;
                                            // Same 65536-row check of the .xls format; ws keeps
                                            // the last sheet over the limit.
                                            for (int Worksheetindex = 1; Worksheetindex <= xlWorkBook.Worksheets.Count; Worksheetindex++)
                                            {
                                                xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(Worksheetindex);
                                                Range range = xlWorkSheet.UsedRange;
                                                double rowscount = range.Rows.Count;
                                                if (rowscount > 65536)
                                                {
                                                    Rows_Extra = true;
                                                    ws = (Worksheet)xlWorkBook.Worksheets.get_Item(Worksheetindex);
                                                }
                                            }
                                            if (Rows_Extra == false)
                                            {
                                                for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                                {
                                                    try
                                                    {
                                                        xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                        Range usedRange = xlWorkSheet.UsedRange;
                                                        // Same marking as above: the first filled cell of
                                                        // each sheet, then every third.
                                                        int count = 2;
                                                        for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                        {
                                                            for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                            {
                                                                try
                                                                {
                                                                    Range range = (Range)xlWorkSheet.Cells[row, col];
                                                                    if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                    {
                                                                        count += 1;
                                                                        if (count == 3)
                                                                        {
                                                                            string word = range.Text.ToString();
                                                                            string convword = word.Remove(0, 2);
                                                                            string newword = convword.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[row, col] = newword;
                                                                            count = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    count = 0;
                                                                }
                                                            }
                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    { }
                                                }
                                                savexsl(nameWithoutExt);
                                            }
                                            else
                                            {
                                                for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                                {
                                                    try
                                                    {
                                                        xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                        Range usedRange = xlWorkSheet.UsedRange;
                                                        int count = 2;
                                                        for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                        {
                                                            for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                            {
                                                                // Here the cell is fetched outside the try. A
                                                                // failure while reading it goes to the per-sheet
                                                                // catch and skips the rest of that sheet.
                                                                Range range = (Range)xlWorkSheet.Cells[row, col];
                                                                try
                                                                {
                                                                    if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                    {
                                                                        count += 1;
                                                                        if (count == 3)
                                                                        {
                                                                            string word = range.Text.ToString();
                                                                            string convword = word.Remove(0, 2);
                                                                            string newword = convword.Insert(0, "Demo");
                                                                            xlWorkSheet.Cells[row, col] = newword;
                                                                            count = 0;
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    count = 0;
                                                                }

                                                            }
                                                            if (xlApp.Visible == true)
                                                            {
                                                                xlApp.Visible = false;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    { }

                                                }

                                                savexsldiffersheet(nameWithoutExt);
                                            }
                                        }
                                        else
                                        {
                                            for (int worksheetindex = 1; worksheetindex <= xlWorkBook.Worksheets.Count; worksheetindex++)
                                            {
                                                try
                                                {

                                                    xlWorkSheet = (Worksheet)xlWorkBook.Worksheets.get_Item(worksheetindex);
                                                    Range usedRange = xlWorkSheet.UsedRange;
                                                    int count = 2;
                                                    for (int row = 1; row <= usedRange.Rows.Count; row++)
                                                    {
                                                        for (int col = 1; col <= usedRange.Columns.Count; col++)
                                                        {
                                                            try
                                                            {
                                                                Range range = (Range)xlWorkSheet.Cells[row, col];
                                                                if (range.Text != null && range.Text.ToString() != string.Empty)
                                                                {
                                                                    count += 1;
                                                                    if (count == 3)
                                                                    {
                                                                        string word = range.Text.ToString();
                                                                        string convword = word.Remove(0, 2);
                                                                        string newword = convword.Insert(0, "Demo");
                                                                        xlWorkSheet.Cells[row, col] = newword;
                                                                        count = 0;
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {
                                                                count = 0;
                                                            }
                                                        }
                                                        if (xlApp.Visible == true)
                                                        {
                                                            xlApp.Visible = false;
                                                        }
                                                    }
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }
                                            savexsl(nameWithoutExt);
                                        }
                                        // Close(false) discards the marks in the open workbook;
                                        // only the saved copy keeps them.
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
                                        // Invoke runs AddItemconverted on listBox2's thread and
                                        // waits for it to finish.
                                        listBox2.Invoke(new Action<string>(AddItemconverted), new object[] { savedpath });

                                        Rows_Extra = false;
                                    }

                                }
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                break;
                            }
                            catch (System.IO.IOException)
                            {
                                MessageBox.Show("Unable to continue saving converted files." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted files.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                break;
                            }
                            catch (NullReferenceException)
                            {
                                // The file is skipped without savenotconverted and without
                                // removing its path from convlimit.
                                continue;
                            }
                            catch (Exception theException)
                            {
                                if (theException.Message == "The disk is full.")
                                {
                                    MessageBox.Show("Unable to continue saving converted data." + Environment.NewLine + " " + Environment.NewLine + "Either destination drive is inaccesible or there is no free space available in drive to save converted data.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                    break;
                                }

                                // In this branch the restart runs even after a stop request. Only
                                // the not-converted handling below waits on stopprocees.
                                if (theException.Message.Contains("RPC") == true || theException.Message.Contains("The remote procedure call failed") == true || theException.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                {
                                    KillProcess(pid, "Excel");

                                    try
                                    {
                                        Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                                        xlApp = new Excel.ApplicationClass();
                                        Process[] appsAfter = Process.GetProcessesByName("Excel");

                                        int index = 0;
                                        while (appsAfter.Length > 1 && index < appsAfter.Length)
                                        {
                                            int index2 = 0;

                                            while (index2 < existAppsBefore.Length)
                                            {
                                                if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                                    break;
                                                index2++;
                                            }

                                            if (index2 == existAppsBefore.Length) break;
                                            index++;
                                        }

                                        Process newApp = appsAfter[index];
                                        pid = newApp.Id;
                                        xlApp.Visible = false;

                                        xlApp.EnableEvents = false;
                                        xlApp.DisplayAlerts = false;
                                        xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;

                                    }

                                    catch
                                    { }
                                }
                                else
                                try
                                {
                                    xlApp.Visible = false;
                                }
                                catch (System.Exception theExceptio)
                                {
                                    if (theExceptio.Message.Contains("RPC") == true || theExceptio.Message.Contains("The remote procedure call failed") == true || theExceptio.Message == "The server threw an exception. (Exception from HRESULT: 0x80010105 (RPC_E_SERVERFAULT))")
                                    {
                                        KillProcess(pid, "Excel");

                                        try
                                        {
                                            Process[] existAppsBefore = Process.GetProcessesByName("Excel");
                                            xlApp = new Excel.ApplicationClass();
                                            Process[] appsAfter = Process.GetProcessesByName("Excel");

                                            int index = 0;
                                            while (appsAfter.Length > 1 && index < appsAfter.Length)
                                            {
                                                int index2 = 0;

                                                while (index2 < existAppsBefore.Length)
                                                {
                                                    if (existAppsBefore[index2].Id == appsAfter[index].Id)
                                                        break;
                                                    index2++;
                                                }

                                                if (index2 == existAppsBefore.Length) break;
                                                index++;
                                            }

                                            Process newApp = appsAfter[index];
                                            pid = newApp.Id;
                                            xlApp.Visible = false;

                                            xlApp.EnableEvents = false;
                                            xlApp.DisplayAlerts = false;
                                            xlApp.AutomationSecurity = Microsoft.Office.Core.MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                                        }

                                        catch
                                        { }
                                    }
                                }

                                // Skipped when a stop is pending, so the file being processed when
                                // the stop came is not passed to savenotconverted.
                                if (stopprocees == false)
                                {
                                    convlimit.Remove(Filename);
                                    savenotconverted(Filename);
                                    e.Window.IncrementMar = inc;
                                }



                                continue;

                            }


                        }

                        else
                        {
                            savesameext(Filename);
                            e.Window.IncrementMar = inc;
                        }
                    }

                }
                finally
                {
                    // Reset however the loop ended, as in the branch above.
                    replace = false;
                    rename = false;
                    overrite = false;
                    stopask = true;
                    try
                    {
                        xlApp.ScreenUpdating = true;
                        xlApp.DisplayAlerts = true;
                        xlApp.EnableEvents = true;
                        xlApp.Quit();
                        // Runs only if the Excel calls above do not throw, since the block shares
                        // one empty catch.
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

                        // Collects COM wrappers that were never passed to ReleaseComObject, such
                        // as the Range objects used while marking.
                        GC.Collect();
                    }
                    catch
                    { }

                }


            }
        }

    }
}
