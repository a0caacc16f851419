using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommonInfrastructure;
using CommonServiceLocator;
using Diwen.Xbrl;
using GalaSoft.MvvmLight.Ioc;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The report tree that TreeViewTaxonomyBuilder builds on the reader's test taxonomy,
    /// installed beside the program under a version of its own. The main view model is one
    /// without a package.
    /// </summary>
    public class TreeViewTaxonomyBuilderTests : IDisposable
    {
        private readonly string version = Guid.NewGuid().ToString("N");
        private readonly string taxonomyDir;
        private readonly CultureInfo cultureBefore = CultureInfo.CurrentCulture;

        public TreeViewTaxonomyBuilderTests()
        {
            ProgramHost.Start();
            taxonomyDir = Path.Combine(Path.GetDirectoryName(typeof(TreeViewTaxonomyBuilder).Assembly.Location), "Taxonomies", version);
            Directory.CreateDirectory(taxonomyDir);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(taxonomyDir, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = cultureBefore;
            Directory.Delete(taxonomyDir, true);
        }

        private static TreeViewItem Expand(TreeViewTaxonomyBuilder builder, TreeViewItem node)
        {
            node.ReLoadChildrenNode(builder, CancellationToken.None);
            return node;
        }

        private TreeViewTaxonomyBuilder Build()
        {
            return new TreeViewTaxonomyBuilder(Path.Combine(taxonomyDir, "entry.xsd"), new DateTime(2020, 12, 31), new DateTime(2019, 12, 31),
                new Unit("RUB", "iso4217:RUB"), new Unit("pure", "xbrli:pure"), new Unit("shares", "xbrli:shares"), version, "");
        }

        [Fact]
        public void TreeHoldsTheReportsTheirRowsAndTheHypercubeMembers()
        {
            var builder = Build();

            var reports = builder.GetTreeViewItems();

            Assert.Equal(new[] { "Баланс", "Примечания" }, reports.Select(r => r.Name));

            // A report without a definition shows its presentation: the abstract root, then its rows.
            var notesRoot = Expand(builder, reports[1]).Children.Single();
            Assert.Equal("Баланс", notesRoot.Name);
            Assert.True(notesRoot.IsAbstract);
            var note = Expand(builder, notesRoot).Children.Single();
            Assert.Equal("Пояснение", note.Name);
            Assert.Same(note.Fact, builder.Facts["t_Note"]);

            // A report with a hypercube shows its table; the table opens on the axis' members and
            // a member on the cube's rows, each keyed by its members.
            var table = Expand(builder, reports[0]).Children.Single();
            Assert.True(table.IsTable);
            var domain = Expand(builder, table).Children.Single();
            Assert.True(domain.IsMemberParent);
            Assert.Equal(new[] { "Рубль", "Доллар США" }, domain.Children.Select(m => m.Name));
            var assets = Expand(builder, domain.Children[0]).Children.Single();
            Assert.Equal("Активы", assets.Name);
            string dim = builder.GetPrefixByFullNmsp("http://example.com/test/dim");
            string key = dim + ":CurrencyAxis" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + dim + ":Rub" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER
                + ":" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS + "t_Assets:31122020";
            Assert.Equal(key, assets.AxisMemberId);
            Assert.Same(assets.Fact, builder.Facts[key]);
        }

        [Fact]
        public void LabelIsTheOneOfThePreferredRoleElseTheStandardOne()
        {
            var builder = Build();

            Assert.Equal("Деньги", builder.GetLabel("entry.xsd#t_Cash", "http://www.xbrl.org/2003/role/terseLabel", builder.Taxonomy));
            Assert.Equal("Денежные средства", builder.GetLabel("entry.xsd#t_Cash", "http://www.xbrl.org/2003/role/periodStartLabel", builder.Taxonomy));
            Assert.Equal("Денежные средства", builder.GetLabel("entry.xsd#t_Cash", null, builder.Taxonomy));
        }
    }
}
