/*
 * Plain data holder for one definition arc's attribute values as text, plus an integer
 * DefinitionLink_Id; every string field starts as an empty string, so an unset attribute reads as
 * empty rather than null.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class DefinitionArc
    {
        internal int DefinitionLink_Id;

        internal string Type = string.Empty;
        internal string ArcRole = string.Empty;
        internal string From = string.Empty;
        internal string To = string.Empty;
        internal string Title = string.Empty;
        internal string Order = string.Empty;
        internal string ContextElement = string.Empty;
        internal string Closed = string.Empty;
        internal string Use = string.Empty;
        internal string Priority = string.Empty;
        internal string TargetRole = string.Empty;
    }
}
