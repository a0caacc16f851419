using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// About the program: its name, version and the date of its last update.
    /// </summary>
    public partial class InformationProgramControl : UserControl
    {
        public InformationProgramControl(InformationProgramControlViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
