// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: units and the schema reference.
using System.Collections.ObjectModel;

namespace Diwen.Xbrl
{
    /// <summary>
    /// A unit: its id and its measure ("iso4217:RUB", "xbrli:pure"; "a/b" for a divide, "a*b" for
    /// a product). Serialisable with XmlSerializer.
    /// </summary>
    public class Unit
    {
        public Unit()
        {
        }

        public Unit(string id, string measure)
        {
            Id = id;
            Measure = measure;
        }

        public string Id { get; set; }

        public string Measure { get; set; }

        public bool IsVisible { get; set; } = true;
    }

    /// <summary>
    /// The units of an instance, found and removed by measure.
    /// </summary>
    public class UnitCollection : KeyedCollection<string, Unit>
    {
        protected override string GetKeyForItem(Unit item)
        {
            return item.Measure;
        }
    }

    /// <summary>
    /// The link:schemaRef of an instance.
    /// </summary>
    public class SchemaReference
    {
        /// <param name="type">The xlink:type, "simple".</param>
        /// <param name="value">The xlink:href of the entry-point schema.</param>
        public SchemaReference(string type, string value)
        {
            Type = type;
            Value = value;
        }

        internal string Type { get; }

        internal string Value { get; }
    }
}
