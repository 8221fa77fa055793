using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Reads a hand stamp's state for the Metadata card. It holds no defaults: the
/// value, its word and its reason all come from the stored parameters.
/// </summary>
public sealed class HandStampStatus
{
    /// <summary>State layers named on the coining line.</summary>
    public static IReadOnlyList<string> Layers => HandStampParameterResolver.Layers;

    /// <summary>
    /// Stored value of each parameter, keyed by name; a key's presence here is what Has tests.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    /// <summary>Word of each parameter's situation.</summary>
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    /// <summary>Reason for each parameter.</summary>
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Limit of each parameter; Text passes null when a key has none.
    /// </summary>
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the value decides presence, so a key with a word or reason but no value counts as
    /// absent.
    /// </summary>
    public bool Has(string key) => Value.ContainsKey(key);

    /// <summary>Word of a parameter's situation — stored one first, else one
    /// derived from its value. <c>""</c> when neither exists.</summary>
    public string WordOf(string key)
    {
        // A stored word wins over one derived from the value, even when the value exists.
        if (Word.TryGetValue(key, out var w)) return w;
        // The empty string covers a key with neither a stored word nor a value.
        return Value.TryGetValue(key, out var v) ? HandStampParameterResolver.StateWord(v) : "";
    }

    /// <summary>Display text of a state value by its word, with its limit.</summary>
    public string Text(string key)
        => Value.TryGetValue(key, out var v)
            ? HandStampParameterResolver.StateText(v, WordOf(key), Lim.GetValueOrDefault(key)) : "";

    /// <summary>The coining line over the given layers (or the default layers).</summary>
    public string Line(IEnumerable<string>? keys = null)
        => HandStampParameterResolver.StatusLine(
            (keys ?? HandStampParameterResolver.StatusLineLayers)
            .Where(Has)
            .Select(k => (k, WordOf(k))));
}
