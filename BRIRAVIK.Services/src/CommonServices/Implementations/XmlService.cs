/*
 * Downloads XML over HTTP with fixed network credentials, and moves objects to and from XML
 * strings with XmlSerializer. It also imports and exports lists through Windows file dialogs.
 * ImportXml runs each chosen file through DeserializeXml, and ExportXml builds its text with
 * SerializeListXml before asking for a path. Apart from GetXmlFromUrl, each method catches every
 * exception, logs it and returns a fallback value. GetXmlFromUrl lets network and parse errors
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class XmlService : IXmlService
    {
        private string Username = "support@vendor.example";
        private string Password = "<password>";
        /// <summary>
        /// Holds the password copy from the most recent GetXmlFromUrl call. Each call replaces it
        /// with a new instance.
        /// </summary>
        private SecureString _securePassword;

        public string GetXmlFromUrl(string url)
        {
            // The SecureString is rebuilt char by char on every call, so earlier instances are
            // never reused.
            _securePassword = new SecureString();
            Password.ToCharArray().ToList().ForEach(s => _securePassword.AppendChar(s));
            var webClient = new WebClient { Credentials = new NetworkCredential(Username, _securePassword) };
            string xmlString;
            // The using block disposes the WebClient right after the download, before any parsing
            // starts.
            using (var client = webClient)
            {
                xmlString = client.DownloadString(url);
            }

            var xmlResponse = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities that the
            // downloaded text refers to.
            xmlResponse.XmlResolver = null;
            xmlResponse.LoadXml(xmlString);

            // LoadXml throws XmlException on text that is not well-formed XML, so only well-formed
            // markup gets here. InnerXml returns the parsed document written back out, so its
            // whitespace and formatting may differ from the downloaded text.
            var xmlContent = xmlResponse.InnerXml;
            return xmlContent;

        }

        public T DeserializeXml<T>(string xml)
        {
            try
            {
                // Blank input returns default(T), the same value a parse failure returns, so
                // callers cannot tell the two apart.
                if (string.IsNullOrWhiteSpace(xml))
                    return default(T);

                var serializer = new XmlSerializer(typeof(T));

                var reader = new StringReader(xml);
                var outObj = (T)serializer.Deserialize(reader);
                // Close runs only when Deserialize succeeds; on a throw the reader is left to the
                // garbage collector.
                reader.Close();

                return outObj;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return default(T);
            }
        }

        public string SerializeListXml<T>(List<T> listOfDbObjects)
        {
            try
            {
                // The serializer is built from the runtime type, so a null list throws here and
                // the method returns an empty string.
                var serializer = new XmlSerializer(listOfDbObjects.GetType());

                var writer = new StringWriter();
                serializer.Serialize(writer, listOfDbObjects);
                writer.Close();

                // StringWriter keeps its buffer after Close, so ToString still returns the full
                // XML.
                var xml = writer.ToString();
                return xml;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return string.Empty;
            }
        }

        public List<T> DeserializeListXml<T>(string xml)
        {
            try
            {
                // Blank input returns null, but a parse failure returns an empty list, so null
                // always means the input was blank.
                if (string.IsNullOrWhiteSpace(xml))
                    return null;

                var serializer = new XmlSerializer(typeof(List<T>));

                var reader = new StringReader(xml);
                var listObj = (List<T>)serializer.Deserialize(reader);
                reader.Close();

                return listObj;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return new List<T>();
            }
        }

        public string SerializeXml<T>(T objects)
        {
            try
            {
                // GetType makes the serializer use the object's actual runtime type rather than T.
                // A null argument throws, and the catch returns an empty string.
                var serializer = new XmlSerializer(objects.GetType());

                var writer = new StringWriter();
                serializer.Serialize(writer, objects);
                writer.Close();

                var xml = writer.ToString();
                return xml;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Import database xml data from local file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="typeOfObjects"></param>
        /// <param name="allowMultiSelect">Allow multiple file selections</param>
        /// <returns></returns>
        public List<T> ImportXml<T>(T typeOfObjects, bool allowMultiSelect = false)
        {
            try
            {
                string file = "";
                var openFileDialog = new OpenFileDialog
                {
                    RestoreDirectory = true,
                    Title = "Open Xml File",
                    CheckFileExists = true,
                    CheckPathExists = true,
                    DefaultExt = "xml",
                    Filter = "Xml files (*.xml)|*.xml",
                    Multiselect = allowMultiSelect
                };

                List<T> listOfObjectsFromFile = new List<T>();

                // If the dialog is cancelled, the method returns an empty list rather than null,
                // so null always means an error was caught.
                if (openFileDialog.ShowDialog() != DialogResult.OK) return new List<T>();

                // FileNames holds a single entry unless allowMultiSelect is true. Lists from
                // several files are joined in the order the dialog gives.
                foreach (string selectedFile in openFileDialog.FileNames)
                {
                    var filestream = new StreamReader(selectedFile);
                    file = filestream.ReadToEnd();
                    filestream.Close();
                    // Each file must hold a serialized List<T>; all of its elements are kept. A
                    // file that yields no list makes AddRange throw on null, and the catch then
                    // returns null for the whole import.
                    listOfObjectsFromFile.AddRange(DeserializeXml<List<T>>(file));
                }

                return listOfObjectsFromFile;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Xml of database objects to local machine
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="listOfDbObjects"></param>
        /// <param name="defaultFileName"></param>
        public void ExportXml<T>(List<T> listOfDbObjects, string defaultFileName = "")
        {
            try
            {
                // Serialization happens before the dialog. If it fails, xml is empty and the
                // chosen file gets only a line break.
                string xml = SerializeListXml(listOfDbObjects);

                var openSaveDialog = new SaveFileDialog();
                openSaveDialog.Filter = "Xml File|*.xml";
                openSaveDialog.Title = "Save Xml File";
                openSaveDialog.FileName = defaultFileName;
                openSaveDialog.CheckPathExists = true;

                if (openSaveDialog.ShowDialog() != DialogResult.OK) return;

                // StreamWriter overwrites any existing file at the chosen path.
                StreamWriter sw = new StreamWriter(openSaveDialog.FileName);
                sw.WriteLine(xml);
                sw.Close();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

    }
}
