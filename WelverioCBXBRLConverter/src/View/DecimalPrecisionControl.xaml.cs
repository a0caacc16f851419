/*
 * Code-behind for a WPF user control whose DataContext is the view model given to its constructor.
 * A key handler stops minus keys from reaching the precision input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для DecimalPrecisionControl.xaml
    /// </summary>
    public partial class DecimalPrecisionControl : UserControl {
        public DecimalPrecisionControl(DecimalPrecisionViewModel mainVm) {
            InitializeComponent();
            DataContext = mainVm;
        }

        /// <summary>
        /// Leaves DataContext unset, so the control inherits it from its parent or has it set
        /// later.
        /// </summary>
        public DecimalPrecisionControl() {
            InitializeComponent();
        }

        private void ForPrecision_PreviewKeyDown(object sender, KeyEventArgs e) {
            // The main-keyboard and numeric-pad minus keys are both swallowed, so no negative sign
            // can be typed.
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract) {
                e.Handled = true;
            }
        }
    }
}
