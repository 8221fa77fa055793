/*
 * Holds immutable result data: two positional records describing spans from D0 to D1, and a class
 * whose init-only properties carry points, spans, intervals and flags; every required member must
 * be set when the class is created.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterProcSeg(double D0, double D1, string St, IReadOnlyList<string> Names);

public sealed record PatternCoasterInterval(double D0, double D1, string St, bool Lc, bool Rc);

public sealed class PatternCoasterProcessResult
{
    public double L { get; init; }
    public required IReadOnlyList<PatternCoasterProcPoint> Pts { get; init; }
    public required IReadOnlyList<PatternCoasterProcSeg> Segs { get; init; }
    public required IReadOnlyList<PatternCoasterInterval> Iv { get; init; }
    public required IReadOnlyList<PatternCoasterProcPoint> Singles { get; init; }
    public required IReadOnlyList<(string Text, bool Ok)> Premise { get; init; }
    public bool Ok { get; init; }
    public required string St { get; init; }
    public required PatternCoasterProcPoint Final { get; init; }
    /// <summary>
    /// A delegate that callers invoke with any double argument, not only values stored in Pts.
    /// </summary>
    public required Func<double, PatternCoasterProcAt> EvalD { get; init; }
}
