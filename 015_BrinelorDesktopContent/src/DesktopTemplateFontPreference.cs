/*
 * Describes a template font choice and its validity limits.
 */
namespace Brinelor.Desktop.Content;

public sealed record DesktopTemplateFontPreference(
    string Family,
    string Face,
    int Weight,
    int Width,
    int Slant)
{
    public const int MaximumRecent = 8;
    public const int MaximumFavorite = 24;

    /// <summary>
    /// Family must be non-blank; Face may be empty but not null; both are capped at 128 characters.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Family)
        && Family.Length <= 128
        && Face is { Length: <= 128 }
        && Weight is >= 1 and <= 1000
        && Width is >= 1 and <= 9
        && Slant is >= 0 and <= 2;
}
