using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

/// <summary>
/// Resolves the active keys, field errors, layout places and state identity of cookie-cutter
/// template parameters. Stateless and pure: every method is a function of its inputs.
/// </summary>
public static partial class CookieCutterParameterResolver
{
    /// <summary>Summary text of the recorded conditions of an evidence kind: how many were
    /// recorded, and the applied ones listed by their group.</summary>
    public static string RecordConditionText(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) return Phrase("ev.noSnapshot");
        // When a key is recorded more than once, its last value wins.
        var dict = snapshot.GroupBy(f => f.Key, StringComparer.Ordinal).ToDictionary(
            g => g.Key, g => g.Last().Token, StringComparer.Ordinal);
        var supported = 0;
        var unapplied = new List<(string Group, List<string> Names)>();
        foreach (var c in CookieCutterTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            if (!dict.TryGetValue(c.Key, out var v)) continue;
            supported++;
            // Not-applied values, nested evidence-kind keys and ".use" switches count as supported
            // but are not listed among the applied ones.
            if (v == EvidenceNotApplied
                || CookieCutterTemplateDefinition.EvidenceKinds.Any(k => c.Key.StartsWith(k + "."))
                || c.Key.EndsWith(".use", StringComparison.Ordinal))
                continue;
            var row = unapplied.FirstOrDefault(u => u.Group == c.Group);
            // A default tuple has Names null, which marks a group not yet in the list.
            if (row.Names is null) { row = (c.Group, []); unapplied.Add(row); }
            row.Names.Add(Phrase("ev.short." + c.Key) + " " + RecordShow(c.Key, v));
        }
        // Groups keep the order in which each first appeared in RecordConditions.
        return Phrase("ev.condText", supported, string.Join("；", unapplied.Select(u =>
            u.Group + "：" + string.Join("、", u.Names))));
    }

    /// <summary>
    /// Shape keys of the current shape: the size keys (one side, side and ratio when locked, or
    /// width and height), the shape's own parameters, then the rotation; without a shape only
    /// the side and the rotation.
    /// </summary>
    public static IReadOnlyList<string> ShapeKeys(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var shape = ParamShapeOf(values);
        // With no shape only the side and the rotation are offered, whatever the lock state.
        if (shape is null) return ["o.L", "o.rot"];
        var list = new List<string>();
        if (shape.Rectangle)
        {
            if (shape.Square) list.Add("o.L");
            else if (Locked(values)) list.AddRange(["o.L", "o.k"]);
            else list.AddRange(["o.W", "o.H"]);
        }
        else list.Add("o.L");
        foreach (var (parameter, _) in shape.Defaults)
        {
            // On a rectangle the ratio is governed by the lock, so the shape's own "k" default is
            // not added again.
            if (parameter == "k" && shape.Rectangle) continue;
            list.Add("o." + parameter);
        }
        list.Add("o.rot");
        // Distinct removes keys the shape lists again, such as "o.L", and keeps their first
        // position.
        return [.. list.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Inner art keys, present once S-02 holds; the text keys are added while text is on.
    /// </summary>
    public static IReadOnlyList<string> InnerKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsS02(values)) return [];
        var list = new List<string> { "i.dx", "i.dy", "i.sc", "i.rot", "k.w", "k.d", "k.m" };
        if (TextOn(values)) list.AddRange(["t.h", "t.x", "t.y", "t.rot"]);
        return list;
    }

    /// <summary>
    /// Stamp structure keys, present once S-02 holds.
    /// </summary>
    public static IReadOnlyList<string> StampKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!IsS02(values)) return [];
        return StampStructureKeys;
    }

    /// <summary>
    /// Mold-reference keys: the material dimensions, the material B once S-02 holds and B is
    /// not automatic, the support dimensions and the obstacle keys, each family present when
    /// its reference dimensions apply.
    /// </summary>
    public static IReadOnlyList<string> RefKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var list = new List<string>();
        if (RefDims(values, "m")) list.AddRange(["m.D", "m.eD"]);
        if (IsS02(values) && !AutoB(values)) list.Add("m.B");
        if (RefDims(values, "sp")) list.AddRange(["sp.z", "sp.ez"]);
        if (RefDims(values, "ob")) list.AddRange(ObstacleKeys);
        return list;
    }

    /// <summary>
    /// The distinct union of every parameter active under the current state: shape, cutter,
    /// inner, stamp and mold-reference keys, and the always-on keys.
    /// </summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return [.. ShapeKeys(values).Concat(CutterKeys).Concat(InnerKeys(values)).Concat(StampKeys(values))
            .Concat(RefKeys(values)).Concat(AlwaysKeys).Distinct(StringComparer.Ordinal)];
    }

    /// <summary>Current effective value of each shape parameter: the filled value, else the
    /// shape's default (0.75 for the locked ratio).</summary>
    public static IReadOnlyDictionary<string, double> ShapeParameters(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var d = new Dictionary<string, double>(StringComparer.Ordinal);
        var shape = ParamShapeOf(values);
        if (shape is null) return d;
        foreach (var kvp in shape.Defaults)
        {
            d[kvp.Item1] = Filled(values, "o." + kvp.Item1) ? N(values, "o." + kvp.Item1) : kvp.Item2;
        }
        if (shape.Rectangle && Locked(values) && !shape.Square)
            d["k"] = Filled(values, "o.k") ? N(values, "o.k") : 0.75;
        return d;
    }

    /// <summary>
    /// E2: format, integer and range prompts for the given keys (default: ActiveKeys), raw
    /// inputs included so that a typed "abc" says it is not a number instead of reporting
    /// "required". A shape parameter prompts only once it has a value (filled or typed); an
    /// optional field prompts only when it is not blank.
    /// </summary>
    public static List<(string Key, string Text)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string>? keys = null,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var list = (keys ?? ActiveKeys(values)).ToList();
        var errors = new List<(string Key, string Text)>();
        foreach (var key in list)
        {
            var spec = CookieCutterTemplateDefinition.Field(key);
            if (spec is null || !CookieCutterTemplateDefinition.IsNumber(key)) continue;
            var rawText = raw is not null && raw.TryGetValue(key, out var input) ? input : null;
            if (CookieCutterTemplateDefinition.IsShapeParameter(key))
            {
                // A shape parameter with neither a confirmed nor a typed value stays quiet instead
                // of reporting required.
                if (!Filled(values, key) && rawText is null) continue;
            }
            else if (CookieCutterTemplateDefinition.IsOptional(key)
                     && (rawText is not null ? Blank(rawText) : !Filled(values, key)))
            {
                continue;
            }
            // Typed text wins over the confirmed value, so an unparsable entry reports its format
            // even when an older valid value exists.
            var v = rawText is null ? N(values, key) : ParseNumber(rawText);
            if (!double.IsFinite(v))
            {
                // A value that is not finite reports required when the text is blank, and a format
                // error otherwise.
                errors.Add((key, Blank(rawText) ? Phrase("field.required")
                                                : Phrase("field.format", rawText)));
            }
            else if (spec.IsInteger && Math.Abs(v - Math.Round(v)) > Eps)
            {
                errors.Add((key, Phrase("field.integer", rawText ?? CookieCutterJson.FormatNumber(v))));
            }
            else if (v < spec.Min - Eps || v > spec.Max + Eps)
            {
                errors.Add((key, Phrase("field.range",
                    CookieCutterJson.FormatNumber(spec.Min), CookieCutterJson.FormatNumber(spec.Max),
                    spec.Unit.Length > 0 ? " " + spec.Unit : "")));
            }
        }
        // E2: the cross-field bound, prompted only when neither involved field already has
        // its own prompt.
        if (list.Contains("c.te") && errors.All(e => e.Key is not ("c.te" or "c.tw")))
        {
            var te = Value(values, "c.te", raw);
            var tw = Value(values, "c.tw", raw);
            if (te > tw + Eps) errors.Add(("c.te", Phrase("field.teGtTw", R(te, 3), R(tw, 3))));
        }
        return errors;
    }

    /// <summary>Numeric current value of a field: the typed text when present, else the
    /// confirmed value.</summary>
    private static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string>? raw)
        => raw is not null && raw.TryGetValue(key, out var input) ? ParseNumber(input) : N(values, key);

    /// <summary>E2: errors of the numeric keys that are not active and are not shape
    /// parameters.</summary>
    public static List<(string Key, string Text)> DormantErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        // Inactive shape parameters are left out; only the other inactive numeric keys are
        // checked.
        return FieldErrors(values, CookieCutterTemplateDefinition.NumberKeys
            .Where(k => !active.Contains(k) && !CookieCutterTemplateDefinition.IsShapeParameter(k)), raw);
    }

    /// <summary>Where a key belongs: region (shape/art/mold) and group.</summary>
    public static (string Region, string Group) PlaceOf(string key)
    {
        // A place defined by the field itself takes precedence over the fallbacks by key family
        // below.
        var fieldPlace = CookieCutterTemplateDefinition.FieldPlace(key);
        if (fieldPlace is not null) return fieldPlace.Value;
        key = CookieCutterTemplateDefinition.BaseOf(key ?? "");
        foreach (var kind in CookieCutterTemplateDefinition.EvidenceKinds)
            if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("mold", kind);
        return key switch
        {
            "preset" => ("shape", "preset"),
            "mt" => ("shape", "struct"),
            "o.draw" or "o.src" or "o.lib" or "o.svg" => ("shape", "src"),
            "o.lock" => ("shape", "size"),
            "i.src" or "i.svg" or "i.set" or "i.items" => ("art", "src"),
            "t.s" or "t.f" => ("art", "text"),
            "tr.use" or "tr" or "tr.keep" => ("art", "trace"),
            "m.src" or "m.use" or "m.Bauto" => ("mold", "mat"),
            "sp.use" or "sp.src" => ("mold", "sup"),
            "ob.use" or "ob.src" or "hd.use" => ("mold", "obs"),
            "out.cpose" or "out.spose" => ("mold", "out"),
            _ => ("mold", "status"),
        };
    }

    // ----- S-04: state identity -----

    /// <summary>
    /// Canonical text of the parameters: key/value pairs sorted by key, without id.log and
    /// res.lost, followed by the typed <paramref name="raw"/> inputs sorted by key. No time:
    /// this is a pure function of its inputs.
    /// </summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder();
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // id.log and res.lost are left out, so a change to them alone leaves the canonical
            // text the same.
            if (key is "id.log" or "res.lost") continue;
            // The unit separator U+001F ends each pair, so a key with an empty value is still set
            // off from the next pair.
            sb.Append(key).Append('=').Append(ValueText(key, value)).Append('\u001F');
        }
        if (raw is not null)
        {
            // Raw inputs carry a "raw:" prefix, so a typed text never collides with a confirmed
            // value under the same key.
            foreach (var (key, text) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
                sb.Append("raw:").Append(key).Append('=').Append(text).Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>Key of the parameter inputs: every pair sorted by key, with a type tag and the
    /// length-prefixed value text.</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var text = ValueText(key, value);
            // The type tag and the length prefix keep values of different types, or texts that
            // contain '=' or U+001F, from producing the same key. For example the text "1" gives
            // "t1:1" while true gives "b1:1".
            sb.Append(key).Append('=')
              .Append(value switch
              {
                  TemplateNumberValue => 'n',
                  TemplateIntegerValue => 'i',
                  TemplateEnumValue => 'e',
                  TemplateBooleanValue => 'b',
                  TemplateTextValue => 't',
                  _ => '?',
              })
              .Append(text.Length).Append(':').Append(text).Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Numbers are written in round-trip form and integers in the invariant culture, so the text
    /// does not depend on the machine's culture.
    /// </summary>
    private static string ValueText(string key, TemplateParameterValue value) => value switch
    {
        TemplateNumberValue number => RoundTrip(number.Value),
        TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue enumeration => enumeration.Value,
        TemplateBooleanValue boolean => boolean.Value ? "1" : "0",
        TemplateTextValue text when CookieCutterTemplateDefinition.ContentKeys.Contains(key)
            => CanonicalContent(key, text.Value),
        TemplateTextValue text => text.Value,
        _ => value?.GetType().Name ?? "?",
    };

    /// <summary>
    /// E5 entry decision: a known rule with valid structure and a complete saved fingerprint
    /// dictionary that the rule reproduces → normal; the same reproduction under an older rule
    /// → pending; anything unknown, incomplete or contradicted → unknown; invalid structure →
    /// invalid. <paramref name="rebuild"/> reproduces the structure fingerprints under a rule.
    /// </summary>
    public static CookieCutterIdentityState IdentityDecide(int rule, bool structureValid,
        IReadOnlyDictionary<string, string> saved, Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule is checked before structure validity, so an invalid structure under an
        // unknown rule still reports "unknown", flagged invalid, and skips the rebuild.
        if (!CookieCutterGeometryRules.IsKnown(rule))
            return new("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule",
                !structureValid, saved, null, structureValid ? rebuild(CookieCutterGeometryRules.Current) : null);
        if (!structureValid)
            return new("invalid", rule, "id.why.invalid", true, saved, null, null);
        // An empty saved dictionary, or any value that is not 64 hex digits, means there is
        // nothing trustworthy to compare, so the state is unknown without trying the saved rule.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new("unknown", rule, "id.why.savedMissing", false, saved, null,
                rebuild(CookieCutterGeometryRules.Current));
        var rebuilt = rebuild(rule);
        // The current-rule fingerprints are rebuilt only when the saved rule is older; under the
        // current rule the same dictionary serves both slots.
        var current = rule == CookieCutterGeometryRules.Current ? rebuilt : rebuild(CookieCutterGeometryRules.Current);
        // A saved key that the rebuild lacks or reproduces differently, or a rebuilt key that was
        // never saved, counts as a mismatch, so the two dictionaries must match exactly in both
        // directions.
        if (rebuilt is null || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) is not { } v || v != p.Value)
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new("unknown", rule, "id.why.mismatch", false, saved, rebuilt, current);
        if (rule != CookieCutterGeometryRules.Current)
            return new("pending", rule, "id.why.pending", false, saved, rebuilt, current);
        return new("normal", rule, "", false, saved, rebuilt, current);
    }

    /// <summary>
    /// A fingerprint is exactly 64 hex digits, upper or lower case, which is the length of a
    /// SHA-256 digest in hex.
    /// </summary>
    public static bool IsFingerprint(string value) =>
        value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    // ----- S-04: versioning -----

    /// <summary>
    /// Versions after a saving confirm. Instance: +1 on a parameter change or a confirmed
    /// migration. Member: +1 when its behaviour changed, or when its structure changed under a
    /// confirmed migration (then flagged as a structure-only bump); a member with no saved
    /// version gets 1.
    /// </summary>
    public static CookieCutterVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed,
        IReadOnlyDictionary<string, (int? Version, bool BehaviorChanged, bool StructureChanged)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var rows = new Dictionary<string, (int Version, int Next, bool StructureOnly)>(StringComparer.Ordinal);
        foreach (var (key, (saved, behaviorChanged, structureChanged)) in members)
        {
            // A structure change alone bumps a member only under a confirmed migration. For
            // example saved 3 with only structure changed and migration confirmed gives next 4,
            // flagged structure-only.
            var bump = behaviorChanged || (migrationConfirmed && structureChanged);
            // A member with no saved version is recorded as version 0 going to 1, whatever its
            // change flags.
            rows[key] = saved is not null
                ? (saved.Value, bump ? saved.Value + 1 : saved.Value, bump && !behaviorChanged)
                : (0, 1, false);
        }
        // This flag needs a confirmed migration, at least one member, and every member with a
        // saved version and no behaviour change; with no members it is false.
        var allPresent = migrationConfirmed && members.Count > 0
                         && members.Values.All(m => m.Version is not null && !m.BehaviorChanged);
        // The instance goes up by at most 1, even when parameters changed and a migration was
        // confirmed together.
        return new(instance, instance + (parametersChanged || migrationConfirmed ? 1 : 0),
            rows, allPresent);
    }

    // ----- S-04: migration token -----

    /// <summary>
    /// A short token of the confirmation state: the draft parameters ("edit"), or "confirm";
    /// plus the saved fingerprints, the rule, the instance and the member versions, hashed
    /// with SHA-256 and cut to 32 hex digits.
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved, int rule, int instance,
        IReadOnlyDictionary<string, int>? memberVersions = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        var members = memberVersions is null ? ""
            : string.Join(",", memberVersions.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
        // The hash input joins the draft or "confirm", the saved fingerprints, the rule, the
        // instance and the member versions with '|', so a change in any part changes the token.
        // The 64 lower-case hex digits of SHA-256 are cut to the first 32.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value)) + "|"
            + rule.ToString(CultureInfo.InvariantCulture) + "|"
            + instance.ToString(CultureInfo.InvariantCulture) + "|" + members)))[..32];
    }
}
