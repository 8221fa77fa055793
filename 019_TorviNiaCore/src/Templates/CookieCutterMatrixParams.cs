/*
 * Two immutable records hold the parameters of a cookie cutter's outer outline and inner pattern,
 * and the inner record also maps pattern points into place by scaling, then rotating about the
 * origin, then offsetting.
 */
namespace TorviNia.Core.Templates
{
    public sealed record CookieCutterOuterSpec(
        string Source, string LibraryKey, CookieCutterLibraryEntry Library, CookieCutterParamShape Shape,
        bool Locked, double L, bool ExplicitSize, double W, double H, double Rotation,
        IReadOnlyDictionary<string, double> ShapeParameters, CookieCutterDrawing Drawing, IReadOnlyList<string> DrawIds,
        CookieCutterSvgOutline Svg);

    public sealed record CookieCutterInnerSpec(
        bool Active, string Source, string SetId, IReadOnlyList<CookieCutterItem> Items, bool ItemsReadable,
        CookieCutterSvgReference Svg, double Dx, double Dy, double ScalePercent, double Rotation,
        double Width, double Relief, double Margin)
    {
        /// <summary>
        /// ScalePercent is a percentage, so 150 yields a factor of 1.5.
        /// </summary>
        public double Scale => ScalePercent / 100d;

        public CookieCutterPoint Transform(CookieCutterPoint q)
        {
            // Rotation is in degrees, converted to radians for Math.Cos and Math.Sin.
            var r = Rotation * Math.PI / 180d;
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            var x = q.X * Scale;
            var y = q.Y * Scale;
            // With Rotation 90 and ScalePercent 100, point (1, 0) becomes about (Dx, Dy + 1).
            return new CookieCutterPoint(Dx + x * c - y * s, Dy + x * s + y * c);
        }
    }
}
