/*
 * Reads barcodes from the first device the BCR library reports. Connect enables that device with
 * its hardware trigger and six symbologies and subscribes to its read event. Each read has its
 * symbology prefix stripped, fills Data and raises BarcodeScanned. Disconnect disables and
 * releases the device, then clears Connected and raises the disconnected event in every case.
 * Parameters carries no settings for this scanner.
 */
using System;
using System.Runtime.Serialization;
using System.Linq;
using ALRATRA.Logging;
using Microsoft.Win32;
using Panasonic.Toughbook.BCR;

namespace ALRATRA.Barcoding
{
    [Serializable]
    public class ToughpadScanner : BarcodeScanner
    {

        Panasonic.Toughbook.BCR.BarcodeScanner _device;

        
        public ToughpadScanner(System.Threading.SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.Toughpad)
        {
            // FirstOrDefault gives null when no device is present; Connect looks the device up
            // again, so one that appears later is still used.
            _device = Panasonic.Toughbook.BCR.BarcodeScanner.GetBarcodeDevices().FirstOrDefault();

            Name = name;
            Parameters = parameters;
        }

        public override void Connect()
        {
            if (!Connected)
            {
                try
                {
                    Logger.LogDebug("Attempting to enable BCR.");
                    // With no device, Enable throws on the null reference; the catch logs it and
                    // Connected stays false, so a later Connect tries again.
                    _device = Panasonic.Toughbook.BCR.BarcodeScanner.GetBarcodeDevices().FirstOrDefault();
                    _device.Enable();
                    Logger.LogDebug("BCR enabled.");

                    _device.SetHardwareTriggerEnabled(true);
                    Logger.LogDebug("Hardware Trigger mode set.");

                    _device.EnableSymbology(true, "Aztec");
                    _device.EnableSymbology(true, "Code128");
                    _device.EnableSymbology(true, "Code39");
                    _device.EnableSymbology(true, "DataMatrix");
                    _device.EnableSymbology(true, "PDF417");
                    _device.EnableSymbology(true, "QR");

                    // Connect returns early while Connected is true, so the handler is added once
                    // per connection; Disconnect removes it.
                    _device.ScannerReadEvent += new Panasonic.Toughbook.BCR.BarcodeScanner.ScannerReadEventHandler(ScannerReadHandler);

                    // ScannerConnected is raised before Connected is set, so its handlers still
                    // see false.
                    ScannerConnected();
                    Connected = true;
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }
        }

        private void ScannerReadHandler(object sender, ScanDataEventArgs sData)
        {
            try
            {
                // The device name, AIM text and data of each read are echoed to the console.
                Console.WriteLine("=BarcodeInfo=");
                Console.WriteLine("Device: " + _device.DeviceName);
                Console.WriteLine("AIM: " + sData.AimTextData);
                Console.WriteLine("Data: " + sData.TextData);

                
                // Surrounding whitespace is trimmed before the prefix test, so leading spaces do
                // not prevent a match.
                string ascii = sData.TextData.Trim();
                Data = "";

                this.Symbology = Symbology.Unknown;
                try
                {
                    // The first Symbology value whose non-null string attribute prefixes the text
                    // sets Symbology and has three characters removed; with no match Symbology
                    // stays Unknown and the text is used whole.
                    foreach (Symbology s in Enum.GetValues(typeof(Symbology)))
                    {
                        try
                        {
                            string t = StringValueAttribute.GetStringValue(s);
                            if ((t != null) && (ascii.StartsWith(t)))
                            {
                                ascii = ascii.Substring(3);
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

                Data = ascii;
                BarcodeScanned();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public override void Disconnect()
        {
            // The device is only touched while connected; Connected is cleared and the event
            // raised in every case.
            if (Connected)
            {
                try
                {
                    if (!ReferenceEquals(_device, null))
                    {
                        Logger.LogDebug("Attempting to disable BCR.");
                        _device.Disable();
                        Logger.LogDebug("BCR disabled.");
                        _device.Uninitialize();
                        _device.ScannerReadEvent -= new Panasonic.Toughbook.BCR.BarcodeScanner.ScannerReadEventHandler(ScannerReadHandler);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }
            Connected = false;
            ScannerDisconnected();
        }

        public override void Dispose()
        {
            // The device is released before the base class is disposed.
            this.Disconnect();
            base.Dispose();
        }

        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
        }

        public int WaitValueForResume { get; set; }

        /// <summary>
        /// No detection is done; Connect always takes the first device the library reports.
        /// </summary>
        public override bool AutoDetect()
        {
            try
            {
                return false;
            }
            catch
            {
                return false;

            }
        }

        [OnDeserialized]
        protected void AfterDeserialize(StreamingContext sc)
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
                    string[] parameters = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            // Always empty; nothing passed to the setter is kept.
            get { return string.Empty; }
        }
    }
}
