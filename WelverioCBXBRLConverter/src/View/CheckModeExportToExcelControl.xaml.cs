/*
 * Hosts the check-mode Excel export view, with its bindings served by an injected view model.
 */
using System.Windows;
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Interaction logic for CheckModeExportToExcelControl.xaml
    /// </summary>
    public partial class CheckModeExportToExcelControl : UserControl
    {
        public CheckModeExportToExcelControl(CheckModeExportToExcelControlViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;

        }


        /// <summary>
        /// Parameterless form for XAML or designer use. No data context is set here, so bindings
        /// stay empty until one is assigned.
        /// </summary>
        public CheckModeExportToExcelControl()
        {
            InitializeComponent();
        }
    }
}
