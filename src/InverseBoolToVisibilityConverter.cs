using System;
using System.Windows;
using System.Windows.Data;

namespace Lorrovan
{
    // Chuyển đổi bool thành Visibility theo chiều ngược lại (true -> Collapsed, false -> Visible)
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        // Convert bool value thành Visibility
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This casts directly, so a null or non-bool value throws InvalidCastException or
            // NullReferenceException instead of falling back.
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        // ConvertBack không cần thực hiện
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This converter is for one-way bindings only, and a two-way binding would throw here.
            throw new NotImplementedException();
        }
    }
}
