namespace TorviNia.Core.Templates;

/// <summary>Persisted, display-safe scope of canonical planter records.</summary>
public sealed record PlanterRecordFacts(
    string PotSignature,
    string TraySignature,
    string Fit,
    bool Valid);

/// <summary>One optional planter value before and after evidence.</summary>
public sealed record PlanterEvidenceChange(
    string Key,
    string Name,
    string Group,
    string From,
    string To);

/// <summary>Typed recipe/model evidence; no UI strings or solver signatures.</summary>
public sealed record PlanterEvidence(
    string Kind,
    string? State,
    IReadOnlyList<PlanterEvidenceChange> Changes,
    IReadOnlyList<(string Group, string Name, string Intent)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);
