/*
 * Walks up the WPF visual tree from an element to the nearest ancestor of type T, returning null
 * once the root is passed without a match.
 */
using System.Windows;
using System.Windows.Media;

namespace Welverio.CB.XBRL_Converter.Helpers
{
    public static class ExVisualTreeHelper
    {
        public static T FindVisualParent<T>(DependencyObject sender) where T : DependencyObject
        {
            if (sender == null)
                return null;

            if (VisualTreeHelper.GetParent(sender) is T)
                return VisualTreeHelper.GetParent(sender) as T;

            return FindVisualParent<T>(VisualTreeHelper.GetParent(sender));
        }
    }
}
