/*
 * Holds one locator's type, href, label and title as text, empty by default, plus Parent_Id.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class Locator
    {
        internal int Parent_Id;

        internal string Type = string.Empty;
        internal string Href = string.Empty;
        internal string Label = string.Empty;
        internal string Title = string.Empty;
    }
}
