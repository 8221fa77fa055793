namespace TorviNia.Core.Templates;

/// <summary>
/// A review record derived from one bookmark-status answer.
/// </summary>
public sealed record BookmarkEvidence(
    string Kind,
    string State,
    IReadOnlyList<BookmarkEvidenceChange> Changes,
    IReadOnlyList<(string Role, string From, string To)> Missing,
    string Broken,
    string Link,
    int? CheckRule);
