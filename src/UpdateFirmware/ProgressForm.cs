/*
 * Once on screen, shows a small fixed dialog that updates the firmware of the given devices in the
 * background, naming the device being written and how far it has got. The progress, completion and
 * failure callbacks of AsyncUpdate may run on another thread, so each handler moves itself onto
 * the form's thread with Invoke. Completion closes the dialog with OK. Failure shows the error,
 * owned by this form, and then closes it with Abort, so the caller can tell the two apart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace UpdateFirmware
{
    partial class ProgressForm : Form
    {
        private IEnumerable<AirBarDevice> devices;
        private AirBarFirmware.IExtractedBinary binary;

        /// <summary>
        /// Placed by the owner's width as WaitingForm is.
        /// </summary>
        public ProgressForm(int width, IEnumerable<AirBarDevice> devices, AirBarFirmware.IExtractedBinary binary)
        {
            InitializeComponent();
            this.devices = devices;
            this.binary = binary;
            // StartPosition is Manual, so this X stands: the form moves right by half the given
            // width less half its own. Example: a width of 800 and a form 450 wide move it 400 -
            // 225 = 175 to the right.
            this.Location = new Point(this.Location.X + width / 2 - this.Size.Width / 2, this.Location.Y);
        }

        /// <summary>
        /// The update starts once the form is shown, and the form closes when it has ended.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor means the window handle exists, which
            // Invoke in the handlers needs.
            AirBarDevice.Threads.AsyncUpdate(
                this.devices,
                this.binary,
                new EventHandler<AirBarDevice.ProgressEventArgs>(this.OnProgress),
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs args)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs args)
                {
                    this.ShowMessage(args.Exception.Message);
                    this.CloseForm(DialogResult.Abort);
                })
            );
        }

        /// <summary>
        /// Like CloseForm and ShowMessage, this can be called from any thread.
        /// </summary>
        private void OnProgress(object sender, AirBarDevice.ProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                // Invoke waits until the form's thread has made the same call, which then takes
                // the else branch.
                this.Invoke(new EventHandler<AirBarDevice.ProgressEventArgs>(this.OnProgress), sender, e);
            }
            else
            {
                this.label.Text = string.Format("Updating {0} ...", ApplicationArguments.DevMode ? e.Device.Text : e.Device.ShortText);
                this.progressBar.Value = e.Percent;
            }
        }

        private void CloseForm(DialogResult result)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<DialogResult>(this.CloseForm), result);
            }
            else
            {
                // Setting DialogResult ends a dialog opened with ShowDialog and hands this value
                // to its caller.
                this.DialogResult = result;
            }
        }

        private void ShowMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(this.ShowMessage), message);
            }
            else
            {
                MessageBox.Show(this, message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
