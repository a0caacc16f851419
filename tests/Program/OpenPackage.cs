using System;
using System.IO;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;

namespace Tests.Program
{
    /// <summary>
    /// A package open in the program as its open flow leaves it: on the reader's test taxonomy
    /// (installed beside the program under a version of its own), for the year 2020, with the
    /// unit RUB, in a folder of its own; the main view model holds it and the report tree's builder.
    /// </summary>
    public sealed class OpenPackage : IDisposable
    {
        private readonly string taxonomyDir;

        public OpenPackage()
        {
            string version = Guid.NewGuid().ToString("N");
            taxonomyDir = Path.Combine(ProgramHost.Folder, "Taxonomies", version);
            Directory.CreateDirectory(taxonomyDir);
            foreach (string file in Directory.GetFiles(Path.Combine(ProgramHost.Folder, "TestData", "Taxonomy")))
            {
                File.Copy(file, Path.Combine(taxonomyDir, Path.GetFileName(file)));
            }
            Folder = Path.Combine(Path.GetTempPath(), version);
            Directory.CreateDirectory(Folder);
            ProgramHost.Start();
            Package = new PackageModel
            {
                Name = "Отчет",
                PathForPackage = Folder,
                Version = version,
                OgrnValue = "1027700000001",
                EntryPoint = new EntryPoint { PathToXsd = "test/entry.xsd" },
                CurrentContextPeriod = new ContextPeriod { StartDate = new DateTime(2020, 1, 1), EndDate = new DateTime(2020, 12, 31) }
            };
            var rub = new Unit("RUB", "iso4217:RUB");
            Package.Units.Add(rub);
            Main = ProgramHost.Start(Package);
            Main.Builder = new TreeViewTaxonomyBuilder(Path.Combine(taxonomyDir, "entry.xsd"), new DateTime(2020, 12, 31), new DateTime(2019, 12, 31),
                rub, new Unit("pure", "xbrli:pure"), new Unit("shares", "xbrli:shares"), version, "");
        }

        public string Folder { get; }

        public PackageModel Package { get; }

        public MainViewModel Main { get; }

        public TreeViewTaxonomyBuilder Builder => Main.Builder;

        public void Dispose()
        {
            Directory.Delete(taxonomyDir, true);
            Directory.Delete(Folder, true);
        }
    }
}
