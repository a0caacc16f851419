// Stand-in for the export settings of the XBRL processor's Excel reports
// (WMM.ExcelReports.TaxonomyExportSettings): the settings file put into a report package.
using System;
using System.Xml.Linq;

namespace WMM.ExcelReports
{
    public class TaxonomyExportSettings
    {
        public TaxonomyExportSettings(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }

        /// <summary>
        /// Folder, under the package's reports folder, that the spreadsheets were written to.
        /// </summary>
        public string StandaloneExcelFilePath { get; set; }

        /// <summary>
        /// Why the export failed, for the message shown to the user.
        /// </summary>
        public string CauseOfError { get; set; }

        /// <summary>
        /// Writes the settings to path.
        /// </summary>
        public void CreateFile(string path)
        {
            new XDocument(new XElement("exportSettings",
                new XElement("id", Id),
                new XElement("standaloneExcelFilePath", StandaloneExcelFilePath ?? ""))).Save(path);
        }
    }
}
