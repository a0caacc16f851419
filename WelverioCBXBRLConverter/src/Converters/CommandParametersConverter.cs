using System;
using System.Globalization;
using System.Windows.Data;

namespace Welverio.CB.XBRL_Converter.Converters
{
    /// <summary>
    /// Hands several bound values to a command as one object[] parameter, as the filter command
    /// takes the selected tree item and the tree.
    /// </summary>
    public class CommandParametersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
