using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Diwen.Xbrl;
using WMM.Tapioca.Formula;
using WMM.Tapioca.Utilities;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// The results of the formula check of an instance: the checks that failed, as the formula
    /// processor reports them. Kept in the package folder so the log window can show the last run.
    /// </summary>
    public class LogAssertions : IAssertionLog
    {
        private const string StdLogFileName = "AssertionsLog.xml";

        private readonly List<EvaluationAssertionEvaluationLogLineExt> _errors = new List<EvaluationAssertionEvaluationLogLineExt>();

        public int Count
        {
            get { return _errors.Count; }
        }

        /// <summary>
        /// The log file of the package's last validation.
        /// </summary>
        public static string GetStdLogFile(PackageModel package)
        {
            return Path.Combine(package.PathForPackage, StdLogFileName);
        }

        public void AddError(EvaluationAssertionEvaluationLogLine line)
        {
            EvaluationAssertionEvaluationLogLineExt error = new EvaluationAssertionEvaluationLogLineExt
            {
                AssertionId = line.AssertionId,
                Assertion = line.Assertion,
                Concept = line.Concept,
                ContextRef = line.ContextRef,
                Value = line.Value
            };
            error.Messages.AddRange(line.Messages);
            _errors.Add(error);
        }

        /// <summary>
        /// Gives each result the label of its fact's concept.
        /// </summary>
        public void LinkConceptLabels(TreeViewTaxonomyBuilder builder)
        {
            foreach (EvaluationAssertionEvaluationLogLineExt error in _errors.Where(e => e.Concept != null))
            {
                error.VariableLabel = LogTableHelper.GetConceptLabel(builder, error.Concept.Namespace, error.Concept.Name, "");
            }
        }

        /// <summary>
        /// Writes the results as XML; a message's role is kept as its role URI.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            new XElement("Assertions", _errors.Select(e => new XElement("Error",
                new XAttribute("id", e.AssertionId ?? ""),
                new XAttribute("assertion", e.Assertion ?? ""),
                e.Concept != null ? new XAttribute("concept", e.Concept.Name) : null,
                e.Concept != null ? new XAttribute("namespace", e.Concept.Namespace) : null,
                new XAttribute("contextRef", e.ContextRef ?? ""),
                new XAttribute("value", e.Value ?? ""),
                new XAttribute("label", e.VariableLabel ?? ""),
                e.Messages.Select(m => new XElement("Message", new XAttribute("role", m.MessageRole.TaxonomyName), m.TaxonomyMessageString)))))
                .Save(fileName);
        }

        /// <summary>
        /// Reads the results SaveToFile wrote in place of those held; a message of an unknown role
        /// is left out.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            _errors.Clear();
            foreach (XElement element in XElement.Load(fileName).Elements("Error"))
            {
                EvaluationAssertionEvaluationLogLineExt error = new EvaluationAssertionEvaluationLogLineExt
                {
                    AssertionId = (string)element.Attribute("id"),
                    Assertion = (string)element.Attribute("assertion"),
                    Concept = element.Attribute("concept") != null
                        ? new XmlQualifiedName((string)element.Attribute("concept"), (string)element.Attribute("namespace"))
                        : null,
                    ContextRef = (string)element.Attribute("contextRef"),
                    Value = (string)element.Attribute("value"),
                    VariableLabel = (string)element.Attribute("label")
                };
                foreach (XElement message in element.Elements("Message"))
                {
                    MessageRole role;
                    if (MessageRole.TryParse((string)message.Attribute("role"), out role))
                    {
                        error.Messages.Add(new TaxonomyMessage(role, message.Value));
                    }
                }
                _errors.Add(error);
            }
        }

        /// <summary>
        /// Puts the results into the log window's lists in place of what they held, each with its
        /// fact's period, dimension members and reports. The formula processor reports failed
        /// checks only, so the warning and required lists are left empty.
        /// </summary>
        public void FillUserLogs(ObservableCollection<EvaluationAssertionEvaluationLogLineExt> errors,
            ObservableCollection<EvaluationAssertionEvaluationLogLineExt> warnings,
            ObservableCollection<ExistenceAssertionEvaluationLogLineExt> required,
            TreeViewTaxonomyBuilder builder, Instance instance)
        {
            errors.Clear();
            warnings.Clear();
            required.Clear();
            LogTableHelper helper = new LogTableHelper(builder);
            foreach (EvaluationAssertionEvaluationLogLineExt error in _errors)
            {
                Context context = instance.Contexts.FirstOrDefault(c => c.Id == error.ContextRef);
                error.Date = LogTableHelper.GetPeriodText(context);
                error.ContextDescription = helper.GetContextDescription(context);
                error.Tables = error.Concept != null
                    ? helper.GetReports(error.Concept.Namespace, error.Concept.Name, context)
                    : new List<TreeViewItem>();
                errors.Add(error);
            }
        }
    }
}
