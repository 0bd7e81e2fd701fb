using System;
using System.Drawing;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
	[System.ComponentModel.ToolboxItem(false)]
	public partial class controlConfigKeyboardWedgeScanner : UserControl
	{
		#region  Member Variables...

			KeyboardWedgeScanner _scanner;

            /// <summary>
            /// Key codes, as strings, of the first and last keys typed during an auto detect scan.
            /// </summary>
            string AutoScanStart = "";
            string AutoScanEnd = "";
            int AutoScanCharCount = 0;

        #endregion

			
		#region  Properties...

			public KeyboardWedgeScanner Scanner
			{
				get{return _scanner;}
				set
				{
					_scanner = value;

                    //if connection is not null, show properties in controls...
                    if (_scanner != null)
                    {
                        // Assigning Text raises the TextChanged handlers, which write the same
                        // strings back into the scanner.
                        textBox_STX.Text = _scanner.StartOfTextChar;
                        textBox_ETX.Text = _scanner.EndOfTextChar;
                    }
				}
			}

		#endregion


		#region  Constructors...

			public controlConfigKeyboardWedgeScanner()
			{
				InitializeComponent();
			}

		#endregion


		#region  Event Handlers...

		private void textBox_STX_TextChanged(object sender, EventArgs e)
		{
            try
            {
					// Any exception from the property setter is reported as an invalid integer.
					Scanner.StartOfTextChar = textBox_STX.Text;
            }
            catch { MessageBox.Show("Prefix Value is not a valid integer"); }
		}

		private void textBox_ETX_TextChanged(object sender, EventArgs e)
		{
            try
            {
					Scanner.EndOfTextChar = textBox_ETX.Text;
            }
            catch { MessageBox.Show("Suffix Value is not a valid integer"); }
		}

		#endregion

		private void button_AutoDetect_Click(object sender, EventArgs e)
		{
            try
            {
                //generate a barcode to scan...
                Font font = new Font("Keith Dimmock's 3 of 9 Barcode", 128);
                SizeF size;
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics measure = Graphics.FromImage(probe))
                    size = measure.MeasureString("*ALRATRA*", font);
                Bitmap bitmap = new Bitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
                Graphics gr = Graphics.FromImage(bitmap);
                gr.Clear(Color.White);
                // The asterisks are the start and stop characters of a 3 of 9 barcode and are not
                // typed by the scanner, so a good scan yields ALRATRA, the text ValidateAutoScan
                // checks for.
                gr.DrawString("*ALRATRA*", font, Brushes.Black, new PointF(0, 0));
                gr.Flush();
                gr.Dispose();

                //display message to user...
                label_AutoDetection.Text = "Scan the barcode to detect barcode scanner settings.";
                label_AutoDetection.Visible = true;

                //display barcode to scan...
                pictureBox_AutoScanBarcode.Image = bitmap;
                pictureBox_AutoScanBarcode.Visible = true;

                //display hidden text box and give it the focus...
                textBox_AutoScan.Text = "";
                textBox_AutoScan.Visible = true;
                // Focus must be in this box so the scanner's keystrokes reach
                // textBox_AutoScan_KeyDown.
                textBox_AutoScan.Focus();

                //initialize values...
                AutoScanStart = "";
                AutoScanCharCount = 0;
            }
            finally
            {
            }
		}

        //track first and last characters...
		private void textBox_AutoScan_KeyDown(object sender, KeyEventArgs e)
		{
            //get first character typed...
            if (AutoScanStart == "")
            {
                // KeyValue is the numeric key code, so key A is stored as "65", matching the
                // integer prefix and suffix fields.
                AutoScanStart = e.KeyValue.ToString();
                e.Handled = true;   //prevent first character from being displayed in the textbox...
                e.SuppressKeyPress = true;
            }

            //keep getting last character typed...
            AutoScanEnd = e.KeyValue.ToString();

            //reset/restart timer...wait for barcode to complete typing...
            timer_AutoScanTimeout.Stop();
            // Stop then Start restarts the 2000 ms interval, so the tick fires only after 2
            // seconds with no keys, once the scan has finished.
            timer_AutoScanTimeout.Start();

            //track number of characters in barcode...
            AutoScanCharCount++;
		}

        //final check...
		private void timer_AutoScanTimeout_Tick(object sender, EventArgs e)
		{
            // Stopped first so validation runs once per scan rather than every 2 seconds.
            timer_AutoScanTimeout.Stop();
            ValidateAutoScan();
		}

        /// <summary>
        /// The comparison ignores case; prefix and suffix are kept only on a match.
        /// </summary>
        private void ValidateAutoScan()
        {
            //did they scan something else, besides the test barcode?...
            if (textBox_AutoScan.Text.ToUpper() != "ALRATRA")
            {
                label_AutoDetection.Text = "Auto Detection Failed!";
            }

            //looks like they scanned the test barcode...
            else
            {
                label_AutoDetection.Text = "Auto Detection Succeeded.";
                Scanner.StartOfTextChar = AutoScanStart;
                Scanner.EndOfTextChar = AutoScanEnd; 
                // Setting Text also fires the TextChanged handlers, which assign the same values
                // to the scanner again.
                textBox_STX.Text = Scanner.StartOfTextChar;
                textBox_ETX.Text = Scanner.EndOfTextChar;
            }

            //hide stuff that was visible just for the auto scan...
            textBox_AutoScan.Visible = false;
            pictureBox_AutoScanBarcode.Visible = false;
        }	
    }
}
