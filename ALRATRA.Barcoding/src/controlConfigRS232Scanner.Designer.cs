using System;

namespace ALRATRA.Barcoding
{
	partial class controlConfigRS232Scanner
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
            this.comboBox_ComPort = new System.Windows.Forms.ComboBox();
            this.comboBox_BaudRate = new System.Windows.Forms.ComboBox();
            this.comboBox_Settings = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.button_AutoDetect = new System.Windows.Forms.Button();
            this.label_AutoDetection = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // comboBox_ComPort
            // 
            this.comboBox_ComPort.FormattingEnabled = true;
            this.comboBox_ComPort.Location = new System.Drawing.Point(12, 25);
            this.comboBox_ComPort.Name = "comboBox_ComPort";
            this.comboBox_ComPort.Size = new System.Drawing.Size(121, 21);
            this.comboBox_ComPort.TabIndex = 0;
            this.comboBox_ComPort.SelectedIndexChanged += new System.EventHandler(this.comboBox_ComPort_SelectedIndexChanged);
            // 
            // comboBox_BaudRate
            // 
            this.comboBox_BaudRate.FormattingEnabled = true;
            this.comboBox_BaudRate.Location = new System.Drawing.Point(13, 67);
            this.comboBox_BaudRate.Name = "comboBox_BaudRate";
            this.comboBox_BaudRate.Size = new System.Drawing.Size(121, 21);
            this.comboBox_BaudRate.TabIndex = 1;
            this.comboBox_BaudRate.SelectedIndexChanged += new System.EventHandler(this.comboBox_BaudRate_SelectedIndexChanged);
            // 
            // comboBox_Settings
            // 
            this.comboBox_Settings.FormattingEnabled = true;
            this.comboBox_Settings.Location = new System.Drawing.Point(14, 116);
            this.comboBox_Settings.Name = "comboBox_Settings";
            this.comboBox_Settings.Size = new System.Drawing.Size(121, 21);
            this.comboBox_Settings.TabIndex = 2;
            this.comboBox_Settings.SelectedIndexChanged += new System.EventHandler(this.comboBox_Settings_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "COM Port";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 51);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(58, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Baud Rate";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(10, 100);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(124, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "DataBits, Parity, StopBits";
            // 
            // button_AutoDetect
            // 
            this.button_AutoDetect.Location = new System.Drawing.Point(156, 23);
            this.button_AutoDetect.Name = "button_AutoDetect";
            this.button_AutoDetect.Size = new System.Drawing.Size(86, 23);
            this.button_AutoDetect.TabIndex = 10;
            this.button_AutoDetect.Text = "Auto Detect";
            this.button_AutoDetect.UseVisualStyleBackColor = true;
            this.button_AutoDetect.Click += new System.EventHandler(this.button_AutoDetect_Click);
            // 
            // label_AutoDetection
            // 
            this.label_AutoDetection.Location = new System.Drawing.Point(153, 48);
            this.label_AutoDetection.Name = "label_AutoDetection";
            this.label_AutoDetection.Size = new System.Drawing.Size(189, 19);
            this.label_AutoDetection.TabIndex = 11;
            this.label_AutoDetection.Text = "AutoDetection Succeeded";
            this.label_AutoDetection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label_AutoDetection.Visible = false;
            // 
            // controlConfigRS232Scanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.label_AutoDetection);
            this.Controls.Add(this.button_AutoDetect);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBox_Settings);
            this.Controls.Add(this.comboBox_BaudRate);
            this.Controls.Add(this.comboBox_ComPort);
            this.Name = "controlConfigRS232Scanner";
            this.Size = new System.Drawing.Size(360, 150);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.ComboBox comboBox_ComPort;
		private System.Windows.Forms.ComboBox comboBox_BaudRate;
		private System.Windows.Forms.ComboBox comboBox_Settings;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button button_AutoDetect;
		private System.Windows.Forms.Label label_AutoDetection;
		
	}
}
