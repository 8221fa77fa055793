/*
 * Holds coverage results: the evaluated cases, a nominal tuple, and two minimum values each paired
 * with the case where it occurs, combined into one overall minimum.
 */
namespace TorviNia.Geometry.Templates.PictureFrame;

public sealed record PictureFrameCoverCase(string Name, double Tx, double Ty, double Phi, double G, int At);

public sealed class PictureFrameCoverage
{
    public required IReadOnlyList<PictureFrameCoverCase> Cases { get; init; }
    public required (double T, double Ty, double D, double Rho) Nominal { get; init; }
    public required double MinT { get; init; }
    public required PictureFrameCoverCase AtT { get; init; }
    public required double PhiMax { get; init; }
    public required double MinR { get; init; }
    public required PictureFrameCoverCase AtR { get; init; }
    /// <summary>
    /// The smaller of the two minimums; for example, MinT 0.4 and MinR 0.25 give 0.25.
    /// </summary>
    public double Min => Math.Min(MinT, MinR);
}
