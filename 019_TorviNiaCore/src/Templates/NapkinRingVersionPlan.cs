namespace TorviNia.Core.Templates;

/// <summary>The accepted migration's atomic recipe: instance spelling bumps and dimension
/// renames only — never a solid decision. <see cref="IdentityOnly"/> means no valid
/// document had comparable data, so persisted evidence is unnecessary and absent.</summary>
public sealed record NapkinRingVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    IReadOnlyDictionary<string, (int From, int To, bool Shared)> Members,
    bool IdentityOnly)
{
    /// <summary>The body bump (identity role included) — null for an unknown (foreign)
    /// instance, which proves nothing either way.</summary>
    public (int From, int To, bool Shared)? Body =>
        Members.TryGetValue("body", out var body) ? body : null;
}
