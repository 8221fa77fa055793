using System.Globalization;

namespace TorviNia.Geometry.Templates.HandStamp
{
/// <summary>
/// One pack text line, using the pack's parameter names (Align, not hAlign).
/// </summary>
public sealed record HandStampTextLineInput(
    int Line,
    bool On,
    string Text,
    double Height,
    double X,
    double Y,
    double Rotation,
    double Spacing,
    string Align)
{
    /// <summary>
    /// Numbers go through the shared invariant formatter so the key matches across cultures; Text
    /// and Align are not escaped, so a "|" inside either can make two lines share a key.
    /// </summary>
    public string Key => string.Join(
        "|",
        Line.ToString(CultureInfo.InvariantCulture),
        On ? "1" : "0",
        Text,
        HandStampGeometryCache.Num(Height),
        HandStampGeometryCache.Num(X),
        HandStampGeometryCache.Num(Y),
        HandStampGeometryCache.Num(Rotation),
        HandStampGeometryCache.Num(Spacing),
        Align);

    /// <summary>The pack field holding this line's text, <c>t&lt;n&gt;.s</c>.</summary>
    public string TextField => "t" + Line.ToString(CultureInfo.InvariantCulture) + ".s";
}
}
