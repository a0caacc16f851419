using System.Collections.Generic;
using System.Data;
using System.Linq;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using TreeViewItem = TaxonomyReaderApp.TreeViewItem;

namespace Welverio.CB.XBRL_Converter.Log
{
    /// <summary>
    /// The comparison of the current report with the reports of previous periods: one row for each
    /// fact whose value differs in some compared report, one value column for each report.
    /// </summary>
    public class LogFactsComparisonLog
    {
        private readonly List<LogFactsComparisonResult> _results = new List<LogFactsComparisonResult>();

        /// <param name="periodsCount">The number of value columns, the current report's included.</param>
        public LogFactsComparisonLog(int periodsCount)
        {
            Periods = new LogFactsComparisonPeriod[periodsCount];
            for (int i = 0; i < periodsCount; i++)
            {
                Periods[i] = new LogFactsComparisonPeriod();
            }
        }

        /// <summary>
        /// The value columns; a column whose Label is not set holds no report and is not shown.
        /// </summary>
        public LogFactsComparisonPeriod[] Periods { get; private set; }

        public int PeriodsCount
        {
            get { return Periods.Length; }
        }

        /// <summary>
        /// The number of rows.
        /// </summary>
        public int Count
        {
            get { return _results.Count; }
        }

        public void Add(LogFactsComparisonResult result)
        {
            _results.Add(result);
        }

        /// <summary>
        /// The row made for a fact that the current report lacks (another previous report made it),
        /// or null.
        /// </summary>
        public LogFactsComparisonResult FindAbsentFact(Fact fact)
        {
            return _results.FirstOrDefault(r => r.Value[0].Fact == null && r.IsRowOf(fact));
        }

        /// <summary>
        /// The rows as a table: label, dimension members, period, a value column for each compared
        /// report (its header starts with "Значение") and the reports of the tree holding the fact.
        /// </summary>
        public DataTable ConvertToDataTable(TreeViewTaxonomyBuilder builder)
        {
            LogTableHelper helper = new LogTableHelper(builder);
            List<int> columns = Enumerable.Range(0, PeriodsCount).Where(i => Periods[i].Label != null).ToList();
            DataTable table = new DataTable();
            table.Columns.Add(LogTableHeaderManager.VariableLabelHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.ContextDescriptionHeader, typeof(string));
            table.Columns.Add(LogTableHeaderManager.ReportPeriodHeader, typeof(string));
            foreach (int i in columns)
            {
                table.Columns.Add((i == 0 ? LogTableHeaderManager.ReportPeriodValueHeader : LogTableHeaderManager.ValueHeader)
                    + " (" + Periods[i].Label + ")", typeof(string));
            }
            table.Columns.Add(LogTableHeaderManager.TableHeader, typeof(List<TreeViewItem>));

            foreach (LogFactsComparisonResult result in _results)
            {
                List<object> row = new List<object>
                {
                    LogTableHelper.GetConceptLabel(builder, result.Namespace, result.ElementName, result.LabelRole),
                    helper.GetContextDescription(result.Context),
                    LogTableHelper.GetPeriodText(result.Context)
                };
                row.AddRange(columns.Select(i => result.Value[i].Value ?? ""));
                row.Add(helper.GetReports(result.Namespace, result.ElementName, result.Context));
                table.Rows.Add(row.ToArray());
            }
            return table;
        }
    }

    /// <summary>
    /// A value column of the comparison.
    /// </summary>
    public class LogFactsComparisonPeriod
    {
        /// <summary>
        /// The caption of the compared report's period.
        /// </summary>
        public string Label { get; set; }
    }
}
