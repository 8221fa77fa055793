/*
 * Holds one identity answer with saved, rebuilt and current role-to-value maps. The derived flags
 * read its State and Reason strings, and SameSignature compares saved and current values for a
 * single role.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// One closed answer about stored occurrence identity.
/// </summary>
public sealed record BookmarkIdentityState(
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
    /// Only the pending and unknown states qualify, and an invalid structure blocks migration even
    /// then.
    /// </summary>
    public bool Migratable => (State is "pending" or "unknown") && !StructureInvalid;

    /// <summary>
    /// Returns false when the role has no saved value or Current is null.
    /// </summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved
        && Current?.GetValueOrDefault(role) == saved;
}
