using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Scanner that types its scans as keystrokes into this application. A scan starts with the key
    /// whose key code is StartOfTextChar and ends with the key EndOfTextChar; the characters typed
    /// in between are the scan and don't reach the focused control. Of those keys only the
    /// characters are held back: a key-down held back is never translated into a character.
    /// Parameters is "StartOfTextChar,EndOfTextChar", key codes in decimal (e.g. "2,13").
    /// </summary>
    [Serializable]
    public class KeyboardWedgeScanner : BarcodeScanner, IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_CHAR = 0x0102;

        [NonSerialized]
        private StringBuilder _buffer;
        private bool _reading;

        public KeyboardWedgeScanner(SynchronizationContext synchronizingObject, string name, string parameters)
            : base(synchronizingObject, InterfaceType.KeyboardWedge)
        {
            Name = name;
            Parameters = parameters;
        }

        public string StartOfTextChar { get; set; }
        public string EndOfTextChar { get; set; }

        public override string Parameters
        {
            get { return StartOfTextChar + "," + EndOfTextChar; }
            set
            {
                if (value == null)
                    return;
                string[] parameters = value.Split(',');
                StartOfTextChar = parameters[0].Trim();
                EndOfTextChar = parameters.Length > 1 ? parameters[1].Trim() : "";
            }
        }

        public override void Connect()
        {
            if (Connected)
                return;
            _reading = false;
            Application.AddMessageFilter(this);
            ScannerConnected();
            Connected = true;
        }

        public override void Disconnect()
        {
            Application.RemoveMessageFilter(this);
            Connected = false;
            ScannerDisconnected();
        }

        public override bool AutoDetect()
        {
            return false;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN)
            {
                string key = ((int)m.WParam & 0xFFFF).ToString();
                if (!_reading && key == StartOfTextChar)
                {
                    _buffer = new StringBuilder();
                    _reading = true;
                    return true;
                }
                if (_reading && key == EndOfTextChar)
                {
                    _reading = false;
                    Scanned(_buffer.ToString());
                    return true;
                }
            }
            if (_reading && m.Msg == WM_CHAR)
                _buffer.Append((char)(int)m.WParam);
            return _reading && m.Msg == WM_CHAR;
        }

        private void Scanned(string text)
        {
            Symbology symbology = Enum.GetValues(typeof(Symbology)).Cast<Symbology>()
                .FirstOrDefault(s => s.GetStringValue() != null && text.StartsWith(s.GetStringValue()));
            if (symbology != Symbology.Unknown)
                text = text.Substring(symbology.GetStringValue().Length);
            Symbology = symbology;
            Data = text;
            BarcodeScanned();
        }

        public override string ToString()
        {
            return Name + "," + ID + ",";
        }
    }
}
