// Stand-in for the XBRL processor's message text (WMM.Tapioca.Utilities.TaxonomyMessage): a message
// of an assertion result in one role.
namespace WMM.Tapioca.Utilities
{
    public class TaxonomyMessage
    {
        public TaxonomyMessage(MessageRole messageRole, string taxonomyMessageString)
        {
            MessageRole = messageRole;
            TaxonomyMessageString = taxonomyMessageString;
        }

        public MessageRole MessageRole { get; }

        public string TaxonomyMessageString { get; }
    }
}
