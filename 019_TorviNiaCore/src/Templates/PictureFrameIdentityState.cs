/*
 * Holds saved, rebuilt and current signatures per role, with a state string that decides readiness
 * and migration.
 */
namespace TorviNia.Core.Templates;

public sealed record PictureFrameIdentityState(
    string State,
    int Rule,
    string? Reason,
    bool StructureInvalid,
    IReadOnlyDictionary<string, string> Saved,
    IReadOnlyDictionary<string, string>? Rebuilt,
    IReadOnlyDictionary<string, string>? Current)
{
    public bool Ready => State == "normal";

    /// <summary>
    /// The or-pattern binds inside the is-test, so both pending and unknown states need a valid
    /// structure.
    /// </summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;

    public bool SameSignature(string role)
    {
        var saved = Saved.GetValueOrDefault(role);
        if (saved is null)
        {
            return false;
        }

        return Current?.GetValueOrDefault(role) == saved;
    }
}
