/*
 * Results of a leaf count check: Ok, Zeros, or GreaterThanSetValue.
 */
namespace Welverio.CB.XBRL_Converter.Model
{
    public enum CheckCountOfLeafsResult
    {
        Ok, 
        Zeros, 
        GreaterThanSetValue
    }
}
