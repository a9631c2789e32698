using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace UpdateFirmware
{
    partial class MainForm : Form
    {
    
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;
        private Label label2;
        private Button updateButton;
        private Panel bottomPanel;
        private Panel panel2;
        private Label noFileLabel;
        private Button openButton;
        private ToolTip toolTip;
        private ComboBox fileComboBox;
        private Panel headerPanel;
        private GroupBox firmwareGroupBox;
        private Label fileLabel;
        private Panel devicesPanel;
        private GroupBox devicesGroupBox;
        private Panel checkboxPanel;
        private Label selectLabel;
        private Label noDeviceLabel;
        private Label label3;
        private Button helpButton;
        private ToolStripMenuItem enterDFUMenuItem;
        private ToolStripMenuItem leaveDFUMenuItem;
        private ToolStripSeparator separator1MenuItem;
        private ToolStripMenuItem allEnterDfuMenuItem;
        private ToolStripMenuItem allLeaveDfuMenuItem;
        private ToolStripSeparator separator2MenuItem;
        private ToolStripMenuItem validateComponentsMenuItem;
        private ToolStripMenuItem readOtpMemoryMenuItem;
        private ToolStripSeparator separator3MenuItem;
        private ToolStripMenuItem refreshMenuItem;
        private ToolStripSeparator separator4MenuItem;
        private ToolStripMenuItem selectAllMenuItem;
        private ToolStripMenuItem deselectAllMenuItem;
        private ToolStripSeparator separator5MenuItem;
        private ToolStripMenuItem openMenuItem;
        private ToolStripSeparator separator6MenuItem;
        private ToolStripMenuItem updateMenuItem;
        private ToolStripSeparator separator7MenuItem;
        private ToolStripMenuItem helpMenuItem;
        private ToolStripMenuItem aboutMenuItem;
        private ContextMenuStrip contextMenu;
        private ToolStripSeparator separator8MenuItem;
        private ToolStripMenuItem rebootMenuItem;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            label2 = new Label();
            bottomPanel = new Panel();
            panel2 = new Panel();
            helpButton = new Button();
            updateButton = new Button();
            noFileLabel = new Label();
            toolTip = new ToolTip(components);
            fileComboBox = new ComboBox();
            headerPanel = new Panel();
            devicesPanel = new Panel();
            devicesGroupBox = new GroupBox();
            noDeviceLabel = new Label();
            checkboxPanel = new Panel();
            selectLabel = new Label();
            label3 = new Label();
            firmwareGroupBox = new GroupBox();
            openButton = new Button();
            fileLabel = new Label();
            separator1MenuItem = new ToolStripSeparator();
            separator2MenuItem = new ToolStripSeparator();
            separator3MenuItem = new ToolStripSeparator();
            separator4MenuItem = new ToolStripSeparator();
            separator5MenuItem = new ToolStripSeparator();
            separator6MenuItem = new ToolStripSeparator();
            separator7MenuItem = new ToolStripSeparator();
            contextMenu = new ContextMenuStrip(components);
            enterDFUMenuItem = new ToolStripMenuItem();
            leaveDFUMenuItem = new ToolStripMenuItem();
            allEnterDfuMenuItem = new ToolStripMenuItem();
            allLeaveDfuMenuItem = new ToolStripMenuItem();
            rebootMenuItem = new ToolStripMenuItem();
            validateComponentsMenuItem = new ToolStripMenuItem();
            readOtpMemoryMenuItem = new ToolStripMenuItem();
            refreshMenuItem = new ToolStripMenuItem();
            selectAllMenuItem = new ToolStripMenuItem();
            deselectAllMenuItem = new ToolStripMenuItem();
            openMenuItem = new ToolStripMenuItem();
            updateMenuItem = new ToolStripMenuItem();
            helpMenuItem = new ToolStripMenuItem();
            separator8MenuItem = new ToolStripSeparator();
            aboutMenuItem = new ToolStripMenuItem();
            bottomPanel.SuspendLayout();
            panel2.SuspendLayout();
            headerPanel.SuspendLayout();
            devicesPanel.SuspendLayout();
            devicesGroupBox.SuspendLayout();
            firmwareGroupBox.SuspendLayout();
            contextMenu.SuspendLayout();
            SuspendLayout();
            label2.AutoSize = true;
            label2.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label2.Location = new Point(6, 24);
            label2.Name = "label2";
            label2.Size = new Size(34, 17);
            label2.TabIndex = 0;
            label2.Text = "File:";
            bottomPanel.Controls.Add(panel2);
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.Location = new Point(0, 409);
            bottomPanel.Name = "bottomPanel";
            bottomPanel.Size = new Size(444, 33);
            bottomPanel.TabIndex = 0;
            panel2.Controls.Add(helpButton);
            panel2.Controls.Add(updateButton);
            panel2.Dock = DockStyle.Right;
            panel2.Location = new Point(280, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(164, 33);
            panel2.TabIndex = 0;
            helpButton.Image = UpdateFirmware.Properties.Resources.information;
            helpButton.ImageAlign = ContentAlignment.MiddleLeft;
            helpButton.Location = new Point(0, 3);
            helpButton.Name = "helpButton";
            helpButton.Size = new Size(75, 23);
            helpButton.TabIndex = 0;
            helpButton.Text = "   Help...";
            helpButton.UseVisualStyleBackColor = true;
            helpButton.Click += new EventHandler(OnHelpClick);
            updateButton.Image = UpdateFirmware.Properties.Resources.HexFile;
            updateButton.ImageAlign = ContentAlignment.MiddleLeft;
            updateButton.Location = new Point(81, 3);
            updateButton.Name = "updateButton";
            updateButton.Size = new Size(75, 23);
            updateButton.TabIndex = 1;
            updateButton.Text = "   Update";
            updateButton.UseVisualStyleBackColor = true;
            updateButton.Click += new EventHandler(OnUpdateClick);
            noFileLabel.AutoSize = true;
            noFileLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            noFileLabel.ForeColor = Color.Red;
            noFileLabel.Location = new Point(51, 24);
            noFileLabel.Name = "noFileLabel";
            noFileLabel.Size = new Size(93, 17);
            noFileLabel.TabIndex = 7;
            noFileLabel.Text = "<Missing file>";
            fileComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            fileComboBox.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            fileComboBox.FormattingEnabled = true;
            fileComboBox.Location = new Point(54, 23);
            fileComboBox.Name = "fileComboBox";
            fileComboBox.Size = new Size(335, 21);
            fileComboBox.TabIndex = 0;
            fileComboBox.SelectedIndexChanged += new EventHandler(OnCurrentFirmwareChanged);
            headerPanel.Controls.Add(devicesPanel);
            headerPanel.Controls.Add(firmwareGroupBox);
            headerPanel.Dock = DockStyle.Fill;
            headerPanel.Location = new Point(0, 0);
            headerPanel.Name = "headerPanel";
            headerPanel.Padding = new Padding(7);
            headerPanel.Size = new Size(444, 409);
            headerPanel.TabIndex = 1;
            devicesPanel.Controls.Add(devicesGroupBox);
            devicesPanel.Dock = DockStyle.Fill;
            devicesPanel.Location = new Point(7, 62);
            devicesPanel.Name = "devicesPanel";
            devicesPanel.Padding = new Padding(0, 7, 0, 0);
            devicesPanel.Size = new Size(430, 340);
            devicesPanel.TabIndex = 2;
            devicesGroupBox.Controls.Add(noDeviceLabel);
            devicesGroupBox.Controls.Add(checkboxPanel);
            devicesGroupBox.Controls.Add(selectLabel);
            devicesGroupBox.Controls.Add(label3);
            devicesGroupBox.Dock = DockStyle.Fill;
            devicesGroupBox.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            devicesGroupBox.Location = new Point(0, 7);
            devicesGroupBox.Name = "devicesGroupBox";
            devicesGroupBox.Size = new Size(430, 333);
            devicesGroupBox.TabIndex = 2;
            devicesGroupBox.TabStop = false;
            devicesGroupBox.Text = "Device";
            noDeviceLabel.AutoSize = true;
            noDeviceLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            noDeviceLabel.ForeColor = Color.Red;
            noDeviceLabel.Location = new Point(180, 25);
            noDeviceLabel.Margin = new Padding(4, 0, 4, 0);
            noDeviceLabel.Name = "noDeviceLabel";
            noDeviceLabel.Size = new Size(127, 17);
            noDeviceLabel.TabIndex = 4;
            noDeviceLabel.Text = "<No device found>";
            noDeviceLabel.Visible = false;
            checkboxPanel.Dock = DockStyle.Bottom;
            checkboxPanel.Location = new Point(3, 46);
            checkboxPanel.Name = "checkboxPanel";
            checkboxPanel.Size = new Size(424, 284);
            checkboxPanel.TabIndex = 15;
            selectLabel.AutoSize = true;
            selectLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            selectLabel.Location = new Point(7, 25);
            selectLabel.Margin = new Padding(4, 0, 4, 0);
            selectLabel.Name = "selectLabel";
            selectLabel.Size = new Size(177, 17);
            selectLabel.TabIndex = 1;
            selectLabel.Text = "Select device(s) to update:";
            label3.AutoSize = true;
            label3.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label3.Location = new Point(81, 48);
            label3.Name = "label3";
            label3.Size = new Size(0, 17);
            label3.TabIndex = 13;
            firmwareGroupBox.Controls.Add(openButton);
            firmwareGroupBox.Controls.Add(fileLabel);
            firmwareGroupBox.Controls.Add(label2);
            firmwareGroupBox.Controls.Add(fileComboBox);
            firmwareGroupBox.Controls.Add(noFileLabel);
            firmwareGroupBox.Dock = DockStyle.Top;
            firmwareGroupBox.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            firmwareGroupBox.Location = new Point(7, 7);
            firmwareGroupBox.Name = "firmwareGroupBox";
            firmwareGroupBox.Size = new Size(430, 55);
            firmwareGroupBox.TabIndex = 0;
            firmwareGroupBox.TabStop = false;
            firmwareGroupBox.Text = "Firmware";
            openButton.Image = UpdateFirmware.Properties.Resources.Open;
            openButton.Location = new Point(395, 22);
            openButton.Name = "openButton";
            openButton.Size = new Size(28, 23);
            openButton.TabIndex = 1;
            openButton.UseVisualStyleBackColor = true;
            openButton.Click += new EventHandler(OnOpenFirmwareClick);
            fileLabel.AutoSize = true;
            fileLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            fileLabel.Location = new Point(51, 24);
            fileLabel.Name = "fileLabel";
            fileLabel.Size = new Size(0, 17);
            fileLabel.TabIndex = 13;
            separator1MenuItem.Name = "separator1MenuItem";
            separator1MenuItem.Size = new Size(244, 6);
            separator2MenuItem.Name = "separator2MenuItem";
            separator2MenuItem.Size = new Size(244, 6);
            separator3MenuItem.Name = "separator3MenuItem";
            separator3MenuItem.Size = new Size(244, 6);
            separator4MenuItem.Name = "separator4MenuItem";
            separator4MenuItem.Size = new Size(244, 6);
            separator5MenuItem.Name = "separator5MenuItem";
            separator5MenuItem.Size = new Size(244, 6);
            separator6MenuItem.Name = "separator6MenuItem";
            separator6MenuItem.Size = new Size(244, 6);
            separator7MenuItem.Name = "separator7MenuItem";
            separator7MenuItem.Size = new Size(244, 6);
            contextMenu.Items.AddRange(new ToolStripItem[] {
            enterDFUMenuItem,
            leaveDFUMenuItem,
            separator1MenuItem,
            allEnterDfuMenuItem,
            allLeaveDfuMenuItem,
            separator2MenuItem,
            validateComponentsMenuItem,
            rebootMenuItem,
            readOtpMemoryMenuItem,
            separator3MenuItem,
            refreshMenuItem,
            separator4MenuItem,
            selectAllMenuItem,
            deselectAllMenuItem,
            separator5MenuItem,
            openMenuItem,
            separator6MenuItem,
            updateMenuItem,
            separator7MenuItem,
            helpMenuItem,
            separator8MenuItem,
            aboutMenuItem});
            contextMenu.Name = "contextMenuStrip1";
            contextMenu.Size = new Size(248, 382);
            contextMenu.Closing += new ToolStripDropDownClosingEventHandler(OnContextMenuClosing);
            contextMenu.Opening += new System.ComponentModel.CancelEventHandler(OnContextMenuOpening);
            contextMenu.ItemClicked += new ToolStripItemClickedEventHandler(OnContextMenuItemClicked);
            enterDFUMenuItem.Image = UpdateFirmware.Properties.Resources.Next;
            enterDFUMenuItem.Name = "enterDFUMenuItem";
            enterDFUMenuItem.ShortcutKeys = Keys.E | Keys.Control;
            enterDFUMenuItem.Size = new Size(247, 22);
            enterDFUMenuItem.Text = "&Enter DFU";
            enterDFUMenuItem.Click += new EventHandler(OnEnterDfu);
            leaveDFUMenuItem.Image = UpdateFirmware.Properties.Resources.Previous;
            leaveDFUMenuItem.Name = "leaveDFUMenuItem";
            leaveDFUMenuItem.ShortcutKeys = Keys.L | Keys.Control;
            leaveDFUMenuItem.Size = new Size(247, 22);
            leaveDFUMenuItem.Text = "&Leave DFU";
            leaveDFUMenuItem.Click += new EventHandler(OnLeaveDfu);
            allEnterDfuMenuItem.Image = UpdateFirmware.Properties.Resources.Next;
            allEnterDfuMenuItem.Name = "allEnterDfuMenuItem";
            allEnterDfuMenuItem.ShortcutKeys = Keys.E | Keys.Shift | Keys.Control;
            allEnterDfuMenuItem.Size = new Size(247, 22);
            allEnterDfuMenuItem.Text = "All Enter DFU";
            allEnterDfuMenuItem.Click += new EventHandler(OnAllEnterDfu);
            allLeaveDfuMenuItem.Image = UpdateFirmware.Properties.Resources.Previous;
            allLeaveDfuMenuItem.Name = "allLeaveDfuMenuItem";
            allLeaveDfuMenuItem.ShortcutKeys = Keys.L | Keys.Shift | Keys.Control;
            allLeaveDfuMenuItem.Size = new Size(247, 22);
            allLeaveDfuMenuItem.Text = "All Leave DFU";
            allLeaveDfuMenuItem.Click += new EventHandler(OnAllLeaveDfu);
            rebootMenuItem.Image = UpdateFirmware.Properties.Resources.Reset;
            rebootMenuItem.Name = "rebootMenuItem";
            rebootMenuItem.ShortcutKeys = Keys.B | Keys.Shift | Keys.Control;
            rebootMenuItem.Size = new Size(247, 22);
            rebootMenuItem.Text = "Reboot";
            rebootMenuItem.Click += new EventHandler(OnRebootClick);
            validateComponentsMenuItem.Image = UpdateFirmware.Properties.Resources.ASIC;
            validateComponentsMenuItem.Name = "validateComponentsMenuItem";
            validateComponentsMenuItem.ShortcutKeys = Keys.T | Keys.Control;
            validateComponentsMenuItem.Size = new Size(247, 22);
            validateComponentsMenuItem.Text = "Validate Components";
            validateComponentsMenuItem.Click += new EventHandler(OnValidateComponents);
            readOtpMemoryMenuItem.Image = UpdateFirmware.Properties.Resources.Properties;
            readOtpMemoryMenuItem.Name = "readOtpMemoryMenuItem";
            readOtpMemoryMenuItem.ShortcutKeys = Keys.R | Keys.Shift | Keys.Control;
            readOtpMemoryMenuItem.Size = new Size(247, 22);
            readOtpMemoryMenuItem.Text = "Read OTP Memory";
            readOtpMemoryMenuItem.Click += new EventHandler(OnReadOtpMemory);
            refreshMenuItem.Image = UpdateFirmware.Properties.Resources.Refresh;
            refreshMenuItem.Name = "refreshMenuItem";
            refreshMenuItem.ShortcutKeys = Keys.F5;
            refreshMenuItem.Size = new Size(247, 22);
            refreshMenuItem.Text = "&Refresh";
            refreshMenuItem.Click += new EventHandler(OnRefresh);
            selectAllMenuItem.Image = UpdateFirmware.Properties.Resources.Checked;
            selectAllMenuItem.Name = "selectAllMenuItem";
            selectAllMenuItem.ShortcutKeys = Keys.A | Keys.Control;
            selectAllMenuItem.Size = new Size(247, 22);
            selectAllMenuItem.Text = "&Select All";
            selectAllMenuItem.Click += new EventHandler(OnSelectAll);
            deselectAllMenuItem.Image = UpdateFirmware.Properties.Resources.Unchecked;
            deselectAllMenuItem.Name = "deselectAllMenuItem";
            deselectAllMenuItem.ShortcutKeys = Keys.D | Keys.Control;
            deselectAllMenuItem.Size = new Size(247, 22);
            deselectAllMenuItem.Text = "&Deselect All";
            deselectAllMenuItem.Click += new EventHandler(OnDeselectAll);
            openMenuItem.Image = UpdateFirmware.Properties.Resources.Open;
            openMenuItem.Name = "openMenuItem";
            openMenuItem.ShortcutKeys = Keys.O | Keys.Control;
            openMenuItem.Size = new Size(247, 22);
            openMenuItem.Text = "Select &New Firmware...";
            openMenuItem.Click += new EventHandler(OnOpenFirmwareClick);
            updateMenuItem.Image = UpdateFirmware.Properties.Resources.HexFile;
            updateMenuItem.Name = "updateMenuItem";
            updateMenuItem.ShortcutKeys = Keys.U | Keys.Control;
            updateMenuItem.Size = new Size(247, 22);
            updateMenuItem.Text = "&Update Firmware";
            updateMenuItem.Click += new EventHandler(OnUpdateClick);
            helpMenuItem.Image = UpdateFirmware.Properties.Resources.information;
            helpMenuItem.Name = "helpMenuItem";
            helpMenuItem.ShortcutKeys = Keys.F1;
            helpMenuItem.Size = new Size(247, 22);
            helpMenuItem.Text = "&Help...";
            helpMenuItem.Click += new EventHandler(OnHelpClick);
            separator8MenuItem.Name = "separator8MenuItem";
            separator8MenuItem.Size = new Size(244, 6);
            aboutMenuItem.Image = UpdateFirmware.Properties.Resources.Aldatro;
            aboutMenuItem.Name = "aboutMenuItem";
            aboutMenuItem.Size = new Size(247, 22);
            aboutMenuItem.Text = "About...";
            aboutMenuItem.Click += new EventHandler(OnAboutClick);
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(444, 442);
            ContextMenuStrip = contextMenu;
            Controls.Add(headerPanel);
            Controls.Add(bottomPanel);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Update Firmware";
            bottomPanel.ResumeLayout(false);
            panel2.ResumeLayout(false);
            headerPanel.ResumeLayout(false);
            devicesPanel.ResumeLayout(false);
            devicesGroupBox.ResumeLayout(false);
            devicesGroupBox.PerformLayout();
            firmwareGroupBox.ResumeLayout(false);
            firmwareGroupBox.PerformLayout();
            contextMenu.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
