/*
 * Drives each kind of barcode scanner (TCP/IP, Bluetooth, HID, keyboard wedge, RS-232) with raw
 * bytes, reports or window messages, sent through a loopback socket, reflection or the scanner's
 * own message filter, and checks the symbology and data of the scan it raises. The constructor
 * fills the shared LabelList.Items with one label that GetBarcode matches scans against. Dispose
 * empties that list, the plugins and the scanner list, so no test sees another's state. Further
 * tests cover a plugin rewriting a scan and logging it to CSV, XML round trips of labels, the
 * pattern wizard, the label builder, the config controls' settings strings and the embedded fonts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using ALRATRA.UsbLibrary;
using Xunit;

// The scanners share LabelList.Items and BarcodeScanner.Plugins, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALRATRA.Barcoding.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose run around every
    /// test, including each case of a Theory.
    /// </summary>
    public class ScannerTests : IDisposable
    {
        public ScannerTests()
        {
            // The named group Value is what a match reports as a property: "C000987" gives Value
            // "000987", and data such as "X000987" does not fit the expression.
            Barcode componentId = new Barcode(Symbology.Code128, "C123456") { Type = "ComponentId", Expression = @"^C(?<Value>\d+)$" };
            BarcodeLabel label = new BarcodeLabel("Component tag");
            label.Barcodes.Add(componentId);
            // The whole list is replaced, not added to, so each test starts with exactly this one
            // label at index 0, which later tests index into directly.
            LabelList.Items = new BarcodeLabelList { label };
        }

        public void Dispose()
        {
            // Undoes what tests add: labels, the plugins added by the modifier test, and the
            // scanners registered by the wizard and builder tests.
            LabelList.Items = new BarcodeLabelList();
            BarcodeScanner.Plugins.Clear();
            ScannerList.Items.Clear();
        }

        [Fact]
        public void A_TcpIp_scanner_reads_a_barcode_and_its_symbology_from_the_AIM_prefix_or_an_STX_frame()
        {
            // Port 0 lets the system choose a free port; the chosen port is read back from
            // LocalEndpoint and put into the scanner's "host,port" settings string.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            BarcodeScanner scanner = ScannerList.CreateScanner(null, InterfaceType.TcpIp, "Dock", "127.0.0.1," + port);
            var scanned = new List<string>();
            AutoResetEvent done = new AutoResetEvent(false);
            // Each scan is recorded as "Symbology:Data", so the final assertion checks both parts
            // and their order; the handler also releases the wait below.
            scanner.OnBarcodeScanned += (s, e) => { scanned.Add(e.Symbology + ":" + e.Data); done.Set(); };
            try
            {
                scanner.Connect();
                using (TcpClient device = listener.AcceptTcpClient())
                {
                    // The first scan carries the AIM identifier "]C0", which the scanner strips
                    // and reads as Code128. The second starts with STX and has no identifier, so
                    // its symbology comes out Unknown. The trailing carriage return is not part of
                    // the data in either case.
                    foreach (string scan in new[] { "]C0WS-0042\r", "\u0002S-9\r" })
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(scan);
                        device.GetStream().Write(bytes, 0, bytes.Length);
                        // The timeout keeps a lost scan from hanging the test, and the message
                        // names the scan that never arrived.
                        Assert.True(done.WaitOne(5000), "no scan of " + scan);
                        // The scanner gets back the bytes it sent, and nothing more.
                        Thread.Sleep(100);
                        // The buffer is sized to exactly what is waiting after the pause, so an
                        // extra echoed byte changes the length and fails the comparison, as does a
                        // short echo.
                        byte[] echo = new byte[device.Available];
                        device.GetStream().Read(echo, 0, echo.Length);
                        Assert.Equal(bytes, echo);
                    }

                    Assert.Equal(new[] { "Code128:WS-0042", "Unknown:S-9" }, scanned);
                    scanner.Disconnect();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void A_TcpIp_scanner_whose_device_closes_or_resets_the_connection_connects_again()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Same loopback setup as the previous test, with the port read straight into the
            // settings string.
            BarcodeScanner scanner = ScannerList.CreateScanner(null, InterfaceType.TcpIp, "Dock", "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);
            AutoResetEvent scanned = new AutoResetEvent(false);
            scanner.OnBarcodeScanned += (s, e) => scanned.Set();
            try
            {
                scanner.Connect();
                // Closed with the scan's echo unread, the connection is reset; the next is closed.
                Socket device = listener.AcceptSocket();
                // One scan is sent so the scanner echoes it back. The test waits for the scan,
                // then pauses so the echo is sitting unread when the socket closes.
                device.Send(Encoding.ASCII.GetBytes("S-1\r"));
                Assert.True(scanned.WaitOne(5000));
                Thread.Sleep(100);
                device.Close();
                // Pending turns true once the scanner dials in again; SpinUntil polls it for up to
                // 5 seconds.
                Assert.True(SpinWait.SpinUntil(listener.Pending, 5000), "no connection after a reset");
                // This second connection is accepted and closed at once with nothing unread, so
                // this time the scanner sees an orderly close, not a reset.
                listener.AcceptTcpClient().Close();

                // A third connection shows the scanner also connects again after the orderly
                // close.
                Assert.True(SpinWait.SpinUntil(listener.Pending, 5000), "no connection after a close");
                using (listener.AcceptTcpClient())
                {
                    // Connected may be set after the listener's accept returns, so it is polled
                    // rather than read once.
                    Assert.True(SpinWait.SpinUntil(() => scanner.Connected, 5000));
                    scanner.Disconnect();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData("reset")]
        [InlineData("Disconnect")]
        [InlineData("Disconnect in the scan's handler")]
        public void A_Bluetooth_scanner_reads_an_STX_framed_scan_and_is_disconnected_when_its_connection_resets_or_it_is_disconnected(string end)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // AutoReconnect is off so that once the connection ends, Connected stays false and the
            // final poll can see it.
            Bluetooth scanner = new Bluetooth(null, "Pocket", "001122334455") { AutoReconnect = false };
            string scanned = null;
            // In the third case Disconnect is called from inside the scan's own handler, on the
            // read callback's thread. The test then expects the scanner to end disconnected with
            // nothing escaping that callback.
            scanner.OnBarcodeScanned += (s, e) => { scanned = e.Data; if (end == "Disconnect in the scan's handler") scanner.Disconnect(); };
            // No radio here: a TCP stream stands in for the RFCOMM one and is read as Connect does.
            using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (Socket device = listener.AcceptSocket())
            {
                // The private fields are found by name. A renamed field makes GetField return
                // null, and the test then fails with a NullReferenceException.
                Func<string, FieldInfo> field = name => typeof(Bluetooth).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                // The client end of the loopback pair becomes the scanner's stream. Connected is
                // set by hand because Connect is never called.
                field("stream").SetValue(scanner, client.GetStream());
                scanner.Connected = true;
                // DataAvailable is bound to this scanner instance as an AsyncCallback so it can be
                // wrapped before the read is started.
                var dataAvailable = (AsyncCallback)typeof(Bluetooth).GetMethod("DataAvailable", BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(typeof(AsyncCallback), scanner);
                // The test host swallows what escapes a thread-pool callback; a process ends on it.
                Exception escaped = null;
                AsyncCallback read = r => { try { dataAvailable(r); } catch (Exception ex) { escaped = ex; } };
                // The read fills the scanner's own rawData buffer, and its IAsyncResult is stored
                // in the scanner's AsyncResult field.
                byte[] buffer = (byte[])field("rawData").GetValue(scanner);
                field("AsyncResult").SetValue(scanner, client.GetStream().BeginRead(buffer, 0, buffer.Length, read, null));

                // An STX-framed scan ending in a carriage return; the handler is expected to see
                // only "S-9".
                device.Send(Encoding.ASCII.GetBytes("\u0002S-9\r"));
                Assert.True(SpinWait.SpinUntil(() => scanned != null, 5000));
                Assert.Equal("S-9", scanned);
                // Closed with the scan's echo unread, the connection is reset. Disconnect, with no
                // scan coming, returns at once.
                Thread.Sleep(100);
                // Each case ends the connection a different way. "reset" closes the device socket.
                // "Disconnect" calls Disconnect on a worker thread with a 5-second limit, so a
                // hang fails the test instead of blocking it. The handler case has already called
                // Disconnect.
                if (end == "reset")
                    device.Close();
                else if (end == "Disconnect")
                    Assert.True(System.Threading.Tasks.Task.Run(() => scanner.Disconnect()).Wait(5000), "Disconnect hangs");
                Assert.True(SpinWait.SpinUntil(() => !scanner.Connected, 5000), "still connected after " + end);
                // Checked last, after the callback has had its chance to run to completion.
                Assert.Null(escaped);
            }
            listener.Stop();
        }

        [Fact]
        public void A_HID_scanner_joins_the_reports_of_a_scan_and_reads_the_AIM_prefix()
        {
            // No device here: the reports are handed on as the device's reader thread does.
            HidScanner scanner = (HidScanner)ScannerList.CreateScanner(null, InterfaceType.HID, "Bench", "3118,2305");
            // Set by the handler. It stays null if the reports are never joined into a scan, and
            // the assertions below then throw.
            BarcodeScannedEventArgs scanned = null;
            scanner.OnBarcodeScanned += (s, e) => scanned = e;
            try
            {
                // Connected is forced true after Connect. The private _device is read only after
                // Connect has run.
                scanner.Connect();
                scanner.Connected = true;
                // The private HIDDevice and its OnDataRecieved delegate are reached by reflection;
                // invoking that delegate is how each report reaches the scanner.
                var device = (HIDDevice)typeof(HidScanner).GetField("_device", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scanner);
                var reports = (DataRecievedEventHandler)typeof(HIDDevice).GetField("OnDataRecieved", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);

                // Report id, data length, AIM prefix, data; byte 63 is set while more reports follow.
                foreach (string part in new[] { "WS-", "0042" })
                {
                    // Worked layout: report[0] is 2, and report[1] is 3 for "WS-" and 4 for
                    // "0042", so the length leaves out the 3-byte "]C0". The prefix and data start
                    // at byte 2. report[63] is 1 on the first report and 0 on the last.
                    byte[] report = new byte[64];
                    report[0] = 2;
                    report[1] = (byte)part.Length;
                    Encoding.ASCII.GetBytes("]C0" + part).CopyTo(report, 2);
                    report[63] = (byte)(part == "WS-" ? 1 : 0);
                    reports(device, new DataRecievedEventArgs(report));
                }

                // "WS-" and "0042" joined give "WS-0042", and the "]C0" prefix gives Code128.
                Assert.Equal(Symbology.Code128, scanned.Symbology);
                Assert.Equal("WS-0042", scanned.Data);
            }
            finally
            {
                // Dispose sits in finally, so the scanner is disposed even when an assertion
                // fails.
                scanner.Dispose();
            }
        }

        [Fact]
        public void A_keyboard_wedge_scanner_reads_the_characters_typed_between_its_start_and_end_keys()
        {
            // The settings string "113,13" gives the start key 113 and the end key 13; the test
            // types the end key with the character '\r'.
            BarcodeScanner scanner = ScannerList.CreateScanner(null, InterfaceType.KeyboardWedge, "Wedge", "113,13");
            BarcodeScannedEventArgs scanned = null;
            scanner.OnBarcodeScanned += (s, e) => scanned = e;
            // As the message loop does: a key-down that no filter holds back is translated into its
            // character, which the filters see next. True when the key's character is held back.
            Func<int, char, bool> type = (key, character) =>
            {
                // 0x0100 and 0x0102 are the Windows key-down and character messages, each carrying
                // the key code or character in WParam.
                Message down = Message.Create(IntPtr.Zero, 0x0100, (IntPtr)key, IntPtr.Zero);
                // A held-back key-down gets no character message, which mirrors how the message
                // loop skips translation for it.
                if (((IMessageFilter)scanner).PreFilterMessage(ref down))
                    return true;
                Message typed = Message.Create(IntPtr.Zero, 0x0102, (IntPtr)character, IntPtr.Zero);
                return ((IMessageFilter)scanner).PreFilterMessage(ref typed);
            };

            // Walk-through: 'a' before the start key passes through (false). Key 113 is held back.
            // Each character of "]C0WS-1", sent with itself as the key code, is held back. Key 13
            // ends the scan and is also held. The final 'a' passes through again, showing the
            // scanner has left its scan.
            Assert.False(type(65, 'a'));
            Assert.True(type(113, '\0'));
            Assert.All("]C0WS-1", c => Assert.True(type(c, c)));
            Assert.True(type(13, '\r'));
            Assert.False(type(65, 'a'));

            // The "]C0" prefix gave Code128 and was stripped, leaving "WS-1".
            Assert.Equal(Symbology.Code128, scanned.Symbology);
            Assert.Equal("WS-1", scanned.Data);
        }

        [Fact]
        public void A_scan_that_matches_a_label_barcode_raises_its_type_and_properties()
        {
            // A SoftwareScanner is driven through GetBarcode alone, with no device, against the
            // constructor's single label.
            SoftwareScanner scanner = new SoftwareScanner();
            RegularExpressionScannedEventArgs detected = null;
            bool unknown = false;
            scanner.OnRegularExpressionDetected += (s, e) => detected = e;
            scanner.OnUnknownBarcodeScanned += (s, e) => unknown = true;

            // Code128 "C000987" fits ^C(?<Value>\d+)$. GetBarcode returns the label's own Barcode
            // instance and raises the expression event, not the unknown one.
            Barcode match = scanner.GetBarcode(Symbology.Code128, "C000987");

            Assert.Same(LabelList.Items[0].Barcodes[0], match);
            Assert.False(unknown);
            Assert.Equal("ComponentId", detected.Type);
            Assert.Equal("C000987", detected.RawData);
            // Properties holds each named group's capture under the group's name.
            Assert.Equal("000987", detected.Properties["Value"]);
        }

        [Theory]
        [InlineData(Symbology.Code128, "X000987")]
        [InlineData(Symbology.QR, "C000987")]
        public void A_scan_that_no_label_barcode_matches_in_data_and_symbology_raises_the_unknown_event(Symbology symbology, string data)
        {
            // The two cases are both misses. "X000987" fails the expression. "C000987" fits it but
            // is QR, not the barcode's Code128, so a match needs both the data and the symbology
            // to agree.
            SoftwareScanner scanner = new SoftwareScanner();
            BarcodeScannedEventArgs unknown = null;
            bool detected = false;
            scanner.OnUnknownBarcodeScanned += (s, e) => unknown = e;
            scanner.OnRegularExpressionDetected += (s, e) => detected = true;

            // A miss returns null and raises the unknown event with the scan's symbology and data
            // unchanged.
            Assert.Null(scanner.GetBarcode(symbology, data));

            Assert.False(detected);
            Assert.Equal(symbology, unknown.Symbology);
            Assert.Equal(data, unknown.Data);
        }

        [Fact]
        public void A_plugin_modifies_the_scan_before_it_is_matched_and_the_change_is_logged()
        {
            // The CSV log is written relative to the current directory, so the test moves into a
            // fresh temp folder and restores the old directory in finally.
            string previous = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Directory.SetCurrentDirectory(folder);
                // The plugin rewrites a leading "CID:" to "C". "CID:555" becomes "C555", which
                // then fits ^C(?<Value>\d+)$ and gives Value "555".
                BarcodeScanner.Plugins.Add(new RegexModifier { Pattern = "^CID:", Replacement = "C" });
                // The scanner's name, "Bench", is one of the fields written to the log line.
                SoftwareScanner scanner = new SoftwareScanner { Name = "Bench" };
                RegularExpressionScannedEventArgs detected = null;
                scanner.OnRegularExpressionDetected += (s, e) => detected = e;

                scanner.GetBarcode(Symbology.Code128, "CID:555");

                Assert.Equal("C555", scanner.Data);
                Assert.Equal("555", detected.Properties["Value"]);
                // The second line of the file is the entry checked. EndsWith skips its leading
                // field and checks the plugin type, scanner name, symbology, old data and new
                // data, comma-separated in that order.
                string[] log = File.ReadAllLines(Path.Combine(folder, "Barcode Modifications.csv"));
                Assert.EndsWith(",RegexModifier,Bench,Code128,CID:555,C555", log[1]);
            }
            finally
            {
                // Restored before the delete, so the folder is no longer the process's current
                // directory when it is removed.
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void A_label_list_round_trips_through_xml()
        {
            // Colors are compared by ToArgb below, because Color equality also compares whether a
            // color is named, which a read-back value need not keep.
            BarcodeLabel label = new BarcodeLabel("Wheel tag") { BackgroundColor = System.Drawing.Color.Yellow, WidthInInches = 3.5f };
            label.Barcodes.Add(new Barcode(Symbology.QR, "W1") { Type = "WorkInProgress", Expression = "^W(?<Value>.+)$", Color = System.Drawing.Color.Navy, Orientation = 90, Left = 12 });
            BarcodeLabelList list = new BarcodeLabelList { label };

            BarcodeLabelList read = BarcodeLabelList.FromXml(list.ToXml());

            BarcodeLabel readLabel = Assert.Single(read);
            Assert.Equal("Wheel tag", readLabel.Description);
            Assert.Equal(System.Drawing.Color.Yellow.ToArgb(), readLabel.BackgroundColor.ToArgb());
            Assert.Equal(3.5f, readLabel.WidthInInches);
            Barcode barcode = Assert.Single(readLabel.Barcodes);
            // The fields are compared as two arrays, so one failure shows them all; Left is
            // compared as the float 12f.
            Assert.Equal(new object[] { Symbology.QR, "W1", "WorkInProgress", "^W(?<Value>.+)$", System.Drawing.Color.Navy.ToArgb(), 90, 12f },
                         new object[] { barcode.Symbology, barcode.Text, barcode.Type, barcode.Expression, barcode.Color.ToArgb(), barcode.Orientation, barcode.Left });
            // IsMatch with QR "W77" shows the expression came back as a working pattern: it fits
            // ^W(?<Value>.+)$.
            Assert.True(readLabel.IsMatch(Symbology.QR, "W77"));
        }

        [Theory]
        [InlineData("Component tag", "New Barcode 2")]
        // A new definition named as one already there is added under a copy's name.
        [InlineData("New Barcode 2", "New Barcode 2(Copy #1)")]
        public void The_pattern_wizard_adds_a_new_definition_to_the_label_list_when_it_completes_and_gives_each_scanner_back_its_handlers(string existing, string added)
        {
            // With "Component tag", the new definition gets its default name "New Barcode 2". With
            // "New Barcode 2" already taken, it gets the copy name instead.
            LabelList.Items[0].Description = existing;
            SoftwareScanner first = new SoftwareScanner(), second = new SoftwareScanner();
            string heard = "";
            first.OnBarcodeScanned += (s, e) => heard += "1";
            second.OnBarcodeScanned += (s, e) => heard += "2";
            // Each scanner's handler appends its own digit. The final "12" shows both scanners
            // still raise OnBarcodeScanned after the wizard, in order.
            ScannerList.Items.AddRange(new[] { first, second });
            using (DefineBarcodePattern form = new DefineBarcodePattern())
            {
                form.Show();
                // The wizard is found by control name with a recursive search. Page 1 is selected
                // before the add button is clicked, then the pages are stepped one at a time,
                // never jumped, up to the last page.
                var wizard = (DevExpress.DXCore.Controls.XtraWizard.WizardControl)form.Controls.Find("wizardControl1", true)[0];
                wizard.SelectedPageIndex = 1;
                ((Button)form.Controls.Find("button_AddDefinition", true)[0]).PerformClick();
                while (wizard.SelectedPageIndex < wizard.Pages.Count - 1)
                    wizard.SelectedPageIndex++;
                form.Close();
            }

            // The original label keeps its place at index 0 and the new one is appended after it.
            Assert.Equal(new[] { existing, added }, LabelList.Items.Select(l => l.Description));
            Assert.Equal(Symbology.Code128, LabelList.Items[1].Barcodes.Single().Symbology);
            // Code39 "X" matches no label, yet each scanner's handler still fires.
            first.GetBarcode(Symbology.Code39, "X");
            second.GetBarcode(Symbology.Code39, "X");
            Assert.Equal("12", heard);
        }

        [Fact]
        public void The_label_builder_adds_a_static_text_and_a_barcode_and_a_scan_fills_the_selected_barcode()
        {
            BarcodeLabel label = new BarcodeLabel("Axle tag");
            SoftwareScanner scanner = new SoftwareScanner();
            // Registered so that its scan can reach the builder; it is removed in finally, before
            // Dispose clears the list.
            ScannerList.Items.Add(scanner);
            try
            {
                using (Form form = new Form())
                using (LabelBuilder builder = new LabelBuilder { Dock = DockStyle.Fill })
                {
                    form.Controls.Add(builder);
                    form.Show();
                    builder.Label = label;
                    // OnClick is protected, so it is invoked by reflection on each button. Add
                    // Text comes first, then Add Barcode, which leaves the new barcode as the
                    // selection.
                    MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                    onClick.Invoke(builder.Controls.Find("button_AddText", true)[0], new object[] { EventArgs.Empty });
                    onClick.Invoke(builder.Controls.Find("button_AddBarcode", true)[0], new object[] { EventArgs.Empty });

                    Barcode barcode = Assert.Single(label.Barcodes);
                    Assert.Same(barcode, builder.SelectedBarcode);
                    // Two picture boxes: one for the static text and one for the barcode.
                    Assert.Equal(2, builder.Controls.Find("sizeablePanel_Label", true)[0].Controls.OfType<PictureBox>().Count());

                    // The Code39 scan "AX-77" is written into the selected barcode, both its text
                    // and its symbology.
                    scanner.GetBarcode(Symbology.Code39, "AX-77");

                    Assert.Equal(new object[] { "AX-77", Symbology.Code39 }, new object[] { barcode.Text, barcode.Symbology });

                    // The wizard's Back and Next set the label again: the panel then shows its barcode once.
                    builder.Label = label;
                    // Setting the same label a second time must not add a second picture box for
                    // the barcode.
                    Assert.Single(builder.Controls.Find("sizeablePanel_Label", true)[0].Controls.OfType<PictureBox>());
                    // The static text's properties stay shown, and editing them no longer looks for its box.
                    builder.Controls.Find("textBox_StaticTextValue", true)[0].Text = "Changed";
                }
            }
            finally
            {
                ScannerList.Items.Remove(scanner);
            }
        }

        [Fact]
        public void The_RS232_config_control_produces_the_settings_string_its_scanner_reads_and_a_port_alone_opens_at_9600_8N1()
        {
            // Settings order: port, baud rate, data bits, parity, stop bits.
            RS232Scanner scanner = new RS232Scanner(null, "Line", "COM1,9600,8,None,One");
            // The control writes its selections back to scanner.Parameters by the time it is
            // disposed, which is when they are read below.
            using (controlConfigRS232Scanner control = new controlConfigRS232Scanner { Scanner = scanner })
            {
                ((ComboBox)control.Controls.Find("comboBox_BaudRate", true)[0]).SelectedItem = "19200";
                ((ComboBox)control.Controls.Find("comboBox_Settings", true)[0]).SelectedItem = "7,E,2";
            }

            // Parsing the written string in a new scanner checks that control and parser agree:
            // "7,E,2" at 19200 becomes 7 data bits, Even parity and Two stop bits.
            RS232Scanner read = new RS232Scanner(null, "Line", scanner.Parameters);

            Assert.Equal(new object[] { "COM1", 19200, 7, Parity.Even, StopBits.Two },
                         new object[] { read.PortName, read.BaudRate, read.DataBits, read.Parity, read.StopBits });
            // A settings string that names only the port opens it at 9600 8N1.
            Assert.Equal("COM3,9600,8,None,One", new RS232Scanner(null, "Line", "COM3").Parameters);
        }

        [Fact]
        public void An_RS232_scanner_whose_port_cannot_be_reopened_after_a_line_error_stays_disconnected()
        {
            RS232Scanner scanner = new RS232Scanner(null, "Line", "COM3");
            // No port here: the line error is handed on as the port's event thread does.
            typeof(RS232Scanner).GetMethod("_ErrorReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scanner, new object[] { null, null });
            Assert.False(scanner.Connected);
        }

        [Fact]
        public void The_TcpIp_HID_and_keyboard_wedge_config_controls_produce_the_settings_strings_their_scanners_read()
        {
            // Finds a text box by name anywhere within the given control.
            Func<Control, string, TextBox> box = (control, name) => (TextBox)control.Controls.Find(name, true)[0];
            IPScanner ip = new IPScanner(null, "Dock", "127.0.0.1,5000");
            HidScanner hid = new HidScanner(null, "Bench", "1,2");
            KeyboardWedgeScanner wedge = new KeyboardWedgeScanner(null, "Wedge", "2,13");
            try
            {
                using (controlConfigTcpIpScanner control = new controlConfigTcpIpScanner { Scanner = ip })
                {
                    box(control, "textBox_Address").Text = "10.1.2.3";
                    box(control, "textBox_Port").Text = "4001";
                    // Only the TCP/IP control has ValidateChildren run. For the HID and wedge
                    // controls, setting the text alone has to reach Parameters.
                    control.ValidateChildren();
                }
                using (controlConfigHIDScanner control = new controlConfigHIDScanner { Scanner = hid })
                {
                    box(control, "textBox_VendorID").Text = "3118";
                    box(control, "textBox_DeviceID").Text = "2305";
                    box(control, "textBox_SerialNumber").Text = "SN7";
                }
                using (controlConfigKeyboardWedgeScanner control = new controlConfigKeyboardWedgeScanner { Scanner = wedge })
                {
                    box(control, "textBox_STX").Text = "113";
                    box(control, "textBox_ETX").Text = "9";
                }

                // Each written string is parsed by a new scanner and written out again, so a value
                // the parser drops or reorders changes the result.
                Assert.Equal("10.1.2.3,4001", new IPScanner(null, "Dock", ip.Parameters).Parameters);
                Assert.Equal("3118,2305,SN7", new HidScanner(null, "Bench", hid.Parameters).Parameters);
                Assert.Equal("113,9", new KeyboardWedgeScanner(null, "Wedge", wedge.Parameters).Parameters);
            }
            finally
            {
                // Only the HID scanner is disposed in finally.
                hid.Dispose();
            }
        }

        [Fact]
        public void The_embedded_barcode_fonts_load()
        {
            // Checked by family name, which is what loading the embedded fonts yields.
            Assert.Equal("Code 128", BarcodeFonts.Code128Font.FontFamily.Name);
            Assert.Equal("Free 3 of 9", BarcodeFonts.Code39Font.FontFamily.Name);
        }
    }
}
