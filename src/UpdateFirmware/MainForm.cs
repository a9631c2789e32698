/*
 * Lists the attached devices as checkboxes, tracks the firmware file or files chosen for them, and
 * launches updates, DFU switches and diagnostics from buttons and a context menu. Device lists
 * come from AirBarDevice.Threads worker threads and reach the UI thread through
 * ISyncObject.Synchronize, which waits on initializedEvent until OnLoad has run and then
 * BeginInvokes. UpdateDevices rebuilds the checkbox list, and UpdateState and UpdateFirmwareState
 * derive which commands are enabled from it. currentDeviceInfo carries the device a context-menu
 * command acts on, from the moment the menu opens until the command runs. Nested DialogScope
 * objects keep the form disabled, which also pauses hot-plug reloads in OnDevicesChanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;

using System.Threading;

namespace UpdateFirmware
{
    public partial class MainForm : Form, ISyncObject
    {
        #region Private Members
        /// <summary>
        /// Firmware source picked at start or through the open dialog. It is replaced as a whole on
        /// a new selection, and the old instance, with its watcher and loaded files, is disposed
        /// first.
        /// </summary>
        private FirmwarePath firmware;
        /// <summary>
        /// One checkbox per device from the last load, in display order. UpdateDevices swaps in a
        /// new list rather than editing this one, and several handlers index it by position.
        /// </summary>
        private List<DeviceCheckBox> deviceCheckBoxes;
        /// <summary>
        /// Device the per-device menu commands act on. UpdateCurrentDevice sets it, and null means
        /// no single device is targeted. The DFU, reboot, validate and OTP handlers copy it before
        /// ClearCurrentDevice can reset it.
        /// </summary>
        private AirBarDevice currentDeviceInfo;
        /// <summary>
        /// firstTime makes the first UpdateDevices call move focus to the update button and then
        /// turns itself off. updating stops each checkbox's CheckedChanged from recomputing state
        /// while select all or deselect all flips many boxes.
        /// </summary>
        private bool firstTime, updating;
        /// <summary>
        /// Cleared by SyncedLoadDevices before it starts a load and set by OnDevicesLoaded, so the
        /// pump loop knows when the new list has been applied.
        /// </summary>
        private bool devicesLoaded;
        /// <summary>
        /// Stays unsignalled until OnLoad. Until then, worker callbacks block in Synchronize
        /// instead of calling BeginInvoke on a form that has no window handle.
        /// </summary>
        private ManualResetEvent initializedEvent;
        /// <summary>
        /// Depth of open DialogScope objects. The form is disabled while this is above zero.
        /// </summary>
        private int dialogCounter;
        #endregion

        #region Public Constructor
        public MainForm()
        {
            InitializeComponent();
            this.deviceCheckBoxes = new List<DeviceCheckBox>();
            // Uses the path from the command line. FirmwarePath falls back to the current
            // directory when the path is null or empty, and calls OnFirmwareChanged when the
            // watched file or folder changes.
            this.firmware = new FirmwarePath(this, new EventHandler(this.OnFirmwareChanged), ApplicationArguments.Path);
            this.Text = ApplicationText.Title;
            this.toolTip.SetToolTip(updateButton, "Update new firmware to selected device(s) (Ctrl+U)");
            this.toolTip.SetToolTip(openButton, "Select new firmware (Ctrl+O)");
            this.toolTip.SetToolTip(helpButton, "Troubleshooting (F1)");
            this.firstTime = true;
            this.updating = false;
            this.currentDeviceInfo = null;
            this.devicesLoaded = false;
            this.initializedEvent = new ManualResetEvent(false);
            this.dialogCounter = 0;
            // Hot-plug notifications start a background reload, which OnDevicesChanged skips while
            // a dialog has the form disabled.
            zForce.Device.DevicesChanged += new EventHandler(this.OnDevicesChanged);
            // Clean runs here, before any firmware is loaded, and again in OnFormClosed after the
            // firmware is disposed.
            AirBarFirmware.Clean();
            // Makes this form the target that every device worker callback is marshalled through.
            AirBarDevice.Threads.SyncObject = this;
            // In DFU mode with firmware present, the constructor stops here. No device load
            // starts, no dev-mode trimming is done, and OnLoad closes the form straight away. In
            // every other case the block below runs.
            if (ApplicationArguments.DfuMode && !this.firmware.IsEmpty) return;
            {
                // The load runs in the background. Its result reaches OnDevicesLoaded only after
                // OnLoad has released initializedEvent.
                AsyncLoadDevices();
                UpdateFirmwareState();
                // Outside developer mode, the open-file, validate, OTP and reboot commands and two
                // of their separators are hidden and disabled, so the firmware found at start is
                // the only choice.
                if (!ApplicationArguments.DevMode)
                {
                    this.openButton.Visible = this.openButton.Enabled = false;
                    this.openMenuItem.Enabled = this.openMenuItem.Visible = false;
                    this.validateComponentsMenuItem.Enabled = this.validateComponentsMenuItem.Visible = false;
                    this.readOtpMemoryMenuItem.Enabled = this.readOtpMemoryMenuItem.Visible = false;
                    this.rebootMenuItem.Enabled = this.rebootMenuItem.Visible = false;
                    this.separator3MenuItem.Visible = false;
                    this.separator5MenuItem.Visible = false;
                }
            }
        }
        #endregion

        #region Protected Methods
        protected override void OnLoad(EventArgs e)
        {
            // Releases any worker callback already waiting in Synchronize. This happens before the
            // DFU-mode Close below, so waiting threads are not left blocked on the event.
            this.initializedEvent.Set();
            if (ApplicationArguments.DfuMode && !this.firmware.IsEmpty)
            {
                // For a DFU-mode start with firmware, the form closes here and base.OnLoad is
                // never called, so Load event handlers do not run.
                this.Close();
            }
            else
            {
                base.OnLoad(e);
            }
        }

        /// <summary>
        /// Escape closes the window from any control. Other keys go through the normal dialog-key
        /// handling.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            else
            {
                return base.ProcessDialogKey(keyData);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Worker threads are stopped first, then the firmware watcher and files are disposed,
            // and Clean is run again.
            AirBarDevice.Threads.Abort();
            this.firmware.Dispose();
            AirBarFirmware.Clean();
            base.OnFormClosed(e);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Picks one of three layouts for the firmware row. With nothing loaded, the red
        /// missing-file label shows. With exactly one file, a plain label shows it. With more, a
        /// drop-down lists them all with Current selected. UpdateState runs at the end because
        /// whether Update is enabled depends on firmware being present.
        /// </summary>
        private void UpdateFirmwareState()
        {
            // File:
            if (this.firmware.All.IsEmpty)
            {
                this.fileComboBox.Visible = this.fileComboBox.Enabled = this.fileLabel.Visible = false;
                this.noFileLabel.Visible = true;
            }
            else if (this.firmware.All.Length == 1)
            {
                this.fileLabel.Text = this.firmware.Current.ToString();
                this.fileComboBox.Visible = this.fileComboBox.Enabled = this.noFileLabel.Visible = false;
                this.fileLabel.Visible = true;
                this.toolTip.SetToolTip(this.fileLabel, ToFirmwareToolTip(this.firmware.Current));
                this.toolTip.SetToolTip(this.fileComboBox, "");
            }
            else
            {
                try
                {
                    // BeginUpdate and EndUpdate in try/finally stop the combo box redrawing for
                    // each added item, and painting resumes even if an add throws.
                    this.fileComboBox.BeginUpdate();
                    this.fileComboBox.Items.Clear();
                    foreach (AirBarFirmware it in this.firmware.All) this.fileComboBox.Items.Add(it);
                    // Setting SelectedItem raises SelectedIndexChanged. OnCurrentFirmwareChanged
                    // then writes the same item back into firmware.Current and refreshes the
                    // tooltip.
                    this.fileComboBox.SelectedItem = this.firmware.Current;
                }
                finally
                {
                    this.fileComboBox.EndUpdate();
                }
                this.fileComboBox.Visible = this.fileComboBox.Enabled = true;
                this.fileLabel.Visible = this.noFileLabel.Visible = false;
                this.toolTip.SetToolTip(this.fileLabel, "");
                this.toolTip.SetToolTip(this.fileComboBox, ToFirmwareToolTip(this.firmware.Current));
            }
            this.UpdateState();
        }

        /// <summary>
        /// Counts checked and unchecked boxes to set three commands. Example: with 3 devices and 2
        /// checked, Update is enabled if firmware exists, Select All is enabled because 2 != 3, and
        /// Deselect All is enabled because 1 != 3. With all 3 checked, Select All turns off. With
        /// no devices, all three are off.
        /// </summary>
        private void UpdateState()
        {
            // State:
            if (this.deviceCheckBoxes.Count == 0)
            {
                this.updateButton.Enabled = this.updateMenuItem.Enabled = false;
                this.selectAllMenuItem.Enabled = false;
                this.deselectAllMenuItem.Enabled = false;
            }
            else
            {
                int checkedCount = 0;
                int uncheckedCount = 0;
                foreach (DeviceCheckBox i in this.deviceCheckBoxes)
                {
                    if (i.Checked)
                    {
                        ++checkedCount;
                    }
                    else
                    {
                        ++uncheckedCount;
                    }
                }
                this.updateButton.Enabled = this.updateMenuItem.Enabled = !this.firmware.IsEmpty && checkedCount != 0;
                this.selectAllMenuItem.Enabled = checkedCount != this.deviceCheckBoxes.Count;
                this.deselectAllMenuItem.Enabled = uncheckedCount != this.deviceCheckBoxes.Count;
            }
        }

        /// <summary>
        /// Records the target device, then sets up the per-device menu items, but only in developer
        /// mode. A null device means no single target. With zero or several devices, Enter and
        /// Leave are both disabled, and Leave is the one shown when allLeaveDfuMenuItem is enabled,
        /// that is, when some device is in DFU. With exactly one device, the item matching its
        /// state shows but stays disabled.
        /// </summary>
        private void UpdateCurrentDevice(AirBarDevice device)
        {
            this.currentDeviceInfo = device;
            
            // Outside developer mode these items are already hidden by the constructor and
            // UpdateDevices, so only the target is kept.
            if (!ApplicationArguments.DevMode)
            {                                
                return;
            }
            if (device == null)
            {
                // Single devices enumeration:
                if (this.deviceCheckBoxes.Count != 1)
                {
                    this.leaveDFUMenuItem.Enabled = this.enterDFUMenuItem.Enabled = false;
                    this.leaveDFUMenuItem.Visible = this.allLeaveDfuMenuItem.Enabled;
                    this.enterDFUMenuItem.Visible = !this.allLeaveDfuMenuItem.Enabled;
                }
                else if (this.deviceCheckBoxes[0].Device.IsDfu)
                {
                    this.leaveDFUMenuItem.Visible = true;
                    this.leaveDFUMenuItem.Enabled = this.enterDFUMenuItem.Enabled = this.enterDFUMenuItem.Visible = false;
                }
                else
                {
                    this.enterDFUMenuItem.Visible = true;
                    this.enterDFUMenuItem.Enabled = this.leaveDFUMenuItem.Enabled = this.leaveDFUMenuItem.Visible = false;
                }

                this.validateComponentsMenuItem.Enabled = false;
                this.readOtpMemoryMenuItem.Enabled = false;
                this.rebootMenuItem.Enabled = false;
            }
            else if (device.IsDfu)
            {
                // A device in DFU can be read or rebooted but not validated. Validation is enabled
                // only for a device that is not in DFU.
                this.enterDFUMenuItem.Visible = this.enterDFUMenuItem.Enabled = false;
                this.leaveDFUMenuItem.Enabled = this.leaveDFUMenuItem.Visible = true;

                this.validateComponentsMenuItem.Enabled = false;
                this.readOtpMemoryMenuItem.Enabled = this.rebootMenuItem.Enabled = ApplicationArguments.DevMode;
            }
            else
            {
                this.enterDFUMenuItem.Visible = this.enterDFUMenuItem.Enabled = true;
                this.leaveDFUMenuItem.Enabled = this.leaveDFUMenuItem.Visible = false;

                this.validateComponentsMenuItem.Enabled = ApplicationArguments.DevMode;
                this.readOtpMemoryMenuItem.Enabled = this.rebootMenuItem.Enabled = ApplicationArguments.DevMode;
            }
        }

        /// <summary>
        /// With several devices, the target came from the pointer position when the menu opened, so
        /// it is reset to null after use. With zero or one device it is left unchanged.
        /// </summary>
        private void ClearCurrentDevice()
        {
            if (this.deviceCheckBoxes.Count > 1)
            { 
                if (this.currentDeviceInfo != null)
                {
                    this.UpdateCurrentDevice(null);
                }
            }
        }

        /// <summary>
        /// Rebuilds the checkbox column from a new device list and carries the old selection over.
        /// If the old list was empty or fully checked, every new box starts checked. Otherwise each
        /// device keeps its old state, and devices not seen before start unchecked. Example: old
        /// list A checked and B unchecked, new list A, B, C, gives A checked and B and C unchecked.
        /// </summary>
        private void UpdateDevices(IEnumerable<AirBarDevice> devices)
        {
            int checkedCount = 0;
            foreach (DeviceCheckBox i in this.deviceCheckBoxes)
            {
                if (i.Checked) ++checkedCount;
            }
            // selectAll is read before the old boxes are replaced, so a fully checked list stays
            // fully checked even when new devices appear.
            bool selectAll = this.deviceCheckBoxes.Count == 0 || this.deviceCheckBoxes.Count == checkedCount;
            List<DeviceCheckBox> checkboxes = new List<DeviceCheckBox>();
            int top = 0;
            this.checkboxPanel.Controls.Clear();
            int dfuCount = 0;
            foreach (AirBarDevice it in devices)
            {
                bool isChecked = selectAll || this.GetPreferredCheckedState(it);
                DeviceCheckBox checkbox = new DeviceCheckBox(it)
                {
                    Font = this.selectLabel.Font,
                    Checked = isChecked,
                    Location = new Point(this.selectLabel.Location.X, top)
                };
                checkbox.Visible = checkbox.Enabled = true;
                checkbox.AutoSize = false;
                checkbox.AutoEllipsis = true;
                checkbox.CheckedChanged += new EventHandler(this.OnCheckedChanged);
                // Leaves 8 pixels of panel margin. Setting Size with AutoSize off triggers
                // DeviceCheckBox.OnSizeChanged, which shortens the label to fit.
                checkbox.Size = new Size(checkboxPanel.Width - 8, checkbox.Height);
                this.checkboxPanel.Controls.Add(checkbox);
                this.toolTip.SetToolTip(checkbox, checkbox.ToolTipText);
                checkboxes.Add(checkbox);
                if (it.IsDfu) ++dfuCount;
                // Boxes are stacked with no gap, and top is the running total of their heights.
                top += checkbox.Height;
            }
            // Old boxes are disposed only after the loop, because GetPreferredCheckedState reads
            // them while the new ones are built.
            foreach (DeviceCheckBox checkbox in this.deviceCheckBoxes) checkbox.Dispose();
            this.deviceCheckBoxes = checkboxes;
            this.UpdateState();
            // These are defaults. In developer mode, the UpdateCurrentDevice calls below then set
            // the final Enter and Leave state for the one-device and many-device cases.
            if (ApplicationArguments.DevMode)
            {
                this.enterDFUMenuItem.Enabled = this.enterDFUMenuItem.Visible = true;
                this.leaveDFUMenuItem.Enabled = this.leaveDFUMenuItem.Visible = false;
                this.separator2MenuItem.Visible = true;
            }
            else
            {
                this.enterDFUMenuItem.Enabled = this.enterDFUMenuItem.Visible = false;
                this.leaveDFUMenuItem.Enabled = this.leaveDFUMenuItem.Visible = false;
                this.separator2MenuItem.Visible = false;
            }
            if (this.deviceCheckBoxes.Count == 0)
            {
                this.checkboxPanel.Visible = false;
                this.noDeviceLabel.Visible = true;
                this.allEnterDfuMenuItem.Enabled = false;
                this.allLeaveDfuMenuItem.Enabled = false;
                this.allEnterDfuMenuItem.Visible = false;
                this.allLeaveDfuMenuItem.Visible = false;
                this.separator1MenuItem.Visible = false;
            }
            else if (this.deviceCheckBoxes.Count == 1)
            {
                this.checkboxPanel.Visible = true;
                this.noDeviceLabel.Visible = false;
                this.allEnterDfuMenuItem.Enabled = this.allEnterDfuMenuItem.Visible = false;
                this.allLeaveDfuMenuItem.Enabled = this.allLeaveDfuMenuItem.Visible = false;
                this.separator1MenuItem.Visible = false;
                // A sole device becomes the fixed target, so per-device commands act on it without
                // pointing at it.
                this.UpdateCurrentDevice(this.deviceCheckBoxes[0].Device);
            }
            else
            {
                this.checkboxPanel.Visible = true;
                this.noDeviceLabel.Visible = false;
                // All Enter is enabled unless every device is already in DFU, and All Leave is
                // enabled if any device is. Example: with 3 devices and 1 in DFU, both are
                // enabled. With all 3 in DFU, only All Leave is enabled.
                this.allEnterDfuMenuItem.Enabled = dfuCount != this.deviceCheckBoxes.Count;
                this.allLeaveDfuMenuItem.Enabled = dfuCount != 0;
                this.allEnterDfuMenuItem.Visible = true;
                this.allLeaveDfuMenuItem.Visible = true;
                this.separator1MenuItem.Visible = true;
                this.UpdateCurrentDevice(null);
            }
            if (this.firstTime)
            {
                this.firstTime = false;
                this.updateButton.Focus();
            }
        }

        private void AsyncLoadDevices()
        {
            // The handler runs on the UI thread, because the worker's callback goes through
            // Synchronize.
            AirBarDevice.Threads.AsyncLoadDevices(new EventHandler<AirBarDevice.DevicesEventArgs>(this.OnDevicesLoaded));
        }

        /// <summary>
        /// Blocks the caller until OnDevicesLoaded has applied the new list. It pumps messages so
        /// the BeginInvoke'd callback can run. The loop also ends once Created is false, for
        /// example if the form was closed while waiting.
        /// </summary>
        private void SyncedLoadDevices()
        {
            this.devicesLoaded = false;
            this.AsyncLoadDevices();
            do
            {
                System.Windows.Forms.Application.DoEvents();
            }
            while (!this.devicesLoaded && this.Created);
        } 

        private void EnterDfu(IEnumerable<AirBarDevice> devices)
        {            	
            // The WaitingForm blocks until the DFU switch reports back, and then the list is
            // reloaded. The whole sequence sits inside a DialogScope, so hot-plug events raised
            // while devices restart do not start reloads of their own.
            using (new DialogScope(this))
            {
                using (WaitingForm form = new WaitingForm(this.Width))
                {
                    form.StartEnterDfu(this, devices);
                }                                         
				this.SyncedLoadDevices();
            }
        }

        private void LeaveDfu(IEnumerable<AirBarDevice> devices)
        {
            // Same shape as EnterDfu: wait modally for the switch, then reload synchronously, all
            // inside one DialogScope.
            using (new DialogScope(this))            
            {
                using (WaitingForm form = new WaitingForm(this.Width))
                {
                    form.StartLeaveDfu(this, devices);
                }
                this.SyncedLoadDevices();
            }
        }

        /// <summary>
        /// Finds the device among the current boxes using Equals. A match returns that box's
        /// checked state, a device absent from the old list returns false, and an empty old list
        /// returns true.
        /// </summary>
        private bool GetPreferredCheckedState(AirBarDevice device)
        {
            if (this.deviceCheckBoxes.Count == 0) return true;
            foreach (DeviceCheckBox checkbox in this.deviceCheckBoxes)
            {
                AirBarDevice item = checkbox.Device;
                if (device.Equals(item)) return checkbox.Checked;
            }
            return false;
        }

        private void BeginShowDialog()
        {
            // Only the outermost scope disables the form, and nested scopes just count. Example:
            // the update click raises the count to 1 and a question box raises it to 2. Closing
            // the box brings it back to 1, and the form stays disabled until the update scope
            // ends.
            if (this.dialogCounter++ == 0) this.Enabled = false;
        }

        private void EndShowDialog()
        {
            if (--this.dialogCounter == 0) this.Enabled = true;
        }

        bool ShowQuestion(string text, string title)
        {
            // Button2 is No, so pressing Enter on the question declines.
            return this.ShowMessage(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        DialogResult ShowMessage(string text, string title)
        {
            return this.ShowMessage(text, title, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        DialogResult ShowMessage(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // Opening the message box inside a DialogScope disables the form, and so pauses
            // hot-plug reloads, while the box is open.
            using (new DialogScope(this))
            {
                return MessageBox.Show(this, text, title, buttons, icon, defaultButton);
            }
        }

        /// <summary>
        /// Collects devices that are not in DFU, report non-empty hardware, and have hardware the
        /// extracted binary does not contain. DFU devices and devices with empty hardware are never
        /// flagged. Returns true when no device is flagged, or when the user answers Yes to
        /// continue.
        /// </summary>
        private bool ValidateHardware(IEnumerable<AirBarDevice> devices, AirBarFirmware.IExtractedBinary binary)
        {
            List<AirBarDevice> list = new List<AirBarDevice>();
            foreach (AirBarDevice device in devices)
            {
                if (!device.IsDfu && !device.Hardware.IsEmpty && !binary.Contains(device.Hardware))
                {
                    list.Add(device);
                }
            }
            if (list.Count != 0)
            {
                StringBuilder message = new StringBuilder("There's a potential hardware incompatibility on ");
                // The wording switches between a single device and a list, and each flagged device
                // goes on its own quoted line.
                if (list.Count == 1)
                {
                    message.Append("device:");
                }
                else
                {
                    message.Append("following devices:");
                }
                foreach (AirBarDevice it in list)
                {
                    message.Append("\n \"");
                    message.Append(ToDeviceString(it));
                    message.Append("\"");
                }
                message.Append("\n\nContinue anyway?");
                return this.ShowQuestion(message.ToString(), this.Text);
            }
            return true;
        }

        /// <summary>
        /// A device counts as a downgrade when the selected firmware's version compares lower than
        /// the version the device runs. DFU devices are skipped. The same continue prompt decides
        /// the result.
        /// </summary>
        private bool ValidateVersion(IEnumerable<AirBarDevice> devices)
        {
            List<AirBarDevice> list = new List<AirBarDevice>();
            foreach (AirBarDevice device in devices)
            {
                if (!device.IsDfu && this.firmware.Current.Version.CompareTo(device.FirmwareVersion) < 0)
                {
                    list.Add(device);
                }
            }
            if (list.Count != 0)
            {
                StringBuilder message = new StringBuilder("There's a potential downgrade on ");
                if (list.Count == 1)
                {
                    message.Append("device:");
                }
                else
                {
                    message.Append("following devices:");
                }
                foreach (AirBarDevice it in list)
                {
                    message.Append("\n \"");
                    message.Append(ToDeviceString(it));
                    message.Append("\"");
                }
                message.Append("\n\nContinue anyway?");
                return this.ShowQuestion(message.ToString(), this.Text);
            }
            return true;
        }
        #endregion

        #region Private Event Listeners
        private void OnDevicesLoaded(object sender, AirBarDevice.DevicesEventArgs e)
        {
            // The flag is set for SyncedLoadDevices, whose loop checks it after each DoEvents
            // pass.
            this.devicesLoaded = true;
            this.UpdateDevices(e.Devices);
        }

        private void OnCheckedChanged(object sender, EventArgs e)
        {
            // Skipped during select all or deselect all, which call UpdateState once at the end.
            if (!this.updating) this.UpdateState();
        }

        private void OnDevicesChanged(object sender, EventArgs e)
        {
            // A disabled form means a dialog scope is open, so the reload is skipped. The update
            // and DFU paths reload synchronously once their work ends.
            if (this.Enabled) this.AsyncLoadDevices();
        }

        /// <summary>
        /// Extracts the current firmware once and collects the checked devices. The hardware check
        /// runs, and the version check runs only if it passes. The update then runs in a modal
        /// ProgressForm, followed by a synchronous reload. The binary stays alive until after the
        /// reload, and the whole sequence holds a DialogScope.
        /// </summary>
        private void OnUpdateClick(object sender, EventArgs e)
        {
            using (new DialogScope(this))
            {                
                using (AirBarFirmware.IExtractedBinary binary = this.firmware.Current.Extract())
                {
                    List<AirBarDevice> devices = new List<AirBarDevice>();
                    foreach (DeviceCheckBox checkbox in deviceCheckBoxes)
                    {
                        if (checkbox.Checked)
                        {
                            devices.Add(checkbox.Device);
                        }
                    }                    
                    if (this.ValidateHardware(devices, binary) && this.ValidateVersion(devices))
                    {
                        using (ProgressForm form = new ProgressForm(this.Width, devices, binary))
                        {
                            form.ShowDialog(this);
                        }

						this.SyncedLoadDevices();
                    }
                }                
            }
        }
                
        private void OnCurrentFirmwareChanged(object sender, EventArgs e)
        {
            // Copies the drop-down choice back into the firmware source. Building the tooltip
            // extracts the firmware again to list its hardware.
            this.firmware.Current = (AirBarFirmware)this.fileComboBox.SelectedItem;
            this.toolTip.SetToolTip(this.fileComboBox, ToFirmwareToolTip(this.firmware.Current));
        }
        
        /// <summary>
        /// Opens a dialog for a single existing file. On OK, the old FirmwarePath is disposed and a
        /// new one is built for the chosen file. UpdateFirmwareState is called directly, because
        /// building a FirmwarePath raises no change event.
        /// </summary>
        private void OnOpenFirmwareClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.DefaultExt = AirBarFirmware.DefaultExtension;                
                // Which file types the dialog offers depends on developer mode.
                dialog.Filter = AirBarFirmware.GetExtensionFilter(ApplicationArguments.DevMode);
                dialog.FilterIndex = 0;
                dialog.InitialDirectory = "";
                dialog.Multiselect = false;
                dialog.Title = "Select Firmware";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.firmware.Dispose();
                    this.firmware = new FirmwarePath(this, new EventHandler(this.OnFirmwareChanged), dialog.FileName);
                    this.UpdateFirmwareState();
                }
            }
        }
        
        private void OnEnterDfu(object sender, EventArgs e)
        {
            // The target is copied before ClearCurrentDevice can reset it. With several devices,
            // the command then acts on the device that was under the pointer when the menu opened.
            AirBarDevice device = this.currentDeviceInfo;
            this.ClearCurrentDevice();
            EnterDfu(new AirBarDevice[] { device });
        }
        
        private void OnLeaveDfu(object sender, EventArgs e)
        {
            AirBarDevice device = this.currentDeviceInfo;
            this.ClearCurrentDevice();
            LeaveDfu(new AirBarDevice[] { device });
        }

        /// <summary>
        /// Acts on every listed device that is not in DFU, whether or not its box is checked.
        /// </summary>
        private void OnAllEnterDfu(object sender, EventArgs e)
        {
            List<AirBarDevice> devices = new List<AirBarDevice>();
            foreach (DeviceCheckBox checkbox in deviceCheckBoxes)
            {
                AirBarDevice device = checkbox.Device;
                if (!device.IsDfu)
                {
                    devices.Add(device);
                }
            }
            EnterDfu(devices);
        }

        /// <summary>
        /// Acts on every listed device in DFU, whether or not its box is checked.
        /// </summary>
        private void OnAllLeaveDfu(object sender, EventArgs e)
        {
            List<AirBarDevice> devices = new List<AirBarDevice>();
            foreach (DeviceCheckBox checkbox in deviceCheckBoxes)
            {
                AirBarDevice device = checkbox.Device;                                       
                if (device.IsDfu)
                {
                    devices.Add(device);
                }
            }
            LeaveDfu(devices);
        }
        
        /// <summary>
        /// Unlike the background reload, this waits for the scan behind a modal WaitingForm and
        /// then rebuilds the list from its result. Nothing happens while another dialog has the
        /// form disabled.
        /// </summary>
        private void OnRefresh(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                using (new DialogScope(this))
                {                    
                    using (WaitingForm form = new WaitingForm(this.Width))
                    {
                        IEnumerable<AirBarDevice> devices;
                        form.StartLoadDevices(this, out devices);
                        this.UpdateDevices(devices);
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs the component check on the captured target while the WaitingForm blocks, and
        /// ignores the request while the form is disabled.
        /// </summary>
        private void OnValidateComponents(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                using (new DialogScope(this))
                {
                    AirBarDevice device = this.currentDeviceInfo;
                    this.ClearCurrentDevice();
                    using (WaitingForm dialog = new WaitingForm(this.Width))
                    {
                        dialog.StartValidateComponents(this, device);
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads OTP memory of the captured target while the WaitingForm blocks, and ignores the
        /// request while the form is disabled.
        /// </summary>
        private void OnReadOtpMemory(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                using (new DialogScope(this))
                {                    
                    AirBarDevice device = this.currentDeviceInfo;
                    this.ClearCurrentDevice();                    
                    using (WaitingForm dialog = new WaitingForm(this.Width))
                    {
                        dialog.StartReadingOtpMemory(this, device);
                    }
                }
            }
        }
                
        private void OnSelectAll(object sender, EventArgs e)
        {
            // Setting updating makes OnCheckedChanged skip its per-box UpdateState. The finally
            // block turns it off even if a handler throws.
            this.updating = true;
            try
            {
                foreach (DeviceCheckBox checkbox in this.deviceCheckBoxes)
                {
                    // Only boxes whose state actually changes are touched.
                    if (!checkbox.Checked) checkbox.Checked = true;
                }
                this.UpdateState();
            }
            finally
            {
                this.updating = false;
            }
        }
        
        private void OnDeselectAll(object sender, EventArgs e)
        {
            // Mirror of OnSelectAll. The flag suppresses per-box updates, and state is computed
            // once at the end.
            this.updating = true;
            try
            {
                foreach (DeviceCheckBox checkbox in this.deviceCheckBoxes)
                {
                    if (checkbox.Checked) checkbox.Checked = false;
                }
                this.UpdateState();
            }
            finally
            {
                this.updating = false;
            }
        }

        private void OnFirmwareChanged(object sender, EventArgs e)
        {
            // Reached through Synchronize after FirmwarePath has already reloaded the changed file
            // or folder.
            this.UpdateFirmwareState();
        }

        /// <summary>
        /// Picks the target before the menu shows. No devices gives null, and one device gives that
        /// device. With several devices, the target is the box under the mouse pointer, or null if
        /// none is.
        /// </summary>
        private void OnContextMenuOpening(object sender, CancelEventArgs e)
        {
            if (this.deviceCheckBoxes.Count == 0)
            {
                this.UpdateCurrentDevice(null);
            }
            else if (this.deviceCheckBoxes.Count == 1)
            {
                this.UpdateCurrentDevice(this.deviceCheckBoxes[0].Device);
            }
            else
            {
                bool found = false;
                // Converts the screen pointer position into checkboxPanel coordinates, which are
                // the space the box bounds are in.
                Point mouse = this.checkboxPanel.PointToClient(Cursor.Position);
                foreach (DeviceCheckBox checkbox in this.deviceCheckBoxes)
                {
                    if (checkbox.Bounds.Contains(mouse))
                    {
                        found = true;
                        this.UpdateCurrentDevice(checkbox.Device);
                    }
                }
                if (!found) this.UpdateCurrentDevice(null);
            }
        }

        private void OnContextMenuClosing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // If the menu is dismissed without a click, the target is reset. On a click,
            // ItemClicked decides instead.
            if (e.CloseReason != ToolStripDropDownCloseReason.ItemClicked)
            {
                this.ClearCurrentDevice();
            }
        }

        private void OnContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // The target is kept only for the five per-device commands, which read it. Any other
            // item clears it.
            if (!ReferenceEquals(this.enterDFUMenuItem, e.ClickedItem) &&
                !ReferenceEquals(this.leaveDFUMenuItem, e.ClickedItem) &&
                !ReferenceEquals(this.validateComponentsMenuItem, e.ClickedItem) &&
                !ReferenceEquals(this.rebootMenuItem, e.ClickedItem) &&
                !ReferenceEquals(this.readOtpMemoryMenuItem, e.ClickedItem))
            {
                this.ClearCurrentDevice();
            }
        }                              
    
        private void OnHelpClick(object sender, EventArgs e)
        {
            this.ShowMessage(ApplicationText.TroubleShooting, "Troubleshooting");
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            string copyright = "";
            foreach (object attr in Assembly.GetExecutingAssembly().GetCustomAttributes(false))
            {
                AssemblyCopyrightAttribute copyrightAttribute = attr as AssemblyCopyrightAttribute;
                if (copyrightAttribute != null)
                {
                    copyright = copyrightAttribute.Copyright;
                    break;
                }
            }
            string title = string.Format("About {0}", this.Text);
            int lineWidth = 2 * title.Length;
            if (copyright.Length < lineWidth)
            {
                copyright += new string(' ', lineWidth - copyright.Length);
            }
            string message = string.Format("Version: {0}\n{1}\n{2}", Application.ProductVersion, Application.CompanyName, copyright);
            this.ShowMessage(message, title);
        }             

        private void OnRebootClick(object sender, EventArgs e)
        {
            // Reboots the captured target behind a WaitingForm, and ignores the request while the
            // form is disabled.
            if (this.Enabled)
            {
                using (new DialogScope(this))
                {
                    AirBarDevice device = this.currentDeviceInfo;
                    this.ClearCurrentDevice();
                    using (WaitingForm form = new WaitingForm(this.Width))
                    {
                        form.StartReboot(this, device);
                    }
                }
            }
        }
         
       
        #endregion

        #region ISyncObject Members
        /// <summary>
        /// Called from worker threads. Waits until OnLoad has signalled, then queues the delegate
        /// on the UI thread, but only while the form's handle exists. Otherwise the call is
        /// dropped. Any exception from the wait or from BeginInvoke is discarded, so the calling
        /// worker thread is not interrupted.
        /// </summary>
        void ISyncObject.Synchronize(Delegate method, params object[] args)
        {
			try
			{
                this.initializedEvent.WaitOne();
                if (this.Created) this.BeginInvoke(method, args);
            }
			catch (Exception)
			{
			}
        }
        #endregion

        #region Private static methods
        /// <summary>
        /// Groups the supported hardware entries by name and joins their versions with ", ". The
        /// groups are sorted with CompareNameSize and each is written as its short name followed by
        /// its versions. Example: entries (X,1), (X,2) and (Y,1) give one line for X with "1, 2"
        /// and one for Y with "1". The extracted binary is disposed when done.
        /// </summary>
        static string ToFirmwareToolTip(AirBarFirmware firmware)
        {
            StringBuilder builder = new StringBuilder(string.Format("Firmware Version: {0}\nFile Type: {1}\nHardwares:",
                firmware.Version,
                firmware.FileType));
            using (AirBarFirmware.IExtractedBinary binary = firmware.Extract())
            {
                Dictionary<string, string> map = new Dictionary<string, string>();
                foreach (AirBarHardware hardware in binary.GetSupportedHardwares())
                {
                    string value;
                    if (map.TryGetValue(hardware.Name, out value))
                    {
                        map[hardware.Name] = string.Format("{0}, {1}", value, hardware.Version);
                    }
                    else
                    {
                        map.Add(hardware.Name, hardware.Version);
                    }
                }
                List<AirBarHardware> hardwares = new List<AirBarHardware>();
                foreach (KeyValuePair<string, string> pair in map)
                {
                    hardwares.Add(new AirBarHardware(pair.Key, pair.Value));
                }
                hardwares.Sort(AirBarHardware.CompareNameSize);
                foreach (AirBarHardware hardware in hardwares)
                {
                    builder.Append(string.Format("\n {0} - ({1})", hardware.ShortName, hardware.Version));
                }
            }
            return builder.ToString();
        }

        private static string ToDeviceString(AirBarDevice device)
        {
            // Developer mode shows the device's full text, and other modes show its short text.
            if (ApplicationArguments.DevMode)
            {
                return device.Text;
            }
            else
            {
                return device.ShortText;
            }
        }
        #endregion

        #region File System Watcher
        /// <summary>
        /// Loads firmware from a file or folder and watches it for changes. A single file is
        /// watched for deletion and renaming, and a folder also for new files. Watcher events
        /// arrive on other threads and are forwarded through ISyncObject, so the reload and the
        /// owner's callback run on the UI thread.
        /// </summary>
        sealed class FirmwarePath : IDisposable
        {
            private ISyncObject syncObject;
            private EventHandler eventHandler;            
            private FileSystemWatcher watcher;

            public FirmwarePath(ISyncObject syncObject, EventHandler eventHandler, string path)
            {
                if (string.IsNullOrEmpty(path)) path = Directory.GetCurrentDirectory();
                this.syncObject = syncObject;
                this.eventHandler = eventHandler;
                this.Path = path;                
                this.watcher = new FileSystemWatcher();
                try
                {
                    // For a file, the watcher watches its folder with the file name as filter. Any
                    // other path is watched as a folder.
                    if (File.Exists(this.Path))
                    {
                        this.watcher.Path = System.IO.Path.GetDirectoryName(this.Path);
                        this.watcher.Filter = System.IO.Path.GetFileName(this.Path);
                        this.watcher.Deleted += new FileSystemEventHandler(this.OnAsyncChanged);
                        this.watcher.Renamed += new RenamedEventHandler(this.OnAsyncChanged);
                    }
                    else
                    {
                        this.watcher.Path = this.Path;
                        this.watcher.Deleted += new FileSystemEventHandler(this.OnAsyncChanged);
                        this.watcher.Renamed += new RenamedEventHandler(this.OnAsyncChanged);
                        this.watcher.Created += new FileSystemEventHandler(this.OnAsyncChanged);
                    }
                    this.watcher.EnableRaisingEvents = true;
                }
                catch (Exception) { }
                this.Load();
            }

            public bool IsEmpty
            {
                get
                {
                    return this.All.IsEmpty;
                }
            }            
            
            public string Path
            { 
                get; 
                private set; 
            }

            public AirBarFirmware Current 
            { 
                get; 
                set; 
            }

            public AirBarFirmware.ICollection All
            {
                get; 
                private set;
            }

            /// <summary>
            /// Disposes the watcher and every loaded firmware. The constructor always creates a
            /// watcher, so the null check only guards a repeated call.
            /// </summary>
            public void Dispose()
            {
                if (this.watcher != null)
                {
                    this.watcher.Dispose();
                    foreach (AirBarFirmware firmware in this.All) firmware.Dispose();
                }
            }

            /// <summary>
            /// Runs on the UI thread. It reloads first so the owner's handler sees the new set.
            /// </summary>
            private void OnSynchedChanged(object sender, EventArgs e)
            {
                this.Load();
                if (this.eventHandler != null) this.eventHandler(this, e);
            }

            private void OnAsyncChanged(object sender, EventArgs e)
            {
                if (this.syncObject != null)
                {
                    this.syncObject.Synchronize(new EventHandler(this.OnSynchedChanged), sender, e);
                }
            }

            /// <summary>
            /// Disposes the previous set and loads again from Path. If a firmware equal to Current
            /// still exists, Current is pointed at the new instance. Otherwise Current becomes the
            /// last entry, or null when nothing loaded. Example: three files with the second
            /// selected; after the second is deleted, Current becomes the last remaining file.
            /// </summary>
            private void Load()
            {
                if (this.All != null)
                {
                    foreach (AirBarFirmware firmware in this.All) firmware.Dispose();
                }
                this.All = AirBarFirmware.Load(this.Path, ApplicationArguments.DevMode);
                if (this.Current != null)
                {
                    int index = this.All.IndexOf(this.Current);
                    if (index >= 0)
                    {
                        // Current is re-pointed because the old instance was disposed above.
                        this.Current = this.All[index];
                    }
                    else
                    {
                        if (!this.All.IsEmpty)
                        {
                            this.Current = this.All[this.All.Length - 1];
                        }
                        else
                        {
                            this.Current = null;
                        }
                    }
                }
                else if (!this.All.IsEmpty)
                {
                    this.Current = this.All[this.All.Length - 1];
                }
            }
        }
        #endregion
        
        #region Custom Device CheckBox Classes        
        /// <summary>
        /// Checkbox bound to one device. Its label is the device text, which OnTextChanged keeps in
        /// place and OnSizeChanged shortens with "..." to fit. Text and Tag are hidden behind
        /// read-only versions, and Tag always returns null.
        /// </summary>
        sealed class DeviceCheckBox : CheckBox
        {
            private string text;

            public DeviceCheckBox(AirBarDevice device)
            {
                this.DoubleBuffered = true;
                this.Device = device;
                this.text = ToDeviceString(this.Device);
                base.Text = this.text;
            }

            public AirBarDevice Device 
            { 
                get; 
                private set; 
            }
            
            public new string Text 
            { 
                get 
                { 
                    return base.Text;
                } 
            }
            
            public new object Tag 
            { 
                get 
                { 
                    return null;
                } 
            }
                        
            public string ToolTipText 
            { 
                get 
                { 
                    return this.Device.ToolTipText;
                } 
            }

            public override string ToString()
            {
                return this.Device.ToString();
            }

            /// <summary>
            /// A change to base.Text that does not match the stored label is undone, and only the
            /// stored label reaches the base handler.
            /// </summary>
            protected override void OnTextChanged(EventArgs e)
            {
                if (this.Text != this.text)
                {
                    base.Text = this.text;
                }
                else
                {
                    base.OnTextChanged(e);
                }
            }
            
            /// <summary>
            /// While the label is too wide, it estimates a cut point in proportion to the width and
            /// then adjusts one character at a time. Example: a 40-character label shown as 43
            /// characters with "..." measures 430 px in a 300 px box. The cut index is min(39,
            /// 43*300/430) = 30. If 30 characters plus "..." is still too wide, it tries 29, 28 and
            /// so on. If it fits, it grows to 31, 32 and so on until it overflows, then steps back
            /// one.
            /// </summary>
            protected override void OnSizeChanged(EventArgs e)
            {
                Size size = this.GetPreferredSize(this.Size);
                while (size.Width > this.Width)
                {
                    string original = this.text;
                    int originalLength = original.Length;
                    // Measuring with "..." already appended gives the width the proportional
                    // estimate divides by.
                    base.Text = this.text = string.Format("{0}...", original);
                    size = this.GetPreferredSize(this.Size);
                    // The cut index is capped at originalLength - 1, so at least one character is
                    // always removed.
                    int index = Math.Min(originalLength - 1, (this.text.Length * this.Width) / size.Width);
                    base.Text = this.text = string.Format("{0}...", original.Remove(index, originalLength - index));
                    size = this.GetPreferredSize(this.Size);
                    if (size.Width > this.Width)
                    {
                        while (--index >= 0)
                        {
                            base.Text = this.text = string.Format("{0}...", original.Remove(index, originalLength - index));
                            size = this.GetPreferredSize(this.Size);
                            if (size.Width <= this.Width)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        while (++index < originalLength)
                        {
                            base.Text = this.text = string.Format("{0}...", original.Remove(index, originalLength - index));
                            size = this.GetPreferredSize(this.Size);
                            if (size.Width > this.Width)
                            {
                                base.Text = this.text = string.Format("{0}...", original.Remove(index - 1, originalLength - (index - 1)));
                                break;
                            }
                        }
                    }
                }
                base.OnSizeChanged(e);
            }
        }
        #endregion

        #region Custom Show Dialog Scope
        /// <summary>
        /// Pairs BeginShowDialog with EndShowDialog. Nulling the form makes a second Dispose do
        /// nothing, so the counter is decremented only once.
        /// </summary>
        sealed class DialogScope : IDisposable
        {
            private MainForm form;

            public DialogScope(MainForm form)
            {
                this.form = form;
                this.form.BeginShowDialog();
            }

            public void Dispose()
            {
                if (form != null)
                {
                    this.form.EndShowDialog();
                    this.form = null;
                }
            }
        }
        #endregion
    }    
}
