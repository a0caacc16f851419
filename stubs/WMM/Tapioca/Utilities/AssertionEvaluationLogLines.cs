// Stand-in for the XBRL processor's assertion log lines (WMM.Tapioca.Utilities): what a formula run
// reports about one assertion, handed to the converter's assertion log.
using System.Collections.Generic;
using System.Xml;

namespace WMM.Tapioca.Utilities
{
    /// <summary>
    /// The part both kinds of assertion result share: which check it is and its messages, one per
    /// message role.
    /// </summary>
    public abstract class AssertionEvaluationLogLine
    {
        public string AssertionId { get; set; }

        /// <summary>
        /// The text of what was checked.
        /// </summary>
        public string Assertion { get; set; }

        public List<TaxonomyMessage> Messages { get; } = new List<TaxonomyMessage>();
    }

    /// <summary>
    /// A result of an existence assertion: something required that the instance lacks.
    /// </summary>
    public class ExistenceAssertionEvaluationLogLine : AssertionEvaluationLogLine
    {
    }

    /// <summary>
    /// A result of a check made on one fact.
    /// </summary>
    public class EvaluationAssertionEvaluationLogLine : AssertionEvaluationLogLine
    {
        /// <summary>
        /// The fact's element name.
        /// </summary>
        public XmlQualifiedName Concept { get; set; }

        /// <summary>
        /// The fact's contextRef; empty for a tuple.
        /// </summary>
        public string ContextRef { get; set; }

        public string Value { get; set; }
    }
}
