/*
 * Hosts the add-report-data view and binds it to the supplied view model, so every XAML binding in
 * the control resolves against that instance.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.ViewModel;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.View
{
	/// <summary>
	/// Interaction logic for AddReportDataWindow.xaml
	/// </summary>
	public partial class AddReportDataWindow : UserControl
	{
		public AddReportDataWindow(AddReportDataWindowViewModel mainVm)
		{
			InitializeComponent();
			DataContext = mainVm;
		}		
	}
}
