/*
 * Runs one conversion pass from the convert button and feeds the file list by drag and drop. The
 * handler reads the major file version of the excel.exe registered under App Paths and picks one
 * of two routes. It checks the selections, resets the run flags and result lists, and creates
 * uniquely numbered output folders whose paths are kept in form fields (folderpath,
 * notconvertedpath, dirpath, dirpathwo). It then runs a conversion method in a wait window, starts
 * backgroundWorker3 and blocks on a modal dialog. Last, it fills a Conversion_Log from the counts
 * in listBox2, listBox3, listBox4 and notfoundfile. AddItemconverted and AddItemnotconverted fill
 * two of those lists, and clear() empties them at the start of each run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorteDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Appends on every call with no duplicate check, unlike AddItemnotconverted, so reporting
        /// the same path twice counts it twice. The item count of listBox2 becomes "Converted
        /// Files" in the log.
        /// </summary>
        private void AddItemconverted(string str)
        {
            listBox2.Items.Add(str);
            // Refreshing after each add keeps the on-screen counts in step with the list while a
            // conversion is reporting results.
            updatelabeltext();
        }
        /// <summary>
        /// Adds the string only if listBox3 does not already hold an equal one, and refreshes the
        /// label only in that case. For example, reporting "C:\a.xls" twice leaves one entry and a
        /// "Not Converted Files" count of 1. The match is an exact, case-sensitive string
        /// comparison.
        /// </summary>
        private void AddItemnotconverted(string str)
        {
            if (!listBox3.Items.Contains(str))
            {
                listBox3.Items.Add(str);
                updatelabeltext();
            }

        }
        /// <summary>
        /// Empties the three result lists so the log counts cover only the coming run.
        /// checkedListBox1 is not touched, so the user's file selection survives between runs.
        /// button5_Click calls this only after its validation passes.
        /// </summary>
        private void clear()
        {
            listBox3.Items.Clear();
            listBox2.Items.Clear();
            listBox4.Items.Clear();
        }

        /// <summary>
        /// Returns the default value of the App Paths entry for excel.exe, trying HKEY_CURRENT_USER
        /// first and HKEY_LOCAL_MACHINE only when the first lookup left the result empty. It
        /// returns string.Empty when neither hive yields a value, and it swallows every exception
        /// on the way.
        /// </summary>
        private string GetComponentPath()
        {
            string toReturn = string.Empty;
            string comPath = string.Empty;

            // comPath is always "excel.exe" here. It is appended to the App Paths key in both
            // lookups.
            comPath += @"excel.exe";

            RegistryKey componentKey = Registry.CurrentUser;

            try
            {
                // The key is opened read-only (false). OpenSubKey returns null for a missing key,
                // which leaves toReturn empty and lets the HKLM lookup run.
                componentKey = componentKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + comPath, false);

                if (componentKey != null)
                {
                    // GetValue(string.Empty) reads the key's unnamed default value. If that value
                    // is absent, GetValue returns null and ToString throws, and the empty catch
                    // turns that into an empty result.
                    toReturn = componentKey.GetValue(string.Empty).ToString();
                    componentKey.Close();
                }
            }
            catch
            {
            }

            // From here on componentKey refers to the HKLM root. It is replaced by an HKLM subkey
            // only when the HKCU lookup produced nothing.
            componentKey = Registry.LocalMachine;

            if (string.IsNullOrEmpty(toReturn))
            {
                try
                {
                    componentKey = componentKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + comPath, false);

                    if (componentKey != null)
                    {
                        toReturn = componentKey.GetValue(string.Empty).ToString();
                    }
                }
                catch
                {
                }
            }
            // Closes whatever componentKey holds at this point. The reference is null when the
            // HKLM OpenSubKey found no key.
            if (componentKey != null)
            {
                componentKey.Close();
            }


            // An empty result makes GetMajorVersion return 0, because File.Exists is false for an
            // empty path.
            return toReturn;
        }

        private int GetMajorVersion(string _path)
        {
            int toReturn = 0;
            // File.Exists returns false for null, empty or missing paths, so those cases return 0
            // without reaching GetVersionInfo.
            if (System.IO.File.Exists(_path))
            {
                try
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(_path);

                    // Any exception from reading the version leaves toReturn at 0.
                    toReturn = myFileVersionInfo.FileMajorPart;
                }
                catch
                {
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Starts a conversion run. A major version of 11 or 0 selects the first route, which locks
        /// checkBox3 on, checkBox4 off, and uses the worker methods whose names end in
        /// "without"/"withoutself" together with timer2. Every other version selects the second
        /// route, which re-enables both boxes, uses timer1 and calls KillProcess afterwards. In
        /// each route radioButton2 chooses between a user-chosen destination, which must exist, and
        /// a run with no destination check. No work starts unless the Demo dialog returns Yes.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            // GetComponentPath returns "" when nothing is registered, so a machine with no App
            // Paths entry also gives 0 and takes this first route.
            int number = GetMajorVersion(GetComponentPath());
            if (number == 11 || number == 0)
            {
                // The two boxes are set to fixed values and disabled so the user cannot change
                // them in this route. The else route at the bottom enables them again.
                if (checkBox4.Checked)
                {
                    checkBox4.Checked = false;
                }
                if (!checkBox3.Checked)
                {
                    checkBox3.Checked = true;
                }
                checkBox3.Enabled = false;
                checkBox4.Enabled = false;
                // Validation runs before any reset, so returning here leaves the previous run's
                // lists, flags and log counts untouched.
                if (checkedListBox1.CheckedItems.Count == 0)
                {
                    MessageBox.Show("Please first select the file(s) to be converted.", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Index 1 in comboBox3 requires textBox1 to be filled, and index 1 in comboBox4
                // requires textBox3. If either pair fails, the handler shows a message and stops
                // before anything is cleared.
                if ((comboBox3.SelectedIndex == 1 && textBox1.Text == string.Empty) || (comboBox4.SelectedIndex == 1 && textBox3.Text == string.Empty))
                {
                    MessageBox.Show("You have not selected path to save your files which contain same output extension or the files which can not be converted,Please select specified folder to save those files.", "Message",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The run flags are cleared at the start of each run so values left from an
                // earlier run do not carry over. In particular, incompleted later picks the
                // "Cancelled" or "Complete" text of the log. This route also resets maxmemory; the
                // second route's reset list does not include it.
                if (stopprocees)
                {
                    stopprocees = false;
                }
                if (stopsaving)
                {
                    stopsaving = false;
                }
                if (stopsavingcon)
                {
                    stopsavingcon = false;
                }

                if (incompleted)
                {
                    incompleted = false;
                }
                if (maxmemory)
                {
                    maxmemory = false;
                }
                // Lists are cleared first and the label is refreshed after, so the display shows
                // zero counts before any result arrives.
                clear();
                updatelabeltext();
                // With radioButton2 checked, the run needs a non-empty textBox2 that still exists
                // as a directory. Otherwise the else block below starts the "self" variants with
                // no destination check.
                if (radioButton2.Checked == true)
                {
                    if (textBox2.Text != "")
                    {

                        // The whole run depends on Demo returning DialogResult.Yes. Any other
                        // result ends the handler with the result lists already cleared and no log
                        // shown.
                        Demo n = new Demo();
                        if (n.ShowDialog() == DialogResult.Yes)
                        {
                            // This message appears before the destination check, so it is shown
                            // even when the folder turns out to be gone.
                            MessageBox.Show("The installation of required MS Excel package could not be recognized in your computer."
                                + Environment.NewLine + "However,ELTETIX Excel File Converter can still convert the files using alternate method."
                                + Environment.NewLine
                            + "If any excel file has exceptionally complicated structure,inaccessible fields content may be skipped in alternate method."
                            , "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);

                            // The existence check comes after the modal dialogs, so a folder
                            // removed while they were open is still caught here.
                            if (Directory.Exists(textBox2.Text))
                            {
                                // All five collections are emptied before refilling, so nothing
                                // from an earlier run is converted or counted again.
                                tobeconverted.Clear();
                                notconvertedlist.Clear();
                                notfoundfile.Clear();
                                toberemoved.Clear();
                                convlimit.Clear();
                                // Checked items are copied in list order. Items added by drag and
                                // drop are full path strings.
                                foreach (string s in checkedListBox1.CheckedItems)
                                {
                                    tobeconverted.Add(s);
                                }
                                try
                                {


                                    // CheckedItems was non-empty at validation, and the dialogs
                                    // since then are modal, so this normally holds.
                                    if (tobeconverted.Count > 0)
                                    {
                                        try
                                        {
                                            // The else-if gives browsepath priority over the
                                            // destination folder when both flags are set. With
                                            // neither flag set, folderpath keeps whatever value it
                                            // already had.
                                            if (savesameselected)
                                            {
                                                folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files");
                                                if (Directory.Exists(folderpath))
                                                {
                                                    // Numbering starts at 1 only when the plain name is
                                                    // taken. If "... Same Files" and "... Same Files(1)"
                                                    // both exist, the loop tries (1), then (2), stops at
                                                    // the first free name and creates "... Same
                                                    // Files(2)".
                                                    int no = 1;
                                                    while (Directory.Exists(folderpath))
                                                    {
                                                        folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files(" + no + ")");
                                                        no++;
                                                    }
                                                }
                                                // CreateDirectory throws IOException or one of its
                                                // subclasses when the path is invalid or a file
                                                // already uses that name. The catch blocks below
                                                // handle it.
                                                Directory.CreateDirectory(folderpath);
                                            }
                                            else if (savedestinationuser)
                                            {
                                                string ab = textBox2.Text;
                                                folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files");
                                                if (Directory.Exists(folderpath))
                                                {
                                                    int no = 1;
                                                    while (Directory.Exists(folderpath))
                                                    {
                                                        folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files(" + no + ")");
                                                        no++;
                                                    }
                                                }
                                                Directory.CreateDirectory(folderpath);
                                            }

                                            // savespecifiednotcon and saveatdesnotcon are tested
                                            // independently, not with else-if. If both were set,
                                            // notconvertedpath would end up in the destination folder,
                                            // because that block runs second.
                                            if (savespecifiednotcon)
                                            {
                                                notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files");
                                                if (Directory.Exists(notconvertedpath))
                                                {
                                                    int no = 1;
                                                    while (Directory.Exists(notconvertedpath))
                                                    {
                                                        notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                                        no++;
                                                    }
                                                }
                                                Directory.CreateDirectory(notconvertedpath);
                                            }
                                            // This block uses the same numbering as the Same Files
                                            // folder, based on textBox2.Text instead of
                                            // browsenotconvertedpath.
                                            if (saveatdesnotcon)
                                            {
                                                string path = textBox2.Text;
                                                notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files");
                                                if (Directory.Exists(notconvertedpath))
                                                {
                                                    int no = 1;
                                                    while (Directory.Exists(notconvertedpath))
                                                    {
                                                        notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                                        no++;
                                                    }
                                                }
                                                Directory.CreateDirectory(notconvertedpath);
                                            }

                                            // The main output folder is named differently from the
                                            // other folders. Its number is appended with no
                                            // parentheses, so the probe goes "ELTETIX Excel
                                            // Converter", then "ELTETIX Excel Converter1", then
                                            // "ELTETIX Excel Converter2".
                                            if (tobeconverted.Count > 0)
                                            {
                                                // The main folder goes under selecteduserpath, not
                                                // textBox2.Text, even though textBox2 is the
                                                // destination whose existence was checked above.
                                                dirpathwo = Path.Combine(selecteduserpath, "ELTETIX Excel Converter");
                                                int i = 1;
                                                while (Directory.Exists(dirpathwo))
                                                {
                                                    dirpathwo = Path.Combine(selecteduserpath, "ELTETIX Excel Converter" + i);
                                                    i++;
                                                }
                                                // In this route the main folder is created after the
                                                // side folders. A failure creating a side folder
                                                // therefore leaves no empty main folder behind.
                                                Directory.CreateDirectory(dirpathwo);

                                                // The xls field picks the worker method. timer2 runs
                                                // only around the xls conversion call, and the xlsx
                                                // path never starts it.
                                                if (xls)
                                                {
                                                    timer2.Enabled = true;
                                                    timer2.Start();
                                                    Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlswithout, "Converting Files");
                                                    timer2.Stop();
                                                }
                                                else
                                                {
                                                    Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlsxwithout, "Converting Files");
                                                }

                                                // After the wait window returns, a window captioned
                                                // "Message" (the caption this handler uses for its
                                                // own message boxes) is looked up. If one is found,
                                                // WM_CLOSE is sent to it. Only the single handle
                                                // returned is closed.
                                                IntPtr h = FindWindowByCaption(IntPtr.Zero, "Message");
                                                if (h != IntPtr.Zero)
                                                {
                                                    SendMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                                    h = IntPtr.Zero;
                                                }

                                                // The worker is started before the modal ShowDialog
                                                // call, so it runs while that dialog is open.
                                                // RunWorkerAsync throws InvalidOperationException if
                                                // backgroundWorker3 is still busy from an earlier
                                                // run.
                                                backgroundWorker3.RunWorkerAsync();
                                                pl.ShowDialog();


                                                // This message is reached only after the ShowDialog
                                                // call above returns.
                                                MessageBox.Show("Conversion complete", "Message",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            }
                                        }
                                        catch (FileNotFoundException)
                                        {
                                            MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        }
                                        catch (IOException)
                                        {
                                            MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            // stopsavingcon marks the failed folder creation. It
                                            // is cleared again at the start of the next run.
                                            stopsavingcon = true;
                                        }
                                        // The log is shown even after a caught folder error. In
                                        // that case the converted and not-converted counts are
                                        // zero from clear(), while the selected count still
                                        // reflects the checked items.
                                        Conversion_Log cl = new Conversion_Log();
                                        if (incompleted)
                                        {
                                            cl.label7.Text = "Conversion Status:Cancelled";
                                        }
                                        else
                                        {
                                            cl.label7.Text = "Conversion Status:Complete";
                                        }
                                        // "Selected Files" is read from CheckedItems at the moment
                                        // the log is built, not from tobeconverted.
                                        cl.label1.Text = "Selected Files:" + checkedListBox1.CheckedItems.Count.ToString();
                                        cl.label2.Text = "Converted Files:" + listBox2.Items.Count.ToString();
                                        cl.label3.Text = "Not Converted Files:" + listBox3.Items.Count.ToString();
                                        cl.label5.Text = "Files Of Same Extension:" + listBox4.Items.Count.ToString();
                                        // Unlike the other counts, this one comes from the
                                        // notfoundfile collection, which was emptied at the start
                                        // of the run.
                                        cl.label6.Text = "Not Found Files:" + notfoundfile.Count.ToString();
                                        cl.ShowDialog();
                                    }
                                }
                                catch (FileNotFoundException)
                                {
                                    MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                catch (IOException)
                                {
                                    MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    stopsavingcon = true;
                                }
                            }
                            else
                            {
                                // The lists and flags were already reset, so returning here leaves
                                // an empty result display.
                                MessageBox.Show("The destination directory has been moved or removed please browse another directory and try again", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }
                        }
                    }
                    else if (textBox2.Text == string.Empty)
                    {
                        // string.Empty equals "", so this else-if holds whenever the first test
                        // failed. The handler asks for a folder and stops.
                        MessageBox.Show("Please browse a folder to save files", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else
                {
                    // With no destination chosen, there is no existence check on textBox2. The
                    // side folders still come from browsepath, textBox2.Text or
                    // browsenotconvertedpath, depending on the save flags.
                    Demo n = new Demo();
                    if (n.ShowDialog() == DialogResult.Yes)
                    {
                        MessageBox.Show("The installation of required MS Excel package could not be recognized in your computer."
                                + Environment.NewLine + "However,ELTETIX Excel File Converter can still convert the files using alternate method."
                                + Environment.NewLine
                            + "If any excel file has exceptionally complicated structure,inaccessible fields content may be skipped in alternate method."
                            , "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // This route clears four collections. notconvertedlist is not cleared
                        // here, unlike the destination route above.
                        tobeconverted.Clear();
                        notfoundfile.Clear();
                        toberemoved.Clear();
                        convlimit.Clear();

                        foreach (string s in checkedListBox1.CheckedItems)
                        {
                            tobeconverted.Add(s);
                        }
                        // No main output folder is created in this route; only the side folders
                        // below are made before conversion.
                        if (tobeconverted.Count > 0)
                        {
                            try
                            {
                                if (savesameselected)
                                {
                                    folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files");
                                    if (Directory.Exists(folderpath))
                                    {
                                        int no = 1;
                                        while (Directory.Exists(folderpath))
                                        {
                                            folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files(" + no + ")");
                                            no++;
                                        }
                                    }
                                    Directory.CreateDirectory(folderpath);
                                }
                                else if (savedestinationuser)
                                {
                                    string ab = textBox2.Text;
                                    folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files");
                                    if (Directory.Exists(folderpath))
                                    {
                                        int no = 1;
                                        while (Directory.Exists(folderpath))
                                        {
                                            folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files(" + no + ")");
                                            no++;
                                        }
                                    }
                                    Directory.CreateDirectory(folderpath);
                                }
                                // As in the route above, both not-converted flags are tested
                                // independently, so the destination folder wins if both are set.
                                if (savespecifiednotcon)
                                {
                                    notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files");
                                    if (Directory.Exists(notconvertedpath))
                                    {
                                        int no = 1;
                                        while (Directory.Exists(notconvertedpath))
                                        {
                                            notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                            no++;
                                        }
                                    }
                                    Directory.CreateDirectory(notconvertedpath);
                                }
                                if (saveatdesnotcon)
                                {
                                    string path = textBox2.Text;
                                    notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files");
                                    if (Directory.Exists(notconvertedpath))
                                    {
                                        int no = 1;
                                        while (Directory.Exists(notconvertedpath))
                                        {
                                            notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                            no++;
                                        }
                                    }
                                    Directory.CreateDirectory(notconvertedpath);
                                }
                            }
                            catch (IOException)
                            {
                                MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }

                            // The "self" worker methods serve the no-destination route. Here too
                            // timer2 runs only for the xls case.
                            if (xls)
                            {
                                timer2.Enabled = true;
                                timer2.Start();
                                Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlswithoutself, "Converting Files");
                                timer2.Stop();
                            }
                            else
                            {
                                Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlsxwithoutself, "Converting Files");
                            }

                            // The same cleanup as above closes one leftover window captioned
                            // "Message" before the worker starts.
                            IntPtr h = FindWindowByCaption(IntPtr.Zero, "Message");
                            if (h != IntPtr.Zero)
                            {
                                SendMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                h = IntPtr.Zero;
                            }


                            // As above, the worker must not be busy, and the completion message
                            // waits for the modal dialog to close.
                            backgroundWorker3.RunWorkerAsync();
                            pl.ShowDialog();

                            MessageBox.Show("Conversion complete", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);

                            // The status line depends only on incompleted, which was reset at the
                            // start, so "Cancelled" can only come from this run.
                            Conversion_Log cl = new Conversion_Log();
                            if (incompleted)
                            {
                                cl.label7.Text = "Conversion Status:Cancelled";
                            }
                            else
                            {
                                cl.label7.Text = "Conversion Status:Complete";
                            }


                            cl.label1.Text = "Selected Files:" + checkedListBox1.CheckedItems.Count.ToString();
                            cl.label2.Text = "Converted Files:" + listBox2.Items.Count.ToString();
                            cl.label3.Text = "Not Converted Files:" + listBox3.Items.Count.ToString();
                            cl.label5.Text = "Files Of Same Extension:" + listBox4.Items.Count.ToString();
                            cl.label6.Text = "Not Found Files:" + notfoundfile.Count.ToString();
                            cl.ShowDialog();
                            // After the log closes, the handler returns directly.
                            return;
                        }
                    }
                }
            }
            else
            {
                // This route re-enables both boxes that the first route locked, so the user's
                // choices apply again.
                checkBox3.Enabled = true;
                checkBox4.Enabled = true;
                if (checkedListBox1.CheckedItems.Count == 0)
                {
                    MessageBox.Show("Please first select the file(s) to be converted.", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // This check matches the first route's and runs before any reset.
                if ((comboBox3.SelectedIndex == 1 && textBox1.Text == string.Empty) || (comboBox4.SelectedIndex == 1 && textBox3.Text == string.Empty))
                {
                    MessageBox.Show("You have not selected path to save your files which contain same output extension or the files which can not be converted."
                    + Environment.NewLine + "Please select specified folder to save those files.", "Message",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The same flag resets as the first route, except maxmemory, which this route
                // leaves unchanged.
                if (stopprocees)
                {
                    stopprocees = false;
                }
                if (stopsaving)
                {
                    stopsaving = false;
                }
                if (stopsavingcon)
                {
                    stopsavingcon = false;
                }
                if (incompleted)
                {
                    incompleted = false;
                }
                clear();
                updatelabeltext();
                // In this route tobeconverted is filled and savedpath is reset before the Demo
                // dialog and the destination checks. If the run is declined, the lists hold the
                // new selection anyway.
                if (radioButton2.Checked == true)
                {
                    tobeconverted.Clear();
                    convlimit.Clear();
                    // savedpath starts each run as null.
                    savedpath = null;
                    foreach (string s in checkedListBox1.CheckedItems)
                    {
                        tobeconverted.Add(s);
                    }

                    if (textBox2.Text != "")
                    {
                        Demo n = new Demo();
                        // As in the first route, nothing further happens unless Demo returns Yes.
                        if (n.ShowDialog() == DialogResult.Yes)
                        {
                            // This route shows a different notice, asking the user to close open
                            // workbooks before conversion starts.
                            MessageBox.Show("ELTETIX Excel convertor is about to start Conversion." + Environment.NewLine
                                + "For qualitative purposes it is recommended that you close all your open excel files and do not work with excel files while the conversion process is going on.", "ELTETIX Excel File Converter",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // A destination folder that was removed after browsing is reported
                            // below and ends the handler.
                            if (Directory.Exists(textBox2.Text))
                            {
                                // Only notfoundfile is cleared here; notconvertedlist and
                                // toberemoved are not cleared in this route.
                                notfoundfile.Clear();
                                if (tobeconverted.Count > 0)
                                {
                                    try
                                    {
                                        // Here the main folder is created before the side folders.
                                        // A side-folder failure therefore leaves the main folder
                                        // in place.
                                        dirpath = Path.Combine(selecteduserpath, "ELTETIX Excel Converter");
                                        int i = 1;
                                        while (Directory.Exists(dirpath))
                                        {
                                            // For example, if "ELTETIX Excel Converter" exists,
                                            // the next name tried is "ELTETIX Excel
                                            // Converter(1)". This branch uses parentheses, unlike
                                            // the alternate branch.
                                            dirpath = Path.Combine(selecteduserpath, "ELTETIX Excel Converter(" + i + ")");
                                            i++;
                                        }
                                        Directory.CreateDirectory(dirpath);


                                        // timer1 starts before the side folders and the
                                        // conversion. It is stopped after the wait window or in
                                        // each catch block, so it does not keep running after a
                                        // failure.
                                        timer1.Enabled = true;
                                        timer1.Start();

                                        if (savesameselected)
                                        {
                                            folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files");
                                            if (Directory.Exists(folderpath))
                                            {
                                                int no = 1;
                                                while (Directory.Exists(folderpath))
                                                {
                                                    folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files(" + no + ")");
                                                    no++;
                                                }
                                            }
                                            Directory.CreateDirectory(folderpath);
                                        }
                                        else if (savedestinationuser)
                                        {
                                            string ab = textBox2.Text;
                                            folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files");
                                            if (Directory.Exists(folderpath))
                                            {
                                                int no = 1;
                                                while (Directory.Exists(folderpath))
                                                {
                                                    folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files(" + no + ")");
                                                    no++;
                                                }
                                            }
                                            Directory.CreateDirectory(folderpath);
                                        }

                                        if (savespecifiednotcon)
                                        {
                                            notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files");
                                            if (Directory.Exists(notconvertedpath))
                                            {
                                                int no = 1;
                                                while (Directory.Exists(notconvertedpath))
                                                {
                                                    notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                                    no++;
                                                }
                                            }
                                            Directory.CreateDirectory(notconvertedpath);
                                        }

                                        if (saveatdesnotcon)
                                        {
                                            string path = textBox2.Text;
                                            notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files");
                                            if (Directory.Exists(notconvertedpath))
                                            {
                                                int no = 1;
                                                while (Directory.Exists(notconvertedpath))
                                                {
                                                    notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                                    no++;
                                                }
                                            }
                                            Directory.CreateDirectory(notconvertedpath);
                                        }

                                        // This route uses the worker methods without a suffix.
                                        if (xls)
                                        {
                                            Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxls, "Converting Files");
                                        }
                                        else
                                        {
                                            Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlsx, "Converting Files");
                                        }

                                        // This Stop runs only when no exception was thrown, which
                                        // is why both catch blocks below stop the timer again.
                                        timer1.Stop();


                                        // One leftover window captioned "Message" is closed before
                                        // the worker starts.
                                        IntPtr h = FindWindowByCaption(IntPtr.Zero, "Message");
                                        if (h != IntPtr.Zero)
                                        {
                                            SendMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                            h = IntPtr.Zero;
                                        }

                                        // KillProcess is called with pid and "EXCEL" after
                                        // conversion and before the background worker. Only the
                                        // second route makes this call.
                                        KillProcess(pid, "EXCEL");

                                        // The same order as the first route: the worker starts,
                                        // then the modal dialog blocks until it is closed.
                                        backgroundWorker3.RunWorkerAsync();
                                        pl.ShowDialog();

                                        MessageBox.Show("Conversion complete.", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                    catch (FileNotFoundException)
                                    {
                                        // Stopping here is needed because the normal Stop after
                                        // the wait window was skipped.
                                        timer1.Stop();
                                        MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                    catch (IOException)
                                    {
                                        timer1.Stop();
                                        MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        // This sets stopsavingcon only on the IOException path, as
                                        // in the first route.
                                        stopsavingcon = true;
                                    }
                                }
                                // The log is shown whenever the destination exists, even after a
                                // folder error, and the handler returns afterwards.
                                Conversion_Log cl = new Conversion_Log();
                                if (incompleted)
                                {
                                    cl.label7.Text = "Conversion Status:Cancelled";
                                }
                                else
                                {
                                    cl.label7.Text = "Conversion Status:Complete";
                                }


                                cl.label1.Text = "Selected Files:" + checkedListBox1.CheckedItems.Count.ToString();
                                cl.label2.Text = "Converted Files:" + listBox2.Items.Count.ToString();
                                cl.label3.Text = "Not Converted Files:" + listBox3.Items.Count.ToString();
                                cl.label5.Text = "Files Of Same Extension:" + listBox4.Items.Count.ToString();
                                cl.label6.Text = "Not Found Files:" + notfoundfile.Count.ToString();
                                cl.ShowDialog();
                                return;
                            }
                            else
                            {
                                // The result lists were already cleared when this is reached.
                                MessageBox.Show("The destination directory has been moved or removed please browse another directory and try again", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }
                        }
                    }
                    else if (textBox2.Text == string.Empty)
                    {
                        // The else-if holds whenever textBox2 was not filled.
                        MessageBox.Show("Please browse a folder to save files", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else
                {
                    // The conversion runs without a chosen destination. A folder that cannot be
                    // created shows a message and ends the handler.
                    Demo n = new Demo();
                    // Only a Yes from Demo starts the run.
                    if (n.ShowDialog() == DialogResult.Yes)
                    {
                        MessageBox.Show("ELTETIX Excel convertor is about to start Conversion." + Environment.NewLine
                            + "For qualitative purposes it is recommended that you close all your open excel files and do not work with excel files while the conversion process is going on.", "ELTETIX Excel File Converter",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Three collections are cleared here; notconvertedlist and toberemoved
                        // keep their earlier contents in this route.
                        tobeconverted.Clear();
                        notfoundfile.Clear();
                        convlimit.Clear();
                        savedpath = null;
                        foreach (string s in checkedListBox1.CheckedItems)
                        {
                            tobeconverted.Add(s);
                        }
                        // Only the side folders are created in this route, and only for the flags
                        // that are set.
                        try
                        {
                            if (savesameselected)
                            {
                                folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files");
                                if (Directory.Exists(folderpath))
                                {
                                    int no = 1;
                                    while (Directory.Exists(folderpath))
                                    {
                                        folderpath = Path.Combine(browsepath, "ELTETIX Excel Converter Same Files(" + no + ")");
                                        no++;
                                    }
                                }
                                Directory.CreateDirectory(folderpath);
                            }
                            else if (savedestinationuser)
                            {
                                string ab = textBox2.Text;
                                folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files");
                                if (Directory.Exists(folderpath))
                                {
                                    int no = 1;
                                    while (Directory.Exists(folderpath))
                                    {
                                        folderpath = Path.Combine(ab, "ELTETIX Excel Converter Same Files(" + no + ")");
                                        no++;
                                    }
                                }
                                Directory.CreateDirectory(folderpath);
                            }
                            if (savespecifiednotcon)
                            {
                                notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files");
                                if (Directory.Exists(notconvertedpath))
                                {
                                    int no = 1;
                                    while (Directory.Exists(notconvertedpath))
                                    {
                                        notconvertedpath = Path.Combine(browsenotconvertedpath, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                        no++;
                                    }
                                }
                                Directory.CreateDirectory(notconvertedpath);
                            }

                            if (saveatdesnotcon)
                            {
                                string path = textBox2.Text;
                                notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files");
                                if (Directory.Exists(notconvertedpath))
                                {
                                    int no = 1;
                                    while (Directory.Exists(notconvertedpath))
                                    {
                                        notconvertedpath = Path.Combine(path, "ELTETIX Excel Converter Not Converted Files(" + no + ")");
                                        no++;
                                    }
                                }
                                Directory.CreateDirectory(notconvertedpath);
                            }
                        }
                        catch (IOException)
                        {
                            MessageBox.Show("Can not create a New folder in the Destination drive." + Environment.NewLine + " Either destination drive is inaccesible or there is no free space available in drive to create New folder.", "Message",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        // timer1 starts only once every required folder exists.
                        timer1.Enabled = true;
                        timer1.Start();

                        if (xls)
                        {
                            // Unlike the other three calls, this call and the xlsx call below pass
                            // no caption.
                            Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlsself);
                        }
                        else
                        {
                            Jacksonsoft.WaitWindow.Show(ProgressWorkerMethodxlsxself);
                        }

                        // The timer is both disabled and stopped once the wait window returns.
                        timer1.Enabled = false;
                        timer1.Stop();


                        // One leftover window captioned "Message" is closed, the same way as in
                        // the other routes.
                        IntPtr h = FindWindowByCaption(IntPtr.Zero, "Message");
                        if (h != IntPtr.Zero)
                        {
                            SendMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            h = IntPtr.Zero;
                        }

                        // KillProcess runs after conversion in the no-destination case as well.
                        KillProcess(pid, "EXCEL");

                        // The background worker must be idle here, or RunWorkerAsync throws.
                        backgroundWorker3.RunWorkerAsync();
                        pl.ShowDialog();

                        MessageBox.Show("Conversion complete", "Message",
MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The log is shown after the completion message. The handler ends when the
                        // log closes.
                        Conversion_Log cl = new Conversion_Log();
                        if (incompleted)
                        {
                            cl.label7.Text = "Conversion Status:Cancelled";
                        }
                        else
                        {
                            cl.label7.Text = "Conversion Status:Complete";
                        }


                        cl.label1.Text = "Selected Files:" + checkedListBox1.CheckedItems.Count.ToString();
                        cl.label2.Text = "Converted Files:" + listBox2.Items.Count.ToString();
                        cl.label3.Text = "Not Converted Files:" + listBox3.Items.Count.ToString();
                        cl.label5.Text = "Files Of Same Extension:" + listBox4.Items.Count.ToString();
                        cl.label6.Text = "Not Found Files:" + notfoundfile.Count.ToString();
                        cl.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Adds dropped files whose extension matches .xlsx or .xls, skipping .xlsm and .xlsb, and
        /// skipping paths already listed. Any exception ends the drop silently, and the label
        /// refresh is then skipped.
        /// </summary>
        private void checkedListBox1_DragDrop(object sender, DragEventArgs e)
        {
            try
            {
                // GetData returns null when the drop holds no file list. The foreach then throws,
                // and the empty catch swallows the exception.
                string[] FileList = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (string filex in FileList)
                {
                    // The result goes into the form field extension, which is overwritten for each
                    // file and keeps the last file's value after the drop.
                    extension = System.IO.Path.GetExtension(filex);
                    // The test is a case-insensitive substring search on the extension. ".XLSX"
                    // matches here, ".xls" falls through to the next branch, ".xlsm" and ".xlsb"
                    // are rejected by both branches, and a file with no extension gives "" and is
                    // skipped.
                    if (extension.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) != -1 && extension.IndexOf(".xlsm", StringComparison.OrdinalIgnoreCase) == -1 && extension.IndexOf(".xlsb", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        // Contains compares whole strings case-sensitively, so the same path
                        // dropped with different letter case is added twice.
                        if (!checkedListBox1.Items.Contains(filex))
                        {
                            checkedListBox1.Items.Add(filex);
                        }
                    }
                    else if (extension.IndexOf(".xls", StringComparison.OrdinalIgnoreCase) != -1 && extension.IndexOf(".xlsm", StringComparison.OrdinalIgnoreCase) == -1 && extension.IndexOf(".xlsb", StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        if (!checkedListBox1.Items.Contains(filex))
                        {
                            checkedListBox1.Items.Add(filex);
                        }
                    }
                }
                // The label is refreshed once after the whole drop, not per file.
                updatelabeltext2();
            }
            catch
            { }
        }

        /// <summary>
        /// Only file drops get the Copy effect. Setting None makes the drop refused for any other
        /// data.
        /// </summary>
        private void checkedListBox1_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
    }
}
