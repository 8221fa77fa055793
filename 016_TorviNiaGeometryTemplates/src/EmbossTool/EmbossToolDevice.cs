/*
 * Describes an emboss device's build volume in millimetres, with a 100 mm cube default, a
 * culture-invariant key and a fit check.
 */
using System.Globalization;

namespace TorviNia.Geometry.Templates.EmbossTool;

// 刻印台（E2）の機器設定。

/// <summary>刻印機器（寸法は mm）。</summary>
public sealed record EmbossToolDevice(string Id, double X, double Y, double Z)
{
    public static EmbossToolDevice Default { get; } = new("m100", 100, 100, 100);

    public string Key => string.Create(
        CultureInfo.InvariantCulture, $"{Id}|{X:R}|{Y:R}|{Z:R}");

    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // A size must have exactly three axes, and each axis may exceed the device by at most
        // 1e-9.
        return size.Count == 3
               && size[0] <= X + 1e-9 && size[1] <= Y + 1e-9 && size[2] <= Z + 1e-9;
    }
}
