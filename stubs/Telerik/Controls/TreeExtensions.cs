// Stand-in for Telerik UI for WPF: walks up and down the visual tree.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public static class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T, or null; the element itself is not included.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            foreach (var parent in element.GetParents())
            {
                if (parent is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public static T GetVisualParent<T>(this DependencyObject element) where T : DependencyObject
        {
            return element.ParentOfType<T>();
        }

        /// <summary>
        /// The ancestors from the nearest up; an element outside the visual tree goes through its
        /// logical parent.
        /// </summary>
        public static IEnumerable<DependencyObject> GetParents(this DependencyObject element)
        {
            var parent = Parent(element);
            while (parent != null)
            {
                yield return parent;
                parent = Parent(parent);
            }
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                var visualParent = VisualTreeHelper.GetParent(element);
                if (visualParent != null)
                {
                    return visualParent;
                }
            }
            return LogicalTreeHelper.GetParent(element);
        }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>
        /// The descendants of type T in the visual tree, depth first in child order.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var count = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(element) : 0;
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T found)
                {
                    yield return found;
                }
                foreach (var descendant in child.ChildrenOfType<T>())
                {
                    yield return descendant;
                }
            }
        }
    }
}
