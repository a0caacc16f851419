using System;
using System.Collections.Generic;

namespace TaxonomyReader
{
    /// <summary>
    /// One schema of a taxonomy with what XsdReader read from it and the linkbases and imported
    /// schemas that TaxonomyLoader attached.
    /// </summary>
    [Serializable]
    public class XsdBO
    {
        public string XsdName { get; set; }
        public string ActualSchemaPath { get; set; }
        public string TargetNamespace { get; set; }
        /// <summary>
        /// The namespace declarations of the schema element, as "xmlns:p=\"uri\"" separated by
        /// spaces.
        /// </summary>
        public string NameSpacesAll { get; set; }
        public bool HasError { get; set; }
        public XsdError XsdErrors { get; set; }

        public List<ImportBO> Imports { get; set; }
        public List<LinkBaseRefBO> LinkbaseRefs { get; set; }
        public List<RoleTypeBO> RoleTypes { get; set; }
        public List<ElementBO> Elements { get; set; }

        public List<XsdBO> ImportedXsds { get; set; }
        public List<PresentationLinkbaseBO> PresLink { get; set; }
        public List<DefinitonLinkbaseBO> DefLink { get; set; }
        public List<LabelLinkbaseBO> LabLink { get; set; }
        public List<CalculationLinkbaseBO> CalcLink { get; set; }
    }

    /// <summary>
    /// An xs:import. ActualPath is the path of the importing schema, against which SchemaLocation
    /// is resolved.
    /// </summary>
    [Serializable]
    public class ImportBO
    {
        public string Namespace { get; set; }
        public string SchemaLocation { get; set; }
        public string ActualPath { get; set; }
    }

    [Serializable]
    public class LinkBaseRefBO
    {
        public string Href { get; set; }
        public LinkBaseType LinkBaseType { get; set; }
    }

    /// <summary>
    /// A link:roleType: the role URI, its id (the fragment of roleRef hrefs) and its definition.
    /// </summary>
    [Serializable]
    public class RoleTypeBO
    {
        public string Id { get; set; }
        public string RoleURI { get; set; }
        public string Definition { get; set; }
    }

    [Serializable]
    public class XsdError
    {
        public string FileDownloadFailed { get; set; }
        public string FileNotFound { get; set; }
        public string FileInvalid { get; set; }
    }

    /// <summary>
    /// A concept (a global xs:element) of a schema.
    /// </summary>
    [Serializable]
    public class ElementBO
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public XsdType Type { get; set; }
        public XsdPeriodType PeriodType { get; set; }
        public Model.BusinessObjects.XsdSubstitutionGroup SubstitutionGroup { get; set; }
        public bool IsAbstract { get; set; }
        public bool IsNillable { get; set; }
        public string TypedDomainRef { get; set; }
        public string Pattern { get; set; }
        public int Length { get; set; }
        /// <summary>
        /// Of an extensible enumeration (enum:domain, enum:linkrole): the domain of its values as
        /// "namespace:name", and the link role of the domain's members.
        /// </summary>
        public string EnumDomain { get; set; }
        public string EnumLinkrole { get; set; }
    }
}
