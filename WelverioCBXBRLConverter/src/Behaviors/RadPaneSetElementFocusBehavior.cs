/*
 * Moves keyboard focus to a chosen element each time the RadPane it is attached to is activated.
 * Activation subscribes a one-shot visibility handler and sets focus at once. If the element later
 * becomes visible or hidden, focus is set again and the handler removes itself.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.Behaviors
{
   public class RadPaneSetElementFocusBehavior: Behavior<RadPane>
   {
      /// <summary>
      /// Defaults to null, so activation does nothing until a target element is assigned.
      /// </summary>
      public static readonly DependencyProperty FocusableControlProperty =
          DependencyProperty.Register("FocusableControl", typeof(FrameworkElement), typeof(RadPaneSetElementFocusBehavior),
          new FrameworkPropertyMetadata(null));

      protected override void OnAttached()
      {
         if (AssociatedObject != null)
         {
            base.OnAttached();
            // The handler is attached only when an associated pane exists, and OnDetaching removes
            // it under the same condition.
            AssociatedObject.Activated += RadPane_Activated;
         }
      }

      protected override void OnDetaching()
      {
         if (AssociatedObject != null)
         {
            AssociatedObject.Activated -= RadPane_Activated;
            base.OnDetaching();
         }
      }

      public FrameworkElement FocusableControl
      {
         get { return (FrameworkElement)GetValue(FocusableControlProperty); }
         set { SetValue(FocusableControlProperty, value); }
      }

      /// <summary>
      /// Установка фокуса выбранному элементу. Фокус устанавливается после того, как окно/элемент становится видим
      /// </summary>
      void RadPane_Activated(object sender, System.EventArgs e)
      {
         if (FocusableControl != null)
         {
            FocusableControl.IsVisibleChanged += FocusableControl_IsVisibleChanged;
            SetElementFocus();
         }
      }

      void SetElementFocus()
      {
         // Focusable is forced to true before Keyboard.Focus, which only accepts focusable
         // elements.
         FocusableControl.Focus();
         FocusableControl.Focusable = true;
         Keyboard.Focus(FocusableControl);
      }

      void FocusableControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
         SetElementFocus();
         FocusableControl.IsVisibleChanged -= FocusableControl_IsVisibleChanged;
      }
   }
}
