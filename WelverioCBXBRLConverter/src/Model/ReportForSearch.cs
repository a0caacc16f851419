/*
 * Pairs a report tree node with the list of element strings used when searching it.
 */
using System.Collections.Generic;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class ReportForSearch
    {
        public TreeViewItem Report { get; set; }
        public List<string> Elements
        {
            get
            {
                return _elements;
            }
            set { _elements = value; }
        }

        /// <summary>
        /// Starts as an empty list, so Elements is non-null unless a caller assigns null.
        /// </summary>
        List<string> _elements = new List<string>();

        public ReportForSearch(TreeViewItem report)
        {
            Report = report;
        }
    }
}
