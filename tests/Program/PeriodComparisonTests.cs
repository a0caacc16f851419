using System;
using System.Data;
using System.Linq;
using System.Threading;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Compare with previous periods (ValidatePrevPeriodInstanceCommand): the current report's
    /// facts of a previous period against that period's report.
    /// </summary>
    public class PeriodComparisonTests : ReportTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each one starts from a freshly built tree.
        /// </summary>
        public PeriodComparisonTests()
        {
            package.BuildTree();
        }

        [Fact]
        public void ChangedAndMissingValuesAreListedEqualOnesAreNot()
        {
            // The package's instance as the package opens it, with the values of 2019.
            package.Package.XBRLInstance = Instance.FromFile(package.WriteInstance("current.xml",
                "<t:Note contextRef=\"y2019\">новое</t:Note><t:Note contextRef=\"y2020\">отчет</t:Note>"
                + "<t:Assets contextRef=\"rub\" unitRef=\"RUB\" decimals=\"0\">10</t:Assets>"), false);
            package.Package.ContextPeriods.Add(new ContextPeriod { Name = "2019", StartDate = new DateTime(2019, 1, 1), EndDate = new DateTime(2019, 12, 31),
                XbrlFileName = package.WriteInstance("2019.xml", "<t:Note contextRef=\"y2019\">старое</t:Note>"
                    + "<t:Assets contextRef=\"rub\" unitRef=\"RUB\" decimals=\"0\">10</t:Assets><t:Assets contextRef=\"usd\" unitRef=\"RUB\" decimals=\"0\">5</t:Assets>") });

            // The command is async void, so RunAsyncVoid waits until it has finished.
            ProgramHost.RunAsyncVoid(() => package.Main.ValidatePrevPeriodInstanceCommand.Execute(null));

            DataTable table = package.Main.PeriodCompareLogControlVM.PeriodCompareTable;
            // The changed 2019 note and the 5 found only in the 2019 report are listed. The equal
            // 10 of Assets in roubles is not.
            Assert.Equal(new[] { "Пояснение||01.01.2019 - 31.12.2019|новое|старое", "Активы|Валюта: Доллар США|31.12.2019||5" },
                table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(5))));
            // Column 3 is named after the current period's dates, and column 4 after the compared
            // period's Name.
            Assert.EndsWith("(01.01.2020 - 31.12.2020)", table.Columns[3].ColumnName);
            Assert.EndsWith("(2019)", table.Columns[4].ColumnName);
        }

        [Fact]
        public void PeriodWithoutReportIsSkippedAndAnUnreadableReportIsNamed()
        {
            package.Package.XBRLInstance = Instance.FromFile(package.WriteInstance("current.xml", "<t:Note contextRef=\"y2019\">новое</t:Note>"), false);
            // A period that a data import adds has no report file.
            package.Package.ContextPeriods.Add(new ContextPeriod { Name = "2018", StartDate = new DateTime(2018, 1, 1), EndDate = new DateTime(2018, 12, 31) });
            package.Package.ContextPeriods.Add(new ContextPeriod { Name = "2017", XbrlFileName = "нет.xml" });
            package.Package.ContextPeriods.Add(new ContextPeriod { Name = "2019", StartDate = new DateTime(2019, 1, 1), EndDate = new DateTime(2019, 12, 31),
                XbrlFileName = package.WriteInstance("2019.xml", "<t:Note contextRef=\"y2019\">старое</t:Note>") });

            // The steps of ValidatePrevPeriodInstanceCommand, whose report of unread files is a message box.
            var args = new object[] { new LogFactsComparisonLog(4), null, null, null, CancellationToken.None };
            // The call fills args in place: args[1] gets the comparison table, and args[3] gets
            // the text naming files that could not be read.
            ProgramHost.Call(package.Main, "PerformPeriodsComparison", args);

            Assert.Null(args[2]);
            // The 2018 period has no file and is skipped without a line. Only 2017, whose file is
            // missing, is named.
            Assert.Equal("2017: невозможно открыть файл \"нет.xml\" (файл не существует или некорректный формат)\r\n", args[3]);
            Assert.Equal("старое", ((DataTable)args[1]).Rows.Cast<DataRow>().Single()[4]);
        }
    }
}
