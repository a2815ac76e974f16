using System;
using System.IO;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Rennofen.WinUI.Converters;

/// <summary>
/// Converts a local file path or remote URI string into a <see cref="BitmapImage"/> for XAML binding.
/// </summary>
public sealed class ImageSourceConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        // Non-string or blank values yield no image rather than throwing.
        if (value is not string path || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // An existing local file is loaded as an absolute file URI.
        if (File.Exists(path))
        {
            return new BitmapImage(new Uri(Path.GetFullPath(path), UriKind.Absolute));
        }

        // Strings that are neither an existing file nor an absolute URI give null.
        return Uri.TryCreate(path, UriKind.Absolute, out var uri)
            ? new BitmapImage(uri)
            : null;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, string language)
        => null;
}
