/*
 * Maps a phone-number string to a visibility or a brush by comparing it with
 * App.ViewModel.MainPhone, so list items can show the main phone differently from the others. Two
 * converters give opposite visibilities for the same comparison, and a third picks between two
 * theme brushes. The comparison reads MainPhone at each call, so a result follows whatever value
 * the view model holds at that moment.
 */
namespace braravex.w7p.mtsbalance
{
    using System;
    using System.Windows.Data;
    using System.Windows;

    public class MainPhoneVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a string makes the cast throw; null matches only when MainPhone
            // is also null.
            return ((string)value == App.ViewModel.MainPhone) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible gives true and Collapsed gives false; the incoming value must be a
            // Visibility or the unboxing cast throws.
            return ((Visibility)value == Visibility.Visible) ? true : false;
        }

        #endregion

        /// <summary>
        /// Lets code-behind get the same mapping for a phone string that a binding would use.
        /// </summary>
        public static Visibility Convert(string value)
        {
            // A new instance is enough because the converter keeps no state, and Convert ignores
            // the target type, parameter and culture passed here.
            MainPhoneVisibilityConverter myVisibilityConverter = new MainPhoneVisibilityConverter();
            return (Visibility)myVisibilityConverter.Convert(value, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class MainPhoneInvertedVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The exact opposite of MainPhoneVisibilityConverter: the main phone is collapsed and
            // every other number is visible.
            return ((string)value != App.ViewModel.MainPhone) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((Visibility)value == Visibility.Visible) ? true : false;
        }

        #endregion

        public static Visibility Convert(string value)
        {
            MainPhoneInvertedVisibilityConverter myVisibilityConverter = new MainPhoneInvertedVisibilityConverter();
            return (Visibility)myVisibilityConverter.Convert(value, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

  public class MainPhoneColorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
             // Both brushes are looked up by key in application resources; the main phone gets the
             // accent brush and every other number gets the contrast background brush.
             return ((string)value == App.ViewModel.MainPhone) ? (System.Windows.Media.Brush)Application.Current.Resources["PhoneAccentBrush"] : (System.Windows.Media.Brush)Application.Current.Resources["PhoneContrastBackgroundBrush"];
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throwing here means this converter supports only one-way bindings.
            throw new InvalidOperationException();
        }

        #endregion
    }
}
