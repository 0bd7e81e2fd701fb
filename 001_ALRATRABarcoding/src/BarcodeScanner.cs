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
}
