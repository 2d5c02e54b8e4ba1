/*
 * Runs a worker delegate on a background STA thread while the calling thread waits in a modal
 * progress window. Show starts the thread from the window's Shown event. The worker updates the
 * window through write-only properties that marshal onto the window's thread. When the worker
 * returns or throws, the thread posts Close; ShowDialog then returns, and any caught exception is
 * rethrown to Show's caller.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Jacksonsoft
{
    /// <summary>
    /// Shows a modal progress window while a worker runs on a background thread, and closes it
    /// when the worker returns.
    /// </summary>
    public class WaitWindow
    {
        public static void Show(EventHandler<WaitWindowEventArgs> worker)
        {
            Show(worker, "Please wait...");
        }

        public static void Show(EventHandler<WaitWindowEventArgs> worker, string message)
        {
            using (WaitWindowGUI window = new WaitWindowGUI(message))
            {
                // Captured by the thread lambda. It is written before Close is posted, so it is
                // already set when ShowDialog returns and it is read.
                Exception failure = null;
                // Starting the thread from Shown means the window handle exists, so the worker's
                // Invoke and BeginInvoke calls have a handle to post to.
                window.Shown += delegate
                {
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            worker(window, new WaitWindowEventArgs(window));
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        // BeginInvoke posts Close without waiting, so the thread ends at once.
                        // This runs after both a normal return and a caught exception.
                        window.BeginInvoke(new Action(window.Close));
                    });
                    thread.IsBackground = true;
                    // STA lets the worker use components that need a single-threaded apartment.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                };
                window.ShowDialog();
                // Rethrown on the calling thread after the window has closed; the using block then
                // disposes the window.
                if (failure != null)
                    throw failure;
            }
        }
    }

    public class WaitWindowEventArgs : EventArgs
    {
        public WaitWindowEventArgs(WaitWindowGUI window)
        {
            Window = window;
        }

        public WaitWindowGUI Window { get; private set; }
    }

    /// <summary>
    /// The progress window. Its members may be set from the worker thread.
    /// </summary>
    public class WaitWindowGUI : Form
    {
        private readonly Label messageLabel = new Label();
        private readonly Label messageTextLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Label noteLabel = new Label();
        private readonly Button stopButton = new Button();

        public WaitWindowGUI(string message)
        {
            Text = message;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ClientSize = new Size(460, 146);
            messageLabel.SetBounds(12, 10, 436, 20);
            messageLabel.Text = message;
            messageTextLabel.SetBounds(12, 34, 436, 20);
            progressBar.SetBounds(12, 58, 436, 20);
            noteLabel.SetBounds(12, 86, 436, 20);
            noteLabel.Text = "Please do not work with Excel files until the conversion is complete.";
            stopButton.SetBounds(373, 112, 75, 25);
            stopButton.Text = "Stop";
            stopButton.Click += stopButton_Click;
            Controls.AddRange(new Control[] { messageLabel, messageTextLabel, progressBar, noteLabel, stopButton });
        }

        public string Message
        {
            set { OnWindowThread(() => messageLabel.Text = value); }
        }

        public string MessageText
        {
            set { OnWindowThread(() => messageTextLabel.Text = value); }
        }

        public int maxBar
        {
            set { OnWindowThread(() => progressBar.Maximum = value); }
        }

        public int IncrementMar
        {
            // Clamped to Maximum so an overshoot does not throw; with Maximum 10, a value of 12
            // shows as 10.
            set { OnWindowThread(() => progressBar.Value = Math.Min(value, progressBar.Maximum)); }
        }

        /// <summary>
        /// Shows or hides the advice not to work with Excel files during the run; Stop stays shown.
        /// </summary>
        public bool setvisible
        {
            set { OnWindowThread(() => noteLabel.Visible = value); }
        }

        private void OnWindowThread(Action action)
        {
            // Invoke blocks the worker until the window's thread has run the action, so updates
            // land in call order. Calls made on the window's own thread run directly.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        /// <summary>
        /// Asks the main form's worker to stop at the next file; the log then says Cancelled.
        /// </summary>
        private void stopButton_Click(object sender, EventArgs e)
        {
            // Finds the main form by the Name "Form1" that its InitializeComponent sets.
            TorteDex.Form1 form = (TorteDex.Form1)Application.OpenForms["Form1"];
            // Only flags are set here; the window stays open until the worker returns and posts
            // Close.
            form.stopprocees = true;
            form.incompleted = true;
        }
    }
}
