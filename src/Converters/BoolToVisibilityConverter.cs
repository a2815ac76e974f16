/*
 * Maps a bool to Visible or Collapsed for XAML bindings, treating null and non-bool values as
 * false, and inverts the result when the converter parameter is the string "Invert" in any letter
 * case.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Rennofen.WinUI.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, string language)
    {
        var condition = value is bool isVisible && isVisible;
        if (parameter is string text && text.Equals("Invert", System.StringComparison.OrdinalIgnoreCase))
        {
            condition = !condition;
        }

        return condition ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, string language)
        => value is Visibility visibility && visibility == Visibility.Visible;
}
