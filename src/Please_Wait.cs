/*
 * Builds a small fixed dialog holding a single label and no control box, so the user cannot close
 * it; it stays until code calls Close.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorteDex
{
    /// <summary>
    /// Shown while backgroundWorker3 finishes a run; its RunWorkerCompleted closes it.
    /// </summary>
    public class Please_Wait : Form
    {
        public Please_Wait()
        {
            Label label1 = new Label();
            label1.SetBounds(12, 12, 236, 20);
            label1.Text = "Please wait...";
            this.Text = "Please wait";
            this.ClientSize = new Size(260, 44);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ControlBox = false;
            this.Controls.Add(label1);
        }
    }
}
