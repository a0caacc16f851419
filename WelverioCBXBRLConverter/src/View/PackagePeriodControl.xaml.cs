/*
 * Code-behind for a WPF control that only builds its XAML and binds it to the given package-period
 * view model.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для PackagePeriodControl.xaml
    /// </summary>
    public partial class PackagePeriodControl : UserControl {
        public PackagePeriodControl(PackagePeriodControlViewModel mainVm) {
            InitializeComponent();

            DataContext = mainVm;
        }
    }
}
