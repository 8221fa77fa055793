/*
 * Holds the data for napkin-ring relation checks. An input is built from a spec and its plaque
 * parts. Each row produces a reading at a path position s through a stored function, and a result
 * collects the rows with their phases and scope. A reading carries a relation class plus optional
 * measurements at one s. A row flags itself bad when its Worst is Pen, and the result looks rows
 * up by id, filters the bad ones, and turns FrontOf and Position into a bundle pose.
 */
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.NapkinRingRelationClass;
namespace TorviNia.Geometry.Templates.NapkinRing
{
public sealed record NapkinRingReading(
    NapkinRingRelationClass Class,
    string? Why = null,
    double? Gap = null,
    double? Radial = null,
    double? Face = null,
    double? Lo = null,
    double? Hi = null,
    IReadOnlyList<string>? Who = null,
    NapkinRingWitness? Witness = null,
    bool Domain = false,
    double? FrontZ = null,
    double? BackZ = null,
    string? How = null,
    bool CapReached = false);
public sealed class NapkinRingRelationRow
{
    /// <summary>
    /// Called on every At request rather than cached. The constructor rejects a null function but
    /// stores the other reference arguments without checks.
    /// </summary>
    private readonly Func<double, NapkinRingReading> _at;
    public NapkinRingRelationRow(string id, string name, NapkinRingRowKind kind, string basis, string tier, string segment,
        Func<double, NapkinRingReading> at, IReadOnlyList<NapkinRingRun> runs, NapkinRingRelationClass worst, IReadOnlyList<string> who)
    {
        ArgumentNullException.ThrowIfNull(at);
        Id = id; Name = name; Kind = kind; Basis = basis; Tier = tier; Segment = segment;
        _at = at; Runs = runs; Worst = worst; Who = who;
    }
    public string Id { get; }
    public string Name { get; }
    public NapkinRingRowKind Kind { get; }
    public string Basis { get; }
    public string Tier { get; }
    public string Segment { get; }
    public bool Unknown { get; internal set; }
    public string? Why { get; init; }
    public bool CapReached { get; init; }
    public NapkinRingReading At(double s) => _at(s);
    public IReadOnlyList<NapkinRingRun> Runs { get; }
    public IReadOnlyList<NapkinRingRun> RunsOf(NapkinRingRelationClass c)
    {
        // Returns the runs of one class in their stored order as a new array, or an empty one when
        // none match.
        var o = new List<NapkinRingRun>();
        foreach (var r in Runs) if (r.Class == c) o.Add(r);
        return [.. o];
    }
    public NapkinRingRelationClass Worst { get; }
    public IReadOnlyList<string> Who { get; }
    /// <summary>
    /// A row counts as bad only when its worst class is Pen.
    /// </summary>
    public bool Bad => Worst == NapkinRingRelationClass.Pen;
}
public sealed record NapkinRingRelationInput(
    NapkinRingRingShape Ring,
    bool EllipseHole,
    IReadOnlyList<NapkinRingPlaquePart> Parts,
    NapkinRingNapkinSpec Napkin,
    NapkinRingMotionSpec Motion,
    double DemoDiameter = double.NaN,
    double DemoLength = double.NaN)
{
    public static NapkinRingRelationInput From(NapkinRingSpec spec, IReadOnlyList<NapkinRingPlaquePart> parts)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(parts);
        var c = spec.Chain;
        // The corner radius passes through only when the chain is rounded; otherwise the ring
        // shape is given 0.
        var ring = new NapkinRingRingShape(c.A, c.B, c.T, c.L, c.Round ? c.R : 0);
        // Demo diameter and length are resolved from the spec values under "nk.D" and "nk.L". When
        // the record is built directly they default to NaN.
        return new NapkinRingRelationInput(ring, spec.IsEllipse, parts, spec.Napkin, spec.Motion,
            NapkinRingParameterResolver.N(spec.Values, "nk.D"), NapkinRingParameterResolver.N(spec.Values, "nk.L"));
    }
}
public sealed class NapkinRingRelationResult
{
    public string Process { get; } = "thread";
    public required NapkinRingRelationInput Input { get; init; }
    public IReadOnlyList<string> InputBad { get; init; } = Array.Empty<string>();
    public required IReadOnlyList<NapkinRingRelationRow> Rows { get; init; }
    public required IReadOnlyList<NapkinRingPhase> Phases { get; init; }
    public required NapkinRingScope Scope { get; init; }
    public NapkinRingProcessPosition Position { get; init; }
    public Func<double, double>? FrontOf { get; internal set; }
    public NapkinRingBundlePose? PoseOf(double s)
    {
        // Stays null until FrontOf has been set and a Position supplied. For example, a front of
        // 120 with Lb 40 gives a pose of (120, 80).
        if (FrontOf is null || Position is null) return null;
        var front = FrontOf(s);
        return new NapkinRingBundlePose(front, front - Position.Lb);
    }
    public NapkinRingPoseDomain? Domain { get; init; }
    public NapkinRingTarget Target { get; init; }
    public IReadOnlyList<string> Unknown { get; set; }
    public NapkinRingPathConclusion Conclusion { get; set; }
    public NapkinRingRelationClass Worst { get; set; }
    public NapkinRingRelationRow? Row(string id)
    {
        // Linear search that returns the first matching id, so with duplicate ids the later rows
        // are never found. Returns null when no row matches.
        foreach (var r in Rows) if (r.Id == id) return r;
        return null;
    }
    public IReadOnlyList<NapkinRingRelationRow> Bad
    {
        // Builds a new array on every read and keeps the Rows order.
        get { var o = new List<NapkinRingRelationRow>(); foreach (var r in Rows) if (r.Bad) o.Add(r); return [.. o]; }
    }
}
}
