using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Export;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Export of reports to .xlsx as the main view model runs it: the export dialog's choice of
    /// reports, the check of their tables, the export of each report's rows by the controller.
    /// </summary>
    public class ExportToExcelTests : ReportTests
    {
        private readonly string folder;

        public ExportToExcelTests()
        {
            // This folder is never created here: ReportWhoseTypedAxisHasNoMembersIsNotExported
            // expects it to be absent when no report gets written.
            folder = Path.Combine(package.Folder, "export");
        }

        /// <summary>
        /// Reads the workbook's only sheet. Each cell gives its inline string, or else its stored
        /// value. A cell missing from a row is left out rather than given as null.
        /// </summary>
        private static List<string[]> ReadSheet(string path)
        {
            using (var document = SpreadsheetDocument.Open(path, false))
            {
                return document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                    .Select(r => r.Elements<Cell>().Select(c => c.InlineString?.InnerText ?? c.CellValue?.Text).ToArray()).ToList();
            }
        }

        [Fact]
        public void WorkbookHoldsTheReportsRowsAndPeriodColumns()
        {
            var model = package.Package;
            model.CurrentContextPeriod.StartDate = new DateTime(2020, 10, 1);
            model.IsAdditionalPeriodNeeded = true;
            model.CurrentAdditionalContextPeriod.StartDate = new DateTime(2020, 1, 1);
            model.CurrentAdditionalContextPeriod.EndDate = new DateTime(2020, 12, 31);
            // A past period's column is headed by its Name, while the current and additional
            // periods are headed by their dates, as the header row below shows.
            model.ContextPeriods.Add(new ContextPeriod { Name = "2019", StartDate = new DateTime(2019, 1, 1), EndDate = new DateTime(2019, 12, 31) });
            var builder = package.BuildTree();
            var rub = package.Open(package.Open(package.Open(builder.TreeViewItems[0])), "Рубль");
            rub.Children.Single().Fact.Value.Value = "1500.5";
            rub.Children.Single().Fact.PastValues["2019"].Value = "7";
            // The export dialog, as the main view model opens it, with every report offered chosen.
            var dialog = new TaxonomyExportToExcelControlViewModel(builder.TreeViewItems, builder.GetFactValuesReportsForExport(), 200) { ExportFolderPath = folder };
            dialog.SelectAllCommand.Execute(null);

            // ProcessExportToExcel is called by name. The two empty lists mean that no report is
            // over the row limit and none lacks members.
            var result = ((Task<ExportProcessResult>)ProgramHost.Call(package.Main, "ProcessExportToExcel", dialog.ExportFolderPath, dialog.GetRolesForExport(),
                new List<TreeViewItem>(), new List<TreeViewItem>(), ExportToExcelMode.Default, dialog.UseFormat, CancellationToken.None)).Result;

            Assert.Equal(ExportProcessResultType.Ok, result.Result);
            Assert.Equal("Выгрузка завершена.", result.Message);
            string workbook = Directory.GetFiles(folder).Single();
            Assert.Equal("Баланс.xlsx", Path.GetFileName(workbook));
            var rows = ReadSheet(workbook);
            Assert.Equal(new[] { "№ п/п", "Уровень иерархии 1", "Уровень иерархии 2", "Уровень иерархии 3", "Уровень иерархии 4", "Уровень иерархии 5",
                "01.10.2020 - 31.12.2020", "01.01.2020 - 31.12.2020", "2019", "Разрядность", "Величина атрибута Разрядности", "Единица измерения" }, rows[0]);
            // The current and additional period columns both show Fact.Value, and the 2019 column
            // shows PastValues["2019"].
            Assert.Equal(new[] { "1", "Баланс", "Активы", "Domain", "Рубль", "Активы", "1500.5", "1500.5", "7" }, rows[1].Take(9));
            Assert.Equal(new[] { "2", "Баланс", "Активы", "Domain", "Доллар США", "Активы", "", "", "" }, rows[2].Take(9));
            Assert.Equal(3, rows.Count);
            // A monetary value (MonetaryItemType) is a number in the workbook, not text.
            using (var document = SpreadsheetDocument.Open(workbook, false))
            {
                // By the OpenXML default, a cell without a DataType holds a number.
                Assert.Null(document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Cell>().Single(c => c.CellReference == "G2").DataType);
            }
        }

        [Fact]
        public void RowsPastTheLimitGoOnInNumberedWorkbooks()
        {
            var builder = package.BuildTree();
            // The tree's limit of rows, which the builder takes from appSettings MaxCount, set to
            // one (Mono's ConfigurationManager does not read appSettings again after a save).
            var limit = typeof(TreeViewTaxonomyBuilder).GetProperty("MaxCount");
            object before = limit.GetValue(null);
            // MaxCount is static, so it is restored in finally for the other tests. With a limit
            // of 1, each workbook takes one row, and the second row goes to Баланс_2.xlsx.
            limit.SetValue(null, 1);
            ExportProcessResult result;
            try
            {
                result = ((Task<ExportProcessResult>)ProgramHost.Call(package.Main, "ProcessExportToExcel", folder, builder.TreeViewItems.Take(1).ToList(),
                    new List<TreeViewItem>(), new List<TreeViewItem>(), ExportToExcelMode.Default, true, CancellationToken.None)).Result;
            }
            finally
            {
                limit.SetValue(null, before);
            }

            Assert.Equal(ExportProcessResultType.Ok, result.Result);
            Assert.Equal(new[] { "1", "Баланс", "Активы", "Domain", "Рубль" }, ReadSheet(Path.Combine(folder, "Баланс.xlsx"))[1].Take(5));
            Assert.Equal(new[] { "1", "Баланс", "Активы", "Domain", "Доллар США" }, ReadSheet(Path.Combine(folder, "Баланс_2.xlsx"))[1].Take(5));
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void ReportWhoseTypedAxisHasNoMembersIsNotExported()
        {
            using (var typed = new PackageInFolder("typed.xsd"))
            {
                var reports = typed.BuildTree().TreeViewItems.ToList();
                var overLimit = new List<TreeViewItem>();
                var withoutMembers = new List<TreeViewItem>();
                ((Task)ProgramHost.Call(typed.Main, "ExportCheckBranchesForExceedingMaxCountOfLeaves", reports, overLimit, withoutMembers, CancellationToken.None)).Wait();

                var result = ((Task<ExportProcessResult>)ProgramHost.Call(typed.Main, "ProcessExportToExcel", folder, reports, overLimit, withoutMembers,
                    ExportToExcelMode.FullMode, true, CancellationToken.None)).Result;

                Assert.Equal(reports, withoutMembers);
                Assert.Equal(ExportProcessResultType.Ok, result.Result);
                Assert.Equal("Не выгружено ни одного отчета.", result.Message);
                // With nothing exported, the export folder is not even created.
                Assert.False(Directory.Exists(folder));
            }
        }
    }
}
