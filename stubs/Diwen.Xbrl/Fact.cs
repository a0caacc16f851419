// Stands in for the Diwen.Xbrl library (the customised build the converter was made with). Written
// from the converter's calls: a fact (item) of an instance.
using System.Xml;

namespace Diwen.Xbrl
{
    /// <summary>
    /// One reported value: the concept (Metric, named "prefix:local"), its context, unit and
    /// value, and the footnote locator that points at it.
    /// </summary>
    public class Fact
    {
        private Loc _locator;

        public Fact(Context context, string elementName, Unit unit, string decimals, string precision, string value, string namespaceUri, string prefix)
        {
            Context = context;
            Metric = new XmlQualifiedName(string.IsNullOrEmpty(prefix) ? elementName : prefix + ":" + elementName, namespaceUri);
            Unit = unit;
            Decimals = decimals;
            Precision = precision;
            Value = value;
        }

        /// <summary>
        /// The concept: Name is "prefix:local", Namespace the concept's namespace.
        /// </summary>
        public XmlQualifiedName Metric { get; }

        /// <summary>
        /// The concept's local name.
        /// </summary>
        public string ElementName => XbrlSyntax.LocalName(Metric.Name);

        public Context Context { get; set; }

        public Unit Unit { get; set; }

        public string Decimals { get; set; }

        public string Precision { get; set; }

        /// <summary>
        /// The value as written in the file; null is written as a nil fact.
        /// </summary>
        public string Value { get; set; }

        public string Id { get; set; }

        /// <summary>
        /// The footnote locator of this fact. A locator points at the fact's id, so setting one
        /// gives the fact the locator's id.
        /// </summary>
        public Loc Locator
        {
            get { return _locator; }
            set
            {
                _locator = value;
                if (value != null)
                {
                    Id = value.Id;
                }
            }
        }

        /// <summary>
        /// Any object a caller keeps with the fact.
        /// </summary>
        public object ExternalObject { get; set; }

        public bool flagProcessed { get; set; }

        public int GetMetricNameHashCode()
        {
            return Metric.Name.GetHashCode();
        }
    }
}
