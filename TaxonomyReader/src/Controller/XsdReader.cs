using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using TaxonomyReader.Model.BusinessObjects;

namespace TaxonomyReader.Controller
{
    /// <summary>
    /// Reads one schema: its namespaces, imports, linkbaseRefs, roleTypes and global elements.
    /// </summary>
    internal class XsdReader
    {
        static readonly XNamespace Xs = "http://www.w3.org/2001/XMLSchema";
        static readonly XNamespace Link = "http://www.xbrl.org/2003/linkbase";
        static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
        static readonly XNamespace Xbrli = "http://www.xbrl.org/2003/instance";
        static readonly XNamespace Xbrldt = "http://xbrl.org/2005/xbrldt";
        static readonly XNamespace Enumerations = "http://xbrl.org/2014/extensible-enumerations";

        /// <summary>
        /// Reads the file at schemaPath. actualPath is the path the schema was asked for by, which
        /// the imports keep to resolve their schemaLocation against. readTypeAttributes takes the
        /// base, pattern and length of a type that the schema defines into an element of that type.
        /// </summary>
        internal XsdBO ReadSchema(string schemaPath, string actualPath, Action<ElementBO, IEnumerable<XElement>> readTypeAttributes)
        {
            XDocument doc;
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(schemaPath, readerSettings))
            {
                doc = XDocument.Load(reader);
            }
            XElement schema = doc.Root;
            var xsd = new XsdBO
            {
                TargetNamespace = (string)schema.Attribute("targetNamespace"),
                NameSpacesAll = string.Join(" ", schema.Attributes().Where(a => a.IsNamespaceDeclaration)),
                Imports = schema.Elements(Xs + "import").Where(i => i.Attribute("schemaLocation") != null)
                    .Select(i => new ImportBO { Namespace = (string)i.Attribute("namespace") ?? string.Empty, SchemaLocation = (string)i.Attribute("schemaLocation"), ActualPath = actualPath }).ToList(),
                LinkbaseRefs = new List<LinkBaseRefBO>(),
                RoleTypes = schema.Descendants(Link + "roleType")
                    .Select(r => new RoleTypeBO { Id = (string)r.Attribute("id"), RoleURI = (string)r.Attribute("roleURI"), Definition = (string)r.Element(Link + "definition") }).ToList(),
                Elements = schema.Elements(Xs + "element").Select(e => ReadElement(e, readTypeAttributes)).ToList()
            };
            foreach (XElement linkbaseRef in schema.Descendants(Link + "linkbaseRef"))
            {
                // A linkbaseRef without one of the standard roles does not say what it holds.
                object linkBaseType = EnumExtensions.GetEnumValue((string)linkbaseRef.Attribute(XLink + "role"), typeof(LinkBaseType));
                if (linkBaseType != null)
                    xsd.LinkbaseRefs.Add(new LinkBaseRefBO { Href = (string)linkbaseRef.Attribute(XLink + "href"), LinkBaseType = (LinkBaseType)linkBaseType });
            }
            return xsd;
        }

        static ElementBO ReadElement(XElement element, Action<ElementBO, IEnumerable<XElement>> readTypeAttributes)
        {
            XsdPeriodType periodType;
            XsdSubstitutionGroup substitutionGroup;
            string typeName = LocalName((string)element.Attribute("type"));
            string domain = (string)element.Attribute(Enumerations + "domain");
            var result = new ElementBO
            {
                Id = (string)element.Attribute("id"),
                Name = (string)element.Attribute("name"),
                Type = TypeOf(typeName),
                PeriodType = Enum.TryParse((string)element.Attribute(Xbrli + "periodType"), true, out periodType) ? periodType : default(XsdPeriodType),
                SubstitutionGroup = Enum.TryParse(LocalName((string)element.Attribute("substitutionGroup")), out substitutionGroup) ? substitutionGroup : XsdSubstitutionGroup.item,
                IsAbstract = (bool?)element.Attribute("abstract") ?? false,
                IsNillable = (bool?)element.Attribute("nillable") ?? false,
                TypedDomainRef = (string)element.Attribute(Xbrldt + "typedDomainRef"),
                EnumDomain = domain == null ? null : (domain.Contains(":") ? element.GetNamespaceOfPrefix(domain.Split(':')[0]) : element.GetDefaultNamespace())?.NamespaceName + ":" + LocalName(domain),
                EnumLinkrole = (string)element.Attribute(Enumerations + "linkrole")
            };
            // A type that the taxonomy defines, inside the element or by name in this schema, is
            // the item type that its restriction takes as base.
            var definition = typeName == null ? element
                : element.Parent.Elements().FirstOrDefault(t => t.Name != Xs + "element" && (string)t.Attribute("name") == typeName);
            if ((result.Type == XsdType.CustomType || result.Type == XsdType.Undefined) && definition != null)
                readTypeAttributes(result, definition.Elements());
            return result;
        }

        /// <summary>
        /// The XsdType whose name equals a type's local name, ignoring case; the XBRL 2.1 item types
        /// (and the registry's percent and per-share ones) that XsdType lacks give the member for
        /// their kind of value. Other names give CustomType, null Undefined.
        /// </summary>
        internal static XsdType TypeOf(string qName)
        {
            XsdType type;
            string name = LocalName(qName);
            if (name == null)
                return XsdType.Undefined;
            if (Enum.TryParse(name, true, out type))
                return type;
            if (Regex.IsMatch(name, "^((non)?(Positive|Negative)Integer|(unsigned)?(Long|Int|Short|Byte))ItemType$", RegexOptions.IgnoreCase))
                return XsdType.IntegerItemType;
            if (Regex.IsMatch(name, "^(float|double|pure|perShare|percent)ItemType$", RegexOptions.IgnoreCase))
                return XsdType.DecimalItemType;
            return Regex.IsMatch(name, "^(normalizedString|token|language|Name|NCName|anyURI|QName|hexBinary|base64Binary|duration|time|g(YearMonth|Year|MonthDay|Month|Day))ItemType$", RegexOptions.IgnoreCase)
                ? XsdType.StringItemType : XsdType.CustomType;
        }

        /// <summary>
        /// "xbrli:monetaryItemType" gives "monetaryItemType"; null stays null.
        /// </summary>
        static string LocalName(string qName)
        {
            return qName?.Substring(qName.IndexOf(':') + 1);
        }
    }
}
