/*
 * Turns a shim or wedge template's parameter dictionary into a resolution. It copies the inputs
 * and fills missing sources, validates them against the template registry, and, once they are
 * complete, evaluates a model whose issues are copied to related fields and optionally paired with
 * one suggested fix each. Evaluated models are kept in a bounded least-recently-used cache keyed
 * by a canonical string of the inputs, with every access serialized on CacheGate. Resolve may
 * evaluate on a miss, while ResolveQuick only reads the cache; the remaining helpers read typed
 * values, choose visible or active keys, format numbers and map keys to UI places.
 */
using System.Text;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Collections.ObjectModel;

namespace TorviNia.Core.Templates;

/// <summary>Template-local reader and formatter for shim parameters.</summary>
public static partial class ShimWedgeParameterResolver
{
    /// <summary>
    /// Once the cache holds more entries than this, EvaluateCached drops the least recently used
    /// ones from the tail.
    /// </summary>
    public const int EvaluationCacheCapacity = 32;
    /// <summary>
    /// FieldErrors widens each range by this much, so with a maximum of 10 a value of 10.0000000005
    /// is still accepted.
    /// </summary>
    private const double Eps = 1e-09;
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const int MaximumFixes = 4;
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";
    private const string NearTail = "（在接触容差 0.005 内、超出计算误差 1e-7）";
    private const string NearEnd = "——没有确定的接触点、线或面，理想接触面积 0；软件不移动脚底，也不改 H*、β 或坡度";

    /// <summary>
    /// Counts and canonical numeric kind/value are part of the key. Text remains length-framed and
    /// enum remains a separate kind so a typed logical input cannot alias another type or text byte.
    /// </summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The key sorts entries by ordinal key order, so two dictionaries with equal contents
        // yield the same string whatever their enumeration order.
        ArgumentNullException.ThrowIfNull(values);
        StringBuilder sb = new(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            _ = sb.Append(key).Append('=');
            // Each value gets a kind tag before its canonical text, so integer 3 becomes "i3" and
            // number 3.0 becomes "n3" and the two never collide. Numbers use round-trip invariant
            // formatting, so the key does not depend on locale. Text is length-framed, so "ab"
            // becomes "t2:ab" and a value containing the separator cannot pose as a following
            // entry. Any other type falls back to '?' plus its type name, and null gives just '?'.
            _ = value switch
            {
                TemplateNumberValue n => sb.Append('n').Append(n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
                TemplateIntegerValue i => sb.Append('i').Append(i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                TemplateEnumValue e => sb.Append('e').Append(e.Value),
                TemplateBooleanValue b => sb.Append(b.Value ? "b1" : "b0"),
                TemplateTextValue t => sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value),
                _ => sb.Append('?').Append(value?.GetType().Name)
            };
            // The unit-separator character ends every entry, including the last.
            _ = sb.Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>Exact-match parameter-model lookup; wrong generation and bounded LRU eviction are
    /// deliberately different boundaries, so no partial or alternate-template entry can be served.</summary>
    public static ShimWedgeModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        string key = InputKey(values);
        lock (CacheGate)
        {
            // A miss returns null without evaluating; a hit moves the node to the front, marking
            // it most recently used.
            if (!CacheIndex.TryGetValue(key, out LinkedListNode<(string Key, ShimWedgeModel Model)>? n)) return null;
            CacheOrder.Remove(n);
            CacheOrder.AddFirst(n);
            return n.Value.Model;
        }
    }

    /// <summary>
    /// Stores the delay that EvaluateCached reads, and returns a scope whose callback puts back the
    /// previous value.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        TimeSpan? before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new SlowEvaluationScope(() => SlowEvaluation.Value = before);
    }

    /// <summary>Re-checks token before the first build-visible read and before every cache write.
    /// <c>WaitHandle.WaitOne</c> provides the injectable slowness without polling a heavy build.
    /// The deliberate delay makes a slow evaluation preemptible without adding a sleep to every
    /// fast build.</summary>
    public static ShimWedgeModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (TryCached(values) is { } ready) return ready;
        TimeSpan? delay = SlowEvaluation.Value;
        // Waiting on the token's handle lets cancellation end the delay early; WaitOne returns
        // either way, and the check after Evaluate then throws.
        if (delay is { } wait) token.WaitHandle.WaitOne(wait);
        // Evaluation runs outside the lock, so two callers with the same inputs may both evaluate.
        // The cancellation check afterwards keeps a cancelled result out of the cache.
        ShimWedgeModel made = Evaluate(values, token); token.ThrowIfCancellationRequested();
        string key = InputKey(values);
        lock (CacheGate)
        {
            // If another caller stored this key in the meantime, its model is returned and this
            // one is dropped, so later callers share the first stored instance.
            if (CacheIndex.TryGetValue(key, out LinkedListNode<(string Key, ShimWedgeModel Model)>? existing)) return existing.Value.Model;
            CacheIndex[key] = CacheOrder.AddFirst((key, made));
            // Eviction may remove any earlier key, but no rejected key enters this bound.
            while (CacheOrder.Count > EvaluationCacheCapacity)
            {
                // The tail is the least recently used entry; removing it from both the list and
                // the index keeps the two the same size.
                LinkedListNode<(string Key, ShimWedgeModel Model)> last = CacheOrder.Last!;
                CacheOrder.RemoveLast(); CacheIndex.Remove(last.Value.Key);
            }
        }
        return made;
    }

    /// <summary>Resolves UI defaults and validates every active value through the shim registry.</summary>
    public static TemplateParameterResolution Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes = false, CancellationToken token = default)
        => ResolveCore(values, withFixes, copy => EvaluateCached(copy, token), token);

    /// <summary>Changed-only fast resolver: exact-generation cache only, no probe on a miss.</summary>
    public static TemplateParameterResolution ResolveQuick(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ResolveCore(values, false, TryCached, CancellationToken.None);

    /// <summary>
    /// The evaluate delegate decides what a cache miss does: Resolve evaluates and caches, while
    /// ResolveQuick returns null.
    /// </summary>
    private static TemplateParameterResolution ResolveCore(IReadOnlyDictionary<string, TemplateParameterValue> values,
        bool withFixes, Func<IReadOnlyDictionary<string, TemplateParameterValue>, ShimWedgeModel?> evaluate, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = ShimWedgeTemplateDefinition.Definition;
        // Working on an ordinal copy means filling missing sources never changes the caller's
        // dictionary.
        var copy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        ShimWedgeTemplateDefinition.FillMissingSources(copy);
        // Every field starts inactive with its declared bounds; only keys visible after validation
        // become active.
        var fields = definition.Parameters.ToDictionary(p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        var registryIssues = TemplateParameterValidator.Validate(definition, copy).Issues;
        // A missing parameter, or any type, finite, allowlist or unknown issue, stops the
        // resolution here because the typed readers below would throw on such values. That result
        // carries the registry issues, no fixes and only inactive fields.
        bool incomplete = definition.Parameters.Any(p => !copy.ContainsKey(p.Id))
            || registryIssues.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown");
        if (incomplete)
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), registryIssues.ToArray(),
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));
        // VisibleKeys can name keys the definition lacks; TryGetValue skips them.
        foreach (string key in VisibleKeys(copy))
            if (fields.TryGetValue(key, out TemplateResolvedField field)) fields[key] = field with { IsActive = true };
        ShimWedgeModel? model = evaluate(copy);
        Dictionary<string, string> fixes = new(StringComparer.Ordinal);
        // A miss on the quick path returns no issues at all. Past the incomplete check, issues
        // come only from the model, and the registry issues are no longer reported.
        if (model is null)
            return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), [],
                new ReadOnlyDictionary<string, string>(fixes));
        if (withFixes)
            for (int i = 0; i < model.Issues.Count; i++)
            {
                // Only the first suggestion per issue is kept, and TryAdd keeps the first action
                // when several issues point at the same field.
                var item = Fixes(copy, model, i, token);
                if (item is { Count: > 0 }) fixes.TryAdd(item[0].Field, item[0].Action);
            }
        var issues = new List<TemplateValidationIssue>(model.Issues);
        // Contexts pair with Issues by index, and the loop stops at the shorter list. Each issue
        // is copied to every template field in its Also list unless that field already has an
        // issue with the same code, so an issue on k.h with Also [k.L] also appears under k.L.
        for (int i = 0; i < model.Issues.Count && i < model.Contexts.Count; i++)
            foreach (string also in model.Contexts[i].Also ?? [])
                if (fields.ContainsKey(also) && !issues.Any(x => x.ParameterId == also && x.Code == model.Issues[i].Code))
                    issues.Add(model.Issues[i] with { ParameterId = also });
        return new(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields), issues,
            new ReadOnlyDictionary<string, string>(fixes));
    }

    /// <summary>Parameters consulted by evaluation.</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string style = E(values, "style");
        // These keys are visible for every style and shape.
        var keys = new HashSet<string>(StringComparer.Ordinal) { "style", "k.by", "k.L", "k.W", "e.c", "e.side" };
        // A wedge is described by two heights, any other body by the single k.h.
        if (IsWedge(values)) keys.UnionWith(["k.h0", "k.h1"]); else keys.Add("k.h");
        // Groove keys depend only on style S03 here, while IsGrooved also requires g.on.
        if (style == "S03")
            keys.UnionWith(["g.base", "g.on", .. ShimWedgeTemplateDefinition.GrooveKeys]);
        keys.UnionWith(["f.use", "f.src", "f.shape", "f.x", "f.y", "f.H", "f.beta", "f.A", "gd.use", "gd.type", "ins.u", "ob.use", "ob.x0", "ob.x1", "ob.h",
            "o.pose"]);
        // Shape dimensions follow the chosen foot shape: rect adds f.a and f.b, circle adds f.d,
        // and any other shape adds neither.
        string sh = E(values, "f.shape"); if (sh == "rect") keys.UnionWith(["f.a", "f.b"]); else if (sh == "circle") keys.Add("f.d");
        keys.UnionWith(["pr.mat", "pr.dev", "pr.proc", "pr.obs"]);
        keys.UnionWith(["ev.mat", "ev.dev", "ev.proc", "ev.obj", "ev.load", "ev.test", "ev.when", "ev.slip", "ev.dent", "ev.def", "ev.obs", "ev.lim"]);
        return keys;
    }

    /// <summary>
    /// The typed readers throw KeyNotFoundException for an absent id and InvalidCastException for
    /// the wrong kind; N also accepts an integer value.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => values[id] switch
        {
            TemplateNumberValue number => number.Value,
            TemplateIntegerValue integer => integer.Value,
            _ => throw new InvalidCastException(id)
        };

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateTextValue)values[id]).Value;

    /// <summary>
    /// Non-optional keys always count as known, while an optional key counts only when its set flag
    /// is present, boolean and true.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !ShimWedgeTemplateDefinition.IsOptional(key)
            || values.GetValueOrDefault(ShimWedgeTemplateDefinition.SetId(key)) is TemplateBooleanValue on && on.Value;

    /// <summary>
    /// Rounds half away from zero and trims trailing zeros through '#': 2.5 with zero digits gives
    /// "3", and 1.20 gives "1.2". NaN and infinities give "—", and a small negative such as -0.001
    /// gives "0" rather than "-0".
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        string text = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), System.Globalization.CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Swaps a leading hyphen-minus for the Unicode minus sign, so -1.5 becomes "−1.5".
    /// </summary>
    public static string RL(double value)
    {
        string s = R(value);
        return s.StartsWith('-') ? "−" + s[1..] : R(value);
    }

    public static string Label(string id) => ShimWedgeTemplateDefinition.FieldLabel(id);
    private static string Labels(IEnumerable<string> ids) => string.Join(ListSeparator, ids.Select(Label));

    public static bool IsWedge(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ShimWedgeTemplateDefinition.IsWedge(E(values, "style"), E(values, "g.base"));

    public static bool IsGrooved(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "style") == "S03" && B(values, "g.on");

    /// <summary>Visible key set that consumers (UI, package facts) use to build a summary.</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Unlike VisibleKeys, the list is ordered and follows the on/off flags: with k.by set to
        // "tgt", a wedge keeps only k.h0 and a flat body has no height key. Foot keys appear only
        // when f.use is true, and obstacle keys only when ob.use is true.
        ArgumentNullException.ThrowIfNull(values);
        var k = new List<string> { "k.L", "k.W", "e.c" };
        bool wed = IsWedge(values);
        bool tgt = E(values, "k.by") == "tgt";
        if (wed)
        {
            k.Add("k.h0");
            if (!tgt) k.Add("k.h1");
        }
        else if (!tgt) k.Add("k.h");
        if (IsGrooved(values)) k.AddRange(ShimWedgeTemplateDefinition.GrooveKeys);
        if (B(values, "f.use"))
        {
            string sh = E(values, "f.shape");
            if (sh == "rect") k.AddRange(["f.a", "f.b"]);
            else if (sh == "circle") k.Add("f.d");
            k.AddRange(["f.x", "f.y", "f.H", "f.beta", "f.A", "ins.u"]);
        }
        if (B(values, "ob.use")) k.AddRange(["ob.x0", "ob.x1", "ob.h"]);
        return k;
    }

    // ── per-parameter diagnosis/fix (the template's own chance to act, REZ: “návrh na opravu”) ──────

    internal static (string Scope, string Place) PlaceOf(string key)
    {
        (string Scope, string Place)? declared = ShimWedgeTemplateDefinition.FieldPlace(key);
        // A declared place takes priority; otherwise the base key is classified by its prefix or
        // exact name, and anything unmatched falls to ("shape", "main").
        if (declared is { } p) return p;
        key = ShimWedgeTemplateDefinition.BaseOf(key);
        if (key.StartsWith("pr.", StringComparison.Ordinal)) return ("groove", "pr");
        if (key.StartsWith("ev.", StringComparison.Ordinal)) return ("groove", "ev");
        if (key.StartsWith("g.", StringComparison.Ordinal)) return ("groove", "groove");
        if (key is "f.use" or "f.src" or "f.shape") return ("support", "foot");
        if (key is "gd.use" or "gd.type") return ("support", "ground");
        if (key == "ob.use") return ("support", "path");
        if (key == "o.pose") return ("support", "pose");
        if (key == "e.side") return ("shape", "detail");
        return ("shape", "main");
    }

    /// <summary>Registry-owned location beside a diagnosis; the renderer may draw, not decide.</summary>
    private static ShimWedgeIssueContext Place(string field, IReadOnlyList<string>? also = null, string? fixGen = null, string? pathKey = null)
    { (string scope, string place) = PlaceOf(field); return new(also, fixGen, pathKey, scope, place); }

    /// <summary>Set supports without grouping (celá množina), in the order of the given keys.</summary>
    private static List<(string Key, string Why)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
    {
        var list = new List<(string, string)>();
        foreach (string key in keys)
        {
            // Optional keys whose set flag is off are skipped entirely. A non-finite value is
            // reported as such, and a value beyond its range by more than Eps is reported with
            // bounds shown to three decimals and the field's unit.
            if (!Known(values, key)) continue;
            double v = N(values, key); (double min, double max) = ShimWedgeTemplateDefinition.FieldRange(key);
            if (!double.IsFinite(v)) list.Add((key, Phrase("field.nan")));
            else if (v < min - Eps || v > max + Eps) list.Add((key, Phrase("field.range", R(min, 3), R(max, 3), ShimWedgeTemplateDefinition.FieldUnit(key))));
        }
        return list;
    }

    /// <summary>Reads the foot definition exactly as the build reads it (feeds the dimension's noun and amount).</summary>
    public static ShimWedgeFoot ReadFoot(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // O returns null for an unset optional key or a non-finite value, so the foot carries
        // nulls instead of NaN.
        double? O(string k) => Known(values, k) && double.IsFinite(N(values, k)) ? N(values, k) : null;
        return new(B(values, "f.use"), E(values, "f.src"), E(values, "f.shape"),
            O("f.a"), O("f.b"), O("f.d"), O("f.x"), O("f.y"), O("f.H"), O("f.beta"), O("f.A"));
    }
}
