using System;

namespace ALRATRA.Barcoding
{
	partial class controlConfigHIDScanner
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBox_VendorID = new System.Windows.Forms.TextBox();
            this.textBox_DeviceID = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label_AutoDetection = new System.Windows.Forms.Label();
            this.button_AutoDetect = new System.Windows.Forms.Button();
            this.textBox_SerialNumber = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Vendor ID";
            // 
            // textBox_VendorID
            // 
            this.textBox_VendorID.Location = new System.Drawing.Point(14, 24);
            this.textBox_VendorID.Name = "textBox_VendorID";
            this.textBox_VendorID.Size = new System.Drawing.Size(100, 20);
            this.textBox_VendorID.TabIndex = 1;
            this.textBox_VendorID.TextChanged += new System.EventHandler(this.textBox_VendorID_TextChanged);
            // 
            // textBox_DeviceID
            // 
            this.textBox_DeviceID.Location = new System.Drawing.Point(14, 65);
            this.textBox_DeviceID.Name = "textBox_DeviceID";
            this.textBox_DeviceID.Size = new System.Drawing.Size(100, 20);
            this.textBox_DeviceID.TabIndex = 3;
            this.textBox_DeviceID.TextChanged += new System.EventHandler(this.textBox_DeviceID_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(11, 49);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(55, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Device ID";
            // 
            // label_AutoDetection
            // 
            this.label_AutoDetection.Location = new System.Drawing.Point(153, 50);
            this.label_AutoDetection.Name = "label_AutoDetection";
            this.label_AutoDetection.Size = new System.Drawing.Size(189, 19);
            this.label_AutoDetection.TabIndex = 13;
            this.label_AutoDetection.Text = "AutoDetection Succeeded";
            this.label_AutoDetection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label_AutoDetection.Visible = false;
            // 
            // button_AutoDetect
            // 
            this.button_AutoDetect.Location = new System.Drawing.Point(156, 24);
            this.button_AutoDetect.Name = "button_AutoDetect";
            this.button_AutoDetect.Size = new System.Drawing.Size(86, 23);
            this.button_AutoDetect.TabIndex = 12;
            this.button_AutoDetect.Text = "Auto Detect";
            this.button_AutoDetect.UseVisualStyleBackColor = true;
            this.button_AutoDetect.Click += new System.EventHandler(this.button_AutoDetect_Click);
            // 
            // textBox_SerialNumber
            // 
            this.textBox_SerialNumber.Location = new System.Drawing.Point(14, 106);
            this.textBox_SerialNumber.Name = "textBox_SerialNumber";
            this.textBox_SerialNumber.Size = new System.Drawing.Size(100, 20);
            this.textBox_SerialNumber.TabIndex = 15;
            this.textBox_SerialNumber.TextChanged += new System.EventHandler(this.textBox_SerialNumber_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(11, 90);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(119, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Serial Number (optional)";
            // 
            // controlConfigHIDScanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBox_SerialNumber);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label_AutoDetection);
            this.Controls.Add(this.button_AutoDetect);
            this.Controls.Add(this.textBox_DeviceID);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox_VendorID);
            this.Controls.Add(this.label1);
            this.Name = "controlConfigHIDScanner";
            this.Size = new System.Drawing.Size(360, 150);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox_VendorID;
		private System.Windows.Forms.TextBox textBox_DeviceID;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label_AutoDetection;
		private System.Windows.Forms.Button button_AutoDetect;
		private System.Windows.Forms.TextBox textBox_SerialNumber;
		private System.Windows.Forms.Label label3;
	}
}
