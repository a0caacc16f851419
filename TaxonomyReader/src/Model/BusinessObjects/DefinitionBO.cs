using System;
using System.Collections.Generic;

namespace TaxonomyReader
{
    [Serializable]
    public class DefinitonLinkbaseBO
    {
        public string Href { get; set; }
        public string LinkBaseName { get; set; }
        public List<DefinitionLinkBO> DefintionLinks { get; set; }
    }

    /// <summary>
    /// One definition extended link. Href is the roleRef href of its role (null for the default
    /// role).
    /// </summary>
    [Serializable]
    public class DefinitionLinkBO
    {
        public string ExtendedLinkRole { get; set; }
        public string Href { get; set; }
        public List<HyperCubeBO> HyperCubes { get; set; }
        public List<HycDimension> DefaultDimensions { get; set; }
    }

    [Serializable]
    public class HyperCubeBO
    {
        public string TargetRole { get; set; }
        public string HypercubeDefinedOn { get; set; }
        public string HypercubeDefinedOnHref { get; set; }
        public string Hypercube_Label { get; set; }
        public string TargetRoleRef { get; set; }
        public string Hypercube_Href { get; set; }
        public string Hypercube_Title { get; set; }
        public ContextElement ContextElement { get; set; }
        public ArcRole ArcRole { get; set; }
        public List<HycDimension> Dimensions { get; set; }
        public HycElement HycPrimElement { get; set; }
    }

    /// <summary>
    /// A dimension of a hypercube. IsTyped, HyperCubeRef, TypedDomainRef(Nmsp), Element and
    /// XSD_OfElement are filled by the program, not by the reader.
    /// </summary>
    [Serializable]
    public class HycDimension
    {
        public string Dimension_Label { get; set; }
        public string Href { get; set; }
        public string Initial_Dimension_Href { get; set; }
        public string Dimension_Title { get; set; }
        public string TargetRoleRef { get; set; }
        public ArcRole ArcRole { get; set; }
        public List<HycDomain> Domains { get; set; }
        public bool IsTyped { get; set; }
        public HyperCubeBO HyperCubeRef { get; set; }
        public string TypedDomainRef { get; set; }
        public string TypedDomainRefNmsp { get; set; }
        public ElementBO Element { get; set; }
        public XsdBO XSD_OfElement { get; set; }
    }

    /// <summary>
    /// A domain or member of a dimension. DisplayName, IsSelected, IsTyped and OldName are the
    /// program's own state.
    /// </summary>
    [Serializable]
    public class HycDomain
    {
        public string Domain_Label { get; set; }
        public string Initial_Domain_Href { get; set; }
        public string Href { get; set; }
        public string Domain_Title { get; set; }
        public ArcRole ArcRole { get; set; }
        public List<HycDomain> ChildDomains { get; set; }
        public string DisplayName { get; set; }
        public bool IsSelected { get; set; }
        public bool IsTyped { get; set; }
        public string OldName { get; set; }
    }

    /// <summary>
    /// A primary item of a hypercube with its domain-member children. Element and XSD_OfElement
    /// are filled by the program.
    /// </summary>
    [Serializable]
    public class HycElement
    {
        public string Id_Label { get; set; }
        public string Href { get; set; }
        public string Id_Title { get; set; }
        public string Use { get; set; }
        public double Order { get; set; }
        public List<HycElement> Children { get; set; }
        public ElementBO Element { get; set; }
        public XsdBO XSD_OfElement { get; set; }
    }
}
