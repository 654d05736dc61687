/*
 * Shows a borderless, topmost wait window with a centered spinner and a message label, and keeps
 * the cancel button hidden until a one-shot timer elapses. The timer fires on a pool thread, so
 * EnableCancelButton moves the work onto the UI thread, and UpdateMessage and ThreadSafeClose do
 * the same so callers on any thread can drive the form. Clicking cancel raises CancelRequested and
 * then closes and disposes the form.
 */
using DevExpress.XtraWaitForm;
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

namespace IxviRo
{
    public partial class frmProgressBar : Form
    {
        private System.Timers.Timer _buttonVisibleTimer;
        private ProgressPanel spinner;
        public event EventHandler CancelRequested;

        public frmProgressBar(int visibleButtonDelay) //Όσα δευτερόλεπτα 
        {
            InitializeComponent();

            // ---- DevExpress spinner setup ----
            spinner = new ProgressPanel
            {
                // Transparent background
                Appearance = { BackColor = Color.Transparent },
                AppearanceCaption = { Font = new Font("Microsoft Sans Serif", 12F),
                    Options = { UseFont = true }
               },
                AppearanceDescription = {
                    Font = new Font("Microsoft Sans Serif", 8.25F),
                    Options = { UseFont = true }
                },
                AutoSize = true,
                Caption = String.Empty,
                Description = String.Empty
            };

            // Add to your form (or a panel on your form)
            panel1.Controls.Add(spinner);
            CenterSpinner();

            // Keep it centered when resizing
            panel1.Resize += (s, e) => CenterSpinner();

            // Seconds become milliseconds, so 5 gives 5000; the interval must be positive, so a
            // delay of 0 makes the timer constructor throw.
            _buttonVisibleTimer = new System.Timers.Timer(1000 * visibleButtonDelay);
            _buttonVisibleTimer.Elapsed += _buttonVisibleTimer_Elapsed;
            // One-shot, since the button only needs revealing once.
            _buttonVisibleTimer.AutoReset = false;
            _buttonVisibleTimer.Start();
            // The timer goes with the form, so it does not fire on a disposed one.
            Disposed += (s, e) => _buttonVisibleTimer.Dispose();
        }



        /// <summary>
        /// Uses integer halves of the leftover space, so a 912-wide panel and a 100-wide spinner
        /// give Left 406; a spinner wider than the panel gets a negative offset.
        /// </summary>
        private void CenterSpinner()
        {
            if (spinner == null || panel1 == null) return;

            spinner.Left = (panel1.ClientSize.Width - spinner.Width) / 2;
            spinner.Top = (panel1.ClientSize.Height - spinner.Height) / 2;
        }

        private void _buttonVisibleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _buttonVisibleTimer.Stop();
            EnableCancelButton();
        }

        private void EnableCancelButton()
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks the timer thread until the UI thread has made the button visible.
                this.Invoke(new MethodInvoker(() => EnableCancelButton()));
                return;
            }
            btnCancel.Visible = true;
        }

        protected override void OnShown(EventArgs e)
        {
            // The wait cursor holds while the form is up, and OnClosing puts back the default.
            this.Cursor = Cursors.WaitCursor;
            base.OnShown(e);
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.Cursor = Cursors.Default;
            base.OnClosing(e);
        }
        public void UpdateMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => UpdateMessage(message)));
                return;
            }

            lblMessage.Text = message;
        }

        public void ThreadSafeClose()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => ThreadSafeClose()));
                return;
            }

            Close();
            this.Dispose();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Subscribers run first, while the form is still open.
            CancelRequested?.Invoke(this, EventArgs.Empty);
            ThreadSafeClose();
        }
    }
}
