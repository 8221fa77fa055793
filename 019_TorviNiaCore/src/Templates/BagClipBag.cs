/*
 * Records and a class that hold a bag-clip template's data: bag settings, a length setting,
 * generated parts with their solid pieces, and rod and bore spans along x. BagClipBag.At scans the
 * bag's zones to resolve the thickness at a tube coordinate. BagClipRodSpan.At gives an outer
 * value that is constant and then tapers linearly past a tip start.
 */
namespace TorviNia.Core.Templates;

public sealed record BagClipBag(
    bool Use,
    double Wflat,
    double W,
    double Sf,
    string Fold,
    double Hf,
    double T,
    string By,
    double? Tmm,
    int? N,
    string Unit,
    double TRaw,
    double? H,
    double? Havail,
    System.Collections.Generic.IReadOnlyList<BagClipZone> Zones,
    BagClipZip? Zip)
{
    /// <summary>The clip has no bag-clip component.</summary>
    public static BagClipBag Off { get; } = new(
        Use: false, Wflat: double.NaN, W: double.NaN, Sf: 0.0, Fold: "flat",
        Hf: 0.0, T: double.NaN, By: "meas", Tmm: null, N: null, Unit: "mm",
        TRaw: double.NaN, H: null, Havail: null,
        Zones: System.Array.Empty<BagClipZone>(), Zip: null);

    /// <summary>Thickness at tube coordinate <paramref name="u"/>: starts from T and takes any
    /// larger thickness of a zone covering <paramref name="u"/>, together with that zone's kind.
    /// Also returns the first covering zone that has no thickness of its own.
    /// Returns (thickness, zone-or-null, barKind).</summary>
    public (double T, BagClipZone? Zone, string Kind) At(double u)
    {
        var T = this.T; BagClipZone? zone = null; var kind = "band";
        foreach (var zZ in Zones)
        {
            // Bounds are widened by 1e-9 so a u lying on U0 or U1 up to rounding still counts as
            // covered. Every zone is checked, so overlapping zones all contribute.
            if (u < zZ.U0 - 1e-9 || u > zZ.U1 + 1e-9) continue;
            // The 1e-12 margin keeps an equal thickness from replacing kind. For example, with T=2
            // and covering zones of 3 and then 3, the result is 3 with the first zone's kind.
            if (zZ.T is { } tz) { if (tz > T + 1e-12) { T = tz; kind = zZ.Kind; } }
            else if (zone is null) zone = zZ;
        }
        return (T, zone, kind);
    }
}

public sealed record BagClipLength(string By, double K, double Le, double Lt);

public sealed class BagClipPart
{
    public required string Role { get; init; }
    public required string Tag { get; init; }
    public required char Axis { get; init; }
    public double A0 { get; init; }
    public double A1 { get; init; }
    public Models.CadVector2[] Outline { get; init; } = System.Array.Empty<Models.CadVector2>();
    public System.Collections.Generic.IReadOnlyList<(double A, double B)> Rings { get; init; } = System.Array.Empty<(double A, double B)>();
    public double RadiusOut { get; init; } = double.NaN;
    public double RadiusIn { get; init; } = double.NaN;
    public required System.Collections.Generic.IReadOnlyList<BagClipSolid> Pieces { get; init; }
    public bool Moving { get; init; }
    public int Index { get; init; }
}

public sealed record BagClipRodSpan(string Tag, double X0, double X1, double Out, double TipStart = double.NaN, double TipEnd = double.NaN)
{
    /// <summary>
    /// Past TipStart the value falls linearly from Out to TipEnd at X1. For example, Out=10,
    /// TipEnd=4, TipStart=80, X1=100 and x=90 give 10-6*10/20=7. A NaN TipStart keeps Out
    /// everywhere, and Max avoids dividing by zero when TipStart reaches X1.
    /// </summary>
    public double At(double x) =>
        double.IsFinite(TipStart) && x > TipStart
            ? Out - (Out - TipEnd) * (x - TipStart) / System.Math.Max(1e-9, X1 - TipStart)
            : Out;
}

public sealed record BagClipBoreSpan(string Tag, int Index, double X0, double X1, double In);
