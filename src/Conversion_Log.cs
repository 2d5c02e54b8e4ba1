/*
 * Lays out six public labels in one column above an OK button in a fixed dialog. The caller sets
 * the label text; OK or Enter closes the dialog with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorteDex
{
    /// <summary>
    /// The counts of a run; button5_Click fills the labels.
    /// </summary>
    public class Conversion_Log : Form
    {
        public Label label1 = new Label();
        public Label label2 = new Label();
        public Label label3 = new Label();
        public Label label5 = new Label();
        public Label label6 = new Label();
        public Label label7 = new Label();

        public Conversion_Log()
        {
            Button button1 = new Button();
            // label7 is first in the array, so it takes the top slot, and the rest follow in
            // 24-pixel steps. The last, label6 at i = 5, lands at y = 132, above the button at y =
            // 160.
            Label[] labels = { label7, label1, label2, label3, label5, label6 };
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i].SetBounds(12, 12 + 24 * i, 276, 20);
            }
            button1.SetBounds(213, 160, 75, 25);
            button1.Text = "OK";
            button1.DialogResult = DialogResult.OK;
            this.Text = "Conversion Log";
            this.ClientSize = new Size(300, 197);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = button1;
            this.Controls.AddRange(labels);
            this.Controls.Add(button1);
        }
    }
}
