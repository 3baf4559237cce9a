/*
 * Turns bound values into visibilities, text and images for XAML bindings. Booleans, counts and
 * strings map to Visible or Collapsed, a reload DateTime maps to a short time or a date-and-time
 * string, and a counter value maps to a counter image. The classes keep no state. Those with a
 * static Convert build a fresh instance and call its instance Convert with the invariant culture,
 * so code outside a binding gets the same result. None of the methods reads the parameter or
 * culture arguments, and the casts are unchecked, so a value of another type throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace braravex.w7p.mtsbalance
{
    /// <summary>
    /// Maps true to Visible and false to Collapsed, and ConvertBack turns Visible back into true.
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((Visibility)value) == Visibility.Visible;
        }

        /// <summary>
        /// Builds a throwaway instance to reuse the binding mapping, so Convert(false) gives
        /// Collapsed.
        /// </summary>
        public static Visibility Convert(bool value)
        {
            BooleanToVisibilityConverter converter = new BooleanToVisibilityConverter();
            return (Visibility)converter.Convert(value, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }


    /// <summary>
    /// Mirror of the converter above: true collapses and false shows. ConvertBack returns true for
    /// Collapsed, so a round trip gives back the original bool.
    /// </summary>
    public class BooleanToVisibilityInvertedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((bool)value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((Visibility)value) == Visibility.Collapsed;
        }

        public static Visibility Convert(bool value)
        {
            BooleanToVisibilityInvertedConverter converter = new BooleanToVisibilityInvertedConverter();
            return (Visibility)converter.Convert(value, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ZeroToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only an exact 0 collapses, so negative counts such as -1 stay Visible.
            return ((int)value == 0) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns a bool rather than a count: true when Collapsed, meaning the source was
            // zero.
            return ((Visibility)value) == Visibility.Collapsed;
        }

        public static Visibility Convert(int value)
        {
            ZeroToVisibilityConverter converter = new ZeroToVisibilityConverter();
            return (Visibility)converter.Convert(value, typeof(int), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ManyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible only for two or more, so 0 and 1 both collapse and 2 shows.
            return ((int)value > 1) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns true for Collapsed, which here stands for a count of one or less.
            return ((Visibility)value) == Visibility.Collapsed;
        }

        public static Visibility Convert(int value)
        {
            ManyToVisibilityConverter converter = new ManyToVisibilityConverter();
            return (Visibility)converter.Convert(value, typeof(int), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class TextPresentVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the exact empty string collapses. A null reference compares unequal to
            // string.Empty, so null stays Visible, and so does whitespace such as a single space.
            return ((string)value == string.Empty) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((Visibility)value) == Visibility.Visible;
        }

        public static Visibility Convert(string value)
        {
            TextPresentVisibilityConverter converter = new TextPresentVisibilityConverter();
            return (Visibility)converter.Convert(value, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ReloadTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DateTime.MinValue stands for no reload yet and yields empty text.
            // ReloadVisibilityConverter collapses on the same value.
            if ((DateTime)value == DateTime.MinValue)
            {
                return string.Empty;
            }
            DateTime currentDate = DateTime.Now;
            // Compares calendar dates against the local clock. A reload at 09:15 today shows only
            // the short time, and one from yesterday shows the short date followed by the time.
            // Both strings follow the current thread culture, not the culture argument.
            if (currentDate.Date == ((DateTime)value).Date)
            {
                return string.Format("{0}", ((DateTime)value).ToShortTimeString());
            }
            else return string.Format("{0} {1}", ((DateTime)value).ToShortDateString(), ((DateTime)value).ToShortTimeString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Empty text maps back to MinValue. Other text goes through DateTime.Parse, which
            // throws on text it cannot read and puts a time-only string on today's date.
            return ((string)value == string.Empty) ? DateTime.MinValue : DateTime.Parse(value.ToString());
        }

    }

    public class ReloadVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((DateTime)value == DateTime.MinValue)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Visibility.Collapsed;
        }

    }

    public class CounterTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value's string form names the file, so a value that prints as Balance loads
            // /mtsbalance;component/images/counters/Balance.png from the assembly resources.
            return new BitmapImage(new Uri(string.Concat("/mtsbalance;component/images/counters/", value, ".png"), UriKind.Relative));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }

    public class BalanceCounterTypeToVisilibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible only for the Balance counter type, and every other type collapses.
            return ((CounterTypeEnum)value == CounterTypeEnum.Balance) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class RegionNumberToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Casts the whole value to BalanceInfo, so the binding must supply the BalanceInfo
            // object itself rather than a region number.
            return OperatorsModel.GetOperatorAndRegionAsText((BalanceInfo)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
