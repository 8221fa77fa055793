/*
 * Builds key lists, validation messages, canonical signatures and change sets for template
 * parameter dictionaries, plus helpers that relink, unlink or reset evidence records. ActiveKeys
 * gathers the numeric keys that the current style, bore, plaque, inner content, reference and view
 * choices make relevant; FieldErrors checks those keys and DormantErrors checks the rest.
 * Canonical, InputKey and BodyInputKey each flatten a dictionary into one string joined by U+001F,
 * so two bundles can be compared as plain strings. Changes reuses the canonical rows to name
 * changed keys, map them to dependency groups and flag whether geometry inputs moved. An optional
 * raw dictionary of typed text is folded in, so unparsed edits also count.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class NapkinRingParameterResolver
{
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingRecordFacts facts, string kind,
        string info = "", IReadOnlyDictionary<string, string>? raw = null,
        string? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The state is read before linking so it can be saved afterwards; the states record,
        // unverified and na produce no change set at all.
        var before = RecordState(values, facts, kind, raw, official);
        if (before.State is "record" or "unverified" or "na") return null;
        var changes = RecordLink(values, facts, kind, info, raw, official, summary);
        if (changes is null) return null;
        // The prior state, the current kind.lk text and RecordWhy's reason are joined with '|', so
        // state S, link L and reason R give S|L|R; anything past 8000 characters is dropped before
        // it is stored under kind.prev.
        var previous = before.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(before);
        changes[kind + ".prev"] = new TemplateTextValue(previous.Length > 8000 ? previous[..8000] : previous);
        return changes;
    }

    /// <summary>
    /// Only kind.st appears in the returned dictionary; none of the kind's other record fields are
    /// included.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) =>
        new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // Blanks id.log, res.lost and batch.src, then for every pair of evidence kind and hidden
        // suffix empties kind.suffix, and sets each kind's st to none.
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue(""), ["res.lost"] = new TemplateTextValue(""), ["batch.src"] = new TemplateTextValue("") };
        foreach (var kind in NapkinRingTemplateDefinition.EvidenceKinds)
        {
            values[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in NapkinRingTemplateDefinition.RecordHiddenSuffixes)
                values[kind + "." + suffix] = new TemplateTextValue("");
        }
        return values;
    }

    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        // Duplicate snapshot keys are collapsed with the last token winning, so a later entry for
        // the same condition replaces an earlier one.
        if (snapshot is null) return Phrase("ev.noSnapshot");
        var saved = snapshot.GroupBy(item => item.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Token, StringComparer.Ordinal);
        int checks = 0;
        var groups = new List<(string Name, List<string> Items)>();
        foreach (var condition in NapkinRingTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            if (!saved.TryGetValue(condition.Key, out var was)) continue;
            // checks counts every condition of this kind that has a saved token, including those
            // skipped next for being not applied, ending in an evidence kind, or ending in .use;
            // only the rest are listed.
            checks++;
            if (was == EvidenceNotApplied || NapkinRingTemplateDefinition.EvidenceKinds.Any(k => condition.Key.EndsWith("." + k, StringComparison.Ordinal)) || condition.Key.EndsWith(".use", StringComparison.Ordinal)) continue;
            // groups holds value tuples, so FirstOrDefault returns a default tuple with a null
            // Items list when no name matches; a new entry is then added, and because Items is a
            // list reference, adding through the local copy still updates the stored entry.
            var group = groups.FirstOrDefault(item => item.Name == condition.Group);
            if (group.Items is null)
            {
                group = (condition.Group, []);
                groups.Add(group);
            }
            group.Items.Add(Phrase("ev.short." + condition.Key) + " " + RecordShow(condition.Key, was));
        }
        // Groups appear in the order they first received an item, joined with a full-width
        // semicolon, and items inside a group with an ideographic comma.
        return Phrase("ev.condText", checks, string.Join("；", groups.Select(group => group.Name + "依據" + (group.Items.Count == 0 ? Phrase("ev.consistent") : "為" + string.Join("、", group.Items)))));
    }

    public static IReadOnlyList<string> BoreKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An elliptical bore needs two axes, h.A and h.B, otherwise a single h.D; r.L and r.t
        // always follow, and r.rf only when RoundOn holds.
        IEnumerable<string> bore = IsEllipse(values) ? ["h.A", "h.B"] : ["h.D"];
        var keys = new List<string>(bore) { "r.L", "r.t" };
        if (RoundOn(values)) keys.Add("r.rf");
        return keys;
    }

    public static IReadOnlyList<string> PlaqueKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Plain style has no plaque fields, and ticket style appends TicketKeys after
        // PlaqueBaseKeys.
        return IsPlain(values) ? Array.Empty<string>() : IsTicket(values) ? [.. PlaqueBaseKeys, .. TicketKeys] : PlaqueBaseKeys;
    }

    public static IReadOnlyList<string> InnerKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var k = new List<string>();
        if (ArtOn(values)) k.AddRange(ArtTransformKeys);
        // HeightMode manual asks for a fixed t1.h; any other mode uses t1.hmin.
        if (NameOn(values)) k.AddRange(["t1.sp", "t1.dx", "t1.dy", HeightMode(values) == "manual" ? "t1.h" : "t1.hmin"]);
        if (BorderOn(values)) k.AddRange(["bd.w", "bd.i"]);
        // When Neg holds, k.d and k.rmin replace k.h.
        if (ContentOn(values)) k.AddRange(Neg(values) ? ["k.d", "k.rmin"] : ["k.h"]);
        return k;
    }

    public static IReadOnlyList<string> BodyKeys(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        [.. BoreKeys(values), .. PlaqueKeys(values)];

    public static IReadOnlyList<string> RefKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Without reference dimensions no nk key is active; an ell section then uses nk.A, nk.B
        // and nk.ang and any other section nk.D, coverage part adds nk.s0 and nk.s1, and a known
        // knot adds nk.kp, nk.kl and nk.kd.
        if (!RefDims(values, "nk")) return Array.Empty<string>();
        var dims = (Section(values) == "ell" ? ["nk.A", "nk.B", "nk.ang"] : new[] { "nk.D" }).ToList();
        dims.AddRange(NapkinCommonKeys);
        if (Coverage(values) == "part") dims.AddRange(["nk.s0", "nk.s1"]);
        if (Knot(values) == "known") dims.AddRange(["nk.kp", "nk.kl", "nk.kd"]);
        return dims;
    }

    public static IReadOnlyList<string> MvKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A manual target mode adds mv.zc to mv.g.
        return TargetMode(values) == "manual" ? ["mv.g", "mv.zc"] : ["mv.g"];
    }

    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        // Distinct keeps each key's first position, so body keys lead, then inner, reference and
        // view keys, with out.rot last unless it appeared earlier; the ReadOnlyCollection wrapper
        // prevents callers from casting the result back to a List and editing it.
        keys.AddRange(BodyKeys(values).Concat(InnerKeys(values)).Concat(RefKeys(values)).Concat(MvKeys(values)).Append("out.rot").Distinct(StringComparer.Ordinal));
        return new ReadOnlyCollection<string>(keys);
    }

    public static IReadOnlyList<string> AllKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // values is only null-checked; every numeric key is returned whether active or not, which
        // DormantErrors uses to find the inactive ones.
        return NapkinRingTemplateDefinition.NumberKeys;
    }

    public static List<(string key, string text)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var items = new List<(string key, string text)>();
        // Defaults to the active keys; keys without a field spec are ignored.
        foreach (var key in keys ?? ActiveKeys(values))
        {
            var spec = NapkinRingTemplateDefinition.Field(key);
            if (spec is null) continue;
            // Raw text for the key, when present, is parsed instead of the stored value, so an
            // edit that fails to parse is reported even if the stored number is fine.
            var rawText = raw is not null && raw.TryGetValue(key, out var text) ? text : null;
            double v = rawText is null ? N(values, key) : ParseNumber(rawText);
            // Reference nk fields are optional: a blank raw entry, or a non-finite stored value
            // when there is no raw entry, is skipped instead of being reported as required.
            if (key.StartsWith("nk.", StringComparison.Ordinal) && (rawText is not null ? IsBlank(rawText) : !double.IsFinite(v))) continue;
            if (!double.IsFinite(v)) items.Add((key, IsBlank(rawText) ? Phrase("field.required") : Phrase("field.format", rawText!)));
            else if (v < spec.Min - Eps || v > spec.Max + Eps) items.Add((key, Phrase("field.range", CookieCutterJson.FormatNumber(spec.Min), CookieCutterJson.FormatNumber(spec.Max), spec.Unit.Length > 0 ? " " + spec.Unit : "")));
        }
        return items;
    }

    /// <summary>
    /// Raw text wins whenever raw contains the key, even when it does not parse.
    /// </summary>
    public static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw) =>
        raw is not null && raw.TryGetValue(key, out var text) ? ParseNumber(text) : N(values, key);

    public static List<(string key, string text)> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Checks the numeric keys that the current choices leave inactive, so bad values held in
        // hidden fields can still be flagged.
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        return FieldErrors(values, AllKeys(values).Where(k => !active.Contains(k)), raw);
    }

    public static (string axis, string group) PlaceOf(string key)
    {
        // An explicit placement from the definition takes priority; the fallbacks below cover only
        // unplaced keys, and a null key becomes empty and lands in mold/status.
        if (NapkinRingTemplateDefinition.FieldPlace(key) is { } place) return place;
        key ??= "";
        foreach (var kind in NapkinRingTemplateDefinition.EvidenceKinds)
            if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("mold", kind);
        if (key.StartsWith("t1.", StringComparison.Ordinal) || key == "batch.src") return ("art", "name");
        if (key.StartsWith("nk.", StringComparison.Ordinal)) return ("mold", "ref");
        return key switch
        {
            "style" or "preset" => ("shape", "style"),
            "h.sh" => ("shape", "bore"),
            "r.fo" => ("mold", "ring"),
            "bd.on" or "k.pol" => ("mold", "relief"),
            "lay" => ("art", "lay"),
            "i.src" or "i.lib" or "i.svg" or "tr.use" or "i.on" or "i.items" or "tr.keep" or "tr" => ("art", "pat"),
            "mv.zm" => ("mold", "proc"),
            "out.pose" => ("mold", "out"),
            _ => ("mold", "status")
        };
    }

    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var b = new StringBuilder();
        // Every row, including the last, is followed by U+001F, so an empty row set yields an
        // empty string.
        foreach (var (name, text) in CanonicalRows(values, raw)) b.Append(name).Append('=').Append(text).Append('\u001f');
        return b.ToString();
    }

    private static IEnumerable<(string name, string text)> CanonicalRows(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw)
    {
        // Rows are emitted in ordinal key order with non-semantic keys skipped, so insertion order
        // and meta fields never affect the result.
        foreach (var (key, item) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            if (!NapkinRingTemplateDefinition.NonSemanticKeys.Contains(key))
            {
                // A finite raw parse replaces the stored value and is formatted through the same
                // number path, so equal raw and stored numbers give equal rows.
                if (raw is not null && raw.TryGetValue(key, out var text) && double.IsFinite(ParseNumber(text)))
                    yield return (key, ValueText(key, new TemplateNumberValue(ParseNumber(text))));
                else
                    yield return (key, ValueText(key, item));
            }
        // Unparsable raw text is appended after the value rows under a raw: prefix, so bundles
        // with equal stored values but different unparsed input still compare unequal; finite raw
        // entries for keys missing from values are not emitted.
        if (raw is not null)
            foreach (var (key, text) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                if (!double.IsFinite(ParseNumber(text))) yield return ("raw:" + key, text);
    }

    /// 登録束との照合：意味のある項目だけを比較し、メタ情報は比較対象に入れない。
    public static bool SameSemantics(IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b, IReadOnlyDictionary<string, string>? rawA = null, IReadOnlyDictionary<string, string>? rawB = null) => Canonical(a, rawA) == Canonical(b, rawB);

    /// 編集中の値だけから決まる入力署名。
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var b = new StringBuilder(values.Count * 16);
        foreach (var (key, item) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            if (!NapkinRingTemplateDefinition.NonSemanticKeys.Contains(key))
            {
                var text = ValueText(key, item);
                // Each entry holds the key, '=', a one-letter type tag, the text length, ':' and
                // the text; a number whose text is 2.5 under r.t becomes r.t=n3:2.5, and the tag
                // and length prefix keep a number apart from equal text and stop text containing
                // '=' or U+001F from blending into the next entry.
                b.Append(key).Append('=').Append(item is TemplateNumberValue ? 'n' : item is TemplateIntegerValue ? 'i' : item is TemplateEnumValue ? 'e' : item is TemplateBooleanValue ? 'b' : item is TemplateTextValue ? 't' : '?').Append(text.Length).Append(':').Append(text).Append('\u001f');
            }
        return b.ToString();
    }

    public static string BodyInputKey(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Starts from the shape selectors, then adds each active key whose dependency is geo.
        var parts = new List<string> { "style=" + Style(values), "h.sh=" + HoleShape(values), "r.fo=" + (RoundOn(values) ? "1" : "0") };
        foreach (var key in ActiveKeys(values).Where(k => NapkinRingTemplateDefinition.FieldDependency(k) == "geo"))
        {
            // Parsable raw text is normalized by RoundTrip, unparsable text is kept verbatim
            // behind EvidenceRawPrefix so it still differs from any number, and without raw the
            // stored number is used.
            var text = raw is not null && raw.TryGetValue(key, out var r) ? double.IsFinite(ParseNumber(r)) ? RoundTrip(ParseNumber(r)) : EvidenceRawPrefix + r : RoundTrip(N(values, key));
            parts.Add(key + "=" + text);
        }
        // Plaque settings count only for non-plain styles, and name details or art items only when
        // those features are on, so editing a disabled name or art list leaves the key unchanged.
        if (!IsPlain(values))
        {
            parts.Add("k.pol=" + Polarity(values));
            parts.Add("lay=" + Layout(values));
            parts.Add("bd.on=" + (BorderOn(values) ? "1" : "0"));
            parts.Add("t1=" + (NameOn(values) ? "1" : "0"));
            if (NameOn(values))
            {
                parts.Add("t1.s=" + NameText(values));
                parts.Add("t1.f=" + NameFont(values));
                parts.Add("t1.am=" + HeightMode(values));
            }
            parts.Add("i.on=" + (ArtOn(values) ? "1" : "0"));
            if (ArtOn(values))
            {
                parts.Add("i.items=" + CanonicalContent("i.items", T(values, "i.items")));
            }
        }
        // Unlike Canonical, no separator follows the last part.
        return string.Join('\u001f', parts);
    }

    public static NapkinRingChangeSet Changes(IReadOnlyDictionary<string, TemplateParameterValue> before, IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string>? rawBefore = null, IReadOnlyDictionary<string, string>? rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(before); ArgumentNullException.ThrowIfNull(after);
        var a = CanonicalRows(before, rawBefore).ToDictionary(r => r.name, r => r.text, StringComparer.Ordinal);
        var b = CanonicalRows(after, rawAfter).ToDictionary(r => r.name, r => r.text, StringComparer.Ordinal);
        // A name counts as changed when its text differs or it exists on one side only, since the
        // missing side reads as null; raw: prefixes are stripped so an unparsed edit is reported
        // under its field key, and a key changed both plain and raw appears once.
        var names = a.Keys.Union(b.Keys, StringComparer.Ordinal).Where(k => a.GetValueOrDefault(k) != b.GetValueOrDefault(k))
            .Select(k => k.StartsWith("raw:", StringComparison.Ordinal) ? k[4..] : k)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var deps = names.Select(ChangeDependency).ToHashSet(StringComparer.Ordinal);
        // The body flag compares geometry inputs only, so it can be false while names is
        // non-empty.
        var body = BodyInputKey(before, rawBefore) != BodyInputKey(after, rawAfter);
        return new NapkinRingChangeSet(names, deps, body);
    }

    /// <summary>
    /// Numeric fields use their declared dependency; other keys go through the prefix and name
    /// checks in order, and anything unmatched counts as geo.
    /// </summary>
    private static string ChangeDependency(string key) =>
        NapkinRingTemplateDefinition.IsNumber(key) ? NapkinRingTemplateDefinition.FieldDependency(key) :
        key.StartsWith("nk.", StringComparison.Ordinal) ? "ref" : key == "mv.zm" ? "view" : key == "out.pose" ? "out" :
        NapkinRingTemplateDefinition.EvidenceKinds.Any(k => key.StartsWith(k + ".", StringComparison.Ordinal)) ? "rec" : key is "tr" or "tr.use" or "tr.keep" ? "trace" : key == "preset" ? "meta" : "geo";

    /// <summary>
    /// Integers use the invariant culture so the text does not follow the current locale, booleans
    /// become 1 or 0, content text keys go through CanonicalContent, a null value renders as ? and
    /// any other type as its type name.
    /// </summary>
    private static string ValueText(string key, TemplateParameterValue value) => value switch
    {
        TemplateNumberValue n => RoundTrip(n.Value),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "1" : "0",
        TemplateTextValue t when NapkinRingTemplateDefinition.ContentKeys.Contains(key) => CanonicalContent(key, t.Value),
        TemplateTextValue t => t.Value,
        _ => value?.GetType().Name ?? "?"
    };
}
