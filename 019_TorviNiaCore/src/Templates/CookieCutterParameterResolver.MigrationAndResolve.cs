/*
 * Turns a template's parameter values and raw field text into a CookieCutterSpec, keeps a JSON
 * migration log under "id.log", and reads SVG outlines. Resolve reads each group of fields into
 * its own sub-spec (outer, inner, text, cutter, stamp, material, support, obstacle, motion,
 * output, trace), then turns field errors into issue descriptors. MigrationLog and AppendMigration
 * share one JSON layout: AppendMigration reads the stored log through MigrationLog, adds an entry
 * and writes it back with the same keys, so the two round-trip. ReadSvg parses the SVG, then sorts
 * its items into fill loops and stroke lines while rewording diagnostics and recording losses.
 */
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// Reads a template's parameter values, possibly part-way through being typed, together with the raw text of
/// the entry fields, into a <see cref="CookieCutterSpec"/>. It also keeps the template's migration log and
/// reads SVG outlines.
/// </summary>
public static partial class CookieCutterParameterResolver
{
    /// <summary>
    /// Read the migration log stored under <c>id.log</c>. An empty log is readable. A log that does not parse,
    /// or that holds an entry of the wrong shape, comes back empty and unreadable.
    /// </summary>
    public static (IReadOnlyList<CookieCutterMigration>, bool) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Yields null unless the property exists, is a JSON number and fits in an Int32, so 3.5 or
        // 3e10 count as missing and reject the entry.
        static int? Int(JsonElement element, string name) =>
            element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : null;
        // Only JSON true or false are accepted; the string "true" yields null.
        static bool? Bool(JsonElement element, string name) =>
            element.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.GetBoolean() : null;
        // A JSON null or a number yields null here, which rejects the entry like a missing
        // property.
        static string? Str(JsonElement element, string name) =>
            element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

        ArgumentNullException.ThrowIfNull(values);
        var text = T(values, "id.log");
        // Empty text means no log has been written yet, so it returns readable (true), unlike a
        // log that fails to parse.
        if (text.Length == 0) return (Array.Empty<CookieCutterMigration>(), true);
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A root that is not an array makes the whole log unreadable.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return (Array.Empty<CookieCutterMigration>(), false);
            var log = new List<CookieCutterMigration>();
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Reading is all-or-nothing: one malformed entry discards every entry, not just
                // itself.
                if (entry.ValueKind != JsonValueKind.Object) return (Array.Empty<CookieCutterMigration>(), false);
                if (Str(entry, "at") is not { } at || Str(entry, "how") is not { } how
                    || Int(entry, "r1") is not { } ruleTo || Int(entry, "v0") is not { } instanceFrom
                    || Int(entry, "v1") is not { } instanceTo
                    || !entry.TryGetProperty("m", out var membersElement) || membersElement.ValueKind != JsonValueKind.Object)
                    return (Array.Empty<CookieCutterMigration>(), false);
                // Ordinal keys; if the JSON repeats a member name, the later value overwrites the
                // earlier one through the indexer.
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var member in membersElement.EnumerateObject())
                {
                    var v = member.Value;
                    if (v.ValueKind != JsonValueKind.Object
                        || Str(v, "g0") is not { } g0 || Str(v, "g1") is not { } g1
                        || Bool(v, "same") is not { } same
                        || Int(v, "b0") is not { } b0 || Int(v, "b1") is not { } b1)
                        return (Array.Empty<CookieCutterMigration>(), false);
                    members[member.Name] = (g0, g1, same, b0, b1);
                }
                // "r0" is not checked above, so a missing or null "r0" gives a null RuleFrom
                // rather than rejecting the entry, matching the explicit null AppendMigration
                // writes.
                log.Add(new CookieCutterMigration(at, how, Int(entry, "r0"), ruleTo, instanceFrom, instanceTo, members));
            }
            return (log, true);
        }
        catch (JsonException)
        {
            // Malformed JSON text lands here and is reported the same way as a wrongly shaped log.
            return (Array.Empty<CookieCutterMigration>(), false);
        }
    }

    /// <summary>
    /// Append <paramref name="record"/> to the migration log and write it back as JSON: at most the last 8
    /// entries, and older ones dropped while the text is longer than 8000 characters.
    /// </summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, CookieCutterMigration @record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(@record);
        // An unreadable log reads as empty, so appending to it drops its old contents. TakeLast
        // keeps the newest eight: with 8 stored entries plus the new one, the oldest is dropped.
        var log = MigrationLog(values).Item1.Append(@record).TakeLast(8).ToList();
        // Each pass serializes the whole list again; after dropping the oldest entry it retries
        // until the text fits or one entry is left.
        while (true)
        {
            using var stream = new MemoryStream();
            // The inner using disposes the writer before the stream is read below, so all buffered
            // output is flushed into the stream.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var migration in log)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", migration.At);
                    writer.WriteString("how", migration.How);
                    // A missing RuleFrom is written as an explicit null; Int in MigrationLog reads
                    // that back as null.
                    if (migration.RuleFrom is { } ruleFrom) writer.WriteNumber("r0", ruleFrom);
                    else writer.WriteNull("r0");
                    writer.WriteNumber("r1", migration.RuleTo);
                    writer.WriteNumber("v0", migration.InstanceFrom);
                    writer.WriteNumber("v1", migration.InstanceTo);
                    writer.WriteStartObject("m");
                    // Sorting members by ordinal key makes the output the same whatever order the
                    // dictionary holds them in.
                    foreach (var (key, (g0, g1, same, b0, b1)) in migration.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject(key);
                        writer.WriteString("g0", g0);
                        writer.WriteString("g1", g1);
                        writer.WriteBoolean("same", same);
                        writer.WriteNumber("b0", b0);
                        writer.WriteNumber("b1", b1);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            var json = Encoding.UTF8.GetString(stream.ToArray());
            // The limit counts UTF-16 characters of the string, not bytes. A single entry longer
            // than 8000 characters is still returned, because the list is never emptied.
            if (json.Length <= 8000 || log.Count <= 1) return json;
            log.RemoveAt(0);
        }
    }

    /// <summary>
    /// Read <paramref name="values"/>, folding in <paramref name="raw"/> (field name → its raw text) so a value
    /// that was typed but won't read is told apart from a missing one.
    /// </summary>
    public static CookieCutterSpec Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Substituting NoRaw means every helper below and the returned spec get a non-null raw
        // map.
        raw ??= NoRaw;
        var activeKeys = ActiveKeys(values);
        var fieldErrors = FieldErrors(values, activeKeys, raw);
        double val(string key) => Value(values, key, raw);
        // An error under prefix + "." marks that reference group as unknown. "m.B" is left out so
        // a bad m.B does not block the material group; it is reported with the motion errors
        // instead.
        bool bad(string prefix) => fieldErrors.Any(e => e.Key.StartsWith(prefix + ".", StringComparison.Ordinal) && e.Key != "m.B");
        // A key counts only if it is filled and its value is finite; opt gives NaN otherwise, so
        // an empty field and a bad one look the same there.
        bool finite(string key) => Filled(values, key) && double.IsFinite(val(key));
        double opt(string key) => finite(key) ? val(key) : double.NaN;
        var dormant = DormantErrors(values, raw);
        var contentErrors = ContentErrors(values);

        var structure = Structure(values);
        // Only structure "S02" is sectioned, and only then are text and the unreadable-items check
        // used.
        var sectioned = structure == "S02";
        var shape = ParamShapeOf(values);
        var shapeParams = ShapeParameters(values);

        var locked = Locked(values);
        var L = val("o.L");
        double W = double.NaN, H = double.NaN; bool inset = false;
        // W and H stay NaN for non-rectangular shapes. Square uses L for both sides. Locked sets H
        // = L × k with k defaulting to 0.75, so L = 40 gives W = 40, H = 30. Otherwise W and H
        // come from their own fields and inset is set.
        if (shape is { Rectangle: true })
        {
            if (shape.Square) { W = H = L; }
            else if (locked) { W = L; H = L * shapeParams.GetValueOrDefault("k", 0.75); }
            else { W = val("o.W"); H = val("o.H"); inset = true; }
        }
        var drawing = Drawing(values);
        var libKey = LibraryKey(values);
        var outer = new CookieCutterOuterSpec(OuterSource(values), libKey,
            CookieCutterTemplateDefinition.LibraryEntry(libKey),
            shape, locked, L, inset, W, H, val("o.rot"), shapeParams,
            drawing, DrawIds(drawing), SvgOutline(values));

        // Items yields null when the list won't read; the inner spec then gets an empty list and a
        // false readable flag.
        var itemsRead = Items(values);
        var inner = new CookieCutterInnerSpec(
            sectioned, InnerSource(values), T(values, "i.set"),
            itemsRead ?? [], itemsRead != null,
            SvgReference(values),
            val("i.dx"), val("i.dy"), val("i.sc"), val("i.rot"),
            val("k.w"), val("k.d"), val("k.m"));

        var textRaw = TextSource(values);
        var textLength = ScalarLength(textRaw);
        // Text is active only when sectioned and non-empty; a length over 32 is flagged, and text
        // slots are computed only for active text, otherwise an empty set.
        var withText = sectioned && textLength > 0;
        var textTooLong = withText && textLength > 32;
        var fontId = Font(values);
        var text = new CookieCutterTextSpec(
            withText,
            textRaw, textLength,
            textTooLong, fontId,
            CookieCutterTemplateDefinition.FontFamily(fontId), val("t.h"), val("t.x"), val("t.y"),
            val("t.rot"),
            !withText
                ? (IReadOnlySet<string>)new HashSet<string>(StringComparer.Ordinal)
                : CookieCutterTemplateDefinition.TextSlots(textRaw));
        var cutter = new CookieCutterCutterSpec(val("c.H"), val("c.tw"), val("c.te"),
            val("c.hb"), val("c.g"), val("c.hg"));
        var stamp = new CookieCutterStampSpec(val("k.c"), val("k.tb"), val("k.hd"), val("k.hh"), val("k.rr"));

        bool dRef = RefOn(values, "m");
        var dSrc = Source(values, "m");
        // The material value is known only if the reference is on, its source is known, no m.*
        // field (except m.B) has an error and m.D is finite; m.eD falls back to 0.
        var dKnown = dRef && SourceKnown(dSrc) && !bad("m") && finite("m.D");
        double dMidVal = dKnown ? val("m.D") : double.NaN;
        double dMidSide = dKnown && double.IsFinite(val("m.eD")) ? val("m.eD") : 0;
        bool autoB = AutoB(values);
        double dOuter = val("m.B");
        // With autoB the effective outer value is m.D when known, else 5; without autoB it is m.B
        // as read. The last flag marks the autoB fallback: autoB on with m.D unknown gives 5 and
        // true.
        var material = new CookieCutterMaterialSpec(dRef, dSrc, dKnown, dMidVal, dMidSide, autoB, dOuter,
            autoB ? (dKnown ? dMidVal : 5) : dOuter, dKnown ? dMidVal : 5, autoB && !dKnown);

        bool supRef = RefOn(values, "sp");
        var supSrc = Source(values, "sp");
        // The support group follows the same rule as material, with sp.z and sp.ez falling back to
        // 0 when not known.
        var supKnown = supRef && SourceKnown(supSrc) && !bad("sp") && finite("sp.z");
        var support = new CookieCutterSupportSpec(supRef, supSrc, supKnown,
            supKnown ? val("sp.z") : 0, supKnown && double.IsFinite(val("sp.ez")) ? val("sp.ez") : 0);

        bool obRef = RefOn(values, "ob");
        var obSrc = Source(values, "ob");
        // The obstacle is known only when all three of w, h and d are finite. Sizes pass through
        // opt (NaN if unusable), while positions and extras pass through as read.
        var obDims = finite("ob.w") && finite("ob.h") && finite("ob.d");
        var obKnown = obRef && SourceKnown(obSrc) && !bad("ob") && obDims;
        var obstacle = new CookieCutterObstacleSpec(obRef, obSrc, obKnown, val("ob.x"), val("ob.y"), val("ob.z"),
            opt("ob.w"), opt("ob.h"), opt("ob.d"), val("ob.ex"), val("ob.ey"), val("ob.ez"));

        // Motion errors gather every mv.* key plus m.B, with each key listed once.
        var motionErrors = fieldErrors.Select(e => e.Key).Where(k => k.StartsWith("mv.", StringComparison.Ordinal) || k == "m.B")
            .Distinct(StringComparer.Ordinal).ToList();
        // Only mv.zc is forced to 0 when not finite; the other motion values keep NaN.
        double finiteOrZero(double v) => double.IsFinite(v) ? v : 0;
        var motion = new CookieCutterMotionSpec(
            finiteOrZero(val("mv.zc")), val("mv.sx"), val("mv.sy"),
            val("mv.ex"), val("mv.ey"), val("mv.lift"), [.. motionErrors]);

        var output = new CookieCutterOutputSpec(CutterPose(values), StampPose(values), val("out.rot"));
        var trace = new CookieCutterTraceSpec(Flag(values, "tr.use", false), Flag(values, "tr.keep", false),
            Trace(values));

        var issueDescriptors = new List<CookieCutterBasicIssue>();
        // Each field error becomes a "range" error issue, placed by PlaceOf on that key.
        foreach (var (key, why) in fieldErrors)
        {
            var (fieldPlace, fieldLevel) = PlaceOf(key);
            issueDescriptors.Add(new CookieCutterBasicIssue(
                "range", "error", Phrase("range", CookieCutterTemplateDefinition.FieldLabel(key), why),
                key, fieldPlace, fieldLevel));
        }
        // Unreadable items are reported only for the sectioned structure, since only it uses them.
        if (sectioned && itemsRead == null)
        {
            var (ciPlace, ciLevel) = PlaceOf("i.items");
            issueDescriptors.Add(new CookieCutterBasicIssue(
                "range", "error", Phrase("range", CookieCutterTemplateDefinition.FieldLabel("i.items"), Phrase("content.unreadableItems")),
                "i.items", ciPlace, ciLevel));
        }
        // An over-long text gives a "txtLong" error naming the text, its length and the limit of
        // 32.
        if (text.TooLong)
            issueDescriptors.Add(new CookieCutterBasicIssue(
                "txtLong", "error", Phrase("txtLong", textRaw, textLength, 32),
                "t.s", "art", "text"));

        return new CookieCutterSpec(values, raw,
            T(values, "preset"), structure, CookieCutterTemplateDefinition.MembersOf(structure),
            outer, inner, text, cutter, stamp,
            material, support, obstacle, Flag(values, "hd.use", false),
            motion, output, trace,
            activeKeys, fieldErrors, dormant, contentErrors,
            issueDescriptors);
    }

    /// <summary>
    /// Read an SVG outline from its text, flattening curves with <paramref name="tolerance"/>, and word the
    /// decisions made: which elements are kept as fills or stroke lines and what is lost on the way.
    /// </summary>
    public static CookieCutterSvgRead ReadSvg(string text, double tolerance)
    {
        static IReadOnlyList<CookieCutterPoint> Points(IReadOnlyList<(double X, double Y)> ring) =>
            ring.Select(p => new CookieCutterPoint(p.X, p.Y)).ToArray();

        // Parse flattens curves using the given tolerance; everything below works on its rings,
        // open paths and diagnostics.
        var raw = HolidayPendantSvgReader.Parse(text, tolerance);
        var diagnostics = new List<HolidayPendantSvgDiagnostic>();
        var losses = new List<CookieCutterSvgLoss>();
        foreach (var d in raw.Diagnostics)
        {
            // Accepted stroke codes are dropped entirely. Lossy codes are raised to level "loss"
            // unless they are "info", and record a loss either way.
            if (AcceptedStrokeCodes.Contains(d.Code)) continue;
            var lossy = SvgLossyCodes.Contains(d.Code);
            diagnostics.Add(lossy && d.Level != "info" ? d with { Level = "loss" } : d);
            if (lossy) losses.Add(new(d.Code, d.Element, SvgLossWhy(d.Code), d.Message));
        }
        var strokeLines = new List<CookieCutterSvgLine>();
        var fillLoops = new List<CookieCutterSvgFill>();
        var keeps = new List<(string Tag, string Label)>();
        foreach (var item in raw.Items)
        {
            var st = item.StrokeStyle;
            // A filled item with closed rings becomes one fill loop; any fill rule other than
            // "evenodd" is stored as "nonzero".
            if (item.Fill && item.Rings.Count > 0)
            {
                fillLoops.Add(new(item.Id,
                    item.Rings.Select(r => Points(r)).ToArray(),
                    item.Rule == "evenodd" ? "evenodd" : "nonzero"));
                keeps.Add((item.Id, Phrase("svg.keepFill", item.Tag)));
            }
            // Open paths of a filled item with no stroke cannot form fill loops, so they are
            // recorded as an openFill loss.
            if (item.Fill && item.Open.Count > 0 && st is null)
            {
                losses.Add(new("openFill", item.Id, SvgLossWhy("openFill"), Phrase("svg.openFill", item.Open.Count)));
                diagnostics.Add(new("loss", "openFill", Phrase("svg.openFillDiag"), item.Id));
            }
            // A stroked item with positive width turns each closed ring and each open path into a
            // line, with ids suffixed /c{i} or /o{i}; an item can yield both a fill loop and
            // stroke lines. In the else branch, an unfilled item with open paths gets a noPaint
            // warning, which includes a stroke of width 0.
            if (st is not null && st.Width > 0)
            {
                // roundish is true when either the cap or the join is not round; only then is a
                // capJoin loss recorded.
                var roundish = st.Cap != "round" || st.Join != "round";
                for (int i = 0; i < item.Rings.Count; i++)
                    strokeLines.Add(new CookieCutterSvgLine($"{item.Id}/c{i}", item.Id,
                        Points(item.Rings[i]), true, st.Width));
                for (int i = 0; i < item.Open.Count; i++)
                    strokeLines.Add(new CookieCutterSvgLine($"{item.Id}/o{i}", item.Id,
                        Points(item.Open[i]), false, st.Width));
                if (item.Rings.Count > 0 || item.Open.Count > 0)
                {
                    keeps.Add((item.Id, Phrase("svg.keepStroke", item.Tag, R(st.Width, 3))));
                    diagnostics.Add(new("info", "strokeLine", Phrase("svg.strokeLine"), item.Id));
                    if (roundish)
                    {
                        losses.Add(new("capJoin", item.Id, SvgLossWhy("capJoin"), Phrase("svg.capJoin", st.Cap, st.Join)));
                        diagnostics.Add(new("loss", "capJoin", Phrase("svg.capJoinDiag"), item.Id));
                    }
                }
            }
            else if (!item.Fill && item.Open.Count > 0)
                diagnostics.Add(new("warn", "noPaint", Phrase("svg.noPaint"), item.Id));
        }
        // Bounds cover every kept point from fill loops and stroke lines; they stay null when
        // nothing was kept.
        var points = fillLoops.SelectMany(f => f.Rings.SelectMany(r => r))
            .Concat(strokeLines.SelectMany(l => l.Points)).ToList();
        HolidayPendantSvgBounds? bounds = null;
        if (points.Count > 0)
        {
            var (minX, minY, maxX, maxY) = Bounds(points);
            bounds = new HolidayPendantSvgBounds(minX, minY, maxX, maxY);
        }
        // The read is usable only with no error-level diagnostic and at least one fill loop or
        // stroke line.
        var usable = !diagnostics.Any(d => d.Level == "error") && (fillLoops.Count > 0 || strokeLines.Count > 0);
        return new CookieCutterSvgRead(raw, diagnostics, strokeLines, fillLoops, losses, keeps, bounds, usable);
    }

}
