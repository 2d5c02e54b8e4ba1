/*
 * Builds the main window in code and copies control state into plain fields as it changes. Each
 * combo box sets one flag of its group, each path text box sets a path string, and radioButton4
 * sets xls. All three Browse buttons share one handler that finds its text box through Tag, so a
 * typed or a picked folder takes the same TextChanged path. timer2 samples memory use into
 * maxmemory, and backgroundWorker3's completion closes the shared Please_Wait window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorteDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// timer2 raises maxmemory once the process uses more than this many bytes.
        /// </summary>
        private const long MaxMemoryBytes = 1024L * 1024 * 1024;
        private const UInt32 WM_CLOSE = 0x0010;

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        private TiledPictureBox header;
        private CheckedListBox checkedListBox1;
        private ListBox listBox3;
        private ListBox listBox4;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private CheckBox checkBox4;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private RadioButton radioButton3;
        private RadioButton radioButton4;
        private ComboBox comboBox3;
        private ComboBox comboBox4;
        private TextBox textBox1;
        private TextBox textBox2;
        private TextBox textBox3;
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button5;
        private Timer timer1;
        private Timer timer2;
        private BackgroundWorker backgroundWorker3;
        private Please_Wait pl = new Please_Wait();

        private string dirpath;
        private string dirpathwo;
        private string folderpath;
        private string notconvertedpath;
        private string extension;
        private string browsepath;
        private string browsenotconvertedpath;
        private string selecteduserpath = string.Empty;
        private DataSet result;
        private bool maxmemory;
        /// <summary>
        /// Public so that WaitWindowGUI's Stop button can set it from the progress window.
        /// </summary>
        public bool incompleted;
        private bool stopsaving;
        private bool stopsavingcon;
        private List<string> toberemoved = new List<string>();
        private List<string> notconvertedlist = new List<string>();
        private CultureInfo oldCI;

        // comboBox3: what happens to files that already have the output extension.
        private bool noaction;
        private bool savesameselected;
        private bool savedestinationuser;
        private bool savesamedestination;
        // comboBox4: what happens to files that could not be converted.
        private bool noactionnotconverted;
        private bool savespecifiednotcon;
        private bool saveatdesnotcon;
        private bool savesamedesnotcon;
        private bool recycle;
        private bool delete;

        public Form1()
        {
            InitializeComponent();
            // Setting index 0 raises SelectedIndexChanged, so noaction and noactionnotconverted
            // start out true. Without these lines, every flag in both groups would stay false
            // until the user picked an entry.
            comboBox3.SelectedIndex = 0;
            comboBox4.SelectedIndex = 0;
        }

        private void InitializeComponent()
        {
            this.header = new TiledPictureBox();
            this.checkedListBox1 = new CheckedListBox();
            this.listBox2 = new ListBox();
            this.listBox3 = new ListBox();
            this.listBox4 = new ListBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.checkBox3 = new CheckBox();
            this.checkBox4 = new CheckBox();
            this.radioButton1 = new RadioButton();
            this.radioButton2 = new RadioButton();
            this.radioButton3 = new RadioButton();
            this.radioButton4 = new RadioButton();
            this.comboBox3 = new ComboBox();
            this.comboBox4 = new ComboBox();
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.textBox3 = new TextBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.button3 = new Button();
            this.button5 = new Button();
            this.timer1 = new Timer();
            this.timer2 = new Timer();
            this.backgroundWorker3 = new BackgroundWorker();
            GroupBox groupBox1 = new GroupBox();
            GroupBox groupBox2 = new GroupBox();
            GroupBox groupBox3 = new GroupBox();
            GroupBox groupBox4 = new GroupBox();

            this.header.Dock = DockStyle.Top;
            this.header.Height = 40;
            this.header.backgroundImage = Image.FromStream(typeof(Form1).Assembly.GetManifestResourceStream("TorteDex.header.png"));

            this.label1.SetBounds(12, 50, 400, 18);
            this.checkedListBox1.SetBounds(12, 70, 400, 190);
            this.checkedListBox1.AllowDrop = true;
            this.checkedListBox1.CheckOnClick = true;
            this.checkedListBox1.HorizontalScrollbar = true;
            this.checkedListBox1.DragEnter += new DragEventHandler(this.checkedListBox1_DragEnter);
            this.checkedListBox1.DragDrop += new DragEventHandler(this.checkedListBox1_DragDrop);

            groupBox1.Text = "Output format";
            groupBox1.SetBounds(424, 50, 336, 70);
            this.radioButton3.Text = ".xls to .xlsx";
            this.radioButton3.SetBounds(10, 20, 300, 20);
            this.radioButton3.Checked = true;
            this.radioButton4.Text = ".xlsx to .xls";
            this.radioButton4.SetBounds(10, 42, 300, 20);
            this.radioButton4.CheckedChanged += new EventHandler(this.radioButton4_CheckedChanged);
            groupBox1.Controls.AddRange(new Control[] { this.radioButton3, this.radioButton4 });

            groupBox2.Text = "Destination";
            groupBox2.SetBounds(424, 126, 336, 96);
            this.radioButton1.Text = "Save beside each source file";
            this.radioButton1.SetBounds(10, 20, 300, 20);
            this.radioButton1.Checked = true;
            this.radioButton2.Text = "Save in this folder:";
            this.radioButton2.SetBounds(10, 42, 300, 20);
            this.textBox2.SetBounds(10, 66, 240, 20);
            this.textBox2.TextChanged += new EventHandler(this.textBox2_TextChanged);
            this.button2.Text = "Browse";
            this.button2.SetBounds(256, 64, 70, 24);
            groupBox2.Controls.AddRange(new Control[] { this.radioButton1, this.radioButton2, this.textBox2, this.button2 });

            this.checkBox3.Text = "Skip password-protected workbooks";
            this.checkBox3.SetBounds(430, 228, 330, 20);
            this.checkBox4.Text = "Split sheets over 65536 rows into more sheets";
            this.checkBox4.SetBounds(430, 250, 330, 20);

            groupBox3.Text = "Files that already have the output extension";
            groupBox3.SetBounds(12, 270, 370, 80);
            this.comboBox3.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox3.Items.AddRange(new object[] { "No action", "Save in specified folder", "Save in destination folder", "Save beside the source" });
            this.comboBox3.SetBounds(10, 20, 350, 21);
            this.comboBox3.SelectedIndexChanged += new EventHandler(this.comboBox3_SelectedIndexChanged);
            this.textBox1.SetBounds(10, 48, 274, 20);
            this.textBox1.TextChanged += new EventHandler(this.textBox1_TextChanged);
            this.button1.Text = "Browse";
            this.button1.SetBounds(290, 46, 70, 24);
            groupBox3.Controls.AddRange(new Control[] { this.comboBox3, this.textBox1, this.button1 });

            groupBox4.Text = "Files that could not be converted";
            groupBox4.SetBounds(390, 270, 370, 80);
            this.comboBox4.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox4.Items.AddRange(new object[] { "No action", "Save in specified folder", "Save in destination folder", "Save beside the source", "Move to Recycle Bin", "Delete" });
            this.comboBox4.SetBounds(10, 20, 350, 21);
            this.comboBox4.SelectedIndexChanged += new EventHandler(this.comboBox4_SelectedIndexChanged);
            this.textBox3.SetBounds(10, 48, 274, 20);
            this.textBox3.TextChanged += new EventHandler(this.textBox3_TextChanged);
            this.button3.Text = "Browse";
            this.button3.SetBounds(290, 46, 70, 24);
            groupBox4.Controls.AddRange(new Control[] { this.comboBox4, this.textBox3, this.button3 });

            this.button1.Tag = this.textBox1;
            this.button2.Tag = this.textBox2;
            this.button3.Tag = this.textBox3;
            this.button1.Click += new EventHandler(this.browse_Click);
            this.button2.Click += new EventHandler(this.browse_Click);
            this.button3.Click += new EventHandler(this.browse_Click);

            this.button5.Text = "Convert";
            this.button5.SetBounds(660, 356, 100, 30);
            this.button5.Click += new EventHandler(this.button5_Click);

            this.label2.SetBounds(12, 392, 244, 18);
            this.listBox2.SetBounds(12, 412, 244, 150);
            this.listBox2.HorizontalScrollbar = true;
            this.label3.SetBounds(264, 392, 244, 18);
            this.listBox3.SetBounds(264, 412, 244, 150);
            this.listBox3.HorizontalScrollbar = true;
            this.label4.SetBounds(516, 392, 244, 18);
            this.listBox4.SetBounds(516, 412, 244, 150);
            this.listBox4.HorizontalScrollbar = true;

            this.timer2.Interval = 1000;
            this.timer2.Tick += new EventHandler(this.timer2_Tick);
            this.backgroundWorker3.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker3_RunWorkerCompleted);

            this.ClientSize = new Size(772, 574);
            this.Controls.AddRange(new Control[] { this.header, this.label1, this.checkedListBox1, groupBox1, groupBox2, this.checkBox3, this.checkBox4,
                groupBox3, groupBox4, this.button5, this.label2, this.listBox2, this.label3, this.listBox3, this.label4, this.listBox4 });
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Excel File Converter";
            updatelabeltext();
            updatelabeltext2();
        }

        /// <summary>
        /// Reads the counts straight from the list boxes, so it must be called again after items
        /// change. InitializeComponent calls it once, so the labels show 0 at start.
        /// </summary>
        private void updatelabeltext()
        {
            label2.Text = "Converted Files: " + listBox2.Items.Count;
            label3.Text = "Not Converted Files: " + listBox3.Items.Count;
            label4.Text = "Files Of Same Extension: " + listBox4.Items.Count;
        }

        private void updatelabeltext2()
        {
            label1.Text = "Files (drop .xls or .xlsx files here): " + checkedListBox1.Items.Count;
        }

        private void radioButton4_CheckedChanged(object sender, EventArgs e)
        {
            // Runs only when radioButton4 changes, so start-up leaves xls at its declared value.
            // Checking radioButton3 unchecks radioButton4 and sets xls back to false.
            xls = radioButton4.Checked;
        }

        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each flag compares against a different index, so at most one is true. For example,
            // index 2 sets only savedestinationuser, and index -1 would clear all four.
            noaction = comboBox3.SelectedIndex == 0;
            savesameselected = comboBox3.SelectedIndex == 1;
            savedestinationuser = comboBox3.SelectedIndex == 2;
            savesamedestination = comboBox3.SelectedIndex == 3;
        }

        private void comboBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same scheme with six entries: indexes 4 and 5 set recycle and delete, choices the
            // comboBox3 group lacks.
            noactionnotconverted = comboBox4.SelectedIndex == 0;
            savespecifiednotcon = comboBox4.SelectedIndex == 1;
            saveatdesnotcon = comboBox4.SelectedIndex == 2;
            savesamedesnotcon = comboBox4.SelectedIndex == 3;
            recycle = comboBox4.SelectedIndex == 4;
            delete = comboBox4.SelectedIndex == 5;
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            browsepath = textBox1.Text;
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            // Because selecteduserpath starts as an empty string, it is never null. The text is
            // kept exactly as typed.
            selecteduserpath = textBox2.Text;
        }

        private void textBox3_TextChanged(object sender, EventArgs e)
        {
            browsenotconvertedpath = textBox3.Text;
        }

        /// <summary>
        /// Each browse button fills the text box held in its Tag.
        /// </summary>
        private void browse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Setting Text raises that box's TextChanged, which copies the folder into
                // browsepath, selecteduserpath or browsenotconvertedpath. Cancel leaves both the
                // box and the field as they were.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    ((TextBox)((Button)sender).Tag).Text = dialog.SelectedPath;
                }
            }
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            // WorkingSet64 is the physical memory the process holds, sampled on each tick
            // (Interval is 1000 ms).
            if (Process.GetCurrentProcess().WorkingSet64 > MaxMemoryBytes)
            {
                maxmemory = true;
            }
        }

        private void backgroundWorker3_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // RunWorkerCompleted runs on the thread that started the worker when that thread has a
            // Windows Forms context, so Close happens on the UI thread.
            pl.Close();
        }
    }
}
