/*
 * Reads barcodes from a USB HID scanner identified by vendor ID, product ID and optional serial
 * number, taken from Parameters or found by AutoDetect. The HIDDevice raises arrival and removal
 * events that connect and disconnect this scanner. Its data event delivers reports that are joined
 * in rawdata until one marks the end of a scan; then the symbology prefix is stripped and
 * BarcodeScanned is raised. A keep-alive timer reconnects the device after ten minutes without a
 * scan, and each scan pushes that deadline back.
 */
using System;
using System.Collections.Generic;
using ALRATRA.UsbLibrary;
using System.Windows.Forms;
using System.Timers;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Threading;
using ALRATRA.Logging;

namespace ALRATRA.Barcoding
{
    [Serializable]
    public class HidScanner : BarcodeScanner
    {
        private System.Timers.Timer AutoDetectTimeout;
        private HIDDevice _device;
        
        
        private System.Threading.Timer _keepAwakeTimer;
        
        private int _vendorId;
        public int VendorId
        {
            get { return _vendorId; }
            // Each ID setter returns early on an unchanged value, raises the change notification
            // and, once the device exists, copies the value to it so the device looks for the IDs
            // set last.
            set { if (Equals(value, _vendorId)) return; _vendorId = value; this.NotifyPropertyChanged("VendorId"); if (!ReferenceEquals(_device, null)) _device.VendorId = value; }
        }

        /// <summary>
        /// Ten minutes in milliseconds, the idle time after which KeepAwake reconnects.
        /// </summary>
        private const int KEEP_ALIVE_TIME = 600000;

        private int _productId;
        public int ProductId
        {
            get { return _productId; }
            set { if (Equals(value, _productId)) return; _productId = value; this.NotifyPropertyChanged("ProductId"); if (!ReferenceEquals(_device, null)) _device.ProductId = value; }
        }

        private string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { if (Equals(value, _serialNumber)) return; _serialNumber = value; this.NotifyPropertyChanged("SerialNumber"); if (!ReferenceEquals(_device, null)) _device.SerialNumber = value; }
        }
        
        bool AutoDetectionSuccessful = false;
        bool AutoDetectionPending = false;
        /// <summary>
        /// True while a scan spread over several reports is being received, so the next report is
        /// appended to rawdata instead of starting a new scan.
        /// </summary>
        bool DataReadInProgress = false;
        string rawdata = "";

        public HidScanner(System.Threading.SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.HID)
        {
            Name = name;
            Parameters = parameters;
            
            _device = new HIDDevice();

            // Parameters was set before the device existed, so the ID setters could not pass the
            // values on; these lines copy them over.
            _device.VendorId = VendorId;
            _device.ProductId = ProductId;
            _device.SerialNumber = SerialNumber;

            // Arrival connects and removal disconnects, so plugging the scanner back in resumes
            // scanning with no outside call.
            _device.OnDeviceArrived += new EventHandler(_device_OnDeviceArrived);
            _device.OnDeviceRemoved += new EventHandler(_device_OnDeviceRemoved);

        }

        void _device_OnDeviceRemoved(object sender, EventArgs e)
        {
            this.Disconnect();
        }

        void _device_OnDeviceArrived(object sender, EventArgs e)
        {
            if (!Connected)
            {
                Connect();
            }
        }

        public override void Dispose()
        {
            _device.Dispose();
            base.Dispose();
        }

        void _device_OnDataReceived(object sender, DataRecievedEventArgs args)
        {
            if(!Connected)
                return;

            try
            {
                if (!DataReadInProgress) { rawdata = ""; }
                // The first report of a scan is read from index 2 and each continuation from index
                // 5, both stopping before index data[1] + 5; for data[1] = 10 a first report
                // copies indices 2 to 14 and a continuation copies 5 to 14.
                int start = 0;
                if (DataReadInProgress)
                {
                    start = 5;

                }
                else
                {
                    start = 2;
                }
                for (int i = start; i < args.data[1] + 5; i++)
                {
                    rawdata += ((char)args.data[i]).ToString();
                }
                // A zero at index 63 ends the scan; any other value means more reports follow.
                if (args.data[63] == 0x00)
                {
                    DataReadInProgress = false;
                    Data = "";

                    this.Symbology = Symbology.Unknown;
                    try
                    {
                        // Symbology starts as Unknown for each finished scan; the first Symbology
                        // value whose non-null string attribute prefixes the text sets it, and
                        // three characters are removed.
                        foreach (Symbology s in Enum.GetValues(typeof(Symbology)))
                        {
                            try
                            {
                                string t = StringValueAttribute.GetStringValue(s);
                                if ((t != null) && (rawdata.StartsWith(t)))
                                {
                                    rawdata = rawdata.Substring(3);
                                    this.Symbology = s;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch
                    {

                    }

                    Data = rawdata;
                    // A completed scan pushes the keep-alive deadline back by a full ten minutes.
                    _keepAwakeTimer?.Change(KEEP_ALIVE_TIME, Timeout.Infinite);
                    BarcodeScanned();
                }
                else
                {
                    DataReadInProgress = true;
                }
            }
            catch (Exception e)
            {
                // A report shorter than the indices read throws and is only logged, leaving
                // rawdata and DataReadInProgress as far as they had got.
                Logger.LogException(e);
            }
        }

        public override void Connect()
        {
            try
            {
                _device.CheckDevicePresent();
                // Removing before adding keeps a repeated Connect from attaching the handler
                // twice.
                _device.OnDataRecieved -= new DataRecievedEventHandler(_device_OnDataReceived);
                _device.OnDataRecieved += new DataRecievedEventHandler(_device_OnDataReceived);

                // Connected reflects whether a device path was found, and the connected event is
                // raised only when one was.
                Connected = !string.IsNullOrEmpty(_device?.DevicePath);
                if (Connected) ScannerConnected();

                // The timer starts whether or not a device path was found, so an absent scanner is
                // retried every ten minutes through KeepAwake.
                _keepAwakeTimer = new System.Threading.Timer(KeepAwake, null, KEEP_ALIVE_TIME, Timeout.Infinite);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Fires once per timer; its Connect call creates the next timer, which keeps the cycle
        /// going.
        /// </summary>
        private void KeepAwake(object state)
        {
            Logger.LogInfo("Barcode scanner idle - reconnecting to keep alive.");
            try
            {
                Disconnect();
                Connect();
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Failed to reconnect scanner after timeout");
            }
        }

        /// <summary>
        /// Raises the disconnected event even when the scanner was not connected.
        /// </summary>
        public override void Disconnect()
        {
            _device.OnDataRecieved -= new DataRecievedEventHandler(_device_OnDataReceived);
            _keepAwakeTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _keepAwakeTimer?.Dispose();
            _keepAwakeTimer = null;
            Connected = false;
            ScannerDisconnected();
        }

        /// <summary>
        /// Blocks the calling thread for up to ten seconds, pumping Windows messages through
        /// DoEvents, until any HID device reports data; that device's IDs then become this
        /// scanner's.
        /// </summary>
        public override bool AutoDetect()
        {
            try
            {
                AutoDetectionSuccessful = false;
                System.Collections.Generic.List<HIDDevice> list = HIDDevice.GetAllHidDevices();
                foreach (HIDDevice usb in list)
                {
                    usb.OnDataRecieved += new DataRecievedEventHandler(AutoDetect_OnDataReceived);
                }
                if (!ReferenceEquals(_device, null))
                {
                    _device.OnDataRecieved += new DataRecievedEventHandler(AutoDetect_OnDataReceived);
                }
                AutoDetectTimeout = new System.Timers.Timer();
                AutoDetectTimeout.Elapsed += new ElapsedEventHandler(AutoDetectTimeout_Elapsed);
                AutoDetectTimeout.Interval = 10000;
                AutoDetectTimeout.Start();
                AutoDetectionPending = true;
                // The wait ends when a device has reported, or when the Elapsed handler has
                // cleared the pending flag and stopped the timer.
                while ((AutoDetectionPending || AutoDetectTimeout.Enabled) && !AutoDetectionSuccessful)
                {
                    Application.DoEvents();
                }
                AutoDetectTimeout.Dispose();

                // The listed devices exist only for the search and are disposed here; _device has
                // already received the new IDs through the property setters.
                foreach (HIDDevice usb in list)
                {
                    usb.OnDataRecieved -= new DataRecievedEventHandler(AutoDetect_OnDataReceived);
                    usb.Dispose();
                }
                if (!ReferenceEquals(_device, null))
                {
                    _device.OnDataRecieved -= new DataRecievedEventHandler(AutoDetect_OnDataReceived);
                    if (AutoDetectionSuccessful) { _device.CheckDevicePresent(); } 
                }
                return AutoDetectionSuccessful;
            }
            catch
            {
                return false;
                
            }
        }

        /// <summary>
        /// Runs on a timer thread and ends the wait in AutoDetect as a failure.
        /// </summary>
        void AutoDetectTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            AutoDetectionSuccessful = false;
            AutoDetectionPending = false;
            AutoDetectTimeout.Stop();
        }

        void AutoDetect_OnDataReceived(object sender, DataRecievedEventArgs args)
        {
            try
            {
                // A sender that is not an HIDDevice becomes null through the cast and throws, and
                // the catch ends the search as a failure.
                VendorId = (sender as HIDDevice).VendorId;
                ProductId = (sender as HIDDevice).ProductId;
                SerialNumber = (sender as HIDDevice).SerialNumber;
                AutoDetectionSuccessful = true;
                AutoDetectionPending = false;
                AutoDetectTimeout.Stop();
            }
            catch
            {
                AutoDetectionSuccessful = false;
                AutoDetectionPending = false;
                AutoDetectTimeout.Stop();
            }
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

        public override string Parameters
        {
            set 
            {
                if (value != null)
                {
                    // Empty entries are dropped before indexing, so positions shift:
                    // "1234,5678,AB" gives 1234, 5678 and AB, but ",5678" gives VendorId 5678 and
                    // ProductId 0. A missing or non-numeric ID becomes 0, the serial number is
                    // kept when there is no third entry, and a null value changes nothing.
                    string[] parameters = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    try { VendorId = Convert.ToInt32(parameters[0]); }
                    catch { VendorId = 0; }
                    try { ProductId = Convert.ToInt32(parameters[1]); }
                    catch { ProductId = 0; }
                    try { if (parameters.Length >= 3) { SerialNumber = parameters[2].Trim(); } }
                    catch { SerialNumber = ""; }
                }
            }
            // Trailing commas are trimmed, so an empty serial number gives "1234,5678".
            get { return string.Format("{0},{1},{2}", VendorId, ProductId, SerialNumber).TrimEnd(new char[] { ',' }); }
        }
    }
}
