/*
 * Holds two value converters for XAML bindings and the code-behind of the payment method window.
 * BoolToVisibilityConverter2 maps a bool to Visible or Collapsed and can invert the result.
 * EnumToBoolConverter lets a bool binding such as a radio button select the enum value named by
 * the converter parameter. The window creates its own PaymentMethodViewModels.
 */
using Lorrovan.ViewModels;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lorrovan
{
    public class BoolToVisibilityConverter2 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value counts as false, so the "invert" parameter turns it
            // Visible.
            bool isVisible = value is bool flag && flag;

            // Đảo ngược khi tham số là "invert"
            if (parameter?.ToString()?.ToLower() == "invert")
                isVisible = !isVisible;

            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            // Compares text forms, so an enum value whose name equals the parameter string gives
            // true.
            return value.ToString() == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a checked state writes back. Unchecking returns Binding.DoNothing, so the
            // source keeps the value that another button has just set.
            if ((bool)value)
                return Enum.Parse(targetType, parameter.ToString());

            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Interaction logic for PaymentMethodWindow.xaml
    /// </summary>
    public partial class PaymentMethodWindow : Window
    {
        public Lorrovan.ViewModels.PaymentType SelectedPaymentTypeResult { get; set; }

        public PaymentMethodWindow()
        {
            InitializeComponent();
            this.DataContext = new Lorrovan.ViewModels.PaymentMethodViewModels(); // gán ViewModel
            // WindowLoaded đọc Id_Table và Total_Balance mà người gọi gán sau khi tạo cửa sổ
            Loaded += (s, e) => (DataContext as Lorrovan.ViewModels.PaymentMethodViewModels).WindowLoaded.Execute(null);
        }
    }
}
