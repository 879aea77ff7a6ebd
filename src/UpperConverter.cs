/*
 * Binding converter that upper-cases strings using the UI culture and ignores the culture
 * argument. Non-strings and null become an empty string, and ConvertBack returns its input
 * unchanged.
 */
namespace AssWin;

using System;
using System.Windows.Data;

/// <summary>Konwerter tekstu na wielkie litery (według kultury interfejsu).</summary>
public class UpperConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => (value as string)?.ToUpper(System.Globalization.CultureInfo.CurrentUICulture) ?? "";
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
}
