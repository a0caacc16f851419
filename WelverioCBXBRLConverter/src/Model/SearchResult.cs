/*
 * Search results form a tree through Parent and Children. Each result links a label and element to
 * a tree item and to presentation hrefs paired with tree items, with flags for match and expansion
 * state.
 */
using System.Collections.Generic;
using TaxonomyReader;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.Model
{
    public class HrefPlusTreeViewItem
    {
        public string Href { get; set; }

        public TreeViewItem Item { get; set; }
    }

    public class SearchResult
    {
        public LabelBO Label { get; set; }

        public ElementBO Element { get; set; }

        public List<HrefPlusTreeViewItem> PresentationHrefs { get; set; }
        public List<SearchResult> Children { get; set; }
        public SearchResult Parent { get; set; }

        public bool IsResultFind { get; set; }
        public TreeViewItem Item { get; set; }
        public bool IsChildrenExpanded { get; set; }
    }
}
