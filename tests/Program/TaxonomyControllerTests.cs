using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Ionic.Zip;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Model;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The taxonomy versions through TaxonomyController: a version archive made from the reader's
    /// test taxonomy, and an update server on 127.0.0.1. Each test keeps its configuration in a
    /// file of its own and installs under a version of its own beside the program.
    /// </summary>
    public class TaxonomyControllerTests : IDisposable
    {
        /// <summary>
        /// A six-digit number (100000 to 999998) gives each test its own version folder beside the
        /// program. It stays clear of versions 1 and 2 and can be read with int.Parse.
        /// </summary>
        private readonly string version = new Random().Next(100000, 999999).ToString();
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string versionDir;

        public TaxonomyControllerTests()
        {
            // A version counts as loaded (IsLoaded) from the folder of the program's entry assembly.
            ProgramHost.Start();
            Directory.CreateDirectory(work);
            versionDir = Path.Combine(ProgramHost.Folder, "Taxonomies", version);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
            if (Directory.Exists(versionDir))
            {
                Directory.Delete(versionDir, true);
            }
        }

        private string ConfigPath => Path.Combine(work, "program.config");

        private Configuration OpenConfiguration()
        {
            // The mapped file is read afresh on each call, so ReadSection sees what the controller
            // has saved.
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = ConfigPath }, ConfigurationUserLevel.None);
        }

        private Configuration WriteConfiguration(string url, string descriptions)
        {
            File.WriteAllText(ConfigPath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""taxonomiesGroup"">
      <section name=""Taxonomies"" type=""Welverio.CB.XBRL_Converter.Config.TaxonomyDescriptionSection, Welverio.CB.XBRL_Converter"" />
    </sectionGroup>
  </configSections>
  <taxonomiesGroup>
    <Taxonomies ActualVersion=""1"" AutoUpdate=""true"" Url=""{url}"">
      <TaxonomyDescriptions>{descriptions}</TaxonomyDescriptions>
    </Taxonomies>
  </taxonomiesGroup>
</configuration>");
            return OpenConfiguration();
        }

        private TaxonomyDescriptionSection ReadSection()
        {
            return (TaxonomyDescriptionSection)OpenConfiguration().GetSection(TaxonomyController.SECTION_NAME);
        }

        /// <summary>
        /// Version 1 covers 2019 and starts out installed, complete and in force.
        /// </summary>
        private const string Installed =
            "<TaxonomyDescription Version=\"1\" DateBegin=\"2019-01-01T00:00:00\" DateEnd=\"2019-12-31T00:00:00\" Comments=\"\" Archive=\"1.zip\" Actual=\"true\" Complete=\"true\" />";

        /// <summary>The version archive of the test taxonomy; without its description when described is false.</summary>
        private string MakeArchive(bool described = true)
        {
            return ProgramHost.TaxonomyArchive(version, Path.Combine(work, described ? "taxonomy.zip" : "bare.zip"), described);
        }

        /// <summary>
        /// Installs the archive as the dialog's "Загрузить архив" does, up to the message it ends
        /// with (which does not show under Mono).
        /// </summary>
        private static void Install(TaxonomyController controller, string archive)
        {
            controller.Arhiv = archive;
            ProgramHost.RunAsyncVoid(controller.UpdateTaxonom);
        }

        /// <summary>The test's version as the update server offers it: listed, not loaded.</summary>
        private string Offered => $"<TaxonomyDescription Version=\"{version}\" DateBegin=\"2020-01-01T00:00:00\" Comments=\"\" Archive=\"http://127.0.0.1/{version}.zip\" Actual=\"false\" Complete=\"false\" />";

        [Fact]
        public void InstallingAnArchiveUnpacksItLoadsItsEntryPointsAndRecordsTheVersion()
        {
            string archive = MakeArchive();
            var controller = new TaxonomyController(WriteConfiguration("http://127.0.0.1/", Installed));

            Install(controller, archive);

            string union = File.ReadAllText(Path.Combine(versionDir, "entry_point.xml"));
            // The entry point is recorded relative to the version folder, with backslashes.
            Assert.Contains("<PathToXsd>\\example.com\\test\\entry.xsd</PathToXsd>", union);
            // Each schema and linkbase the reader loaded is in the version's cache.
            var cached = Directory.GetFiles(Path.Combine(versionDir, "Serialized"), "*.bin", SearchOption.AllDirectories).Select(Path.GetFileName);
            Assert.Contains("entry.xsd.bin", cached);
            Assert.Contains("dim.xsd.bin", cached);
            var installed = ReadSection().TaxonomyDescriptions.ByVersion(int.Parse(version));
            Assert.True(installed.Complete);
            // The begin date comes from the archive's own description, since the configuration did
            // not list this version.
            Assert.Equal(new DateTime(2020, 1, 1), installed.DateBegin);
            Assert.Equal(archive, installed.Archive);
            // The version in force today is the newest that has begun.
            Assert.True(installed.Actual);
            // Only one version is in force. The newer begin date (2020) takes Actual from version
            // 1 (2019).
            Assert.False(ReadSection().TaxonomyDescriptions.ByVersion(1).Actual);
        }

        [Fact]
        public void ReinstallingAnOfferedVersionEmptiesItsFolderAndCompletesItsEntry()
        {
            string archive = MakeArchive();
            // A leftover file in the folder shows that the folder is emptied before the archive is
            // unpacked.
            Directory.CreateDirectory(versionDir);
            File.WriteAllText(Path.Combine(versionDir, "stale.xsd"), "");
            var controller = new TaxonomyController(WriteConfiguration("http://127.0.0.1/", Installed + Offered));

            Install(controller, archive);

            Assert.False(File.Exists(Path.Combine(versionDir, "stale.xsd")));
            var descriptions = ReadSection().TaxonomyDescriptions;
            // The offered entry is completed in place, not added a second time, and the versions
            // keep their order.
            Assert.Equal(new[] { 1, int.Parse(version) }, descriptions.ToCollection().Select(t => t.Version));
            Assert.Equal(archive, descriptions.ByVersion(int.Parse(version)).Archive);
            Assert.True(descriptions.ByVersion(int.Parse(version)).IsLoaded);
        }

        [Fact]
        public void ArchiveWithoutDescriptionLeavesTheVersionUnloaded()
        {
            var controller = new TaxonomyController(WriteConfiguration("http://127.0.0.1/", Installed + Offered));

            Install(controller, MakeArchive(false));

            // Without a description, the archive is not even unpacked.
            Assert.False(Directory.Exists(versionDir));
            var offered = ReadSection().TaxonomyDescriptions.ByVersion(int.Parse(version));
            Assert.False(offered.Complete);
            Assert.False(offered.IsLoaded);
        }

        [Fact]
        public void ArchiveWhoseSchemaTheReaderCannotLoadLeavesTheVersionUnloaded()
        {
            string archive = MakeArchive();
            using (var zip = ZipFile.Read(archive))
            {
                // entry.xsd is cut down to unfinished XML. The version then stays incomplete even
                // though the archive unpacks.
                zip.UpdateEntry("example.com/test/entry.xsd", "<xs:schema");
                zip.Save();
            }
            var controller = new TaxonomyController(WriteConfiguration("http://127.0.0.1/", Installed + Offered));

            Install(controller, archive);

            Assert.False(ReadSection().TaxonomyDescriptions.ByVersion(int.Parse(version)).Complete);
        }

        [Fact]
        public void UpdateListsTheServersNewVersionBesideTheInstalledOne()
        {
            // The server answers update.xml with versions 1 and 2 and any other path with an empty
            // body.
            var server = new LocalServer("taxonomies", 1, path => path.EndsWith("/update.xml") ?
                @"<?xml version=""1.0"" encoding=""utf-8""?>
<ArrayOfItemListTaxomInfo>
  <ItemListTaxomInfo><Ver>1</Ver><StartDate>2019-01-01T00:00:00</StartDate><EndDate>2020-12-31T00:00:00</EndDate><Comment>первая</Comment></ItemListTaxomInfo>
  <ItemListTaxomInfo><Ver>2</Ver><StartDate>2021-01-01T00:00:00</StartDate><Comment>вторая</Comment></ItemListTaxomInfo>
</ArrayOfItemListTaxomInfo>" : "");
            using (server)
            {
                // Served is checked before the server is disposed. Afterwards only the saved
                // configuration is read.
                TaxonomyController.UpdateTaxonomies(WriteConfiguration(server.Url, Installed));
                Assert.True(server.Served);
            }

            var descriptions = ReadSection().TaxonomyDescriptions;
            Assert.Equal(new[] { 1, 2 }, descriptions.ToCollection().Select(t => t.Version));
            var installed = descriptions.ByVersion(1);
            // Version 1 stays complete while taking its end date and comment from the server.
            Assert.True(installed.Complete);
            Assert.Equal(new DateTime(2020, 12, 31), installed.DateEnd);
            Assert.Equal("первая", installed.Comments);
            var offered = descriptions.ByVersion(2);
            Assert.False(offered.Complete);
            // Version 2 is in force only because its begin date, 2021-01-01, has already passed.
            Assert.True(offered.Actual);
            Assert.Equal(server.Url + "2.zip", offered.Archive);
        }

        [Fact]
        public void UnreachableServerLeavesTheInstalledList()
        {
            // Nothing listens on a free port, so the request fails.
            var configuration = WriteConfiguration(LocalServer.UrlOnFreePort("taxonomies"), Installed);
            string before = File.ReadAllText(ConfigPath);

            Assert.ThrowsAny<WebException>(() => TaxonomyController.UpdateTaxonomies(configuration));

            // The failure leaves the configuration file byte for byte as it was.
            Assert.Equal(before, File.ReadAllText(ConfigPath));
        }
    }
}
