using System;
using System.Collections.Generic;
using System.Linq;
using Diwen.Xbrl;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// What the log tables show of a fact: its concept's label, its period, its dimension members
    /// and the reports of the tree that hold it.
    /// </summary>
    internal class LogTableHelper
    {
        private readonly TreeViewTaxonomyBuilder _builder;
        private Dictionary<Tuple<string, string, Context>, List<TreeViewItem>> _reportsByFact;
        private Dictionary<Tuple<string, string>, List<TreeViewItem>> _reportsByConcept;

        public LogTableHelper(TreeViewTaxonomyBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// The concept's label in the role (the standard label when the role is empty or has none),
        /// or its name when the taxonomy has no label.
        /// </summary>
        public static string GetConceptLabel(TreeViewTaxonomyBuilder builder, string nmsp, string name, string labelRole)
        {
            XsdBO xsd;
            ElementBO element = builder.GetElement(nmsp, name, out xsd);
            if (element == null || xsd == null)
            {
                return name;
            }
            string href = xsd.XsdName + "#" + element.Id;
            string label = builder.GetLabel(href, labelRole ?? "", xsd);
            if (string.IsNullOrEmpty(label) && !string.IsNullOrEmpty(labelRole))
            {
                label = builder.GetLabel(href, "", xsd);
            }
            return string.IsNullOrEmpty(label) ? name : label;
        }

        /// <summary>
        /// "dd.MM.yyyy" for an instant, "dd.MM.yyyy - dd.MM.yyyy" for a duration.
        /// </summary>
        public static string GetPeriodText(Context context)
        {
            if (context == null || context.Period == null)
            {
                return "";
            }
            Period period = context.Period;
            return period.Instant != DateTime.MinValue
                ? period.Instant.ToString("dd.MM.yyyy")
                : string.Format("{0:dd.MM.yyyy} - {1:dd.MM.yyyy}", period.StartDate, period.EndDate);
        }

        /// <summary>
        /// The dimension members of the context's scenario and segment as "dimension: member",
        /// labels where the taxonomy has them, separated by "; ".
        /// </summary>
        public string GetContextDescription(Context context)
        {
            if (context == null)
            {
                return "";
            }
            List<string> parts = new List<string>();
            foreach (MemberContainer members in new MemberContainer[] { context.Scenario, context.Entity?.Segment })
            {
                if (members == null)
                {
                    continue;
                }
                parts.AddRange(members.ExplicitMembers.Select(m =>
                    GetConceptLabel(_builder, m.Dimension.Namespace, m.Dimension.Name, "") + ": "
                    + GetConceptLabel(_builder, m.Value.Namespace, m.Value.Name, "")));
                parts.AddRange(members.TypedMembers.Select(m =>
                    GetConceptLabel(_builder, m.Dimension.Namespace, TreeViewTaxonomyBuilder.LocalName(m.Dimension.Name), "") + ": " + m.Value));
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// The reports of the tree that hold a fact of this concept in an equal context; when none
        /// does, those that hold the concept in any context.
        /// </summary>
        public List<TreeViewItem> GetReports(string nmsp, string name, Context context)
        {
            if (_reportsByFact == null)
            {
                _reportsByFact = new Dictionary<Tuple<string, string, Context>, List<TreeViewItem>>();
                _reportsByConcept = new Dictionary<Tuple<string, string>, List<TreeViewItem>>();
                foreach (TreeViewItem report in _builder.TreeViewItems)
                {
                    foreach (Fact fact in _builder.GetFactsOfReport(report))
                    {
                        AddReport(_reportsByFact, Tuple.Create(fact.Metric.Namespace, fact.ElementName, fact.Context), report);
                        AddReport(_reportsByConcept, Tuple.Create(fact.Metric.Namespace, fact.ElementName), report);
                    }
                }
            }
            List<TreeViewItem> reports;
            if (_reportsByFact.TryGetValue(Tuple.Create(nmsp, name, context), out reports)
                || _reportsByConcept.TryGetValue(Tuple.Create(nmsp, name), out reports))
            {
                return reports;
            }
            return new List<TreeViewItem>();
        }

        private static void AddReport<TKey>(Dictionary<TKey, List<TreeViewItem>> reports, TKey key, TreeViewItem report)
        {
            List<TreeViewItem> list;
            if (!reports.TryGetValue(key, out list))
            {
                reports[key] = list = new List<TreeViewItem>();
            }
            if (!list.Contains(report))
            {
                list.Add(report);
            }
        }
    }
}
