using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Model;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Report data imported into an open package by the import dialog
    /// (AddReportDataWindowViewModel): the program's CSV files (windows-1251, the delimiter of
    /// appSettings) or an XBRL instance. What is imported lands in the package's instance; what
    /// is not goes to the dialog's log.
    /// </summary>
    public class ReportDataImportTests : ReportTests
    {
        /// <summary>
        /// Every values row must have as many fields as this header has columns (eleven). A shorter
        /// row is a template error that stops the whole import, as the template-error test shows.
        /// </summary>
        private const string Header = "Element Label|Element URI|Element Name|Value|Nil|Context|Unit|Tuple|Precision|Decimals|Lang";
        /// <summary>
        /// Scenario is a required column. Without it, the contexts file is rejected with an error
        /// naming «Scenario».
        /// </summary>
        private const string Contexts = "Context ID|Period|Identifier|Scheme|Segment|Scenario";
        /// <summary>
        /// A single CSV field holding the Rub member of CurrencyAxis. It is quoted and its inner
        /// quotes are doubled so that the markup stays one field.
        /// </summary>
        private const string Rub = "\"<xbrldi:explicitMember xmlns:d=\"\"http://example.com/test/dim\"\" dimension=\"\"d:CurrencyAxis\"\">d:Rub</xbrldi:explicitMember>\"";

        /// <summary>
        /// The log collection is set before any load. Load hands this same collection to the
        /// parser, so whatever the parser logs can be read through log.
        /// </summary>
        private readonly AddReportDataWindowViewModel dialog = new AddReportDataWindowViewModel { LstLogLoadCsv = new ObservableCollection<LogLoadCsv>() };

        private ObservableCollection<LogLoadCsv> log => dialog.LstLogLoadCsv;

        public ReportDataImportTests()
            : base(rub: true)
        {
            package.BuildTree();
        }

        private List<Fact> Facts => package.Package.XBRLInstance.Facts;

        private string Csv(string name, params string[] rows)
        {
            // Rows are written with "|" and each "|" is then turned into the configured delimiter.
            // Only the first character of the setting is used, so "|" can never appear inside a
            // test value.
            string delimiter = ConfigurationManager.AppSettings["delimiterCSVValue"].Substring(0, 1);
            string path = Path.Combine(package.Folder, name + ".csv");
            // windows-1251 is the encoding the import reads. Written in any other encoding, the
            // Cyrillic values would not come back unchanged.
            File.WriteAllLines(path, rows.Select(r => r.Replace("|", delimiter)), Encoding.GetEncoding(1251));
            return path;
        }

        private ParseCSV ImportCsv(string units, string contexts, params string[] values)
        {
            // Unit and context rows are separated by '\n' in the argument and become one line each
            // in their file.
            dialog["Unit"] = Csv("Unit", units.Split('\n'));
            dialog["Context"] = Csv("Context", contexts.Split('\n'));
            dialog["Value"] = Csv("Value", values);
            return Load();
        }

        /// <summary>
        /// What the dialog's load runs on its worker thread, LoadCsv or LoadXbrl, with the parser
        /// it makes for the open package; the load's WPF parts (the log's synchronisation with the
        /// window, the closing message) are left out.
        /// </summary>
        private ParseCSV Load()
        {
            // The parser shares the dialog's log and value list, so nothing it reports is lost
            // between the parser and the assertions.
            var parser = new ParseCSV(package.Package, package.Builder, dialog.LstLogLoadCsv, dialog.LstValueCsv);
            if (dialog.IsCsv)
            {
                // Nothing ever cancels the token source passed here, so the load always runs to
                // the end.
                ProgramHost.Call(dialog, "LoadCsv", parser, new CancellationTokenSource(), false, false);
            }
            else
            {
                ProgramHost.Call(dialog, "LoadXbrl", parser, package.Main, CancellationToken.None, false, false);
            }
            return parser;
        }

        [Fact]
        public void CsvValuesLandInTheInstanceWithTheirContextsAndUnits()
        {
            // Values rows are numbered from the header as 1. Row 4 names the unknown context
            // "nowhere", and row 5 names the element "Missing". The year period is quoted so its
            // comma stays in one field.
            var parser = ImportCsv("Unit ID|Content\nU1|iso4217:RUB",
                Contexts + "\nrub|31.12.2020|1027700000001|http://www.cbr.ru||" + Rub + "\nyear|\"01.01.2020,31.12.2020\"|1027700000001|http://www.cbr.ru||",
                Header,
                "Активы|http://example.com/test|Assets|2000||rub|U1|||0|",
                "|http://example.com/test|Note|Пояснение к отчету||year|||||ru",
                "|http://example.com/test|Assets|7||nowhere|U1||||",
                "|http://example.com/test|Missing|8||rub|U1||||");

            var assets = Facts.Single(f => f.ElementName == "Assets");
            Assert.Equal("2000", assets.Value);
            Assert.Equal("iso4217:RUB", assets.Unit.Measure);
            Assert.Equal("0", assets.Decimals);
            Assert.Equal(new DateTime(2020, 12, 31), assets.Context.Period.Instant);
            Assert.Equal("Rub", assets.Context.Scenario.ExplicitMembers.Single().Value.Name);
            var note = Facts.Single(f => f.ElementName == "Note");
            Assert.Equal("Пояснение к отчету", note.Value);
            Assert.Null(note.Unit);
            Assert.Equal(new DateTime(2020, 1, 1), note.Context.Period.StartDate);
            // Only rows 2 and 3 land in the instance, each as exactly one fact.
            Assert.Equal(2, Facts.Count);
            // The rows naming an unknown context and an unknown element.
            Assert.Equal(new[] { "4", "5" }, log.Select(l => l.NumberString));
            // Rejected rows leave the result at Problem rather than CancelError, so the rows that
            // are good are still imported.
            Assert.Equal(TypeErrorLoad.Problem, parser.TypeError);
        }

        [Fact]
        public void XbrlFactsLandInTheInstance()
        {
            string path = Path.Combine(package.Folder, "earlier.xml");
            // The facts in order are Assets/usd, Assets/rub, Note and Missing. Missing is the
            // fourth, and the log numbers it "4".
            File.WriteAllText(path, @"<xbrli:xbrl xmlns:xbrli=""http://www.xbrl.org/2003/instance"" xmlns:xbrldi=""http://xbrl.org/2006/xbrldi""
 xmlns:iso4217=""http://www.xbrl.org/2003/iso4217"" xmlns:t=""http://example.com/test"" xmlns:d=""http://example.com/test/dim"">
 <xbrli:context id=""usd""><xbrli:entity><xbrli:identifier scheme=""http://www.cbr.ru"">1027700000001</xbrli:identifier></xbrli:entity>
  <xbrli:period><xbrli:instant>2020-12-31</xbrli:instant></xbrli:period>
  <xbrli:scenario><xbrldi:explicitMember dimension=""d:CurrencyAxis"">d:Usd</xbrldi:explicitMember></xbrli:scenario></xbrli:context>
 <xbrli:context id=""rub""><xbrli:entity><xbrli:identifier scheme=""http://www.cbr.ru"">1027700000001</xbrli:identifier></xbrli:entity>
  <xbrli:period><xbrli:instant>2020-12-31</xbrli:instant></xbrli:period>
  <xbrli:scenario><xbrldi:explicitMember dimension=""d:CurrencyAxis"">d:Rub</xbrldi:explicitMember></xbrli:scenario></xbrli:context>
 <xbrli:context id=""year""><xbrli:entity><xbrli:identifier scheme=""http://www.cbr.ru"">1027700000001</xbrli:identifier></xbrli:entity>
  <xbrli:period><xbrli:startDate>2020-01-01</xbrli:startDate><xbrli:endDate>2020-12-31</xbrli:endDate></xbrli:period></xbrli:context>
 <xbrli:unit id=""u1""><xbrli:measure>iso4217:RUB</xbrli:measure></xbrli:unit>
 <t:Assets contextRef=""usd"" unitRef=""u1"" decimals=""0"">300</t:Assets>
 <t:Assets contextRef=""rub"" unitRef=""u1"" decimals=""INF"">40</t:Assets>
 <t:Note contextRef=""year"">Из прошлого отчета</t:Note>
 <t:Missing contextRef=""year"">9</t:Missing>
</xbrli:xbrl>");
            // Load branches on IsCsv, so this test relies on IsXbrl taking the dialog off CSV.
            dialog.IsXbrl = true;
            dialog["Xbrl"] = path;

            Load();

            var assets = Facts.Single(f => f.ElementName == "Assets" && f.Value == "300");
            Assert.Equal("iso4217:RUB", assets.Unit.Measure);
            Assert.Equal("0", assets.Decimals);
            Assert.Equal("Usd", assets.Context.Scenario.ExplicitMembers.Single().Value.Name);
            Assert.Equal("Из прошлого отчета", Facts.Single(f => f.ElementName == "Note").Value);
            // Decimals "INF" (an exact value) is no number of digits, and the value lands all the same.
            Assert.Equal("Rub", Facts.Single(f => f.ElementName == "Assets" && f.Value == "40").Context.Scenario.ExplicitMembers.Single().Value.Name);
            Assert.Equal(3, Facts.Count);
            // Only the fact of the element the taxonomy lacks is logged.
            Assert.Equal("4", log.Single().NumberString);
        }

        [Fact]
        public void TemplateErrorsStopTheImportBeforeAnyValue()
        {
            // Each file carries one template error: a duplicated U1 unit, a contexts header
            // without Scenario, and a value row of seven fields.
            var parser = ImportCsv("Unit ID|Content\nU1|iso4217:RUB\nU1|iso4217:RUB",
                "Context ID|Period|Identifier|Scheme|Segment\nrub|31.12.2020|1027700000001|http://www.cbr.ru|",
                Header,
                "|http://example.com/test|Assets|2000||rub|U1",
                "|http://example.com/test|Note|Текст||rub|||||");

            // Template errors cancel the import before any value is read, even though the second
            // row is valid. The three errors are logged in file order.
            Assert.Equal(TypeErrorLoad.CancelError, parser.TypeError);
            Assert.Equal(new[] { "Unit", "Context", "Value" }, log.Select(l => l.Values_Context_Unit));
            Assert.Contains("Дублирование Unit ID", log[0].Comment);
            Assert.Contains("«Scenario»", log[1].Comment);
            Assert.Contains("Количество значений", log[2].Comment);
            Assert.Empty(Facts);
        }

        [Fact]
        public void ValuesBreakingTheTypeOrUnitRulesAreLeftOut()
        {
            package.Package.Units.Add(new Unit("pure", "xbrli:pure"));

            // pure is one of the package's units, so row 3 fails the unit rule for a monetary
            // element rather than as an unknown unit. Row 2 fails the type rule, and row 4 gives a
            // Precision.
            ImportCsv("Unit ID|Content\nRUB|iso4217:RUB\npure|xbrli:pure",
                Contexts + "\nrub|31.12.2020|1027700000001|http://www.cbr.ru||" + Rub,
                Header,
                "|http://example.com/test|Assets|много||rub|RUB||||",
                "|http://example.com/test|Assets|1||rub|pure||||",
                "|http://example.com/test|Assets|2||rub|RUB||2||");

            Assert.Equal(new[] { "2", "3", "4" }, log.Select(l => l.NumberString));
            Assert.Contains("типу", log[0].Comment);
            Assert.Contains("Единица измерения", log[1].Comment);
            Assert.Contains("точность", log[2].Comment);
            Assert.Empty(Facts);
        }

        [Fact]
        public void ValuesGoToTheReportPeriodTheirDatesMatch()
        {
            package.Package.ContextPeriods.Add(new ContextPeriod { Name = "2019", StartDate = new DateTime(2019, 1, 1), EndDate = new DateTime(2019, 12, 31) });

            // With the 2019 period added, "now" goes to the current value, while "before" and
            // "year2019" go to the 2019 past value. "mid" (row 4) and "part" (row 6) match no
            // period and are logged.
            ImportCsv("Unit ID|Content\nRUB|iso4217:RUB",
                Contexts + "\nnow|31.12.2020|1|s||" + Rub + "\nbefore|31.12.2019|1|s||" + Rub + "\nmid|30.06.2020|1|s||" + Rub
                + "\nyear2019|\"01.01.2019,31.12.2019\"|1|s||\npart|\"01.02.2020,31.12.2020\"|1|s||",
                Header,
                "|http://example.com/test|Assets|100||now|RUB||||",
                "|http://example.com/test|Assets|90||before|RUB||||",
                "|http://example.com/test|Assets|80||mid|RUB||||",
                "|http://example.com/test|Note|За 2019 год||year2019|||||",
                "|http://example.com/test|Note|Не за период||part|||||");

            // The builder keeps one entry per element: the current value in Value and past values
            // by period name.
            var assets = package.Builder.Facts.Values.Single(f => f.NameForInstance == "Assets");
            Assert.Equal("100", assets.Value.Value);
            Assert.Equal("90", assets.PastValues["2019"].Value);
            Assert.Equal("За 2019 год", package.Builder.Facts.Values.Single(f => f.NameForInstance == "Note").PastValues["2019"].Value);
            // Three facts land in the instance: one for each row that matched a period.
            Assert.Equal(3, Facts.Count);
            Assert.Equal(new[] { "4", "6" }, log.Select(l => l.NumberString));
        }
    }
}
