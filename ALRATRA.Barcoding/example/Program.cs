using System;

namespace ALRATRA.Barcoding.Example
{
    /// <summary>
    /// Does a caller's part: creates a scanner from its interface type and settings string,
    /// connects it and prints each barcode it reads, until Enter or the end of the input.
    /// Usage: BarcodeScannerExample InterfaceType Settings, e.g. TcpIp 127.0.0.1,5000 or
    /// RS232 COM1,9600,8,None,One.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: BarcodeScannerExample InterfaceType Settings (InterfaceType: " + string.Join(", ", Enum.GetNames(typeof(InterfaceType))) + ")");
                return 2;
            }
            InterfaceType type = (InterfaceType)Enum.Parse(typeof(InterfaceType), args[0], true);
            BarcodeScanner scanner = ScannerList.CreateScanner(null, type, "Example", args[1]);
            if (scanner == null)
            {
                Console.Error.WriteLine("No scanner of type " + type + " can be created from settings.");
                return 1;
            }
            ScannerList.Items.Add(scanner);
            scanner.OnBarcodeScanned += (sender, e) => Console.WriteLine(e.Symbology + ": " + e.Data);

            scanner.Connect();
            bool connected = scanner.Connected;
            Console.WriteLine(type + " scanner " + scanner.Parameters + (connected ? " connected." : " not connected."));
            Console.ReadLine();
            scanner.Disconnect();
            return connected ? 0 : 1;
        }
    }
}
