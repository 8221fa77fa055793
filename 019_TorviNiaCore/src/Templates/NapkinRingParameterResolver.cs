/*
 * Reads typed template values by key with fixed fallbacks, derives napkin-ring switches from them,
 * and builds record evidence from those readings. The readers N, T, Flag and Pick never throw on a
 * missing or mistyped key; they return NaN, "", a fallback flag or a fallback choice. The
 * style-dependent switches (NameOn, ArtOn, BorderOn) build on those readers, and item parsing,
 * canonical forms and crop keys are passed to CookieCutterParameterResolver. RecordCurrent pairs
 * each record key with a token, and RecordHash and SnapshotJson turn that list into a SHA-256 hex
 * digest and an embeddable JSON array. RecordSnapshot reads such an array back from "<kind>.cond".
 * No state is shared apart from the constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class NapkinRingParameterResolver
{
    /// <summary>
    /// Also the fallback for ArtSource and the one exact value that NamespaceKind maps to itself.
    /// </summary>
    public const string DrawNamespace = "draw";
    private const double Eps = 1e-9;
    /// <summary>
    /// Evidence tokens: "#na" marks content that does not apply, "#unk" a number with no usable
    /// value, and "#raw:" prefixes text that could not be parsed or a digest of such text.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string SvgRoleInner = "inner";
    public const double SvgFitFactor = 0.8;
    public const string ResourcePrefix = "TemplateUi.NapkinRing.";
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    // MARK: Item identity

    /// <summary>Stable current-version shape identity.</summary>
    public static string GraphicNamespace(string graphicKey)
    {
        // The version part is fixed at 1, so GraphicNamespace("star") gives "lib:star@1", which
        // NamespaceKind classifies as "lib".
        return "lib:" + graphicKey + "@" + 1.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Stable bundled SVG shape namespace.</summary>
    public static string SvgNamespace(string resource)
    {
        return "svg:" + resource;
    }

    public static string ItemId(string ns, string path)
    {
        // For example, ItemId("draw", "a") gives "draw/a"; no escaping is done, so a "/" inside ns
        // makes the split ambiguous.
        return ns + "/" + path;
    }

    /// <summary>Name shown in list, status and reading.</summary>
    public static string ItemName(CookieCutterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Name;
    }

    // MARK: Artwork parsing

    public static IReadOnlyList<CookieCutterItem>? ParseItems(string text) =>
        CookieCutterParameterResolver.ParseItems(text);

    public static IReadOnlyList<CookieCutterItem>? Items(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ParseItems(T(values, "i.items"));

    public static string FormatItems(IEnumerable<CookieCutterItem> items) =>
        CookieCutterParameterResolver.FormatItems(items);

    public static CookieCutterSvgReference? SvgReference(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null reference means the "i.svg" text did not parse as JSON, including when the key is
        // missing and T yields "".
        JsonElement? json = CookieCutterJson.Parse(T(values, "i.svg"));
        return json is not { } value ? null : CookieCutterSvgReference.FromJson(value);
    }

    public static CookieCutterTraceReference? Trace(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        JsonElement? json = CookieCutterJson.Parse(T(values, "tr"));
        return json is not { } value ? null : CookieCutterTraceReference.FromJson(value);
    }

    /// <summary>Content-key validation.</summary>
    public static IReadOnlyList<(string Key, string Message)> ContentErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new List<(string, string)>();
        // Blank content keys are skipped, so absent content is never an error. "i.items" must
        // parse as an item list, and every other content key must be a JSON object; a JSON array
        // or number fails.
        foreach (string key in NapkinRingTemplateDefinition.ContentKeys)
        {
            string text = T(values, key);
            if (string.IsNullOrWhiteSpace(text)) continue;
            bool valid = key == "i.items"
                ? ParseItems(text) is not null
                : CookieCutterJson.Parse(text) is { ValueKind: JsonValueKind.Object };
            if (!valid)
            {
                string f = NapkinRingTemplateDefinition.FieldLabel(key);
                errors.Add((key, Phrase("content.unreadable", f)));
            }
        }
        return errors;
    }

    public static CookieCutterItem CanonItem(CookieCutterItem item) =>
        CookieCutterParameterResolver.CanonItem(item);

    public static bool SameItem(CookieCutterItem a, CookieCutterItem b) =>
        CookieCutterParameterResolver.SameItem(a, b);

    public static string CanonicalContent(string key, string text) =>
        CookieCutterParameterResolver.CanonicalContent(key, text);

    // MARK: Locked crop, toggles and namespace ordering compatibility

    public static string CropKey(IEnumerable<CookieCutterItem> items) =>
        CookieCutterParameterResolver.CropKey(items, [], []);

    public static string CropKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Unreadable or missing items fall back to an empty list, so they give the same crop key
        // as an empty drawing.
        return CropKey(Items(values) ?? []);
    }

    public static CookieCutterToggleResult ToggleItemKind(CookieCutterItem item) =>
        CookieCutterParameterResolver.ToggleItemKind(item);

    public static IReadOnlyList<CookieCutterItem> ItemsIn(
        IEnumerable<CookieCutterItem> items, Func<string, bool> namespaceFilter)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(namespaceFilter);
        var list = new List<CookieCutterItem>();
        // Copies the matches into a new list in input order, so the filter runs once and the
        // result does not re-run it lazily.
        list.AddRange(items.Where(i => namespaceFilter(i.Namespace)));
        return list;
    }

    /// <summary>
    /// The exact "draw" match is checked before the prefixes. "lib:star@1" gives "lib", "svg:x.svg"
    /// gives "svg", and "" or "Lib:x" gives "other", because the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public static string NamespaceKind(string ns) => ns switch
    {
        string value when value == DrawNamespace => DrawNamespace,
        string value when value.StartsWith("lib:", StringComparison.Ordinal) => "lib",
        string value when value.StartsWith("svg:", StringComparison.Ordinal) => "svg",
        _ => "other",
    };

    public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(
        IEnumerable<CookieCutterPoint> points) => CookieCutterParameterResolver.Bounds(points);

    // MARK: Known-value readers and legacy no-op normalization

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Number and integer values are both read as double; a missing key or any other value type
        // gives NaN, so callers test the result with double.IsFinite, as Known does.
        return values.TryGetValue(id, out TemplateParameterValue? value)
            ? value is TemplateNumberValue number ? number.Value
                : value is TemplateIntegerValue integer ? integer.Value
                : double.NaN
            : double.NaN;
    }

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Never returns null: a missing key or a non-text value yields "".
        return values.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateTextValue text
            ? text.Value : "";
    }

    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateBooleanValue boolean
            ? boolean.Value : fallback;
    }

    /// <summary>
    /// The stored value must be an enum value and also appear in the allowed list. A text value
    /// "plain" under "style", or an enum value outside the list, gives the fallback.
    /// </summary>
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id,
        IReadOnlyList<string> allowed, string fallback) =>
        values.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateEnumValue enumeration
            && allowed.Contains(enumeration.Value) ? enumeration.Value : fallback;

    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        double.IsFinite(N(values, key));

    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "style", NapkinRingTemplateDefinition.Styles, "cloud");

    public static bool IsPlain(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Style(values) == "plain";

    public static bool IsTicket(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Style(values) == "ticket";

    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        NapkinRingTemplateDefinition.MembersOf(Style(values));

    public static string HoleShape(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "h.sh", NapkinRingTemplateDefinition.HoleShapes, "circle");

    public static bool IsEllipse(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HoleShape(values) == "ellipse";

    /// <summary>
    /// Unlike the other flags, rounding defaults to on when "r.fo" is unset or not boolean.
    /// </summary>
    public static bool RoundOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Flag(values, "r.fo", true);

    public static string Polarity(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "k.pol", NapkinRingTemplateDefinition.Polarities, "pos");

    public static bool Neg(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Polarity(values) == "neg";

    public static bool NameEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Flag(values, "t1.on");

    public static string NameText(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "t1.s");

    public static string NameFont(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "t1.f", NapkinRingTemplateDefinition.Fonts, "sans");

    public static string HeightMode(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "t1.am", NapkinRingTemplateDefinition.HeightModes, "auto");

    public static string Layout(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "lay", NapkinRingTemplateDefinition.Layouts, "c");

    /// <summary>
    /// Counts Unicode scalar values, so a character stored as a surrogate pair counts once; null
    /// counts as 0.
    /// </summary>
    public static int ScalarLength(string? text)
        => (text ?? "").EnumerateRunes().Count();

    /// <summary>
    /// The plain style suppresses the name even when "t1.on" is true, and whitespace-only text
    /// counts as no name.
    /// </summary>
    public static bool NameOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        !IsPlain(values) && NameEnabled(values) && !string.IsNullOrWhiteSpace(NameText(values));

    /// <summary>Compatibility spelling for existing callers; it is NameOn, never mere text presence.</summary>
    public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => NameOn(values);

    public static bool ArtOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        !IsPlain(values) && Flag(values, "i.on");

    public static string ArtSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "i.src", NapkinRingTemplateDefinition.ArtSources, DrawNamespace);

    public static string GraphicKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "i.lib").Trim();

    public static bool BorderOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        !IsPlain(values) && Flag(values, "bd.on");

    public static bool ContentOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        TextOn(values) || ArtOn(values) || BorderOn(values);

    // MARK: Other-template reference semantics

    public static bool SourceKnown(string source) => source is "demo" or "meas";

    /// <summary>
    /// The key is built from the reference prefix, so "nk" reads "nk.src". An unset or unlisted
    /// value gives "unrec", which SourceKnown rejects.
    /// </summary>
    public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "nk") =>
        Pick(values, reference + ".src", NapkinRingTemplateDefinition.Sources, "unrec");

    public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "nk") =>
        Flag(values, reference + ".use");

    /// <summary>
    /// The "tr" reference has dimensions whenever it is on; any other reference also needs its
    /// source to be "demo" or "meas".
    /// </summary>
    public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "nk") =>
        RefOn(values, reference)
            && (reference == "tr" || SourceKnown(Source(values, reference)));

    public static bool RefShown(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference = "nk") =>
        Flag(values, reference + ".show", true);

    public static string Section(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "nk.sh", NapkinRingTemplateDefinition.Sections, "cyl");

    public static string Coverage(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "nk.cov", NapkinRingTemplateDefinition.Coverages, "full");

    public static string Knot(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "nk.kn", NapkinRingTemplateDefinition.Knots, "none");

    public static string TargetMode(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "mv.zm", NapkinRingTemplateDefinition.TargetModes, "auto");

    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "out.pose", NapkinRingTemplateDefinition.Poses, "flat");

    public static string PrintMaterial(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "pr.mat", NapkinRingTemplateDefinition.EvidenceMaterials, "PLA");

    public static double ParseNumber(string raw) =>
        CookieCutterParameterResolver.ParseNumber(raw);

    /// <summary>
    /// Whitespace-only text counts as blank, the same as null.
    /// </summary>
    public static bool IsBlank(string? raw) =>
        raw is null || raw.Trim().Length == 0;

    public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

    /// <summary>Mutate-gap display text without leaking JavaScript's exponent convention into the list.</summary>
    public static string G(double? gap)
    {
        // Null, NaN and infinities show as a dash. Magnitudes below 1e-12 show as "0" so float
        // noise never prints.
        if (gap is not { } value || !double.IsFinite(value)) return "—";
        if (Math.Abs(value) < 1e-12) return "0";
        if (Math.Abs(value) < 0.0001)
        {
            // For example, 0.00003 formats as "0.0000300" and trims to "0.00003". -1e-8 formats as
            // "-0.0000000", trims to "-0" and is shown as "0".
            string text = value.ToString("F7", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            return text == "-0" ? "0" : text;
        }
        // The round trip through "E11" text drops binary noise before rounding. For example,
        // 0.00125 scales to 12.5, Floor(13.0) gives 13, and the result is 0.0013; with -0.00125
        // the sign is reapplied afterwards, giving -0.0013.
        double digitsD = double.Parse((Math.Abs(value) * 10_000).ToString("E11", CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture);
        // .NET ties to even; halves are rounded away from zero here.
        double rounded = Math.Sign(value) * Math.Floor(digitsD + 0.5) / 10_000;
        return R(rounded, 4);
    }

    /// <summary>
    /// The "R" format gives text that parses back to the same double, so equal values always give
    /// equal tokens.
    /// </summary>
    public static string RoundTrip(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);

    public static string Size(IReadOnlyList<double>? size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Throws on null despite the nullable parameter. For example, [10, 20] gives each value
        // through R with 2 digits, joined by "×".
        return string.Join("×", size.Select(v => R(v, 2)));
    }

    public static string Label(string id) => NapkinRingTemplateDefinition.FieldLabel(id);

    // MARK: Materialization and record identity

    /// <summary>Local copy of the confirmed values; no I/O, document object or rollback primitive.</summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The copy uses ordinal keys, and each entry in changes replaces or adds its key; the
        // input dictionaries are not modified.
        var table = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) table[key] = value;
        return table;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, followed by "/body" unless another role
    /// is passed.
    /// </summary>
    public static string MemberIdentity(Guid instanceId, string role = "body") =>
        instanceId.ToString("N", CultureInfo.InvariantCulture) + "/" + role;

    /// <summary>Per-record applicability. The arranged plaque and item content apply to framed styles only.</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A key with no record condition, or one whose condition does not cover kind, never
        // applies.
        NapkinRingRecordCondition? condition = NapkinRingTemplateDefinition.RecordConditions
            .FirstOrDefault(c => c.Key == key);
        if (condition is null || !condition.In(kind)) return false;
        // "x.fx" never applies. Keys not listed apply whenever their condition covers kind.
        return key switch
        {
            "x.plaque" or "x.content" => !IsPlain(values),
            "nk.src" or "x.mv" => RefOn(values, "nk"),
            "x.nk" => RefDims(values, "nk"),
            "x.fx" => false,
            _ => true,
        };
    }

    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, IReadOnlyDictionary<string, string>? raw)
    {
        // Raw text for the key takes precedence over the stored value, even when the two differ.
        if (raw is not null && raw.TryGetValue(key, out string? text))
        {
            double value = ParseNumber(text);
            // Non-finite parses split two ways: blank raw text becomes "#unk", and other text is
            // kept verbatim after "#raw:", so typed-but-unreadable input still changes the token.
            if (!double.IsFinite(value)) return IsBlank(text) ? EvidenceUnknown : EvidenceRawPrefix + text;
            return RoundTrip(value);
        }
        double resolved = N(values, key);
        return double.IsFinite(resolved) ? RoundTrip(resolved) : EvidenceUnknown;
    }

    /// <summary>Strict two-column number pair.</summary>
    private static string[] Sub(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, IReadOnlyDictionary<string, string>? raw, bool fullName = false) =>
        [fullName ? key : key[(key.LastIndexOf('.') + 1)..], NumberToken(values, key, raw)];

    private static string[] Row(string name, string value) => [name, value];

    private static string Json(IEnumerable<string[]> rows)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
        writer.WriteStartArray();
        foreach (var row in rows)
        {
            writer.WriteStartArray();
            foreach (string value in row) writer.WriteStringValue(value);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        // The writer is flushed before the stream is read, because it is only disposed after the
        // return; without the flush, buffered output would be missing.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static List<string[]>? ParseRows(string token)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(token);
            // Returns null for malformed JSON, a non-array root, any non-array row or any
            // non-string cell, including JSON null, so GetString below never yields null. "[]"
            // gives an empty list.
            if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (JsonElement row in document.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array
                    || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String)) return null;
                rows.Add(row.EnumerateArray().Select(c => c.GetString()!).ToArray());
            }
            return rows;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Takes the first 12 lowercase hex characters (48 bits) of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Digest12(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 12);

    public static string ArtToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Art that is off gives "#na". Unreadable items give "#raw:" plus a digest of the raw
        // text, so edits to it still change the token.
        if (!ArtOn(values)) return EvidenceNotApplied;
        IReadOnlyList<CookieCutterItem>? items = Items(values);
        if (items is null) return EvidenceRawPrefix + Digest12(T(values, "i.items"));
        IEnumerable<string> rows = items.Select(it =>
        {
            // Point data is read from "pts" when present, otherwise from "rings". Canonical JSON
            // keeps pure formatting differences from changing the shape digest.
            JsonElement? points = it.Get("pts") ?? it.Get("rings");
            string width = it.Width is { } w ? CookieCutterJson.FormatNumber(w) : "null";
            // A missing width becomes the bare JSON literal null, but a missing rule is serialized
            // as the quoted string "null".
            string rule = it.IsFill ? it.Rule! : "null";
            string shape = (points is { } p ? CookieCutterJson.Canonical(p) : "null") + "|"
                + (it.Get("subs") is { } s ? CookieCutterJson.Canonical(s) : "null") + "|" + (it.Closed ? "1" : "0");
            return "[" + JsonSerializer.Serialize(it.Id) + "," + JsonSerializer.Serialize(it.Kind) + "," + width
                + "," + JsonSerializer.Serialize(rule) + "," + JsonSerializer.Serialize(Digest12(shape)) + "]";
        });
        // Rows are joined in item order, so reordering items changes the token even when the set
        // of items is the same.
        return Digest12("[" + string.Join(",", rows) + "]");
    }

    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingRecordFacts facts, string kind,
        IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var tokens = new List<(string, string)>();
        // Tokens follow the key order of RecordKeys(kind), which RecordHash depends on.
        tokens.AddRange(NapkinRingTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
        return tokens;
    }

    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // For example, kind "x", format 1 and pairs a=1 and b=#unk give "F33x1|1|a=1" and "b=#unk"
        // joined by U+001F. Any change in order, key or token changes the hash.
        string payload = "F33" + kind + format.ToString(CultureInfo.InvariantCulture) + "|"
            + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Token));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>The closed two-column JSON array that is actually embedded/copied. No reverse leaf.</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Writes the same two-column rows that RecordSnapshot accepts back from "<kind>.cond".
        return Json(cond.Select(c => new[] { c.Key, c.Token }));
    }

    /// <summary>Read an embedded snapshot. A legacy F32 'sum' block is sealed and never synthesized here.</summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing or empty "<kind>.cond" gives null. Malformed JSON or any row without exactly
        // two cells rejects the whole snapshot.
        string token = T(values, kind + ".cond");
        if (token.Length == 0) return null;
        List<string[]>? rows = ParseRows(token);
        if (rows is null || rows.Any(r => r.Length != 2)) return null;
        var parsed = new List<(string, string)>();
        parsed.AddRange(rows.Select(r => (r[0], r[1])));
        return parsed;
    }

    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // "ck.lk" holds semicolon-separated pairs, and the first "ckRule=" pair with a parsable
        // integer wins. "ckRule=x;ckRule=2" gives 2, while " ckRule=3" never matches because
        // nothing is trimmed.
        foreach (string pair in T(values, "ck.lk").Split(';'))
            if (pair.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(pair["ckRule=".Length..], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int rule)) return rule;
        return null;
    }

    /// <summary>Raw text of the first 'sum' pair.</summary>
    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (string pair in T(values, "ck.lk").Split(';'))
            if (pair.StartsWith("sum=", StringComparison.Ordinal)) return pair["sum=".Length..];
        return "";
    }
}
