/*
 * Reads barcodes from a scanner over a Bluetooth serial-port-profile link whose address comes from
 * Parameters. Connect opens a client stream and starts an asynchronous read. Its callback,
 * DataAvailable, starts the next read after each chunk, so reading runs as a chain of callbacks.
 * Chunks are appended to rawchar until a carriage return or line feed arrives; then any symbology
 * prefix is stripped, Data is set and BarcodeScanned is raised. A failed connect schedules a retry
 * through AutoReconnectMethod 30 seconds later while AutoReconnect is set, and each failed retry
 * schedules the next.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using ALRATRA.Windows.Forms;
using System.Xml.Serialization;
using ALRATRA.Logging;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
    [Serializable]
    public class Bluetooth : BarcodeScanner
    {
        SerialPort _port = new SerialPort();
        /// <summary>
        /// Service class passed to the Bluetooth endpoint when connecting: the serial port profile's.
        /// </summary>
        Guid _serviceClass = InTheHand.Net.Bluetooth.BluetoothService.SerialPort;
        [NonSerialized]
        private System.IO.Stream stream;

        /// <summary>
        /// Set once the symbology prefix of the scan in progress has been matched and stripped, so
        /// later chunks of the same scan neither search again nor reset Symbology; cleared when a
        /// scan is dispatched.
        /// </summary>
        bool symbologyFound = false;
        /// <summary>
        /// Receive buffer for every read; it is zeroed after each chunk, so decoding the whole
        /// buffer and trimming trailing NUL characters leaves only the bytes of the latest read.
        /// </summary>
        byte[] rawData = new byte[9999];
        string _address;
        string prefix = ((char)0x16).ToString() + 'M' + ((char)0x0d);
        string ping = ((char)0x16).ToString() + 'C' + ((char)0x0d);
        private IAsyncResult AsyncResult;

        [NonSerialized]
        private System.Timers.Timer AutoDetectTimeout;
        /// <summary>
        /// Text of the scan in progress, built up across chunks; after dispatch it is set to null,
        /// which the next += treats as an empty string.
        /// </summary>
        string rawchar = "";
        bool AutoDetectionSuccessful = false;
        bool AutoDetectionPending = false;
        private System.Threading.Timer AutoReconnectTimer;
        private bool _autoreconnect = true;
        [System.ComponentModel.Bindable(true, System.ComponentModel.BindingDirection.OneWay)]
        public bool AutoReconnect
        {
            set { _autoreconnect = value; }
            get { return _autoreconnect; }
        }

        /// <summary>
        /// Timer callback and callback for the read helpers; it only calls Connect, which returns
        /// at once while Connected is true.
        /// </summary>
        private void AutoReconnectMethod(Object Sender)
        {
            if (AutoReconnect)
            {
                Connect();
            }
        }

        /// <summary>
        /// Read callback. The finally block always re-arms BeginRead, so reading continues after a
        /// bad chunk. A closed or failed connection ends the loop: the scanner is disconnected and,
        /// with AutoReconnect set, connected again.
        /// </summary>
        private void DataAvailable(IAsyncResult result)
        {
            // Returning before the try block means the finally below does not start another read,
            // so a zero count ends the chain here.
            int count = EndRead(stream, result, AutoReconnectMethod);
            if (count == 0)
                return;

            try
            {
                // The received bytes are written back to the device on the same stream before
                // being decoded.
                stream.Write(rawData, 0, count);
                char[] d = System.Text.Encoding.UTF8.GetString(rawData).ToCharArray();
                rawchar += new string(d).TrimEnd('\0');
                stream.Flush();
                Array.Clear(rawData, 0, rawData.Length);

                if (rawchar != string.Empty)
                {
                    Data = "";
                    if (!symbologyFound) { Symbology = Symbology.Unknown; }
                    // A scan framed by character 0x02 at the start and a carriage return at the
                    // end is taken whole: 0x02, A, B, C, carriage return gives Data "ABC", and
                    // because the text ends in a carriage return it is dispatched below.
                    if ((rawchar[0] == 0x02) && (rawchar[rawchar.Length - 1] == 0x0d))
                    {
                        this.Symbology = Symbology.Unknown;
                        Data = rawchar.Substring(1, rawchar.Length - 2);
                    }
                    else
                    {
                        try
                        {
                            if (!symbologyFound)
                            {
                                // Each Symbology value's string attribute is tried as a prefix;
                                // the first match has three characters removed and fixes Symbology
                                // for the rest of the scan, and values whose attribute lookup
                                // throws are skipped.
                                foreach (Symbology s in Enum.GetValues(typeof(Symbology)))
                                {
                                    try
                                    {
                                        string t = StringValueAttribute.GetStringValue(s);
                                        if (rawchar.StartsWith(t))
                                        {
                                            rawchar = rawchar.Substring(3);
                                            this.Symbology = s;
                                            symbologyFound = true;
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            // Data follows the text received so far, so a partial scan shows in
                            // Data before its line end arrives.
                            Data = rawchar;
                        }
                        catch
                        {

                        }
                    }
                    // Only a carriage return or line feed ends a scan; without one the text is
                    // kept and the next chunk is appended to it.
                    if ((rawchar.EndsWith("\r")) || (rawchar.EndsWith("\n")))
                    {
                        Data = Data.TrimEnd('\r', '\n');
                        BarcodeScanned();
                        symbologyFound = false;
                        rawchar = null;
                    }
                }
            }
            finally
            {
                AsyncResult = BeginRead(stream, rawData, DataAvailable, AutoReconnectMethod);
            }
        }

        /// <summary>
        /// Recovers from a serial error by a full disconnect followed by a new connect.
        /// </summary>
        private void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Disconnect();
            Connect();
        }


        /// <summary>
        /// Parses serial-port data the same way as DataAvailable; the 250 ms pause lets more of a
        /// scan reach the port before ReadExisting, and a scan still split across calls is joined
        /// through rawchar.
        /// </summary>
        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Thread.Sleep(250);
            string d = _port.ReadExisting();
            rawchar += d.TrimEnd('\0');
            if (rawchar != string.Empty)
            {
                Data = "";
                if (!symbologyFound) { Symbology = Symbology.Unknown; }
                if ((rawchar[0] == 0x02) && (rawchar[rawchar.Length - 1] == 0x0d))
                {
                    this.Symbology = Symbology.Unknown;
                    Data = rawchar.Substring(1, rawchar.Length - 2);
                }
                else
                {
                    try
                    {
                        if (!symbologyFound)
                        {
                            foreach (Symbology s in Enum.GetValues(typeof(Symbology)))
                            {
                                try
                                {
                                    string t = StringValueAttribute.GetStringValue(s);
                                    if (rawchar.StartsWith(t))
                                    {
                                        rawchar = rawchar.Substring(3);
                                        this.Symbology = s;
                                        symbologyFound = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                        Data = rawchar;
                    }
                    catch
                    {

                    }
                }
                if ((rawchar.EndsWith("\r")) || (rawchar.EndsWith("\n")))
                {
                    Data = Data.TrimEnd('\r', '\n');
                    BarcodeScanned();
                    symbologyFound = false;
                    rawchar = null;
                }
            }
        }

        public Bluetooth(System.Threading.SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.Bluetooth)
        {
            Name = name;
            Parameters = parameters;
        }

        public override void Connect()
        {
            if (!Connected)
            {
                //Create new BT endpoint in order to connect
                try
                {
                    // An address Parse cannot read throws into the catch below, which with
                    // AutoReconnect set retries later with the same address.
                    InTheHand.Net.BluetoothAddress adr = InTheHand.Net.BluetoothAddress.Parse(_address);
                    InTheHand.Net.Sockets.BluetoothDeviceInfo bdinfo = new InTheHand.Net.Sockets.BluetoothDeviceInfo(adr);
                    bool authenticated = true;
                    bdinfo.SetServiceState(InTheHand.Net.Bluetooth.BluetoothService.SerialPort, authenticated, true);
                    InTheHand.Net.BluetoothEndPoint ep = new InTheHand.Net.BluetoothEndPoint(adr, _serviceClass);
                    InTheHand.Net.Sockets.BluetoothClient cli = new InTheHand.Net.Sockets.BluetoothClient();
                    cli.Connect(ep);
                    stream = cli.GetStream();
                    stream.ReadTimeout = 1000;
                    stream.WriteTimeout = 1000;

                    // ScannerConnected is raised before Connected becomes true, so its handlers
                    // still see Connected as false.
                    ScannerConnected();
                    Connected = true;

                    AsyncResult = stream.BeginRead(rawData, 0, rawData.Length, DataAvailable, null);
                }
                catch
                {
                    if (AutoReconnect)
                    {
                        // Change moves the single firing to 30 seconds, and the infinite period
                        // keeps the timer from repeating; the retry calls Connect, whose own
                        // failure schedules the next attempt.
                        AutoReconnectTimer = new System.Threading.Timer(AutoReconnectMethod, null, 60, Timeout.Infinite);
                        AutoReconnectTimer.Change(30000, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Every error is swallowed, so an exception in Close also skips clearing Connected and the
        /// disconnect event. A pending read is ended by DataAvailable once the stream is closed.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                stream.Close();
                // Disposing the timer cancels a retry that is still pending.
                AutoReconnectTimer?.Dispose();
                ScannerDisconnected();
                Connected = false;
            }
            catch
            {

            }
        }

        /// <summary>
        /// The Bluetooth address, stored as given and only parsed when Connect runs.
        /// </summary>
        public override string Parameters
        {
            set { _address = value; }
            get { return _address; }
        }

        /// <summary>
        /// No search is made; the address must come through Parameters.
        /// </summary>
        public override bool AutoDetect()
        {
            return false;
        }

        [System.Runtime.Serialization.OnDeserialized]
        protected void AfterDeserialize(System.Runtime.Serialization.StreamingContext sc)
        {
            
        }

        public override string ToString()
        {
            string ret = "";
            ret += this.Name + ",";
            ret += this.ID.ToString() + ",";
            return ret;
        }
    }
}
