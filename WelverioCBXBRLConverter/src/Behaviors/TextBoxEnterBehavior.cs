/*
 * Turns Enter presses in a WPF TextBox into find commands for a bound view model. When Enter is
 * pressed with non-empty text, the text is copied into the bindable TextFindInTree property. Then
 * FindCommand runs if no report is selected or this is the first Enter since the text last
 * changed, and FindNextCommand runs otherwise. Any text edit clears that first-press state, so the
 * next Enter starts a new search. Handlers are hooked in OnAttached and removed in OnDetaching,
 * and both steps are skipped when AssociatedObject is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Welverio.CB.XBRL_Converter.Behaviors
{
    public class TextBoxEnterBehavior : Behavior<TextBox>
    {
        public static readonly DependencyProperty TextFindInTreeProperty =
            DependencyProperty.Register("TextFindInTree", typeof(string),
              typeof(TextBoxEnterBehavior), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The metadata default is false, so an unbound property reads as no report selected.
        /// </summary>
        public static readonly DependencyProperty IsReportSelectedProperty =
            DependencyProperty.Register("IsReportSelected", typeof(bool),
              typeof(TextBoxEnterBehavior), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty FindCommandProperty =
            DependencyProperty.Register("FindCommand", typeof(ICommand),
              typeof(TextBoxEnterBehavior), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty FindNextCommandProperty =
            DependencyProperty.Register("FindNextCommand", typeof(ICommand),
              typeof(TextBoxEnterBehavior), new FrameworkPropertyMetadata(null));

        protected override void OnAttached()
        {
            if (AssociatedObject != null)
            {
                base.OnAttached();
                AssociatedObject.PreviewKeyDown += TextBox_PreviewKeyDown;
                AssociatedObject.TextChanged += TextBox_TextChanged;
            }
        }

        protected override void OnDetaching()
        {
            if (AssociatedObject != null)
            {
                AssociatedObject.PreviewKeyDown -= TextBox_PreviewKeyDown;
                AssociatedObject.TextChanged -= TextBox_TextChanged;
                base.OnDetaching();
            }
        }

        public string TextFindInTree
        {
            get { return (string)GetValue(TextFindInTreeProperty); }
            set { SetValue(TextFindInTreeProperty, value); }
        }

        public bool IsReportSelected
        {
            get { return (bool)GetValue(IsReportSelectedProperty); }
            set { SetValue(IsReportSelectedProperty, value); }
        }

        public ICommand FindCommand
        {
            get { return (ICommand)GetValue(FindCommandProperty); }
            set { SetValue(FindCommandProperty, value); }
        }

        public ICommand FindNextCommand
        {
            get { return (ICommand)GetValue(FindNextCommandProperty); }
            set { SetValue(FindNextCommandProperty, value); }
        }

        /// <summary>
        /// Starts true so the first Enter after attaching runs FindCommand. TextBox_TextChanged
        /// sets it back to true, and the first search sets it to false.
        /// </summary>
        private bool _isEnterFirstlyPressed = true;

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys, and Enter on an empty or null text, do nothing at all. No search text is
            // written and no command runs.
            if (!string.IsNullOrEmpty(((TextBox)e.OriginalSource).Text) && e.Key == Key.Enter)
            {
                // The text is written before either command runs, so a command that reads the
                // bound property sees the current search text.
                TextFindInTree = ((TextBox)e.OriginalSource).Text;

                // With a report selected and the text "abc": the first Enter runs FindCommand, the
                // second runs FindNextCommand, and editing the text then pressing Enter runs
                // FindCommand again. With no report selected, every Enter runs FindCommand.
                if (!IsReportSelected || _isEnterFirstlyPressed)
                {
                    FindCommand.Execute(null);
                    _isEnterFirstlyPressed = false;
                }
                else
                    FindNextCommand.Execute(null);
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _isEnterFirstlyPressed = true;
        }
    }
}
