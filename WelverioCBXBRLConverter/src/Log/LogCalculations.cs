using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Diwen.Xbrl;
using WMM.Tapioca.Validate;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// The results of the calculation check of an instance: the totals that do not add up. Kept in
    /// the package folder so the log window can show the last run.
    /// </summary>
    public class LogCalculations : ICalculationLog
    {
        /// <summary>
        /// Stored in the package folder, so each package keeps only its last run.
        /// </summary>
        private const string StdLogFileName = "CalculationsLog.xml";

        private readonly List<Inconsistency> _lines = new List<Inconsistency>();

        public int Count
        {
            get { return _lines.Count; }
        }

        /// <summary>
        /// The log file of the package's last validation.
        /// </summary>
        public static string GetStdLogFile(PackageModel package)
        {
            return Path.Combine(package.PathForPackage, StdLogFileName);
        }

        public void AddInconsistency(CalculationLogLine line)
        {
            // Label stays null until LinkConceptLabels runs.
            _lines.Add(new Inconsistency { Line = line });
        }

        /// <summary>
        /// Gives each result the label of its total's concept.
        /// </summary>
        public void LinkConceptLabels(TreeViewTaxonomyBuilder builder)
        {
            // Results without a concept keep a null label, which SaveToFile writes as "".
            foreach (Inconsistency item in _lines.Where(i => i.Line.Concept != null))
            {
                item.Label = LogTableHelper.GetConceptLabel(builder, item.Line.Concept.Namespace, item.Line.Concept.Name, "");
            }
        }

        public void SaveToFile(string fileName)
        {
            // Null strings are written as "", so a reload gives "" where null was held. The
            // concept and namespace attributes are left out when there is no concept, which is how
            // LoadFromFile restores a null Concept.
            new XElement("Calculations", _lines.Select(i => new XElement("Inconsistency",
                new XAttribute("role", i.Line.Role ?? ""),
                new XAttribute("conceptId", i.Line.ConceptId ?? ""),
                i.Line.Concept != null ? new XAttribute("concept", i.Line.Concept.Name) : null,
                i.Line.Concept != null ? new XAttribute("namespace", i.Line.Concept.Namespace) : null,
                new XAttribute("contextRef", i.Line.ContextRef ?? ""),
                new XAttribute("unitRef", i.Line.UnitRef ?? ""),
                new XAttribute("formula", i.Line.Formula ?? ""),
                new XAttribute("value", i.Line.Value),
                new XAttribute("calculatedValue", i.Line.CalculatedValue),
                new XAttribute("label", i.Label ?? ""))))
                .Save(fileName);
        }

        /// <summary>
        /// Reads the results SaveToFile wrote in place of those held.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            // Loading replaces the held results instead of adding to them.
            _lines.Clear();
            foreach (XElement element in XElement.Load(fileName).Elements("Inconsistency"))
            {
                // The decimal casts throw if value or calculatedValue is missing; SaveToFile
                // always writes both. Missing string attributes read back as null.
                CalculationLogLine line = new CalculationLogLine
                {
                    Role = (string)element.Attribute("role"),
                    ConceptId = (string)element.Attribute("conceptId"),
                    Concept = element.Attribute("concept") != null
                        ? new XmlQualifiedName((string)element.Attribute("concept"), (string)element.Attribute("namespace"))
                        : null,
                    ContextRef = (string)element.Attribute("contextRef"),
                    UnitRef = (string)element.Attribute("unitRef"),
                    Formula = (string)element.Attribute("formula"),
                    Value = (decimal)element.Attribute("value"),
                    CalculatedValue = (decimal)element.Attribute("calculatedValue")
                };
                _lines.Add(new Inconsistency { Line = line, Label = (string)element.Attribute("label") });
            }
        }

        /// <summary>
        /// The results as the log window's calculation table: formula, label, period, dimension
        /// members, reported and calculated value, and the reports of the tree holding the total.
        /// </summary>
        public DataTable ConvertToDataTable(TreeViewTaxonomyBuilder builder, Instance instance)
        {
            LogTableHelper helper = new LogTableHelper(builder);
            DataTable table = new DataTable();
            table.Columns.Add(LogTableHeaderManager.FormulaHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.VariableLabelHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.DateHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.ContextDescriptionHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.ValueHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.CalculatedValueHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.TableHeader, typeof(List<TreeViewItem>));
            foreach (Inconsistency item in _lines)
            {
                CalculationLogLine line = item.Line;
                // Null when the instance has no context with this id; it is passed on as it is.
                Context context = instance.Contexts.FirstOrDefault(c => c.Id == line.ContextRef);
                table.Rows.Add(
                    line.Formula ?? "",
                    item.Label ?? "",
                    LogTableHelper.GetPeriodText(context),
                    helper.GetContextDescription(context),
                    line.Value.ToString(CultureInfo.InvariantCulture),
                    line.CalculatedValue.ToString(CultureInfo.InvariantCulture),
                    line.Concept != null
                        ? helper.GetReports(line.Concept.Namespace, line.Concept.Name, context)
                        : new List<TreeViewItem>());
            }
            return table;
        }

        /// <summary>
        /// A result with the label of its total's concept.
        /// </summary>
        private class Inconsistency
        {
            public CalculationLogLine Line { get; set; }

            public string Label { get; set; }
        }
    }
}
