/*
 * Reads stencil settings out of a string-keyed parameter dictionary and turns them into text
 * evidence tokens. Small accessors apply per-key defaults through Flag, Pick and T, and
 * higher-level checks such as LineOn, RefOn and RefDims are built from them. RecordToken decides
 * per record key whether the record applies, then returns a plain value, a JSON array of [name,
 * value] string rows built by Json, or a 12-hex-character SHA-256 prefix from Digest12.
 * RecordCurrent runs RecordToken over every record key of a kind. When a raw dictionary is passed,
 * its entries take precedence over parsed numbers.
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

namespace TorviNia.Core.Templates
{
    public static partial class StencilParameterResolver
    {
        /// <summary>
        /// Each accessor fixes its parameter key and the fallback handed to Flag or Pick; those
        /// helpers decide when the fallback is used.
        /// </summary>
        public static bool ArtOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "i.on", false);
        public static string ArtSource(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "i.src", StencilTemplateDefinition.ArtSources, "lib");
        public static string GraphicKey(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "i.lib").Trim();
        public static bool LineEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) => Flag(values, StencilTemplateDefinition.LineKey(line, "on"), false);
        public static string LineText(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) => T(values, StencilTemplateDefinition.LineKey(line, "s"));
        public static string LineFont(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) => Pick(values, StencilTemplateDefinition.LineKey(line, "f"), StencilTemplateDefinition.Fonts, "sans");
        public static string LineAlign(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) => Pick(values, StencilTemplateDefinition.LineKey(line, "al"), StencilTemplateDefinition.Alignments, "c");
        /// <summary>
        /// Counts Unicode scalar values rather than UTF-16 units, so an emoji stored as a surrogate
        /// pair counts 1 where string.Length gives 2; null counts 0.
        /// </summary>
        public static int ScalarLength(string text) => (text ?? "").EnumerateRunes().Count();
        /// <summary>
        /// A line only counts when its flag is set and its text has a non-whitespace character, so
        /// an enabled line holding "  " is off, and TextOn is false when every line is off.
        /// </summary>
        public static bool LineOn(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) => LineEnabled(values, line) && !string.IsNullOrWhiteSpace(LineText(values, line));
        public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => StencilTemplateDefinition.TextLines.Any(n => LineOn(values, n));
        public static bool HoleOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "hole.on", false);
        /// <summary>
        /// Only these three sources carry usable dimensions; RefDims needs both the reference
        /// switched on and one of them chosen.
        /// </summary>
        public static bool SourceKnown(string source) => source == "demo" || source == "meas" || source == "conf";
        /// <summary>
        /// The "pn" reference picks from the pen source list, every other reference from the shared
        /// list, both falling back to "unrec".
        /// </summary>
        public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) => Pick(values, reference + ".src", reference == "pn" ? StencilTemplateDefinition.PenSources : StencilTemplateDefinition.Sources, "unrec");
        /// <summary>
        /// The default differs by reference: pp, pn and pa count as on when the flag is absent, any
        /// other reference counts as off.
        /// </summary>
        public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) => Flag(values, reference + ".use", reference == "pp" || reference == "pn" || reference == "pa");
        public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) => RefOn(values, reference) && SourceKnown(Source(values, reference));
        public static string PenShape(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pn.shape", StencilTemplateDefinition.PenShapes, "round");
        public static string PenShoulder(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pn.sh", StencilTemplateDefinition.PenShoulders, "none");
        public static string PathKind(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pa.kind", StencilTemplateDefinition.PathKinds, "seg");
        public static string PathReference(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "pa.ref");
        public static string PathTarget(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "pa.tgt");
        public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "out.pose", StencilTemplateDefinition.Poses, "flat");
        public static string PrintMaterial(IReadOnlyDictionary<string, TemplateParameterValue> values) => Pick(values, "pr.mat", StencilTemplateDefinition.EvidenceMaterials, "PLA");
        public static double ParseNumber(string raw) => CookieCutterParameterResolver.ParseNumber(raw);
        public static bool IsBlank(string raw) => raw is null || raw.Trim().Length == 0;
        public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

        /// <summary>
        /// Null or non-finite input gives an em dash and values within 1e-12 of zero print "0".
        /// Magnitudes below 1e-4 print with seven decimals and trailing zeros trimmed, so 0.00005
        /// gives "0.00005", and -0.00000001 trims to "-0", which is mapped to "0".
        /// </summary>
        public static string G(double? gap)
        {
            if (gap is not double v || !double.IsFinite(v)) return "—";
            if (Math.Abs(v) < 1e-12) return "0";
            if (Math.Abs(v) < 1e-4)
            {
                string text = v.ToString("F7", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                return text == "-0" ? "0" : text;
            }
            // Larger magnitudes are scaled by 10000 and passed through a 12-significant-digit text
            // form, so binary noise such as 1.4999999999999998 reads back as 1.5. Adding 0.5 and
            // flooring then rounds half away from zero to 2, before the sign is restored and R
            // formats four digits.
            double rounded = double.Parse((Math.Abs(v) * 10000).ToString("E11", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
            return R(Math.Sign(v) * Math.Floor(rounded + 0.5) / 10000, 4);
        }

        /// <summary>
        /// A missing low bound gives an em dash; bounds within 1e-12 collapse to one value,
        /// otherwise the result is "[low, high]".
        /// </summary>
        public static string GI(double? low, double high) => low is not double lowValue ? "—" : Math.Abs(high - lowValue) <= 1e-12 ? G(lowValue) : $"[{G(lowValue)}, {G(high)}]";
        /// <summary>
        /// Equal bounds print as a one-element set such as "{0.5}"; otherwise the brackets follow
        /// the closed flags, e.g. low closed and high open gives "[0, 0.5)".
        /// </summary>
        public static string IntervalText(double low, double high, bool lowClosed, bool highClosed) => Math.Abs(high - low) <= 1e-12 ? $"{{{G(low)}}}" : $"{(lowClosed ? "[" : "(")}{G(low)}, {G(high)}{(highClosed ? "]" : ")")}";
        public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Each component goes through R with its default two digits and they are joined with "×";
        /// a null list throws instead of yielding an empty string.
        /// </summary>
        public static string Size(IReadOnlyList<double> size) => string.Join("×", (size ?? throw new ArgumentNullException(nameof(size))).Select(v => R(v)));
        public static string Label(string id) => StencilTemplateDefinition.FieldLabel(id);

        /// <summary>
        /// Returns a new ordinal-keyed copy, so the caller's dictionary is not written to. Changes
        /// whose key ElementKey recognises are routed through WriteElement; any other change simply
        /// overwrites the entry, and later changes win over earlier ones.
        /// </summary>
        public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(changes);
            var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            foreach (var (key, value) in changes)
                if (StencilTemplateDefinition.ElementKey(key) is { } element) WriteElement(next, element, value);
                else next[key] = value;
            return next;
        }

        public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
        {
            ArgumentNullException.ThrowIfNull(values);
            // A key with no record condition, or whose condition excludes this kind, never
            // applies.
            var condition = StencilTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
            if (condition is null || !condition.In(kind)) return false;
            // Reference records strip their prefix: "ob.src" checks RefOn("ob"), while "x.pen"
            // maps its "pen" tail to "pn" and "x.pp" uses "pp" for RefDims. "x.fx" never applies,
            // and any other conditioned key always applies.
            return key switch
            {
                "x.holes" => HoleOn(values),
                "pp.src" or "ob.src" or "pn.src" => RefOn(values, key[..key.IndexOf('.', StringComparison.Ordinal)]),
                "x.pp" or "x.ob" or "x.pen" => RefDims(values, key[2..] is "pen" ? "pn" : key[2..]),
                "x.pa" => RefOn(values, "pa"),
                "x.fx" => false,
                _ => true
            };
        }

        /// <summary>
        /// The raw text wins even when a parsed value exists, then an unfilled key yields the
        /// unknown token. A non-finite number is still written in round-trip form but carries the
        /// raw prefix so it is marked apart from normal values.
        /// </summary>
        private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string> raw)
        {
            if (raw is not null && raw.TryGetValue(key, out var original)) return EvidenceRawPrefix + original;
            if (!Filled(values, key)) return EvidenceUnknown;
            double value = N(values, key);
            return double.IsFinite(value) ? RoundTrip(value) : EvidenceRawPrefix + RoundTrip(value);
        }

        /// <summary>
        /// The row name defaults to the part after the first dot, so "pn.us" becomes "us"; a key
        /// without a dot keeps its full name because IndexOf returns -1.
        /// </summary>
        private static string[] Sub(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string> raw, string name = null)
            => new[] { name ?? key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..], NumberToken(values, key, raw) };

        private static string[] Row(string name, string value) => new[] { name, value };

        private static string Json(IEnumerable<string[]> rows)
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                writer.WriteStartArray();
                foreach (var cell in row) writer.WriteStringValue(cell);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            // Flush must precede ToArray; otherwise bytes still buffered in the writer would be
            // missing from the returned text.
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Reads back the shape Json writes and returns null for malformed JSON, a non-array root,
        /// or any row that is not an array of only strings; "[]" gives an empty list.
        /// </summary>
        private static List<string[]> ParseRows(string token)
        {
            try
            {
                using var document = JsonDocument.Parse(token);
                if (document.RootElement.ValueKind is not JsonValueKind.Array) return null;
                var rows = new List<string[]>();
                foreach (var row in document.RootElement.EnumerateArray())
                {
                    if (row.ValueKind is not JsonValueKind.Array || row.EnumerateArray().Any(c => c.ValueKind is not JsonValueKind.String)) return null;
                    rows.Add(row.EnumerateArray().Select(c => c.GetString()).ToArray());
                }
                return rows;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Keeps the first 12 lowercase hex characters, i.e. 48 bits, of the SHA-256 of the UTF-8
        /// text.
        /// </summary>
        private static string Digest12(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 12);

        /// <summary>
        /// An SVG outer shape combines its resource name with a digest of its canonical rings, and
        /// a missing outline gives a fixed unknown form. Drawn shapes digest their canonical
        /// content, and every other source falls to the library key.
        /// </summary>
        public static string OuterToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            switch (OuterSource(values))
            {
                case "svg":
                    var outline = SvgOutline(values);
                    return outline is null ? "svg:#unk:" : $"svg:{(outline.Resource.Length > 0 ? outline.Resource : EvidenceUnknown)}:{Digest12(outline.Get("rings") is JsonElement rings ? CookieCutterJson.Canonical(rings) : "null")}";
                case DrawNamespace: return $"draw:{Digest12(CanonicalContent("o.draw", T(values, "o.draw")))}";
                default: return "lib:" + OuterLibraryKey(values);
            }
        }

        /// <summary>
        /// Art switched off yields the not-applied token; item text that does not parse is digested
        /// as raw text so edits to it still change the token.
        /// </summary>
        public static string ArtToken(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (!ArtOn(values)) return EvidenceNotApplied;
            var items = Items(values);
            if (items is null) return EvidenceRawPrefix + Digest12(T(values, "i.items"));
            // Each item becomes [id, kind, width, rule, digest], where width is null when absent
            // and the rule only counts for fill items. Point data is preferred over rings, and
            // sub-paths and the closed flag are folded into the digest.
            var encoded = items.Select(it =>
            {
                var data = it.Get("pts") ?? it.Get("rings");
                string width = it.Width is double value ? CookieCutterJson.FormatNumber(value) : "null";
                string rule = it.IsFill ? it.Rule : "null";
                string attrs = (data is JsonElement d ? CookieCutterJson.Canonical(d) : "null") + "|" + (it.Get("subs") is JsonElement s ? CookieCutterJson.Canonical(s) : "null") + "|" + (it.Closed ? "1" : "0");
                return $"[{JsonSerializer.Serialize(it.Id)},{JsonSerializer.Serialize(it.Kind)},{width},{JsonSerializer.Serialize(rule)},{JsonSerializer.Serialize(Digest12(attrs))}]";
            });
            return Digest12("[" + string.Join(",", encoded) + "]");
        }

        /// <summary>
        /// Unparseable bridge text is digested raw. A bridge listed as stale keeps only its id, a
        /// "#stale" marker and its island, so its field values stop affecting the token. Others
        /// list the id, every bridge field in BridgeFields order, then the island name, empty when
        /// there is no anchor.
        /// </summary>
        public static string BridgeToken(IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, IReadOnlyDictionary<string, string> raw = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            var bridges = Bridges(values);
            if (bridges is null) return EvidenceRawPrefix + Digest12(T(values, "br.items"));
            return Digest12(Json(bridges.Select(b =>
            {
                string island = b.Anchor?.Island ?? "";
                return facts.StaleBridges.Contains(b.Id)
                    ? new[] { b.Id, "#stale", island }
                    : StencilTemplateDefinition.BridgeFields.Select(f => BridgeFieldToken(b, f, raw)).Prepend(b.Id).Append(island).ToArray();
            })));
        }

        /// <summary>
        /// Uses the same precedence as NumberToken, keyed per bridge and field, but has no unknown
        /// state because BridgeNumber always returns a number.
        /// </summary>
        private static string BridgeFieldToken(StencilBridge b, string field, IReadOnlyDictionary<string, string> raw)
        {
            if (raw is not null && raw.TryGetValue(StencilTemplateDefinition.BridgeKey(b.Id, field), out var original)) return EvidenceRawPrefix + original;
            double value = BridgeNumber(b, field);
            return double.IsFinite(value) ? RoundTrip(value) : EvidenceRawPrefix + RoundTrip(value);
        }

        /// <summary>
        /// The hole's fields are joined with "/" in HoleFields order, each using raw text first and
        /// the raw prefix for non-finite values.
        /// </summary>
        private static string HoleToken(StencilHole h, IReadOnlyDictionary<string, string> raw)
            => string.Join("/", StencilTemplateDefinition.HoleFields.Select(f =>
            {
                if (raw is not null && raw.TryGetValue(StencilTemplateDefinition.HoleKey(h.Id, f), out var original)) return EvidenceRawPrefix + original;
                double value = HoleNumber(h, f);
                return double.IsFinite(value) ? RoundTrip(value) : EvidenceRawPrefix + RoundTrip(value);
            }));

        public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, StencilRecordFacts facts, string kind, IReadOnlyDictionary<string, string> raw = null, string official = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            // Every key first passes RecordApplies, so a switched-off reference or a kind outside
            // the condition yields the not-applied token before any value is read.
            if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
            switch (key)
            {
                case "geo.body":
                    // A non-empty official body signature wins over the one in facts; with
                    // neither, the unknown token is returned.
                    return official is { Length: > 0 } ? official : facts.BodySignature is { Length: > 0 } signature ? signature : EvidenceUnknown;
                case "out.pose": return Pose(values);
                case "x.plate": return Json(new[] { Row("src", OuterToken(values)) }.Concat(ShapeKeys(values).Select(k => Sub(values, k, raw))).Append(Sub(values, "k.t", raw)));
                case "x.holes": return Json((Holes(values) ?? Array.Empty<StencilHole>()).Select(h => Row(h.Id, HoleToken(h, raw))));
                case "x.content":
                    bool art = ArtOn(values);
                    // The count "n" is 0 when art is off and also when the item text does not
                    // parse; transform rows are only added while art is on.
                    var rows = new List<string[]> { Row("items", ArtToken(values)), Row("n", (art ? (Items(values)?.Count ?? 0) : 0).ToString(CultureInfo.InvariantCulture)) };
                    if (art) rows.AddRange(ArtTransformKeys.Select(k => Sub(values, k, raw)));
                    foreach (int n in StencilTemplateDefinition.TextLines) if (LineOn(values, n))
                    {
                        string suffix = n.ToString(CultureInfo.InvariantCulture);
                        rows.Add(new[] { "text" + suffix, LineText(values, n) });
                        rows.Add(new[] { "font" + suffix, LineFont(values, n) });
                        rows.Add(new[] { "al" + suffix, LineAlign(values, n) });
                        rows.AddRange(LineLayoutKeys(n).Select(k => Sub(values, k, raw, k[(k.IndexOf('.', StringComparison.Ordinal) + 1)..] + suffix)));
                    }
                    return Json(rows);
                case "x.bridges":
                    string[][] countRow = new[] { Row("br", BridgeToken(values, facts, raw)), null };
                    // The second row counts parsed bridges, giving 0 when the bridge text does not
                    // parse.
                    countRow[1] = Row("nb", (Bridges(values)?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                    return Json(countRow);
                case "x.chk": return Json(ChecksKeys.Select(k => Sub(values, k, raw)));
                case "x.pen":
                    string shoulder = PenShoulder(values);
                    var pen = new List<string[]> { Row("shape", PenShape(values)), Row("sh", shoulder) };
                    pen.AddRange(PenBaseKeys.Select(k => Sub(values, k, raw)));
                    // The "us" value is recorded for any shoulder but "none", while "dsh" is only
                    // added for "known".
                    if (shoulder != "none") pen.Add(Sub(values, "pn.us", raw));
                    if (shoulder == "known") pen.Add(Sub(values, "pn.dsh", raw));
                    return Json(pen);
                case "x.pp": return Json(PaperKeys.Select(k => Sub(values, k, raw)));
                case "x.pa":
                    string pathKind = PathKind(values);
                    var path = new List<string[]> { Row("kind", pathKind), Row("ref", PathReference(values)), Row("tgt", PathTarget(values)), Row("split", CanonicalContent("pa.split", T(values, "pa.split"))) };
                    // Item-based paths skip the point coordinates, so those values do not change
                    // the token for that kind.
                    if (pathKind != "item") path.AddRange(PathPointKeys.Select(k => Sub(values, k, raw)));
                    return Json(path);
                case "x.ob": return Json(ObstacleKeys.Select(k => Sub(values, k, raw)));
                case "x.mv": return Json(MotionKeys.Select(k => Sub(values, k, raw)));
                case "x.fx": return EvidenceNotApplied;
                case "pr.mat": return PrintMaterial(values);
            }
            // Keys that no case handles fall back by type: numbers via NumberToken, booleans as
            // "true"/"false", enums as stored, and blank text, missing or other values as unknown.
            if (StencilTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
            return values.GetValueOrDefault(key) switch
            {
                TemplateBooleanValue value => value.Value ? "true" : "false",
                TemplateEnumValue value => value.Value,
                TemplateTextValue value => value.Value.Trim().Length == 0 ? EvidenceUnknown : value.Value,
                _ => EvidenceUnknown
            };
        }

        /// <summary>
        /// Yields one pair per record key, in the order RecordKeys returns them; records that do
        /// not apply stay in the list with the not-applied token instead of being dropped.
        /// </summary>
        public static IReadOnlyList<(string Key, string Token)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, string kind, IReadOnlyDictionary<string, string> raw = null, string official = null)
        {
            ArgumentNullException.ThrowIfNull(values);
            ArgumentNullException.ThrowIfNull(facts);
            var rows = new List<(string, string)>();
            rows.AddRange(StencilTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
            return rows;
        }
    }
}
