/*
 * Observable collection of tree items. Its Add stores each item's index before inserting it, so
 * the third item added gets NumberInTree 2.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.Xbrl_Handle
{
    public class ChildrenCollection : ObservableCollection<TreeViewItem>
    {
        public ChildrenCollection()
        {
        }

        public ChildrenCollection(IEnumerable<TreeViewItem> items)
            : base(items)
        {
        }

        public new void Add(TreeViewItem item)
        {
            item.NumberInTree = Count;
            base.Add(item);
        }
    }
}
