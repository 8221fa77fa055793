using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace TorviNia.Core.Templates;

/// <summary>
/// A family's phrase table whose own texts did not come with the code: the indexer answers with a
/// sibling family's entry for the same key where there is one, and otherwise with the key itself,
/// so a missing text shows as its identifier instead of failing. Enumerates the family's own
/// entries, of which there are none.
/// </summary>
internal sealed class KeyEchoPhraseTable(IReadOnlyDictionary<string, string>? sibling = null, params string[] notShared)
    : IReadOnlyDictionary<string, string>
{
    public string this[string key] => TryGetValue(key, out var text) ? text : key;

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out string value)
    {
        value = null;
        return sibling is not null && !notShared.Contains(key, StringComparer.Ordinal) && sibling.TryGetValue(key, out value);
    }

    public bool ContainsKey(string key) => TryGetValue(key, out _);
    public int Count => 0;
    public IEnumerable<string> Keys => [];
    public IEnumerable<string> Values => [];
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => Enumerable.Empty<KeyValuePair<string, string>>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
