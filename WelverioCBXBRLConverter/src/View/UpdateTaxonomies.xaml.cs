/*
 * Code-behind that loads its XAML and binds it to the UpdateTaxonomiesViewModel it is given. The
 * ButLoadTaxonomyReader click handler has an empty body.
 */
using System.Windows;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Interaction logic for UpdateTaxonomies.xaml
    /// </summary>
    public partial class UpdateTaxonomies
    {
        #region Constructors

        public UpdateTaxonomies(UpdateTaxonomiesViewModel mainVm)
        {
            InitializeComponent();

            DataContext = mainVm;
        }
        #endregion

        #region Events

        private void ButLoadTaxonomyReader_Click(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }

   
}
