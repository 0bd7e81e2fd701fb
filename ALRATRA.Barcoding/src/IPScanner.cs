/*
 * Connects to a barcode scanner over TCP at Address and Port, which come from the "address,port"
 * Parameters string. Connect opens the socket and starts an asynchronous read. Each DataAvailable
 * callback echoes the chunk back, adds it to rawchar and starts the next read. When a carriage
 * return or line feed ends a scan, a leading symbology prefix or an STX frame has already been
 * stripped, and the base BarcodeScanned handles Symbology and Data. A failed connect, or a
 * connection the device closes or resets, is retried through AutoReconnectMethod while
 * AutoReconnect is set.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using ALRATRA.Plugins;



namespace ALRATRA.Barcoding
{
    [Serializable]
    public class IPScanner : BarcodeScanner
    {
        //IP Scanner Properties
        #region IP Scanner Properties
        public string Address
        {
            get;
            set;
        }

        public Int32 Port
        {
            get;
            set;
        }

        [NonSerialized]
        private TcpClient client;

        [NonSerialized]
        private NetworkStream stream;

        [Bindable(true, BindingDirection.OneWay)]
        public bool AutoReconnect
        {
            get { return _autoreconnect; }
            set { _autoreconnect = value; }
        }

        #endregion IP Scanner Properties

        //AutoReconnect
        private IAsyncResult AsyncResult;
        private Timer AutoReconnectTimer;
        /// <summary>
        /// Runs for the retry timer and as the reconnect handler passed to the base EndRead and
        /// BeginRead. It does nothing once AutoReconnect is false, and Connect itself does nothing
        /// while Connected is true.
        /// </summary>
        private void AutoReconnectMethod(Object Sender)
        {
            if (AutoReconnect)
                Connect();
        }

        //Event Case processing
        public String rawchar = "";
    
        /// <summary>
        /// Holds one read. A scan longer than 200 bytes, or one sent in pieces, is joined across
        /// reads in rawchar. The buffer is cleared after each chunk, so decoding the whole buffer
        /// sees only the new bytes.
        /// </summary>
        private Byte[] rawData = new Byte[200];

        //Flag to determine whether a symbology has been set.
        Boolean symbologyFound = false;

        /// <summary>
        /// Defaults to true, so a new scanner retries failed connections unless told otherwise.
        /// </summary>
        private bool _autoreconnect = true;


        #region Constructors

        /// <summary>
        /// Only stores the name and fills Address and Port through the Parameters setter; nothing
        /// connects until Connect is called.
        /// </summary>
        public IPScanner(SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.TcpIp)
        {
            Name = name;
            Parameters = parameters;
        }

        #endregion Constructors

        #region Methods

        public override void Connect()
        {
            if (Connected == false)
            {
                try
                {
                    client = new TcpClient(Address, Port);
                    stream = client.GetStream();

                    stream.ReadTimeout = 1000;
                    stream.WriteTimeout = 1000;

                    ScannerConnected();
                    Connected = true;
                    // Starts the read loop; each DataAvailable call ends this read and begins the
                    // next, so only one read is outstanding.
                    AsyncResult = stream.BeginRead(rawData, 0, rawData.Length, new AsyncCallback(DataAvailable), null);
                }
                catch
                {
                    if (AutoReconnect)
                    {
                        // The Change call at once moves the single firing to 30 seconds. Each
                        // failed Connect sets up another such timer, so attempts repeat every 30
                        // seconds while AutoReconnect holds.
                        AutoReconnectTimer = new Timer(new TimerCallback(AutoReconnectMethod), null, 60, Timeout.Infinite);
                        AutoReconnectTimer.Change(30000, Timeout.Infinite);
                    }

                }
            }
        }

        private void DataAvailable(IAsyncResult result)
        {
            // The returned byte count is what this chunk holds; the decoded text still has the
            // trailing zero bytes of the cleared buffer trimmed off. None: the stream was closed, by
            // Disconnect or by the scanner (then, with AutoReconnect set, it is connected again as
            // the reconnect timer does), and the read loop ends without a new BeginRead.
            int count = EndRead(stream, result, AutoReconnectMethod);
            if (count == 0)
                return;

            try
            {
                //Send Data back.
                stream.Write(rawData, 0, count);
                //Process received data
                Char[] c = System.Text.Encoding.UTF8.GetString(rawData).ToCharArray();
                // A scan split over reads builds up here: chunks 123 and 45\r give rawchar
                // 12345\r. After a finished scan rawchar is null, and adding text to null yields
                // just the new text.
                rawchar += new String(c).TrimEnd('\0');
                stream.Flush();

                Array.Clear(rawData, 0, rawData.Length);

                if (rawchar != String.Empty)
                {
                    Data = "";

                    //Handle non-standard symbologies (for whatever reason?!?!?!)
                    if (!symbologyFound)
                    {
                        Symbology = Symbology.Unknown;
                    }

                    // A frame that starts with the STX character (0x02) and ends with a carriage
                    // return is taken whole: STX ABC CR gives Data ABC with Symbology Unknown.
                    if ((rawchar[0] == 0x02) && (rawchar[rawchar.Length - 1] == '\r'))
                    {
                        //Non Standard Code40 SM Windows Mobile
                        Symbology = Symbology.Unknown;
                        Data = rawchar.Substring(1, rawchar.Length - 2);
                    }

                    else
                    {
                        //Symbology Character Test, this should be standard however some dev team got creative and try to process the barcode.
                        try
                        {
                            if (!symbologyFound)
                            {
                                // Tries each Symbology value's string prefix in enum order. The
                                // first prefix that rawchar starts with is removed, always as
                                // three characters. symbologyFound then stops the search for the
                                // rest of that scan's chunks, and a value whose prefix lookup
                                // throws is skipped.
                                foreach (Symbology ss in Enum.GetValues(typeof(Symbology)))
                                {
                                    try
                                    {
                                        string prefix = StringValueAttribute.GetStringValue(ss);
                                        if (rawchar.StartsWith(prefix))
                                        {
                                            rawchar = rawchar.Substring(3);
                                            Symbology = ss;
                                            symbologyFound = true;
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            Data = rawchar;
                        }
                        catch
                        {
                        }
                    }

                    //Handle the carriage return term character and process the barcode
                    if (rawchar.EndsWith("\r") || rawchar.EndsWith("\n"))
                    {
                        // Example: a matching three-character prefix followed by 12345\r leaves
                        // Data as 12345. The flag and rawchar are then reset so the next scan
                        // starts fresh.
                        Data = Data.TrimEnd('\r', '\n');
                        BarcodeScanned();
                        symbologyFound = false;
                        rawchar = null;
                    }
                }
            }
            finally
            {
                // Re-arms the read loop after every chunk, even if processing threw; a stream closed
                // by Disconnect meanwhile ends it, a failed connection reconnects as above.
                AsyncResult = BeginRead(stream, rawData, new AsyncCallback(DataAvailable), AutoReconnectMethod);
            }
        }

        public override void Disconnect()
        {
            try
            {
                // Any exception here is swallowed and leaves Connected unchanged, for example when
                // no connection was ever made and stream is null. Disposing the timer cancels a
                // pending retry.
                stream.Close(3000);
                client.Close();
                client = null;
                if (AutoReconnectTimer != null)
                    AutoReconnectTimer.Dispose();
                ScannerDisconnected();
                Connected = false;
            }
            catch
            {}
        }

        public override bool AutoDetect()
        {
            return false;
        }

        #endregion Methods

        #region Operating System Overrides
        public override String ToString()
        {
            string s = "";
            s += Name + ",";
            s += ID.ToString() + ",";
            return s;
        }
        #endregion Operating System Overrides


        #region Abstract Method Overrides
        public override string Parameters
        {
            get
            {
                return Address.ToString() + "," + Port.ToString();
            }
            set
            {
                if (value == null)
                    return;

                string[] parameters = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parameters != null)
                {
                    try
                    {
                        Address = parameters[0].ToString();
                    }
                    catch
                    {
                        Address = "127.0.0.1";
                    }

                    try
                    {
                        Port = Convert.ToInt32(parameters[1]);
                    }
                    catch
                    {
                        Port = 9600;
                    }
                }
            }
        }
        #endregion Abstract Method Overrides

    }
}
