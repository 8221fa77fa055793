using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

/// <summary>Parameter grouping and input-interaction resolver contract for the bushing template editor.
/// All rules live here: the web bundle classifies parameters to send locator keys only; the
/// desktop dialog renders right/lower panels from these rules; actual grouping/order/ranges/hiding is
/// computed in the Core, and the dependency gating / refresh-scope / diagnostics / canonical
/// semantics used by the dialog also live here. The string IDs below are
/// an opaque bundle↔Core contract — don't duplicate this vocabulary outside the Core.</summary>
public static partial class BushingParameterResolver
{
    /// <summary>Formal record history as a reading display: newest version first, each with its links;
    /// structural content and current condition are separate lines. Returns ordered (head, body) tuples
    /// in the Core resource language; null when the instance has no valid history.</summary>
    public static IReadOnlyList<(string Head, string Body)>? RecordHistoryRows(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        IReadOnlyList<BushingRecordVersion>? history = RecordHistory(values, kind);
        if (history == null) { return null; }
        var rows = new List<(string, string)>();
        // History is walked from the last element back, so the newest version is rendered first.
        for (var index = history.Count - 1; index >= 0; index--)
        {
            BushingRecordVersion v = history[index];
            string content_(IReadOnlyDictionary<string, string> w) => w.Count == 0
                ? Phrase("ev.noContent")
                : string.Join("；", w.Select(p => $"{BushingTemplateDefinition.RecordFieldName(p.Key)}：{p.Value}"));
            JsonObject? link = ParseObject(v.Link);
            var parts = new List<string>();
            // Each optional link part (time, item, revision time) is appended only when present
            // and non-empty; a missing time falls back to the no-time phrase, and no link at all
            // yields a single no-link phrase.
            parts.Add(link != null
                ? Phrase("ev.linkedAt", Jn(link, "at") is { Length: > 0 } at ? at : Phrase("ev.noTime")) +
                  (Jn(link, "item") is { Length: > 0 } item ? $"{ReadingSeparator}{item}" : "") +
                  (Jn(link, "revAt") is { Length: > 0 } revAt ? $"{ReadingSeparator}{Phrase("ev.revisedAt", revAt)}" : "")
                : Phrase("ev.noLink"));
            if (v.EndedAt.Length > 0) { parts.Add(Phrase("ev.endedAt", v.EndedAt)); }
            parts.Add(Phrase("ev.stateAtEnd",
                v.StateAtEnd != null && BushingTemplateDefinition.RecordStates.Contains(v.StateAtEnd)
                    ? BushingTemplateDefinition.RecordStateName(kind, v.StateAtEnd)
                    : v.StateAtEnd ?? "—") +
                (v.WhyAtEnd.Length > 0 ? $"（{v.WhyAtEnd}）" : ""));
            if (Jn(link, "sum") is { Length: > 0 } sum) { parts.Add(Phrase("ev.summaryAt", sum)); }
            if (link?["content"] is JsonObject linkContent)
            {
                // Only scalar JSON values are kept for the link content; nested objects and arrays
                // are dropped before the conversion to strings.
                parts.Add(Phrase("ev.linkContent", content_(linkContent.Where(p => p.Value is JsonValue)
                    .ToDictionary(p => p.Key, p => p.Value!.AsValue().TryGetValue(out string? s) ? s : p.Value!.ToJsonString(), StringComparer.Ordinal))));
            }
            parts.Add(Phrase("ev.versionContent", content_(v.Content)));
            parts.Add(v.Condition != null
                ? Phrase("ev.conditionAt", RecordConditionText(v.Condition, v.Format, kind))
                : Phrase("ev.noCondition"));
            rows.Add((
                Phrase("ev.historyTitle", v.Version, BushingTemplateDefinition.RecordEndName(v.EndedBy)),
                string.Join(ReadingSeparator, parts)));
        }
        return rows;
    }

    /// <summary>Active parameter keys in grouping order (port of activeParamKeys): number keys gated by
    /// dependency (flange.* only for S02; shaftRef.* only when shaftRef.enabled; mountRef.* only when
    /// mountRef.enabled). Stable order from the catalogue.</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        bool s02 = IsS02(values);
        bool shaft = Flag(values, "shaftRef.enabled", false);
        bool mount = Flag(values, "mountRef.enabled", false);
        // Gating by prefix: flange keys need S02, shaftRef and mountRef keys need their enabled
        // flags, and every other key is always active; the catalogue order is preserved.
        IReadOnlyList<string> list = [.. BushingTemplateDefinition.NumberKeys.Where(key =>
            key.StartsWith("flange.", StringComparison.Ordinal) ? s02
            : key.StartsWith("shaftRef.", StringComparison.Ordinal) ? shaft
            : !key.StartsWith("mountRef.", StringComparison.Ordinal) || mount)];
        return list;
    }

    /// <summary>Every catalogue number key, active or dormant, in stable grouping order.</summary>
    public static IReadOnlyList<string> AllKeys() => BushingTemplateDefinition.NumberKeys;

    /// <summary>Dormant (dependency-gated off) number keys — retained for round-tripping but shown under a
    /// "dormant" expander per the parameter-panel grouping, never gate-failed into the formal set.</summary>
    public static IReadOnlyList<string> DormantKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Dormant keys are the exact complement of ActiveKeys within the catalogue, so the two
        // lists never overlap and together cover every number key.
        var active = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal);
        IReadOnlyList<string> list = [.. BushingTemplateDefinition.NumberKeys.Where(k => !active.Contains(k))];
        return list;
    }

    /// <summary>Per-field warning text or null when in range — port of rangeError(); raw text wins when
    /// supplied (typing feedback).</summary>
    public static string? RangeError(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        BushingFieldSpec? spec = BushingTemplateDefinition.Field(key);
        if (spec == null) { return null; }
        string? text = raw != null && raw.TryGetValue(key, out string? r) ? r : null;
        // Supplied raw text overrides the stored value; without raw text a missing or non-finite
        // stored number is read as blank.
        double n = text == null ? N(values, key) : ParseNumber(text);
        // Blankness is judged from the text when raw text exists and from finiteness otherwise, so
        // a stored non-finite number reports blank rather than a format error.
        if (text != null ? IsBlank(text) : !double.IsFinite(n)) { return Phrase("field.blank"); }
        if (!double.IsFinite(n)) { return Phrase("field.format", text ?? ""); }
        // The bounds are widened by RangeEps so values sitting on a limit after floating-point
        // rounding are not flagged.
        return n < spec.Min - RangeEps || n > spec.Max + RangeEps
            ? Phrase("field.range", JsNumber(spec.Min), JsNumber(spec.Max), spec.Unit, R(n, 4))
            : null;
    }

    /// <summary>Range errors for the supplied keys (default: the ACTIVE set) — the dialog's per-section
    /// count input and badges.</summary>
    public static Dictionary<string, string> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without explicit keys only the active set is checked, so dormant fields never add errors
        // here.
        foreach (string key in keys ?? ActiveKeys(values))
        {
            string? error = RangeError(values, key, raw);
            if (error != null) { result[key] = error; }
        }
        return result;
    }

    /// <summary>Localised per-field issue rows for the range-check prompt: the issue row shows WHAT is wrong,
    /// not the locator key. Each row carries the key, its gate layer, the range error, the localised issue
    /// wording and the raw text when supplied.</summary>
    public static IReadOnlyList<BushingFieldError> FieldIssues(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var list = new List<BushingFieldError>();
        foreach ((string key, string message) in FieldErrors(values, keys, raw))
        {
            list.Add(new BushingFieldError(key, BushingTemplateDefinition.FieldLayer(key), message,
                FieldIssueMessage(key, message), raw != null && raw.TryGetValue(key, out string? r) ? r : null));
        }
        return list;
    }

    /// <summary>Range errors for dormant keys that carry an explicit/non-empty value (port of
    /// dormantParamErrors) — range checking applies even while dependency-gated off.</summary>
    public static Dictionary<string, string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in DormantKeys(values))
        {
            // Dormant keys are checked only when they carry raw text or a finite stored value; an
            // empty dormant field gives no error.
            if (raw != null && raw.ContainsKey(key) || double.IsFinite(N(values, key)))
            {
                string? error = RangeError(values, key, raw);
                if (error != null) { result[key] = error; }
            }
        }
        return result;
    }

    /// <summary>Structure/source/tpl red issues (port of structureIssues; source model text clipped to 24
    /// characters).</summary>
    public static IReadOnlyList<BushingStructureIssue> StructureIssues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var issues = new List<BushingStructureIssue>();
        // A missing "tpl" is not an issue; only a present value other than E02 is flagged.
        if (values.ContainsKey("tpl") && T(values, "tpl") != "E02")
        {
            issues.Add(new BushingStructureIssue("structBad", Phrase("struct.notE02", T(values, "tpl")), null, true));
        }
        if (values.ContainsKey("structure") && !BushingTemplateDefinition.IsStructure(StructureKey(values)))
        {
            issues.Add(new BushingStructureIssue("structBad", Phrase("struct.bad", StructureKey(values)), "structure", true));
        }
        string src = T(values, "source.kind");
        if (src == "model")
        {
            string model = T(values, "source.model");
            // Model source text is clipped to SourceModelClip characters for display; this issue
            // and the missing-source issue are non-blocking, unlike the structure issues.
            issues.Add(new BushingStructureIssue("srcModel",
                Phrase("struct.srcModel", model.Length > SourceModelClip ? model[..SourceModelClip] : model),
                "source.kind", false));
        }
        else if (!SourceKnown(src))
        {
            issues.Add(new BushingStructureIssue("srcMissing", Phrase("struct.srcMissing"), "source.kind", false));
        }
        return issues;
    }

    /// <summary>Field grouping for a locator key: viewer-shared group id (dim/fit/out) and the place within
    /// it — the catalogue place when defined, otherwise derived from record kinds and key prefixes.</summary>
    public static (string Group, string Place) PlaceOf(string key)
    {
        (string, string)? catalogued = BushingTemplateDefinition.FieldPlace(key);
        // A catalogue placement always wins over the prefix rules below.
        if (catalogued is { } place)
        {
            return place;
        }

        // A null key is treated as empty and so falls through to the ("out", "status") default.
        key ??= "";
        foreach (string k in BushingTemplateDefinition.RecordKinds)
        {
            // Record kinds are matched before the other prefixes, so a record key is always placed
            // in the output group under its kind.
            if (key.StartsWith(k + ".", StringComparison.Ordinal) || key == BushingTemplateDefinition.RecordHistoryKey(k))
            {
                return ("out", k);
            }
        }
        if (key.StartsWith("source.", StringComparison.Ordinal)) { return ("dim", "src"); }
        if (key.StartsWith("shaftRef.", StringComparison.Ordinal)) { return ("fit", "shaft"); }
        if (key.StartsWith("mountRef.", StringComparison.Ordinal)) { return ("fit", "mount"); }
        if (key.StartsWith("process.", StringComparison.Ordinal)) { return ("fit", "proc"); }
        return key switch
        {
            "structure" => ("dim", "style"),
            "preset" => ("dim", "preset"),
            "fit.deltaView" => ("dim", "bore"),
            "fit.intent" => ("fit", "shaft"),
            "fit.j01ProfileRef" => ("fit", "j01"),
            "plan.mode" => ("fit", "plan"),
            "output.pose" => ("out", "out"),
            _ => ("out", "status"),
        };
    }

    /// <summary>Semantic canonical form for semantic-equivalence detection — concatenates locator + value
    /// per row. Rows are sorted (ordinal, culture-invariant) and numbers normalised with round-trip
    /// formatting; non-finite raw text is retained verbatim under a "raw:" locator.</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var b = new StringBuilder();
        foreach ((string key, string encoded) in CanonicalRows(values, raw))
        {
            b.Append(key).Append('=').Append(encoded).Append('\x1F');
        }
        return b.ToString();
    }

    private static IEnumerable<(string Key, string Encoded)> CanonicalRows(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw)
    {
        // Keys from both maps are merged, deduplicated and sorted ordinally, so the row order
        // never depends on dictionary insertion order or culture; a key present in both is emitted
        // once.
        foreach (string key in values.Keys.Concat(raw?.Keys ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // Raw text takes priority over the stored value, so what the user is typing is
            // compared rather than the last committed number.
            if (raw != null && raw.TryGetValue(key, out string? text))
            {
                // A raw spelling that parses to a finite number is normalised through round-trip
                // formatting, so "1.50" and "1.5" encode the same; unparseable text keeps its
                // exact characters under a separate "raw:" locator, so it never equals a finite
                // value.
                double raw_n = ParseNumber(text);
                yield return double.IsFinite(raw_n)
                    ? (key, RoundTrip(raw_n))
                    : ("raw:" + key, text);
            }
            else if (values.TryGetValue(key, out TemplateParameterValue? value))
            {
                yield return (key, ValueText(value));
            }
        }
    }

    /// <summary>True when two parameter states carry the same semantic canonical form.</summary>
    public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b,
        IReadOnlyDictionary<string, string>? rawA = null, IReadOnlyDictionary<string, string>? rawB = null)
        => Canonical(a, rawA) == Canonical(b, rawB);

    /// <summary>Complete desktop input-session identity: every key with its value class, the UTF-16 length
    /// of its value text and the text itself.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var b = new StringBuilder(values.Count * 16);
        // Entries are sorted ordinally so two maps with the same content always produce the same
        // identity string.
        foreach ((string key, TemplateParameterValue value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            string text = ValueText(value);
            b.Append(key).Append('=')
                .Append(value switch
                {
                    TemplateNumberValue => 'n',
                    TemplateIntegerValue => 'i',
                    TemplateEnumValue => 'e',
                    TemplateBooleanValue => 'b',
                    TemplateTextValue => 't',
                    _ => '?'
                })
                .Append(text.Length).Append(':').Append(text).Append('\x1F');
        }
        return b.ToString();
    }

    /// <summary>Manufacturing input key: structure + the active geometry that affects output geometry — flange.*
    /// is active only for S02, so non-ferrule runs never refresh on an S02 flange edit (dependency gating).
    /// Numerics are round-trip canonicalised so spelling differences do not force a run; any semantic
    /// change still refreshes.</summary>
    public static string ManufacturingKey(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Structure always leads the key, even though it is not a number key, so switching
        // structure changes the key when the active geometry set is otherwise equal.
        var parts = new List<string> { "structure=" + StructureKey(values) };
        foreach (string key in ActiveKeys(values).Where(k => BushingTemplateDefinition.FieldDependency(k) == "geo"))
        {
            // The "#raw:" prefix keeps unparseable text distinct from every round-tripped number,
            // so a broken entry always differs from a valid one and forces the key to change.
            string value = raw != null && raw.TryGetValue(key, out string? text)
                ? double.IsFinite(ParseNumber(text)) ? RoundTrip(ParseNumber(text)) : "#raw:" + text
                : RoundTrip(N(values, key));
            parts.Add(key + "=" + value);
        }
        return string.Join('\x1F', parts);
    }

    /// <summary>Changed-key set between two inputs with dependency classification (port of the dialog changedKeys).</summary>
    public static BushingChangeSet Changes(IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? rawBefore = null, IReadOnlyDictionary<string, string>? rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var beforeRows = CanonicalRows(before, rawBefore).ToDictionary(r => r.Key, r => r.Encoded, StringComparer.Ordinal);
        var afterRows = CanonicalRows(after, rawAfter).ToDictionary(r => r.Key, r => r.Encoded, StringComparer.Ordinal);
        // A key that exists on only one side compares its encoding against null and counts as
        // changed; the "raw:" prefix is stripped so a field that flips between parseable and
        // unparseable text is reported once, under its real key.
        var list = beforeRows.Keys.Union(afterRows.Keys, StringComparer.Ordinal)
            .Where(k => beforeRows.GetValueOrDefault(k) != afterRows.GetValueOrDefault(k))
            .Select(k => k.StartsWith("raw:", StringComparison.Ordinal) ? k[4..] : k)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var dependencies = list.Select(ChangeDependency).ToHashSet(StringComparer.Ordinal);
        // Rebuild need is decided from the manufacturing keys rather than from the changed list,
        // so edits to dormant or non-geometry fields never trigger a geometry run.
        bool manufacturing = ManufacturingKey(before, rawBefore) != ManufacturingKey(after, rawAfter);
        return new BushingChangeSet(list, dependencies, manufacturing);
    }

    public static string ChangeDependency(string key)
    {
        // Catalogued number keys use their own dependency class; the prefix rules below apply only
        // to other keys, and any unmatched key defaults to "geo", so unknown keys are treated as
        // affecting geometry.
        if (BushingTemplateDefinition.IsNumber(key)) { return BushingTemplateDefinition.FieldDependency(key); }
        key ??= "";
        return key switch
        {
            _ when key.StartsWith("fx.", StringComparison.Ordinal) => "fx",
            _ when BushingTemplateDefinition.RecordKinds.Any(k => key.StartsWith(k + ".", StringComparison.Ordinal) || key == BushingTemplateDefinition.RecordHistoryKey(k)) => "rec",
            _ when key.StartsWith("shaftRef.", StringComparison.Ordinal) || key.StartsWith("mountRef.", StringComparison.Ordinal) => "ref",
            _ when key.StartsWith("process.", StringComparison.Ordinal) || key == "fit.intent" => "chk",
            _ when key.StartsWith("source.", StringComparison.Ordinal) => "src",
            _ => key switch { "structure" => "geo", "fit.deltaView" => "view", "output.pose" => "out", "plan.mode" => "plan", "fit.j01ProfileRef" => "j01", "preset" or "tplVer" or "tpl" => "meta", _ => "geo" },
        };
    }

    private static string ValueText(TemplateParameterValue value) => value switch
    {
        TemplateNumberValue n => RoundTrip(n.Value),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "1" : "0",
        TemplateTextValue t => t.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>J-01-FT matrix state key + reading phrase (resource-defined).</summary>
    public static string J01StateKey(Engineering.HoleShaftFitState state) => state switch
    {
        Engineering.HoleShaftFitState.Missing => "missing",
        Engineering.HoleShaftFitState.Match => "match",
        Engineering.HoleShaftFitState.Size => "size",
        Engineering.HoleShaftFitState.Process => "proc",
        Engineering.HoleShaftFitState.Condition => "cond",
        Engineering.HoleShaftFitState.Format => "fmt",
        Engineering.HoleShaftFitState.Source => "src",
        Engineering.HoleShaftFitState.Stale => "stale",
        Engineering.HoleShaftFitState.Service => "svc",
        _ => "none",
    };

    public static string J01StateName(Engineering.HoleShaftFitState state)
        => Phrase("j01.st." + J01StateKey(state));

    /// <summary>Conservative projection from structure + matrix to the deliverable vertical direction.</summary>
    public static string ProjectDirection(BushingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // When the pose matrix gives no direction, "V" is returned as the fallback.
        return BushingTemplateDefinition.DirectionOf(BushingTemplateDefinition.PoseDef(spec.Pose).Matrix) ?? "V";
    }
}
