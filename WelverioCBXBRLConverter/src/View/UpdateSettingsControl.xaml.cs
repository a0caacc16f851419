/*
 * Code-behind that only loads the XAML layout; it sets no DataContext and handles no events.
 */
using System.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Interaction logic for UpdateSettingsControl.xaml
    /// </summary>
    public partial class UpdateSettingsControl : UserControl
    {
        public UpdateSettingsControl()
        {
            InitializeComponent();
        }
    }
}
