// Stand-in for the XBRL processor's message role (WMM.Tapioca.Utilities.MessageRole): the role of a
// generic message resource, read by the converter's settings and validation log.
using System;
using System.Collections.Generic;

namespace WMM.Tapioca.Utilities
{
    /// <summary>
    /// One of the standard roles of a generic message. TaxonomyName is the role URI; it is what
    /// the settings store and what TryParse reads back.
    /// </summary>
    public sealed class MessageRole
    {
        private static readonly MessageRole Message =
            new MessageRole("http://www.xbrl.org/2010/role/message", "Сообщение");

        private static readonly MessageRole TerseMessage =
            new MessageRole("http://www.xbrl.org/2010/role/terseMessage", "Краткое сообщение");

        private static readonly MessageRole VerboseMessage =
            new MessageRole("http://www.xbrl.org/2010/role/verboseMessage", "Подробное сообщение");

        public static readonly MessageRole DEFAULT_DISPLAY_ROLE = Message;

        private static readonly MessageRole[] values = { Message, TerseMessage, VerboseMessage };

        private readonly string displayName;

        private MessageRole(string taxonomyName, string displayName)
        {
            TaxonomyName = taxonomyName;
            this.displayName = displayName;
        }

        public string TaxonomyName { get; }

        public static IEnumerable<MessageRole> GetValues()
        {
            return values;
        }

        public static bool TryParse(string taxonomyName, out MessageRole role)
        {
            role = Array.Find(values, value => value.TaxonomyName == taxonomyName);
            return role != null;
        }

        public override bool Equals(object obj)
        {
            MessageRole other = obj as MessageRole;
            return other != null && other.TaxonomyName == TaxonomyName;
        }

        public override int GetHashCode()
        {
            return TaxonomyName.GetHashCode();
        }

        public override string ToString()
        {
            return displayName;
        }
    }
}
