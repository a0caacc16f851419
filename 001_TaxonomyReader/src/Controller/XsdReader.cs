using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Reads the file at schemaPath. actualPath is the path the schema was asked for by, which
        /// the imports keep to resolve their schemaLocation against.
        /// </summary>
        internal XsdBO ReadSchema(string schemaPath, string actualPath)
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
                Elements = schema.Elements(Xs + "element").Select(ReadElement).ToList()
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

        static ElementBO ReadElement(XElement element)
        {
            XsdType type;
            XsdPeriodType periodType;
            XsdSubstitutionGroup substitutionGroup;
            string typeName = LocalName((string)element.Attribute("type"));
            return new ElementBO
            {
                Id = (string)element.Attribute("id"),
                Name = (string)element.Attribute("name"),
                Type = typeName == null ? XsdType.Undefined : Enum.TryParse(typeName, true, out type) ? type : XsdType.CustomType,
                PeriodType = Enum.TryParse((string)element.Attribute(Xbrli + "periodType"), true, out periodType) ? periodType : default(XsdPeriodType),
                SubstitutionGroup = Enum.TryParse(LocalName((string)element.Attribute("substitutionGroup")), out substitutionGroup) ? substitutionGroup : XsdSubstitutionGroup.item,
                IsAbstract = (bool?)element.Attribute("abstract") ?? false,
                IsNillable = (bool?)element.Attribute("nillable") ?? false,
                TypedDomainRef = (string)element.Attribute(Xbrldt + "typedDomainRef")
            };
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
