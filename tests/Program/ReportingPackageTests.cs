using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Diwen.Xbrl;
using Ionic.Zip;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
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
        /// <summary>
        /// The program gives the archive, the service file and the instance names that share this
        /// stem, each with its own prefix.
        /// </summary>
        private const string Stem = "1027700000001_entry_20201231";

        public ReportingPackageTests()
        {
            package.EnterNote("Пояснение к отчету");
            // The attached file exists on disk and is listed in Files. The missing-file test
            // deletes it to break that match.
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

            // Entry names are read with code page 866, which is what brings the Cyrillic name of
            // the attached file back intact.
            using (var zip = ZipFile.Read(Path.Combine(package.Folder, "Arch_" + Stem + ".zip"), new ReadOptions { Encoding = Encoding.GetEncoding(866) }))
            {
                // The order is fixed: the service file first, then the attached files, then the
                // instance last.
                Assert.Equal(new[] { "Service_" + Stem + ".xml", "Письмо.txt", "XBRL_" + Stem + ".xml" }, zip.Entries.Select(e => e.FileName));
                ServiceInfo service;
                using (var stream = zip["Service_" + Stem + ".xml"].OpenReader())
                {
                    service = (ServiceInfo)new XmlSerializer(typeof(ServiceInfo)).Deserialize(stream);
                }
                Assert.Equal(new[] { "Служебный файл пакета отчетности", "XBRL", "2020-12-31" }, new[] { service.Name, service.Type_Message, service.ReportDate });
                // The service file lists the attached files and the instance, never itself.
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
        public void MissingAttachedFileIsFoundByTheCheckAndLeavesNoArchive()
        {
            File.Delete(Path.Combine(package.Folder, "Письмо.txt"));
            // log4net events are caught in memory. The appender is removed in finally so that
            // later tests do not write into it.
            var log = new MemoryAppender();
            BasicConfigurator.Configure(log);
            try
            {
                CreateReportingPackage();
            }
            finally
            {
                ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
            }

            // The service file is written, then the check of the attached files stops before the
            // archive is saved; the archive never tries to read the missing file. The program's
            // message naming the file goes straight to a message box, which Mono cannot show.
            Assert.True(File.Exists(Path.Combine(package.Folder, "Service_" + Stem + ".xml")));
            Assert.False(File.Exists(Path.Combine(package.Folder, "Arch_" + Stem + ".zip")));
            Assert.DoesNotContain(log.GetEvents(), e => e.ExceptionObject is FileNotFoundException);
        }

        [Fact]
        public void InstanceAmongTheAttachedFilesIsArchivedOnce()
        {
            package.Package.Files.Add(new FileItem { Name = "XBRL_" + Stem + ".xml" });

            CreateReportingPackage();

            using (var zip = ZipFile.Read(Path.Combine(package.Folder, "Arch_" + Stem + ".zip")))
            {
                // The instance is also listed among the attached files, yet the archive still
                // holds only service, letter and instance.
                Assert.Equal(3, zip.Count);
            }
        }
    }
}
