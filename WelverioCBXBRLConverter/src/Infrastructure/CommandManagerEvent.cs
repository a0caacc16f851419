/*
 * Names four command manager events: CanExecute and Executed, plus their Preview forms.
 */
namespace Welverio.CB.XBRL_Converter.Infrastructure
{
    public enum CommandManagerEvent
    {
        CanExecute, Executed, PreviewCanExecute, PreviewExecuted
    }
}
