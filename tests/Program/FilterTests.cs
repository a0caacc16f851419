using System.IO;
using System.Linq;
using System.Threading;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Filters of a hypercube's axes: the filter dialog's view model saves them for the package's
    /// version and entry point, and the report tree opens its table on the members they keep.
    /// </summary>
    public class FilterTests : ReportTests
    {
        private TreeViewItem Table()
        {
            return package.Open(package.Builder.TreeViewItems.Single(r => r.Name == "Баланс"));
        }

        private string[] Members(TreeViewItem table)
        {
            return package.Open(table).Children.Select(m => m.Name).ToArray();
        }

        /// <summary>
        /// The filter dialog on the table, as the main view model opens it, with Usd unchecked
        /// and saved.
        /// </summary>
        private void SaveWithoutUsd(TreeViewItem table)
        {
            // Filters are keyed by the table's Href plus its extended link role.
            var dialog = new FilterViewModel(table.MyHyperCube, table.Href + table.MyDefinition.ExtendedLinkRole, table.MyDefinition.ExtendedLinkRole);
            dialog.Axises.Single().Members.Single().Members.Single(m => m.Label == "Доллар США").IsSelected = false;
            var saved = new ManualResetEventSlim();
            dialog.SuccessAction = saved.Set;
            dialog.SaveCommand.Execute(null);
            // SaveCommand completes asynchronously, so the test waits up to ten seconds for
            // SuccessAction.
            Assert.True(saved.Wait(10000), "the filter was not saved");
        }

        [Fact]
        public void SavedFilterIsLoadedBackAndOpensTheTableOnItsMembers()
        {
            package.BuildTree();
            SaveWithoutUsd(Table());

            package.BuildTree();

            Assert.Equal(new[] { "Рубль" }, Members(Table()));
        }

        [Fact]
        public void DefaultFilterOfAnAxisReplacesItsCustomFilters()
        {
            package.BuildTree();
            var table = Table();
            SaveWithoutUsd(table);
            var filter = HyperCubeFilter.BuildByDefinition(table.MyHyperCube, package.Builder, table.Href + table.MyDefinition.ExtendedLinkRole, CancellationToken.None, table.MyDefinition.ExtendedLinkRole);
            var axis = filter.Axises.Single();
            // A filter built after the save reads it back: Рубль is kept and Доллар США is not.
            Assert.Equal(new[] { true, false }, axis.Members.Single().Members.Select(m => m.IsSelected));
            axis.Members.Single().Members.ToList().ForEach(m => m.IsSelected = m.Label == "Доллар США");

            // The default for the axis replaces the custom filter saved above, so only Доллар США
            // is left after the rebuild.
            filter.SaveAxisMembersAsDefault(axis);
            package.BuildTree();

            Assert.Equal(new[] { "Доллар США" }, Members(Table()));
        }

        [Fact]
        public void UnreadableFilterFileLeavesTheTableOnEveryMember()
        {
            string filters = Path.Combine(ProgramHost.Folder, "Config", package.Version);
            Directory.CreateDirectory(filters);
            // This is malformed XML at the path where the filters of the package's version are
            // kept. Building the tree must tolerate it.
            File.WriteAllText(Path.Combine(filters, "CustomAxisFilter.xml"), "<ArrayOfEPCustomInfo><");

            package.BuildTree();

            Assert.Equal(new[] { "Рубль", "Доллар США" }, Members(Table()));
        }

        [Fact]
        public void FilterByDataKeepsTheMembersThatHaveValues()
        {
            using (var typed = new PackageInFolder("typed.xsd"))
            {
                typed.BuildTree();
                // A typed axis has no members of its own, so two are added to the opened
                // dimension.
                typed.Package.OpenedDimensions.Single().Domains.AddRange(new[] { "Москва", "Казань" }.Select(AxisMember.GetNewTypeHycDomain));
                var table = typed.Open(typed.Builder.TreeViewItems.Single());
                typed.Open(table, "Москва").Children.Single().Fact.Value.Value = "12";

                ProgramHost.Call(typed.Main, "SetFilterFromFactData", CancellationToken.None);

                Assert.Equal(new[] { "Москва" }, typed.Open(typed.Builder.TreeViewItems.Single()).Children.Select(m => m.Name));
                // The filter from the data must survive a rebuild of the tree.
                typed.BuildTree();
                Assert.Equal(new[] { "Москва" }, typed.Open(typed.Builder.TreeViewItems.Single()).Children.Select(m => m.Name));
            }
        }
    }
}
