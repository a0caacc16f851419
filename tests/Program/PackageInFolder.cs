using System;
using System.IO;
using System.Linq;
using System.Threading;
using Diwen.Xbrl;
using TaxonomyReaderApp;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Tests.Program
{
    /// <summary>
    /// A package for the year 2020 on the reader's test taxonomy (installed beside the program
    /// under a version of its own) in a folder of its own, held by the program's main view model;
    /// the report tree is built on request as GetAsyncTreeViewElements builds it.
    /// </summary>
    internal sealed class PackageInFolder : IDisposable
    {
        public readonly string Version = Guid.NewGuid().ToString("N");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly PackageModel Package;
        public readonly MainViewModel Main;

        /// <param name="entry">The entry point's schema in the test taxonomy.</param>
        /// <param name="rub">Whether the unit RUB is chosen for the package.</param>
        public PackageInFolder(string entry = "entry.xsd", bool rub = false)
        {
            ProgramHost.Start();
            ProgramHost.InstallTaxonomy(Version);
            Directory.CreateDirectory(Folder);
            Package = new PackageModel
            {
                Name = "Отчет",
                Version = Version,
                OgrnValue = "1027700000001",
                PathForPackage = Folder,
                XsdPointEntryName = "\\Taxonomies\\" + Version + "\\" + entry,
                EntryPoint = new EntryPoint { PathToXsd = "\\example.com\\test\\" + entry },
                CurrentContextPeriod = new ContextPeriod { StartDate = new DateTime(2020, 1, 1), EndDate = new DateTime(2020, 12, 31) }
            };
            if (rub)
            {
                Package.Units.Add(new Unit("RUB", "iso4217:RUB"));
            }
            Main = ProgramHost.Start(Package);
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
        }

        /// <summary>
        /// The report tree of the package, built afresh (so that the filters saved for the version
        /// are read) as GetAsyncTreeViewElements builds it: with the package's units by measure.
        /// </summary>
        public TreeViewTaxonomyBuilder BuildTree()
        {
            Unit UnitOf(string id, string measure) => Package.Units.FirstOrDefault(u => u.Measure == measure) ?? new Unit(id, measure);
            Main.Builder = new TreeViewTaxonomyBuilder(Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location) + Package.XsdPointEntryName, Package.CurrentContextPeriod.EndDate,
                Package.CurrentContextPeriod.StartDate.AddDays(-1.0), UnitOf("RUB", "iso4217:RUB"), UnitOf("pure", "xbrli:pure"),
                UnitOf("shares", "xbrli:shares"), Package.Version, Package.CatalogPath);
            Main.GridTreeView = Main.Builder.GetTreeViewItems();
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
