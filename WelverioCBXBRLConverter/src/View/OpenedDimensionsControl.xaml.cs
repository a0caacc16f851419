/*
 * Code-behind for a WPF control that binds to the opened-dimensions view model and lists its
 * Axises in the tree view. Selecting any tree item moves keyboard focus to the tree.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для OpenedDimensionsControl.xaml
    /// </summary>
    public partial class OpenedDimensionsControl : UserControl {
        public OpenedDimensionsControl(OpenedDimensionsViewModel mainVm) {
            InitializeComponent();

            DataContext = mainVm;

            // ItemsSource is assigned once here, so the tree shows the collection object that
            // Axises returns at construction.
            radTreeView.ItemsSource = mainVm.Axises;
        }

		private void radTreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (radTreeView.SelectedItems.Count > 0)
				radTreeView.Focus();
		}
	}
}
