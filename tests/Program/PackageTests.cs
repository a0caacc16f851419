using System;
using System.IO;
using System.Linq;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Save and open a package: the .pkg that SavePackage writes reads back as the package is
    /// opened (LoadPackageCommandExecute), on a main view model of its own.
    /// </summary>
    public class PackageTests : ReportTests
    {
        [Fact]
        public void SavedPackageOpensWithItsPeriodsFilesSettingsAndInstance()
        {
            PackageModel saved = package.Package;
            // A value entered in the tree: the save writes the instance and keeps its name.
            package.EnterNote("Пояснение");
            saved.IsAdditionalPeriodNeeded = true;
            saved.CurrentAdditionalContextPeriod.StartDate = new DateTime(2020, 1, 1);
            saved.CurrentAdditionalContextPeriod.EndDate = new DateTime(2020, 12, 31);
            saved.ContextPeriods.Add(new ContextPeriod { Name = "2019", StartDate = new DateTime(2019, 1, 1), EndDate = new DateTime(2019, 12, 31), XbrlFileName = "prev.xml" });
            // Added once the instance exists: the save hands a unit that no fact uses back to the
            // full list through WPF's dispatcher.
            saved.Units.Add(new Unit("RUB", "iso4217:RUB"));
            // An attached file is queued for copying into the package folder (as the files dialog
            // does); the save copies it.
            string attachment = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(attachment, "пояснения");
            FileOperations.CopyFile(new FileInfo(attachment), saved.PathForPackage);
            saved.Files.Add(new FileItem { Name = Path.GetFileName(attachment), Description = "Пояснения" });

            package.Main.SavePackage();
            File.Delete(attachment);

            var opened = ProgramHost.Start();
            ProgramHost.Call(opened, "LoadPackageCommandExecute", Path.Combine(package.Folder, "Отчет.pkg"));

            PackageModel p = opened.Package;
            Assert.NotSame(saved, p);
            Assert.Equal(new object[] { "Отчет", package.Version, "1027700000001", package.Folder, saved.XsdPointEntryName, "\\example.com\\test\\entry.xsd", "XBRL_1027700000001_entry_20201231.xml" },
                new object[] { p.Name, p.Version, p.OgrnValue, p.PathForPackage, p.XsdPointEntryName, p.EntryPoint.PathToXsd, p.OutXBRLFileName });
            Assert.Equal("Пояснение", Instance.FromFile(Path.Combine(package.Folder, p.OutXBRLFileName), false).Facts.Single().Value);
            Assert.Equal(new DateTime(2020, 12, 31), p.CurrentContextPeriod.EndDate);
            Assert.True(p.IsAdditionalPeriodNeeded);
            Assert.Equal(new DateTime(2020, 1, 1), p.CurrentAdditionalContextPeriod.StartDate);
            var previous = p.ContextPeriods.Single();
            Assert.Equal(new object[] { "2019", new DateTime(2019, 1, 1), new DateTime(2019, 12, 31), "prev.xml" },
                new object[] { previous.Name, previous.StartDate, previous.EndDate, previous.XbrlFileName });
            Assert.Equal("iso4217:RUB", p.Units.Single().Measure);
            var file = p.Files.Single();
            Assert.Equal("Пояснения", file.Description);
            Assert.Equal("пояснения", File.ReadAllText(Path.Combine(package.Folder, file.Name)));
        }
    }
}
