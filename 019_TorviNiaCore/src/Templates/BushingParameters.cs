/*
 * Immutable records describing evidence for a bushing record: changed and missing entries, version
 * and rule data, and a state whose display name comes from the template definition.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record BushingRecordFacts(string? Signature, bool Valid)
{
    /// <summary>
    /// One shared instance with a null signature and Valid false.
    /// </summary>
    public static BushingRecordFacts None { get; } = new(null, false);
}

public sealed record BushingEvidenceChange(
    string Key,
    string Name,
    string Group,
    string From,
    string To,
    string Detail);

public sealed record BushingEvidenceMissing(
    string Key,
    string Name,
    string Group,
    string Why,
    bool Recorded);

public sealed record BushingEvidence(
    string Kind,
    string State,
    IReadOnlyList<BushingEvidenceChange> Changes,
    IReadOnlyList<BushingEvidenceMissing> Missing,
    string Broken,
    int Version,
    int? CheckRule,
    bool OldRule,
    string Why)
{
    /// <summary>
    /// Recomputed on every read from Kind and State; not stored.
    /// </summary>
    public string StateName => BushingTemplateDefinition.RecordStateName(Kind, State);
}
