/*
 * Holds one label arc's attribute values as text, each empty by default, plus an integer
 * LabelLink_Id.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class LabelArc
    {
        internal int LabelLink_Id;

        internal string Type = string.Empty;
        internal string ArcRole = string.Empty;
        internal string From = string.Empty;
        internal string To = string.Empty;
        internal string Use = string.Empty;
        internal string Title = string.Empty;
    }
}
