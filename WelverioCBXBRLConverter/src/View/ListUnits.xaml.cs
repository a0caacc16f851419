/*
 * Code-behind for a WPF control that only builds its XAML and binds it to the given units view
 * model.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для ListUnits.xaml
    /// </summary>
    public partial class ListUnits : UserControl {
        public ListUnits(ListUnitsViewModel data) {
            InitializeComponent();

            DataContext = data;
		}
    }
}
