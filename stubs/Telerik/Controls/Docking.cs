// Stand-in for Telerik UI for WPF: the docking layout. A plain arrangement with no docking: the
// document host fills the space above a strip of the split containers, side by side; a pane
// group shows its panes as tabs.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadDocking : ItemsControl
    {
        public static readonly DependencyProperty DocumentHostProperty = DependencyProperty.Register(
            "DocumentHost", typeof(object), typeof(RadDocking), new PropertyMetadata(null));

        private static readonly ControlTemplate DockingTemplate = CreateTemplate();

        public RadDocking()
        {
            Template = DockingTemplate;
            ItemsPanel = SideBySide.Panel;
        }

        public object DocumentHost
        {
            get { return GetValue(DocumentHostProperty); }
            set { SetValue(DocumentHostProperty, value); }
        }

        private static ControlTemplate CreateTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var items = new FrameworkElementFactory(typeof(ItemsPresenter));
            items.SetValue(DockPanel.DockProperty, Dock.Bottom);
            items.SetValue(FrameworkElement.HeightProperty, 250.0);
            var host = new FrameworkElementFactory(typeof(ContentPresenter));
            host.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DocumentHostProperty));
            panel.AppendChild(items);
            panel.AppendChild(host);
            var template = new ControlTemplate(typeof(RadDocking)) { VisualTree = panel };
            template.Seal();
            return template;
        }
    }

    public class RadSplitContainer : ItemsControl
    {
        public RadSplitContainer()
        {
            ItemsPanel = SideBySide.Panel;
        }
    }

    public class RadPaneGroup : TabControl
    {
    }

    /// <summary>
    /// A pane, shown as a tab of its group; Activated is raised when it is selected. Setting
    /// IsActive selects it, and it stops being active when another pane of its group is selected.
    /// IsPinned is only held: without docking every pane stays shown.
    /// </summary>
    public class RadPane : TabItem
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(RadPane),
            new PropertyMetadata(false, (d, e) => { if ((bool)e.NewValue) ((RadPane)d).SetCurrentValue(IsSelectedProperty, true); }));

        public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.Register(
            "IsPinned", typeof(bool), typeof(RadPane), new PropertyMetadata(true));

        public event EventHandler Activated;

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        public bool IsPinned
        {
            get { return (bool)GetValue(IsPinnedProperty); }
            set { SetValue(IsPinnedProperty, value); }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            Activated?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            SetCurrentValue(IsActiveProperty, false);
        }
    }

    public class RadDocumentPane : RadPane
    {
    }

    internal static class SideBySide
    {
        public static readonly ItemsPanelTemplate Panel = Create();

        private static ItemsPanelTemplate Create()
        {
            var grid = new FrameworkElementFactory(typeof(UniformGrid));
            grid.SetValue(UniformGrid.RowsProperty, 1);
            var template = new ItemsPanelTemplate(grid);
            template.Seal();
            return template;
        }
    }
}
