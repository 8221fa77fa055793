/*
 * Holds how a stencil's artwork is placed. Transform scales a point by ScalePercent, rotates it by
 * Rotation degrees about the origin, then shifts it by Dx and Dy.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record StencilArtSpec(
    bool On,
    string Source,
    string GraphicKey,
    HandStampGraphicEntry Graphic,
    IReadOnlyList<CookieCutterItem> Items,
    bool ItemsReadable,
    CookieCutterSvgReference Svg,
    double Dx,
    double Dy,
    double ScalePercent,
    double Rotation,
    double Width)
{
    /// <summary>
    /// When On is false, callers get an empty list even if Items holds entries.
    /// </summary>
    public IReadOnlyList<CookieCutterItem> ActiveItems => On
        ? Items
        : [];

    /// <summary>
    /// Converts the percentage to a factor, so 150 becomes 1.5.
    /// </summary>
    public double Scale => ScalePercent / 100d;

    public StencilFrame Frame => new(Dx, Dy, Scale, Rotation);

    public CookieCutterPoint Transform(CookieCutterPoint q)
    {
        var a = Rotation * System.Math.PI / 180d;
        var cos = System.Math.Cos(a);
        var sin = System.Math.Sin(a);
        var x = q.X * Scale;
        var y = q.Y * Scale;

        return new(
            Dx + x * cos - y * sin,
            Dy + x * sin + y * cos);
    }
}
