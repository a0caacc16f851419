using System.Windows.Controls;

namespace Welverio.CB.XBRL_Converter.View
{
	/// <summary>
	/// Interaction logic for AddFootNote.xaml
	/// </summary>
	public partial class AddFootNote : UserControl
	{
		/// <summary>
		/// View only. It sets no DataContext of its own.
		/// </summary>
		public AddFootNote()
		{
			InitializeComponent();
		}
	}
}
