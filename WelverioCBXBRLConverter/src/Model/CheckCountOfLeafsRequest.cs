/*
 * Carries a check outcome that starts as success: Result is true and ResultDetails is Ok.
 */
namespace Welverio.CB.XBRL_Converter.Model
{
  public class CheckCountOfLeafsRequest
  {
    public bool Result { get; set; }

    public CheckCountOfLeafsResult ResultDetails { get; set; }

    public CheckCountOfLeafsRequest()
    {
      Result = true;
      ResultDetails = CheckCountOfLeafsResult.Ok;
    }
  }
}
