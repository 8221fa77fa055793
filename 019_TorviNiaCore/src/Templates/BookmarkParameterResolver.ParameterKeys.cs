/*
 * Derives, validates and compares bookmark template parameter sets held as string-keyed value
 * dictionaries, where an optional raw map of typed text can override stored numbers. The key-list
 * methods choose which number fields are active from the current style, head shape and feature
 * toggles. FieldErrors checks those keys against their field specs, and DormantErrors checks the
 * remaining number keys. CanonicalRows feeds Canonical, SameSemantics and Changes, so equality and
 * change detection share one ordering and rendering, while InputKey and BodyInputKey build
 * narrower typed or geometry-only strings. The Record methods build payloads that set, clear or
 * describe per-kind evidence entries keyed as the kind plus a suffix.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class BookmarkParameterResolver
{
    /// <summary>
    /// Returns null when the evidence state is record, unverified or na, or when RecordLink yields
    /// no payload. Otherwise it adds a kind.prev entry saying why the link was redone. That reason
    /// is the state, the previous kind.lk text and RecordWhy's detail joined by '|', cut to its
    /// first 8000 characters, so a 9000-character reason is stored as 8000.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkRecordFacts facts,
        string kind, string info = "", IReadOnlyDictionary<string, string> raw = null,
        string official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var evidence = RecordState(values, facts, kind, raw, official);
        if (evidence.State is "record" or "unverified" or "na")
            return null;
        var payload = RecordLink(values, facts, kind, info, raw, official, summary);
        if (payload == null)
            return null;
        var why = evidence.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(evidence);
        payload[kind + ".prev"] = new TemplateTextValue(why.Length > 8000 ? why[..8000] : why);
        return payload;
    }

    /// <summary>
    /// Clears the link for one kind by setting its kind.st state to none; the returned payload
    /// holds only that key.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
        => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>
    /// Builds an overwrite payload for copies. The log, lost-result and batch-source texts are
    /// blanked, and for every evidence kind the state is set to none and each hidden suffix is
    /// blanked, so merging it over a copy's values clears those entries.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var copy = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var k in new[] { "id.log", "res.lost", "batch.src" })
            copy[k] = new TemplateTextValue("");
        foreach (var k in BookmarkTemplateDefinition.EvidenceKinds)
        {
            copy[k + ".st"] = new TemplateEnumValue("none");
            foreach (var suf in BookmarkTemplateDefinition.RecordHiddenSuffixes)
                copy[k + "." + suf] = new TemplateTextValue("");
        }
        return copy;
    }
    /// <summary>
    /// Describes the conditions recorded in the kind's snapshot as a count plus grouped short
    /// phrases, or returns the no-snapshot phrase when RecordSnapshot returns null.
    /// </summary>
    public static string RecordConditionText(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot == null)
            return Phrase("ev.noSnapshot");
        // Duplicate snapshot keys collapse to their last value, so a snapshot listing a.x=1 and
        // then a.x=2 is read as 2.
        var inputs = snapshot.GroupBy(s => s.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);
        var differences = 0;
        var groups = new List<(string Group, List<string> Items)>();
        foreach (var condition in BookmarkTemplateDefinition.RecordConditions
            .Where(c => c.In(kind)))
        {
            if (!inputs.TryGetValue(condition.Key, out var old))
                continue;
            // The count includes every applicable condition found in the snapshot, even those that
            // the next check leaves out of the listing.
            differences++;
            // Conditions that were not applied, keys owned by an evidence kind and .use toggles
            // are counted but not listed.
            if (old == EvidenceNotApplied
                || BookmarkTemplateDefinition.EvidenceKinds.Any(k => condition.Key.StartsWith(k + ".", StringComparison.Ordinal))
                || condition.Key.EndsWith(".use", StringComparison.Ordinal))
                continue;
            // Groups keep the order in which they are first met. FirstOrDefault yields a tuple
            // with null Items for a new group, and since Items is a shared list reference, adding
            // to it updates the entry already stored in groups.
            var existing = groups.FirstOrDefault(item => item.Group == condition.Group);
            if (existing.Items == null)
                groups.Add(existing = (condition.Group, []));
            existing.Items.Add(Phrase("ev.short." + condition.Key) + " " + RecordShow(condition.Key, old));
        }
        // Groups are joined with a full-width semicolon and the items inside a group with an
        // enumeration comma, so groups A with x and y and B with z render as A（x、y）；B（z）.
        return Phrase("ev.condText", differences,
            string.Join("；", groups.Select(g => g.Group + "（" + string.Join("、", g.Items) + "）")));
    }
    /// <summary>
    /// Lists the body number keys in effect: the common keys, then either the S01 set (b.W, b.rc
    /// unless End is round, and the hole keys when the hole is enabled) or the head set, whose
    /// extra keys depend on the head shape and the S03 check.
    /// </summary>
    public static IReadOnlyList<string> BodyKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>(CommonBodyKeys);
        if (IsS01(values))
        {
            keys.Add("b.W");
            if (End(values) != "round")
                keys.Add("b.rc");
            if (HoleEnabled(values))
                keys.AddRange(["hl.d", "hl.y"]);
            return keys;
        }

        keys.AddRange(HeadBodyKeys);
        var kind = Head(values);
        // Both rrect and ticket heads take q.rc; only ticket adds q.nt.
        if (kind is "rrect" or "ticket")
            keys.Add("q.rc");
        if (kind == "ticket")
            keys.Add("q.nt");
        if (IsS03(values))
            keys.AddRange(SlotKeys);

        return keys;
    }

    /// <summary>
    /// Collects inner-feature number keys, adding each group only when its feature is on. The name
    /// text takes either the single t1.h key or the t1.hmin and t1.hcap pair, depending on whether
    /// height mode is manual.
    /// </summary>
    public static IReadOnlyList<string> InnerKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();

        if (ArtOn(values))
            keys.AddRange(ArtTransformKeys);

        if (NameOn(values))
        {
            keys.AddRange(["t1.sp", "t1.dx", "t1.dy"]);
            if (HeightMode(values) == "manual")
                keys.Add("t1.h");
            else
                keys.AddRange(["t1.hmin", "t1.hcap"]);
        }

        // b.tz applies only to S01 bodies whose direction is top.
        if (IsS01(values) && Direction(values) == "top")
            keys.Add("b.tz");

        if (BorderOn(values))
            keys.AddRange(["bd.w", "bd.i"]);

        if (ContentOn(values))
        {
            // Negative content uses k.d and k.rmin in place of k.h.
            if (Neg(values))
                keys.AddRange(["k.d", "k.rmin"]);
            else
                keys.Add("k.h");
        }

        return keys;
    }

    /// <summary>
    /// Page keys count only when RefDims returns true for pg; otherwise no reference keys are
    /// active.
    /// </summary>
    public static IReadOnlyList<string> RefKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return RefDims(values, "pg") ? PageKeys : [];
    }

    /// <summary>
    /// Always yields the single mv.g key; values is only null-checked.
    /// </summary>
    public static IReadOnlyList<string> MvKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ["mv.g"];
    }

    /// <summary>
    /// Concatenates the four key groups plus out.rot. Distinct keeps the first occurrence, so the
    /// order follows body, inner, ref and mv, and a key listed twice appears once.
    /// </summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return [.. BodyKeys(values).Concat(InnerKeys(values)).Concat(RefKeys(values)).Concat(MvKeys(values)).Append("out.rot")
            .Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Returns every number key from the definition regardless of the current values, which is what
    /// lets DormantErrors find the inactive keys.
    /// </summary>
    public static IReadOnlyList<string> AllKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return BookmarkTemplateDefinition.NumberKeys;
    }

    /// <summary>
    /// Validates each given key, or the active keys when keys is null, against its field spec, and
    /// skips keys that have no spec. A raw entry for a key is parsed in preference to the stored
    /// number, so an out-of-range typed value is reported even when the stored value is in range.
    /// </summary>
    public static List<(string Key, string Message)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string> keys = null, IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        List<(string, string)> errors = [];
        foreach (var key in keys ?? ActiveKeys(values))
        {
            var spec = BookmarkTemplateDefinition.Field(key);
            if (spec is null)
                continue;
            string text = raw != null && raw.TryGetValue(key, out var value) ? value : null;
            var number = text is null ? N(values, key) : ParseNumber(text);
            // 页尺寸可未填（未知）；填了才校验为数
            if (key.StartsWith("pg.", StringComparison.Ordinal) && (text is not null ? IsBlank(text) : !double.IsFinite(number)))
                continue;
            // A non-finite number means the field is empty or unparsable. Blank text gives the
            // required message and other text gives the format message quoting it. The range test
            // allows Eps of slack, so with Min 1 and Max 10, a value exceeding 10 by less than Eps
            // passes.
            if (!double.IsFinite(number))
                errors.Add((key, IsBlank(text) ? Phrase("field.required") : Phrase("field.format", text)));
            else if (number < spec.Min - Eps || number > spec.Max + Eps)
                errors.Add((key, Phrase("field.range", CookieCutterJson.FormatNumber(spec.Min), CookieCutterJson.FormatNumber(spec.Max),
                    spec.Unit.Length > 0 ? " " + spec.Unit : "")));
        }

        return errors;
    }

    /// <summary>
    /// Reads a field the same way FieldErrors does: a raw entry, if present, wins even when its
    /// text does not parse to a finite number.
    /// </summary>
    public static double Value(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string> raw)
        => raw != null && raw.TryGetValue(key, out var text) ? ParseNumber(text) : N(values, key);
    /// <summary>
    /// Validates the number keys that ActiveKeys leaves out, so values hidden by the current
    /// choices are checked separately from the visible ones.
    /// </summary>
    public static List<(string Key, string Message)> DormantErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        var dormant = AllKeys(values).Where(k => !active.Contains(k));
        return FieldErrors(values, dormant, raw);
    }

    /// <summary>
    /// Maps a key to its kind and sub-place using the definition's FieldPlace, falling back to the
    /// local rules when that returns null. A null key is treated as empty and lands in mold/status.
    /// </summary>
    public static (string Kind, string Sub) PlaceOf(string key)
    {
        return BookmarkTemplateDefinition.FieldPlace(key) ?? Switch(key ?? "");
        (string Kind, string Sub) Switch(string k)
        {
            // Evidence-kind prefixes are tested first, so any key under one goes to mold, with the
            // kind as the sub-place.
            foreach (var prefix in BookmarkTemplateDefinition.EvidenceKinds)
                if (k.StartsWith(prefix + ".", StringComparison.Ordinal)) return ("mold", prefix);
            // t1.dir is matched before the general t1. prefix, so it lands in the layout place
            // rather than in name.
            if (k == "t1.dir") return ("art", "lay");
            if (k.StartsWith("t1.", StringComparison.Ordinal) || k == "batch.src") return ("art", "name");
            if (k.StartsWith("pg.", StringComparison.Ordinal)) return ("mold", "ref");
            return k switch
            {
                "style" or "preset" => ("shape", "style"), "b.end" => ("shape", "slip"),
                "q.sh" => ("shape", "plaque"), "hl.on" => ("mold", "hole"), "bd.on" or "k.pol" => ("mold", "relief"),
                "lay" => ("art", "lay"),
                "i.src" or "i.lib" or "i.svg" or "tr.use" or "i.on" or "i.items" or "tr.keep" or "tr" => ("art", "pat"),
                "out.pose" => ("mold", "out"), _ => ("mold", "status"),
            };
        }
    }
    /// <summary>
    /// Joins the CanonicalRows output as key=text entries, each followed by the 0x1F unit
    /// separator, so equal row sequences give equal strings.
    /// </summary>
    public static string Canonical(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        StringBuilder builder = new();
        foreach (var (key, text) in CanonicalRows(values, raw))
        {
            builder.Append(key).Append('=').Append(text).Append('\x1F');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Yields rows sorted by ordinal key, skipping non-semantic keys. A raw entry that parses to a
    /// finite number replaces the stored value and is rendered through the number branch of
    /// ValueText, whatever the stored type. A raw entry that does not parse is kept as an extra
    /// raw:key row after all value rows, so typing abc into b.W yields both the stored b.W row and
    /// raw:b.W=abc.
    /// </summary>
    private static IEnumerable<(string Key, string Text)> CanonicalRows(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw)
    {
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (BookmarkTemplateDefinition.NonSemanticKeys.Contains(key))
                continue;

            if (raw != null && raw.TryGetValue(key, out var text) && double.IsFinite(ParseNumber(text)))
                yield return (key, ValueText(key, new TemplateNumberValue(ParseNumber(text))));
            else
                yield return (key, ValueText(key, value));
        }

        if (raw is null)
            yield break;

        // Raw entries are sorted separately, and finite raw entries with no matching stored key
        // produce no row.
        foreach (var (key, value) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!double.IsFinite(ParseNumber(value)))
                yield return ("raw:" + key, value);
        }
    }


    /// <summary>
    /// Two sets match when their canonical strings are equal, so key order and non-semantic keys
    /// make no difference, and typed text counts as described for CanonicalRows.
    /// </summary>
    public static bool SameSemantics(
        IReadOnlyDictionary<string, TemplateParameterValue> a,
        IReadOnlyDictionary<string, TemplateParameterValue> b,
        IReadOnlyDictionary<string, string> rawA = null,
        IReadOnlyDictionary<string, string> rawB = null)
        => Canonical(a, rawA) == Canonical(b, rawB);

    /// <summary>
    /// Builds a typed key over stored values only, ignoring raw text. Each entry is the key, '=', a
    /// type letter, the text length, a colon, the text and then 0x1F, so a text value xy under key
    /// a gives a=t2:xy. The type letter keeps number, integer and text values with the same
    /// rendering distinct, and the length prefix stops separators inside text from merging entries.
    /// </summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        StringBuilder b = new(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (BookmarkTemplateDefinition.NonSemanticKeys.Contains(key)) continue;
            var t = ValueText(key, value);
            b.Append(key).Append('=').Append(value switch
            {
                TemplateNumberValue => 'n', TemplateIntegerValue => 'i', TemplateEnumValue => 'e',
                TemplateBooleanValue => 'b', TemplateTextValue => 't', _ => '?',
            }).Append(t.Length).Append(':').Append(t).Append('\x1F');
        }
        return b.ToString();
    }

    /// <summary>
    /// Builds a string from only the inputs that shape the body: the style with its S01 or head
    /// options, the active keys whose dependency is geo, and the content, name and art settings.
    /// Parts are joined by 0x1F with no trailing separator.
    /// </summary>
    public static string BodyInputKey(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);

        var parts = new List<string> { "style=" + Style(values) };
        if (IsS01(values))
        {
            parts.Add("b.end=" + End(values));
            parts.Add("hl.on=" + (HoleOn(values) ? "1" : "0"));
        }
        else
        {
            parts.Add("q.sh=" + Head(values));
        }
        foreach (var key in ActiveKeys(values).Where(k => BookmarkTemplateDefinition.FieldDependency(k) == "geo"))
        {
            // A typed finite number is used in its round-trip form. Unparsable typed text is kept
            // behind EvidenceRawPrefix, so an invalid entry still changes the key. Without raw
            // text, the stored number is used.
            var body = raw != null && raw.TryGetValue(key, out var typed)
                ? double.IsFinite(ParseNumber(typed)) ? RoundTrip(ParseNumber(typed)) : EvidenceRawPrefix + typed
                : RoundTrip(N(values, key));
            parts.Add(key + "=" + body);
        }
        if (ContentOn(values))
        {
            parts.Add("k.pol=" + Polarity(values));
            parts.Add("bd.on=" + (BorderOn(values) ? "1" : "0"));
        }
        var name = NameOn(values);
        var art = ArtOn(values);
        // Layout and direction are included only when the name or the art is on.
        if (name || art)
        {
            parts.Add("lay=" + Layout(values));
            parts.Add("dir=" + Direction(values));
        }
        parts.Add("t1=" + (name ? "1" : "0"));
        if (name)
        {
            parts.Add("t1.s=" + NameText(values));
            parts.Add("t1.f=" + NameFont(values));
            parts.Add("t1.am=" + HeightMode(values));
        }
        parts.Add("i.on=" + (art ? "1" : "0"));
        if (art) parts.Add("i.items=" + CanonicalContent("i.items", T(values, "i.items")));
        return string.Join('\x1F', parts);
    }

    /// <summary>
    /// Lists the keys whose canonical rows differ between before and after, treating a row missing
    /// on one side as a difference. raw:key rows are folded back to their key, so an invalid typed
    /// b.W and a changed stored b.W report b.W once. The list is sorted ordinally and returned with
    /// the set of dependency groups it touches and whether BodyInputKey differs.
    /// </summary>
    public static BookmarkChangeSet Changes(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, string> rawBefore = null,
        IReadOnlyDictionary<string, string> rawAfter = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var left = CanonicalRows(before, rawBefore).ToDictionary(r => r.Key, r => r.Text, StringComparer.Ordinal);
        var right = CanonicalRows(after, rawAfter).ToDictionary(r => r.Key, r => r.Text, StringComparer.Ordinal);
        var keys = left.Keys.Union(right.Keys, StringComparer.Ordinal)
            .Where(k => left.GetValueOrDefault(k) != right.GetValueOrDefault(k))
            .Select(k => k.StartsWith("raw:", StringComparison.Ordinal) ? k[4..] : k)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.Ordinal).ToList();
        var dependencies = keys.Select(ChangeDependency).ToHashSet(StringComparer.Ordinal);
        var bodyInputChanged = BodyInputKey(before, rawBefore) != BodyInputKey(after, rawAfter);
        return new BookmarkChangeSet(keys, dependencies, bodyInputChanged);
    }

    /// <summary>
    /// Number keys take their dependency from the field definition before any prefix rule applies.
    /// After that, page keys map to ref, out.pose to out, evidence-kind keys to rec, trace keys to
    /// trace, preset to meta and everything else to geo.
    /// </summary>
    private static string ChangeDependency(string key)
    {
        if (BookmarkTemplateDefinition.IsNumber(key)) return BookmarkTemplateDefinition.FieldDependency(key);
        if (key.StartsWith("pg.", StringComparison.Ordinal)) return "ref";
        if (key == "out.pose") return "out";
        if (BookmarkTemplateDefinition.EvidenceKinds.Any(k => key.StartsWith(k + ".", StringComparison.Ordinal))) return "rec";
        if (key is "tr" or "tr.use" or "tr.keep") return "trace";
        return key == "preset" ? "meta" : "geo";
    }

    /// <summary>
    /// Renders a value for canonical comparison: numbers in round-trip form, integers in invariant
    /// culture, booleans as 1 or 0 and content-key text in canonical form. An unknown type renders
    /// as its type name, and null as ?.
    /// </summary>
    private static string ValueText(string key, TemplateParameterValue value) => value switch
    {
        TemplateNumberValue n => RoundTrip(n.Value),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "1" : "0",
        TemplateTextValue s when BookmarkTemplateDefinition.ContentKeys.Contains(key)
            => CanonicalContent(key, s.Value),
        TemplateTextValue s => s.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>
    /// Classifies a saved signature as missing when absent, null when null, empty when zero-length
    /// and invalid when IsFingerprint rejects it; null is returned only for an accepted
    /// fingerprint.
    /// </summary>
    public static string SignatureKind(bool present, string saved)
    {
        if (!present) return "missing";
        if (saved is null) return "null";
        if (saved.Length == 0) return "empty";
        return IsFingerprint(saved) ? null : "invalid";
    }
}
