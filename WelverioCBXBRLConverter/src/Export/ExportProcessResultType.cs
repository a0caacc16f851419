/*
 * Enumerates export outcomes: Ok, Error, RowIndexChanged, Cancel and NotInProgress.
 */
namespace Welverio.CB.XBRL_Converter.Export
{
    public enum ExportProcessResultType
    {
        Ok, Error, RowIndexChanged, Cancel, NotInProgress
    }
}
