/*
 * Builds string tokens that capture the parameter state behind a record of a given kind, and
 * hashes them so a stored snapshot can be compared with current values. RecordCurrent walks
 * RecordKeys(kind) and calls RecordToken for each key. RecordToken first asks RecordApplies
 * whether the key counts, then emits a JSON array of name/token pairs for grouped keys, a 12-hex
 * SHA-256 digest for shapes, or round-trip text for numbers. RecordHash folds the ordered
 * key=token list into one SHA-256 hex string. SnapshotJson writes the same list as JSON, and
 * RecordSnapshot reads that form back from the "<kind>.cond" text.
 */
namespace TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

public static partial class CookieCutterParameterResolver
{
    public static string? StampPose(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "out.spose", CookieCutterTemplateDefinition.StampPoses, "handle");

    /// <summary>
    /// Any role other than "stamp", including an unexpected one, falls through to the cutter pose.
    /// </summary>
    public static string? PoseOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string role) =>
        role == "stamp" ? StampPose(values) : CutterPose(values);

    public static string PrintedWho(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "pr.who", CookieCutterTemplateDefinition.PrintedMembers, "all")!;

    /// <summary>
    /// Returns NaN instead of throwing for null, blank, pattern-rejected or non-finite input, so
    /// callers test the result with double.IsFinite.
    /// </summary>
    public static double ParseNumber(string? raw)
    {
        if (raw is null) return double.NaN;
        // The full-width comma becomes a decimal point and the Unicode minus and en dash become
        // ASCII hyphens, so "−3，5" parses as -3.5.
        var normalized = raw.Trim().Replace('，', '.').Replace('−', '-').Replace('–', '-');
        if (normalized.Length == 0 || !NumberPattern.IsMatch(normalized)) return double.NaN;
        // A value too large for a double, such as 1e400 if the pattern admits it, parses to
        // infinity and is turned into NaN here.
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            double.IsFinite(value) ? value : double.NaN;
    }

    public static bool Blank(string? raw) => raw is null || raw.Trim().Length == 0;

    /// <summary>
    /// Rounds half away from zero and drops trailing zeros through the "0.##" style format, so
    /// 1.125 gives "1.13" and 3.10 gives "3.1"; NaN and infinities show an em dash.
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        var rounded = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero)
                .ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // A small negative such as -0.001 rounds to negative zero, which formats as "-0", so it is
        // normalised to "0".
        return rounded == "-0" ? "0" : rounded;
    }

    /// <summary>
    /// Near-zero gaps switch to seven decimals so they stay visible: 0.00005 prints "0.00005"
    /// instead of rounding up to "0.0001", while 1.5 prints "1.5".
    /// </summary>
    public static string G(double? gap)
    {
        if (gap is not { } value || !double.IsFinite(value)) return "—";
        if (Math.Abs(value) < 1e-12) return "0";
        return Math.Abs(value) < 0.0001 ? R(value, 7) : R(value, 4);
    }

    /// <summary>
    /// The "R" format yields text that parses back to the identical double, so any change in a
    /// value changes its token and therefore the hash.
    /// </summary>
    public static string RoundTrip(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each dimension uses two-decimal rounding, so [10, 20.5, 3.333] becomes "10×20.5×3.33".
    /// </summary>
    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return string.Join("×", size.Select(value => R(value)));
    }

    public static string Label(string id) => CookieCutterTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Returns a new ordinal-keyed copy in which entries from changes overwrite or add keys;
    /// neither input dictionary is modified.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var candidate = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) candidate[key] = value;
        return candidate;
    }

    /// <summary>
    /// A key applies only when RecordConditions lists it and its condition accepts the kind; the
    /// switch then narrows by layout, printed part and reference settings.
    /// </summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var boundary = CookieCutterTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        if (boundary is null || !boundary.In(kind)) return false;
        var stampCaseBearing = IsS02(values);
        var printedWho = PrintedWho(values);
        return key switch
        {
            "geo.cutter" or "out.cpose" => kind != "pr" || printedWho != "stamp",
            "out.spose" or "geo.stamp" => stampCaseBearing && (kind != "pr" || printedWho != "cutter"),
            "x.inner" or "x.stamp" or "x.B" => stampCaseBearing,
            "m.src" or "sp.src" or "ob.src" => RefOn(values, key[..key.IndexOf('.', StringComparison.Ordinal)]),
            "x.m" or "x.sp" or "x.ob" => RefDims(values, key[2..]),
            "x.fx" => false,
            _ => true,
        };
    }

    /// <summary>
    /// Raw text wins and is tagged with EvidenceRawPrefix, so a typed string is recorded exactly;
    /// an unfilled key gives EvidenceUnknown, and a non-finite value is also prefixed to keep it
    /// apart from ordinary numbers.
    /// </summary>
    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        if (raw is not null && raw.TryGetValue(key, out var text)) return EvidenceRawPrefix + text;
        if (!Filled(values, key)) return EvidenceUnknown;
        var value = N(values, key);
        return double.IsFinite(value) ? RoundTrip(value) : EvidenceRawPrefix + RoundTrip(value);
    }

    /// <summary>
    /// Pairs the key's suffix after the first dot with its token, so "m.B" becomes ["B", token]; a
    /// key without a dot keeps its full name because IndexOf returns -1.
    /// </summary>
    private static string[] Sub(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw) =>
        new[] { key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..], NumberToken(values, key, raw) };

    /// <summary>
    /// Writes an array of string arrays; relaxed escaping leaves non-ASCII characters unescaped,
    /// and the inner using block disposes the writer, flushing it before the stream bytes are read.
    /// </summary>
    private static string Json(IEnumerable<string[]> rows)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                writer.WriteStartArray();
                foreach (var value in row) writer.WriteStringValue(value);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Returns null for malformed JSON, a non-array root, or any row that is not an array of
    /// strings only; an empty array yields an empty list.
    /// </summary>
    private static List<string[]>? ParseRows(string token)
    {
        try
        {
            using var document = JsonDocument.Parse(token);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (var row in document.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array || row.EnumerateArray().Any(cell => cell.ValueKind != JsonValueKind.String)) return null;
                rows.Add(row.EnumerateArray().Select(cell => cell.GetString()!).ToArray());
            }
            return rows;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Keeps the first 12 lowercase hex characters (48 bits) of the SHA-256 digest of the UTF-8
    /// text.
    /// </summary>
    private static string Digest12(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];

    /// <summary>
    /// An SVG source records its resource name and a digest of the canonical rings, or the fixed
    /// "svg:#unk:" when no outline is available; a drawn source digests its canonical drawing
    /// content; any other source falls back to the library key.
    /// </summary>
    public static string OuterToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return OuterSource(values) switch
        {
            "svg" => SvgOutline(values) switch
            {
                var svg when svg is not null => "svg:" +
                    (svg.Resource.Length > 0 ? svg.Resource : EvidenceUnknown) + ":" +
                    Digest12(svg.Get("rings") is { } rings ? CookieCutterJson.Canonical(rings) : "null"),
                _ => "svg:#unk:",
            },
            DrawNamespace =>
                $"{DrawNamespace}:{Digest12(CanonicalContent("o.draw", T(values, "o.draw")))}",
            _ => "lib:" + LibraryKey(values),
        };
    }

    /// <summary>
    /// When Items returns null, the raw i.items text is digested under the raw prefix; otherwise
    /// each item contributes id, kind, numeric width and a digest of its boundary, with pts
    /// preferred over rings, and item order affects the final digest.
    /// </summary>
    public static string InnerToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var items = Items(values);
        if (items is null) return EvidenceRawPrefix + Digest12(T(values, "i.items"));
        var rows = items.Select(item =>
        {
            var boundary = item.Get("pts") ?? item.Get("rings");
            var width = item.Width is { } w ? CookieCutterJson.FormatNumber(w) : "null";
            var shape = boundary is { } element ? CookieCutterJson.Canonical(element) : "null";
            // Rows are assembled by hand so width stays a bare JSON number or null literal instead
            // of a string.
            return "[" + JsonSerializer.Serialize(item.Id) + "," + JsonSerializer.Serialize(item.Kind) + "," + width + "," + JsonSerializer.Serialize(Digest12(shape)) + "]";
        });
        return Digest12("[" + string.Join(",", rows) + "]");
    }

    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        CookieCutterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        (string? CutterSignature, string? StampSignature)? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Checked before the switch, so every inapplicable key, grouped or not, yields
        // EvidenceNotApplied.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            case "x.outer": return Json(new[] { new[] { "src", OuterToken(values) } }
                .Concat(ShapeKeys(values).Select(k => Sub(values, k, raw))));
            case "x.inner":
            {
                // The item count is 0 when Items returns null; font and text rows follow only when
                // TextOn holds.
                var rows = new List<string[]> { new[] { "items", InnerToken(values) }, new[] { "n", (Items(values)?.Count ?? 0).ToString(CultureInfo.InvariantCulture) } };
                rows.AddRange(InnerTransformKeys.Select(k => Sub(values, k, raw)));
                if (TextOn(values))
                {
                    rows.Add(new[] { "text", TextSource(values) });
                    rows.Add(new[] { "font", Font(values) });
                    rows.AddRange(TextKeys.Select(k => Sub(values, k, raw)));
                }
                return Json(rows);
            }
            case "x.stamp": return Json(StampRecordKeys.Select(k => Sub(values, k, raw)));
            case "x.cutter": return Json(CutterKeys.Select(k => Sub(values, k, raw)));
            // An empty signature counts as missing, so the official signature is preferred, then
            // the folded one from facts, then EvidenceUnknown.
            case "geo.cutter": return official?.CutterSignature is { Length: > 0 } cutter ? cutter : facts.CutterSignature is { Length: > 0 } folded ? folded : EvidenceUnknown;
            case "geo.stamp": return official?.StampSignature is { Length: > 0 } stamp ? stamp : facts.StampSignature is { Length: > 0 } foldedStamp ? foldedStamp : EvidenceUnknown;
            case "mt": return Structure(values);
            case "x.m": return Json(MaterialKeys.Select(k => Sub(values, k, raw)));
            case "x.B":
            {
                // While B is automatic, m.B is left out, so editing it then does not change the
                // token.
                var rows = new List<string[]> { new[] { "auto", AutoB(values) ? "true" : "false" } };
                if (!AutoB(values)) rows.Add(Sub(values, "m.B", raw));
                return Json(rows);
            }
            case "x.sp": return Json(SupportKeys.Select(k => Sub(values, k, raw)));
            // Alignment keys are recorded only for the IsS02 layout.
            case "x.mv": return Json(MotionKeys.Concat(IsS02(values) ? AlignKeys : Array.Empty<string>()).Select(k => Sub(values, k, raw)));
            case "x.ob": return Json(ObstacleKeys.Select(k => Sub(values, k, raw)));
            case "x.fx": return EvidenceNotApplied;
            case "pr.who": return PrintedWho(values);
        }
        // Remaining keys are tokenised by value type; a missing or other-typed value and
        // whitespace-only text both give EvidenceUnknown.
        if (CookieCutterTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
        return values.GetValueOrDefault(key) switch
        {
            TemplateBooleanValue boolean => boolean.Value ? "true" : "false",
            TemplateEnumValue choice => choice.Value,
            TemplateTextValue text => text.Value.Trim().Length == 0 ? EvidenceUnknown : text.Value,
            _ => EvidenceUnknown,
        };
    }

    /// <summary>
    /// Rows follow the order of RecordKeys(kind), which matters because RecordHash joins them in
    /// that order.
    /// </summary>
    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        (string? CutterSignature, string? StampSignature)? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var rows = new List<(string, string)>();
        rows.AddRange(CookieCutterTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
        return rows;
    }

    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F29" + kind + format.ToString(CultureInfo.InvariantCulture) + "|" + "1" + "|" + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Token)))));
    }

    /// <summary>
    /// Produces [[key, token], …], the shape RecordSnapshot accepts back.
    /// </summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        return Json(cond.Select(c => new[] { c.Key, c.Token }));
    }

    /// <summary>
    /// Returns null when "&lt;kind&gt;.cond" is empty, not parseable, or holds a row without
    /// exactly two cells.
    /// </summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var text = T(values, kind + ".cond");
        if (text.Length == 0) return null;
        var rows = ParseRows(text);
        if (rows is null || rows.Any(r => r.Length != 2)) return null;
        var pairs = new List<(string Key, string Token)>();
        pairs.AddRange(rows.Select(r => (r[0], r[1])));
        return pairs;
    }

    /// <summary>
    /// The first ';'-separated part starting with "ckRule=" and holding an integer wins, so
    /// "a=1;ckRule=3;ckRule=4" gives 3; a part with a leading space such as " ckRule=3" is not
    /// matched.
    /// </summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var part in T(values, "ck.lk").Split(';'))
            if (part.StartsWith("ckRule=", StringComparison.Ordinal) &&
                int.TryParse(part["ckRule=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rule))
                return rule;
        return null;
    }
}
