/*
 * Holds a list of UpdateShop items that round-trips through XML with DataContractSerializer, using
 * UpdateShop, UpdateScript and UpdateShopSuite as known types. ToXML writes indented UTF-8.
 * FromXML first rewrites the old data contract namespace to the current one, then reads the root
 * as UpdateShopList; if that throws, it rereads the same bytes as an UpdateShop array using the
 * custom resolver and surrogate, and wraps the result in a new list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using ALRATRA.Logging;

namespace NorraZo
{
    public class UpdateShopList : List<UpdateShop>
    {
        public UpdateShopList()
        { }

        public UpdateShopList(List<UpdateShop> list)
            : base(list)
        { }

        public UpdateShopList(IEnumerable<UpdateShop> collection)
            : base(collection)
        { }

        public string ToXML()
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(GetType(), IncludeTypes);
                // CloseOutput = false keeps the MemoryStream open after the writer closes, so it
                // can be rewound and read back as a string.
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false }))
                {
                    serializer.WriteObject(writer, this);
                    // Close flushes buffered output into the stream; reading before this could
                    // return incomplete XML.
                    writer.Close();
                    stream.Seek(0, SeekOrigin.Begin);

                    using (var r = new StreamReader(stream))
                        return r.ReadToEnd();
                }
            }
        }

        public static UpdateShopList FromXML(string xml)
        {
            // Convert old namespace to new namespace
            xml = xml.Replace("xmlns=\"http://schemas.datacontract.org/2004/07/UpdateService\"", "xmlns=\"http://schemas.datacontract.org/2004/07/NorraZo\"");
            // The rewritten string is re-encoded to UTF-8 bytes so both read attempts can replay
            // the same stream.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                try
                {
                    var serializer = new DataContractSerializer(typeof(UpdateShopList), IncludeTypes);

                    ms.Seek(0, SeekOrigin.Begin);
                    // Fails when the root element does not match the UpdateShopList contract; any
                    // exception here sends control to the fallback.
                    return (UpdateShopList)serializer.ReadObject(ms);
                }
                catch
                {
                    // The fallback reads the root as an UpdateShop array. An exception thrown here
                    // is not caught and reaches the caller.
                    DataContractSerializerSettings settings = new DataContractSerializerSettings();
                    settings.KnownTypes = IncludeTypes;
                    settings.DataContractResolver = new MyDataContractResolver();
                    settings.DataContractSurrogate = new MyDataContractSurrogate();
                    var serializer = new DataContractSerializer(typeof(UpdateShop[]), settings);
                    // Rewinds because the first attempt may have consumed part of the stream
                    // before failing.
                    ms.Seek(0, SeekOrigin.Begin);
                    return new UpdateShopList((UpdateShop[])serializer.ReadObject(ms));
                }
            }
        }

        /// <summary>
        /// One shared, mutable list used by both reading and writing; a type added here affects
        /// every serializer created afterward.
        /// </summary>
        public static List<Type> IncludeTypes = new List<Type>() { typeof(UpdateShop), typeof(UpdateScript), typeof(UpdateShopSuite) };

    }
    /// <summary>
    /// Surrogate for the fallback read. Any type assignable to List&lt;UpdateShop&gt;,
    /// UpdateShopList included, is given the List&lt;UpdateShop&gt; contract; all other types pass
    /// through unchanged.
    /// </summary>
    class MyDataContractSurrogate : IDataContractSurrogate
    {

        public Type GetDataContractType(Type type)
        {
            if (typeof(List<UpdateShop>).IsAssignableFrom(type))
            {
                // Writes to the console each time this mapping is taken.
                Console.WriteLine("\t returning List<UpdateShop>");
                return typeof(List<UpdateShop>);
            }
            else
                return type;
        }

        /// <summary>
        /// Pass-through in both directions; objects are not replaced during serialization or
        /// deserialization.
        /// </summary>
        public object GetObjectToSerialize(object obj, Type targetType)
        {
            return obj;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            return obj;
        }

        public object GetCustomDataToExport(System.Reflection.MemberInfo memberInfo, Type dataContractType)
        {
            return null;
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            return null;
        }


        public void GetKnownCustomDataTypes(System.Collections.ObjectModel.Collection<Type> customDataTypes)
        {
        }

        /// <summary>
        /// Consulted during schema import, not during ReadObject. The name "UpdateShop[]" maps to
        /// UpdateShopList; every other name returns null, which leaves the default import in place.
        /// </summary>
        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {

            if (typeName.Equals("UpdateShop[]"))
            {
                return typeof(UpdateShopList);

            }
            else
                return null;
        }

        public System.CodeDom.CodeTypeDeclaration ProcessImportedType(System.CodeDom.CodeTypeDeclaration typeDeclaration, System.CodeDom.CodeCompileUnit compileUnit)
        {
            return typeDeclaration;
        }
    }
    /// <summary>
    /// Caches XmlDictionaryString values keyed by type name and namespace. TryResolveType fills the
    /// cache and ResolveName reads from it, so a name resolves only after this same instance has
    /// handled that type.
    /// </summary>
    class MyDataContractResolver : DataContractResolver
    {
        Dictionary<string, XmlDictionaryString> dictionary = new Dictionary<string, XmlDictionaryString>();
        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            XmlDictionaryString key;
            XmlDictionaryString value;
            // Both the name and the namespace must already be cached; otherwise ResolveName
            // returns null.
            if ((dictionary.TryGetValue(typeName, out key)) && (dictionary.TryGetValue(typeNamespace, out value)))
            {
                // Looks up "Namespace.Name" in the executing assembly only; for example, NorraZo
                // and UpdateShop give NorraZo.UpdateShop.
                return System.Reflection.Assembly.GetExecutingAssembly().GetType(string.Format("{0}.{1}", value.Value, key.Value));
            }
            else
            {
                return null;
            }
        }

        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            // The CLR name and namespace become the contract name and namespace directly; for
            // example, NorraZo.UpdateShop yields UpdateShop and NorraZo.
            var key = type.Name;
            var value = type.Namespace;
            typeName = new XmlDictionaryString(XmlDictionary.Empty, key, 0);
            typeNamespace = new XmlDictionaryString(XmlDictionary.Empty, value, 0);
            // Adds only missing keys, because Dictionary.Add throws on a duplicate. Names and
            // namespaces share one dictionary, so equal strings share one entry.
            if (!dictionary.ContainsKey(type.Name))
            {
                dictionary.Add(key, typeName);
            }
            if (!dictionary.ContainsKey(type.Namespace))
            {
                dictionary.Add(value, typeNamespace);
            }
            // Returns true for every type, so this resolver always supplies a name.
            return true;
        }
    }
}
