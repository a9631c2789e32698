/*
 * Modal wait dialog with a marquee bar that covers one background device job: validating, OTP
 * read, reboot, scan, or entering or leaving DFU. Each public Start method sets the caption, hides
 * the help button and incompatible label, starts the job through owner.Invoke, then blocks in
 * ShowDialog. Job callbacks arrive from worker threads and use CloseForm and ShowMessage, which
 * marshal themselves back with Invoke. Setting DialogResult ends ShowDialog, and with it the Start
 * call. Developer mode adds an OTP button that reads memory from an empty device.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace UpdateFirmware
{
    partial class WaitingForm : Form
    {
        public WaitingForm(int width)
        {
            InitializeComponent();
            this.label.Text = ApplicationText.Scanning;
            // The OTP button is visible and enabled only in developer mode.
            this.otpButton.Visible = this.otpButton.Enabled = ApplicationArguments.DevMode;
            // StartPosition is Manual, so this Location is used. x moves by half the given width
            // minus half this form's width, which centres the form along the owner's width.
            // Example: width 460 and form width 480 shift x by 230 - 240 = -10.
            this.Location = new Point(
                this.Location.X + width / 2 - this.Size.Width / 2,
                this.Location.Y + this.Size.Height / 2 - this.Size.Height / 2
                );
        }

        public void StartValidateComponents(Form owner, AirBarDevice device)
        {
            Text = "Validating Components";
            label.Text = "Inspecting  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            // The job is started on the owner's thread, and ShowDialog then waits until one of the
            // job's callbacks sets DialogResult.
            owner.Invoke(new Action<AirBarDevice>(this.StartValidateComponentsAsync), device);
            ShowDialog(owner);
        }

        public void StartReadingOtpMemory(Form owner, AirBarDevice device)
        {
            Text = "Reading OTP Memory";
            label.Text = "Reading  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            owner.Invoke(new Action<AirBarDevice>(this.StartReadingOtpMemoryAsync), device);
            ShowDialog(owner);
        }

        public void StartReboot(Form owner, AirBarDevice device)
        {
            Text = "Rebooting Device";
            label.Text = "Restarting  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            owner.Invoke(new Action<AirBarDevice>(this.StartReloadAsync), device);
            ShowDialog(owner);
        }

        /// <summary>
        /// The lambda captures the scan result. Each callback passes its list before closing the
        /// form, so result is set by the time ShowDialog returns. It stays null only if no callback
        /// ran.
        /// </summary>
        public void StartLoadDevices(Form owner, out IEnumerable<AirBarDevice> devices)
        {
            Text = "Searching for Devices";
            label.Text = "Scanning  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            IEnumerable<AirBarDevice> result = null;
            Action<Action<IEnumerable<AirBarDevice>>> action = this.StartLoadDevicesAsync;
            owner.Invoke(action, new Action<IEnumerable<AirBarDevice>>(value => result = value));
            ShowDialog(owner);
            devices = result;
        }

        public void StartEnterDfu(Form owner, IEnumerable<AirBarDevice> devices)
        {
            Text = "Entering DFU";
            label.Text = "Restarting  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            owner.Invoke(new Action<IEnumerable<AirBarDevice>>(this.StartEnterDfuAsync), devices);
            ShowDialog(owner);
        }

        public void StartLeaveDfu(Form owner, IEnumerable<AirBarDevice> devices)
        {
            Text = "Leaving DFU";
            label.Text = "Restarting  - please wait ...";
            incompatibleLabel.Visible = false;
            helpButton.Visible = false;
            owner.Invoke(new Action<IEnumerable<AirBarDevice>>(this.StartLeaveDfuAsync), devices);
            ShowDialog(owner);
        }

        /// <summary>
        /// Passes three handlers: the validation result, a plain completion, and an exception. Each
        /// one closes the wait form. The result and exception handlers then show a message.
        /// </summary>
        private void StartValidateComponentsAsync(AirBarDevice device)
        {
            AirBarDevice.Threads.AsyncValidateComponents(
                device,
                new EventHandler<AirBarDevice.ValidationEventArgs>(delegate(object o, AirBarDevice.ValidationEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    if (e.Result == AirBarDevice.ValidationResult.Success)
                    {
                        this.ShowMessage("No errors were found.", "Validate Devices", MessageBoxIcon.Asterisk);
                    }
                    else if (e.Result == AirBarDevice.ValidationResult.Fail)
                    {
                        // The failure text always starts with the reconnect advice. Each bus with
                        // an error adds one line, and DeviceNotFound is tested before
                        // DeviceNotOperational, so at most one line is added per bus.
                        StringBuilder builder = new StringBuilder();
                        bool noErrors = true;
                        builder.Append("Can't locate device.  Please reconnect and check power on Horizontal and Vertical buses.");

                        if (e.DeviceError != AirBarDevice.ValidationError.None)
                        {
                            if ((e.DeviceError & AirBarDevice.ValidationError.DeviceNotFound) == AirBarDevice.ValidationError.DeviceNotFound)
                            {
                                builder.Append("\n\nCouldn't locate any operational device.");
                            }
                            else if ((e.DeviceError & AirBarDevice.ValidationError.DeviceNotOperational) == AirBarDevice.ValidationError.DeviceNotOperational)
                            {
                                builder.Append("\n\nNo active device found.");
                            }
                            noErrors = false;
                        }
                        if (e.HomeError != AirBarDevice.ValidationError.None)
                        {
                            if ((e.HomeError & AirBarDevice.ValidationError.DeviceNotFound) == AirBarDevice.ValidationError.DeviceNotFound)
                            {
                                builder.Append("\n\nCouldn't locate any device connected to the Horizontal data bus.");
                            }
                            else if ((e.HomeError & AirBarDevice.ValidationError.DeviceNotOperational) == AirBarDevice.ValidationError.DeviceNotOperational)
                            {
                                builder.Append("\n\nNot active device on the Horizontal data bus.");
                            }
                            noErrors = false;
                        }
                        if (e.TailError != AirBarDevice.ValidationError.None)
                        {
                            if ((e.TailError & AirBarDevice.ValidationError.DeviceNotFound) == AirBarDevice.ValidationError.DeviceNotFound)
                            {
                                builder.Append("\n\nCouldn't locate any device connected to the Vertical data bus.");
                            }
                            else if ((e.TailError & AirBarDevice.ValidationError.DeviceNotOperational) == AirBarDevice.ValidationError.DeviceNotOperational)
                            {
                                builder.Append("\n\nNot active device connected to the Vertical data bus.");
                            }
                            noErrors = false;
                        }
                        // noErrors is cleared by any device, Horizontal or Vertical error, and
                        // only then is the contact line added.
                        if (!noErrors)
                        {
                            builder.Append("\n\nPlease contact Aldatro.");
                        }

                        // Always lists both bus directions, mapping Direction and Opposite to OK
                        // or FAIL.
                        builder.Append(string.Format("\n\nBuses:\n Horizontal-->Vertical: {0}\n Vertical-->Horizontal: {1}", e.Direction ? "OK" : "FAIL", e.Opposite ? "OK" : "FAIL"));
                        this.ShowMessage(builder.ToString(), "Validate Devices", MessageBoxIcon.Hand);
                    }
                }),
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        private void StartReadingOtpMemoryAsync(AirBarDevice device)
        {
            // Aborts other device jobs before the read, including the one this dialog was waiting
            // on when reached through the OTP button.
            AirBarDevice.Threads.Abort();
            AirBarDevice.Threads.AsyncReadOneTimeProgrammableMemory(
                device, 
                new EventHandler<AirBarDevice.OtpEventArgs>(delegate(object o, AirBarDevice.OtpEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    // The memory bytes are formatted with OtpString.FromBytes, passing true,
                    // before the result is shown.
                    this.ShowMessage(OtpString.FromBytes(e.Memory.Bytes, true).ToString(), "OTP Memory", MessageBoxIcon.Asterisk);
                }),
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        private void StartReloadAsync(AirBarDevice device)
        {
            // Aborts other device jobs before reloading the device. The completion and exception
            // handlers then close the form.
            AirBarDevice.Threads.Abort();
            AirBarDevice.Threads.AsyncReload(
                device,
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        /// <summary>
        /// Both the success and completion handlers pass e.Devices. The exception handler passes an
        /// empty array, so StartLoadDevices returns an empty list rather than null, and the error
        /// message follows.
        /// </summary>
        private void StartLoadDevicesAsync(Action<IEnumerable<AirBarDevice>> callback)
        {
            AirBarDevice.Threads.AsyncLoadDevices(
                new EventHandler<AirBarDevice.DevicesEventArgs>(delegate(object o, AirBarDevice.DevicesEventArgs e)
                {
                    // The callback hands over the list before the dialog is closed.
                    callback(e.Devices);
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    callback(e.Devices);
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    callback(new AirBarDevice[0]);
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        /// <summary>
        /// Starts the DFU entry for every listed device. Completion closes the form, and an
        /// exception also shows its message.
        /// </summary>
        private void StartEnterDfuAsync(IEnumerable<AirBarDevice> devices)
        {
            AirBarDevice.Threads.AsyncEnterDfu(
                devices,
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        /// <summary>
        /// Starts the DFU exit for every listed device, with the same close and error handling as
        /// StartEnterDfuAsync.
        /// </summary>
        private void StartLeaveDfuAsync(IEnumerable<AirBarDevice> devices)
        {
            AirBarDevice.Threads.AsyncLeaveDfu(
                devices,
                new EventHandler<AirBarDevice.AsyncEventArgs>(delegate(object o, AirBarDevice.AsyncEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                }),
                new EventHandler<AirBarDevice.ExceptionEventArgs>(delegate(object o, AirBarDevice.ExceptionEventArgs e)
                {
                    this.CloseForm(DialogResult.OK);
                    this.ShowMessage(e.Exception.Message, "Error", MessageBoxIcon.Hand);
                })
            );
        }

        /// <summary>
        /// When called from a worker thread, re-runs itself on the form's thread with Invoke.
        /// Setting DialogResult on the modal form closes it.
        /// </summary>
        private void CloseForm(DialogResult result)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<DialogResult>(this.CloseForm), result);
            }
            else
            {
                this.DialogResult = result;
            }
        }

        /// <summary>
        /// Marshalled in the same way as CloseForm, so the message box is owned by this form on its
        /// own thread. A result that arrives after the form was disposed, as the OTP button's read
        /// does once the work it stopped has closed the form, is shown without an owner.
        /// </summary>
        private void ShowMessage(string message, string caption, MessageBoxIcon icon)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string, MessageBoxIcon>(this.ShowMessage), message, caption, icon);
            }
            else
            {
                MessageBox.Show(this.IsDisposed ? null : this, message, caption, MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// label.Enabled serves as a busy flag, so repeated clicks are ignored while
        /// StartReadingOtpMemoryAsync runs. The finally block restores it once that call returns,
        /// even if the call throws. The read targets AirBarDevice.Empty instead of a listed device.
        /// </summary>
        private void OnOtpClick(object sender, EventArgs e)
        {
            if (label.Enabled)
            {
                this.label.Enabled = false;
                try
                {
                    StartReadingOtpMemoryAsync(AirBarDevice.Empty);
                }
                finally
                {
                    this.label.Enabled = true;
                }
            }
        }

        private void OnHelpClick(object sender, EventArgs e)
        {
            // Shown without an owner, using MessageBox's default button and icon.
            MessageBox.Show("We apologize for any inconviences.  We strive to always do our best. \n\n " +
                "The firmware trying to be used is incompatible with your device.  " +
                "For our customers safety, we won't allow an install with a potentially wrong firmware.  " +
                "Using the wrong firmware could cause the device to not function correctly which would require manufacturing steps for repair.  " +
                "Please contact support@vendor.example for additional assistance.", "Troubleshooting");
        }
    }
}
