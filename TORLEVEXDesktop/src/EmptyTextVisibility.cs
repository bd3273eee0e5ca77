/*
 * Shows a bound element when the bound value is a null, empty or non-string value and collapses it
 * otherwise; converting back is not supported.
 */
using System;

namespace TORLEVEX.Desktop;

public sealed class EmptyTextVisibility : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => string.IsNullOrEmpty(value as string) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
