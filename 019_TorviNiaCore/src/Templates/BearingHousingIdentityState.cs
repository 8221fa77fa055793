/*
 * Holds the result of an identity check, including its state, rule, reason, and role-keyed display
 * strings for saved, rebuilt and current values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

public sealed record BearingHousingIdentityState(
    string State,                                   // normal/mismatch/unknown/pending
    int Rule,
    string? Reason,
    string? SignatureKind,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,      // role -> 表示文字列
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string> Current)
{
    public string? SignatureRole { get; init; }

    public string? MismatchRole { get; init; }

    public bool Ready => State == "normal";
    /// <summary>
    /// Only "pending" or "unknown" can migrate, and only while the structure is valid. "normal" and
    /// "mismatch" never can.
    /// </summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;
}
