using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace UpdateFirmware
{
    partial class WaitingForm : Form
    {
        private IContainer components;
        private ProgressBar progressBar;
        private Label label;
        private Button otpButton;
        private Panel panel;
        private Label incompatibleLabel;
        private Button helpButton;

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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(WaitingForm));
            progressBar = new ProgressBar();
            label = new Label();
            otpButton = new Button();
            panel = new Panel();
            incompatibleLabel = new Label();
            helpButton = new Button();
            panel.SuspendLayout();
            SuspendLayout();
            progressBar.Location = new Point(2, 27);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(443, 23);
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.TabIndex = 0;
            label.AutoSize = true;
            label.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label.Location = new Point(0, 0);
            label.Name = "label";
            label.Size = new Size(414, 17);
            label.TabIndex = 1;
            label.Text = resources.GetString("label.Text");
            otpButton.Image = UpdateFirmware.Properties.Resources.Folder;
            otpButton.ImageAlign = ContentAlignment.MiddleLeft;
            otpButton.Location = new Point(2, 8);
            otpButton.Name = "otpButton";
            otpButton.Size = new Size(126, 23);
            otpButton.TabIndex = 2;
            otpButton.Text = "   OTP Memory...";
            otpButton.UseVisualStyleBackColor = true;
            otpButton.Click += new EventHandler(OnOtpClick);
            panel.Controls.Add(incompatibleLabel);
            panel.Controls.Add(progressBar);
            panel.Controls.Add(label);
            panel.Dock = DockStyle.Bottom;
            panel.Location = new Point(0, 357);
            panel.Name = "panel";
            panel.Size = new Size(464, 73);
            panel.TabIndex = 3;
            incompatibleLabel.AutoSize = true;
            incompatibleLabel.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            incompatibleLabel.ForeColor = Color.Red;
            incompatibleLabel.Location = new Point(0, 53);
            incompatibleLabel.Name = "incompatibleLabel";
            incompatibleLabel.Size = new Size(117, 17);
            incompatibleLabel.TabIndex = 2;
            incompatibleLabel.Text = "<Incompatible>";
            helpButton.Image = UpdateFirmware.Properties.Resources.information;
            helpButton.ImageAlign = ContentAlignment.MiddleLeft;
            helpButton.Location = new Point(334, 8);
            helpButton.Name = "helpButton";
            helpButton.Size = new Size(75, 23);
            helpButton.TabIndex = 4;
            helpButton.Text = "   Help...";
            helpButton.UseVisualStyleBackColor = true;
            helpButton.Click += new EventHandler(OnHelpClick);
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(464, 430);
            ControlBox = false;
            Controls.Add(helpButton);
            Controls.Add(otpButton);
            Controls.Add(panel);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WaitingForm";
            StartPosition = FormStartPosition.Manual;
            panel.ResumeLayout(false);
            panel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
