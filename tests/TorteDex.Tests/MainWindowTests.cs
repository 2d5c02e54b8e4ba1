/*
 * Checks the main window's drop filter and the checks the Convert button makes before converting,
 * reading each message from Driver's Seen list.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorteDex.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void DropTakesEachExcelFileOnceAndCountsThem()
        {
            Driver.Run(d =>
            {
                // Only .xls and .xlsx are kept, whatever their case; .xlsm, .xlsb and .csv are
                // dropped, and a path already listed, in the same drop or a later one, is skipped,
                // so label1 counts 2.
                d.Drop("/data/a.xls", "/data/b.XLSX", "/data/c.xlsm", "/data/d.xlsb", "/data/e.csv", "/data/a.xls");
                d.Drop("/data/b.XLSX");
                Assert.Equal(new[] { "/data/a.xls", "/data/b.XLSX" }, d.Get<CheckedListBox>("checkedListBox1").Items.Cast<string>().ToArray());
                Assert.EndsWith(": 2", d.Get<Label>("label1").Text);
            });
        }

        [Fact]
        public void ConvertChecksSelectionAndFoldersBeforeTheDemoDialog()
        {
            string folder = Books.Folder();
            string source = Books.Write(Path.Combine(folder, "a.xls"));
            Driver.Run(d =>
            {
                // Each click below stops at one message, and Seen.Last is that message.
                d.Get<Button>("button5").PerformClick();
                Assert.Contains("Please first select the file(s) to be converted.", d.Seen.Last());

                d.Get<ComboBox>("comboBox3").SelectedIndex = 1;
                d.Convert(source);
                Assert.Contains("Please select specified folder", d.Seen.Last());

                d.Get<ComboBox>("comboBox3").SelectedIndex = 0;
                d.Get<RadioButton>("radioButton2").Checked = true;
                d.Get<Button>("button5").PerformClick();
                Assert.Contains("Please browse a folder to save files", d.Seen.Last());

                // A side folder that cannot be made, under a file, is told and ends the click.
                d.Get<RadioButton>("radioButton1").Checked = true;
                d.Get<ComboBox>("comboBox3").SelectedIndex = 1;
                // textBox1 names a file, so no folder can be made under it.
                d.Get<TextBox>("textBox1").Text = source;
                d.Get<Button>("button5").PerformClick();
                Assert.Contains("Can not create a New folder", d.Seen.Last());

                d.Get<ComboBox>("comboBox3").SelectedIndex = 0;
                // Answering No to the Demo dialog ends the run with nothing written beside the
                // source.
                d.Answer = f => f is Demo ? "No" : "OK";
                d.Get<Button>("button5").PerformClick();
                Assert.StartsWith("Demo", d.Seen.Last());
                Assert.Equal(new[] { source }, Directory.GetFiles(folder));
            });
        }
    }
}
