/*
 * Returns Collapsed only for a boxed true; false, null and non-bool values give Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ConnectorTester.Controls;

/// <summary>
/// Convertisseur valueConverter, true > Collapsed
/// </summary>
public sealed class BoolToVisibilityInverse : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any Visibility other than Visible, including Hidden, converts back to true.
        return value is Visibility v && v != Visibility.Visible;
    }
}
