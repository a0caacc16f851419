using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// A small modal dialog that asks for one line of text, or for a file path when browsing is
    /// offered. ShowDialog returns what was entered, or "" when the dialog is cancelled.
    /// </summary>
    public class InputBox
    {
        private readonly Window _window;
        private readonly TextBox _text;

        /// <param name="prompt">The text above the input; none when empty.</param>
        /// <param name="title">The question, as the window's title.</param>
        /// <param name="defaultResponse">The text the input starts with.</param>
        /// <param name="browseFile">Offer a button that picks a file.</param>
        public InputBox(string prompt, string title, string defaultResponse, bool browseFile = false)
        {
            _text = new TextBox { Text = defaultResponse ?? "", Margin = new Thickness(0, 4, 0, 8) };
            var input = new DockPanel();
            if (browseFile)
            {
                var browse = new Button { Content = "...", Width = 25, Margin = new Thickness(4, 4, 0, 8) };
                browse.Click += (sender, e) => Browse();
                DockPanel.SetDock(browse, Dock.Right);
                input.Children.Add(browse);
            }
            input.Children.Add(_text);
            var ok = new Button { Content = "OK", IsDefault = true, Width = 75 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Отмена", IsCancel = true, Width = 75, Margin = new Thickness(4, 0, 0, 0) });
            var panel = new StackPanel { Margin = new Thickness(8) };
            if (!string.IsNullOrEmpty(prompt))
            {
                panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
            }
            panel.Children.Add(input);
            panel.Children.Add(buttons);
            _window = new Window
            {
                Title = title,
                Content = panel,
                Width = 400,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            ok.Click += (sender, e) => _window.DialogResult = true;
            _window.Loaded += (sender, e) => _text.Focus();
        }

        public string ShowDialog()
        {
            return _window.ShowDialog() == true ? _text.Text : "";
        }

        private void Browse()
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(_window) == true)
            {
                _text.Text = dialog.FileName;
            }
        }
    }
}
