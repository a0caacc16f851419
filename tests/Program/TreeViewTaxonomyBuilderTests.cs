using System.Collections.Generic;
using System.Linq;
using TaxonomyReaderApp;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The report tree that TreeViewTaxonomyBuilder builds on the reader's test taxonomy.
    /// </summary>
    public class TreeViewTaxonomyBuilderTests : ReportTests
    {
        [Fact]
        public void TreeHoldsTheReportsTheirRowsAndTheHypercubeMembers()
        {
            var builder = package.BuildTree();

            var reports = package.Main.GridTreeView;

            Assert.Equal(new[] { "Баланс", "Примечания" }, reports.Select(r => r.Name));

            // A report without a definition shows its presentation: the abstract root, then its rows.
            var notesRoot = package.Expand(reports[1]).Children.Single();
            Assert.Equal("Баланс", notesRoot.Name);
            Assert.True(notesRoot.IsAbstract);
            var rows = package.Expand(notesRoot).Children;
            Assert.Equal(new[] { "Пояснение", "Валюта отчета", "Дата отчета", "Время подписания" }, rows.Select(r => r.Name));
            Assert.Same(rows[0].Fact, builder.Facts["t_Note"]);
            // The value editors pick their template by the code of the row's type: text (3), the
            // enumeration's list (1), date (2) and date-time (6), these two of types that the
            // taxonomy defines.
            Assert.Equal(new[] { 3, 1, 2, 6 }, rows.Select(r => r.ElementType));

            // A report with a hypercube shows its table; the table opens on the axis' members and
            // a member on the cube's rows, each keyed by its members.
            var table = package.Expand(reports[0]).Children.Single();
            Assert.True(table.IsTable);
            var domain = package.Expand(table).Children.Single();
            Assert.True(domain.IsMemberParent);
            Assert.Equal(new[] { "Рубль", "Доллар США" }, domain.Children.Select(m => m.Name));
            var assets = package.Expand(domain.Children[0]).Children.Single();
            Assert.Equal("Активы", assets.Name);
            // A monetary row takes the number editor (4).
            Assert.Equal(4, assets.ElementType);
            string dim = builder.GetPrefixByFullNmsp("http://example.com/test/dim");
            string key = dim + ":CurrencyAxis" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + dim + ":Rub" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER
                + ":" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS + "t_Assets:31122020";
            Assert.Equal(key, assets.AxisMemberId);
            Assert.Same(assets.Fact, builder.Facts[key]);
        }

        [Fact]
        public void EnumerationOffersTheMembersOfItsDomainAndSavesTheChosenOnesQName()
        {
            package.BuildTree();
            var currency = package.Open(package.Main.GridTreeView[1]).Children[1].Fact;

            Assert.Equal(new Dictionary<string, string> { ["dim:Rub"] = "Рубль", ["dim:Usd"] = "Доллар США" }, currency.EnumItems);
            // As the enumeration's list sets the key of the item chosen.
            currency.Value.Value = "dim:Usd";
            Assert.Equal("dim:Usd", package.Package.XBRLInstance.Facts.Single(f => f.ElementName == "ReportCurrency").Value);
            Assert.Equal("http://example.com/test/dim", package.Package.XBRLInstance.Namespaces.LookupNamespace("dim"));
        }

        [Fact]
        public void LabelIsTheOneOfThePreferredRoleElseTheStandardOne()
        {
            var builder = package.BuildTree();

            Assert.Equal("Деньги", builder.GetLabel("entry.xsd#t_Cash", "http://www.xbrl.org/2003/role/terseLabel", builder.Taxonomy));
            Assert.Equal("Денежные средства", builder.GetLabel("entry.xsd#t_Cash", "http://www.xbrl.org/2003/role/periodStartLabel", builder.Taxonomy));
            Assert.Equal("Денежные средства", builder.GetLabel("entry.xsd#t_Cash", null, builder.Taxonomy));
        }
    }
}
