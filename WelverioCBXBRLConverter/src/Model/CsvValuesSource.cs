/*
 * Holds one CSV data row as eleven named string fields, each picked out of the row by looking up
 * its expected column title in a header map of title to column index.
 */
using System.Collections.Generic;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class CsvValuesSource
    {
        public string Element_Label { get; set; }
        public string Element_URI { get; set; }
        public string Element_Name { get; set; }
        public string Value { get; set; }
        public string Nil { get; set; }
        public string Context { get; set; }
        public string Unit { get; set; }
        public string Tuple { get; set; }
        public string Precision { get; set; }
        public string Decimals { get; set; }
        public string Lang { get; set; }

        /// <summary>
        /// Each title must be in header, or the dictionary lookup throws KeyNotFoundException, and
        /// a row shorter than the mapped index throws IndexOutOfRangeException. Values are kept as
        /// raw text, with no trimming or conversion.
        /// </summary>
        public CsvValuesSource(Dictionary<string, int> header, string[] fields)
        {
            Element_Label = fields[header["Element Label"]];
            Element_URI = fields[header["Element URI"]];
            Element_Name = fields[header["Element Name"]];
            Value = fields[header["Value"]];
            Nil = fields[header["Nil"]];
            Context = fields[header["Context"]];
            Unit = fields[header["Unit"]];
            Tuple = fields[header["Tuple"]];
            Precision = fields[header["Precision"]];
            Decimals = fields[header["Decimals"]];
            Lang = fields[header["Lang"]];
        }
    }
}
