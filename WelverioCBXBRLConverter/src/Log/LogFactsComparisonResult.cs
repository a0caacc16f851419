using System.Xml;
using Diwen.Xbrl;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// One row of the comparison with previous periods: a concept in a context, with its value in
    /// each compared report (column 0 the current one).
    /// </summary>
    public class LogFactsComparisonResult
    {
        /// <param name="periodsCount">The number of value columns.</param>
        /// <param name="conceptFact">The fact whose concept the row is of.</param>
        /// <param name="namespaces">The prefixes of that fact's instance, for a concept named by prefix only.</param>
        /// <param name="contextFact">The fact whose context the row is of.</param>
        public LogFactsComparisonResult(int periodsCount, Fact conceptFact, XmlNamespaceManager namespaces, Fact contextFact)
        {
            string name = conceptFact.Metric.Name;
            ElementName = conceptFact.ElementName;
            Namespace = string.IsNullOrEmpty(conceptFact.Metric.Namespace) && name.Contains(":")
                ? namespaces.LookupNamespace(name.Substring(0, name.IndexOf(':')))
                : conceptFact.Metric.Namespace;
            Context = contextFact.Context;
            Value = new LogFactsComparisonValue[periodsCount];
            for (int i = 0; i < periodsCount; i++)
            {
                Value[i] = new LogFactsComparisonValue();
            }
        }

        /// <summary>
        /// The role of the concept's label shown for the row (period start, period end or standard).
        /// </summary>
        public string LabelRole { get; set; }

        public string Namespace { get; private set; }

        public string ElementName { get; private set; }

        public Context Context { get; private set; }

        /// <summary>
        /// The value in each compared report, by column.
        /// </summary>
        public LogFactsComparisonValue[] Value { get; private set; }

        /// <summary>
        /// Whether the fact is of this row's concept and context.
        /// </summary>
        public bool IsRowOf(Fact fact)
        {
            return fact.Metric.Namespace == Namespace && fact.ElementName == ElementName && Equals(fact.Context, Context);
        }
    }

    /// <summary>
    /// The value of a row in one compared report.
    /// </summary>
    public class LogFactsComparisonValue
    {
        /// <summary>
        /// The report's fact; null when the report has none.
        /// </summary>
        public Fact Fact { get; private set; }

        public string Value
        {
            get { return Fact != null ? Fact.Value : null; }
        }

        public void LoadData(Fact fact)
        {
            Fact = fact;
        }
    }
}
