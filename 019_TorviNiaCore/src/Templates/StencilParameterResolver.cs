using System.Globalization;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver {
    /// <summary>"root": the lettering root (font/flip/line offsets).</summary>
    public const string RootKey = "root";

    /// <summary>
    /// The artwork item namespace (so glyph contours cannot collide with
    /// library items).
    /// </summary>
    public const string DrawNamespace = "draw";

    /// <summary>Numeric tolerance for "differs from the recorded value".</summary>
    private const double Eps = 1e-9;

    // =================================================================
    // Evidence values. A crop constraint whose source cannot supply its
    // frame is recorded with one of these sentinels, never with "" or 0:
    //   #na          - constraint not applied at this crop;
    //   #unk         - applied, but the source value cannot be obtained;
    //   "#raw:" + t. - a content value whose text cannot be parsed
    //                  (its raw text is preserved in t).
    // =================================================================
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";

    /// <summary>Default hole diameter.</summary>
    public const double DefaultHoleDiameter = 4.0;

    /// <summary>SVG ring roles for the fitted outer</summary>
    public const string SvgRoleOuter = "outer";
    public const string SvgRoleInner = "inner";

    /// <summary>Fraction of the stage used when fitting an imported SVG contour.</summary>
    public const double SvgFitFactor = 0.8;


    /// <summary>Dialog resource prefix (user_authored.txt §7).</summary>
    public const string ResourcePrefix = "TemplateUi.Stencil.";

    // Composite-value separators (user_authored.txt §7): the stored
    // session-document format of list values.
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>The glyph (t{line}, Index) for align-key matching.</summary>
    public static string GlyphKey(int line, int index, string character)
        => "t" + line.ToString(CultureInfo.InvariantCulture) + ":"
           + index.ToString(CultureInfo.InvariantCulture) + ":" + character;

    /// <summary>One island (ring index + hole index) of one glyph.</summary>
    public static string GlyphIslandKey(int line, int index, string character, int contour)
        => GlyphKey(line, index, character) + "/c" + contour.ToString(CultureInfo.InvariantCulture);

    /// <summary>The item (its stable id, e.g. lib:std@1/circle/s).</summary>
    public static string ItemKey(string itemId) => $"item:{itemId}";

    /// <summary>One island of an item (ring index + hole index), so one ring / one hole of an artwork contour can be the measuring target too.</summary>
    public static string ItemIslandKey(string itemId, int ring, int hole)
        => ItemKey(itemId) + "/r" + ring.ToString(CultureInfo.InvariantCulture)
           + "h" + hole.ToString(CultureInfo.InvariantCulture);

    /// <summary>One opening (its own stable id).</summary>
    public static string HoleOpeningKey(string holeId) => $"hole:{holeId}";

    /// <summary>
    /// Decode a key (fail-closed: <see cref="StencilAnchorKey"/> of kind
    /// "other").
    /// </summary>
    public static StencilAnchorKey ParseAnchorKey(string key) {
        string k = key ?? "";
        if (k == RootKey) {
            return new(RootKey, 0, -1, "", "", "");
        }
        if (k.StartsWith("enc:", StringComparison.Ordinal)) {
            return new("enc", 0, -1, "", "", "");
        }
        if (k.StartsWith("item:", StringComparison.Ordinal)) {
            string rest = k["item:".Length..];
            // A trailing "/rHhI" (optionally followed by "#N") names one
            // island of the item; the rest of the path is the item id.
            int slash = rest.LastIndexOf('/');
            // LastIndexOf keeps slashes inside the item id. For example,
            // "item:lib:std@1/circle/s/r0h1" gives id "lib:std@1/circle/s" and tail "/r0h1". The
            // slash > 0 test means the id is never empty, so "item:/r0h1" keeps "/r0h1" as the id.
            if (slash > 0
                && IsRingTail(rest[(slash + 1)..])) {
                // The stored tail keeps its leading slash ("/r0h1"), which matches the shape of
                // the glyph tail ("/c0").
                return new("item", 0, -1, "", rest[slash..], rest[..slash]);
            }
            // A last segment that is not a ring tail (such as "/s") stays part of the id.
            return new("item", 0, -1, "", "", rest);
        }
        // Glyph keys have the form "t{line}:{index}:{character}[/c{n}]", and only lines 1 and 2
        // are accepted. For example, "t1:12:A/c0" decodes to line 1, index 12, character "A" and
        // tail "/c0". Anything else falls through to "other".
        if (k.Length > 4 && k[0] == 't' && k[1] is '1' or '2' && k[2] == ':') {
            // The index runs from position 3 up to the second colon, so an empty index ("t1::A")
            // is rejected by the second > 3 test.
            int second = k.IndexOf(':', 3);
            // NumberStyles.None rejects signs and spaces, so the glyph index can never be negative
            // here.
            if (second > 3
                && int.TryParse(k.AsSpan(3, second - 3), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int glyphIndex)
                && second + 1 < k.Length
                && System.Text.Rune.DecodeFromUtf16(
                    k.AsSpan(second + 1), out System.Text.Rune glyphRune, out int glyphLength)
                    == System.Buffers.OperationStatus.Done) {
                // Whatever follows the character must be empty or start with "/c". Otherwise the
                // key is not a glyph key and reads as "other".
                string tail = k[(second + 1 + glyphLength)..];
                if (tail.Length == 0 || tail.StartsWith("/c", StringComparison.Ordinal)) {
                    // k[1] - '0' turns the line digit '1' or '2' into the number 1 or 2.
                    return new("glyph", k[1] - '0', glyphIndex, glyphRune.ToString(), tail, "");
                }
            }
        }
        return new("other", 0, -1, "", "", "");
    }

    /// <summary>
    /// "rHhI" (ring H, hole I), optionally followed by "#N".
    /// </summary>
    private static bool IsRingTail(string tail) {
        int i = 0;
        if (i >= tail.Length || tail[i++] != 'r') {
            return false;
        }

        int start = i;
        while (i < tail.Length && char.IsAsciiDigit(tail[i])) {
            i++;
        }

        // At least one ring digit is required before 'h'.
        if (i == start || i >= tail.Length || tail[i++] != 'h') {
            return false;
        }

        start = i;
        while (i < tail.Length && char.IsAsciiDigit(tail[i])) {
            i++;
        }

        if (i == start) {
            return false;
        }

        if (i == tail.Length) {
            return true;
        }

        // After the hole digits, only '#' followed by at least one digit may come.
        if (tail[i++] != '#' || i == tail.Length) {
            return false;
        }

        while (i < tail.Length) {
            if (!char.IsAsciiDigit(tail[i])) {
                return false;
            }

            i++;
        }

        return true;
    }

    // =================================================================
    // Bridges (user_authored.txt §6)
    // =================================================================
    /// <summary>
    /// Exact double: keeping a bridge never snaps its numbers to a shown step
    /// (docs/tolerance_positioning.md §5.2). Non-array / = not all-valid
    /// rows ⇒ null (fail-closed).
    /// </summary>
    public static IReadOnlyList<StencilBridge>? ParseBridges(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return [];
        }

        JsonElement? json = CookieCutterJson.Parse(text);
        if (json is not { ValueKind: JsonValueKind.Array }) {
            return null;
        }

        List<StencilBridge> bridges = new(json.Value.GetArrayLength());
        foreach (JsonElement element in json.Value.EnumerateArray()) {
            StencilBridge? bridge = StencilBridge.FromJson(element);
            if (bridge == null) {
                return null;
            }

            bridges.Add(bridge);
        }

        return bridges;
    }

    /// <summary>The raw bridges (null ⇒ unreadable).</summary>
    public static IReadOnlyList<StencilBridge>? Bridges(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ParseBridges(T(values, "br.items"));

    /// <summary>Serialise to the stored format (exact-double; never snaps).</summary>
    public static string FormatBridges(IEnumerable<StencilBridge> bridges) {
        ArgumentNullException.ThrowIfNull(bridges);
        return "[" + string.Join(",", bridges.Select(b => b.Json)) + "]";
    }

    /// <summary>
    /// The next free bridge id (counter first, list fallback).
    /// Pure: the caller writes the returned values back; nothing is
    /// written here.
    /// </summary>
    public static (string Id, int Number) NextBridgeId(
        IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        int number = NextNumber(values, "br.n",
            (Bridges(values) ?? []).Select(b => b.Id), "b");
        return ($"b{number.ToString(CultureInfo.InvariantCulture)}", number);
    }

    /// <summary>
    /// Counter first, then the ids present (fail-closed to 0); the result is
    /// above both, so a counter that drifts below an existing id can never
    /// hand out an id twice.
    /// </summary>
    private static int NextNumber(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string counterKey,
        IEnumerable<string> ids, string prefix) {
        double counter = N(values, counterKey);
        // A negative counter clamps to 0 and a fractional one truncates, so 3.7 reads as 3. NaN
        // (missing) also reads as 0.
        int number = double.IsFinite(counter) ? (int)Math.Max(0, counter) : 0;
        foreach (string id in ids) {
            // With NumberStyles.None, "b07" still counts as 7, while ids such as "b-1", "bx" or
            // ids under another prefix are skipped. For example, counter 3 with ids b2 and b5
            // gives 6.
            if (id.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(id.AsSpan(prefix.Length),
                    NumberStyles.None, CultureInfo.InvariantCulture, out int n)) {
                number = Math.Max(number, n);
            }
        }

        // The result is always at least 1, even with no counter and no ids.
        return number + 1;
    }

    /// <summary>
    /// Where a bridge sits once the drawn line has moved: the bridge is kept
    /// in the drawn line's frame, so the frame change that moves the drawing
    /// re-places the bridge. Either frame unknown = the recorded placement.
    /// </summary>
    public static StencilBridgePlacement PlaceBridge(
        StencilBridge bridge, StencilFrame? recorded, StencilFrame? current) {
        ArgumentNullException.ThrowIfNull(bridge);
        // If either frame is missing, the bridge stays exactly where it was recorded, so
        // BridgeMoved reports false.
        if (recorded is not { } from || current is not { } to) {
            return new(bridge.Cx, bridge.Cy, bridge.Angle,
                bridge.Length, bridge.Width);
        }

        // The ratio of the two scales carries the size change. A recorded scale of 0 (or smaller
        // than 1e-12) falls back to ratio 1 instead of dividing by zero.
        double k = from.Scale > 1e-12 ? to.Scale / from.Scale : 1;
        // Rotations are stored in degrees, so only the difference between them is converted to
        // radians.
        double theta = (to.Rotation - from.Rotation)
                       * Math.PI / 180d;
        double cos = Math.Cos(theta);
        double sin = Math.Sin(theta);
        // The bridge centre is taken relative to the recorded origin, rotated and scaled, then
        // moved to the current origin. For example, with recorded origin (0,0), scale 1, rotation
        // 0, and current origin (10,0), scale 2, rotation 90, a bridge at (1,0) lands at (10,2).
        // Its angle grows by 90 and its length doubles.
        double dx = bridge.Cx - from.Ox;
        double dy = bridge.Cy - from.Oy;
        return new StencilBridgePlacement(
            to.Ox + k * (cos * dx - sin * dy),
            to.Oy + k * (sin * dx + cos * dy),
            bridge.Angle + (to.Rotation - from.Rotation),
            bridge.Length * k,
            bridge.Width);
    }

    /// <summary>True when the placed line differs from the recorded one.</summary>
    public static bool BridgeMoved(StencilBridgePlacement placed, StencilBridge bridge) {
        ArgumentNullException.ThrowIfNull(bridge);
        // Every part is compared with the absolute tolerance Eps (1e-9), so rounding noise from
        // the cos/sin round trip does not count as a move.
        return Math.Abs(placed.Cx - bridge.Cx) > Eps
               || Math.Abs(placed.Cy - bridge.Cy) > Eps
               || Math.Abs(placed.Angle - bridge.Angle) > Eps
               || Math.Abs(placed.Length - bridge.Length) > Eps
               || Math.Abs(placed.Width - bridge.Width) > Eps;
    }

    /// <summary>
    /// The item frame (offset, scale, rotation) of a listed item; null when
    /// artwork is off or the item is not listed. Non-finite parts read as 0
    /// (the scale as 1).
    /// </summary>
    public static StencilFrame? ItemAnchorFrame(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string itemId) {
        ArgumentNullException.ThrowIfNull(values);
        // !All(x.Id != itemId) is true only when at least one listed item has this id. An empty
        // list therefore gives null.
        if (ArtOn(values) && Items(values) is { } items
            && !items.All(x => x.Id != itemId)) {
            double rot0 = Or0(N(values, "i.dx"));
            double rot1 = Or0(N(values, "i.dy"));
            // The scale is stored as a percentage: 150 reads as 1.5. Zero or a non-finite value
            // reads as 1, so the frame never collapses.
            double rot2 = N(values, "i.sc");
            return new StencilFrame(rot0, rot1,
                double.IsFinite(rot2) && rot2 != 0 ? rot2 / 100d : 1,
                Or0(N(values, "i.rot")));
        }

        return null;
    }

    /// <summary>
    /// Not-a-number / infinity read as 0 (a malformed token must fall back,
    /// never enter the math).
    /// </summary>
    private static double Or0(double v) => double.IsFinite(v) ? v : 0;

    /// <summary>One authored per-element field (E, docs/tolerance_positioning.md).</summary>
    private static double ElementValue(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilElementKey e) {
        // Fields of group "br" are looked up among the bridges, and every other group among the
        // holes. An unreadable list or an unknown id gives NaN.
        if (e.Group == "br") {
            if (Bridges(values)?.FirstOrDefault(x => x.Id == e.Id) is { } bridge) {
                return BridgeNumber(bridge, e.Field);
            }

            return double.NaN;
        }

        if (Holes(values)?.FirstOrDefault(x => x.Id == e.Id) is { } hole) {
            return HoleNumber(hole, e.Field);
        }

        return double.NaN;
    }

    /// <summary>
    /// Any field name other than cx, cy, ang or len reads the width.
    /// </summary>
    private static double BridgeNumber(StencilBridge b, string field)
        => field == "cx" ? b.Cx : field == "cy" ? b.Cy
           : field == "ang" ? b.Angle : field == "len" ? b.Length : b.Width;

    /// <summary>
    /// Any field name other than d or x reads Y.
    /// </summary>
    private static double HoleNumber(StencilHole h, string field)
        => field == "d" ? h.Diameter : field == "x" ? h.X : h.Y;

    /// <summary>
    /// Write one per-element field back into its owning list (the matching
    /// record only, everything else verbatim). Silently ignores a value that
    /// is not a number.
    /// </summary>
    private static void WriteElement(
        Dictionary<string, TemplateParameterValue> values, StencilElementKey e,
        TemplateParameterValue value) {
        // Integer, text or other value kinds leave the lists untouched.
        if (value is not TemplateNumberValue(double number)) {
            return;
        }

        // A missing list, an unreadable list or an unknown id changes nothing. This keeps a bad
        // write from replacing unreadable stored text.
        if (e.Group == "br") {
            if (Bridges(values) is not { } bridges
                || bridges.All(b => b.Id != e.Id)) {
                return;
            }

            // Exact double (keeping a bridge never snaps its numbers).
            values["br.items"] = new TemplateTextValue(
                FormatBridges(bridges.Select(
                    b => b.Id == e.Id ? b.WithNumber(e.Field, number) : b)));
            return;
        }

        if (Holes(values) is not { } holes
            || holes.All(h => h.Id != e.Id)) {
            return;
        }

        // Holes are positions: exact double, no step (docs/tolerance_positioning.md §5.2).
        values["hole.items"] = new TemplateTextValue(
            FormatHoles(holes.Select(
                h => h.Id == e.Id ? h.WithNumber(e.Field, number) : h)));
    }

    /// <summary>
    /// The registry key of a bundled library graphic: namespace `lib:{key}@1`,
    /// item id `lib:{key}@1/gNN`. One rule, used by both the palette entry and
    /// the reset target.
    /// </summary>
    public static string GraphicNamespace(string graphicKey)
        => $"lib:{graphicKey}@1";

    public static string GraphicItemId(string graphicKey, int index)
        => ItemId(GraphicNamespace(graphicKey), "g" + index.ToString("00", CultureInfo.InvariantCulture));

    /// <summary>
    /// The namespace of an SVG frame (who owns the item). Shared by the library
    /// palette entries and the per-copy reference, so the two can never drift
    /// apart.
    /// </summary>
    public static string SvgNamespace(string resource)
        => "svg:" + resource;

    /// <summary>
    /// The whole item id "{namespace}/{path}", in one rule.
    /// </summary>
    public static string ItemId(string ns, string path) => ns + "/" + path;

    /// <summary>The display name: "parent/oN" for a drawing id, else the item's own name.</summary>
    public static string ItemName(CookieCutterItem item) {
        ArgumentNullException.ThrowIfNull(item);
        string[] parts = item.Id.Split('/');
        // Only a last segment of 'o' followed by digits, in an id with at least three parts,
        // counts as a drawing id. For example, "draw/x/o12" shows as "x/o12", while "draw/o12"
        // keeps the item's own name.
        if (parts.Length >= 3
            && parts[^1].Length >= 2
            && parts[^1][0] == 'o' && parts[^1].Skip(1).All(char.IsAsciiDigit)) {
            return parts[^2] + "/" + parts[^1];
        }

        return item.Name;
    }

    // =================================================================
    // Content parameters (user_authored.txt §2/§3)
    // =================================================================
    /// <summary>
    /// Strict format (missing part / broken number → null = editor restores
    /// the previous value); the format rule is in
    /// CookieCutterParameterResolver.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> ParseItems(string? text) => CookieCutterParameterResolver.ParseItems(text);

    public static IReadOnlyList<CookieCutterItem> Items(IReadOnlyDictionary<string, TemplateParameterValue> values) => ParseItems(T(values, "i.items"));

    public static string FormatItems(IEnumerable<CookieCutterItem> items) => CookieCutterParameterResolver.FormatItems(items);

    /// <summary>
    /// The editor-authored drawing (null when none). Each store has its own
    /// strict format.
    /// </summary>
    public static CookieCutterDrawing? Drawing(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => CookieCutterJson.Parse(T(values, "o.draw")) is { } s
            ? CookieCutterDrawing.FromJson(s) : null;

    public static CookieCutterSvgOutline? SvgOutline(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => CookieCutterJson.Parse(T(values, "o.svg")) is { } s
            ? CookieCutterSvgOutline.FromJson(s) : null;

    public static CookieCutterSvgReference? SvgReference(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => CookieCutterJson.Parse(T(values, "i.svg")) is { } s
            ? CookieCutterSvgReference.FromJson(s) : null;

    public static CookieCutterTraceReference? Trace(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => CookieCutterJson.Parse(T(values, "tr")) is { } s
            ? CookieCutterTraceReference.FromJson(s) : null;

    /// <summary>
    /// [[x, y], …] (no envelope). Absent "" = an empty split; null only when
    /// the text exists but fails the split format (editor restores).
    /// </summary>
    public static IReadOnlyList<(double Cx, double Cy)> ParseSplit(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return [];
        }

        JsonElement? json = CookieCutterJson.Parse(text);
        // A literal JSON null is read as an empty split, the same as blank text.
        if (json is { ValueKind: JsonValueKind.Null }) {
            return [];
        }

        if (json is not { ValueKind: JsonValueKind.Array }) {
            return null;
        }

        List<(double, double)> split = new(json.Value.GetArrayLength());
        foreach (JsonElement pair in json.Value.EnumerateArray()) {
            // Each entry must be exactly a two-number array with finite values. One bad entry
            // rejects the whole list.
            if (pair.ValueKind != JsonValueKind.Array
                || pair.GetArrayLength() != 2
                || pair[0].ValueKind != JsonValueKind.Number
                || pair[1].ValueKind != JsonValueKind.Number
                || !double.IsFinite(pair[0].GetDouble())
                || !double.IsFinite(pair[1].GetDouble())) {
                return null;
            }

            split.Add((pair[0].GetDouble(), pair[1].GetDouble()));
        }

        return split;
    }

    public static IReadOnlyList<(double Cx, double Cy)> PathSplit(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => ParseSplit(T(values, "pa.split"));

    /// <summary>
    /// Serialise the split points; an empty list (no breaks) serialises to "".
    /// </summary>
    public static string FormatSplit(IEnumerable<(double Cx, double Cy)> split) {
        ArgumentNullException.ThrowIfNull(split);
        List<string> points = split.Select(s =>
            "[" + CookieCutterJson.FormatNumber(s.Cx) + ","
            + CookieCutterJson.FormatNumber(s.Cy) + "]").ToList();
        // An empty list gives "" rather than "[]", so it is stored the same way as an absent
        // split.
        return points.Count == 0 ? "" : "[" + string.Join(",", points) + "]";
    }

    /// <summary>Per-part format errors ahead of the save (fail-closed).</summary>
    public static IReadOnlyList<(string Id, string Message)> ContentErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        List<(string Id, string Message)> errors = [];
        foreach (string key in StencilTemplateDefinition.ContentKeys) {
            string text = T(values, key);
            // Blank content is never reported, because an absent value is a valid empty value.
            if (string.IsNullOrWhiteSpace(text)) {
                continue;
            }

            bool ok = key switch {
                "i.items" => ParseItems(text) != null,
                "br.items" => ParseBridges(text) != null,
                "hole.items" => ParseHoles(text) != null,
                "pa.split" => ParseSplit(text) != null,
                _ => CookieCutterJson.Parse(text) is { ValueKind: JsonValueKind.Object }
            };
            if (!ok) {
                errors.Add((key,
                    Phrase("content.unreadable", StencilTemplateDefinition.FieldLabel(key))));
            }
        }

        return errors;
    }

    public static CookieCutterItem CanonItem(CookieCutterItem item) => CookieCutterParameterResolver.CanonItem(item);

    /// <summary>Same item = the same path + kind (order = draw order).</summary>
    public static bool SameItem(CookieCutterItem a, CookieCutterItem b) => CookieCutterParameterResolver.SameItem(a, b);


    /// <summary>
    /// Canonical form of one content value (for changed detection; null ⇒
    /// EvidenceRawPrefix + text).
    /// </summary>
    public static string CanonicalContent(string key, string text) {
        switch (key) {
            case "br.items": {
                if (string.IsNullOrWhiteSpace(text)) {
                    // Blank text and "[]" both canonicalise to "[]", so clearing a list is not
                    // seen as a change when nothing was stored.
                    return "[]";
                }

                return ParseBridges(text) is { } br
                    ? "[" + string.Join(",", br.Select(b => b.Canon().Json)) + "]"
                    : EvidenceRawPrefix + text;
            }
            case "hole.items": {
                if (string.IsNullOrWhiteSpace(text)) {
                    return "[]";
                }

                // Unreadable text canonicalises to "#raw:" plus the text itself, so two different
                // unreadable texts still compare as different.
                return ParseHoles(text) is { } h
                    ? "[" + string.Join(",", h.Select(x => x.Canon().Json)) + "]"
                    : EvidenceRawPrefix + text;
            }
            case "pa.split": {
                if (string.IsNullOrWhiteSpace(text)) {
                    // Blank text, a JSON null and an empty list all canonicalise to "null", so
                    // they compare as equal.
                    return "null";
                }

                return ParseSplit(text) is not { } s
                    ? EvidenceRawPrefix + text
                    : (s.Count == 0 ? "null" : FormatSplit(s));
            }
            default:
                return CookieCutterParameterResolver.CanonicalContent(key, text);
        }
    }

    /// <summary>
    /// The artwork crop key: canonical bridges, the cutter crop key (items +
    /// drawing + drawing ids) and canonical holes.
    /// </summary>
    public static string CropKey(IEnumerable<CookieCutterItem> items,
        IEnumerable<IEnumerable<CookieCutterPoint>> rings,
        IEnumerable<string> ids, IEnumerable<StencilBridge> bridges,
        IEnumerable<StencilHole> holes)
        => "{\"br\":[" + string.Join(",", (bridges ?? []).Select(b => b.Canon().Json)) + "]"
           + ",\"cut\":" + CookieCutterParameterResolver.CropKey(items, rings, ids)
           + ",\"hole\":[" + string.Join(",", (holes ?? []).Select(h => h.Canon().Json)) + "]}";

    public static string CropKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values) {
        ArgumentNullException.ThrowIfNull(values);
        CookieCutterDrawing? drawing = Drawing(values);
        // Unreadable lists enter the key as empty lists.
        return CropKey(
            Items(values) ?? [], drawing?.Rings ?? [], DrawIds(drawing),
            Bridges(values) ?? [], Holes(values) ?? []);
    }

    /// <summary>The closed ↔ open correspondence (full source preserved).</summary>
    public static CookieCutterToggleResult ToggleItemKind(CookieCutterItem item)
        => CookieCutterParameterResolver.ToggleItemKind(item);

    // =================================================================
    // Drawing item ids (user_authored.txt §1.3)
    // =================================================================
    public static IReadOnlyList<string> DrawIds(CookieCutterDrawing? drawing)
        => CookieCutterParameterResolver.DrawIds(drawing);

    /// <summary>
    /// The next drawing id "oN" (smallest integer strictly greater
    /// than all ids, exact match without leading zeros only).
    /// </summary>
    public static string NextDrawId(IEnumerable<string> ids)
        => CookieCutterParameterResolver.NextDrawId(ids);

    /// <summary>Items under the given namespaces, in item order.</summary>
    public static IReadOnlyList<CookieCutterItem> ItemsIn(
        IEnumerable<CookieCutterItem> items, Func<string, bool> namespaceFilter) {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(namespaceFilter);
        return [.. items.Where(i => namespaceFilter(i.Namespace))];
    }

    /// <summary>Namespace kind, by the spec §1.1 naming rule.</summary>
    public static string NamespaceKind(string ns) => ns switch {
        DrawNamespace => DrawNamespace,
        _ when ns.StartsWith("lib:", StringComparison.Ordinal) => "lib",
        _ when ns.StartsWith("svg:", StringComparison.Ordinal) => "svg",
        _ => "other"
    };

    /// <summary>Exact bounding box of the contours.</summary>
    public static (double Left, double Bottom, double Right, double Top) Bounds(
        IEnumerable<CookieCutterPoint> points)
        => CookieCutterParameterResolver.Bounds(points);


    // =================================================================
    // Reading values
    // =================================================================
    /// <summary>
    /// Numeric parameters (number or integer raw value), NaN when missing.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) {
        ArgumentNullException.ThrowIfNull(values);

        // One element's own field is stored in its owning list
        // (docs/tolerance_positioning.md §3.2/§5.4).
        if (StencilTemplateDefinition.ElementKey(id) is { } e) {
            return ElementValue(values, e);
        }

        if (!values.TryGetValue(id, out TemplateParameterValue? v)) {
            return double.NaN;
        }

        // Integer values widen to double. Text, flags and enumeration values read as NaN.
        return v switch {
            TemplateNumberValue(double number) => number,
            TemplateIntegerValue(var integer) => integer,
            _ => double.NaN
        };
    }

    /// <summary>Text parameters ("" when missing).</summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) {
        ArgumentNullException.ThrowIfNull(values);

        // A value of any other kind reads as "", the same as a missing one.
        return values.TryGetValue(id, out TemplateParameterValue? v)
               && v is TemplateTextValue(var text)
            ? text
            : "";
    }

    /// <summary>
    /// Boolean parameters; a missing one falls back. "Off" checks use
    /// <see cref="ArtOn"/>, which honours the parent too.
    /// </summary>
    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id, bool fallback = false) {
        ArgumentNullException.ThrowIfNull(values);

        // A value of any other kind reads as the fallback, the same as a missing one.
        return values.TryGetValue(id, out TemplateParameterValue? v)
               && v is TemplateBooleanValue(var on)
            ? on
            : fallback;
    }

    // An enumeration value outside the allowed options reads as the fallback.
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id,
        IReadOnlyList<string> allowed, string fallback)
        => values.TryGetValue(id, out TemplateParameterValue? v)
            && v is TemplateEnumValue(var picked) && allowed.Contains(picked)
            ? picked : fallback;

    // =================================================================
    // Optional parts (assessment §1.2)
    // =================================================================
    /// <summary>
    /// True when an identified part is present. Non-optional parts are
    /// always present.
    /// </summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) {
        // A part with an optionality flag is present only when its flag is
        // on; the flag parameter is the part's set id.
        return !StencilTemplateDefinition.IsOptional(key)
               || Flag(values, StencilTemplateDefinition.SetId(key),
                   StencilTemplateDefinition.Field(key)?.Optional ?? false);
    }

    /// <summary>Present and holds a numeric value (not missing/NaN).</summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => Filled(values, key) && double.IsFinite(N(values, key));

    /// <summary>Present keys, schema order (used for validation/save).</summary>
    public static IReadOnlyList<string> Members(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => StencilTemplateDefinition.MembersOf(values);

    /// <summary>Outer source (lib default, fail-closed).</summary>
    public static string OuterSource(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Pick(values, "o.src",
            StencilTemplateDefinition.OuterSources, "lib");

    /// <summary>Bundled-library graphic key ("" when unselected).</summary>
    public static string OuterLibraryKey(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "o.lib").Trim();

    /// <summary>
    /// The active library command's parameter description, or null when the
    /// base outer is not used or names no library command.
    /// </summary>
    public static StencilParamShape? ParamShapeOf(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => OuterSource(values) == "lib"
            ? StencilTemplateDefinition.ParamShape(OuterLibraryKey(values))
            : null;
}
