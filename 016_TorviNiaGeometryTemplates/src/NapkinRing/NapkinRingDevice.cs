/*
 * Describes a box-shaped device by an id and three sizes, with m100 (100 × 100 × 100) as the
 * default. It gives a locale-independent key, a display name built from the size text, and a fit
 * test handed to the generator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>製作品（ナプキンホルダー）の装置寸法。 m100 は幅･奥行100・高さ100mmの直方体。</summary>
public sealed record NapkinRingDevice(string Id, double X, double Y, double Z)
{
    public static NapkinRingDevice Default { get; } = new("m100", 100, 100, 100);

    /// <summary>
    /// Round-trip "R" formatting with the invariant culture keeps the key the same in every locale;
    /// for example, the default gives "m100|100|100|100".
    /// </summary>
    public string Key => $"{Id}|{X.ToString("R", CultureInfo.InvariantCulture)}|{Y.ToString("R", CultureInfo.InvariantCulture)}|{Z.ToString("R", CultureInfo.InvariantCulture)}";

    public IReadOnlyList<double> Size => [X, Y, Z];

    /// <summary>表示用の装置名。 寸法を併記し、書式語録（<c>nks.device.m100</c> または <c>nks.device</c>）で組む。</summary>
    public string Name => NapkinRingStatusText.T(
        Id == Default.Id ? "nks.device.m100" : "nks.device",
        NapkinRingParameterResolver.Size(Size));

    /// <summary>簡易「入る」。 寸法を <see cref="Size"/> と比べる。</summary>
    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return NapkinRingGenerator.Fits(size, Size);
    }
}
