/*
 * Checks that an inner-role SVG is turned into one filled ring, scaled and centred on the origin.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Tests;

public class CookieCutterSvgTests
{
    [Fact]
    public void InnerSvgIsScaledAndCentredOnTheOrigin()
    {
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 50\"><rect x=\"0\" y=\"0\" width=\"100\" height=\"50\"/></svg>";

        // The 100 × 50 rectangle comes out 50 × 25 and centred, so X runs from −25 to 25 and Y
        // from −12.5 to 12.5.
        var result = CookieCutterParameterResolver.SvgForRole(svg, "inner", new CookieCutterSvgRoleOptions(60, 0.5));

        var points = Assert.Single(Assert.Single(result.Fills).Rings);
        Assert.Equal(-25, points.Min(p => p.X), 6);
        Assert.Equal(25, points.Max(p => p.X), 6);
        Assert.Equal(-12.5, points.Min(p => p.Y), 6);
        Assert.Equal(12.5, points.Max(p => p.Y), 6);
    }
}
