using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

/// <summary>One record the change would alter, and every reference that reaches it.</summary>
public sealed record BearingHousingChangeSet(
    IReadOnlyList<string> Keys,
    IReadOnlySet<string> Dependencies,
    IReadOnlySet<string> ManufacturingRoles)
{
    public bool Any => Keys.Count > 0;
    public bool Manufacturing => ManufacturingRoles.Count > 0;
    /// <summary>
    /// False for an empty change set, so "no keys" never counts as a non-manufacturing-only change.
    /// </summary>
    public bool NonManufacturingOnly => Any && !Manufacturing;
}

/// <summary>A targets-entry whose device and record do different things.</summary>
public sealed record BearingHousingTargetDevice(string Id, string ProcessId, string? SpaceOnlyWhy = null);

/// <summary>A process-record's device — locks shaping, bore, by operation — alongside
/// the one that lives in its execution-record.</summary>
public sealed record BearingHousingProcessDevice(string Id, string How, string Why);
