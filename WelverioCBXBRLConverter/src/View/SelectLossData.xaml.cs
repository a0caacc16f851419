using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Asks which of two periods' data is kept when a package's period changes.
    /// </summary>
    public partial class SelectLossData : UserControl
    {
        public SelectLossData(SelectLossDataViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
