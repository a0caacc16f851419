/*
 * Defines three Excel export modes and a parameterless delegate named SetCustomSettingsDelegate.
 */
namespace Welverio.CB.XBRL_Converter.ViewModel
{
    public enum ExportToExcelMode
    {
        Default, FullMode, SpecificMode
    }
    public delegate void SetCustomSettingsDelegate();
}
