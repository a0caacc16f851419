/*
 * Picks a border brush for a multi-binding from up to three values: a link string, a view type
 * passed as a string, and a flag. The brush defaults to light gray and becomes red or gray
 * depending on the view type, the flag and whether the link is empty. ConvertBack throws, so the
 * binding must be one-way.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Welverio.CB.XBRL_Converter.Converters
{
   public class BorderColorConverter : IMultiValueConverter
   {
      #region IMultiValueConverter Members

      public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         Brush border = Brushes.LightGray;
         if (values.Length > 0)
         {
            string backLink = values[0] == null ? "" : values[0].ToString();
            int viewType = 0;
            if (values.Length > 1)
               viewType = int.Parse((string)values[1]);
            bool NewLogicFound = true;
            if (values.Length > 2)
               NewLogicFound = (bool)values[2];

            switch (viewType)
            {
               case 0:
               case 1:
               case 2:
                  if (NewLogicFound)
                  {
                     if (string.IsNullOrEmpty(backLink))
                        border = Brushes.Red;
                     else
                        border = Brushes.Gray;
                  }
                  break;
               case 3:
                  if (NewLogicFound)
                     border = Brushes.Gray;
                  break;
               // View type 4 inverts the flag test: {null, "4", false} gives Red, while a true
               // flag keeps LightGray; view types outside 0–4 also keep LightGray.
               case 4:
                  if (NewLogicFound)
                     break;
                  if (string.IsNullOrEmpty(backLink))
                     border = Brushes.Red;
                  else
                     border = Brushes.Gray;
                  break;
            }
         }
         return border;
      }

      public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotSupportedException();
      }

      #endregion
   }
}
