/*
 * Each test writes workbooks into fresh temp folders with Books, drops them on Form1 through
 * Driver, checks them and clicks Convert. It then reads the outcome from the list boxes, the files
 * on disk and the counts in the last Conversion_Log dialog. The tests expect listBox2 to hold
 * converted outputs, listBox3 files not converted and listBox4 copies of files already in the
 * target format. Where a test must act mid-run, it replaces Driver.Answer, which the 50 ms timer
 * consults for each open dialog.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace TorteDex.Tests
{
    /// <summary>
    /// Conversions without Excel, from the Convert button: this machine has no Excel, so
    /// button5_Click takes the data-set reader workers.
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// The four cases cover each direction, with the output beside the source or in a chosen
        /// destination; radioButton4 picks .xls as the target and radioButton3 .xlsx.
        /// </summary>
        [Theory]
        [InlineData(".xls", ".xlsx", false)]
        [InlineData(".xls", ".xlsx", true)]
        [InlineData(".xlsx", ".xls", false)]
        [InlineData(".xlsx", ".xls", true)]
        public void ConvertsEachWorkbookWithItsSheetsAndValues(string from, string to, bool chosenFolder)
        {
            string folder = Books.Folder();
            string destination = Books.Folder();
            string source = Books.Write(Path.Combine(folder, "book" + from));
            Driver.Run(d =>
            {
                d.Get<RadioButton>(to == ".xls" ? "radioButton4" : "radioButton3").Checked = true;
                if (chosenFolder)
                {
                    d.Get<RadioButton>("radioButton2").Checked = true;
                    d.Get<TextBox>("textBox2").Text = destination;
                }
                d.Convert(source);
                // With a chosen destination the run must make exactly one subfolder there, or
                // Single throws. GetDirectories returns full paths, and Path.Combine with a rooted
                // second part yields that part, so the output lies inside the subfolder.
                string output = Path.Combine(chosenFolder ? Path.Combine(destination, Directory.GetDirectories(destination).Single()) : folder, "book" + to);
                Assert.Equal(new[] { output }, d.Items("listBox2"));
                Books.AssertConverted(output);
                Assert.Contains("Conversion Status:Complete", d.Log);
                Assert.Contains("Converted Files:1", d.Log);
            });
        }

        [Fact]
        public void ConvertsAtMostFiveFilesARun()
        {
            string folder = Books.Folder();
            // Six .xls sources and no target radio set; the assertions below expect .xlsx outputs,
            // with the sixth selected but never converted.
            string[] sources = Enumerable.Range(1, 6).Select(i => Books.Write(Path.Combine(folder, "book" + i + ".xls"))).ToArray();
            Driver.Run(d =>
            {
                d.Convert(sources);
                Assert.Equal(5, d.Items("listBox2").Length);
                Assert.False(File.Exists(Path.Combine(folder, "book6.xlsx")));
                Assert.Contains("Selected Files:6", d.Log);
                Assert.Contains("Converted Files:5", d.Log);
            });
        }

        [Fact]
        public void FileWithTheOutputExtensionGoesToTheSpecifiedFolder()
        {
            string folder = Books.Folder();
            string specified = Books.Folder();
            string same = Books.Write(Path.Combine(folder, "already.xlsx"));
            Driver.Run(d =>
            {
                // Index 1 of comboBox3 sends files that already have the output extension to the
                // folder in textBox1, and already.xlsx has the expected .xlsx target.
                d.Get<ComboBox>("comboBox3").SelectedIndex = 1;
                d.Get<TextBox>("textBox1").Text = specified;
                d.Convert(same);
                // The copy lands in the one subfolder made under specified; the file name of that
                // full path, combined again with specified, gives the same folder.
                string copy = Path.Combine(specified, Path.GetFileName(Directory.GetDirectories(specified).Single()), "already.xlsx");
                Assert.Equal(new[] { copy }, d.Items("listBox4"));
                Assert.True(File.Exists(copy));
                Assert.Contains("Files Of Same Extension:1", d.Log);
            });
        }

        [Fact]
        public void SpecifiedFolderRemovedDuringTheRunIsMadeAgainAndTheFileCopiedThere()
        {
            string folder = Books.Folder();
            string specified = Books.Folder();
            string big = Path.Combine(folder, "big.xls");
            IWorkbook book = new HSSFWorkbook();
            // Twenty thousand rows keep the first conversion busy long enough for the progress
            // window to show Count:1/2 while the folder is deleted.
            Books.Fill(book.CreateSheet("Big"), Enumerable.Range(0, 20000).Select(r => new[] { "Row" + r, "Text" + r }).ToArray());
            using (FileStream stream = File.Create(big))
                book.Write(stream);
            string same = Books.Write(Path.Combine(folder, "already.xlsx"));
            Driver.Run(d =>
            {
                // The folder made for this run is removed while the first file is converted.
                bool removed = false;
                d.Answer = f =>
                {
                    if (f is Jacksonsoft.WaitWindowGUI)
                    {
                        // Returning null matches no button, so Driver never marks this window
                        // handled and asks again on each tick; the removed flag keeps the delete
                        // to one.
                        if (!removed && f.Controls.OfType<Label>().Any(l => l.Text == "Count:1/2"))
                        {
                            // folderpath is read from Form1 by reflection; the test expects the
                            // run to make that folder again and copy already.xlsx into it.
                            Directory.Delete(d.Get<string>("folderpath"), true);
                            removed = true;
                        }
                        return null;
                    }
                    return f is Demo ? "Yes" : "OK";
                };
                d.Get<ComboBox>("comboBox3").SelectedIndex = 1;
                d.Get<TextBox>("textBox1").Text = specified;
                d.Convert(big, same);
                string copy = Path.Combine(specified, Path.GetFileName(Directory.GetDirectories(specified).Single()), "already.xlsx");
                Assert.True(removed);
                Assert.Equal(new[] { copy }, d.Items("listBox4"));
                Assert.True(File.Exists(copy));
            });
        }

        [Fact]
        public void DamagedWorkbookAfterAGoodOneIsNotConvertedAndGoesToTheSpecifiedFolder()
        {
            string folder = Books.Folder();
            string destination = Books.Folder();
            string specified = Books.Folder();
            string good = Books.Write(Path.Combine(folder, "good.xlsx"));
            string damaged = Path.Combine(folder, "damaged.xlsx");
            // A text file with an .xlsx extension cannot be read as a workbook, so the run must
            // treat it as not converted.
            File.WriteAllText(damaged, "not a workbook");
            Driver.Run(d =>
            {
                d.Get<RadioButton>("radioButton4").Checked = true;
                d.Get<RadioButton>("radioButton2").Checked = true;
                d.Get<TextBox>("textBox2").Text = destination;
                // Index 1 of comboBox4 sends files that fail to convert to the folder in textBox3,
                // inside a subfolder the run makes there.
                d.Get<ComboBox>("comboBox4").SelectedIndex = 1;
                d.Get<TextBox>("textBox3").Text = specified;
                d.Convert(good, damaged);
                string copy = Path.Combine(Directory.GetDirectories(specified).Single(), "damaged.xlsx");
                Assert.Equal(new[] { copy }, d.Items("listBox3"));
                Assert.Equal("not a workbook", File.ReadAllText(copy));
                Assert.Single(d.Items("listBox2"));
                Assert.Contains("Not Converted Files:1", d.Log);
            });
        }

        [Fact]
        public void DamagedWorkbookAfterAClashClosedWithoutAChoiceIsNotWrittenWithTheEarlierData()
        {
            string first = Books.Folder();
            string second = Books.Folder();
            string destination = Books.Folder();
            string a1 = Books.Write(Path.Combine(first, "a.xls"));
            // Both sources are named a.xls, so with one destination the second output clashes with
            // the first and Ask_Message opens.
            string a2 = Books.Write(Path.Combine(second, "a.xls"));
            string damaged = Path.Combine(second, "damaged.xls");
            File.WriteAllText(damaged, "not a workbook");
            Driver.Run(d =>
            {
                // The second a.xls clashes with the first one's output; its dialog is closed
                // from the window's title bar, with no choice made.
                bool closed = false;
                d.Answer = f =>
                {
                    if (f is Ask_Message)
                    {
                        if (!closed)
                            f.BeginInvoke(new System.Action(f.Close));
                        closed = true;
                        return null;
                    }
                    return f is Demo ? "Yes" : "OK";
                };
                d.Get<RadioButton>("radioButton2").Checked = true;
                d.Get<TextBox>("textBox2").Text = destination;
                d.Convert(a1, a2, damaged);
                string output = Directory.GetDirectories(destination).Single();
                Assert.True(closed);
                // Only the first a.xlsx counts as converted; damaged.xls goes to listBox3 and no
                // damaged.xlsx may be written from data read before it.
                Assert.Equal(new[] { Path.Combine(output, "a.xlsx") }, d.Items("listBox2"));
                Assert.Equal(new[] { damaged }, d.Items("listBox3"));
                Assert.False(File.Exists(Path.Combine(output, "damaged.xlsx")));
            });
        }
    }
}
