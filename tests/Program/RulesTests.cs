using System;
using System.IO;
using System.Linq;
using TaxonomyReader;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Services;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The program's rules that its jobs rest on: the value check of the CSV import, the periods
    /// of the new-package dialog, the attached files of a package and export file names.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public RulesTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>The CSV import checks a value against the type that the taxonomy reader gives its element.</summary>
        [Theory]
        [InlineData(XsdType.MonetaryItemType, "-1234.5", true)]
        [InlineData(XsdType.MonetaryItemType, "12 руб.", false)]
        [InlineData(XsdType.IntegerItemType, "15", true)]
        [InlineData(XsdType.IntegerItemType, "1.5", false)]
        [InlineData(XsdType.DateItemType, "2020-12-31", true)]
        [InlineData(XsdType.DateItemType, "31 декабря", false)]
        [InlineData(XsdType.DateTimeItemType, "2020-12-31T23:59:00", true)]
        [InlineData(XsdType.DateTimeItemType, "вечер", false)]
        [InlineData(XsdType.StringItemType, "текст", true)]
        public void ValueIsCheckedAgainstTheTypeOfItsElement(XsdType type, string value, bool valid)
        {
            Assert.Equal(valid, new XsdTypeConverterService().TryValidate(type, value));
        }

        private static string EntryPoint(string reportType, string periodType, string xsd)
        {
            return $"<EntryPoint><NFOType>NPF</NFOType><ReportType>{reportType}</ReportType><ReportPeriodType>{periodType}</ReportPeriodType><PathToXsd>{xsd}</PathToXsd></EntryPoint>";
        }

        [Fact]
        public void PeriodsOfAReportFollowItsPeriodType()
        {
            string path = Path.Combine(work, "entry_point.xml");
            File.WriteAllText(path, "<ArrayOfEntryPoint>" + EntryPoint("BFO", "q", "ep_q.xsd") + EntryPoint("BFO", "m", "ep_m.xsd") + EntryPoint("BFO", "w", "ep_w.xsd")
                + EntryPoint("NDZR", "m", "ep_ods_m.xsd") + EntryPoint("NDZR", "q", "ep_ods_q.xsd") + EntryPoint("NDZR", "y", "ep_ods_y.xsd") + "</ArrayOfEntryPoint>");
            var link = new EntryPointLink { PathEntryPointUnion_xml = path };
            var nfo = link.GetNFOTypes().Single();
            var reportTypes = link.GetReportType(nfo).ToList();
            Assert.Equal(new[] { "BFO", "NDZR" }, reportTypes.Select(t => t.Id));

            var periodTypes = link.GetReportPeriodType(nfo, reportTypes[0]).ToList();
            Assert.Equal(new[] { "q", "m", "w" }, periodTypes.Select(t => t.Id));
            // Quarters and months run from the year's start; the year's last quarter and the
            // quarters' last months are reported by the longer periods.
            var quarters = link.GetReportPeriod(periodTypes[0], 2020).ToList();
            Assert.Equal(new[] { new DateTime(2020, 3, 31), new DateTime(2020, 6, 30), new DateTime(2020, 9, 30) }, quarters.Select(p => p.EndDate));
            Assert.Equal(new[] { new DateTime(2020, 1, 1), new DateTime(2020, 4, 1), new DateTime(2020, 7, 1) }, quarters.Select(p => p.StartDatePackage));
            Assert.All(quarters, p => Assert.Equal(new DateTime(2020, 1, 1), p.StartDate));
            Assert.Equal(new[] { 1, 2, 4, 5, 7, 8, 10, 11 }, link.GetReportPeriod(periodTypes[1], 2020).Select(p => p.EndDate.Month));
            var week = link.GetReportPeriod(periodTypes[2], 2020).Single();
            Assert.Equal(week.StartDate.AddDays(6), week.EndDate);

            // A report of ODS entry points has every month, each through the entry point of its period.
            var ods = link.GetReportPeriodType(nfo, reportTypes[1]).Single();
            Assert.Equal("mods", ods.Id);
            var months = link.GetReportPeriod(ods, 2020).ToList();
            Assert.Equal(Enumerable.Range(1, 12).Select(m => new DateTime(2020, m, 1).AddMonths(1).AddDays(-1)), months.Select(p => p.EndDate));
            Assert.Equal("m m q m m q m m q m m y", string.Join(" ", months.Select(p => p.EntryPoint.ReportPeriodType)));
            ods.OdsEntryPoints.RemoveAll(e => e.ReportPeriodType == "y");
            Assert.Equal("Не найдена точка входа ОДС для месяца 12", Assert.Throws<Exception>(() => link.GetReportPeriod(ods, 2020)).Message);
        }

        /// <summary>
        /// Attaching and removing files only queues the copy or deletion until the package is saved.
        /// </summary>
        [Fact]
        public void AttachedFilesFollowTheLastRequestBeforeTheSave()
        {
            string package = Directory.CreateDirectory(Path.Combine(work, "package")).FullName;
            string note = Path.Combine(work, "note.txt");
            string plan = Path.Combine(work, "plan.txt");
            File.WriteAllText(note, "примечание");
            File.WriteAllText(plan, "план");
            File.WriteAllText(Path.Combine(package, "note.txt"), "примечание");

            FileOperations.DelFile(Path.Combine(package, "note.txt"));
            FileOperations.CopyFile(new FileInfo(note), package);
            FileOperations.CopyFile(new FileInfo(plan), package);
            FileOperations.DelFile(Path.Combine(package, "plan.txt"));
            FileOperations.CopyDeleteFileNatural();

            Assert.True(File.Exists(Path.Combine(package, "note.txt")));
            Assert.False(File.Exists(Path.Combine(package, "plan.txt")));
        }

        [Fact]
        public void ExportFileNameLosesTheCharactersFileNamesCannotHold()
        {
            Assert.Equal("Форма 0409101 Баланс", FileOperations.ReplaceForbiddenCharactersInFilename("Форма 0409101: Баланс*|<>?/\"\\", ""));
        }
    }
}
