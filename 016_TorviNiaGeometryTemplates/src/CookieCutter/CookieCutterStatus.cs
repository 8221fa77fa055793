namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Authoritative per subject status truth: one truth, three
/// vocabularies. Value is the pipeline truth (ok/unreal/…); Word the plain word; Why the
/// constraint; Lim the blocking limit's name.</summary>
public sealed class CookieCutterStatus
{
    /// <summary>
    /// Only Value is checked, so a key present in Word, Why or Lim alone reads as absent.
    /// </summary>
    public bool Has(string key) => Value.ContainsKey(key);

    /// <summary>
    /// All four maps compare keys ordinally, so "Fit" and "fit" are different keys.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);

    public static IReadOnlyList<string> Layers { get; } =
        ["geom", "content", "fit", "path", "mat", "mfg", "ck", "real"];

    /// <summary>
    /// The first five entries of Layers, leaving out mfg, ck and real.
    /// </summary>
    public static IReadOnlyList<string> LineKeys { get; } = ["geom", "content", "fit", "path", "mat"];
}
