/*
 * Only a boxed true gives Visible and everything else gives Collapsed; ConvertBack returns true
 * only for Visible, so Hidden gives false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ConnectorTester.Controls;

/// <summary>
/// Convertisseur valueConverter
/// </summary>
public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}
