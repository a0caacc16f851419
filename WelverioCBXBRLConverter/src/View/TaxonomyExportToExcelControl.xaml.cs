/*
 * Code-behind for a user control whose view model is passed in as its DataContext. Once the
 * control is loaded, it finds the enclosing WindowWithButtonHelp and subscribes to that window's
 * Closed event. When the window closes, it detaches every interaction behavior attached to
 * exportRolesGrid and then unsubscribes from Closed. It also cancels tooltips whose text is blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.ViewModel;

namespace Welverio.CB.XBRL_Converter.View {
    public partial class TaxonomyExportToExcelControl: UserControl {
        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent and the Loaded
        /// subscription run before the view model is assigned.
        /// </summary>
        public TaxonomyExportToExcelControl(TaxonomyExportToExcelControlViewModel viewModel): this() {
            DataContext = viewModel;
        }

        private void TaxonomyExportToExcelControl_Loaded(object sender, RoutedEventArgs e) {
            // The walk up the visual tree returns null when the control is not hosted in a
            // WindowWithButtonHelp, and in that case the behaviors are never detached by this
            // code.
            var parent =
                ExVisualTreeHelper.FindVisualParent<WindowWithButtonHelp>(this);
            if (parent != null) {
                parent.Closed += parentWindow_Closed;
            }
        }

        public TaxonomyExportToExcelControl() {
            InitializeComponent();
            Loaded += TaxonomyExportToExcelControl_Loaded;
        }

        private void TextBox_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var tip = ((FrameworkElement)sender).ToolTip.ToString();
            // Marking the event handled stops the tooltip from opening, so a blank or
            // whitespace-only tooltip shows nothing.
            e.Handled = string.IsNullOrWhiteSpace(tip);
        }

        private void parentWindow_Closed(object sender, System.EventArgs e)
        {
            // detach behaviors so no more events will be handled
            foreach (var behavior in Interaction.GetBehaviors(exportRolesGrid))
            {
                behavior.Detach();
            }

            var closingWindow = (WindowWithButtonHelp) sender;
            if (closingWindow != null) closingWindow.Closed -= parentWindow_Closed;
        }
    }
}
