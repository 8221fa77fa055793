namespace TorviNia.Core.Templates;

/// <summary>What is true of a record at one version — and why.</summary>
/// <param name="Kind">built | changed | unchanged | excepted | embedded | circular | shared | denied |
///     removed | added | record-unreadable | record-missing | validator-unconfigured | absent | standalone.</param>
/// <param name="State">reviewed | timed-out | not-wired.</param>
/// <param name="Changes">Named key changes; empty means name-only.</param>
/// <param name="Missing">Wiring a record names that is absent; role comes from what reached it.</param>
/// <param name="Broken">Why, when no diff exists to show.</param>
/// <param name="CheckRule">The rule revision that decided `built` — null for any other kind.</param>
public sealed record BearingHousingEvidence(string Kind, string State,
    IReadOnlyList<BearingHousingEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Group)> Missing,
    string? Broken, int Version, int? CheckRule);

/// <summary>One version of one record: found whole, by the record's own kind.</summary>
public sealed record BearingHousingRecordVersion(
    int Version, string State, string Format, string Condition, string Signature,
    string? Link, IReadOnlyDictionary<string, string> Content, string? EndedBy, string? EndedAt,
    string? StateAtEnd, string? WhyAtEnd);

/// <summary>Which revision of the checking rules is in effect.</summary>
public static class BearingHousingCheckRules
{
    /// <summary>
    /// AsyncLocal keeps a test's override within its own async flow, so parallel tests never see
    /// each other's rule revision.
    /// </summary>
    private static readonly AsyncLocal<int?> Override = new();
    /// <summary>
    /// With no override set, rule revision 1 applies.
    /// </summary>
    public static int Current => Override.Value ?? 1;

    /// <summary>
    /// Dispose the returned handle to end the override; nest handles and dispose them in reverse
    /// order, or an outer scope restores a stale value.
    /// </summary>
    public static IDisposable UseForTests(int rule)
    {
        // Captures the prior value, even null, so disposing restores exactly what was in effect,
        // not the default.
        var before = Override.Value;
        Override.Value = rule;
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        /// <summary>
        /// Each call reruns the restore, so disposing twice is harmless unless the value was
        /// changed in between.
        /// </summary>
        public void Dispose() => action();
    }
}
