/*
 * Holds, for one candidate, a state value, an optional display word, a short form and a reason for
 * each check layer key. It formats these into panel text and one-line summaries. Internal Set
 * fills the entries, and the formatting methods fall back to a state name derived from the value
 * whenever no word or short form was set.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// The state of each check layer for one candidate, and why, in a form both the panel and the batch
/// report can use.
/// </summary>
public sealed class BushingStatus
{
    public static BushingStatus Empty { get; } = new();
    public static IReadOnlyList<string> Layers { get; } = ["G", "F", "P", "S", "D", "J", "R", "ck"];
    public static IReadOnlyList<string> SummaryLayers { get; } = ["G", "F", "P", "S"];
    public static IReadOnlyList<string> ProjectLayers { get; } = ["G", "F", "P", "S", "J"];
    readonly Dictionary<string, string> _value = new(System.StringComparer.Ordinal);
    readonly Dictionary<string, string> _word = new(System.StringComparer.Ordinal);
    readonly Dictionary<string, string> _short = new(System.StringComparer.Ordinal);
    readonly Dictionary<string, string> _why = new(System.StringComparer.Ordinal);
    public IReadOnlyDictionary<string, string> Value => _value;
    public IReadOnlyDictionary<string, string> Why => _why;

    /// <summary>
    /// Of and WhyOf return "" for an unknown key. WordOf and ShortOf may return null, since Set
    /// stores those as given.
    /// </summary>
    public string Of(string key) => _value.GetValueOrDefault(key) ?? "";
    public string WordOf(string key) => _word.GetValueOrDefault(key);
    public string ShortOf(string key) => _short.GetValueOrDefault(key);
    public string WhyOf(string key) => _why.GetValueOrDefault(key) ?? "";
    public string StWord(string key) { var w = _word.GetValueOrDefault(key); return w is { Length: > 0 } ? w : BushingStatusBuilder.StateName(Of(key)); }
    /// <summary>
    /// The reason is appended only when no explicit word was set. A set word hides the reason here.
    /// </summary>
    public string StText(string key) => StWord(key) + (WhyOf(key).Length > 0 && WordOf(key) is not { Length: > 0 } ? BushingGeometryText.T("bss.panel.why", "", WhyOf(key)) : "");

    public string PanelText(string key, System.Func<string, object[], string> phrase = null, System.Func<string, string> text = null)
    {
        phrase ??= (k, a) => BushingGeometryText.T(k, a);
        text   ??= s => s;
        string why = WhyOf(key);
        // A non-empty word marks the layer as withheld. Layer G then shows the word alone, and the
        // other layers put the reason in parentheses.
        bool withheld = WordOf(key) is { Length: > 0 };
        string word = text(StWord(key));
        if (why.Length <= 0) return word;
        if (withheld) return key == "G" ? word : phrase("bss.panel.paren", [word, text(why)]);
        return phrase("bss.panel.why", [word, text(why)]);
    }

    public string Line(IEnumerable<string> keys = null, System.Func<string, object[], string> phrase = null, System.Func<string, string> text = null)
    {
        phrase ??= (k, a) => BushingGeometryText.T(k, a);
        text   ??= s => s;
        string sep = phrase("bss.line.sep", []);
        // Layers with no value, an empty value or "na" are left out. Each remaining item pairs the
        // layer name, with its prefix stripped, with the short form or else the state name.
        return string.Join(sep, (keys ?? SummaryLayers).Where(k => _value.TryGetValue(k, out var v) && v.Length > 0 && v != "na")
            .Select(k => phrase("bss.line.item", [BushingStatusBuilder.StripLayerPrefix(text(BushingStatusBuilder.LayerName(k))), text(_short.GetValueOrDefault(k) ?? BushingStatusBuilder.StateName(_value[k]))])));
    }

    public string ProjectLine => Line(ProjectLayers);

    /// <summary>
    /// A null reason is stored as "", but a null word or short form is kept as null so the
    /// fallbacks above apply.
    /// </summary>
    internal void Set(string key, string value, string why = null, string word = null, string shortText = null) { _value[key] = value; _why[key] = why ?? ""; _word[key] = word; _short[key] = shortText; }
    internal void SetWord(string key, string word) => _word[key] = word;
}
