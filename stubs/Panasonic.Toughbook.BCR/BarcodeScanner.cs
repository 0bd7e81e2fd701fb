// Stand-in for Panasonic's Toughbook barcode reader library (Panasonic.Toughbook.BCR), which
// drives the reader built into a Toughbook/Toughpad. The device can't be had here: a plain
// stand-in with only the members 001's ToughpadScanner calls. It finds no reader, so the scanner
// logs that it could not connect.
using System;
using System.Collections.Generic;

namespace Panasonic.Toughbook.BCR
{
    public class ScanDataEventArgs : EventArgs
    {
        public string AimTextData { get; set; }
        public string TextData { get; set; }
    }

    public class BarcodeScanner
    {
        public delegate void ScannerReadEventHandler(object sender, ScanDataEventArgs e);

        public event ScannerReadEventHandler ScannerReadEvent;

        private BarcodeScanner()
        {
        }

        /// <summary>
        /// No reader is built into this machine.
        /// </summary>
        public static IEnumerable<BarcodeScanner> GetBarcodeDevices()
        {
            return new BarcodeScanner[0];
        }

        public string DeviceName { get; private set; }

        public void Enable()
        {
        }

        public void Disable()
        {
        }

        public void Uninitialize()
        {
        }

        public void SetHardwareTriggerEnabled(bool enabled)
        {
        }

        public void EnableSymbology(bool enabled, string symbology)
        {
        }
    }
}
