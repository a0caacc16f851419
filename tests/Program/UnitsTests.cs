using System.IO;
using System.Linq;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.ViewModel;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// The package's units, as the units dialog's view model moves them from the program's full
    /// list (Config\UnitsFullList.xml), kept in the saved package.
    /// </summary>
    public class UnitsTests : ReportTests
    {
        [Fact]
        public void UnitAddedIsSavedAndLoadedBackAndADuplicateIsRefused()
        {
            var dialog = new ListUnitsViewModel();
            Assert.Empty(dialog.ProgrammConfigObj.ListUnitsSelect);
            // As the add dialog does once a unit of the full list is chosen.
            dialog.ProgrammConfigObj.UnitsGo(dialog.ProgrammConfigObj.ListUnitsAll.Single(u => u.Id == "USD"), true, false);

            package.Main.SavePackage(false);
            var main = ProgramHost.Start();
            ProgramHost.Call(main, "LoadPackageCommandExecute", Path.Combine(package.Folder, "Отчет.pkg"));

            var units = new ListUnitsViewModel().ProgrammConfigObj;
            Assert.Equal(new[] { "iso4217:USD" }, units.ListUnitsSelect.Select(u => u.Measure));
            Assert.DoesNotContain(units.ListUnitsAll, u => u.Id == "USD");
            Assert.Contains(units.ListUnitsAll, u => u.Id == "RUB");

            units.UnitsGo(new Unit("USD", "iso4217:USD"), true, false);

            Assert.Single(main.Package.Units);
            Assert.Single(main.Package.XBRLInstance.Units);
        }
    }
}
