/*
 * Immutable records hold a check result, with its changes, missing items, compared count, format
 * and version, and one stored record version with its content and end details.
 */
using System.Collections.Immutable;

namespace TorviNia.Core.Templates;

public sealed record SplitCollarEvidence(
    string Kind,
    string State,
    IReadOnlyList<SplitCollarEvidenceChange> Changes,
    IReadOnlyList<SplitCollarEvidenceMissing> Missing,
    int Compared,
    string Format,
    int Version,
    int? CheckRule = null,
    bool OldRule = false,
    string? Why = null)
{
    /// <summary>
    /// Recomputed from Kind and State on each read, never stored.
    /// </summary>
    public string StateName => SplitCollarTemplateDefinition.RecordStateName(
        Kind,
        State);
}

public sealed record SplitCollarRecordVersion(
    int Version,
    string? State,
    string? Format,
    string? Condition,
    string? Signature,
    string? Link,
    IReadOnlyDictionary<string, string> Content,
    string? EndedBy,
    string? EndedAt,
    string? StateAtEnd,
    string? WhyAtEnd);
