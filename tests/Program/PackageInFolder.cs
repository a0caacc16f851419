using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Diwen.Xbrl;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// A package for the year 2020 on the reader's test taxonomy, made as a user makes it: the
    /// taxonomy's archive (a version of its own) installed through TaxonomyController into the
    /// program's taxonomy list, then the new-package dialog (PackageControlViewModel) with that
    /// version and the year's period of an entry point chosen in its tree, and the package it
    /// writes opened by the program's main view model. The report tree is built on request by
    /// GetAsyncTreeViewElements, as the program builds it once the dialog closes.
    /// </summary>
    internal sealed class PackageInFolder : IDisposable
    {
        public readonly string Version = new Random().Next(100000, 999999).ToString();
        /// <summary>The package's folder (empty, as the dialog asks), written as on Windows.</summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")).Replace('/', '\\');
        public readonly PackageModel Package;
        public readonly MainViewModel Main;

        /// <param name="entry">The entry point's schema in the test taxonomy.</param>
        /// <param name="rub">Whether the package keeps the unit RUB that the dialog gives it.</param>
        public PackageInFolder(string entry = "entry.xsd", bool rub = false)
        {
            Main = ProgramHost.Start();
            string archive = ProgramHost.TaxonomyArchive(Version, Folder + ".zip");
            var taxonomies = new TaxonomyController(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)) { Arhiv = archive };
            ProgramHost.RunAsyncVoid(taxonomies.UpdateTaxonom);
            File.Delete(archive);

            Directory.CreateDirectory(Folder);
            var dialog = new PackageControlViewModel(true) { PackageName = "Отчет", PackageFolderPath = Folder, OgrnValue = "1027700000001", Year = 2020, SuccessAction = () => { } };
            dialog.CurrentTaxonomInfo = dialog.TaxomInfoList.Single(t => t.Ver == Version);
            dialog.SelectedItem_ReportPeriod = dialog.ItemsNFOTypes.Single().ReportTypes.SelectMany(r => r.ReportPeriodTypes)
                .Single(t => t.EntryPoint.PathToXsd.EndsWith("\\" + entry)).ReportPeriodes.Single();
            dialog.ApplyPackageNameCommand.Execute(null);
            ProgramHost.Call(Main, "LoadPackageCommandExecute", Main.Package.PackageFullName);
            Package = Main.Package;
            // The units the dialog gives the package and a test leaves unused are taken back to
            // the full list as the units dialog takes them: the save would hand them back through
            // WPF's dispatcher.
            foreach (var unit in Package.Units.Where(u => !rub || u.Id != "RUB").ToList())
            {
                Package.ListUnits.UnitsGo(unit, false, false);
            }
        }

        public TreeViewTaxonomyBuilder Builder => Main.Builder;

        public void Dispose()
        {
            Directory.Delete(Path.Combine(ProgramHost.Folder, "Taxonomies", Version), true);
            Directory.Delete(Folder, true);
            // The filters saved for the version.
            string filters = Path.Combine(ProgramHost.Folder, "Config", Version);
            if (Directory.Exists(filters))
            {
                Directory.Delete(filters, true);
            }
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var taxonomies = ((TaxonomyDescriptionSection)configuration.GetSection(TaxonomyController.SECTION_NAME)).TaxonomyDescriptions;
            taxonomies.Remove(taxonomies.ByVersion(int.Parse(Version)));
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// The report tree of the package, built afresh by GetAsyncTreeViewElements (so that the
        /// filters saved for the version are read, and the values of the package's instance file
        /// loaded). Its last, WPF part (the tree control, here none) is left out.
        /// </summary>
        public TreeViewTaxonomyBuilder BuildTree()
        {
            Main.GridTreeView = null;
            ProgramHost.RunAsyncVoid(() => Main.GetAsyncTreeViewElements(Package.XsdPointEntryName, false, false, null));
            Assert.NotNull(Main.GridTreeView);
            return Main.Builder;
        }

        /// <summary>
        /// The node, its children built.
        /// </summary>
        public TreeViewItem Expand(TreeViewItem node)
        {
            node.ReLoadChildrenNode(Builder, CancellationToken.None);
            return node;
        }

        /// <summary>
        /// The child of node named name (the only one where name is null), the children of both built.
        /// </summary>
        public TreeViewItem Open(TreeViewItem node, string name = null)
        {
            var children = Expand(node).Children;
            return Expand(name == null ? children.Single() : children.Single(c => c.Name == name));
        }

        /// <summary>
        /// Builds the report tree and enters the note of the Notes report in it.
        /// </summary>
        public void EnterNote(string text)
        {
            BuildTree();
            Open(Main.GridTreeView[1]).Children[0].Fact.Value.Value = text;
        }

        /// <summary>
        /// Writes an instance of the package's entity into the package folder: contexts "y2019" and
        /// "y2020" (those years), "rub" and "usd" (31.12.2019 with that currency member), unit "RUB",
        /// and the facts given as XML (prefix t for the taxonomy's namespace).
        /// </summary>
        public string WriteInstance(string fileName, string facts)
        {
            string Context(string id, string period, string member) => "<xbrli:context id=\"" + id + "\"><xbrli:entity><xbrli:identifier scheme=\"http://www.cbr.ru\">"
                + Package.OgrnValue + "</xbrli:identifier></xbrli:entity><xbrli:period>" + period + "</xbrli:period>" + (member == null ? ""
                : "<xbrli:scenario><xbrldi:explicitMember dimension=\"d:CurrencyAxis\">d:" + member + "</xbrldi:explicitMember></xbrli:scenario>") + "</xbrli:context>";
            string path = Path.Combine(Folder, fileName);
            File.WriteAllText(path, "<xbrli:xbrl xmlns:xbrli=\"http://www.xbrl.org/2003/instance\" xmlns:link=\"http://www.xbrl.org/2003/linkbase\" "
                + "xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:xbrldi=\"http://xbrl.org/2006/xbrldi\" xmlns:t=\"http://example.com/test\" "
                + "xmlns:d=\"http://example.com/test/dim\" xmlns:iso4217=\"http://www.xbrl.org/2003/iso4217\"><link:schemaRef xlink:type=\"simple\" xlink:href=\"http://example.com/test/entry.xsd\"/>"
                + Context("y2019", "<xbrli:startDate>2019-01-01</xbrli:startDate><xbrli:endDate>2019-12-31</xbrli:endDate>", null)
                + Context("y2020", "<xbrli:startDate>2020-01-01</xbrli:startDate><xbrli:endDate>2020-12-31</xbrli:endDate>", null)
                + Context("rub", "<xbrli:instant>2019-12-31</xbrli:instant>", "Rub")
                + Context("usd", "<xbrli:instant>2019-12-31</xbrli:instant>", "Usd")
                + "<xbrli:unit id=\"RUB\"><xbrli:measure>iso4217:RUB</xbrli:measure></xbrli:unit>" + facts + "</xbrli:xbrl>");
            return path;
        }
    }

    /// <summary>
    /// Tests on a package of the test taxonomy made afresh for each test.
    /// </summary>
    public abstract class ReportTests : IDisposable
    {
        internal readonly PackageInFolder package;

        protected ReportTests(string entry = "entry.xsd", bool rub = false)
        {
            package = new PackageInFolder(entry, rub);
        }

        public void Dispose()
        {
            package.Dispose();
        }
    }
}
