/*
 * Holds a list of UpdateSuite items that round-trips through XML with DataContractSerializer,
 * using UpdateApp, UpdateSuiteVersion and UpdateSuite as known types. ToXML writes indented UTF-8
 * through the same flush, rewind and read-back steps as UpdateShopList. FromXML rewrites the old
 * namespace, reads the list with no fallback, and then points each version's Parent at the suite
 * that contains it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace NorraZo
{
    public class UpdateSuiteList : List<UpdateSuite>
    {
        public UpdateSuiteList()
        { }

        public UpdateSuiteList(List<UpdateSuite> list)
            : base(list)
        { }

        public UpdateSuiteList(IEnumerable<UpdateSuite> collection)
            : base(collection)
        { }

        public string ToXML()
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(GetType(), IncludeTypes);
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false }))
                {
                    serializer.WriteObject(writer, this);
                    writer.Close();
                    // Rewinds after Close has flushed the writer, so the StreamReader starts at
                    // the first byte.
                    stream.Seek(0, SeekOrigin.Begin);

                    using (var r = new StreamReader(stream))
                        return r.ReadToEnd();
                }
            }
        }

        public static UpdateSuiteList FromXML(string xml)
        {
            // Convert old namespace to new namespace
            xml = xml.Replace("xmlns=\"http://schemas.datacontract.org/2004/07/UpdateService\"", "xmlns=\"http://schemas.datacontract.org/2004/07/NorraZo\"");
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                var serializer = new DataContractSerializer(typeof(UpdateSuiteList), IncludeTypes);

                ms.Seek(0, SeekOrigin.Begin);
                // Unlike UpdateShopList, any read failure here propagates to the caller.
                UpdateSuiteList suites = (UpdateSuiteList)serializer.ReadObject(ms);
                foreach (var s in suites)
                {
                    // Every suite must have a non-null Versions collection, or this loop throws
                    // NullReferenceException.
                    foreach (var v in s.Versions)
                    {
                        // Links each loaded version back to its owning suite, so code holding only
                        // a version can reach the suite.
                        v.Parent = s;
                    }
                }
                return suites;
            }
        }

        public static List<Type> IncludeTypes = new List<Type>() { typeof(UpdateApp), typeof(UpdateSuiteVersion), typeof(UpdateSuite) };
    }
}
