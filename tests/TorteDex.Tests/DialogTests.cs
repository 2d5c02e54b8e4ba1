using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TorteDex.Tests
{
    /// <summary>
    /// Ask_Message and the progress window's Stop, on a second run over outputs that exist.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void EachAskMessageAnswerGivesTheFileTheSaveCodeNames()
        {
            string folder = Books.Folder();
            string a = Books.Write(Path.Combine(folder, "a.xls"));
            string b = Books.Write(Path.Combine(folder, "b.xls"));
            File.WriteAllText(Path.Combine(folder, "a.xlsx"), "old");
            File.WriteAllText(Path.Combine(folder, "b.xlsx"), "old");
            Driver.Run(d =>
            {
                // The first run after start asks too; Rename is asked once and then kept for the run.
                d.Answer = f => f is Demo ? "Yes" : f is Ask_Message ? "Rename" : "OK";
                d.Convert(a, b);
                Assert.Equal(new[] { "a_1.xlsx", "b_1.xlsx" }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.Single(d.Seen, s => s.StartsWith("Ask_Message"));
                Books.AssertConverted(Path.Combine(folder, "a_1.xlsx"));

                // "Rename, ask again" asks at the next clash too; that answer alone decides it.
                string[] answers = { "Rename, ask again", "Overwrite" };
                int asked = 0;
                d.Answer = f => f is Demo ? "Yes" : f is Ask_Message ? answers[asked++] : "OK";
                d.Get<Button>("button5").PerformClick();
                Assert.Equal(2, asked);
                Assert.Equal(new[] { "a_2.xlsx", "b.xlsx" }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.Empty(d.Items("listBox3"));
                Books.AssertConverted(Path.Combine(folder, "b.xlsx"));
                Assert.False(File.Exists(Path.Combine(folder, "b_2.xlsx")));
            });
        }

        [Fact]
        public void StopEndsTheBatchAtTheNextFileAndTheLogSaysCancelled()
        {
            string folder = Books.Folder();
            string a = Books.Write(Path.Combine(folder, "a.xls"));
            string b = Books.Write(Path.Combine(folder, "b.xls"));
            Driver.Run(d =>
            {
                d.Convert(a, b);
                d.Answer = f =>
                {
                    if (f is Ask_Message)
                    {
                        Form window = Application.OpenForms.OfType<Jacksonsoft.WaitWindowGUI>().Single();
                        typeof(Jacksonsoft.WaitWindowGUI).GetMethod("stopButton_Click", BindingFlags.Instance | BindingFlags.NonPublic)
                            .Invoke(window, new object[] { window, System.EventArgs.Empty });
                        return "Rename";
                    }
                    return f is Demo ? "Yes" : "OK";
                };
                d.Get<Button>("button5").PerformClick();
                Assert.Equal(new[] { "a_1.xlsx" }, d.Items("listBox2").Select(Path.GetFileName));
                Assert.False(File.Exists(Path.Combine(folder, "b_1.xlsx")));
                Assert.Contains("Conversion Status:Cancelled", d.Log);
            });
        }
    }
}
