/*
 * Immutable records describe a hand stamp's outer shape, face and art layer; the art record hides
 * its items when off and maps points by scaling, rotating about the origin, then offsetting.
 */
namespace TorviNia.Core.Templates;

public sealed record HandStampOuterSpec(
    string Source,
    string? LibraryKey,
    HandStampParamShape Shape,
    double W,
    double H,
    double CornerRadius,
    double L,
    double Rotation,
    CookieCutterDrawing? Drawing,
    IReadOnlyList<string> DrawIds,
    CookieCutterSvgOutline? Svg);

public sealed record HandStampFaceSpec(
    string Polarity,
    double Margin,
    bool BorderOn,
    double BorderWidth,
    double BorderGap,
    bool Blank)
{
    /// <summary>
    /// Exact, case-sensitive match: only "neg" counts as negative.
    /// </summary>
    public bool IsNegative => Polarity == "neg";
}

public sealed record HandStampArtSpec(
    bool On,
    string Source,
    string? GraphicKey,
    HandStampGraphicEntry? Graphic,
    IReadOnlyList<CookieCutterItem> Items,
    bool ItemsReadable,
    CookieCutterSvgReference? Svg,
    double Dx,
    double Dy,
    double ScalePercent,
    double Rotation,
    double Width)
{
    /// <summary>
    /// When On is false, callers get an empty list whatever Items holds.
    /// </summary>
    public IReadOnlyList<CookieCutterItem> ActiveItems => On ? Items : Array.Empty<CookieCutterItem>();

    public double Scale => ScalePercent / 100.0;

    public CookieCutterPoint Transform(CookieCutterPoint q)
    {
        var theta = Rotation * Math.PI / 180.0;
        var cos = Math.Cos(theta);
        var sin = Math.Sin(theta);
        var x = q.X * Scale;
        var y = q.Y * Scale;
        // Example: q=(1,0), ScalePercent 200, Rotation 90 gives (2,0), rotated to about (0,2),
        // then shifted by (Dx,Dy).
        return new CookieCutterPoint(Dx + x * cos - y * sin, Dy + x * sin + y * cos);
    }
}
