namespace TorviNia.Core.Templates;

public static partial class ShimWedgeParameterResolver
{
    /// <summary>Rounding scale of the 1 mm edit step of the length and width fields (k.L, k.W).</summary>
    private const double ESm = 1;

    /// <summary>Rim left beside the foot on each side when the footprint fix widens the flat top.</summary>
    private const double MinKray = 1;

    /// <summary>
    /// Coordinate key for the geometry signature: rounded to 1e-4 mm in the invariant culture, with
    /// -0 written as 0, so bodies differing only below that resolution share a signature.
    /// </summary>
    private static string QK(double v) =>
        Math.Round(v, 4, MidpointRounding.AwayFromZero).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) switch { "-0" => "0", var s => s };
}
