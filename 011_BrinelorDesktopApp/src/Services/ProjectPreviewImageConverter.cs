/*
 * Avalonia one-way converter that decodes image bytes into a Bitmap, caching the result per byte
 * array so repeated bindings of the same array reuse one bitmap.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Brinelor.Desktop.App.Services;

public sealed class ProjectPreviewImageConverter : IValueConverter
{
    /// <summary>
    /// Keys match by reference, so an equal copy in another array is decoded again.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], Bitmap> _images = [];

    public static ProjectPreviewImageConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything other than a byte array, or data over 2 MiB (2,097,152 bytes), converts to
        // null.
        if (value is not byte[] data || data.Length > 2 * 1024 * 1024)
        {
            return null;
        }
        return _images.GetValue(data, static bytes =>
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        });
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
