namespace TorviNia.Core.Templates;

/// <summary>
/// One closed answer about the stored identity of an emboss tool: state, rule, reason key, the
/// signature problem kind, whether the structure is invalid, and the saved, rebuilt and current
/// signatures per role.
/// </summary>
public sealed record EmbossToolIdentityState(
    string State,
    int Rule,
    string Reason,
    string? SignatureKind,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string>? Rebuilt,
    IReadOnlyDictionary<string, string>? Current)
{
    public string? SignatureRole { get; init; }
    public string? MismatchRole { get; init; }

    public bool Ready => State == "normal";

    public bool SignatureMismatch => Reason == "id.why.mismatch";

    /// <summary>Only pending or unknown states can migrate, and never with an invalid structure.</summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    /// <summary>False when the role has no saved value or Current is null.</summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}
