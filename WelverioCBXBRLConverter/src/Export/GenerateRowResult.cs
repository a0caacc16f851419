/*
 * Pairs a status from the enum with a message, row index and export key in one settable result
 * object.
 */
namespace Welverio.CB.XBRL_Converter.Export
{
    public enum GenerateRowResultType
    {
        Ok,
        Error,
        RowIndexChanged,
        Cancel,
        NotInProgress
    }


    public class GenerateRowResult
    {

        public GenerateRowResultType Result { get; set; }
        public string Message { get; set; }
        public int RowIndex { get; set; }
        public string ExportKey { get; set; }
    }
}
