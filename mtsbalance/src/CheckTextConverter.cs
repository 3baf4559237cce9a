/*
 * Maps a boolean binding value to an on or off label for display; the value must be a bool, and
 * converting back always yields an empty string.
 */
using System;
using System.Windows.Data;

namespace braravex.w7p.mtsbalance
{
    public class CheckTextConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(bool)value)
            {
                return "Выключено";
            }
            return "Включено";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }

        #endregion
    }
}
