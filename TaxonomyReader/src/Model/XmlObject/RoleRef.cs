/*
 * Holds a role reference's URI, type and href as text, empty by default.
 */
namespace TaxonomyReader.Model.XmlObject
{
    internal class RoleRef
    {
        internal string RoleURI = string.Empty;
        internal string Type = string.Empty;
        internal string Href = string.Empty;
    }
}
