/*
 * Immutable art settings; ActiveItems hides Items when the art is off, and Transform maps a point
 * from art space into the tool's frame using the pose fields.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Decoded state of the emboss tool's background art: whether it is shown, its source, the chosen
/// graphic and its pose.
/// </summary>
public sealed record EmbossToolArtSpec(
    bool                          On,
    string                        Source,
    string                        GraphicKey,
    HandStampGraphicEntry?        Graphic,
    IReadOnlyList<CookieCutterItem> Items,
    bool                          ItemsReadable,
    CookieCutterSvgReference?     Svg,
    double                        Dx,
    double                        Dy,
    double                        ScalePercent,
    double                        Rotation,
    double                        Width)
{
    /// <summary>
    /// Items stays filled while the art is hidden, so callers that draw should read this list
    /// rather than Items.
    /// </summary>
    public IReadOnlyList<CookieCutterItem> ActiveItems
        => !On ? System.Array.Empty<CookieCutterItem>() : Items;

    /// <summary>
    /// Factor from the percentage field, e.g. 150 gives 1.5.
    /// </summary>
    public double Scale => ScalePercent / 100.0;

    public CookieCutterPoint Transform(CookieCutterPoint q)
    {
        // The order is scale, then rotation about the origin, then the offset. For example,
        // Rotation 90, ScalePercent 100 and q (1, 0) give about (Dx, Dy + 1).
        var theta = Rotation * Math.PI / 180.0;
        var c     = Math.Cos(theta);
        var s     = Math.Sin(theta);
        var x     = q.X * Scale;
        var y     = q.Y * Scale;
        return new CookieCutterPoint(Dx + x * c - y * s, Dy + x * s + y * c);
    }
}
