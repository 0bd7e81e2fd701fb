using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using Xunit;

// The scanners share LabelList.Items and BarcodeScanner.Plugins, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALRATRA.Barcoding.Tests
{
    public class ScannerTests : IDisposable
    {
        public ScannerTests()
        {
            Barcode componentId = new Barcode(Symbology.Code128, "C123456") { Type = "ComponentId", Expression = @"^C(?<Value>\d+)$" };
            BarcodeLabel label = new BarcodeLabel("Component tag");
            label.Barcodes.Add(componentId);
            LabelList.Items = new BarcodeLabelList { label };
        }

        public void Dispose()
        {
            LabelList.Items = new BarcodeLabelList();
            BarcodeScanner.Plugins.Clear();
        }

        [Fact]
        public void A_TcpIp_scanner_reads_a_barcode_and_its_symbology_from_the_AIM_prefix()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            BarcodeScanner scanner = ScannerList.CreateScanner(null, InterfaceType.TcpIp, "Dock", "127.0.0.1," + port);
            BarcodeScannedEventArgs scanned = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            scanner.OnBarcodeScanned += (s, e) => { scanned = e; done.Set(); };
            try
            {
                scanner.Connect();
                using (TcpClient device = listener.AcceptTcpClient())
                {
                    byte[] scan = Encoding.ASCII.GetBytes("]C0WS-0042\r");
                    device.GetStream().Write(scan, 0, scan.Length);

                    Assert.True(done.Wait(5000), "no scan");
                    Assert.Equal(Symbology.Code128, scanned.Symbology);
                    Assert.Equal("WS-0042", scanned.Data);
                    scanner.Disconnect();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void A_scan_that_matches_a_label_barcode_raises_its_type_and_properties()
        {
            SoftwareScanner scanner = new SoftwareScanner();
            RegularExpressionScannedEventArgs detected = null;
            bool unknown = false;
            scanner.OnRegularExpressionDetected += (s, e) => detected = e;
            scanner.OnUnknownBarcodeScanned += (s, e) => unknown = true;

            Barcode match = scanner.GetBarcode(Symbology.Code128, "C000987");

            Assert.Same(LabelList.Items[0].Barcodes[0], match);
            Assert.False(unknown);
            Assert.Equal("ComponentId", detected.Type);
            Assert.Equal("C000987", detected.RawData);
            Assert.Equal("000987", detected.Properties["Value"]);
        }

        [Theory]
        [InlineData(Symbology.Code128, "X000987")]
        [InlineData(Symbology.QR, "C000987")]
        public void A_scan_that_no_label_barcode_matches_in_data_and_symbology_raises_the_unknown_event(Symbology symbology, string data)
        {
            SoftwareScanner scanner = new SoftwareScanner();
            BarcodeScannedEventArgs unknown = null;
            bool detected = false;
            scanner.OnUnknownBarcodeScanned += (s, e) => unknown = e;
            scanner.OnRegularExpressionDetected += (s, e) => detected = true;

            Assert.Null(scanner.GetBarcode(symbology, data));

            Assert.False(detected);
            Assert.Equal(symbology, unknown.Symbology);
            Assert.Equal(data, unknown.Data);
        }

        [Fact]
        public void A_plugin_modifies_the_scan_before_it_is_matched_and_the_change_is_logged()
        {
            string previous = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Directory.SetCurrentDirectory(folder);
                BarcodeScanner.Plugins.Add(new RegexModifier { Pattern = "^CID:", Replacement = "C" });
                SoftwareScanner scanner = new SoftwareScanner { Name = "Bench" };
                RegularExpressionScannedEventArgs detected = null;
                scanner.OnRegularExpressionDetected += (s, e) => detected = e;

                scanner.GetBarcode(Symbology.Code128, "CID:555");

                Assert.Equal("C555", scanner.Data);
                Assert.Equal("555", detected.Properties["Value"]);
                string[] log = File.ReadAllLines(Path.Combine(folder, "Barcode Modifications.csv"));
                Assert.EndsWith(",RegexModifier,Bench,Code128,CID:555,C555", log[1]);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void A_label_list_round_trips_through_xml()
        {
            BarcodeLabel label = new BarcodeLabel("Wheel tag") { BackgroundColor = System.Drawing.Color.Yellow, WidthInInches = 3.5f };
            label.Barcodes.Add(new Barcode(Symbology.QR, "W1") { Type = "WorkInProgress", Expression = "^W(?<Value>.+)$", Color = System.Drawing.Color.Navy, Orientation = 90, Left = 12 });
            BarcodeLabelList list = new BarcodeLabelList { label };

            BarcodeLabelList read = BarcodeLabelList.FromXml(list.ToXml());

            BarcodeLabel readLabel = Assert.Single(read);
            Assert.Equal("Wheel tag", readLabel.Description);
            Assert.Equal(System.Drawing.Color.Yellow.ToArgb(), readLabel.BackgroundColor.ToArgb());
            Assert.Equal(3.5f, readLabel.WidthInInches);
            Barcode barcode = Assert.Single(readLabel.Barcodes);
            Assert.Equal(new object[] { Symbology.QR, "W1", "WorkInProgress", "^W(?<Value>.+)$", System.Drawing.Color.Navy.ToArgb(), 90, 12f },
                         new object[] { barcode.Symbology, barcode.Text, barcode.Type, barcode.Expression, barcode.Color.ToArgb(), barcode.Orientation, barcode.Left });
            Assert.True(readLabel.IsMatch(Symbology.QR, "W77"));
        }

        [Fact]
        public void The_RS232_config_control_produces_the_settings_string_its_scanner_reads()
        {
            RS232Scanner scanner = new RS232Scanner(null, "Line", "COM1,9600,8,None,One");
            using (controlConfigRS232Scanner control = new controlConfigRS232Scanner { Scanner = scanner })
            {
                ((ComboBox)control.Controls.Find("comboBox_BaudRate", true)[0]).SelectedItem = "19200";
                ((ComboBox)control.Controls.Find("comboBox_Settings", true)[0]).SelectedItem = "7,E,2";
            }

            RS232Scanner read = new RS232Scanner(null, "Line", scanner.Parameters);

            Assert.Equal(new object[] { "COM1", 19200, 7, Parity.Even, StopBits.Two },
                         new object[] { read.PortName, read.BaudRate, read.DataBits, read.Parity, read.StopBits });
        }

        [Fact]
        public void The_embedded_barcode_fonts_load()
        {
            Assert.Equal("Code 128", BarcodeFonts.Code128Font.FontFamily.Name);
            Assert.Equal("Free 3 of 9", BarcodeFonts.Code39Font.FontFamily.Name);
        }
    }
}
