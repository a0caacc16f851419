/*
 * Keeps a RadGridView's selection and a bound collection holding the same items in the same order.
 * Once attached, the behavior listens to CollectionChanged on both the grid's SelectedItems, which
 * it casts to ObservableCollection<object>, and the bound collection. Whichever side changes, its
 * handler copies that side's full contents over the other through Transfer. While copying, the
 * handler unhooks both listeners and then re-hooks them. The dependency property's change callback
 * also hooks any collection bound later.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.Behaviors
{
   /// <summary>
   /// Mirrors the grid's selection into a bound collection and back, in both directions.
   /// </summary>
   public class GridSelectedItemsBindingBehavior : Behavior<RadGridView>
   {
      /// <summary>
      /// The property is typed INotifyCollectionChanged, but the handlers convert it with "as
      /// IList". A bound collection that is not an IList becomes null there, and Transfer then
      /// copies nothing in either direction.
      /// </summary>
      public static readonly DependencyProperty SelectedItemsProperty =
          DependencyProperty.Register(@"SelectedItems", typeof(INotifyCollectionChanged),
          typeof(GridSelectedItemsBindingBehavior),
          new PropertyMetadata(OnSelectedItemsPropertyChanged));

      public INotifyCollectionChanged SelectedItems
      {
         get { return (INotifyCollectionChanged)GetValue(SelectedItemsProperty); }
         set { SetValue(SelectedItemsProperty, value); }
      }

      protected override void OnAttached()
      {
         if (AssociatedObject != null)
         {
            base.OnAttached();

            ((ObservableCollection<object>)AssociatedObject.SelectedItems).CollectionChanged += GridSelectedItems_CollectionChanged;
            if (SelectedItems != null)
            {
               // The property-changed callback may already have hooked this handler when the
               // binding was set before attaching. Removing it first leaves exactly one
               // subscription.
               SelectedItems.CollectionChanged -= ContextSelectedItems_CollectionChanged;
               SelectedItems.CollectionChanged += ContextSelectedItems_CollectionChanged;
            }
         }
      }

      protected override void OnDetaching()
      {
         if (AssociatedObject != null)
         {
            ((ObservableCollection<object>)AssociatedObject.SelectedItems).CollectionChanged -= GridSelectedItems_CollectionChanged;
            if (SelectedItems != null)
            {
               SelectedItems.CollectionChanged -= ContextSelectedItems_CollectionChanged;
            }
            base.OnDetaching();
         }
      }

      private void ContextSelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         // Handlers are detached while copying so the Clear and Add calls on one side don't
         // trigger a copy back.
         UnsubscribeFromEvents();
         // Every change is handled as a full rebuild, whatever its action. For example, adding one
         // item to a bound list of three clears the grid's selection and adds all four items back.
         Transfer(SelectedItems as IList, (ObservableCollection<object>)AssociatedObject.SelectedItems);
         SubscribeToEvents();
      }

      private void GridSelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         UnsubscribeFromEvents();
         // Here the grid is the source, so the bound list ends up in the grid's selection order.
         Transfer((ObservableCollection<object>)AssociatedObject.SelectedItems, SelectedItems as IList);
         SubscribeToEvents();
      }

      private void SubscribeToEvents()
      {
         ((ObservableCollection<object>)AssociatedObject.SelectedItems).CollectionChanged += GridSelectedItems_CollectionChanged;
         if (SelectedItems != null)
         {
            SelectedItems.CollectionChanged += ContextSelectedItems_CollectionChanged;
         }
      }

      private void UnsubscribeFromEvents()
      {
         ((ObservableCollection<object>)AssociatedObject.SelectedItems).CollectionChanged -= GridSelectedItems_CollectionChanged;
         if (SelectedItems != null)
         {
            SelectedItems.CollectionChanged -= ContextSelectedItems_CollectionChanged;
         }
      }

      public static void Transfer(IList source, IList target)
      {
         // This covers the case where no collection is bound yet: nothing is copied and neither
         // list is touched.
         if (source == null || target == null)
         {
            return;
         }

         // The target is cleared and refilled in source order, so after every change the two lists
         // are identical.
         target.Clear();
         foreach (object item in source)
         {
            target.Add(item);
         }
      }

      private static void OnSelectedItemsPropertyChanged(DependencyObject target,
         DependencyPropertyChangedEventArgs args)
      {
         var newItems = args.NewValue as INotifyCollectionChanged;
         if (newItems != null)
         {
            // Only the new collection gets a handler; the old one keeps its handler, so replacing
            // the bound collection leaves both firing.
            newItems.CollectionChanged += ((GridSelectedItemsBindingBehavior)target).ContextSelectedItems_CollectionChanged;
         }
      }
   }
}
