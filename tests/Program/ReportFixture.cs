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
    /// A package for the year 2020 on the reader's test taxonomy, installed beside the program
    /// under a version of its own, held by the program's main view model with its report tree
    /// built as the program builds it when a package opens.
    /// </summary>
    internal sealed class ReportFixture : IDisposable
    {
        public readonly string Version = Guid.NewGuid().ToString("N");
        public readonly string TaxonomyDir;
        public readonly PackageModel Package;
        public readonly MainViewModel Main;
        public readonly string Entry;

        public ReportFixture(string entry = "entry.xsd")
        {
            ProgramHost.Start();
            TaxonomyDir = Path.Combine(ProgramHost.Folder, "Taxonomies", Version);
            Directory.CreateDirectory(TaxonomyDir);
            foreach (string file in Directory.GetFiles(Path.Combine(ProgramHost.Folder, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(TaxonomyDir, Path.GetFileName(file)));
            }
            Entry = Path.Combine(TaxonomyDir, entry);
            Package = new PackageModel
            {
                Name = "Report",
                Version = Version,
                OgrnValue = "1027700000001",
                EntryPoint = new EntryPoint { PathToXsd = Path.Combine("Taxonomies", Version, entry) },
                PathForPackage = Path.Combine(TaxonomyDir, "package")
            };
            Package.CurrentContextPeriod.StartDate = new DateTime(2020, 1, 1);
            Package.CurrentContextPeriod.EndDate = new DateTime(2020, 12, 31);
            Directory.CreateDirectory(Package.PathForPackage);
            Main = ProgramHost.Start(Package);
        }

        public TreeViewTaxonomyBuilder Builder
        {
            get { return Main.Builder; }
        }

        /// <summary>
        /// Builds the report tree afresh, so that the filters saved for the version are read.
        /// </summary>
        public TreeViewTaxonomyBuilder Build()
        {
            Main.Builder = new TreeViewTaxonomyBuilder(Entry, Package.CurrentContextPeriod.EndDate, Package.CurrentContextPeriod.StartDate.AddDays(-1),
                new Unit("RUB", "iso4217:RUB"), new Unit("pure", "xbrli:pure"), new Unit("shares", "xbrli:shares"), Version, "");
            Main.GridTreeView = Main.Builder.GetTreeViewItems();
            return Main.Builder;
        }

        /// <summary>
        /// The child of node named name, its children built.
        /// </summary>
        public TreeViewItem Open(TreeViewItem node, string name = null)
        {
            node.ReLoadChildrenNode(Builder, CancellationToken.None);
            var child = name == null ? node.Children.Single() : node.Children.Single(c => c.Name == name);
            child.ReLoadChildrenNode(Builder, CancellationToken.None);
            return child;
        }

        public void Dispose()
        {
            Directory.Delete(TaxonomyDir, true);
            string filters = Path.Combine(ProgramHost.Folder, "Config", Version);
            if (Directory.Exists(filters))
            {
                Directory.Delete(filters, true);
            }
        }
    }

    /// <summary>
    /// Tests on a package of the test taxonomy made afresh for each test.
    /// </summary>
    public abstract class ReportTests : IDisposable
    {
        internal readonly ReportFixture report;

        protected ReportTests(string entry = "entry.xsd")
        {
            report = new ReportFixture(entry);
        }

        public void Dispose()
        {
            report.Dispose();
        }
    }
}
