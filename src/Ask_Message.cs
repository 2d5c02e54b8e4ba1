using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorteDex
{
    /// <summary>
    /// Asked from the worker thread when the output file already exists. Each button sets one of
    /// the main form's overrite, rename or replace flags and closes.
    /// </summary>
    public class Ask_Message : Form
    {
        public Ask_Message()
        {
            Label label1 = new Label();
            Button button1 = new Button();
            Button button2 = new Button();
            Button button3 = new Button();
            label1.SetBounds(12, 12, 376, 40);
            label1.Text = "A file of that name already exists in the destination folder.";
            button1.SetBounds(12, 60, 120, 25);
            button1.Text = "Overwrite";
            button1.Click += button1_Click;
            button2.SetBounds(140, 60, 120, 25);
            button2.Text = "Rename";
            button2.Click += button2_Click;
            button3.SetBounds(268, 60, 120, 25);
            button3.Text = "Rename, ask again";
            button3.Click += button3_Click;
            this.Text = "File exists";
            this.ClientSize = new Size(400, 97);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ControlBox = false;
            this.Controls.AddRange(new Control[] { label1, button1, button2, button3 });
        }

        /// <summary>
        /// Sets the chosen flag and clears the other two, so an earlier answer in the same run
        /// does not also take its branch.
        /// </summary>
        private void Answer(bool overrite, bool rename, bool replace)
        {
            Form1 form = (Form1)Application.OpenForms["Form1"];
            form.overrite = overrite;
            form.rename = rename;
            form.replace = replace;
            this.Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Answer(true, false, false);
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Answer(false, true, false);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            Answer(false, false, true);
        }
    }
}
