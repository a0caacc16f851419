using System.Collections.Generic;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// A type of reporting organisation (НФО) of the entry points, with the report types offered
    /// for it in the package dialog.
    /// </summary>
    public class NFOType
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<ReportType> ReportTypes { get; set; }
    }
}
