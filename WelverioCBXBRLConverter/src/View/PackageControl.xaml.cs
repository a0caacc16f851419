/*
 * Code-behind for a WPF package control bound to its view model. Once the tree view has loaded, it
 * expands every node for a package that is not new.
 */
using System.Windows;
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.ViewModel;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для PackageControl.xaml
    /// </summary>
    public partial class PackageControl : UserControl {
        public PackageControl(PackageControlViewModel mainVm) {
            InitializeComponent();

            DataContext = mainVm;
        }

        private void RadTreeView_Loaded(object sender, RoutedEventArgs e) {
            var vm = DataContext as PackageControlViewModel;
            // Expands only for an existing package (IsNew false); a new package, or a DataContext
            // of another type, leaves the tree as it loaded.
            if (vm != null && !vm.IsNew) {
                treeView.ExpandAll();
            }
        }
    }
}
