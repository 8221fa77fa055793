namespace TorviNia.Core.Templates;

/// <summary>
/// One row of the cookie-cutter library: key, display name, group, kind,
/// build plan and the optional outer/inner files, asymmetry flag and text slot.
/// </summary>
public sealed record CookieCutterLibraryEntry(
    string Key,
    string Name,
    string Group,
    string Kind,
    IReadOnlyList<string> Plan,
    string? OuterFile = null,
    string? InnerFile = null,
    bool Asymmetric = false,
    CookieCutterTextSlot? TextSlot = null)
{
    public bool IsParametric => Kind == "param";
    public bool IsSet => Kind == "set";
    public bool IsFixture => Kind == "fixture";
    /// <summary>
    /// Strips the "set:" prefix by length without checking it, so a set key is expected to start
    /// with it; a shorter key throws. Non-set entries give null.
    /// </summary>
    public string? SetId => IsSet ? Key["set:".Length..] : null;
}
