/*
 * Resolves a rack draft into per-field activity, issues and suggested fixes for the parameter
 * drawer. InputKey turns the values into an order-independent key for a least-recently-used cache
 * of evaluated models, shared by all callers under one lock. Resolve evaluates through that cache,
 * while ResolveQuick only reads it and never evaluates. ResolveCore checks the schema first, then
 * marks visible fields active, obtains a model, copies its issues onto related fields and drops
 * issues that belong to other positions.
 */
namespace TorviNia.Core.Templates;

using System.Collections.ObjectModel;
using System.Globalization;

/// <summary>
/// Resolves a Toothbrush Rack draft for the parameter drawer. Evaluates once, validates, returns read-only resolved fields with issue contexts.
/// </summary>
public static partial class ToothbrushRackParameterResolver
{
    public const int EvaluationCacheCapacity = 32;
    const double Eps = 1e-09;
    const double Rad = 0.017453292519943295;
    public const int MaximumFixes = 3;

    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new System.Text.StringBuilder(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            builder.Append(key).Append('=');
            switch (value)
            {
                // The "R" round-trip format keeps doubles that differ only in their last digits
                // from producing the same key.
                case TemplateNumberValue x: builder.Append('n').Append(x.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue x: builder.Append('i').Append(x.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue x: builder.Append('e').Append(x.Value); break;
                case TemplateBooleanValue x: builder.Append(x.Value ? "b1" : "b0"); break;
                // The length prefix marks exactly where the text ends, even when the text contains
                // '=' or the separator.
                case TemplateTextValue x: builder.Append('t').Append(x.Value.Length).Append(':').Append(x.Value); break;
                // A value of another type writes '?' and its type name, and a null value writes
                // only '?'.
                default: builder.Append('?').Append(value?.GetType().Name); break;
            }
            builder.Append('\u001F');
        }

        return builder.ToString();
    }

    /// <summary>
    /// A hit moves the entry to the front of the order list, marking it most recently used. A miss
    /// returns null and does no evaluation.
    /// </summary>
    public static ToothbrushRackModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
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

    public static ToothbrushRackModel EvaluateCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        // Evaluation runs outside the lock, so two callers with the same input may both evaluate
        // it.
        if (TryCached(values) is { } cached) return cached;
        var model = Evaluate(values, token);
        // If cancellation was requested, the method throws here, so a model produced under
        // cancellation is never stored.
        token.ThrowIfCancellationRequested();
        var key = InputKey(values);
        lock (CacheGate)
        {
            // The second check makes the first stored model win, so concurrent callers with equal
            // input get the same instance.
            if (CacheIndex.TryGetValue(key, out var existing))
            {
                return existing.Value.Model;
            }

            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // With a capacity of 32, the 33rd distinct key evicts the tail entry, which is the
            // least recently used, from both the list and the index.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Key);
            }
        }

        return model;
    }

    public const string ListSeparator = "、";

    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string? position = null,
        bool withFixes = false,
        CancellationToken token = default) =>
        ResolveCore(values, position, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>Reuses the latest cached evaluation when present, otherwise returns
    /// visibility-only resolution with no issues.</summary>
    public static TemplateParameterResolution ResolveQuick(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string? position = null) =>
        ResolveCore(values, position, false, TryCached, CancellationToken.None);

    static TemplateParameterResolution ResolveCore(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string? position,
        bool withFixes,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, ToothbrushRackModel?> evaluate,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = ToothbrushRackTemplateDefinition.Definition;
        // The ordinal copy means later changes to the caller's dictionary cannot affect the
        // returned resolution.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        // Every field starts inactive and carries the definition's minimum and maximum.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var schemaIssues = TemplateParameterValidator.Validate(definition, copy).Issues;
        // If a parameter is missing or the schema reports a type, finite, allowlist or unknown
        // issue, the method returns only the schema issues. It does not evaluate, and every field
        // stays inactive.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            schemaIssues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
        {
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
                schemaIssues.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        }

        foreach (var key in VisibleKeys(copy, position))
        {
            if (fields.TryGetValue(key, out var field))
            {
                fields[key] = field with { IsActive = true };
            }
        }

        // Under ResolveQuick a cache miss yields null, which leads to a result with active fields
        // but no issues and no fixes.
        var model = evaluate(copy);
        var fixes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (model is null)
        {
            return new TemplateParameterResolution(
                new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
                Array.Empty<TemplateValidationIssue>(),
                new ReadOnlyDictionary<string, string>(fixes));
        }

        if (withFixes)
        {
            // Only the first candidate from Fixes is kept for each issue. Because TryAdd is used,
            // the earliest issue that targets a field owns that field's fix.
            for (var issueIndex = 0; issueIndex < model.Issues.Count; issueIndex++)
            {
                var issueFixes = Fixes(copy, model, issueIndex, token);
                if (issueFixes is not null && issueFixes.Count > 0)
                {
                    fixes.TryAdd(issueFixes[0].Field, issueFixes[0].Action);
                }
            }
        }

        var repeated = new List<TemplateValidationIssue>(model.Issues);
        // Each issue is copied onto every Also field of its context that is a known parameter. A
        // copy is skipped when an issue with that parameter and code already exists, which
        // prevents duplicates.
        for (var index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
        {
            foreach (var also in model.Contexts[index].Also ?? Array.Empty<string>())
            {
                if (fields.ContainsKey(also) && !repeated.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                {
                    repeated.Add(model.Issues[index] with { ParameterId = also });
                }
            }
        }

        // Issues of positions other than the current one stay in the model but are not shown here.
        if (position is not null)
        {
            // Issues whose parameter has no position are always kept.
            var cur = CurrentPosition(copy, position);
            repeated.RemoveAll(i =>
            {
                var p = ToothbrushRackTemplateDefinition.PositionOf(i.ParameterId);
                return p is not null && p != cur;
            });
        }

        return new TemplateParameterResolution(
            new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields),
            repeated,
            new ReadOnlyDictionary<string, string>(fixes));
    }

    static string Who(Ctx c, ToothbrushRackSlot s) =>
        c.Same ? Phrase("brush.common", c.N) : s.Label;

    /// <summary>
    /// For the "holes" form, points in different rows map to "D" when layBy is "outer" and to
    /// "h.py" otherwise. Points in the same row map to "W" or "h.px" in the same way. Other forms
    /// use the per-brush "cw" key when c.by is "each", and "W" otherwise.
    /// </summary>
    static string PairField(IReadOnlyDictionary<string, TemplateParameterValue> values, Ctx c, ToothbrushRackPoint a, ToothbrushRackPoint b, string idForCells)
    {
        if (c.F == "holes")
        {
            return a.Row != b.Row
                ? (E(values, "layBy") == "outer" ? "D" : "h.py")
                : (E(values, "layBy") == "outer" ? "W" : "h.px");
        }

        return E(values, "c.by") == "each" ? BrushKey(values, idForCells, "cw") : "W";
    }

    /// <summary>
    /// A requested position is honoured only if it is active. Otherwise the first active id is
    /// used, and if no id is active, the first slot id.
    /// </summary>
    public static string CurrentPosition(IReadOnlyDictionary<string, TemplateParameterValue> values, string? position)
    {
        var active = ActiveIds(values);
        if (position is not null && active.Contains(position))
        {
            return position;
        }

        return active.Count > 0 ? active[0] : ToothbrushRackTemplateDefinition.SlotIds[0];
    }

    /// <summary>
    /// "style" and "per" are always visible. Active keys that are brush ids of a scope other than
    /// the current one are hidden. Under the current scope, "mm" and "ho" appear only when "use" is
    /// on, and "sec" appears only when "mm" is also not "seg".
    /// </summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values, string? position = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var cur = CurrentPosition(values, position);
        var scope = ToothbrushRackTemplateDefinition.ScopeOf(E(values, "per"), cur);
        string K(string i) => ToothbrushRackTemplateDefinition.BrushId(scope, i);
        var keys = new HashSet<string>(StringComparer.Ordinal) { "style", "per" };
        foreach (var key in ActiveKeys(values))
        {
            if (ToothbrushRackTemplateDefinition.SplitBrushId(key) is { } split && split.Item1 != scope) continue;
            keys.Add(key);
        }

        var style = E(values, "style");
        var f = Form(values);
        if (style == "S03")
        {
            keys.Add("rk.form");
        }
        else
        {
            keys.Add("dst.mode");
        }

        if (f == "holes")
        {
            keys.UnionWith(new[] { "lay", "layBy" });
        }
        else
        {
            keys.Add("c.by");
        }

        keys.Add(K("use"));
        keys.Add(K("hm"));
        if (B(values, K("use")))
        {
            keys.Add(K("mm"));
            if (E(values, K("mm")) != "seg")
            {
                keys.Add(K("sec"));
            }

            keys.Add(K("ho"));
        }

        return keys;
    }
}
