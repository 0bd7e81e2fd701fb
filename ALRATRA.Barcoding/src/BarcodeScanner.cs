using System;
using System.Collections.Generic;
using System.Threading;
using ALRATRA.Plugins;
using ALRATRA.Logging;
using ALRATRA.Windows.Forms;
using System.Collections;

namespace ALRATRA.Barcoding
{
	#region ScannerList

    public static class ScannerList
    {
        /// <summary>
        /// Shared by every caller in the process; the setter replaces the whole list rather than
        /// merging into it.
        /// </summary>
        private static BarcodeScannerList _items = new BarcodeScannerList();

        public static BarcodeScannerList Items
        {
            get { return _items;} 
            set { _items = value; }
        }

        /// <summary>
        /// Creates a scanner from the type and paramters specified
        /// </summary>
        /// <param name="type">The Hardware Interface Type</param>
        /// <param name="parameters">The Connection Parameters specific to the Hardware Interface Type</param>
        public static BarcodeScanner CreateScanner(SynchronizationContext synchronizingObject,InterfaceType type,string name, string parameters)
        {
            // Stays null when the type has no case below, so callers must check the result for
            // null.
            BarcodeScanner newScanner = null;
            switch (type)
            {
                case InterfaceType.HID:
                    newScanner = new HidScanner(synchronizingObject,name,parameters);
                    break;

                case InterfaceType.TcpIp:
                    newScanner = new IPScanner(synchronizingObject,name,parameters);
                    break;

                case InterfaceType.Bluetooth:
                    newScanner = new Bluetooth(synchronizingObject, name, parameters);
                    break;

                case InterfaceType.KeyboardWedge:
                    newScanner =  new KeyboardWedgeScanner(synchronizingObject, name, parameters);
                    break;

                case InterfaceType.RS232:
                    newScanner = new RS232Scanner(synchronizingObject,name,parameters);
                    break;

                case InterfaceType.Toughpad:
                    newScanner = new ToughpadScanner(synchronizingObject,name,parameters);
                    break;

            }
            return newScanner;
        }

    }
    #endregion ScannerList

    #region LabelList

    public static class LabelList
    {
        /// <summary>
        /// Shared by every caller in the process; assigning Items swaps the whole list for
        /// everyone.
        /// </summary>
        private static BarcodeLabelList _items = new BarcodeLabelList();

        /// <summary>
        /// This Collection is a list of BarcodeLabel objects.
        /// </summary>
        public static BarcodeLabelList Items
        {
            get { return _items; }
            set { _items = value; }
        }

    }
    #endregion LabelList

    #region BarcodeType and TypeList
    /// <summary>     
    /// Class that associates a Barcode Type with its corresponding Data Field names.
    /// </summary>
    class BarcodeType
    {
        public string Name;
        public string[] Properties;

        public BarcodeType(string name, string[] properties)
        {
            Name = name;
            Properties = properties;
        }
    }

    public static class TypeList
    {
        /// <summary>
        /// Holds BarcodeType entries only; the ToArray casts below throw if anything else is added.
        /// </summary>
        private static ArrayList _items = new ArrayList();

        public static void Add(string type, string[] properties)
        {
            // Duplicate names are allowed; GetProperties returns the first match in insertion
            // order.
            _items.Add(new BarcodeType(type, properties));
        }
        public static void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public static string[] GetTypes()
        {
            List<string> s = new List<string>();
            // Works on an array copy, so the result is a snapshot of the names at call time.
            foreach (BarcodeType type in _items.ToArray(typeof(BarcodeType)))
            {
                s.Add(type.Name);
            }
            return s.ToArray();
        }

        public static string[] GetProperties(string type)
        {
            foreach (BarcodeType _type in _items.ToArray(typeof(BarcodeType)))
            {
                // Ordinal, case-sensitive comparison of the type name.
                if (_type.Name == type)
                    return _type.Properties;
            }
            // Unknown or null type yields an empty array, never null, so callers can iterate
            // safely.
            return new string[0];
        }

    }
    #endregion BarcodeType and TypeList

    #region BarcodeScanner

    /// <summary>
    /// Base of every scanner kind. A scanner reads its device, sets Symbology and Data and calls
    /// BarcodeScanned: the plug-ins may modify the data (each change is logged), OnBarcodeScanned
    /// is raised, then OnRegularExpressionDetected for the first barcode of LabelList.Items that
    /// matches, or OnUnknownBarcodeScanned when none does. Events are raised through the
    /// SynchronizationContext given to the constructor, or on the reading thread when it is null.
    /// </summary>
    [Serializable]
    public abstract class BarcodeScanner : BindableObject, IDisposable
    {
        /// <summary>
        /// Plug-ins handed in by the caller; every scanner of the process calls them in order.
        /// </summary>
        public static List<IBarcodingBarcodeScanned> Plugins { get; } = new List<IBarcodingBarcodeScanned>();

        [NonSerialized]
        private SynchronizationContext _synchronizingObject;
        private string _name;
        private string _data = "";
        private Symbology _symbology = Symbology.Unknown;
        private bool _connected;

        protected BarcodeScanner(SynchronizationContext synchronizingObject, InterfaceType interfaceType)
        {
            _synchronizingObject = synchronizingObject;
            InterfaceType = interfaceType;
            ID = Guid.NewGuid();
        }

        [field: NonSerialized]
        public event EventHandler<BarcodeScannedEventArgs> OnBarcodeScanned;
        [field: NonSerialized]
        public event EventHandler<BarcodeScannedEventArgs> OnUnknownBarcodeScanned;
        [field: NonSerialized]
        public event EventHandler<RegularExpressionScannedEventArgs> OnRegularExpressionDetected;

        public Delegate[] OnBarcodeScannedInvocationList { get { return OnBarcodeScanned?.GetInvocationList(); } }
        public Delegate[] OnUnknownBarcodeScannedInvocationList { get { return OnUnknownBarcodeScanned?.GetInvocationList(); } }
        public Delegate[] OnRegularExpressionDetectedInvocationList { get { return OnRegularExpressionDetected?.GetInvocationList(); } }

        public InterfaceType InterfaceType { get; private set; }
        public Guid ID { get; private set; }

        public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }

        /// <summary>
        /// The last scan, without its symbology prefix.
        /// </summary>
        public string Data { get { return _data; } set { Set(ref _data, value, "Data"); } }

        public Symbology Symbology { get { return _symbology; } set { Set(ref _symbology, value, "Symbology"); } }

        public bool Connected { get { return _connected; } set { Set(ref _connected, value, "Connected"); } }

        /// <summary>
        /// The connection settings string of this scanner kind.
        /// </summary>
        public abstract string Parameters { get; set; }

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool AutoDetect();

        public virtual void Dispose()
        {
        }

        protected void ScannerConnected()
        {
            Logger.LogInfo("Barcode scanner " + Name + " connected (" + InterfaceType + ": " + Parameters + ").");
        }

        protected void ScannerDisconnected()
        {
            Logger.LogInfo("Barcode scanner " + Name + " disconnected.");
        }

        /// <summary>
        /// Ends a read of the scanner's stream and returns the byte count; 0 ends the caller's read
        /// loop. The stream closed by Disconnect gives 0; the device closing its side (a zero-byte
        /// read) or resetting the connection (as it does when it closes with data unread) also
        /// disconnects here and hands on to reconnect.
        /// </summary>
        protected int EndRead(System.IO.Stream stream, IAsyncResult result, TimerCallback reconnect)
        {
            int count;
            try
            {
                count = stream.EndRead(result);
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
            catch (System.IO.IOException)
            {
                count = 0;
            }

            if (count == 0)
            {
                Disconnect();
                reconnect(null);
            }
            return count;
        }

        /// <summary>
        /// Reads the scanner's stream again after a chunk. A stream closed by Disconnect meanwhile
        /// ends the read loop; a failed connection disconnects and hands on to reconnect, as
        /// EndRead does.
        /// </summary>
        protected IAsyncResult BeginRead(System.IO.Stream stream, byte[] buffer, AsyncCallback callback, TimerCallback reconnect)
        {
            try
            {
                return stream.BeginRead(buffer, 0, buffer.Length, callback, null);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (System.IO.IOException)
            {
                Disconnect();
                reconnect(null);
            }
            return null;
        }

        /// <summary>
        /// Handles data as if it had been scanned; returns the matching barcode, or null.
        /// </summary>
        protected Barcode GetBarcode(Symbology symbology, string data)
        {
            Symbology = symbology;
            Data = data;
            return BarcodeScanned();
        }

        /// <summary>
        /// Handles the scan held in Symbology and Data; returns the barcode definition it matched,
        /// or null.
        /// </summary>
        protected Barcode BarcodeScanned()
        {
            string data = Data;
            foreach (IBarcodingBarcodeScanned plugin in Plugins.ToArray())
            {
                string original = data;
                if (plugin.BarcodeScanned(Name, Symbology.ToString(), ref data))
                    BarcodeLogger.BarcodeModified(plugin.GetType().Name, Name, Symbology.ToString(), original, data);
                else
                    data = original;
            }
            Data = data;

            Raise(OnBarcodeScanned, new BarcodeScannedEventArgs(Symbology, data));
            foreach (BarcodeLabel label in LabelList.Items)
            {
                foreach (Barcode barcode in label.Barcodes)
                {
                    if (barcode.IsMatch(Symbology, data))
                    {
                        Raise(OnRegularExpressionDetected, new RegularExpressionScannedEventArgs(barcode.Type, data, barcode.Parse(data)));
                        return barcode;
                    }
                }
            }
            Raise(OnUnknownBarcodeScanned, new BarcodeScannedEventArgs(Symbology, data));
            return null;
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler == null)
                return;
            if (_synchronizingObject == null)
                handler(this, args);
            else
                _synchronizingObject.Send(state => handler(this, args), null);
        }
    }

    public class BarcodeScannerList : List<BarcodeScanner>
    {
    }
    #endregion BarcodeScanner
}
