/*
 * Immutable records for a split-collar path check: named convex obstacles passed in through
 * options, thread engagement measurements, the result for each checked pair, and the name lists of
 * moving, installed and obstacle objects.
 */
using System.Numerics;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarObstacle(string Name, SplitCollarConvexBlock Block);
/// <summary>
/// Obstacles defaults to an empty array rather than null, so None is a shared instance that adds no
/// obstacles.
/// </summary>
public sealed record SplitCollarPathOptions { public IReadOnlyList<SplitCollarObstacle> Obstacles { get; init; } = Array.Empty<SplitCollarObstacle>(); public static SplitCollarPathOptions None { get; } = new(); }
/// <summary>
/// CoverageToken maps any coverage other than Touch, Partial or Full to "none".
/// </summary>
public sealed record SplitCollarThreadEngagement(double Overlap, SplitCollarThreadCoverage Coverage, double Gap)
{ public string CoverageToken => Coverage switch { SplitCollarThreadCoverage.Touch => "touch", SplitCollarThreadCoverage.Partial => "partial", SplitCollarThreadCoverage.Full => "full", _ => "none" }; }
public sealed record SplitCollarPathRelation(string A, string B, SplitCollarRelationKind Kind, SplitCollarRelationClass Worst, SplitCollarRelationClass End, double Min, IReadOnlyList<SplitCollarSweepRun> Runs, string MethodText)
{
    public bool BoxOnly { get; init; }
    public bool Obstacle { get; init; }
    public bool Exact { get; init; }
    public SplitCollarThreadEngagement? Thread { get; init; }
    public SplitCollarSweepResult? Sweep { get; init; }
    public SplitCollarBodySweepResult? Body { get; init; }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a Thread relation is always allowed, while a Bear
    /// relation is allowed only when Worst is Touch.
    /// </summary>
    public bool Allowed => Kind == SplitCollarRelationKind.Bear && Worst == SplitCollarRelationClass.Touch || Kind == SplitCollarRelationKind.Thread;
    public string Pair => A + "↔" + B;
}
public sealed record SplitCollarPathObjects(IReadOnlyList<string> Moving, IReadOnlyList<string> Installed, IReadOnlyList<string> Obstacles);
