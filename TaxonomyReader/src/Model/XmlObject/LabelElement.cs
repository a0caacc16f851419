/*
 * Holds one label resource's attributes and text as strings, each empty by default, plus an
 * integer LabelLink_Id.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class LabelElement
    {
        internal int LabelLink_Id;

        internal string Id = string.Empty;
        internal string Type = string.Empty;
        internal string Role = string.Empty;
        internal string Lang = string.Empty;
        internal string Label = string.Empty;
        internal string Text = string.Empty;
    }
}
