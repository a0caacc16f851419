/*
 * Load outcomes named AllOk, Problem, CancelError and CancelUser.
 */
namespace Welverio.CB.XBRL_Converter.Model
{
    public enum TypeErrorLoad
    {
        AllOk,
        Problem, 
        CancelError,
        CancelUser     
    }
}
