/*
 * Holds the user's favorite fonts, favorite patterns and recently used patterns in bounded
 * in-memory lists. Load replaces all three from settings, dropping invalid entries, unknown ids
 * and duplicates, and truncating each list. The toggle and remember methods then edit the lists
 * and raise Changed so listeners can persist or refresh. Recent fonts are owned by the font
 * service; NotifyRecentFontsChanged only forwards an event for them.
 */
using Brinelor.Desktop.Content;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public sealed class TemplateFavorites
{
    private readonly DesktopTemplateFontService _fonts;
    private readonly List<DesktopTemplateFontPreference> _favoriteFonts = [];
    private readonly List<string> _recentPatterns = [];
    private readonly List<string> _favoritePatterns = [];

    public TemplateFavorites(DesktopTemplateFontService fonts) => _fonts = fonts;

    public event EventHandler? Changed;
    public IReadOnlyList<DesktopTemplateFontPreference> FavoriteFonts => _favoriteFonts;
    public IReadOnlyList<string> RecentPatterns => _recentPatterns;
    public IReadOnlyList<string> FavoritePatterns => _favoritePatterns;
    public IReadOnlyList<DesktopTemplateFontFace> RecentFonts => _fonts.RecentFaces;

    public void Load(DesktopApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _favoriteFonts.Clear();
        // The caps are 24 fonts, 12 recent patterns and 48 favorite patterns, matching the limits
        // the mutators enforce. Distinct relies on DesktopTemplateFontPreference's own equality
        // and keeps the first occurrence.
        _favoriteFonts.AddRange((settings.FavoriteTemplateFonts ?? [])
            .Where(f => f is not null && f.IsValid)
            .Distinct()
            .Take(24));
        Fill(_recentPatterns, settings.RecentTemplatePatterns, 12);
        Fill(_favoritePatterns, settings.FavoriteTemplatePatterns, 48);
    }

    /// <summary>
    /// Keeps source order and the first occurrence of each id. Ids missing from
    /// TemplatePatternCatalog are dropped, and a null source gives an empty list.
    /// </summary>
    private static void Fill(List<string> target, IReadOnlyList<string>? source, int maximum)
    {
        target.Clear();
        target.AddRange((source ?? [])
            .Where(IsKnownPattern)
            .Distinct(StringComparer.Ordinal)
            .Take(maximum));
    }

    public static bool IsKnownPattern(string? id) =>
        id is not null && TemplatePatternCatalog.Ids.Contains(id);

    public bool IsFavorite(DesktopTemplateFontFace face) => face is not null && _favoriteFonts.Contains(Preference(face));

    public void ToggleFavorite(DesktopTemplateFontFace face)
    {
        ArgumentNullException.ThrowIfNull(face);
        var preference = Preference(face);
        // Remove returns false when the font was not a favorite, so it is added. When the list is
        // full, the oldest entry at index 0 is evicted first: adding a 25th favorite drops the
        // earliest one.
        if (!_favoriteFonts.Remove(preference))
        {
            if (_favoriteFonts.Count >= 24)
            {
                _favoriteFonts.RemoveAt(0);
            }
            _favoriteFonts.Add(preference);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Favorites with no matching face in the catalog are skipped, and the result follows favorite
    /// order rather than catalog order.
    /// </summary>
    public IReadOnlyList<DesktopTemplateFontFace> FavoriteFaces(IReadOnlyList<DesktopTemplateFontFace> catalog) =>
        _favoriteFonts
            .Select(p => catalog.FirstOrDefault(f => Preference(f) == p))
            .OfType<DesktopTemplateFontFace>()
            .ToArray();

    public bool IsFavoritePattern(string id) => _favoritePatterns.Contains(id, StringComparer.Ordinal);

    public void ToggleFavoritePattern(string? id)
    {
        if (!IsKnownPattern(id))
        {
            return;
        }
        if (!_favoritePatterns.Remove(id!))
        {
            if (_favoritePatterns.Count >= 48)
            {
                _favoritePatterns.RemoveAt(0);
            }
            _favoritePatterns.Add(id!);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void RememberPattern(string? id)
    {
        // A pattern already at the front produces no change and no Changed event.
        if (!IsKnownPattern(id) || _recentPatterns.FirstOrDefault() == id)
        {
            return;
        }
        // Moves an existing entry to the front instead of duplicating it. The list then trims back
        // to 12 by dropping the oldest entry at the end.
        _recentPatterns.Remove(id!);
        _recentPatterns.Insert(0, id!);
        if (_recentPatterns.Count > 12)
        {
            _recentPatterns.RemoveAt(_recentPatterns.Count - 1);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyRecentFontsChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Identity used to compare faces: family, face, weight, width and slant. A catalog face
    /// matches a stored favorite only when all five agree.
    /// </summary>
    private static DesktopTemplateFontPreference Preference(DesktopTemplateFontFace face) =>
        new(face.Family, face.Face, face.Weight, face.Width, face.Slant);
}
