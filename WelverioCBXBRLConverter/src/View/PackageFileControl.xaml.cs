using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Adds a file to the package, or edits the description of one in it.
    /// </summary>
    public partial class PackageFileControl : UserControl
    {
        public PackageFileControl(PackageFilesControlViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
