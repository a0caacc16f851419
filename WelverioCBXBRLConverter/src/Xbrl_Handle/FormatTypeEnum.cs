/*
 * Format type enum with a single member, Разрядность, explicitly set to 1.
 */
namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    public enum FormatTypeEnum
    {
        Разрядность = 1
    }
}
