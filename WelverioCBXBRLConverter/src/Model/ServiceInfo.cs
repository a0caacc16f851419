/*
 * Serializable record of a name, a message type, a list of files and a report date stored as text.
 */
using System;
using System.Collections.Generic;

namespace Welverio.CB.XBRL_Converter.Model
{
    [Serializable]
    public class ServiceInfo
    {
        public string Name { get; set; }
        public string Type_Message { get; set; }

        public List<FileItem> Files { get; set; }
        public String ReportDate { get; set; }
    }
}
