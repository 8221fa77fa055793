
/*
 * Immutable value records carry evaluation results: value ranges with attached vectors, interval
 * covers, optional hit and no-hit tuples, and a status relation with a factory for the unknown
 * case.
 */
namespace TorviNia.Geometry.Templates.PhotoPlaque;

public sealed record PhotoPlaqueRangeDim(double Lo, double Hi, double L);

public sealed record PhotoPlaqueRange(
    double MinLB, double MinUB, double MaxLB, double MaxUB,
    IReadOnlyList<double> WMin, IReadOnlyList<double> WMax,
    int N, bool Exact, bool Converged);

public sealed record PhotoPlaqueCover(
    IReadOnlyList<PhotoPlaqueInterval> Intervals,
    IReadOnlyList<string> Used,
    int Elements);

/// <summary>
/// Either tuple may be null when no such case was recorded.
/// </summary>
public sealed record PhotoPlaqueWitness(
    (double w, double h, double a, double b)? Hit,
    (double w, double h, double a, double b)? NoHit,
    int N);

public sealed record PhotoPlaqueRefRel(string St, double Nom, double Grow, double Shrink,
    IReadOnlyList<string>? Cover, string? Who, IReadOnlyList<double> Error,
    string? Why = null)
{
    /// <summary>
    /// Every numeric field is NaN, so any comparison on it is false; callers must check St or use
    /// double.IsNaN.
    /// </summary>
    public static PhotoPlaqueRefRel Unknown(string why) =>
        new("unk", double.NaN, double.NaN, double.NaN, null, null, Array.Empty<double>(), why);
}
