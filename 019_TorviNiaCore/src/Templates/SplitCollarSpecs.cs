/*
 * Immutable records hold split-collar template specs: sourced parts, screw-and-nut fastener pairs
 * with a snapshot map, enum fields tied to parameter keys, and derived values given by formula
 * text.
 */
namespace TorviNia.Core.Templates;

public sealed record SplitCollarSpecPart(
    string Kind,
    string Id,
    string Version,
    string SourceKind,
    string SourceText,
    string ConfirmedAt,
    string Condition)
{
    /// <summary>
    /// A part counts as present when any of its seven strings is non-empty.
    /// </summary>
    public bool Present => Kind.Length > 0 || Id.Length > 0 || Version.Length > 0 || SourceKind.Length > 0 || SourceText.Length > 0 || ConfirmedAt.Length > 0 || Condition.Length > 0;
    /// <summary>
    /// Joins Id, Version and SourceKind with colons, e.g. "m6:2:catalog"; an absent part yields
    /// null.
    /// </summary>
    public string? Token => Present ? Id + ":" + Version + ":" + SourceKind : null;
}

public sealed record SplitCollarFastenerSpec(string Pair, SplitCollarSpecPart Screw, SplitCollarSpecPart Nut, string Thread, IReadOnlyDictionary<string, string> Snapshot)
{
    /// <summary>
    /// Whitespace-only values don't count as a snapshot.
    /// </summary>
    public bool HasSnapshot => Snapshot.Values.Any(v => v.Trim().Length > 0);
}

public sealed record SplitCollarEnumFieldSpec(
    string Key,
    string Label,
    string Control,
    string Default,
    string Options,
    string Tab,
    string Contract,
    IReadOnlyList<string> ParameterKeys);

public sealed record SplitCollarDerivedSpec(string Key, string Label, string Unit, string Formula, string Source);
