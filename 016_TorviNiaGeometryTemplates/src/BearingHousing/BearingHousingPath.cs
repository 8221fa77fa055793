using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>One assembly path step: the movers travelling along an axis,
/// the obstacles in their way, and the parts they seat against or mate with.</summary>
public sealed record BearingHousingPathStep(
    string Key, string Name, BearingHousingPathStepKind Kind,
    BearingHousingCoaxial Coax, BearingHousingMotionAxis Axis, int Sign,
    IReadOnlyList<BearingHousingClearanceCell> Movers,
    IReadOnlyList<string> Obstacles, IReadOnlyList<string> Seat,
    IReadOnlyList<string> Mate, bool Required, string? WorkKey = null, bool Pre = false);

/// <summary>One maximal run of depths sharing a class.</summary>
public readonly record struct BearingHousingPathRun(
    double Start, double End, BearingHousingPathClass Class);

/// <summary>The class at one distance.</summary>
public readonly record struct BearingHousingPathReading(
    double Distance, BearingHousingPathClass Class);

/// <summary>One resolved member: its runs, worst class and the depth sets
/// of each class.</summary>
public sealed class BearingHousingPathRow
{
    private readonly IReadOnlyDictionary<BearingHousingPathClass,
        IReadOnlyList<BearingHousingSpan>> _sets;
    private readonly double _covered;

    internal BearingHousingPathRow(BearingHousingPathStep step,
        double distance, double coverage,
        IReadOnlyList<BearingHousingPathRun> runs, BearingHousingPathClass worst,
        IReadOnlyDictionary<BearingHousingPathClass, IReadOnlyList<string>> who,
        bool unresolved,
        IReadOnlyDictionary<BearingHousingPathClass,
            IReadOnlyList<BearingHousingSpan>> sets)
    {
        Step = step; Distance = distance; Coverage = coverage; Runs = runs;
        Worst = worst; Who = who; Unresolved = unresolved; _sets = sets;
        // Depth reached by the member, e.g. distance 20 and coverage 0.75 give 15; deeper points
        // read as Part.
        _covered = distance * coverage;
    }

    public BearingHousingPathStep Step { get; }
    public string Key => Step.Key;
    public string Name => Step.Name;
    public BearingHousingPathStepKind Kind => Step.Kind;
    public bool Required => Step.Required;
    public double Distance { get; }
    public double Coverage { get; }
    /// <summary>Runs spanning [0, Distance].</summary>
    public IReadOnlyList<BearingHousingPathRun> Runs { get; }
    public BearingHousingPathClass Worst { get; }
    public IReadOnlyDictionary<BearingHousingPathClass, IReadOnlyList<string>> Who { get; }
    public bool Unresolved { get; }

    /// <summary>
    /// A class with no entry gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<BearingHousingSpan> Set(BearingHousingPathClass cls) =>
        _sets.TryGetValue(cls, out var s) ? s : Array.Empty<BearingHousingSpan>();

    /// <summary>
    /// A class with no entry gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> WhoOf(BearingHousingPathClass cls) =>
        Who.TryGetValue(cls, out var w) ? w : Array.Empty<string>();

    /// <summary>The class at one distance. Not covered is Part; between depth
    /// sets is Sep.</summary>
    public BearingHousingPathClass ClassAtDistance(double d)
    {
        // The 1e-12 slack keeps a depth sitting exactly on the covered edge inside the covered
        // range.
        if (d > _covered + 1e-12) return BearingHousingPathClass.Part;
        // The first class in IntervalClasses whose set holds d wins, so that order settles
        // overlapping sets. Bounds are open, so a depth equal to Lo or Hi falls through to Sep.
        foreach (var cls in BearingHousingPath.IntervalClasses)
            if (Set(cls).Any(q => d > q.Lo && d < q.Hi)) return cls;
        return BearingHousingPathClass.Sep;
    }

    /// <summary>Deterministic sampling by normalized travel; 0..1 inclusive.</summary>
    public BearingHousingPathReading At(double s)
    {
        // Travel runs from the far end: s = 0 gives Distance and s = 1 gives 0; with Distance 20,
        // s = 0.25 gives 15.
        double d = (1.0 - s) * Distance;
        // Classing just below Distance lets a set ending at Hi == Distance still hold the s = 0
        // point under the open bounds. The reading keeps the unclamped d. An s above 1 is not
        // clamped, so it yields a negative distance.
        return new BearingHousingPathReading(d, ClassAtDistance(Math.Min(d, Distance - 1e-12)));
    }
}

/// <summary>Complete composed chain-input: each member's own extent
/// classification. Coverage is a per-member covered fraction of the distance.</summary>
public sealed record BearingHousingPathInput
{
    public required BearingHousingChain Chain { get; init; }
    public required IReadOnlyDictionary<string, BearingHousingMemberCells> Members { get; init; }
    public required IReadOnlyList<BearingHousingHardwareItem> Hardware { get; init; }
    public bool Press { get; init; }
    public IReadOnlyDictionary<string, double>? Coverage { get; init; }
}
