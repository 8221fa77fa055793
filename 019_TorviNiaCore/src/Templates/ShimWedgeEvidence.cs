namespace TorviNia.Core.Templates;

/// <summary>
/// The state of one shim wedge review record: its kind, state ("unverified", "stale", "incomplete"
/// or "record"), the changed and missing conditions, why the saved record is unusable, and its link.
/// </summary>
public sealed record ShimWedgeEvidence(
    string Kind,
    string State,
    IReadOnlyList<ShimWedgeEvidenceChange> Changes,
    IReadOnlyList<(string Field, string Name, string Group)> Missing,
    string Broken,
    string Link);
