/*
 * Holds the data for a relation table along a parameterized path: phase segments over parameter
 * ranges, position facts that use NaN for unset values, single readings, table rows and the whole
 * result. A row stores a delegate that computes a reading at a parameter, alongside its
 * precomputed runs and worst class. The result gathers rows, segments, scopes, position and
 * optional pose and depth functions. Its Unknown, Conclusion and Worst are settable, so they can
 * be filled in after the object is built.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>One endpoint-owned sibling phase on the canonical grid.</summary>
public sealed record EmbossToolSegment(string Phase, double T0, double T1);

/// <summary>
/// Position facts of the axial relation evaluator. P, D0 and A are always given;
/// every other fact is NaN when unset.
/// </summary>
public sealed record EmbossToolRelationPosition(double P, double D0, double A,
    double T = double.NaN, double H = double.NaN, double L = double.NaN,
    double Rk = double.NaN, double Ck = double.NaN, double C0 = double.NaN,
    double Rc = double.NaN, double Rt = double.NaN, double Y0 = double.NaN,
    double S = double.NaN, double N = double.NaN, double StartY = double.NaN,
    double Zc0 = double.NaN);

/// <summary>One reading and its named comparison facts.</summary>
public readonly record struct EmbossToolReading(EmbossToolRelationClass Class, string? Why = null, double? Gap = null,
    double? Tau = null, IReadOnlyList<string>? Who = null, bool Outside = false)
{
    /// <summary>
    /// These explicit properties replace the ones the positional parameters would generate, and
    /// each is initialized from its matching parameter.
    /// </summary>
    public EmbossToolRelationClass Class { get; init; } = Class;
    public string? Why { get; init; } = Why;
    public double? Gap { get; init; } = Gap;
    public double? Tau { get; init; } = Tau;
    public IReadOnlyList<string>? Who { get; init; } = Who;
    public bool Outside { get; init; } = Outside;
}

/// <summary>One row of the relation table: its runs, its worst class and its reading at a parameter.</summary>
public sealed class EmbossToolRelationRow
{
    /// <summary>
    /// At calls this delegate every time, so no reading is cached on the row.
    /// </summary>
    private readonly Func<double, EmbossToolReading> _at;

    public EmbossToolRelationRow(string id, string name, EmbossToolRowKind kind, string basis,
        Func<double, EmbossToolReading> at, IReadOnlyList<EmbossToolRun> runs, EmbossToolRelationClass worst,
        IReadOnlyList<string> who)
    {
        Id = id;
        Name = name;
        Kind = kind;
        Basis = basis;
        _at = at;
        Runs = runs;
        Worst = worst;
        Who = who;
    }

    public string Id { get; }
    public string Name { get; }
    public EmbossToolRowKind Kind { get; }
    /// <summary>
    /// Basis has an init accessor, so an object initializer can replace the value the constructor
    /// set.
    /// </summary>
    public string Basis { get; init; }
    public IReadOnlyList<EmbossToolRun> Runs { get; }
    public EmbossToolRelationClass Worst { get; }
    public IReadOnlyList<string> Who { get; }
    public IReadOnlyList<EmbossToolRun> OutsideRuns { get; init; } = [];
    public bool Unknown { get; init; }
    /// <summary>
    /// Any row whose kind is not Mat counts as a collision unless Off is set, whatever its runs or
    /// worst class.
    /// </summary>
    public bool Collision => Kind != EmbossToolRowKind.Mat && !Off;
    public bool Off { get; init; }
    public string? Why { get; init; }
    public double? Step { get; init; }
    /// <summary>
    /// NoInterval alone makes a row bad. For example, a row whose worst class is neither Pen nor
    /// NoHold is still bad when NoInterval is true.
    /// </summary>
    public bool Bad => Worst is EmbossToolRelationClass.Pen or EmbossToolRelationClass.NoHold
        || NoInterval;
    public bool? Inside { get; init; }
    public bool NoInterval { get; init; }

    public EmbossToolBoxRelation? Box { get; init; }

    public EmbossToolReading At(double s) => _at(s);

    /// <summary>
    /// Builds a new list on each call, keeping the order of Runs. It is empty when no run has the
    /// class.
    /// </summary>
    public IReadOnlyList<EmbossToolRun> RunsOf(EmbossToolRelationClass c)
        => [.. Runs.Where(r => r.Class == c)];
}

/// <summary>Relation table of one process with its scopes, evidence and conclusion.</summary>
public sealed class EmbossToolRelationResult
{
    public required string Process { get; init; }
    public required IReadOnlyList<EmbossToolRelationRow> Rows { get; init; }
    public required IReadOnlyList<EmbossToolSegment> Segments { get; init; }
    /// <summary>
    /// Returns the first row with a matching id, or null if there is none. Any later row with the
    /// same id cannot be reached here.
    /// </summary>
    public EmbossToolRelationRow? Row(string id) => Rows.FirstOrDefault(r => r.Id == id);
    public required EmbossToolScope MaterialScope { get; init; }
    public required EmbossToolScope SupportScope { get; init; }
    public required EmbossToolScope ObstacleScope { get; init; }
    public required EmbossToolRelationPosition Position { get; init; }
    /// <summary>
    /// Either function may be null, so callers must check before evaluating a pose or depth at a
    /// parameter.
    /// </summary>
    public Func<double, EmbossToolPose>? PoseOf { get; init; }
    public Func<double, double>? DepthOf { get; init; }
    public EmbossToolAssemblyResult Assembly { get; init; }
    public EmbossToolSpinBlocks Spin { get; init; }
    public EmbossToolRect? MaterialRect { get; init; }
    public IReadOnlyList<string> InputBad { get; init; } = [];
    public IReadOnlyList<string> Absent { get; init; } = [];
    public EmbossToolRect? SupportRect { get; init; }
    public EmbossToolBox ObstacleBox { get; init; }
    public EmbossToolCoverage? MaterialCoverage { get; init; }
    /// <summary>
    /// Unlike InputBad and Absent, which default to empty lists, Unknown has no initializer and
    /// stays null until it is assigned.
    /// </summary>
    public IReadOnlyList<string> Unknown { get; set; }
    public EmbossToolPathConclusion Conclusion { get; set; }
    public EmbossToolRelationClass Worst { get; set; }
}
