using System;
using System.Collections.Generic;

namespace TaxonomyReader
{
    [Serializable]
    public class PresentationLinkbaseBO
    {
        public string LinkBaseName { get; set; }
        public List<PresentationLinkBO> PresentationLinks { get; set; }
    }

    /// <summary>
    /// One presentation extended link. Href is the roleRef href of its role (null for the default
    /// role), and Presentations are the roots of its tree.
    /// </summary>
    [Serializable]
    public class PresentationLinkBO
    {
        public string ExtendedLinkRole { get; set; }
        public string Href { get; set; }
        public List<PresentationBO> Presentations { get; set; }
    }

    /// <summary>
    /// A node of a presentation tree. Children are kept sorted by Order, and after reading
    /// PreferredLabelRole is never empty: a missing preferredLabel becomes the standard label role.
    /// </summary>
    [Serializable]
    public class PresentationBO
    {
        public string Element_Label { get; set; }
        public string Href { get; set; }
        /// <summary>
        /// The part of the locator href before "#", that is the schema file.
        /// </summary>
        public string Element_Href_Schema_Path { get; set; }
        public string Element_Title { get; set; }
        public double Order { get; set; }
        public string Show { get; set; }
        public string Title { get; set; }
        public string PreferredLabelRole { get; set; }
        public List<PresentationBO> Children { get; set; }
        public string PreferredLabel { get; set; }
        public List<LabelBO> PresentationLabel { get; set; }
        public ElementBO Element { get; set; }
        public ArcRole ArcRole { get; set; }
    }

    /// <summary>
    /// Labels holds one entry per pair of from-locator and to-label of every arc that is not
    /// prohibited, so one concept usually has several, one per role and language.
    /// </summary>
    [Serializable]
    public class LabelLinkbaseBO
    {
        public string LinkBaseName { get; set; }
        public List<LabelBO> Labels { get; set; }
    }

    /// <summary>
    /// One label: Href is the labelled concept ("file.xsd#id"), Label the text.
    /// </summary>
    [Serializable]
    public class LabelBO
    {
        public string Href { get; set; }
        public string LabelRole { get; set; }
        public string Lang { get; set; }
        public string Label { get; set; }
    }

    [Serializable]
    public class CalculationLinkbaseBO
    {
        public string LinkBaseName { get; set; }
        public string Href { get; set; }
        public List<CalculationLinkBO> CalculationLinks { get; set; }
    }

    [Serializable]
    public class CalculationLinkBO
    {
        public string ExtendedLinkRole { get; set; }
        public string Href { get; set; }
        public List<CalculationBO> Calculations { get; set; }
    }

    [Serializable]
    public class CalculationBO
    {
        public string Element_Label { get; set; }
        public string Element_Href { get; set; }
        public string Element_Title { get; set; }
        public string Title { get; set; }
        public double Weight { get; set; }
        public double Order { get; set; }
        public List<CalculationBO> Children { get; set; }
    }
}
