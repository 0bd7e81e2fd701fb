/*
 * Settings panel, hidden from the designer toolbox, that lets the user pick a Bluetooth device in
 * the InTheHand selection dialog. The chosen address is stored in the Parameters of the Bluetooth
 * object assigned to Scanner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace ALRATRA.Barcoding
{
    [System.ComponentModel.ToolboxItem(false)]
    public class controlConfigBluetoothScanner : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// The host supplies this object; the control never creates one itself.
        /// </summary>
        private Bluetooth _scanner;
        private System.Windows.Forms.Button button_AutoDetect;
        private System.Windows.Forms.Label label_AutoDetection;
		
		public Bluetooth Scanner
		{
			get
			{
				return _scanner;
			}
			set
			{
				_scanner=value;
			}
		}

        private System.ComponentModel.IContainer components = null;
		
		public controlConfigBluetoothScanner()
        {
			InitializeComponent();

		}

		/// <summary>
		/// Scanner must be assigned before this button is clicked. Cancelling the dialog leaves
		/// Parameters as it was; choosing OK replaces it with the device address text.
		/// </summary>
		private void button_AutoDetect_Click(object sender, EventArgs e)
		{
            using (InTheHand.Windows.Forms.SelectBluetoothDeviceDialog dialog = new InTheHand.Windows.Forms.SelectBluetoothDeviceDialog())
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    Scanner.Parameters = dialog.SelectedDevice.DeviceAddress.ToString();
                }
            }
		}



        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.button_AutoDetect = new System.Windows.Forms.Button();
            this.label_AutoDetection = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // button_AutoDetect
            // 
            this.button_AutoDetect.Location = new System.Drawing.Point(156, 23);
            this.button_AutoDetect.Name = "button_AutoDetect";
            this.button_AutoDetect.Size = new System.Drawing.Size(86, 23);
            this.button_AutoDetect.TabIndex = 10;
            this.button_AutoDetect.Text = "Select Device";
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
            // controlConfigBluetoothScanner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.label_AutoDetection);
            this.Controls.Add(this.button_AutoDetect);
            this.Name = "controlConfigBluetoothScanner";
            this.Size = new System.Drawing.Size(360, 150);
            this.ResumeLayout(false);
        }
    }
}
