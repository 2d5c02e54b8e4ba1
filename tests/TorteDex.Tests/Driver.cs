using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace TorteDex.Tests
{
    /// <summary>
    /// Runs a shown Form1 on its own UI thread and answers each dialog that opens, as a user would:
    /// a button of the dialog is clicked, chosen by Answer from the dialog's type.
    /// </summary>
    public sealed class Driver
    {
        public readonly Form1 Form = new Form1();
        /// <summary>Every dialog answered, as its type name followed by its texts.</summary>
        public readonly List<string> Seen = new List<string>();
        public Func<Form, string> Answer = f => f is Demo ? "Yes" : f is Ask_Message ? "Overwrite" : "OK";
        private readonly HashSet<Form> handled = new HashSet<Form>();

        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// An exception from a handler run by a message loop: Mono would show it in a dialog that
        /// nothing answers, so the test fails with it instead.
        /// </summary>
        private static Exception unhandled;

        /// <summary>
        /// One UI thread for every test, as the program has one: Windows Forms under Mono keeps
        /// its synchronization context from the first UI thread.
        /// </summary>
        static Driver()
        {
            Application.ThreadException += (sender, e) => unhandled = unhandled ?? e.Exception;
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action<Driver> body)
        {
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                unhandled = null;
                Driver driver = new Driver();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate { driver.AnswerDialogs(); };
                try
                {
                    driver.Form.Show();
                    timer.Start();
                    body(driver);
                    if (unhandled != null)
                        throw unhandled;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                timer.Dispose();
                driver.Form.Close();
                done.Set();
            });
            if (!done.Wait(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("The program did not finish within 3 minutes.");
            if (failure != null)
                throw new Exception(failure.Message, failure);
        }

        private void AnswerDialogs()
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                // The worker thread opened or closed a dialog meanwhile; the next tick looks again.
                return;
            }
            foreach (Form dialog in forms)
            {
                if (dialog == Form || handled.Contains(dialog) || !dialog.Visible)
                    continue;
                string answer = Answer(dialog);
                Button button = Controls(dialog).OfType<Button>().FirstOrDefault(b => b.Text == answer);
                if (button == null)
                    continue;
                handled.Add(dialog);
                Seen.Add(Describe(dialog));
                dialog.BeginInvoke(new Action(button.PerformClick));
            }
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Controls(child))
                    yield return inner;
            }
        }

        private static string Describe(Form dialog)
        {
            IEnumerable<string> texts = Controls(dialog).Select(c => c.Text)
                .Concat(dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(dialog)));
            return dialog.GetType().Name + ": " + string.Join(" | ", texts);
        }

        public T Get<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(Form, value);
        }

        public void Call(string name, params object[] args)
        {
            typeof(Form1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        /// <summary>Drops files on the file list as a drag from a file manager does.</summary>
        public void Drop(params string[] paths)
        {
            DragEventArgs args = new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
            Call("checkedListBox1_DragEnter", Form, args);
            if (args.Effect == DragDropEffects.Copy)
                Call("checkedListBox1_DragDrop", Form, args);
        }

        /// <summary>Drops the files, checks every listed file and clicks Convert.</summary>
        public void Convert(params string[] paths)
        {
            Drop(paths);
            CheckedListBox list = Get<CheckedListBox>("checkedListBox1");
            for (int i = 0; i < list.Items.Count; i++)
                list.SetItemChecked(i, true);
            Get<Button>("button5").PerformClick();
        }

        public string[] Items(string listBox)
        {
            return Get<ListBox>(listBox).Items.Cast<string>().ToArray();
        }

        public string Log
        {
            get { return Seen.Last(s => s.StartsWith("Conversion_Log")); }
        }
    }

    /// <summary>Workbooks the tests write and read back.</summary>
    public static class Books
    {
        public static readonly string[][] People = { new[] { "Name", "Age" }, new[] { "Alice", "30" }, new[] { "Bob", "41" } };
        public static readonly string[][] Prices = { new[] { "Item", "Price" }, new[] { "Pen", "150" }, new[] { "Paper", "275" } };

        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tortedex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes a workbook with the sheets People and Prices, numbers as numeric cells.</summary>
        public static string Write(string path)
        {
            IWorkbook book = path.EndsWith(".xlsx") ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            Fill(book.CreateSheet("People"), People);
            Fill(book.CreateSheet("Prices"), Prices);
            using (FileStream stream = File.Create(path))
                book.Write(stream);
            return path;
        }

        public static void Fill(ISheet sheet, string[][] rows)
        {
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    double number;
                    if (double.TryParse(rows[r][c], out number))
                        row.CreateCell(c).SetCellValue(number);
                    else
                        row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
        }

        /// <summary>Each sheet's name and cell texts, as shown.</summary>
        public static Dictionary<string, string[][]> Read(string path)
        {
            IWorkbook book;
            using (FileStream stream = File.OpenRead(path))
                book = WorkbookFactory.Create(stream);
            DataFormatter formatter = new DataFormatter();
            Dictionary<string, string[][]> sheets = new Dictionary<string, string[][]>();
            for (int s = 0; s < book.NumberOfSheets; s++)
            {
                ISheet sheet = book.GetSheetAt(s);
                sheets[sheet.SheetName] = Enumerable.Range(0, sheet.LastRowNum + 1)
                    .Select(r => sheet.GetRow(r) == null ? new string[0]
                        : Enumerable.Range(0, Math.Max((int)sheet.GetRow(r).LastCellNum, 0)).Select(c => formatter.FormatCellValue(sheet.GetRow(r).GetCell(c))).ToArray())
                    .ToArray();
            }
            return sheets;
        }

        /// <summary>
        /// The output holds both sheets; each source cell is kept or marked "Demo" in place of its
        /// first two characters, and each sheet has marks.
        /// </summary>
        public static void AssertConverted(string path)
        {
            Dictionary<string, string[][]> sheets = Read(path);
            Xunit.Assert.Equal(new[] { "People", "Prices" }, sheets.Keys.ToArray());
            foreach (var expected in new[] { new { Name = "People", Rows = People }, new { Name = "Prices", Rows = Prices } })
            {
                string[][] rows = sheets[expected.Name];
                int marks = 0;
                for (int r = 0; r < expected.Rows.Length; r++)
                    for (int c = 0; c < expected.Rows[r].Length; c++)
                    {
                        string value = rows[r].Length > c ? rows[r][c] : "";
                        string source = expected.Rows[r][c];
                        Xunit.Assert.True(value == source || value == "Demo" + source.Substring(2), expected.Name + " " + r + "," + c + ": " + value);
                        if (value != source)
                            marks++;
                    }
                Xunit.Assert.True(marks > 0 && marks <= 3, expected.Name + " marks: " + marks);
            }
        }
    }
}
