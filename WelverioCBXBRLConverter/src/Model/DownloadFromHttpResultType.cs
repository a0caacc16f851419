/*
 * Internal enum of HTTP download outcomes: OK, Cancel, or CommonError.
 */
namespace Welverio.CB.XBRL_Converter.Model
{
    enum DownloadFromHttpResultType
    {
        OK,
        Cancel,
        CommonError
    }
}
