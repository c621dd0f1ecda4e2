/*
 * A WPF value converter that maps true to Visible and anything else, including null or non-bool
 * values, to Hidden, so the element keeps its layout space. ConvertBack returns true only for
 * Visible.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace Lorrovan.UserControlBilliards.SettingChilds
{
    public class BooleanToVisibilityHiddenConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool && (bool)value ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
