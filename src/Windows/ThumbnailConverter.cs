/*
 * Turns a bound file path into a small bitmap for display, returning null when the value is not a
 * string, the file is missing, or decoding fails; conversion back is not supported.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Talvovio.Services;

namespace Talvovio.Windows;

public sealed class ThumbnailConverter : System.Windows.Data.IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path))
            return null;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 400 pixels wide keeps memory low; the height scales to keep the aspect
            // ratio.
            image.DecodePixelWidth = 400;
            image.UriSource = new System.Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new System.NotSupportedException();
}
