/*
 * Holds a per-layer state table keyed by ordinal string and turns it into text through resolver
 * phrases. Set fills layers, the indexer reads them with an unknown fallback, Word and Text build
 * each layer's label, and Line joins labels for a chosen key list.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipStatusLayer(string State, string Why, string Lim = "", string Word = "");

public sealed class PlantClipStatus
{
    public static IReadOnlyList<string> Keys { get; } = ["geom", "plant", "stake", "close", "hold", "strap", "path", "mfg", "real"];

    public static IReadOnlyList<string> LineKeys { get; } = ["geom", "plant", "stake", "close", "hold", "strap", "path"];

    public static IReadOnlyList<string> SummaryKeys { get; } = ["geom", "plant", "stake", "close", "hold", "strap", "path", "mfg"];

    private static readonly string[] LimitedKeys = ["plant", "stake", "hold", "strap", "path"];

    private readonly Dictionary<string, PlantClipStatusLayer> _layers = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing key yields a fresh unknown layer that is never stored, so Has still returns false
    /// for it.
    /// </summary>
    public PlantClipStatusLayer this[string key] =>
        _layers.TryGetValue(key, out var layer) ? layer : new PlantClipStatusLayer("unknown", "");

    public bool Has(string key) => _layers.ContainsKey(key);

    internal void Set(string key, string state, string why, string lim = "", string word = "") =>
        _layers[key] = new PlantClipStatusLayer(state, why, lim, word);

    public string Word(string key)
    {
        var layer = this[key];
        // An explicit word wins over any phrase lookup; a partial path gets its own phrase, and
        // other states map to state.<name>.
        if (layer.Word.Length > 0)
            return layer.Word;
        if (key == "path" && layer.State == "partial")
            return PlantClipParameterResolver.Phrase("state.path.partial");
        return PlantClipParameterResolver.Phrase($"state.{layer.State}");
    }

    public string Text(string key) =>
        this[key].Lim.Length > 0
            ? PlantClipParameterResolver.Phrase("status.lim", Word(key), this[key].Lim)
            : Word(key);

    /// <summary>
    /// Because the indexer falls back to unknown, a limited key that was never set also makes this
    /// true.
    /// </summary>
    public bool Limited => LimitedKeys.Any(k => this[k].Lim.Length > 0 || this[k].State is "off" or "unknown");

    public string Line(IReadOnlyList<string>? keys = null)
    {
        var parts = new List<string>();
        foreach (var key in keys ?? LineKeys)
        {
            // Unset keys are skipped, and close is dropped when its state is na.
            if (!Has(key) || (key == "close" && this[key].State == "na"))
                continue;
            parts.Add(PlantClipParameterResolver.Phrase("status.item", PlantClipParameterResolver.Phrase($"layer.{key}"), Text(key)));
        }
        return string.Join(" · ", parts);
    }
}
