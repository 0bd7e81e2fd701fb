// Stand-in for 32feet.NET (InTheHand.Net.Personal), the Bluetooth library that 001's Bluetooth
// scanner and its config control use. Bluetooth is a device that can't be had here: a plain
// stand-in with only the members 001 calls. Addresses parse and print; this machine has no
// radio, so BluetoothClient.Connect fails and the device dialog finds no device.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly long _address;

        public BluetoothAddress(long address)
        {
            _address = address;
        }

        /// <summary>
        /// Reads twelve hexadecimal digits, with or without ':' or '-' between the bytes.
        /// </summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            string digits = bluetoothString.Replace(":", "").Replace("-", "");
            if (digits.Length != 12)
                throw new FormatException("Bluetooth address must have 12 hexadecimal digits.");
            return new BluetoothAddress(long.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return _address.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile's service class id of the Bluetooth specification.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public void SetServiceState(Guid service, bool state, bool throwOnError)
        {
        }
    }

    public class BluetoothClient : IDisposable
    {
        public void Connect(BluetoothEndPoint remoteEP)
        {
            throw new SocketException((int)SocketError.NetworkDown);
        }

        public Stream GetStream()
        {
            throw new InvalidOperationException("Not connected.");
        }

        public void Dispose()
        {
        }
    }
}

namespace InTheHand.Windows.Forms
{
    public class SelectBluetoothDeviceDialog : CommonDialog
    {
        public InTheHand.Net.Sockets.BluetoothDeviceInfo SelectedDevice { get; private set; }

        public override void Reset()
        {
            SelectedDevice = null;
        }

        /// <summary>
        /// No radio, so no device to pick: the dialog ends as cancelled.
        /// </summary>
        protected override bool RunDialog(IntPtr hwndOwner)
        {
            return false;
        }
    }
}
