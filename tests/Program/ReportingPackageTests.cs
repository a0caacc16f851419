using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Diwen.Xbrl;
using Ionic.Zip;
using Welverio.CB.XBRL_Converter.Model;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Create the reporting package (СreateReportingPackegeCommand): the submission archive of the
    /// package folder holds the service file, the attached files and the instance.
    /// </summary>
    public class ReportingPackageTests : ReportTests
    {
        private const string Stem = "1027700000001_entry_20201231";

        public ReportingPackageTests()
        {
            package.EnterNote("Пояснение к отчету");
            File.WriteAllText(Path.Combine(package.Folder, "Письмо.txt"), "письмо");
            package.Package.Files.Add(new FileItem { Name = "Письмо.txt", Description = "Сопроводительное письмо" });
        }

        private void CreateReportingPackage()
        {
            ProgramHost.RunAsyncVoid(() => package.Main.СreateReportingPackegeCommand.Execute(null));
        }

        [Fact]
        public void ArchiveHoldsTheServiceFileTheAttachedFilesAndTheInstance()
        {
            CreateReportingPackage();

            using (var zip = ZipFile.Read(Path.Combine(package.Folder, "Arch_" + Stem + ".zip"), new ReadOptions { Encoding = Encoding.GetEncoding(866) }))
            {
                Assert.Equal(new[] { "Service_" + Stem + ".xml", "Письмо.txt", "XBRL_" + Stem + ".xml" }, zip.Entries.Select(e => e.FileName));
                ServiceInfo service;
                using (var stream = zip["Service_" + Stem + ".xml"].OpenReader())
                {
                    service = (ServiceInfo)new XmlSerializer(typeof(ServiceInfo)).Deserialize(stream);
                }
                Assert.Equal(new[] { "Служебный файл пакета отчетности", "XBRL", "2020-12-31" }, new[] { service.Name, service.Type_Message, service.ReportDate });
                Assert.Equal(new[] { "Письмо.txt", "XBRL_" + Stem + ".xml" }, service.Files.Select(f => f.Name));
                string instanceFile = Path.Combine(package.Folder, "unpacked.xml");
                using (var stream = File.Create(instanceFile))
                {
                    zip["XBRL_" + Stem + ".xml"].Extract(stream);
                }
                Assert.Equal("Пояснение к отчету", Instance.FromFile(instanceFile, false).Facts.Single().Value);
            }
        }

        [Fact]
        public void MissingAttachedFileLeavesNoArchive()
        {
            File.Delete(Path.Combine(package.Folder, "Письмо.txt"));

            CreateReportingPackage();

            Assert.False(File.Exists(Path.Combine(package.Folder, "Arch_" + Stem + ".zip")));
        }

        [Fact]
        public void InstanceAmongTheAttachedFilesIsArchivedOnce()
        {
            package.Package.Files.Add(new FileItem { Name = "XBRL_" + Stem + ".xml" });

            CreateReportingPackage();

            using (var zip = ZipFile.Read(Path.Combine(package.Folder, "Arch_" + Stem + ".zip")))
            {
                Assert.Equal(3, zip.Count);
            }
        }
    }
}
