/*
 * Immutable records for a check result: its kind and state, per-field value changes, missing
 * entries, and optional broken, link and rule details.
 */
namespace TorviNia.Core.Templates;

public sealed record PictureFrameEvidenceChange(string Key, string Name, string Group, string From, string To);

public sealed record PictureFrameEvidence(
    string Kind,
    string State,
    IReadOnlyList<PictureFrameEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Group)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);
