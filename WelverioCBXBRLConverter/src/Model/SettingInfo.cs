/*
 * Plain settings record. LastUpdate is nullable so that a missing timestamp can be told apart from
 * a real one.
 */
using System;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class SettingInfo
    {
        public string LastFolderPacketPath { get; set; }
        public string OgrnValue { get; set; }
        public string Name { get; set; }
        public DateTime? LastUpdate { get; set; }
        public string VersionNumber { get; set; }

        public bool IsSaveOGRN { get; set; }
    }
}
