namespace TorviNia.Core.Templates;

/// <summary>The stored/rebuilt/current naming truth the UI and handlers read instead of
/// recomputing it per request.</summary>
public sealed record NapkinRingIdentityState(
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
    /// <summary>
    /// Only the exact "normal" state counts as ready; every other string, including unrecognised
    /// ones, means not ready.
    /// </summary>
    public bool Ready => State == "normal";

    public bool SignatureMismatch => Reason == "id.why.mismatch";

    /// <summary>Pending, or accepted only because it was a foreign magic spelling
    /// (unknown). Never true for an otherwise structurally invalid model.</summary>
    public bool Migratable => (State == "pending" || State == "unknown") && !StructureInvalid;

    /// <summary>The named diameter-group signature currently matches the saved one.</summary>
    public bool SameSignature(string role) =>
        Saved.GetValueOrDefault(role) is { } saved && Current?.GetValueOrDefault(role) == saved;
}
