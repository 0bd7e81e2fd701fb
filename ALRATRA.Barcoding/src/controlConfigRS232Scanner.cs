/*
 * Edits the port name, baud rate and combined data bits, parity and stop bits of the RS232Scanner
 * held in Scanner. The constructor fills the three combo boxes from RS232Scanner's available
 * lists. Assigning Scanner shows its current values, and each combo's SelectedIndexChanged handler
 * writes the chosen value back to the scanner. Auto Detect asks the scanner to find its own
 * settings, then selects the matching baud rate and settings entries.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
	[System.ComponentModel.ToolboxItem(false)]
	public partial class controlConfigRS232Scanner : UserControl
	{
		#region  Member Variables...

			RS232Scanner _scanner;

		#endregion

			
		#region  Properties...

			public RS232Scanner Scanner
			{
				get{return _scanner;}
				set
				{
					// Assigned before the combo boxes are filled, since changing their text can
					// raise the SelectedIndexChanged handlers that write through Scanner.
					_scanner = value;

                    //if connection is not null, show properties in controls...
                    if (_scanner != null)
                    {
                        comboBox_ComPort.Text = _scanner.PortName;
                        comboBox_BaudRate.Text = _scanner.BaudRate.ToString();

                        // Data bits, parity and stop bits are packed into one PortSettings so that
                        // its ToString gives the same text the settings combo lists; the settings
                        // handler turns that text back with PortSettings.Parse.
                        RS232Scanner.PortSettings portSettings = new RS232Scanner.PortSettings();
                        portSettings.DataBits = _scanner.DataBits;
                        portSettings.Parity = _scanner.Parity;
                        portSettings.StopBits = _scanner.StopBits;
                        comboBox_Settings.Text =  portSettings.ToString();
                    }
				}
			}

		#endregion


		#region  Constructors...

			public controlConfigRS232Scanner()
			{
				InitializeComponent();

                //initialize items...
                comboBox_ComPort.Items.AddRange(RS232Scanner.AvailablePorts);
                comboBox_BaudRate.Items.AddRange(RS232Scanner.AvailableBaudRates);
                comboBox_Settings.Items.AddRange(RS232Scanner.AvailableSettings);
			}

		#endregion


		#region  Event Handlers...

		private void button_AutoDetect_Click(object sender, EventArgs e)
		{
            try
            {
                // Kept disabled for the whole AutoDetect call; the finally block re-enables it
                // even if AutoDetect throws.
                button_AutoDetect.Enabled = false;

                //read a scan to get port and data format settings...
                label_AutoDetection.Text = "Auto detection in progress.";
                label_AutoDetection.Visible = true;
                
                if(Scanner.AutoDetect())
                {
                    label_AutoDetection.Text = "Auto Detection Succeeded.";

                    comboBox_BaudRate.SelectedItem =  Scanner.BaudRate.ToString();

                    RS232Scanner.PortSettings portSettings = new RS232Scanner.PortSettings();
                    portSettings.DataBits = Scanner.DataBits;
                    portSettings.Parity = Scanner.Parity;
                    portSettings.StopBits = Scanner.StopBits;
                    comboBox_Settings.SelectedItem = portSettings.ToString();
                }

                else    
                    label_AutoDetection.Text = "Auto Detection Failed!";

            }
            finally
            {
                button_AutoDetect.Enabled = true;
            }
		}

		private void comboBox_BaudRate_SelectedIndexChanged(object sender, EventArgs e)
		{
            //hide notification message...
            label_AutoDetection.Visible = false;

            try
            {
                // For example, the entry 9600 gives a BaudRate of 9600; text that is not an
                // integer throws, and then only the message is shown.
                Scanner.BaudRate = Convert.ToInt32(comboBox_BaudRate.Text);
            }
            catch{MessageBox.Show("Baud Rate is not a valid selection.");}
		}

		private void comboBox_Settings_SelectedIndexChanged(object sender, EventArgs e)
		{
            //hide notification message...
            label_AutoDetection.Visible = false;
         
            try
            {
                // If Parse or one of the setters throws, any values already assigned stay on the
                // scanner and the message is shown.
                RS232Scanner.PortSettings portSettings = RS232Scanner.PortSettings.Parse( comboBox_Settings.Text);
                Scanner.DataBits = portSettings.DataBits;
                Scanner.Parity = portSettings.Parity;
                Scanner.StopBits = portSettings.StopBits;
            }
            catch { MessageBox.Show("Port Settings invalid."); }
		}

		private void comboBox_ComPort_SelectedIndexChanged(object sender, EventArgs e)
		{
            try
            {
                // Takes the combo text, so a typed port name is passed on as well as a listed one;
                // an exception from the setter is reported in a message.
                Scanner.PortName = comboBox_ComPort.Text;
            }
            catch{MessageBox.Show("Com Port not valid.");}		
		}
		#endregion
	}
}
