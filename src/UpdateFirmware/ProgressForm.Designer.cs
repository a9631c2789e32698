using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace UpdateFirmware
{
    partial class ProgressForm : Form
    {
        private IContainer components;
        private ProgressBar progressBar;
        private Label label;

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
            progressBar = new ProgressBar();
            label = new Label();
            SuspendLayout();
            progressBar.Location = new Point(2, 27);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(443, 23);
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.TabIndex = 0;
            label.AutoEllipsis = true;
            label.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label.Location = new Point(0, 0);
            label.Name = "label";
            label.Size = new Size(445, 17);
            label.TabIndex = 1;
            label.Text = "Updating  - please wait ...";
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(447, 53);
            ControlBox = false;
            Controls.Add(progressBar);
            Controls.Add(label);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ProgressForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Updating Firmware";
            ResumeLayout(false);
        }

        #endregion
    }
}
