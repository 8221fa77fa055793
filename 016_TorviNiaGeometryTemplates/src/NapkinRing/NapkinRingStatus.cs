/*
 * Keeps per-layer drawing state in four ordinal-keyed maps that share one key space. Value holds
 * the state, and Word, Why and Lim optionally add a short word, a reason and a dimension. Readers
 * return "" for a missing key, and WordOf falls back to a word derived from Value. Line emits only
 * layers present in Value whose state is not "na", in the order of the given keys or of the
 * resolver's default status-line layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>図面状態。 Value は層ごとの状態値、Word/Why/Lim は付随する語録・理由・寸法。</summary>
public sealed class NapkinRingStatus
{
    /// <summary>層。 実際に出す項目の絞りは <see cref="Line"/> の引数で行う。</summary>
    public static IReadOnlyList<string> Layers => NapkinRingParameterResolver.Layers;

    /// <summary>
    /// Value decides presence, since Has, Text and Line look only here; an entry in Why or Lim
    /// alone shows nothing.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);

    public bool Has(string key) => Value.ContainsKey(key);

    /// <summary>
    /// A missing key or a stored null both read as "".
    /// </summary>
    public string Of(string key) => Value.GetValueOrDefault(key) ?? "";

    /// <summary>短語録。 Word が無いときは状態値から組む。</summary>
    public string WordOf(string key) => Word.TryGetValue(key, out var word) ? word : Value.TryGetValue(key, out var value) ? NapkinRingParameterResolver.StateWord(value) : "";

    public string WhyOf(string key) => Why.GetValueOrDefault(key) ?? "";

    /// <summary>状態文を状態値・短語録・寸法から組む。</summary>
    public string Text(string key) => Value.TryGetValue(key, out var value)
        ? NapkinRingParameterResolver.StateText(value, WordOf(key), Lim.GetValueOrDefault(key))
        : "";

    /// <summary>状態表示行。 na は省く。 keys で絞れる。</summary>
    public string Line(IEnumerable<string> keys = null) => NapkinRingParameterResolver.StatusLine((keys ?? NapkinRingParameterResolver.StatusLineLayers)
        .Where(k => Has(k) && Value[k] != "na")
        .Select(k => (k, WordOf(k))));
}
