/*
 * Code-behind that uses a new TaxonomyController as the control's DataContext. On load it reads
 * the "taxonomiesGroup/Taxonomies" configuration section and calls the static
 * TaxonomyController.UpdateTaxonomies. Pressing Escape while the busy indicator has focus calls
 * StopCommandExecute on that same controller instance.
 */
using System.Configuration;
using System.Windows;
using System.Windows.Input;
using Welverio.CB.XBRL_Converter.Config;
using Welverio.CB.XBRL_Converter.Model;

namespace Welverio.CB.XBRL_Converter.View
{
    /// <summary>
    /// Interaction logic for TaxonomyUpdateControl.xaml
    /// </summary>
    public partial class TaxonomyUpdateControl
    {
        public TaxonomyUpdateControl()
        {
            InitializeComponent();
            DataContext = new TaxonomyController();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var config =
                (TaxonomyDescriptionSection)ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).
                    GetSection("taxonomiesGroup/Taxonomies");

            var path = config.Url;
            // Any exception from the update is caught and discarded, so loading never fails and no
            // error is shown.
            try
            {
                TaxonomyController.UpdateTaxonomies();
            }
            catch { }
        }

        private void RadBusyIndicator_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown is raised before child elements handle the key, so Escape reaches
            // this handler first.
            if (e.Key == Key.Escape)
            {
                ((TaxonomyController)DataContext).StopCommandExecute();
            }
        }
    }
}
