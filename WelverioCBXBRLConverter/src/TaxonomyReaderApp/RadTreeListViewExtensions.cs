using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace TaxonomyReaderApp
{
    /// <summary>
    /// Shows items of the taxonomy tree in the grid that lists it: the branches above an item are
    /// opened and the grid scrolls to its row.
    /// </summary>
    public static class RadTreeListViewExtensions
    {
        /// <summary>
        /// Opens the branches above item and scrolls to its row. The grid's current item
        /// (currentItem) is left as it is.
        /// </summary>
        public static void ExpandItemIntoView(this RadTreeListView tree, TreeViewItem item, TreeViewItem currentItem)
        {
            ShowItem(tree, item, null);
        }

        /// <summary>
        /// Does the same for a search hit, which then becomes the selected item in place of
        /// currentItem, so the next search goes on from it.
        /// </summary>
        public static void ExpandItemIntoViewForSearch(this RadTreeListView tree, TreeViewItem item, TreeViewItem currentItem)
        {
            ShowItem(tree, item, item != currentItem ? item : null);
        }

        /// <summary>
        /// Opens the branches above each item of the list.
        /// </summary>
        public static void ExpandItemIntoView(this RadTreeListView tree, IEnumerable<TreeViewItem> items)
        {
            foreach (var item in items)
            {
                ShowItem(tree, item, null);
            }
        }

        private static void ShowItem(RadTreeListView tree, TreeViewItem item, TreeViewItem itemToSelect)
        {
            if (item == null)
            {
                return;
            }
            var branches = new Stack<TreeViewItem>();
            for (var parent = item.Parent; parent != null; parent = parent.Parent)
            {
                branches.Push(parent);
            }
            // From the root down, so that each branch is shown before the one below it opens.
            foreach (var branch in branches)
            {
                branch.IsExpanded = true;
            }
            // The grid lays out the opened rows after the change notifications, so the row is
            // looked for once that is done.
            tree.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (itemToSelect != null)
                {
                    tree.SelectedItem = itemToSelect;
                }
                tree.GetRowForItem(item)?.BringIntoView();
            }));
        }
    }
}
