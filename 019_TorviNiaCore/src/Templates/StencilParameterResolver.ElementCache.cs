/*
 * Resolves numbers for stencil parameter keys: element keys are answered from per-instance lookups
 * of the bridge and hole lists in the captured values, and every other key goes straight to N.
 * Each lookup is built lazily from the same values on its first query and reused afterwards.
 * Evidence changes are turned into ev.* phrases, with geo.* hashes shortened to eight characters.
 */
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    // 元素键的数值查找：孔位/桥位清单按 Id 建索引，仅在首次查询时构建一次；非元素键直接求值。
    private sealed class ElementCache(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        /// <summary>
        /// Null until the first bridge key is queried.
        /// </summary>
        private Dictionary<string, StencilBridge> bridges;
        private Dictionary<string, StencilHole> holes;

        // 找不到对应孔位/桥位时返回 NaN。
        public double Number(string key)
        {
            var element = StencilTemplateDefinition.ElementKey(key);
            if (element is null) return N(values, key);
            // Any group other than "br" falls through to the hole lookup.
            if (element.Group == "br")
            {
                // A null bridge list is treated as empty, so every bridge key then yields NaN.
                bridges ??= Unique((Bridges(values) ?? Array.Empty<StencilBridge>()).Select(b => (b.Id, b)));
                return bridges.TryGetValue(element.Id, out var bridge) ? BridgeNumber(bridge, element.Field) : Double.NaN;
            }
            holes ??= Unique((Holes(values) ?? Array.Empty<StencilHole>()).Select(h => (h.Id, h)));
            return holes.TryGetValue(element.Id, out var hole) ? HoleNumber(hole, element.Field) : Double.NaN;
        }

        // 键重复时保留首个记录、忽略其后记录；不用 ToDictionary，以免整体抛异常。
        private static Dictionary<string, T> Unique<T>(IEnumerable<(string Key, T Value)> items)
        {
            var items_ = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var (key, value) in items) items_.TryAdd(key, value);
            return items_;
        }
    }

    // —— 证据措辞（ev.* 短语）——
    internal static string Evidence(StencilEvidenceChange c)
        => string.IsNullOrEmpty(c.Detail) && c.Key.StartsWith("geo.", StringComparison.Ordinal) ? Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To))
            : string.IsNullOrEmpty(c.Detail) ? Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))
                : Phrase("ev.detail", c.Name, c.Detail!);

    /// <summary>
    /// Returns null when the property is absent or is not a JSON string, such as a number or null.
    /// </summary>
    internal static string Text(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// For example, "0123456789" becomes "01234567", and null renders as "—".
    /// </summary>
    internal static string Short8(string s) => s is null ? "—" : s.Length <= 8 ? s : s[..8];
}

/// <summary>记录的主体签名与有效性，以及失效的桥位集合。</summary>
public sealed record StencilRecordFacts(string BodySignature, bool Valid)
{
    /// <summary>
    /// Shared sentinel with no body signature, marked invalid.
    /// </summary>
    public static StencilRecordFacts None { get; } = new(null, false);
    /// <summary>
    /// Ordinal comparison, so bridge ids match case-sensitively; each instance starts with its own
    /// empty set unless one is supplied on init.
    /// </summary>
    public IReadOnlySet<string> StaleBridges { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>One semantic parameter difference in recipe terms; strings are localized by the generator as <c>ev.*</c> phrases.</summary>
public sealed record StencilEvidenceChange(
    string Key,      // recipe parameter ("r", "el.1.h")
    string Name,     // display leaf name within its section ("wall", "1 · word")
    string Group,    // section title, without numbering ("Template", "Element")
    string From,
    string To,
    string Detail);  // non-empty overrides From/To rendering
