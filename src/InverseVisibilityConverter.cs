/*
 * Maps a true binding value to Collapsed and anything else, including null, to Visible; converting
 * back gives true for any value that isn't Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZallaNor.ArcGISPro;

public sealed class InverseVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility visibility && visibility != Visibility.Visible;
}
