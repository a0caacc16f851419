using System.Data;
using System.IO;
using System.Linq;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Validate the instance (ValidateInstanceCommand) through the stand-in processor: the saved
    /// instance of the package is checked and the validation log receives the findings. The
    /// taxonomy's files are served from the processor's cache of remote files, as after a first
    /// validation online (the schemaRef and the XBRL schemas are remote; the latter stand here as
    /// empty schemas).
    /// </summary>
    public class ValidationTests : ReportTests
    {

        public ValidationTests()
        {
            package.BuildTree();
            string dir = null;
            string cache = Path.Combine(TreeViewTaxonomyBuilder.GetSerializedDirPath(package.Version, ref dir), "Tapioca");
            Directory.CreateDirectory(Path.Combine(cache, "example.com", "test"));
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "example.com", "test")))
            {
                File.Copy(file, Path.Combine(cache, "example.com", "test", Path.GetFileName(file)));
            }
            foreach (string schema in new[] { "2003/xbrl-instance-2003-12-31.xsd", "2005/xbrldt-2005.xsd" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(cache, "www.xbrl.org", schema)));
                File.WriteAllText(Path.Combine(cache, "www.xbrl.org", schema), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"/>");
            }
        }

        private void Validate(string facts)
        {
            package.Package.OutXBRLFileName = "XBRL_1027700000001_entry_20201231.xml";
            package.Package.XBRLInstance = Instance.FromFile(package.WriteInstance(package.Package.OutXBRLFileName, facts), false);
            ProgramHost.RunAsyncVoid(() => package.Main.ValidateInstanceCommand.Execute(null));
        }

        [Fact]
        public void FindingsOfTheSavedInstanceReachTheValidationLog()
        {
            Validate("<t:Assets contextRef=\"rub\" unitRef=\"RUB\" decimals=\"0\">10</t:Assets><t:Cash contextRef=\"rub\" unitRef=\"RUB\" decimals=\"0\">3</t:Cash>"
                + "<t:Loans contextRef=\"rub\" unitRef=\"RUB\" decimals=\"0\">4</t:Loans><t:Other contextRef=\"y2019\">?</t:Other>");

            var log = package.Main.ValidationLogControlVM;
            var error = log.ErrorListByRole.Single();
            Assert.Equal("Элемент http://example.com/test:Other не объявлен в схемах таксономии", error.MessageText);
            Assert.Equal("01.01.2019 - 31.12.2019", error.Date);
            Assert.Equal("Assets = Cash + Loans|Активы|31.12.2019|Валюта: Рубль|10|7",
                string.Join("|", log.СalculationTable.Rows.Cast<DataRow>().Single().ItemArray.Take(6)));
        }

        [Fact]
        public void RevalidationShowsTheFindingsOfTheInstanceAsItIsNow()
        {
            Validate("<t:Other contextRef=\"y2019\">?</t:Other>");
            // The taxonomy loaded by the first validation is kept on the package for the next.
            Validate("<t:Note contextRef=\"y2019\">?</t:Note>");

            Assert.Empty(package.Main.ValidationLogControlVM.ErrorListByRole);
        }

        [Fact]
        public void ChangedTreeIsSavedBeforeTheValidation()
        {
            package.EnterNote("Пояснение");

            ProgramHost.RunAsyncVoid(() => package.Main.ValidateInstanceCommand.Execute(null));

            Assert.False(package.Package.ChangesInTreeWereMade);
            Assert.Equal("XBRL_1027700000001_entry_20201231.xml", package.Package.OutXBRLFileName);
            Assert.True(File.Exists(Path.Combine(package.Folder, "AssertionsLog.xml")));
        }
    }
}
