// Stand-in for the XBRL processor's exception (WMM.Tapioca.UnloadableTaxonomyException): thrown when
// an instance's taxonomy cannot be loaded at all.
using System;
using System.Collections.Generic;

namespace WMM.Tapioca
{
    public class UnloadableTaxonomyException : Exception
    {
        public UnloadableTaxonomyException(List<string> messages)
            : base("Не удалось загрузить таксономию документа")
        {
            Messages = messages;
        }

        /// <summary>
        /// One line per document that could not be loaded.
        /// </summary>
        public List<string> Messages { get; }
    }
}
