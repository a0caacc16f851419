/*
 * Pairs a display name with an optional numeric value.
 */
namespace Welverio.CB.XBRL_Converter.Model
{
  public class ComboBoxPeriodType
  {
    public string Name { get; set; }
    public int? Value { get; set; }
  }
}
