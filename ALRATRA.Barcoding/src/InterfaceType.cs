namespace ALRATRA.Barcoding
{
    /// <summary>
    /// How a scanner is attached; ScannerList.CreateScanner makes the scanner of each kind.
    /// </summary>
    public enum InterfaceType
    {
        RS232,
        TcpIp,
        HID,
        Bluetooth,
        KeyboardWedge,
        Toughpad,
        Software
    }
}
