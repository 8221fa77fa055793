/*
 * Resolves the flat parameter dictionary of a pattern coaster template into typed readings, field
 * lists, validation errors, merged edits and identity strings. It holds no state of its own; every
 * method reads the dictionary it is given, and Apply and ApplyLinked return a new copy instead of
 * changing the input. Enum selectors read through Pick feed PatKeys, ActiveKeys and VisibleKeys,
 * which decide which fields matter. FieldErrors and DormantErrors then validate those fields
 * against ranges from PatternCoasterTemplateDefinition. Canonical, InputKey and NumberToken turn
 * values into stable strings, and their outputs depend on the key ordering and type formatting
 * they apply.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public static partial class PatternCoasterParameterResolver
{
    /// <summary>
    /// Tolerance for the integer and range checks in FieldErrors, so that float noise such as
    /// 2.9999999999 passes as the integer 3 or sits on a bound.
    /// </summary>
    private const double Eps = 1e-9;
    /// <summary>
    /// Tokens that NumberToken writes in place of a number: #unk marks an optional figure that was
    /// left blank, and #raw: marks typed text that is kept as entered.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const int SvgParserVersion = 1;
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>
    /// These strict readers cast directly, so a missing key throws KeyNotFoundException and a value
    /// of the wrong type throws InvalidCastException. Only N accepts two value types, reading both
    /// number and integer values as a double.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    {
        TemplateNumberValue value => value.Value,
        TemplateIntegerValue value => value.Value,
        _ => throw new InvalidCastException(id),
    };
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;
    // Optional source-backed figures: a blank dimension/load means no raw
    // file or metadata supplied it, not that it measures 0 mm. Filled/Known
    // is the rule every consumer must use; Optional is the typed reader built on it.
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
    {
        // Non-optional keys always count as filled. An optional key is filled only when its
        // companion boolean under SetId(key) exists, is a boolean and is true; a missing companion
        // means blank.
        if (!PatternCoasterTemplateDefinition.IsOptional(key)) return true;
        var set = values.GetValueOrDefault(PatternCoasterTemplateDefinition.SetId(key)) as TemplateBooleanValue;
        return set is not null && set.Value;
    }
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && values.ContainsKey(key) && double.IsFinite(N(values, key));
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Known(values, key) ? N(values, key) : null;
    /// <summary>
    /// Returns the fallback when the id is missing, holds a value that is not an enum, or holds a
    /// choice outside the allowed list, so the selectors below only ever return an allowed value or
    /// their default.
    /// </summary>
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, IReadOnlyList<string> allowed, string fallback) =>
        values.TryGetValue(id, out var value) && value is TemplateEnumValue enumValue && allowed.Contains(enumValue.Value) ? enumValue.Value : fallback;
    public static string Shape(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "sh", PatternCoasterTemplateDefinition.Shapes, "circle");
    public static string Section(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "sec", PatternCoasterTemplateDefinition.Sections, "flat");
    public static string Mode(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pt.mode", PatternCoasterTemplateDefinition.PatternModes, "none");
    public static string Position(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pt.pos", PatternCoasterTemplateDefinition.PatternPositions, "inner");
    public static string PatternSource(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pt.src", PatternCoasterTemplateDefinition.PatternSourceIds, "waves");
    public static bool HasPattern(IReadOnlyDictionary<string, TemplateParameterValue> values) => Mode(values) != "none";
    public static bool Border(IReadOnlyDictionary<string, TemplateParameterValue> values) => HasPattern(values) && Position(values) == "border";
    public static bool DotsMid(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "dt.path", PatternCoasterTemplateDefinition.DotPaths, "circle") == "mid" && Position(values) == "border";
    /// <summary>
    /// Only "demo" and "meas" count as known. This means the "unrec" fallback of CupSource and
    /// LoadSource leaves CupDims false and hides the cup dimension keys in ActiveKeys.
    /// </summary>
    public static bool SourceKnown(string source) => source is "demo" or "meas";
    public static bool CupOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => values.TryGetValue("cu.use", out var value) && value is TemplateBooleanValue cup && cup.Value;
    public static bool CupDims(IReadOnlyDictionary<string, TemplateParameterValue> values) => CupOn(values) && SourceKnown(CupSource(values));
    public static string CupSource(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "cu.src", PatternCoasterTemplateDefinition.Sources, "unrec");
    public static string LoadSource(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "q.src", PatternCoasterTemplateDefinition.Sources, "unrec");
    public static string CupKind(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "cu.kind", PatternCoasterTemplateDefinition.CupKinds, "ring");
    public static string Cavity(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "cu.cav", PatternCoasterTemplateDefinition.Cavities, "known");

    /// <summary>
    /// Returns NaN instead of throwing for null, blank, malformed or overflowing input, so callers
    /// test the result with double.IsFinite.
    /// </summary>
    public static double ParseNumber(string? raw)
    {
        if (raw is null) return double.NaN;
        // Maps the full-width comma to a decimal point and two dash variants to ASCII minus, so "
        // 1，5 " becomes "1.5" and then 1.5. The regex then rejects "+1", "5.", "1,5", "Infinity"
        // and thousands separators.
        string s = raw.Trim().Replace('，', '.').Replace('−', '-').Replace('–', '-');
        if (s.Length == 0 ||
            !Regex.IsMatch(s, @"^-?(\d+(\.\d+)?|\.\d+)([eE][-+]?\d+)?$"))
            return double.NaN; // strict: never whatever Double.TryParse accepts
        // Text like "1e400" matches the pattern but parses to infinity, which the IsFinite check
        // turns into NaN.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : double.NaN;
    }
    /// <summary>
    /// Rounds half away from zero and trims trailing zeros through '#' placeholders: R(2.5, 0)
    /// gives "3" and R(1.2) gives "1.2". Non-finite values print as "—". A tiny negative such as
    /// -0.001 rounds to negative zero and would print "-0", so that text is replaced with "0".
    /// </summary>
    public static string R(double value, int digits = 2) =>
        !double.IsFinite(value) ? "—" : (digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture)) is { } text && text != "-0" ? text : "0";
    /// <summary>
    /// Formats a gap at finer precision as it gets smaller: a null or non-finite gap gives "—",
    /// anything under 1e-12 in size gives "0", under 1e-4 uses 7 decimals (0.00005 gives "0.00005")
    /// and larger values use 4 decimals.
    /// </summary>
    public static string G(double? gap) => gap is not { } m || !double.IsFinite(m) ? "—" : Math.Abs(m) < 1e-12 ? "0" : Math.Abs(m) < 1e-4 ? R(m, 7) : R(m, 4);
    /// <summary>
    /// Prints one value when the bounds match within 1e-12 or the upper bound is null, and
    /// otherwise prints an interval: GI(1, 2) gives "[1, 2]", GI(1, 1) gives "1" and a null lower
    /// bound gives "—".
    /// </summary>
    public static string GI(double? lo, double? hi) => lo is not { } a ? "—" : hi is not { } b ? G(a) : Math.Abs(b - a) <= 1e-12 ? G(a) : "[" + G(a) + ", " + G(b) + "]";
    public static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v)));
    /// <summary>
    /// Rounds to 9 decimals to strip float noise, and passes NaN and infinities through unchanged.
    /// </summary>
    public static double Dec(double v) => double.IsFinite(v) ? Math.Round(v, 9, MidpointRounding.AwayFromZero) : v;
    public static string Label(string id) => PatternCoasterTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Builds the pattern's numeric keys in a fixed order: position, then depth ("pt.e" for engrave
    /// and "pt.h" otherwise), then the keys of the chosen source. It returns an empty list when the
    /// mode is "none".
    /// </summary>
    public static IReadOnlyList<string> PatKeys(IReadOnlyDictionary<string, TemplateParameterValue> values, bool svgUnitKnown = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        string mode = Mode(values);
        if (mode == "none") return [];
        var keys = new List<string> { "pt.x", "pt.y", mode == "engrave" ? "pt.e" : "pt.h" };
        string source = PatternSource(values);
        if (source == "waves")
        {
            // wv.n only counts here when stored as a TemplateNumberValue. It is rounded away from
            // zero, so 1.4 drops wv.p while 1.5 rounds to 2 and keeps it.
            keys.AddRange(["wv.n", "wv.r0", "wv.w"]);
            // Band pitch parameterizes only a repeating row; one band is the center circle and carries no pitch.
            if (!(values.TryGetValue("wv.n", out var n) && n is TemplateNumberValue count && Math.Round(count.Value, MidpointRounding.AwayFromZero) == 1)) keys.Add("wv.p");
        }
        else if (source == "dots")
        {
            keys.AddRange(["dt.n", "dt.rd"]);
            // dt.rc is left out when DotsMid holds, which requires both a "mid" dot path and the
            // border position.
            if (!DotsMid(values)) keys.Add("dt.rc");
            keys.Add("dt.a0");
        }
        else
        {
            // Any source other than waves or dots takes pt.rot. It also takes pt.s unless all
            // three conditions hold: the source is svg, the unit is "file" and the caller passes
            // svgUnitKnown.
            keys.Add("pt.rot");
            // An svg source whose resolved unit is file does not read pt.s.
            if (!(source == "svg" && Pick(values, "pt.unit", PatternCoasterTemplateDefinition.SvgUnits, "fit") == "file" && svgUnitKnown)) keys.Add("pt.s");
        }
        return keys;
    }

    /// <summary>
    /// Lists the numeric fields that currently feed the result, in order: body size by shape,
    /// thickness, groove height, pattern keys, cup keys and finally out.rot. FieldErrors uses this
    /// list as its default.
    /// </summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values, bool svgUnitKnown = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        if (Shape(values) == "rrect") keys.AddRange(["b.W", "b.L", "b.Ro"]); else keys.Add("b.D");
        keys.AddRange(["b.T", "b.bw"]);
        if (Section(values) == "groove") keys.Add("b.H");
        keys.AddRange(PatKeys(values, svgUnitKnown));
        if (CupOn(values))
        {
            keys.AddRange(["cu.Hr", "cu.x", "cu.y", "cu.rot", "cu.dz", "cu.ex", "cu.ey", "cu.erot", "mv.lift"]);
            if (SourceKnown(CupSource(values)))
            {
                // When cu.kind is unset or invalid the kind falls back to "ring", which takes the
                // outer diameter keys. The inner diameter and depth keys are added only when the
                // cavity is not "unk".
                string kind = CupKind(values);
                if (kind == "disc") keys.AddRange(["cu.Dd", "cu.eDd"]);
                else if (kind == "rrect") keys.AddRange(["cu.w", "cu.l", "cu.rc", "cu.ew", "cu.el", "cu.erc"]);
                else { keys.AddRange(["cu.Do", "cu.eDo"]); if (Cavity(values) != "unk") keys.AddRange(["cu.Di", "cu.d", "cu.eDi", "cu.ed"]); }
            }
            // Load position keys appear only for a measured load and only while the cup is on,
            // because this check sits inside the CupOn block.
            if (LoadSource(values) == "meas") keys.AddRange(["q.x", "q.y", "q.e"]);
        }
        keys.Add("out.rot");
        // Distinct keeps the first occurrence of each key, so the order built above is preserved.
        return [.. keys.Distinct()];
    }

    /// <summary>
    /// Checks each numeric key that is present, in the given order, and reports at most one error
    /// per key. A raw entry always produces an error, "required" when blank and "format" otherwise,
    /// because raw is expected to hold text that failed to parse. Only values that pass that check
    /// get the integer and range checks.
    /// </summary>
    public static List<(string Key, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string>? keys = null, IReadOnlyDictionary<string, string>? raw = null, bool svgUnitKnown = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new List<(string Key, string Message)>();
        foreach (string key in keys ?? ActiveKeys(values, svgUnitKnown))
        {
            if (!PatternCoasterTemplateDefinition.IsNumber(key) || !values.ContainsKey(key)) continue;
            string? text = raw is not null && raw.TryGetValue(key, out string? typed) ? typed : null;
            if (!Filled(values, key) && (text is null || text.Trim().Length == 0)) continue; // optional & blank: absent, not an error
            double value = N(values, key);
            // A raw entry is reported even when the stored number is finite. A missing raw entry
            // with a non-finite value reports "required", since the text passed to the check is
            // null.
            if (text is not null || !double.IsFinite(value))
            {
                errors.Add((key, text is null || text.Trim().Length == 0 ? Phrase("field.required") : Phrase("field.format", text)));
                continue;
            }
            var (min, max) = PatternCoasterTemplateDefinition.FieldRange(key);
            // The integer check runs first and suppresses the range check for that key. For a 0 to
            // 10 range, the value 10.0000000005 passes through the Eps tolerance while 10.01
            // reports the range.
            if (PatternCoasterTemplateDefinition.IsInteger(key) && Math.Abs(value - Math.Round(value)) > Eps)
                errors.Add((key, Phrase("field.integer", R(value, 6))));
            else if (value < min - Eps || value > max + Eps)
                errors.Add((key, Phrase("field.range", R(min, 3), R(max, 3), PatternCoasterTemplateDefinition.FieldUnit(key))));
        }
        return errors;
    }

    /// <summary>
    /// Validates numeric keys that are not active, without the svgUnitKnown flag because the keys
    /// are given explicitly. It returns only the keys, so callers can flag hidden fields holding
    /// bad input without showing their messages.
    /// </summary>
    public static IReadOnlyList<string> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null, bool svgUnitKnown = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        var active = ActiveKeys(values, svgUnitKnown).ToHashSet(StringComparer.Ordinal);
        return [.. FieldErrors(values, PatternCoasterTemplateDefinition.NumberKeys.Where(key => !active.Contains(key)), raw).Select(error => error.Key)];
    }

    /// <summary>
    /// Merges the changes first and then, for a locked rounded rectangle, mirrors a single changed
    /// side. For example, changing only b.W to 80 also sets b.L to 80. When both sides change in
    /// one call, both keep their new values.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> ApplyLinked(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var updates = Apply(values, changes);
        // Both the lock and the shape are read after the merge, so a change that turns on the lock
        // or switches to "rrect" takes effect in the same call.
        if (updates.GetValueOrDefault("b.lock") is not TemplateBooleanValue { Value: true } || Shape(updates) != "rrect") return updates;
        bool widthChanged = changes.ContainsKey("b.W"), lengthChanged = changes.ContainsKey("b.L");
        if (widthChanged && !lengthChanged) updates["b.L"] = updates["b.W"];
        else if (lengthChanged && !widthChanged) updates["b.W"] = updates["b.L"];
        return updates;
    }

    /// <summary>
    /// Unlike ActiveKeys, this includes the enum, boolean and text fields. It shows the cup fields
    /// whether or not cu.use is set and always lists wv.p, so a field can be visible yet not
    /// active.
    /// </summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new HashSet<string>(StringComparer.Ordinal)
        { "sh","sec","b.T","b.bw","pt.mode","out.pose","out.rot","cu.show","cu.use","cu.src","cu.kind","cu.Hr","cu.x",
          "cu.y","cu.rot","cu.dz","cu.ex","cu.ey","cu.erot","q.src","mv.lift" };
        if (Shape(values) == "rrect") keys.UnionWith(["b.lock", "b.W", "b.L", "b.Ro"]); else keys.Add("b.D");
        if (Section(values) == "groove") keys.Add("b.H");
        string mode = Mode(values);
        if (mode != "none")
        {
            keys.UnionWith(["pt.pos", "pt.src", "pt.x", "pt.y", mode == "engrave" ? "pt.e" : "pt.h"]);
            string source = PatternSource(values);
            if (source == "waves") keys.UnionWith(["wv.n", "wv.r0", "wv.w", "wv.p"]);
            else if (source == "dots")
            {
                keys.UnionWith(["dt.path", "dt.n", "dt.rd", "dt.a0"]);
                if (!DotsMid(values)) keys.Add("dt.rc");
            }
            else keys.UnionWith(["pt.rot", "pt.s"]);
            if (source == "svg") keys.UnionWith(["pt.unit", "pt.res"]);
        }
        string kind = CupKind(values);
        if (kind == "disc") keys.UnionWith(["cu.Dd", "cu.eDd"]);
        else if (kind == "rrect") keys.UnionWith(["cu.w", "cu.l", "cu.rc", "cu.ew", "cu.el", "cu.erc"]);
        else { keys.UnionWith(["cu.cav", "cu.Do", "cu.eDo"]); if (Cavity(values) != "unk") keys.UnionWith(["cu.Di", "cu.d", "cu.eDi", "cu.ed"]); }
        if (LoadSource(values) == "meas") keys.UnionWith(["q.x", "q.y", "q.e"]);
        keys.Add("ck.note");
        keys.UnionWith(["pr.mat", "pr.dev", "pr.proc", "pr.obs"]);
        keys.UnionWith(["as.mat", "as.dev", "as.proc", "as.cup", "as.how", "as.obs", "as.lim"]);
        keys.UnionWith(["ev.mat", "ev.dev", "ev.proc", "ev.cup", "ev.temp", "ev.surf", "ev.when", "ev.obs", "ev.lim"]);
        return keys;
    }

    // One place owns where a field lives, so views never rediscover it from the
    // id. Evidence families and fixed ids stay as a fallback.
    public static (string Section, string Block) PlaceOf(string key)
    {
        // An explicit placement from the definition wins. Otherwise the key is reduced with BaseOf
        // before the prefix and fixed-id fallbacks are tried.
        if (PatternCoasterTemplateDefinition.FieldPlace(key) is { } placed) return placed;
        key = PatternCoasterTemplateDefinition.BaseOf(key);
        // Any key that starts with an evidence kind followed by a dot lands in the "check"
        // section, with the kind as its block.
        foreach (string kind in PatternCoasterTemplateDefinition.EvidenceKinds) if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("check", kind);
        return key switch
        {
            "sh" or "sec" or "b.lock" => ("shape", "body"),
            "pt.pos" or "pt.src" or "pt.res" or "pt.mode" or "pt.unit" => ("cup", "pattern"),
            "dt.path" => ("cup", "dot"),
            "cu.src" or "cu.use" or "cu.cav" or "cu.show" or "cu.kind" => ("cup", "cup"),
            "q.src" => ("cup", "load"),
            "out.pose" => ("check", "out"),
            _ => ("shape", "body"),
        };
    }

    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // Returns a copy with an ordinal comparer, in which changes overwrite existing keys and
        // add new ones. Neither input dictionary is changed.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) result[key] = value;
        return result;
    }

    /// <summary>
    /// Joins key=value pairs in ordinal key order, ending each pair with the unit separator
    /// character, so insertion order does not affect the string. Values carry no type tag, so
    /// number 1.5 and text "1.5" produce the same pair.
    /// </summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new StringBuilder();
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (key == "id.log") continue; // revision identity, not input
            // Doubles use the round-trip "R" format so that distinct values do not collapse into
            // the same text. Any other value type, including null, becomes "?".
            string text = value switch { TemplateNumberValue number => number.Value.ToString("R", CultureInfo.InvariantCulture), TemplateIntegerValue integer => integer.Value.ToString(CultureInfo.InvariantCulture), TemplateEnumValue chosen => chosen.Value, TemplateBooleanValue boolean => boolean.Value ? "1" : "0", TemplateTextValue textValue => textValue.Value, _ => "?" };
            builder.Append(key).Append('=').Append(text).Append('\u001F');
        }
        return builder.ToString();
    }

    // Semantic input identity for write suppression, built without re-validating, so two
    // different unsupported values stay distinct. It never returns null.
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new StringBuilder(values.Count * 16);
        // Unlike Canonical, this prefixes a type tag to each value and keeps id.log. Number 1.5
        // gives "n1.5" while text "1.5" gives "t3:1.5", and the length prefix stops text
        // containing the separator from shifting later pairs.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            builder.Append(key).Append('=');
            switch (value)
            {
                case TemplateNumberValue number: builder.Append('n').Append(number.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue integer: builder.Append('i').Append(integer.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue chosen: builder.Append('e').Append(chosen.Value); break;
                case TemplateBooleanValue boolean: builder.Append(boolean.Value ? "b1" : "b0"); break;
                case TemplateTextValue text: builder.Append('t').Append(text.Value.Length).Append(':').Append(text.Value); break;
                // Unknown value types record their runtime type name, so values of two different
                // unsupported types still produce different keys.
                default: builder.Append('?').Append(value?.GetType().Name); break;
            }
            builder.Append('\u001F');
        }
        return builder.ToString();
    }

    // Applicability of an evidence record to the template's current state.
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // FirstOrDefault returns a default tuple with a null Item1 when no rule matches, and the
        // property pattern rejects it. The evidence kind must also pass ConditionIn.
        if (PatternCoasterTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item1 == key) is not { Item1: { } } rule || !PatternCoasterTemplateDefinition.ConditionIn(rule, kind))
            return false; // unknown evidence never claims to apply
        // Records about the cup, its placement or its process apply only while the cup is on. Cup
        // dimensions also need a known source, and load records also need a measured load.
        return key switch
        {
            "cu.src" or "x.pos" or "q.src" or "x.proc" => CupOn(values),
            "x.cup" => CupDims(values),
            "x.q" => CupOn(values) && LoadSource(values) == "meas",
            _ => true,
        };
    }

    /// <summary>
    /// Typed raw text takes priority and is kept verbatim: raw "12,5" gives "#raw:12,5".
    /// </summary>
    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        if (raw is not null && raw.TryGetValue(key, out string? typed)) return EvidenceRawPrefix + typed;
        // An optional figure left blank is #unk — the field is applicable, the value is unknown —
        // never 0, which could pose as a measured zero.
        if (!Filled(values, key)) return EvidenceUnknown;
        double number = N(values, key);
        // A finite number uses round-trip formatting. A non-finite one is written as raw text,
        // such as "#raw:NaN", so it is never read back as a measured figure.
        return double.IsFinite(number) ? number.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + number.ToString("R", CultureInfo.InvariantCulture);
    }
}
