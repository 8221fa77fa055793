/*
 * Reads typed hand stamp template values from a string-keyed dictionary and turns them into
 * normalized settings, visibility decisions and evidence tokens. The typed readers N, T, Flag and
 * Pick give NaN, an empty string, a fallback flag or a default choice when a key is absent or
 * holds another value type. Higher-level getters such as Polarity, Mode, LineOn and RefDims are
 * built on those readers. Item, drawing and number formatting work is mostly passed on to
 * CookieCutterParameterResolver and CookieCutterJson. Evidence tokens are composed from the
 * getters: Json writes string matrices, ParseRows reads them back, and Digest12 shortens canonical
 * text to 12 hex digits for OuterToken and ArtToken. The class keeps no mutable state of its own.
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

/// <summary>手型印章テンプレートの解決器。
/// 値・可視条件・刻印根拠トークンの純ロジック。
/// 図形・エスケープ・UI文面は前段・後段が持つ。</summary>
public static partial class HandStampParameterResolver
{
    /// <summary>
    /// Serves both as the item namespace for drawn items, matched exactly by NamespaceKind, and as
    /// the "draw" outer-source case in OuterToken.
    /// </summary>
    public const string DrawNamespace = "draw";
    private const double Eps = 1e-09;
    /// <summary>
    /// Marks a part that is not used; ArtToken returns exactly this when the art flag is off.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    /// <summary>
    /// Marks a value that was never entered: NumberToken returns it for an optional field that is
    /// not set, and OuterToken puts it in place of a missing SVG outline or an empty resource name.
    /// </summary>
    public const string EvidenceUnknown = "#unk";
    /// <summary>
    /// Prefix for values carried as text rather than as a parsed number: it goes before a
    /// caller-supplied raw entry or a non-finite number in NumberToken, and before the digest of
    /// unreadable items text in ArtToken.
    /// </summary>
    public const string EvidenceRawPrefix = "#raw:";
    public const string SvgRoleOuter = "outer";
    public const string SvgRoleArt = "inner";
    public const double SvgFitFactor = 0.8;
    public const string ResourcePrefix = "TemplateUi.HandStamp.";
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>資産名前空間。参照する版も固定する。</summary>
    public static string GraphicNamespace(string graphicKey) =>
        $"lib:{graphicKey}@{1.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>資産の項目 id。序数は 2 桁で書く。</summary>
    public static string GraphicItemId(string graphicKey, int index) =>
        ItemId(GraphicNamespace(graphicKey), $"g{index.ToString("00", CultureInfo.InvariantCulture)}");

    /// <summary>
    /// Uses the same "svg:" prefix that NamespaceKind recognises, so resource "a" gives "svg:a" and
    /// is classed as "svg".
    /// </summary>
    public static string SvgNamespace(string resource) => $"svg:{resource}";

    /// <summary>項目 id。</summary>
    public static string ItemId(string ns, string path) => $"{ns}/{path}";

    /// <summary>
    /// Throws on a null item; otherwise the name is returned as stored.
    /// </summary>
    public static string ItemName(CookieCutterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Name;
    }

    /// <summary>項目列を読む。</summary>
    public static IReadOnlyList<CookieCutterItem> ParseItems(string text) =>
        CookieCutterParameterResolver.ParseItems(text);

    /// <summary>
    /// The items text comes from T, so a missing or non-text "i.items" entry is parsed as an empty
    /// string. A null result means unreadable text, which ContentErrors and ArtToken both test for.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> Items(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ParseItems(T(values, "i.items"));

    public static string FormatItems(IEnumerable<CookieCutterItem> items) =>
        CookieCutterParameterResolver.FormatItems(items);

    /// <summary>権威図形。読めない・無い値は null。</summary>
    public static CookieCutterDrawing Drawing(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "o.draw")) is { } d ? CookieCutterDrawing.FromJson(d) : null;

    /// <summary>
    /// Follows the same pattern as Drawing for key "o.svg": the result is null when
    /// CookieCutterJson.Parse yields nothing, otherwise it is built from the parsed node.
    /// </summary>
    public static CookieCutterSvgOutline SvgOutline(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "o.svg")) is { } d ? CookieCutterSvgOutline.FromJson(d) : null;

    public static CookieCutterSvgReference SvgReference(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "i.svg")) is { } d ? CookieCutterSvgReference.FromJson(d) : null;

    public static CookieCutterTraceReference Trace(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "tr")) is { } d ? CookieCutterTraceReference.FromJson(d) : null;

    /// <summary>内容欄の検査。空でなく読めない値だけを不備にする。</summary>
    public static IReadOnlyList<(string Key, string Message)> ContentErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errs = new List<(string Key, string Message)>();
        // Blank or whitespace-only fields are skipped, so an empty content field is never
        // reported, only a filled one that fails to read.
        foreach (var key in HandStampTemplateDefinition.ContentKeys)
        {
            var raw = T(values, key);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // The items list has to parse as an item list; every other content key has to parse as
            // a JSON object, so an array or a bare number in "o.draw" is reported with the field's
            // label.
            if (key == "i.items"
                ? ParseItems(raw) == null
                : CookieCutterJson.Parse(raw) is not { ValueKind: JsonValueKind.Object })
                errs.Add((key, Phrase("content.unreadable", HandStampTemplateDefinition.FieldLabel(key))));
        }

        return errs;
    }

    public static CookieCutterItem CanonItem(CookieCutterItem item) =>
        CookieCutterParameterResolver.CanonItem(item);

    public static bool SameItem(CookieCutterItem a, CookieCutterItem b) =>
        CookieCutterParameterResolver.SameItem(a, b);

    public static string CanonicalContent(string key, string text) =>
        CookieCutterParameterResolver.CanonicalContent(key, text);

    public static string CropKey(
        IEnumerable<CookieCutterItem> items,
        IEnumerable<IEnumerable<CookieCutterPoint>> rings,
        IEnumerable<string> ids
    ) => CookieCutterParameterResolver.CropKey(items, rings, ids);

    /// <summary>
    /// An unreadable items list and a missing drawing's rings fall back to empty arrays. The
    /// drawing itself, possibly null, is passed on to DrawIds for the id list.
    /// </summary>
    public static string CropKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var drawing = Drawing(values);
        return CropKey(
            Items(values) ?? Array.Empty<CookieCutterItem>(),
            drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>(),
            DrawIds(drawing));
    }

    public static CookieCutterToggleResult ToggleItemKind(CookieCutterItem item) =>
        CookieCutterParameterResolver.ToggleItemKind(item);

    public static IReadOnlyList<string> DrawIds(CookieCutterDrawing drawing) =>
        CookieCutterParameterResolver.DrawIds(drawing);

    public static string NextDrawId(IEnumerable<string> ids) => CookieCutterParameterResolver.NextDrawId(ids);

    /// <summary>名前空間が条件に合う項目だけを残す。</summary>
    public static IReadOnlyList<CookieCutterItem> ItemsIn(IEnumerable<CookieCutterItem> items, Func<string, bool> namespaceFilter)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(namespaceFilter);
        // The collection expression builds a new array, so the returned list does not follow later
        // changes to the source sequence.
        return [.. items.Where(i => namespaceFilter(i.Namespace))];
    }

    /// <summary>項目の名前空間の種類。</summary>
    public static string NamespaceKind(string ns) =>
        ns == DrawNamespace ? DrawNamespace
        : ns.StartsWith("lib:", StringComparison.Ordinal) ? "lib"
        : ns.StartsWith("svg:", StringComparison.Ordinal) ? "svg"
        : "other";

    public static (double X0, double Y0, double X1, double Y1) Bounds(IEnumerable<CookieCutterPoint> points) =>
        CookieCutterParameterResolver.Bounds(points);

    /// <summary>
    /// Integer values widen to double. A missing key or any other value type gives NaN, which Known
    /// and NumberToken detect with double.IsFinite.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out var v)
            ? v switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => double.NaN }
            : double.NaN;
    }

    /// <summary>
    /// Returns an empty string for a missing or non-text entry, so callers such as Items and
    /// OuterLibraryKey never receive null.
    /// </summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out var v) && v is TemplateTextValue t ? t.Value : "";
    }

    /// <summary>
    /// The fallback is used both when the key is absent and when it holds a non-boolean value.
    /// </summary>
    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out var v) && v is TemplateBooleanValue b ? b.Value : fallback;
    }

    /// <summary>許集外の値は既定に戻す。</summary>
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id,
        IReadOnlyList<string> allowed, string fallback) =>
        values.TryGetValue(id, out var v) && v is TemplateEnumValue e && allowed.Contains(e.Value) ? e.Value : fallback;

    /// <summary>入力済みか。任意でない欄は常に入力済みとする。</summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        !HandStampTemplateDefinition.IsOptional(key)
        || Flag(values, HandStampTemplateDefinition.SetId(key), HandStampTemplateDefinition.Field(key)?.Optional == true);

    /// <summary>入力済みかつ読める。</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && double.IsFinite(N(values, key));

    /// <summary>
    /// A missing or disallowed polarity becomes "pos", so IsNegative is true only when the stored
    /// value is "neg" and that value is in the allowed list.
    /// </summary>
    public static string Polarity(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "pol", HandStampTemplateDefinition.Polarities, "pos");

    public static bool IsNegative(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Polarity(values) == "neg";

    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HandStampTemplateDefinition.MembersOf(values);

    /// <summary>
    /// Defaults to "whole" mode. Split is true only for an allowed "split" value.
    /// </summary>
    public static string Mode(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "hst.mode", HandStampTemplateDefinition.Structures, "whole");

    public static bool Split(IReadOnlyDictionary<string, TemplateParameterValue> values) => Mode(values) == "split";

    /// <summary>
    /// Needs split mode and the handle flag. The handle flag counts as on when it is absent, so
    /// split mode with no "hl.on" entry is joined.
    /// </summary>
    public static bool Joined(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Split(values) && HandleOn(values);

    /// <summary>
    /// Defaults to "lib". OuterToken's default branch handles "lib" and any other allowed source
    /// that is neither "svg" nor "draw".
    /// </summary>
    public static string OuterSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "o.src", HandStampTemplateDefinition.OuterSources, "lib");

    public static string OuterLibraryKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "o.lib").Trim();

    /// <summary>外形が型録から選ばれていればその寸法形。そうでなければ null。</summary>
    public static HandStampParamShape ParamShapeOf(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        OuterSource(values) == "lib"
            ? HandStampTemplateDefinition.ParamShape(OuterLibraryKey(values))
            : null;

    /// <summary>
    /// The art counts as on when "i.on" is absent. Only an explicit false turns it off.
    /// </summary>
    public static bool ArtOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "i.on", true);

    public static string ArtSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "i.src", HandStampTemplateDefinition.ArtSources, "lib");

    public static string GraphicKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "i.lib").Trim();

    /// <summary>
    /// Line settings live under per-line keys built by LineKey. A line counts as off unless its
    /// "on" flag is set.
    /// </summary>
    public static bool LineEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Flag(values, HandStampTemplateDefinition.LineKey(line, "on"));

    public static string LineText(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        T(values, HandStampTemplateDefinition.LineKey(line, "s"));

    /// <summary>
    /// An unknown or missing font falls back to "sans". LineAlign likewise falls back to "c".
    /// </summary>
    public static string LineFont(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Pick(values, HandStampTemplateDefinition.LineKey(line, "f"), HandStampTemplateDefinition.Fonts, "sans");

    public static string LineAlign(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Pick(values, HandStampTemplateDefinition.LineKey(line, "al"), HandStampTemplateDefinition.Alignments, "c");

    /// <summary>字数（Unicode スカラー値の数）。</summary>
    public static int ScalarLength(string text) => (text ?? "").EnumerateRunes().Count();

    /// <summary>有効で字を持つ行か。</summary>
    public static bool LineOn(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        LineEnabled(values, line) && ScalarLength(LineText(values, line)) > 0;

    /// <summary>字を持つ行が一つでもあるか。</summary>
    public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HandStampTemplateDefinition.TextLines.Any(n => LineOn(values, n));

    /// <summary>
    /// The border is off by default and the handle is on by default when their flags are absent.
    /// </summary>
    public static bool BorderOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "b.on");

    public static bool HandleOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "hl.on", true);

    /// <summary>下書きか。</summary>
    public static bool Blank(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Flag(values, "blank");

    /// <summary>
    /// Only "demo" and "meas" count as known, so the "unrec" default from Source never does.
    /// </summary>
    public static bool SourceKnown(string source) => source == "demo" || source == "meas";

    /// <summary>
    /// The source key is the reference plus ".src", for example "pp.src".
    /// </summary>
    public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Pick(values, reference + ".src", HandStampTemplateDefinition.Sources, "unrec");

    /// <summary>
    /// The flag key is the reference plus ".use". When that flag is absent, only "pp" counts as on,
    /// so "ob" needs an explicit flag.
    /// </summary>
    public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Flag(values, reference + ".use", reference == "pp");

    /// <summary>参照を使い、その寸法の出所が判っているか。</summary>
    public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        RefOn(values, reference) && SourceKnown(Source(values, reference));

    /// <summary>正面・裏面。不正な値は既定の裏面に戻す。</summary>
    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "out.pose", HandStampTemplateDefinition.Poses, "back");

    /// <summary>見本印刷で使う素材。既定は PLA。</summary>
    public static string PrintMaterial(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "pr.mat", HandStampTemplateDefinition.EvidenceMaterials, "PLA");

    public static double ParseNumber(string raw) => CookieCutterParameterResolver.ParseNumber(raw);

    public static bool IsBlank(string raw) => raw == null || raw.Trim().Length == 0;

    public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

    public static string G(double? gap) => CookieCutterParameterResolver.G(gap);

    /// <summary>区間を書く。幅の無い区間は 1 値で書き、下端が無ければ「—」。</summary>
    public static string GI(double? low, double high) =>
        low is not { } a ? "—"
        : !(Math.Abs(high - a) <= 1e-12) ? $"[{G(a)}, {G(high)}]"
        : G(a);

    /// <summary>区間を既定の書式で読む。</summary>
    public static string IntervalText(double low, double high, bool lowClosed, bool highClosed) =>
        !(Math.Abs(high - low) <= 1e-12)
            ? $"{(lowClosed ? "[" : "(")}{G(low)}, {G(high)}{(highClosed ? "]" : ")")}"
            : $"{{{G(low)}}}";

    /// <summary>往復保持表記。</summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each value is formatted with R at its default digits and joined with "×". An empty list
    /// gives an empty string.
    /// </summary>
    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        return string.Join("×", size.Select(v => R(v)));
    }

    public static string Label(string id) => HandStampTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Works on a new ordinal-keyed copy, so neither input is modified. Keys in changes overwrite
    /// existing ones and add missing ones.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) next[key] = value;
        return next;
    }

    public static bool RecordApplies(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var cond = HandStampTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        // A key with no record condition, or whose condition rejects this kind, never applies,
        // whatever the switch below would say.
        if (cond == null || !cond.In(kind)) return false;
        // Reference keys are cut to their prefix: "pp.src" becomes "pp" for RefOn, and "x.ob"
        // becomes "ob" via key[2..] for RefDims. "x.fx" is always false. Any other key that passed
        // its condition applies.
        return key switch
        {
            // 縁取りを使わないなら縁取りの記録は出さない。
            "x.border" => BorderOn(values),
            "pp.src" or "ob.src" => RefOn(values, key[..key.IndexOf('.', StringComparison.Ordinal)]),
            "x.pp" or "x.ob" => RefDims(values, key[2..]),
            "geo.handle" => Joined(values),
            "x.fx" => false,
            _ => true,
        };
    }

    // 刻印根拠トークン: 寸法は往復保持表記、生値は「#raw:」を前置きする。
    // 未入力は #unk、使わない部分は #na。

    /// <summary>寸法の値表現。生値があればそちらを優先する。
    /// 未入力は #unk、読めない値は #raw: を前置きする。</summary>
    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string> raw)
    {
        // A raw entry wins over everything, including the filled check, so even an unset optional
        // field is reported by its raw text.
        if (raw != null && raw.TryGetValue(key, out var rawText)) return EvidenceRawPrefix + rawText;
        // An optional field whose set flag is off gives #unk instead of a number.
        if (!Filled(values, key)) return EvidenceUnknown;
        double v = N(values, key);
        // A non-finite number is marked as raw: a missing or non-numeric entry reads as NaN here,
        // giving "#raw:NaN". Finite values use round-trip text.
        return double.IsFinite(v) ? RoundTrip(v) : EvidenceRawPrefix + RoundTrip(v);
    }

    /// <summary>刻印の添え字とその数値値表現を、刻印順の 2 つ組で返す。</summary>
    private static string[] Sub(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string> raw, string name = null) =>
        new[] { name ?? key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..], NumberToken(values, key, raw) };

    private static string Json(IEnumerable<string[]> rows)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream,
            new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        writer.WriteStartArray();
        foreach (var row in rows)
        {
            writer.WriteStartArray();
            foreach (var cell in row) writer.WriteStringValue(cell);
            writer.WriteEndArray();
        }

        writer.WriteEndArray();
        // Flushing moves the writer's buffered bytes into the stream before its contents are read.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>文字列の行列を読む。形が違えば null。</summary>
    private static List<string[]> ParseRows(string token)
    {
        try
        {
            using var doc = JsonDocument.Parse(token);
            // The root has to be an array, so an object or scalar token gives null.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // Every row has to be an array of strings only, or the whole result is null. Rows
                // may differ in length.
                if (row.ValueKind != JsonValueKind.Array
                    || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                    return null;
                rows.Add(row.EnumerateArray().Select(c => c.GetString()).ToArray());
            }

            return rows;
        }
        catch (JsonException)
        {
            // Malformed JSON gives null instead of throwing, which matches the shape checks above.
            return null;
        }
    }

    /// <summary>SHA-256 の先頭 12 桁（小文字 16 進）。</summary>
    private static string Digest12(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];

    /// <summary>外形の根拠トークン。</summary>
    public static string OuterToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        switch (OuterSource(values))
        {
            case "svg":
                var svg = SvgOutline(values);
                // A missing or unreadable SVG outline gives "svg:#unk:" with an empty digest part.
                if (svg == null) return $"svg:{EvidenceUnknown}:";
                // An empty resource name is replaced by #unk. The digest covers only the canonical
                // "rings" node, or the literal text "null" when there is none.
                return $"svg:{(svg.Resource.Length > 0 ? svg.Resource : EvidenceUnknown)}:"
                    + Digest12(svg.Get("rings") is { } rings ? CookieCutterJson.Canonical(rings) : "null");
            case DrawNamespace:
                // The drawing is hashed through its canonical content form, so differently written
                // texts that canonicalize the same share a token.
                return "draw:" + Digest12(CanonicalContent("o.draw", T(values, "o.draw")));
            default:
                // The library key is written trimmed and unhashed; an empty key gives just "lib:".
                return "lib:" + OuterLibraryKey(values);
        }
    }

    /// <summary>図柄の根拠トークン。図柄を使わなければ #na、読めない項目列は生値の要約。</summary>
    public static string ArtToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (!ArtOn(values)) return EvidenceNotApplied;
        var items = Items(values);
        // Unreadable items text is not parsed further; its raw text is hashed and marked with the
        // raw prefix.
        if (items == null) return EvidenceRawPrefix + Digest12(T(values, "i.items"));
        var rows = items.Select(it =>
        {
            // Point geometry takes priority; "rings" is used only when an item has no "pts".
            var geometry = it.Get("pts") ?? it.Get("rings");
            // A missing width is written as the bare literal null.
            var width = it.Width is { } w ? CookieCutterJson.FormatNumber(w) : "null";
            // The fill rule is kept only for fill items. All other items write the string "null",
            // which Serialize turns into a quoted "null".
            var rule = it.IsFill ? it.Rule : "null";
            // Geometry and sub-shapes are joined with "|" and hashed together, so a change to
            // either one changes the row's digest.
            var shape = (geometry is { } g ? CookieCutterJson.Canonical(g) : "null") + "|"
                + (it.Get("subs") is { } s ? CookieCutterJson.Canonical(s) : "null");
            // Each row is hand-built as a JSON array: id, kind, rule and shape digest are
            // serialized as JSON strings, while width is inserted as number text.
            return "[" + JsonSerializer.Serialize(it.Id) + "," + JsonSerializer.Serialize(it.Kind) + "," + width + ","
                + JsonSerializer.Serialize(rule) + "," + JsonSerializer.Serialize(Digest12(shape)) + "]";
        });
        // The rows are hashed again as one array, so the token is 12 hex digits and depends on
        // item order.
        return Digest12("[" + string.Join(",", rows) + "]");
    }
}
