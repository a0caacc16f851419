using System.Collections.Generic;
using WMM.Tapioca.Utilities;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.Common
{
    /// <summary>
    /// A missing required item as the validation log shows it: with its message in the chosen role.
    /// </summary>
    public class ExistenceAssertionEvaluationLogLineExt : ExistenceAssertionEvaluationLogLine
    {
        /// <summary>
        /// The message in the role chosen for display.
        /// </summary>
        public string MessageText { get; set; }
    }

    /// <summary>
    /// A failed check of a fact as the validation log shows it: with its message in the chosen
    /// role, the fact's label, period and dimension members, and the reports that hold the fact.
    /// </summary>
    public class EvaluationAssertionEvaluationLogLineExt : EvaluationAssertionEvaluationLogLine
    {
        /// <summary>
        /// The message in the role chosen for display.
        /// </summary>
        public string MessageText { get; set; }

        /// <summary>
        /// The fact's element name.
        /// </summary>
        public string VariableName
        {
            get { return Concept != null ? Concept.Name : ""; }
        }

        /// <summary>
        /// The label of the fact's concept.
        /// </summary>
        public string VariableLabel { get; set; }

        public string ContextDescription { get; set; }

        /// <summary>
        /// The fact's period.
        /// </summary>
        public string Date { get; set; }

        /// <summary>
        /// The reports of the tree that hold the fact.
        /// </summary>
        public List<TreeViewItem> Tables { get; set; }
    }
}
