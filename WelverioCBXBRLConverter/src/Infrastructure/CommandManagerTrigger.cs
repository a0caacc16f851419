/*
 * A behaviours trigger on a FrameworkElement that runs its attached actions when the routed
 * command event chosen by the Event property reaches that element. On attach it registers the one
 * CommandManager handler that matches Event on the associated object, and on detach it removes
 * that same handler. Each handler passes the routed event args on to InvokeActions.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Welverio.CB.XBRL_Converter.Infrastructure
{
    public class CommandManagerTrigger : TriggerBase<FrameworkElement>
    {
        /// <summary>
        /// The property is registered under the name "Event" with no metadata, so it starts at the
        /// enum's default value.
        /// </summary>
        public static readonly DependencyProperty EventNameProperty =
                    DependencyProperty.Register("Event", typeof(CommandManagerEvent), typeof(CommandManagerTrigger), null);

        [System.ComponentModel.Category("CommandManager Properties")]
        public CommandManagerEvent Event
        {
            get { return (CommandManagerEvent)GetValue(EventNameProperty); }
            set { SetValue(EventNameProperty, value); }
        }
        protected override void OnAttached()
        {
            base.OnAttached();

            // Event is read only once, here. It must therefore be set before the trigger is
            // attached, and changing it later does not move the handler.
            switch (this.Event)
            {
                case CommandManagerEvent.CanExecute:
                    CommandManager.AddCanExecuteHandler(this.AssociatedObject, OnCanExecute);
                    break;
                case CommandManagerEvent.Executed:
                    CommandManager.AddExecutedHandler(this.AssociatedObject, OnExecuted);
                    break;
                case CommandManagerEvent.PreviewCanExecute:
                    CommandManager.AddPreviewCanExecuteHandler(this.AssociatedObject, OnPreviewCanExecute);
                    break;
                case CommandManagerEvent.PreviewExecuted:
                    CommandManager.AddPreviewExecutedHandler(this.AssociatedObject, OnPreviewExecuted);
                    break;
            }
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();

            // The removal matches only while Event still holds the value it had at attach time.
            // Otherwise the originally added handler stays registered.
            switch (this.Event)
            {
                case CommandManagerEvent.CanExecute:
                    CommandManager.RemoveCanExecuteHandler(this.AssociatedObject, OnCanExecute);
                    break;
                case CommandManagerEvent.Executed:
                    CommandManager.RemoveExecutedHandler(this.AssociatedObject, OnExecuted);
                    break;
                case CommandManagerEvent.PreviewCanExecute:
                    CommandManager.RemovePreviewCanExecuteHandler(this.AssociatedObject, OnPreviewCanExecute);
                    break;
                case CommandManagerEvent.PreviewExecuted:
                    CommandManager.RemovePreviewExecutedHandler(this.AssociatedObject, OnPreviewExecuted);
                    break;
            }
        }
        /// <summary>
        /// The preview and regular handlers have the same body; only their registration decides
        /// which routing phase fires the actions.
        /// </summary>
        private void OnCanExecute(object sender, CanExecuteRoutedEventArgs args)
        {
            base.InvokeActions(args);
        }

        private void OnExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            base.InvokeActions(args);
        }

        private void OnPreviewCanExecute(object sender, CanExecuteRoutedEventArgs args)
        {
            base.InvokeActions(args);
        }

        private void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            base.InvokeActions(args);
        }
    }
}
