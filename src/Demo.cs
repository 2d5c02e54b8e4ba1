/*
 * Builds a fixed dialog with Yes and No buttons whose DialogResult values end ShowDialog, so the
 * caller reads the answer from its return value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorteDex
{
    /// <summary>
    /// Trial notice shown before each run. Only Yes returns DialogResult.Yes and lets the run go on.
    /// </summary>
    public class Demo : Form
    {
        public Demo()
        {
            Label label1 = new Label();
            Button button1 = new Button();
            Button button2 = new Button();
            label1.SetBounds(12, 12, 376, 70);
            label1.Text = "This is a demo version." + Environment.NewLine
                + "It converts at most five files a run and marks every third filled cell \"Demo\"." + Environment.NewLine
                + "Do you want to continue?";
            button1.SetBounds(232, 90, 75, 25);
            button1.Text = "Yes";
            button1.DialogResult = DialogResult.Yes;
            button2.SetBounds(313, 90, 75, 25);
            button2.Text = "No";
            button2.DialogResult = DialogResult.No;
            this.Text = "Demo";
            this.ClientSize = new Size(400, 127);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            // Enter picks Yes and Escape picks No. Closing with the title-bar button gives
            // DialogResult.Cancel, which is not Yes either.
            this.AcceptButton = button1;
            this.CancelButton = button2;
            this.Controls.AddRange(new Control[] { label1, button1, button2 });
        }
    }
}
