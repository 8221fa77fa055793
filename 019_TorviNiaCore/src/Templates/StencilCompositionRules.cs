using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// One place decides the identity state for every per-part/hole cue, so every view of the same
// state reads the same answer. Signatures are keyed by role id.
public sealed record StencilIdentityState(
    string State,
    int Rule,
    string Reason,
    string SignatureKind,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string> Rebuilt,
    IReadOnlyDictionary<string, string> Current)
{
    public string SignatureRole { get; init; }

    public string MismatchRole { get; init; }

    public bool Ready => State == "normal";

    public bool SignatureMismatch => Reason == "id.why.mismatch";

    /// <summary>
    /// Only pending or unknown states can migrate, and never when the structure is invalid.
    /// </summary>
    public bool Migratable =>
        (State == "pending" || State == "unknown") && !StructureInvalid;

    /// <summary>
    /// True only when the role has a saved signature and the current one equals it; a role missing
    /// from Saved never matches, and a null Current map gives false rather than throwing.
    /// </summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}

public sealed record StencilEvidence(
    string Kind,
    string State,
    IReadOnlyList<StencilEvidenceChange> Changes,
    IReadOnlyList<(string Key, string Name, string Group)> Missing,
    string Broken = "",
    string Link = "",
    int? CheckRule = null);
