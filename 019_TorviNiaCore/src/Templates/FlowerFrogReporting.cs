namespace TorviNia.Core.Templates;

/// <summary>
/// One difference between the adopted signature and the current generator spine.
/// Key is the stable comparison identity; Name is only for display.
/// </summary>
public sealed record FlowerFrogEvidenceChange(
    string Key,
    string Name,
    string Group,
    string From,
    string To);

/// <summary>
/// CheckRule, Link and Broken are null when they do not apply; Missing lists expected parts with no
/// signature.
/// </summary>
public sealed record FlowerFrogEvidence(
    string Kind,
    string State,
    IReadOnlyList<FlowerFrogEvidenceChange> Changes,
    IReadOnlyList<(string Name, string Group, string State)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);
