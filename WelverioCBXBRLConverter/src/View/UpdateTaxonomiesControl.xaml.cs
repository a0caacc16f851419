/*
 * Code-behind that only loads the XAML layout for this control, with no DataContext and no
 * handlers.
 */
using System.Windows.Controls;
using System.Windows;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Interaction logic for UpdateTaxonomiesControl.xaml
    /// </summary>
    public partial class UpdateTaxonomiesControl : UserControl
    {
        public UpdateTaxonomiesControl()
        {
            InitializeComponent();
        }
    }
}
