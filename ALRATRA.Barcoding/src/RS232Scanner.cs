using System;
using System.Threading;
using System.IO.Ports;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Diagnostics;
using ALRATRA.Logging;

namespace ALRATRA.Barcoding
{
	[Serializable]
	public class RS232Scanner : BarcodeScanner
	{
		#region Class Structs
		public class PortSettings
		{
			public int DataBits = 8;
			public Parity Parity = Parity.None;
			public StopBits StopBits = StopBits.One;

			public override string ToString()
			{
				string bits;
				switch (this.StopBits)
				{
					case StopBits.None: bits = "0"; break;
					case StopBits.One: bits = "1"; break;
					case StopBits.OnePointFive: bits = "1.5"; break;
					case StopBits.Two: bits = "2"; break;
					default: bits = "1"; break;
				}
				// Parity is written as its first letter, e.g. 8, Even, One gives "8,E,1", the same
				// form Parse and AvailableSettings use.
				return this.DataBits + "," + this.Parity.ToString()[0] + "," + bits;
			}

			/// <summary>
			/// Expects at least three comma-separated fields; fewer throw IndexOutOfRangeException
			/// and a non-numeric first field throws FormatException. Unknown parity or stop-bit
			/// text falls back to None and One.
			/// </summary>
			public static PortSettings Parse(string val)
			{
				string[] vals = val.Split(',');
				PortSettings ps = new PortSettings();
				ps.DataBits = Convert.ToInt32(vals[0]);
				switch (vals[1].ToUpper())
				{
					case "N": ps.Parity = Parity.None; break;
					case "E": ps.Parity = Parity.Even; break;
					case "O": ps.Parity = Parity.Odd; break;
					case "M": ps.Parity = Parity.Mark; break;
					case "S": ps.Parity = Parity.Space; break;
					default: ps.Parity = Parity.None; break;
				}
				switch (vals[2])
				{
					case "0": ps.StopBits = StopBits.None; break;
					case "1": ps.StopBits = StopBits.One; break;
					case "1.5": ps.StopBits = StopBits.OnePointFive; break;
					case "2": ps.StopBits = StopBits.Two; break;
					default: ps.StopBits = StopBits.One; break;
				}
				return ps;
			}
		}
		#endregion
		#region Events

		#endregion
		#region Constructors

		public RS232Scanner(System.Threading.SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.RS232)
		{
			this.Name = name;
			this.Parameters = parameters;
		}

		#endregion
		#region Properties

        [NonSerialized]
        private System.Threading.Timer AutoDetectTimeout;
        private bool AutoDetectionSuccessful = false;
        private bool AutoDetectionPending = false;
        private byte[] rawData = new byte[200];
        private string rawchar = "";

		public static string[] AvailablePorts { get { return SerialPort.GetPortNames(); } }
		public static string[] AvailableBaudRates { get { return new[] { "2400", "4800", "9600", "19200", "38400", "57600", "76800", "115200" }; } }
		public static string[] AvailableSettings { get { return new[] { "7,N,1", "7,E,1", "7,O,1", "7,N,2", "7,E,2", "7,O,2", "8,N,1", "8,E,1", "8,O,1" }; } }

		[System.ComponentModel.DefaultValue("COM1")]
		public string PortName { get; set; }

		[System.ComponentModel.DefaultValue(9600)]
		public int BaudRate { get; set; }

		[System.ComponentModel.DefaultValue(8)]
		public int DataBits { get; set; }

		[System.ComponentModel.DefaultValue(Parity.None)]
		public Parity Parity { get; set; }

		[System.ComponentModel.DefaultValue(StopBits.One)]
		public StopBits StopBits { get; set; }
        string prefix = ((char)0x16) + "M" + ((char)0x0D).ToString();
        string ping = ((char)0x16) + "C" + ((char)0x0D).ToString();
		#endregion
		#region Methods

		[NonSerialized] SerialPort _port = new SerialPort();
		void _ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			// Reopens the port on any reported line error; Disconnect removes the handlers first
			// so Connect does not attach them twice. A port that cannot be reopened leaves the
			// scanner disconnected (Connect has written why).
			Disconnect();
			try { Connect(); }
			catch { }
		}

        void _DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The 400 ms pause lets the rest of a scan arrive before ReadExisting, so one event
            // usually sees the whole transmission; partial reads are appended to rawchar across
            // events.
            System.Threading.Thread.Sleep(400);
            try
            {
                string strbuf = _port.ReadExisting();
                rawchar = rawchar + strbuf.TrimEnd('\0');

                if (rawchar != String.Empty)
                {
                    Data = "";
                    //the OS-5200 uses STX framing
                    if (rawchar[0] == (char)0x02)
                    {
                        //terminate the scan here on carriage return
                        if (rawchar[rawchar.Length - 1] == '\r')
                        {
                            this.Symbology = Symbology.Unknown;
                            // Drops the leading STX and the trailing carriage return, e.g.
                            // "\x02ABC\r" gives "ABC".
                            Data = rawchar.Substring(1, rawchar.Length - 2);
                            BarcodeScanned();
                            // A frame without its closing carriage return is left in rawchar and
                            // completed by the next event; after a scan rawchar is null, and
                            // appending to null yields just the new text.
                            rawchar = null;
                        }
                    }
                    //all the other devices here
                    else
                    {
                        #region Parse symbology and check for transmission completeness
                        //this is broken due to the async nature of the serial port handler.
                        //raw events can fire simultaneously during a heavy data stream.
                        try
                        {
                            this.Symbology = Symbology.Unknown;
                            Symbology[] symbologyList = (Symbology[])Enum.GetValues(typeof(Symbology));
                            foreach (Symbology curSymbology in symbologyList)
                            {
                                try
                                {
                                    string myValue = curSymbology.GetStringValue();
                                    if (myValue != null && rawchar.StartsWith(myValue))
                                    {
                                        // Strips three characters after a symbology match, so
                                        // every symbology string value is expected to be three
                                        // characters long.
                                        rawchar = rawchar.Substring(3);
                                        this.Symbology = curSymbology;
                                        break;
                                    }
                                }
                                catch (Exception ex) { Console.WriteLine(ex.Message); }
                            }

                            // When no symbology matches, the whole buffer is reported as
                            // Unknown.
                            Data = rawchar;
                            BarcodeScanned();
                            rawchar = null;
                        }
                        catch (Exception ex2) { Console.WriteLine(ex2.Message); }
                        #endregion
                    }



                }

            }
            catch (Exception ex)
            {
                Logger.LogError("Parsing Scan failed");
                Logger.LogException(ex);
            }
        }

		/// <summary>
		/// Establish a connection with the interface object and start monitor the port events
		/// </summary>
		public override void Connect()
		{
			if (!this.Connected)
			{
				try
				{
					//Clean up the port
					_port.Close();
					_port.PortName = this.PortName;
					_port.BaudRate = this.BaudRate;
					_port.DataBits = this.DataBits;
					_port.Parity = this.Parity;
					_port.StopBits = this.StopBits;

					// Connect returns early while Connected is true, and Disconnect always unhooks
					// these, so each handler stays attached at most once.
					_port.DataReceived += _DataReceived;
					_port.ErrorReceived += _ErrorReceived;

					_port.Open();
					ScannerConnected();
					// Set only after Open succeeds, so a failed open leaves the scanner marked
					// disconnected and the exception reaches the caller.
					this.Connected = true;
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// Kill the interface connection
		/// </summary>
		public override void Disconnect()
		{
			try
			{
				_port.DataReceived -= _DataReceived;
				_port.ErrorReceived -= _ErrorReceived;
				_port.Close();
				ScannerDisconnected();
				this.Connected = false;
			}
			catch { }
		}

		/// <summary>
		/// Attempt to autodetect the com port settings to communicate with our device
		/// </summary>
		/// <returns>true or false for suceeding or failing the detection procedure</returns>
		public override bool AutoDetect()
		{


			if (_port.IsOpen)
			{
				Disconnect();
			}
			// Added alongside any normal handler still attached; it is removed on both the success
			// and the failure path.
			_port.DataReceived += AutoDetect_DataRecieved;

			//Setup the autodetect control objects
			AutoDetectTimeout = new System.Threading.Timer(AutoDetect_Timeout, null, Timeout.Infinite, Timeout.Infinite); //disable it for the time being
			AutoDetectionSuccessful = false;

			//Do the auto detection
			foreach (string curBaud in AvailableBaudRates)
			{
				foreach (string curSettings in AvailableSettings)
				{

					try
					{
						//Wait for the port to finish writing
						while (this.AutoDetectionPending) Application.DoEvents();

						//Setup to communicate
						_port.Close();
						_port.PortName = this.PortName;
						_port.BaudRate = Convert.ToInt32(curBaud);
						_port.WriteTimeout = 100;

						//Parse parameters
						PortSettings parms = PortSettings.Parse(curSettings);
						_port.DataBits = parms.DataBits;
						_port.Parity = parms.Parity;
						_port.StopBits = parms.StopBits;

						//Open the port and send a HEART BEAT
						_port.Open();
                        // Set once the port is open, so the wait below lasts until the reply is read
                        // or, for a device that never answers, roughly 100 ms until AutoDetect_Timeout.
                        AutoDetectionPending = true;
                        AutoDetectTimeout.Change(100, 100);
                        _port.Write(prefix + "232?.");
          
					}
					catch { continue; }
					//Wait for the timeout or completion of this operation
					while (this.AutoDetectionPending && !this.AutoDetectionSuccessful)
					{
                        
                        Application.DoEvents();
					}

					if (AutoDetectionSuccessful)
					{
						// Copies the working settings back into the properties, so Connect reopens
						// with them and Parameters reports them.
						_port.Close();
						this.PortName = _port.PortName;
						this.BaudRate = _port.BaudRate;
						this.DataBits = _port.DataBits;
						this.Parity = _port.Parity;
						this.StopBits = _port.StopBits;

						Connect();
						if (Debugger.IsAttached) MessageBox.Show("Auto Detection Successful.\nPort: " + _port.PortName +
						 "\nBaud: " + _port.BaudRate +
						 "\nData Bits: " + _port.DataBits +
						 "\nParity: " + _port.Parity +
						 "\nStop Bits: " + _port.StopBits + "\n");
						_port.DataReceived -= AutoDetect_DataRecieved;
						AutoDetectTimeout.Change(Timeout.Infinite, Timeout.Infinite);
						return true;
					}

				}
			}



			if (Debugger.IsAttached) MessageBox.Show("[DEBUG] Auto Detection Failed");
			this.Disconnect();
			AutoDetectionSuccessful = false;
			_port.DataReceived -= AutoDetect_DataRecieved;
			return false;
		}

		/// <summary>
		/// Just disable the timer
		/// </summary>
		/// <param name="sender"></param>
		void AutoDetect_Timeout(object sender)
		{
			AutoDetectTimeout.Change(Timeout.Infinite, Timeout.Infinite);
			AutoDetectionPending = false;
		}

		/// <summary>
		/// Verify the data received from the device to see if we've found the right settings
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void AutoDetect_DataRecieved(object sender, SerialDataReceivedEventArgs e)
		{
            
            // Holds the detection loop in its wait while the reply is read, and stops the timeout
            // so it cannot end the wait early.
            AutoDetectionPending = true;
			AutoDetectTimeout.Change(Timeout.Infinite, Timeout.Infinite);
			string rawData = "";
            try
            {

                // Gives the device 500 ms to finish its reply before reading.
                System.Threading.Thread.Sleep(500);

                rawData = _port.ReadExisting();
            }
            catch { }
            
                // Any reply containing "BAD" counts as a device responding at these settings.
                if (rawData.Contains("BAD"))
                {
                    string[] tmp = rawData.Split((char)0x06);
                    AutoDetectionSuccessful = true;

                }
                AutoDetectionPending = false;

		}

		/// <summary>
		/// This procedure initializes the reader for use after deserialization, since this instance has a constructor
		/// NOTE:  This must exists for all reader implementations
		/// </summary>
		/// <param name="sc">StreamingContext (passed by the formatter)</param>
		[OnDeserialized]
		protected void AfterDeserialize(StreamingContext sc)
		{
            // The port field is not serialized, so a deserialized instance needs a new port before
            // Connect or AutoDetect can use it.
            _port = new SerialPort();

		}

		/// <summary>
		/// Just make the object a little easier to work with in debug
		/// </summary>
		/// <returns>object information</returns>
		public override string ToString()
		{
			string val = "";
			val += Name + ",";
			val += ID + ",";
			return val;
		}
		#endregion

		public override string Parameters
		{
			// Produces names rather than letters, e.g. "COM1,9600,8,None,One", which the setter
			// reads back with case-insensitive Enum.Parse.
			get { return this.PortName + "," + this.BaudRate + "," + this.DataBits + "," + this.Parity + "," + this.StopBits; }
			set
			{
				if (value == null) return;
                string[] vals = value.Split(',');
				// Each field below falls back to its own default when missing or unparsable, so a
				// short string such as "COM3" still sets every property.
				if (vals.Length == 0) return;
				//#1 Serial Port
				try { this.PortName = vals[0]; }
				catch { this.PortName = "COM1"; }

				//#2 Baud Rate
				try { this.BaudRate = Convert.ToInt32(vals[1]); }
				catch { this.BaudRate = 9600; }

				//#3 Data Bits
				try { this.DataBits = Convert.ToInt32(vals[2]); }
				catch { this.DataBits = 8; }

				//#4 Parity
				try { this.Parity = (Parity)Enum.Parse(typeof(Parity), vals[3], true); }
				catch { this.Parity = Parity.None; }

				//#5 Stop Bits
				try { this.StopBits = (StopBits)Enum.Parse(typeof(StopBits), vals[4], true); }
				catch { this.StopBits = StopBits.One; }
			}
		}
	}
}
