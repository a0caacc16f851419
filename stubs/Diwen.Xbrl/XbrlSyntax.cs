// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: the XBRL 2.1 namespaces and qualified-name helpers.
using System.Xml;
using System.Xml.Linq;

namespace Diwen.Xbrl
{
    internal static class XbrlSyntax
    {
        internal static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        internal static readonly XNamespace Link = "http://www.xbrl.org/2003/linkbase";
        internal static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
        internal static readonly XNamespace Xbrldi = "http://xbrl.org/2006/xbrldi";
        internal static readonly XNamespace Iso4217 = "http://www.xbrl.org/2003/iso4217";
        internal static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// The prefixes every instance declares.
        /// </summary>
        internal static readonly (string Prefix, XNamespace Namespace)[] Standard =
        {
            ("xbrli", Xbrli), ("link", Link), ("xlink", Xlink), ("xbrldi", Xbrldi), ("iso4217", Iso4217), ("xsi", Xsi)
        };

        /// <summary>
        /// "p:name" gives "p"; a name without prefix gives "".
        /// </summary>
        internal static string Prefix(string name)
        {
            var colon = name.IndexOf(':');
            return colon < 0 ? "" : name.Substring(0, colon);
        }

        /// <summary>
        /// "p:name" gives "name".
        /// </summary>
        internal static string LocalName(string name)
        {
            return name.Substring(name.IndexOf(':') + 1);
        }

        /// <summary>
        /// Resolves a "p:name" written in an attribute or a text against the prefixes in scope of
        /// the element. The name keeps its prefix when keepPrefix is set.
        /// </summary>
        internal static XmlQualifiedName Resolve(XElement scope, string name, bool keepPrefix)
        {
            var prefix = Prefix(name);
            var ns = prefix == "" ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(prefix);
            if (ns == null)
            {
                throw new XmlException("Namespace prefix '" + prefix + "' of '" + name + "' is not declared");
            }
            return new XmlQualifiedName(keepPrefix ? name : LocalName(name), ns.NamespaceName);
        }
    }
}
