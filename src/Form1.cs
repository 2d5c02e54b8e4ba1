/*
 * Saves the Excel workbook held in the form's xlApp, xlWorkBook and ws fields through Excel
 * interop. It writes either to dirpath or to sourcefolder, as .xls or .xlsx. The two differsheet
 * methods first copy the used rows of ws past row 65536 onto new sheets appended at the end, then
 * save as .xls. The four short save methods pass a folder, extension and format to saveworkbook.
 * Every save path shares the stopask, overrite, rename and replace flags: when the target name
 * already exists, Ask_Message is shown only while stopask is true, and the flags then pick the
 * target and set stopask for the next save. The remaining methods switch the thread culture to
 * en-US and back, and kill a process matching both a name and an id.
 */
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace TorteDex
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Splits ws into extra sheets, then saves as .xls into dirpath. The split runs before the
        /// selecteduserpath check, so with an empty selecteduserpath the workbook keeps the new
        /// sheets but is not saved, and savedpath is left unchanged.
        /// </summary>
        private void savexsldiffersheet(string savefilename)
        {
            Range usedRange = this.ws.UsedRange;
            double count = usedRange.Rows.Count;
            // chunkSize is one more than 65536, the .xls row limit. The first block therefore
            // starts at row 65537, and each block spans 65536 rows, so the first covers rows 65537
            // to 131072.
            int chunkSize = 65537;
            int startRow = chunkSize;
            int endRow = (chunkSize - 1) * 2;
            // Each extra sheet takes the next 65536 rows. For 200000 used rows that is
            // 199999 / 65536 = 3.05, so 3 sheets; fewer than 65537 rows adds none.
            int extraSheets = (int)((count - 1) / (chunkSize - 1));
            for (int index = 1; index <= extraSheets; ++index)
            {
                Range entireRow = this.ws.get_Range("A" + startRow, "A" + endRow).EntireRow;
                // Add with every argument missing places the new sheet before the active one; the
                // Move after the last sheet puts it at the end, so the blocks keep their order.
                Worksheet worksheet = (Worksheet)this.xlWorkBook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                worksheet.Move(Type.Missing, this.xlWorkBook.Worksheets[this.xlWorkBook.Worksheets.Count]);
                Range range = worksheet.get_Range("A1", "A1");
                // Whole rows are copied so every column of the block reaches the new sheet,
                // pasted with A1 alone as the target so the paste takes the block's own shape.
                entireRow.Copy(Type.Missing);
                range.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                // Next block bounds: after index 1 this gives rows 131073 to 196608, and after
                // index 2 rows 196609 to 262144.
                startRow = (chunkSize - 1) * (index + 1) + 1;
                endRow = (chunkSize - 1) * (index + 2);
            }
            if (this.selecteduserpath == string.Empty)
                return;
            string path = System.IO.Path.Combine(this.dirpath, savefilename + ".xls");
            string renamedPath = System.IO.Path.Combine(this.dirpath, savefilename + "_1.xls");
            // The loop tries _1 first; if that exists, suffix becomes 2 and _2 is tried, and so
            // on. renamedPath thus ends as the first _N name with no file, and it is computed even
            // when path itself is free.
            int suffix = 1;
            for (; System.IO.File.Exists(renamedPath); renamedPath = System.IO.Path.Combine(this.dirpath, savefilename + "_" + suffix + ".xls"))
                ++suffix;
            if (System.IO.File.Exists(path))
            {
                // The modal dialog appears only while stopask is true; otherwise the overrite,
                // rename and replace values left by the previous save are reused without asking.
                if (this.stopask)
                {
                    new Ask_Message().ShowDialog();
                }
                // overrite writes over path and clears stopask, so later saves in the same run
                // take the same choice silently; this branch also turns Excel events off.
                if (this.overrite)
                {
                    this.stopask = false;
                    // With DisplayAlerts off, Excel raises no confirmation of its own when SaveAs
                    // writes over an existing file.
                    this.xlApp.DisplayAlerts = false;
                    this.xlApp.EnableEvents = false;
                    this.xlWorkBook.SaveAs(path, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = path;
                }
                else if (this.rename)
                {
                    this.stopask = false;
                    this.xlApp.DisplayAlerts = false;
                    this.xlWorkBook.SaveAs(renamedPath, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = renamedPath;
                }
                else
                {
                    // With none of the three flags set, the method returns and nothing is saved.
                    // replace saves to renamedPath just as rename does, but sets stopask so the
                    // next existing name brings the dialog back.
                    if (!this.replace)
                        return;
                    this.stopask = true;
                    this.xlApp.DisplayAlerts = false;
                    this.xlWorkBook.SaveAs(renamedPath, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = renamedPath;
                }
            }
            else
            {
                // The target name is free here, so the flags are not consulted and the workbook
                // goes straight to path.
                this.xlWorkBook.Saved = true;
                this.xlApp.DisplayAlerts = false;
                this.xlWorkBook.SaveAs(path, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                this.savedpath = path;
            }
        }

        /// <summary>
        /// Same as savexsldiffersheet, but saves next to the source file (sourcefolder) and checks the
        /// target path instead of the chosen folder.
        /// </summary>
        private void saveselfxsldiffersheet(string savefilename)
        {
            Range usedRange = this.ws.UsedRange;
            double count = usedRange.Rows.Count;
            int chunkSize = 65537;
            int startRow = chunkSize;
            int endRow = (chunkSize - 1) * 2;
            int extraSheets = (int)((count - 1) / (chunkSize - 1));
            for (int index = 1; index <= extraSheets; ++index)
            {
                Range entireRow = this.ws.get_Range("A" + startRow, "A" + endRow).EntireRow;
                Worksheet worksheet = (Worksheet)this.xlWorkBook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                worksheet.Move(Type.Missing, this.xlWorkBook.Worksheets[this.xlWorkBook.Worksheets.Count]);
                Range range = worksheet.get_Range("A1", "A1");
                entireRow.Copy(Type.Missing);
                range.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                startRow = (chunkSize - 1) * (index + 1) + 1;
                endRow = (chunkSize - 1) * (index + 2);
            }
            // No selecteduserpath check stands between the split and the save here, so after the
            // split the flags alone decide whether a file is written.
            string path = System.IO.Path.Combine(this.sourcefolder, savefilename + ".xls");
            string renamedPath = System.IO.Path.Combine(this.sourcefolder, savefilename + "_1.xls");
            int suffix = 1;
            for (; System.IO.File.Exists(renamedPath); renamedPath = System.IO.Path.Combine(this.sourcefolder, savefilename + "_" + suffix + ".xls"))
                ++suffix;
            if (path == string.Empty)
                return;
            if (System.IO.File.Exists(path))
            {
                if (this.stopask)
                {
                    new Ask_Message().ShowDialog();
                }
                if (this.overrite)
                {
                    this.stopask = false;
                    this.xlApp.DisplayAlerts = false;
                    this.xlApp.EnableEvents = false;
                    this.xlWorkBook.SaveAs(path, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = path;
                }
                else if (this.rename)
                {
                    this.stopask = false;
                    this.xlApp.DisplayAlerts = false;
                    this.xlWorkBook.SaveAs(renamedPath, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = renamedPath;
                }
                else
                {
                    if (!this.replace)
                        return;
                    this.stopask = true;
                    this.xlApp.DisplayAlerts = false;
                    this.xlWorkBook.SaveAs(renamedPath, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                    this.savedpath = renamedPath;
                }
            }
            else
            {
                this.xlWorkBook.Saved = true;
                this.xlApp.DisplayAlerts = false;
                this.xlWorkBook.SaveAs(path, XlFileFormat.xlWorkbookNormal, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
                this.savedpath = path;
            }
        }

        /// <summary>
        /// savexsl and saveselfxsl differ only in the folder, dirpath versus sourcefolder; both use
        /// the .xls format and skip the row split.
        /// </summary>
        private void savexsl(string savefilename)
        {
            saveworkbook(this.dirpath, savefilename, ".xls", XlFileFormat.xlWorkbookNormal);
        }

        private void saveselfxsl(string savefilename)
        {
            saveworkbook(this.sourcefolder, savefilename, ".xls", XlFileFormat.xlWorkbookNormal);
        }

        /// <summary>
        /// The .xlsx pair passes xlOpenXMLWorkbook, so the file format matches the extension.
        /// </summary>
        private void savexslx(string savefilename)
        {
            saveworkbook(this.dirpath, savefilename, ".xlsx", XlFileFormat.xlOpenXMLWorkbook);
        }

        private void saveselfxslx(string savefilename)
        {
            saveworkbook(this.sourcefolder, savefilename, ".xlsx", XlFileFormat.xlOpenXMLWorkbook);
        }

        /// <summary>
        /// Saves the open workbook as savefilename in folder, without the row split. An existing
        /// file is handled as in savexsldiffersheet: overrite writes over it, rename and replace
        /// take the first free "_N" name, and with none of them set nothing is saved.
        /// </summary>
        private void saveworkbook(string folder, string savefilename, string extension, XlFileFormat format)
        {
            string path = System.IO.Path.Combine(folder, savefilename + extension);
            string renamedPath = System.IO.Path.Combine(folder, savefilename + "_1" + extension);
            int suffix = 1;
            for (; System.IO.File.Exists(renamedPath); renamedPath = System.IO.Path.Combine(folder, savefilename + "_" + suffix + extension))
                ++suffix;
            if (System.IO.File.Exists(path))
            {
                if (this.stopask)
                {
                    new Ask_Message().ShowDialog();
                }
                // overrite and rename clear stopask, and replace sets it. With none set, the
                // method returns before any SaveAs, leaving savedpath as it was.
                if (this.overrite || this.rename)
                    this.stopask = false;
                else if (this.replace)
                    this.stopask = true;
                else
                    return;
                // Only overrite keeps the original path; rename and replace both switch to the
                // first free _N name. Unlike the differsheet methods, Excel events and the Saved
                // flag are left as they are.
                if (!this.overrite)
                    path = renamedPath;
            }
            this.xlApp.DisplayAlerts = false;
            this.xlWorkBook.SaveAs(path, format, Missing.Value, Missing.Value, false, false, XlSaveAsAccessMode.xlExclusive, false, false, Missing.Value, Missing.Value, Missing.Value);
            this.savedpath = path;
        }

        /// <summary>
        /// Stores the thread's culture in oldCI and switches to en-US, so ResetCurrentCulture must
        /// follow. Calling this twice in a row would store en-US in oldCI and lose the first
        /// culture.
        /// </summary>
        private void SetNewCurrentCulture()
        {
            this.oldCI = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
        }

        private void ResetCurrentCulture()
        {
            // Only restores a real culture after SetNewCurrentCulture has filled oldCI on this
            // same thread.
            Thread.CurrentThread.CurrentCulture = this.oldCI;
        }

        /// <summary>
        /// Kills only a process that has both the given name and the given id, so a matching id on
        /// a differently named process is left alone. GetProcessesByName expects the name without
        /// the .exe extension.
        /// </summary>
        public void KillProcess(int pid, string processName)
        {
            // Any failure is swallowed, such as the process having already exited or access being
            // denied, so the caller gets no sign whether the kill happened.
            try
            {
                System.Diagnostics.Process[] processesByName = System.Diagnostics.Process.GetProcessesByName(processName);
                for (int index = 0; index < processesByName.Length; ++index)
                {
                    if (processesByName[index].Id == pid)
                        processesByName[index].Kill();
                }
            }
            catch
            {
            }
        }
    }
}
