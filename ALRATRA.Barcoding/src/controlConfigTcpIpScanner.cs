/*
 * Edits the IP address and port of the IPScanner held in Scanner. Assigning Scanner fills both
 * text boxes. The boxes write back only in their Validating handlers, when focus leaves them, not
 * on each keystroke. Auto Detect lets the scanner find its own address and port, then refreshes
 * both boxes.
 */
using System;
using System.Windows.Forms;
using System.Net;

namespace ALRATRA.Barcoding
{
	[System.ComponentModel.ToolboxItem(false)]
	public partial class controlConfigTcpIpScanner : UserControl
	{
		#region  Member Variables...

			IPScanner _scanner;

		#endregion

			
		#region  Properties...

			public IPScanner Scanner
			{
				get{return _scanner;}
				set
				{
					_scanner = value;

                    //if connection is not null, show properties in controls...
                    if (_scanner != null)
                    {
                        textBox_Address.Text = _scanner.Address;
                        textBox_Port.Text = _scanner.Port.ToString();
                    }
				}
			}

		#endregion


		#region  Constructors...

			public controlConfigTcpIpScanner()
			{
				InitializeComponent();
			}

		#endregion


		#region  Event Handlers...

		private void button_AutoDetect_Click(object sender, EventArgs e)
		{
            try
            {
                button_AutoDetect.Enabled = false;

                //read a scan to get port and data format settings...
                label_AutoDetection.Text = "Auto detection in progress.";
                label_AutoDetection.Visible = true;
                
                if(Scanner.AutoDetect())
                {
                    label_AutoDetection.Text = "Auto Detection Succeeded.";
                    textBox_Address.Text = Scanner.Address.ToString();
                    textBox_Port.Text = Scanner.Port.ToString();
                }

                else    
                    label_AutoDetection.Text = "Auto Detection Failed!";

            }
            finally
            {
                button_AutoDetect.Enabled = true;
            }
		}


		#endregion

		private void textBox_Address_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//validate textbox value on textbox "leaving" event...
            IPAddress ipAddress;
            if (IPAddress.TryParse(textBox_Address.Text, out ipAddress))
            {
                _scanner.Address = textBox_Address.Text;
            }
            else 
            {
                MessageBox.Show("IP Address is not valid.");
                // Cancelling keeps focus in the box until a valid address is entered.
                e.Cancel = true;
            }
		}

		private void textBox_Port_Validating(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// On a non-integer such as 80a the message is shown, but Cancel stays false, so
				// focus may leave and Port keeps its old value.
				Scanner.Port = Convert.ToInt32(textBox_Port.Text);
			}
			catch{MessageBox.Show("Port must be a valid integer.");e.Cancel=false;}
		}
    }
}
