/*
 * Code-behind for a WPF filter control that takes its view model as DataContext and fills the tree
 * view from its Axises. It also moves keyboard focus to the tree once something is selected.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для FilterControl.xaml
    /// </summary>
    public partial class FilterControl : UserControl {
        public FilterControl(FilterViewModel mainVm) {
            InitializeComponent();

            DataContext = mainVm;
            radTreeView.ItemsSource = mainVm.Axises;
        }
		private void radTreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Focus moves only while at least one item is selected, so clearing the selection
			// leaves focus where it was.
			if (radTreeView.SelectedItems.Count > 0)
				radTreeView.Focus();
		}
	}
}
