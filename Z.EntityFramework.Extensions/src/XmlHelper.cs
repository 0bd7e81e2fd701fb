/*
 * Copies an element tree recursively, reducing element and attribute names to local names and
 * dropping namespace declarations; other child nodes carry over.
 */
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using System.Linq;

static class XmlHelper {
    /// <summary>
    /// A namespaced attribute is kept only when no other attribute shares its local name, since a:x
    /// and x would otherwise both become x.
    /// </summary>
    public static XElement StripNamespaces(this XElement element) {
        return new XElement(element.Name.LocalName,
            from node in element.Nodes()
            select (node is XElement) ? (node as XElement).StripNamespaces() : node,
            element.HasAttributes
                ? (from attribute in element.Attributes()
                   where !attribute.IsNamespaceDeclaration && (attribute.Name.NamespaceName == "" || element.Attributes().All(p => p == attribute || attribute.Name.LocalName != p.Name.LocalName))
                   select new XAttribute(attribute.Name.LocalName, attribute.Value))
                : null);
    }
}
