using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Extended.Windows.Controls
{
    /// <summary>
    /// A TextBox that raises PreviewTextChanged with the text an edit would give before the edit
    /// is made. A handler that marks the event handled cancels the edit.
    /// </summary>
    public class PreviewTextBox : TextBox
    {
        /// <summary>
        /// Bubbles, so a container can handle the event for all boxes inside it.
        /// </summary>
        public static readonly RoutedEvent PreviewTextChangedEvent = EventManager.RegisterRoutedEvent(
            "PreviewTextChanged", RoutingStrategy.Bubble, typeof(PreviewTextChangedEventHandler), typeof(PreviewTextBox));

        public event PreviewTextChangedEventHandler PreviewTextChanged
        {
            add { AddHandler(PreviewTextChangedEvent, value); }
            remove { RemoveHandler(PreviewTextChangedEvent, value); }
        }

        public PreviewTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Base runs first; input it has already handled is never previewed.
            base.OnPreviewTextInput(e);
            if (!e.Handled && IsCancelled(SelectionLength > 0 ? TextChangedType.Replace : TextChangedType.Insert, TextWith(e.Text)))
            {
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled)
            {
                return;
            }

            int start = SelectionStart, length = SelectionLength;
            // Backspace without a selection removes the character before the caret, and Delete the
            // one after it. At the start or end of the text there is nothing to remove and no
            // event is raised. Example: "abc" with the caret at 2 and Backspace previews "ac".
            if (length == 0 && e.Key == Key.Back && start > 0)
            {
                start--;
                length = 1;
            }
            else if (length == 0 && e.Key == Key.Delete && start < Text.Length)
            {
                length = 1;
            }

            if ((e.Key == Key.Back || e.Key == Key.Delete) && length > 0 && IsCancelled(TextChangedType.Delete, Text.Remove(start, length)))
            {
                e.Handled = true;
            }
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text is previewed; a paste without it goes through unchecked.
            string pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (pasted != null && IsCancelled(SelectionLength > 0 ? TextChangedType.Replace : TextChangedType.Insert, TextWith(pasted)))
            {
                e.CancelCommand();
            }
        }

        private string TextWith(string input)
        {
            // Example: "hello" with selection start 1 and length 3, typing "X" gives "hXo".
            return Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input);
        }

        private bool IsCancelled(TextChangedType type, string text)
        {
            var args = new PreviewTextChangedEventArgs(PreviewTextChangedEvent, this, type, text);
            RaiseEvent(args);
            // Any handler setting Handled cancels the edit.
            return args.Handled;
        }
    }
}
