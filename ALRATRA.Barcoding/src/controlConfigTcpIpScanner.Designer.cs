using System;

namespace ALRATRA.Barcoding
{
	partial class controlConfigTcpIpScanner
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
            this.label2 = new System.Windows.Forms.Label();
            this.button_AutoDetect = new System.Windows.Forms.Button();
            this.label_AutoDetection = new System.Windows.Forms.Label();
            this.textBox_Address = new System.Windows.Forms.TextBox();
            this.textBox_Port = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(8, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "IP Address";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 51);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(26, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Port";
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
            // textBox_Address
            // 
            this.textBox_Address.Location = new System.Drawing.Point(12, 27);
            this.textBox_Address.Name = "textBox_Address";
            this.textBox_Address.Size = new System.Drawing.Size(122, 20);
            this.textBox_Address.TabIndex = 12;
            this.textBox_Address.Validating += new System.ComponentModel.CancelEventHandler(this.textBox_Address_Validating);
            // 
            // textBox_Port
            // 
            this.textBox_Port.Location = new System.Drawing.Point(11, 67);
            this.textBox_Port.Name = "textBox_Port";
            this.textBox_Port.Size = new System.Drawing.Size(122, 20);
            this.textBox_Port.TabIndex = 13;
            this.textBox_Port.Validating += new System.ComponentModel.CancelEventHandler(this.textBox_Port_Validating);
            // 
            // controlConfigTcpIpScanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.textBox_Port);
            this.Controls.Add(this.textBox_Address);
            this.Controls.Add(this.label_AutoDetection);
            this.Controls.Add(this.button_AutoDetect);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "controlConfigTcpIpScanner";
            this.Size = new System.Drawing.Size(360, 150);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button button_AutoDetect;
		private System.Windows.Forms.Label label_AutoDetection;
		private System.Windows.Forms.TextBox textBox_Address;
		private System.Windows.Forms.TextBox textBox_Port;
    }
}
