/*
 * Runs Form1 through Driver against outputs that already exist, answering each Ask_Message with a
 * scripted button, and presses Stop in the progress window mid-batch; Seen and the list boxes
 * record what each answer did.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace TorteDex.Tests
{
    /// <summary>
    /// Ask_Message, over outputs that exist before the first run, and the progress window's Stop.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void EachAskMessageAnswerGivesTheFileTheSaveCodeNames()
        {
            string folder = Books.Folder();
            string a = Books.Write(Path.Combine(folder, "a.xls"));
            string b = Books.Write(Path.Combine(folder, "b.xls"));
            // These existing a.xlsx and b.xlsx make both outputs clash on the first run.
            File.WriteAllText(Path.Combine(folder, "a.xlsx"), "old");
            File.WriteAllText(Path.Combine(folder, "b.xlsx"), "old");
            Driver.Run(d =>
            {
                // The first run after start asks too; Rename is asked once and then kept for the run.
                d.Answer = f => f is Demo ? "Yes" : f is Ask_Message ? "Rename" : "OK";
                d.Convert(a, b);
                // Rename appends _1, and Seen holds one Ask_Message for the two clashes.
                Assert.Equal(new[] { "a_1.xlsx", "b_1.xlsx" }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.Single(d.Seen, s => s.StartsWith("Ask_Message"));
                Books.AssertConverted(Path.Combine(folder, "a_1.xlsx"));

                // "Rename, ask again" asks at the next clash too; that answer alone decides it.
                string[] answers = { "Rename, ask again", "Overwrite" };
                int asked = 0;
                // Second run over the same checked files: a.xlsx and a_1.xlsx now exist, so
                // "Rename, ask again" gives a_2.xlsx and b's clash asks again, where Overwrite
                // replaces b.xlsx.
                d.Answer = f => f is Demo ? "Yes" : f is Ask_Message ? answers[asked++] : "OK";
                d.Get<Button>("button5").PerformClick();
                Assert.Equal(2, asked);
                Assert.Equal(new[] { "a_2.xlsx", "b.xlsx" }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.Empty(d.Items("listBox3"));
                Books.AssertConverted(Path.Combine(folder, "b.xlsx"));
                // No b_2.xlsx shows that the earlier Rename answer did not carry over to b.
                Assert.False(File.Exists(Path.Combine(folder, "b_2.xlsx")));
            });
        }

        [Theory]
        [InlineData(".xls", ".xlsx")]
        [InlineData(".xlsx", ".xls")]
        public void StopEndsTheBatchAtTheNextFileAndTheLogSaysCancelled(string from, string to)
        {
            string folder = Books.Folder();
            string a = Path.Combine(folder, "a" + from);
            IWorkbook big = from == ".xls" ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            // Twenty thousand rows keep a converting while the progress window shows Count:1/2.
            Books.Fill(big.CreateSheet("Big"), Enumerable.Range(0, 20000).Select(r => new[] { "Row" + r, "Text" + r }).ToArray());
            using (FileStream stream = File.Create(a))
                big.Write(stream);
            string b = Books.Write(Path.Combine(folder, "b" + from));
            Driver.Run(d =>
            {
                d.Get<RadioButton>(to == ".xls" ? "radioButton4" : "radioButton3").Checked = true;
                // The user presses Stop once the progress window shows that a is being converted.
                bool stopShown = false;
                d.Answer = f =>
                {
                    if (f is Jacksonsoft.WaitWindowGUI)
                    {
                        if (!f.Controls.OfType<Label>().Any(l => l.Text == "Count:1/2"))
                            return null;
                        stopShown = f.Controls.OfType<Button>().Single(c => c.Text == "Stop").Visible;
                        return "Stop";
                    }
                    return f is Demo ? "Yes" : "OK";
                };
                d.Convert(a, b);
                Assert.True(stopShown);
                // One progress window entry in Seen means Stop was clicked once; a still finishes
                // and b is never written.
                Assert.Single(d.Seen, s => s.StartsWith("WaitWindowGUI"));
                Assert.Equal(new[] { "a" + to }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.False(File.Exists(Path.Combine(folder, "b" + to)));
                Assert.Contains("Conversion Status:Cancelled", d.Log);
            });
        }
    }
}
