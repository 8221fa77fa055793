/*
 * Resolves headphone-stand template inputs into field values, field activity, issues and suggested
 * fixes, backed by a small least-recently-used cache of evaluated models. InputKey turns a value
 * dictionary into an order-independent string that keys the cache. TryCached only reads the cache
 * and promotes a hit, while EvaluateCached evaluates on a miss, inserts the result and trims the
 * oldest entries beyond EvaluationCacheCapacity. Resolve and ResolveQuick share ResolveCore and
 * differ only in the evaluator they pass: Resolve evaluates on a miss, while ResolveQuick gets no
 * model on a miss. The cache index and order list are shared static state guarded by one lock.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>The single deterministic input-resolution policy used by both upstream callers (Ai.Core's
/// deterministic proposal path and WPF) and the exact evaluator without taking a dependency in either direction:
/// verified user values stay pinned; a conflict is proposed to or applied from the evaluator's non-guessing
/// clamp/remove visitor; visibility is staged (the mounting posture and accessory branch expose only their own
/// fields).</summary>
public static partial class HeadphoneStandParameterResolver
{
    /// <summary>A single resolve-check revisits every clamp/protect hypothesis once; undo-triggered checks revisit the
    /// already-edited input. Without memoization each revisit redoes the same one-geometry semantic evaluation and
    /// degradation ladder.</summary>
    public const int EvaluationCacheCapacity = 24;

    private const double Eps = 1e-9;
    private const double Ct = 0.01;
    public const int MaximumFixes = 3;
    public const string ListSeparator = "、";

    /// <summary>The exact cache key — everything the evaluator reads. Ai.Core imports this same function so its
    /// touched-key receipt and the evaluation cache can never disagree.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new StringBuilder(values.Count * 16);
        // Sorting by ordinal key makes the key independent of enumeration order, so two
        // dictionaries holding the same pairs map to the same cache entry.
        foreach (var (id, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            builder.Append(id).Append('=');
            switch (value)
            {
                // The type letter keeps integer 3 ("i3") and number 3 ("n3") apart, and round-trip
                // "R" formatting under the invariant culture keeps distinct doubles distinct in
                // any locale.
                case TemplateNumberValue number: builder.Append('n').Append(number.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue integer: builder.Append('i').Append(integer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue choice: builder.Append('e').Append(choice.Value); break;
                case TemplateBooleanValue toggle: builder.Append(toggle.Value ? "b1" : "b0"); break;
                // Text is length-prefixed, so a value containing '=' or the separator cannot be
                // read as another entry's boundary; for example "ab" becomes "t2:ab".
                case TemplateTextValue text: builder.Append('t').Append(text.Value.Length).Append(':').Append(text.Value); break;
                // Values of any other type are told apart only by their type name, and a null
                // value appends just '?'.
                default: builder.Append('?').Append(value?.GetType().Name); break;
            }
            // A unit separator closes every entry, including the last.
            builder.Append('\u001f');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only reads the cache: a miss returns null without evaluating, and a hit moves to the front
    /// of the order list so it is evicted last.
    /// </summary>
    public static HeadphoneStandModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var key = InputKey(values);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node))
            {
                return null;
            }

            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    public static HeadphoneStandModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (TryCached(values) is { } cached)
        {
            return cached;
        }

        // Evaluation runs outside the lock so other callers are not blocked, which means two
        // callers can evaluate the same key at the same time.
        var model = Evaluate(values, token);
        // A cancelled evaluation never reaches the cache.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            // This re-check under the lock handles a race: if another caller inserted this key
            // meanwhile, its model is returned and this one is discarded, so callers of one key
            // share one model.
            if (!CacheIndex.TryGetValue(key, out var existing))
            {
                CacheIndex[key] = CacheOrder.AddFirst((key, model));
                // Eviction takes the tail, the least recently used entry; with capacity 24,
                // inserting a 25th key removes only the oldest entry from both the list and the
                // index.
                while (CacheOrder.Count > EvaluationCacheCapacity)
                {
                    var stale = CacheOrder.Last!;
                    CacheOrder.RemoveLast();
                    CacheIndex.Remove(stale.Value.Key);
                }

                return model;
            }

            return existing.Value.Model;
        }
    }

    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes = false, CancellationToken token = default)
        => ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>UI reveal pass: only already-proven input states produce semantics; cold evaluation waits for WPF's cancellable proposal.</summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ResolveCore(values, false, TryCached, CancellationToken.None);

    /// <summary>Keys shown for the current style and accessory choice.</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Style, form, posture and the accessory toggle are always shown. The other keys come from
        // the active set and the branches below.
        var keys = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal) { "style", "form", "posture", "acc.on" };
        if (B(values, "acc.on"))
        {
            keys.UnionWith(["acc.side", "acc.dir"]);
        }

        switch (E(values, "style"))
        {
            case "S01": keys.Add("d.feet"); break;
            case "S02": keys.UnionWith(["k.edge", "k.ob", "k.pUon", "k.pLon", "k.side", "k.padIn"]); break;
            // Any style value other than S01 or S02 exposes w.hb.
            default: keys.Add("w.hb"); break;
        }

        return keys;
    }

    private static TemplateParameterResolution ResolveCore(IReadOnlyDictionary<string, TemplateParameterValue> values, bool withFixes, Func<IReadOnlyDictionary<string, TemplateParameterValue>, HeadphoneStandModel?> evaluate, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = HeadphoneStandTemplateDefinition.Definition;
        // The caller's dictionary is copied with ordinal keys, so the returned resolution does not
        // alias it.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Every defined parameter starts inactive with its declared range, and the visible keys
        // are switched on below.
        var resolved = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var issues = TemplateParameterValidator.Validate(definition, copy).Issues;
        // Missing parameters or structural issue codes stop resolution before evaluation. The
        // result then carries every validator issue, keeps all fields inactive and has no fixes.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) || issues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), issues.ToArray(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }

        foreach (var key in VisibleKeys(copy))
        {
            // Visible keys that have no definition entry are skipped.
            if (resolved.TryGetValue(key, out var field))
            {
                resolved[key] = field with { IsActive = true };
            }
        }

        var model = evaluate(copy);

        // With no model, as on a ResolveQuick cache miss, the fields stay active but no issues or
        // fixes are returned, and the validator's issues are dropped as well.
        if (model is null)
        {
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), Array.Empty<TemplateValidationIssue>(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }

        var fixes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (withFixes)
        {
            for (var index = 0; index < model.Issues.Count; index++)
            {
                var candidates = Fixes(copy, model, index, token);
                if (candidates is { Count: > 0 })
                {
                    // Only the first candidate per issue is kept, and TryAdd keeps the first fix
                    // recorded when several issues point at the same field.
                    fixes.TryAdd(candidates[0].Field, candidates[0].Action);
                }
            }
        }

        var merged = new List<TemplateValidationIssue>(model.Issues);
        // Contexts are read at the same index as Issues, and bounding by both counts skips issues
        // that have no context.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
        {
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
            {
                // An issue is copied onto each related parameter that is defined and does not
                // already carry that code, so a name repeated in Also still gets only one copy.
                if (resolved.ContainsKey(also) && !merged.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                {
                    merged.Add(model.Issues[index] with { ParameterId = also });
                }
            }
        }

        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy), new ReadOnlyDictionary<string, TemplateResolvedField>(resolved), merged, new ReadOnlyDictionary<string, string>(fixes));
    }

    /// <summary>Canonical directional-routing label owned by Core for every consuming adapter.</summary>
    public static string DirectionName(string id) => Fragment("dir." + id);
}
