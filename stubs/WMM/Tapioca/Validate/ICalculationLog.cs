// Stand-in for the XBRL processor's calculation results (WMM.Tapioca.Validate): the sink that
// ValidateCalculations reports to, and what it reports.
using System.Xml;

namespace WMM.Tapioca.Validate
{
    /// <summary>
    /// Receives the summations of the instance that do not add up.
    /// </summary>
    public interface ICalculationLog
    {
        void AddInconsistency(CalculationLogLine line);
    }

    /// <summary>
    /// A summation item whose reported value differs from the sum of its contributing items in
    /// the same context and unit.
    /// </summary>
    public class CalculationLogLine
    {
        /// <summary>
        /// Extended link role of the calculation network.
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// Schema id of the summation concept.
        /// </summary>
        public string ConceptId { get; set; }

        public XmlQualifiedName Concept { get; set; }

        public string ContextRef { get; set; }

        public string UnitRef { get; set; }

        /// <summary>
        /// The summation as text, e.g. "Total = A + B - C".
        /// </summary>
        public string Formula { get; set; }

        /// <summary>
        /// The reported value, rounded to the fact's decimals.
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// The weighted sum of the contributing values, rounded to the same decimals.
        /// </summary>
        public decimal CalculatedValue { get; set; }
    }
}
