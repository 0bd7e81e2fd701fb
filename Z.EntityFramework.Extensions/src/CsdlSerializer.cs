/*
 * Deserializes an XML string into an instance of T through XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions;

static class CsdlSerializer {
    internal static T DeserializeXml<T>(this string @this) {
        var serializer = new XmlSerializer(typeof(T)); var stringReader = new StringReader(@this);
        // A DTD makes reading throw, and a null resolver leaves external references unloaded.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (var xmlReader = XmlReader.Create(stringReader, settings)) {
            return (T)serializer.Deserialize(xmlReader);
        }
    }
}
