/*
 * Modal dialog for choosing a video capture device and one of its formats. The constructor creates
 * a VideoCaptureDevice, copies the checkbox state into BasicMode, lists the devices and selects
 * the first one. That selection fires the device handler, which calls SelectDevice, fills the
 * format list and selects its first entry, which in turn applies the format to the device. Choices
 * are therefore applied while the dialog is open, and the buttons only set DialogResult for
 * ShowSelectionDialog to read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarriTor.Devices
{
    class VideoCaptureDeviceSelectionForm : Form
    {
	    VideoCaptureDevice captureDevice;
        List<VideoCaptureDeviceInformation> captureDevices;
        List<VideoCaptureDeviceFormat> deviceFormats;

        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox formatComboBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox deviceComboBox;
        private System.Windows.Forms.CheckBox basicModeCheckBox;
        private System.ComponentModel.Container components;

        public VideoCaptureDeviceSelectionForm()
        {
            bool constructed = false;
            try
            {
                InitializeComponent();
                this.captureDevice = new VideoCaptureDevice();
                // BasicMode is set before Devices is read, so the device list is queried with the
                // checkbox's initial state, which is checked by default.
                this.captureDevice.BasicMode = this.basicModeCheckBox.Checked;
                this.captureDevices = this.captureDevice.Devices;

                foreach (VideoCaptureDeviceInformation info in this.captureDevices)
                {
                    this.deviceComboBox.Items.Add(info);
                }

                if (this.captureDevices.Count > 0)
                {
                    // Setting the index fires deviceComboBox_SelectedIndexChanged, which selects
                    // the device and its first format during construction. With no devices,
                    // nothing is selected and the format list stays empty.
                    this.deviceComboBox.SelectedIndex = 0;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    // On a failed construction, only the base form's disposal runs before the
                    // exception propagates.
                    base.Dispose(true);
                }
            }
        }
        public VideoCaptureDevice GetSelectedDevice()
        {
            return this.captureDevice;
        }

        private void DisposeComponents()
        {
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        /// <summary>
        /// Widens the drop-down to fit its longest item and never narrows it. Example:
        /// DropDownWidth 525, items measuring 300 and 610, and a 17-pixel scroll bar because the
        /// items exceed MaxDropDownItems: the width becomes 627.
        /// </summary>
        private void AdjustWidthComboBox_DropDown(object sender, EventArgs e)
        {
            ComboBox senderComboBox = (ComboBox)sender;
            int width = senderComboBox.DropDownWidth;
            Graphics g = senderComboBox.CreateGraphics();
            Font font = senderComboBox.Font;
            int vertScrollBarWidth = (senderComboBox.Items.Count > senderComboBox.MaxDropDownItems) ? SystemInformation.VerticalScrollBarWidth : 0;
            
            int newWidth;

            foreach (object item in senderComboBox.Items)
            {
                string s = item.ToString();

                newWidth = (int)g.MeasureString(s, font).Width + vertScrollBarWidth;

                if (width >= newWidth)
                {
                    newWidth = width;
                }

                width = newWidth;
            }
            g.Dispose();

            senderComboBox.DropDownWidth = width;
        }

        /// <summary>
        /// Checked is set to true before the CheckedChanged handler is attached, so no handler runs
        /// while captureDevice is still unset.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.panel1 = new System.Windows.Forms.Panel();
            this.basicModeCheckBox = new System.Windows.Forms.CheckBox();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.formatComboBox = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.deviceComboBox = new System.Windows.Forms.ComboBox();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Location = new System.Drawing.Point(13, 13);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(602, 248);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.panel1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(594, 222);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Video Capture Device";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.basicModeCheckBox);
            this.panel1.Controls.Add(this.button2);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.formatComboBox);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.deviceComboBox);
            this.panel1.Location = new System.Drawing.Point(6, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(585, 213);
            this.panel1.TabIndex = 0;
            // 
            // basicModeCheckBox
            // 
            this.basicModeCheckBox.AutoSize = true;
            this.basicModeCheckBox.Checked = true;
            this.basicModeCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.basicModeCheckBox.Location = new System.Drawing.Point(7, 189);
            this.basicModeCheckBox.Name = "basicModeCheckBox";
            this.basicModeCheckBox.Size = new System.Drawing.Size(166, 17);
            this.basicModeCheckBox.TabIndex = 6;
            this.basicModeCheckBox.Text = "Only show compatible formats";
            this.basicModeCheckBox.UseVisualStyleBackColor = true;
            this.basicModeCheckBox.CheckedChanged += new System.EventHandler(this.basicModeCheckBox_CheckedChanged);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(507, 183);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 5;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(426, 183);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 4;
            this.button1.Text = "Select";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(7, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(81, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Device Formats";
            // 
            // formatComboBox
            // 
            this.formatComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.formatComboBox.FormattingEnabled = true;
            this.formatComboBox.Location = new System.Drawing.Point(4, 92);
            this.formatComboBox.Name = "formatComboBox";
            this.formatComboBox.Size = new System.Drawing.Size(524, 21);
            this.formatComboBox.TabIndex = 2;
            this.formatComboBox.SelectedIndexChanged += new System.EventHandler(this.formatComboBox_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(4, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(86, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Capture Devices";
            // 
            // deviceComboBox
            // 
            this.deviceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.deviceComboBox.FormattingEnabled = true;
            this.deviceComboBox.Location = new System.Drawing.Point(3, 36);
            this.deviceComboBox.Name = "deviceComboBox";
            this.deviceComboBox.Size = new System.Drawing.Size(525, 21);
            this.deviceComboBox.TabIndex = 0;
            this.deviceComboBox.DropDown += new System.EventHandler(this.deviceComboBox_DropDown);
            this.deviceComboBox.SelectedIndexChanged += new System.EventHandler(this.deviceComboBox_SelectedIndexChanged);
            // 
            // VideoCaptureDeviceSelectionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(627, 273);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "VideoCaptureDeviceSelectionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select Video Capture Device";
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            this.DialogResult = DialogResult.OK;
        }

        private void deviceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            formatComboBox.Items.Clear();
            // SelectDevice may return null, in which case the format list is left empty and no
            // format is applied.
            List<VideoCaptureDeviceFormat> formats = this.captureDevice.SelectDevice((VideoCaptureDeviceInformation)this.deviceComboBox.SelectedItem);
            this.deviceFormats = formats;

            if (formats != null)
            {
                foreach (VideoCaptureDeviceFormat format in formats)
                {
                    this.formatComboBox.Items.Add(format);
                }
                if (this.deviceFormats.Count > 0)
                {
                    // Selecting the first format fires formatComboBox_SelectedIndexChanged, which
                    // applies it to the device.
                    this.formatComboBox.SelectedIndex = 0;
                }
            }

        }

        private void button2_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void basicModeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.captureDevice.BasicMode = this.basicModeCheckBox.Checked;

            // Re-runs device selection so the format list is rebuilt with the new BasicMode in
            // effect.
            this.deviceComboBox_SelectedIndexChanged(this, e);
        }

        private void formatComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when no format is selected, for example after the list has been
            // cleared, and then nothing is applied.
            if (this.formatComboBox.SelectedItem != null)
            {
                this.captureDevice.SelectCaptureDeviceFormat((VideoCaptureDeviceFormat)this.formatComboBox.SelectedItem);
            }
        }

        private void deviceComboBox_DropDown(object sender, EventArgs e)
        {
            this.AdjustWidthComboBox_DropDown(sender, e);
        }

        [HandleProcessCorruptedStateExceptions] protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the components container is disposed here; captureDevice is released by
            // ShowSelectionDialog or by the caller who receives it.
            if (disposing)
            {
                try
                {
                    this.DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }

        }
    }
}
