/*
 * Code-behind for a WPF settings control bound to the given view model. It blocks minus keys in
 * the leaf-count input and suppresses that input's tooltip when its text is blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Логика взаимодействия для SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        public SettingsControl(SettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        public SettingsControl()
        {
            InitializeComponent();
        }


        private void numOfLeafsToBuildBranch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both minus keys are marked handled so no negative number can be typed; all other
            // keys pass through.
            switch (e.Key)
            {
                case Key.OemMinus:
                case Key.Subtract:
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        private void numOfLeafsToBuildBranch_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var tool = ((FrameworkElement)sender).ToolTip.ToString();
            // Setting Handled to true cancels the opening, so an empty or whitespace tooltip is
            // never shown.
            e.Handled = string.IsNullOrWhiteSpace(tool);
        }
    }
}
