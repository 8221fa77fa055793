namespace TorviNia.Core.Templates;

/// <summary>
/// The state of one napkin ring review record: its kind, state ("unverified", "stale",
/// "incomplete", "oldrule" or "record"), the changed and missing conditions, why the saved record
/// is unreadable, its link, and the check rule it was saved under.
/// </summary>
public sealed record NapkinRingEvidence(
    string Kind,
    string State,
    IReadOnlyList<NapkinRingEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Group)> Missing,
    string Broken,
    string Link,
    int? CheckRule);
