/*
 * Holds one presentation arc's attribute values, including Order, Weight and Priority, as unparsed
 * text, each an empty string by default, plus an integer PresentationLink_Id.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class PresentationArc
    {
        internal int PresentationLink_Id;

        internal string Type = string.Empty;
        internal string ArcRole = string.Empty;
        internal string From = string.Empty;
        internal string To = string.Empty;
        internal string Order = string.Empty;
        internal string Use = string.Empty;
        internal string Weight = string.Empty;
        internal string Title = string.Empty;
        internal string Priority = string.Empty;
        internal string PreferredLabel = string.Empty;
    }
}
