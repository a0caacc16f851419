/*
 * Enumerates two row kinds for export: TableHeaderRow and TebleRow.
 */
namespace Welverio.CB.XBRL_Converter.Export
{
    public enum RowType
    {
        TableHeaderRow,
        TebleRow
    }
}
