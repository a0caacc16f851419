/*
 * A serializable search record that identifies a report by its name and its position number in the
 * tree instead of holding the tree node. It also carries the element strings to search, which
 * start as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Welverio.CB.XBRL_Converter.Model
{
    [Serializable]
    public class ReportStringForSearch
    {
        public string ReportName { get; set; }
        public int NumberInTree { get; set; }
        public List<string> Elements
        {
            get
            {
                return _elements;
            }
            set { _elements = value; }
        }

        List<string> _elements = new List<string>();

        public ReportStringForSearch(string reportName, int numberInTree)
        {
            ReportName = reportName;
            NumberInTree = numberInTree;
        }
    }
}
