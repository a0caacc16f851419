// Stand-in for Telerik UI for WPF: shows its content, covered while IsBusy by the BusyContent
// and a running progress bar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            "BusyContent", typeof(object), typeof(RadBusyIndicator), new PropertyMetadata(null));

        private static readonly ControlTemplate BusyTemplate = CreateTemplate();

        public RadBusyIndicator()
        {
            Template = BusyTemplate;
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        private static ControlTemplate CreateTemplate()
        {
            var isBusy = new Binding("IsBusy") { RelativeSource = RelativeSource.TemplatedParent };
            var root = new FrameworkElementFactory(typeof(Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(UIElement.IsEnabledProperty, new Binding("IsBusy")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new InvertedBooleanConverter()
            });
            var cover = new FrameworkElementFactory(typeof(Border));
            cover.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
            cover.SetBinding(UIElement.VisibilityProperty, new Binding("IsBusy")
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            var message = new FrameworkElementFactory(typeof(StackPanel));
            message.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            message.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var busyContent = new FrameworkElementFactory(typeof(ContentPresenter));
            busyContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            var progress = new FrameworkElementFactory(typeof(ProgressBar));
            progress.SetValue(FrameworkElement.WidthProperty, 150.0);
            progress.SetValue(FrameworkElement.HeightProperty, 12.0);
            progress.SetBinding(ProgressBar.IsIndeterminateProperty, isBusy);
            message.AppendChild(busyContent);
            message.AppendChild(progress);
            cover.AppendChild(message);
            root.AppendChild(content);
            root.AppendChild(cover);
            var template = new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = root };
            template.Seal();
            return template;
        }

        private sealed class InvertedBooleanConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(bool)value;
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(bool)value;
            }
        }
    }
}
