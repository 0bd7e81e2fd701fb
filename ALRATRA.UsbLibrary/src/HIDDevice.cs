using System;
using System.Collections.Generic;
using System.Threading;
using HidSharp;

namespace ALRATRA.UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// One input report as read, report id first.
        /// </summary>
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// USB HID device picked by vendor id, product id and, when set, serial number (HidSharp does
    /// the work). Once opened, its input reports are read on a background thread and handed on
    /// through OnDataRecieved; arrival and removal of the device are reported from the system's
    /// device list.
    /// </summary>
    public class HIDDevice : IDisposable
    {
        private readonly object _lock = new object();
        private HidStream _stream;
        private bool _present;

        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Path of the open device; null while none is open.
        /// </summary>
        public string DevicePath { get; private set; }

        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event DataRecievedEventHandler OnDataRecieved;

        public HIDDevice()
        {
            DeviceList.Local.Changed += DeviceList_Changed;
        }

        private HIDDevice(HidDevice device)
            : this()
        {
            VendorId = device.VendorID;
            ProductId = device.ProductID;
            try { SerialNumber = device.GetSerialNumber(); }
            catch { SerialNumber = ""; }
            Open(device);
        }

        /// <summary>
        /// Every HID device of this machine, each opened and reading.
        /// </summary>
        public static List<HIDDevice> GetAllHidDevices()
        {
            List<HIDDevice> list = new List<HIDDevice>();
            foreach (HidDevice device in DeviceList.Local.GetHidDevices())
                list.Add(new HIDDevice(device));
            return list;
        }

        /// <summary>
        /// Opens the matching device when it is present and not open yet.
        /// </summary>
        public void CheckDevicePresent()
        {
            if (_stream != null)
                return;
            HidDevice device = FindDevice();
            if (device != null)
                Open(device);
        }

        private HidDevice FindDevice()
        {
            return DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId, null, string.IsNullOrEmpty(SerialNumber) ? null : SerialNumber);
        }

        private void Open(HidDevice device)
        {
            HidStream stream;
            if (!device.TryOpen(out stream))
                return;
            stream.ReadTimeout = Timeout.Infinite;
            lock (_lock)
            {
                _stream = stream;
                _present = true;
                DevicePath = device.DevicePath;
            }
            int length = device.GetMaxInputReportLength();
            Thread reader = new Thread(() => ReadReports(stream, length)) { IsBackground = true, Name = "HID " + device.DevicePath };
            reader.Start();
        }

        private void ReadReports(HidStream stream, int length)
        {
            try
            {
                while (true)
                {
                    byte[] report = new byte[length];
                    if (stream.Read(report, 0, length) > 0)
                        OnDataRecieved?.Invoke(this, new DataRecievedEventArgs(report));
                }
            }
            catch
            {
                // Closed by Dispose, or the device is gone.
            }
            Close(stream);
        }

        private void Close(HidStream stream)
        {
            lock (_lock)
            {
                if (_stream == stream)
                {
                    _stream = null;
                    DevicePath = null;
                }
            }
            stream.Dispose();
        }

        private void DeviceList_Changed(object sender, DeviceListChangedEventArgs e)
        {
            bool present = FindDevice() != null;
            if (present == _present)
                return;
            _present = present;
            if (present)
                OnDeviceArrived?.Invoke(this, EventArgs.Empty);
            else
                OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            DeviceList.Local.Changed -= DeviceList_Changed;
            HidStream stream = _stream;
            if (stream != null)
                Close(stream);
        }
    }
}
