/*
 * Hosts the add-unit view and sets the supplied units-list view model as its data context, so the
 * XAML bindings read and edit that list.
 */
using System.Windows.Controls;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using Welverio.CB.XBRL_Converter.ViewModel;
using Telerik.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.View
{
	/// <summary>
	/// Interaction logic for AddUnitInList.xaml
	/// </summary>
	public partial class AddUnitInList : UserControl
	{
		public AddUnitInList(ListUnitsViewModel data)
		{
			InitializeComponent();
			DataContext = data;
		}		
	}
}
