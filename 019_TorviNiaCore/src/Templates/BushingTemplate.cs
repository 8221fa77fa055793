using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

// Catalogue records for the bushing template: issue specifications, candidate poses and
// punched-record conditions. These are definitions only; nothing here builds a part.

/// <summary>A bushing issue, as the selection rules catalogue it.</summary>
/// <param name="Code">The <c>RE-*</c> label shown to crew.</param>
/// <param name="NativeCode">The native constant-file code this issue maps to.</param>
/// <param name="Tag">Which engineering data drives it.</param>
/// <param name="DesignLevels">Levels the issue may take on the design screen, strongest first.</param>
/// <param name="InstallLevels">Levels the issue may take on the install screen, strongest first.</param>
/// <param name="Layers">Where the issue lands: <c>UB</c>, <c>LPM_AS</c>, <c>LPM_US</c> and combinations of them.</param>
/// <param name="Checks">The native check names behind the issue; every name listed raises the same issue.</param>
/// <param name="Tab">Data ingest tab the issue belongs to.</param>
/// <param name="Group">The part list group this issue is reported under, when it has one.</param>
/// <param name="ObservedLocations">Where the native engine raises the issue.</param>
/// <param name="Fields">The data ingest fields whose change re-evaluates this issue.</param>
/// <param name="Gate">Data-ingest gate.</param>
/// <param name="Required">Switched off by the user, forced back on.</param>
/// <param name="Unconfirmed">Engine error, not yet suitability.</param>
/// <param name="NotEvaluated">The native check carries no validation index.</param>
/// <param name="OutputGate">The output data records are voided while this issue holds.</param>
/// <param name="Trigger">What causes the issue: <c>constructed</c>, <c>criterion</c> or <c>none</c>.</param>
public sealed record BushingIssueSpec(
    string Code,
    string NativeCode,
    string Tag,
    IReadOnlyList<string> DesignLevels,
    IReadOnlyList<string> InstallLevels,
    IReadOnlyList<string> Layers,
    IReadOnlyList<string> Checks,
    string Tab,
    string Group,
    IReadOnlyList<string> ObservedLocations,
    IReadOnlyList<string> Fields,
    bool Gate,
    bool Required,
    bool Unconfirmed,
    bool NotEvaluated,
    bool OutputGate,
    string Trigger)
{
    // Strongest level this issue may take in a context; `error` when the catalogue gives the
    // issue no level at all.
    public string Level(bool install)
    {
        // The context's own list wins whenever it is non-empty; only an empty list falls back to
        // the other screen's levels, so an issue catalogued for one screen still gets a level on
        // the other.
        var pool = install
            ? (InstallLevels.Count > 0 ? InstallLevels : DesignLevels)
            : (DesignLevels.Count > 0 ? DesignLevels : InstallLevels);
        // Both lists empty means the catalogue gives no level, and that is treated as the
        // strongest, so an uncatalogued issue rejects rather than passing silently.
        if (pool.Count == 0) return "error";
        // Order of these checks sets strength: any "error" beats "warn", which beats everything
        // else, regardless of list order. A pool of only unknown names such as ["note"] comes out
        // as "info".
        if (pool.Contains("error")) return "error";
        if (pool.Contains("warn")) return "warn";
        return "info";
    }

    // Whether the strongest level in this context is a reject.
    public bool IsError(bool install) => Level(install) == "error";

    // Raised only while something is still to place.
    public bool ConstructedOnly => Trigger == "constructed";
    // Never raised.
    public bool Untriggerable => Trigger == "none";
}

/// <summary>One pose, as a 3×3 matrix (R11..R33, row-major).</summary>
/// <param name="Matrix">Nine numbers, row-major.</param>
/// <param name="Recommended">Whether this is the recommended pose.</param>
public sealed record BushingPose(string Id, string Name, IReadOnlyList<double> Matrix, bool Recommended)
{
    /// <summary>
    /// Row-major indexing with row and col from 0 to 2: At(1, 2) reads Matrix[5], which is R23.
    /// Indices outside that range, or a matrix shorter than nine numbers, throw from the list
    /// indexer or read the wrong cell.
    /// </summary>
    public double At(int row, int col) => Matrix[row * 3 + col];

    // The direction the pose points along, derived from the matrix.
    public string Direction => BushingTemplateDefinition.DirectionOf(Matrix);
}

/// <summary>One punched-record condition against its criterion flags.</summary>
/// <param name="Key">Condition key.</param>
/// <param name="Name">In the construction's vocabulary.</param>
/// <param name="Group"><c>GROUP_1</c> or <c>GROUP_2</c>.</param>
/// <param name="Ck">Critique flag on a checking configuration.</param>
/// <param name="Pr">Critique flag on a process.</param>
/// <param name="As">Critique flag on a working measure with alters.</param>
/// <param name="Us">Critique flag on a working measure with UPVC.</param>
/// <param name="AppliesWhen">What the condition is satisfied by.</param>
public sealed record BushingRecordCondition(
    string Key, string Name, string Group,
    bool Ck, bool Pr, bool As, bool Us,
    string AppliesWhen)
{
    /// <summary>The record version a condition is bound to; null when it applies to every version.</summary>
    public int? Version { get; init; }

    // The flag for a construction kind; any other kind has no flag.
    public bool In(string kind) => kind switch
    {
        "ck" => Ck,
        "pr" => Pr,
        "as" => As,
        "us" => Us,
        _ => false,
    };
}
