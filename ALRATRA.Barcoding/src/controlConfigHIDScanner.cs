/*
 * Edits the vendor ID, product ID and optional serial number of the HidScanner held in Scanner.
 * Assigning Scanner copies its values into the text boxes, and each box's TextChanged handler
 * writes the edited value straight back to that scanner, so Scanner must be set before the user
 * types. Auto Detect asks the scanner to find itself, then refreshes all three boxes from its new
 * values.
 */
using System;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
	[System.ComponentModel.ToolboxItem(false)]
	public partial class controlConfigHIDScanner : UserControl
	{
		#region  Member Variables...

			HidScanner _scanner;

		#endregion

			
		#region  Properties...

			public HidScanner Scanner
			{
				get{return _scanner;}
				set
				{
					// Stored before the boxes are filled, because changing their text raises the
					// TextChanged handlers, which write back through Scanner.
					_scanner = value;

                    //if connection is not null, show properties in controls...
                    if (_scanner != null)
                    {
                        textBox_DeviceID.Text = _scanner.ProductId.ToString();
                        textBox_VendorID.Text = _scanner.VendorId.ToString();
                        textBox_SerialNumber.Text = _scanner.SerialNumber;
                    }
				}
			}

		#endregion


		#region  Constructors...

			public controlConfigHIDScanner()
			{
				InitializeComponent();
			}

		#endregion


		#region  Event Handlers...

		private void button_AutoDetect_Click(object sender, EventArgs e)
		{
            try
            {
                // Kept disabled while AutoDetect runs; the finally block re-enables it even if
                // AutoDetect throws.
                button_AutoDetect.Enabled = false;

                //read a scan to get port and data format settings...
                label_AutoDetection.Text = "Scan any barcode...";
                label_AutoDetection.Visible = true;
                
                if(Scanner.AutoDetect())

                {
                    label_AutoDetection.Text = "Auto Detection Succeeded.";

                    // Filling the boxes raises their TextChanged handlers, which store the same
                    // detected values back into the scanner.
                    textBox_DeviceID.Text = Scanner.ProductId.ToString();
                    textBox_VendorID.Text = Scanner.VendorId.ToString();
                    textBox_SerialNumber.Text = Scanner.SerialNumber;
                }

                else    
                    label_AutoDetection.Text = "Auto Detection Failed!";

            }
            finally
            {
                button_AutoDetect.Enabled = true;
            }
		}

		private void textBox_VendorID_TextChanged(object sender, EventArgs e)
		{
            if (textBox_VendorID.Text != "")
            {
                try
                {
                    // Runs on every keystroke. Text such as 12a, or a number past Int32 range,
                    // throws, shows the message and leaves VendorId unchanged, while an empty box
                    // sets it to 0.
                    Scanner.VendorId = Convert.ToInt32(textBox_VendorID.Text);
                }
                catch { MessageBox.Show("Vendor ID is not a valid integer"); }
            }

            else
            {
                Scanner.VendorId = 0;
            }
		}

		private void textBox_DeviceID_TextChanged(object sender, EventArgs e)
		{
            if (textBox_DeviceID.Text != "")
            {
                try
                {
                    Scanner.ProductId = Convert.ToInt32(textBox_DeviceID.Text);
                }
                catch { MessageBox.Show("Device ID is not a valid integer"); }
            }

            else
            {
                Scanner.ProductId = 0;
            }
		}

		#endregion

		private void textBox_SerialNumber_TextChanged(object sender, EventArgs e)
		{
            Scanner.SerialNumber = textBox_SerialNumber.Text;
		}
    }
}
