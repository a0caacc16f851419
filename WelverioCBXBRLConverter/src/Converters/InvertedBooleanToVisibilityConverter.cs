using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Welverio.CB.XBRL_Converter.Converters
{
    /// <summary>
    /// Shows an element when the bound flag is false and collapses it when the flag is true, e.g.
    /// a value editor for a row that is not abstract.
    /// </summary>
    public class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is Visibility && (Visibility)value == Visibility.Visible);
        }
    }
}
