using System;

namespace ALRATRA.Barcoding
{
	partial class controlConfigKeyboardWedgeScanner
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
            this.components = new System.ComponentModel.Container();
            this.label_AutoDetection = new System.Windows.Forms.Label();
            this.button_AutoDetect = new System.Windows.Forms.Button();
            this.textBox_ETX = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox_STX = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox_AutoScanBarcode = new System.Windows.Forms.PictureBox();
            this.textBox_AutoScan = new System.Windows.Forms.TextBox();
            this.timer_AutoScanTimeout = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_AutoScanBarcode)).BeginInit();
            this.SuspendLayout();
            // 
            // label_AutoDetection
            // 
            this.label_AutoDetection.Location = new System.Drawing.Point(153, 48);
            this.label_AutoDetection.Name = "label_AutoDetection";
            this.label_AutoDetection.Size = new System.Drawing.Size(189, 19);
            this.label_AutoDetection.TabIndex = 19;
            this.label_AutoDetection.Text = "AutoDetection Succeeded";
            this.label_AutoDetection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label_AutoDetection.Visible = false;
            // 
            // button_AutoDetect
            // 
            this.button_AutoDetect.Location = new System.Drawing.Point(156, 22);
            this.button_AutoDetect.Name = "button_AutoDetect";
            this.button_AutoDetect.Size = new System.Drawing.Size(86, 23);
            this.button_AutoDetect.TabIndex = 18;
            this.button_AutoDetect.Text = "Auto Detect";
            this.button_AutoDetect.UseVisualStyleBackColor = true;
            this.button_AutoDetect.Click += new System.EventHandler(this.button_AutoDetect_Click);
            // 
            // textBox_ETX
            // 
            this.textBox_ETX.Location = new System.Drawing.Point(16, 80);
            this.textBox_ETX.Name = "textBox_ETX";
            this.textBox_ETX.Size = new System.Drawing.Size(100, 20);
            this.textBox_ETX.TabIndex = 17;
            this.textBox_ETX.TextChanged += new System.EventHandler(this.textBox_ETX_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(11, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(105, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Suffix Value (Integer)";
            // 
            // textBox_STX
            // 
            this.textBox_STX.Location = new System.Drawing.Point(16, 24);
            this.textBox_STX.Name = "textBox_STX";
            this.textBox_STX.Size = new System.Drawing.Size(100, 20);
            this.textBox_STX.TabIndex = 15;
            this.textBox_STX.TextChanged += new System.EventHandler(this.textBox_STX_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(105, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = "Prefix Value (Integer)";
            // 
            // pictureBox_AutoScanBarcode
            // 
            this.pictureBox_AutoScanBarcode.Location = new System.Drawing.Point(156, 70);
            this.pictureBox_AutoScanBarcode.Name = "pictureBox_AutoScanBarcode";
            this.pictureBox_AutoScanBarcode.Size = new System.Drawing.Size(200, 50);
            this.pictureBox_AutoScanBarcode.TabIndex = 20;
            this.pictureBox_AutoScanBarcode.TabStop = false;
            this.pictureBox_AutoScanBarcode.Visible = false;
            // 
            // textBox_AutoScan
            // 
            this.textBox_AutoScan.Location = new System.Drawing.Point(156, 126);
            this.textBox_AutoScan.Name = "textBox_AutoScan";
            this.textBox_AutoScan.Size = new System.Drawing.Size(200, 20);
            this.textBox_AutoScan.TabIndex = 21;
            this.textBox_AutoScan.Visible = false;
            this.textBox_AutoScan.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_AutoScan_KeyDown);
            // 
            // timer_AutoScanTimeout
            // 
            this.timer_AutoScanTimeout.Interval = 2000;
            this.timer_AutoScanTimeout.Tick += new System.EventHandler(this.timer_AutoScanTimeout_Tick);
            // 
            // controlConfigKeyboardWedgeScanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBox_AutoScan);
            this.Controls.Add(this.pictureBox_AutoScanBarcode);
            this.Controls.Add(this.label_AutoDetection);
            this.Controls.Add(this.button_AutoDetect);
            this.Controls.Add(this.textBox_ETX);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox_STX);
            this.Controls.Add(this.label1);
            this.Name = "controlConfigKeyboardWedgeScanner";
            this.Size = new System.Drawing.Size(360, 150);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_AutoScanBarcode)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label_AutoDetection;
		private System.Windows.Forms.Button button_AutoDetect;
		private System.Windows.Forms.TextBox textBox_ETX;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox_STX;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.PictureBox pictureBox_AutoScanBarcode;
		private System.Windows.Forms.TextBox textBox_AutoScan;
		private System.Windows.Forms.Timer timer_AutoScanTimeout;
		
	}
}
