/*
 * Maps type names found in dashboard XML to CLR types during data contract reads, and writes each
 * type under its bare CLR name and namespace. A name is looked up through the supplied known-type
 * resolver, then the shared include list by simple name, then Type.GetType. Anything still
 * unresolved becomes UnknownWidget, so ResolveName never returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BRIRAVIK.Dashboard
{
    public class DashboardContractResolver : System.Runtime.Serialization.DataContractResolver
    {
        Dictionary<string, System.Xml.XmlDictionaryString> dictionary =new Dictionary<string, System.Xml.XmlDictionaryString>();


        public DashboardContractResolver() : base()
        {
        }

        public override Type ResolveName(string typeName, string typeNamespace,
            Type declaredType, System.Runtime.Serialization.DataContractResolver knownTypeResolver)
        {
            switch (typeName) //Added after renaming CountdownTimerWidget to CountUpDownTimerWidget
            {
                // Only this one name is rewritten; every other name passes through unchanged.
                case "CountdownTimerWidget":
                    typeName = "CountUpDownTimerWidget";
                    break;
            }

            var resolvedType = knownTypeResolver.ResolveName(typeName, typeNamespace,declaredType, null);
            if (resolvedType == null)
                resolvedType = DashboardList.IncludeTypes.FirstOrDefault(t => t.Name == typeName);
            if (resolvedType == null)
                resolvedType = Type.GetType(typeName + ", " + typeNamespace);

            return resolvedType ?? typeof(UnknownWidget);
        }

        /// <summary>
        /// Always succeeds, so the known-type resolver is never consulted when writing; ResolveName
        /// reads these name and namespace pairs back.
        /// </summary>
        public override bool TryResolveType(Type type, Type declaredType, System.Runtime.Serialization.DataContractResolver knownTypeResolver,
            out System.Xml.XmlDictionaryString typeName, out System.Xml.XmlDictionaryString typeNamespace)
        {

            var tName = type.Name;
            var tNamespace = type.Namespace;
            typeName = new XmlDictionaryString(XmlDictionary.Empty, tName, 0);
            typeNamespace = new XmlDictionaryString(XmlDictionary.Empty, tNamespace, 0);

            if (!dictionary.ContainsKey(type.Name))
            {
                dictionary.Add(tName, typeName);
            }
            if (!dictionary.ContainsKey(type.Namespace))
            {
                dictionary.Add(tNamespace, typeNamespace);
            }
            return true;
        }
    }
}
