/*
 * Holds a presentation link's type and role as text, empty by default.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class PresentationLink
    {
        internal string Type = string.Empty;
        internal string Role = string.Empty;
    }
}
