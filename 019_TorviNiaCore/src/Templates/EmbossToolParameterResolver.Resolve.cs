/*
 * Reads, trims and writes a compact JSON migration log, turns identity-state reasons into phrases,
 * and resolves a flat parameter map into one structured tool spec with its validation issues.
 * MigrationLog and AppendMigration share one JSON shape: AppendMigration re-reads the existing
 * log, adds a record and writes the same field names back, so a log it writes can be parsed again.
 * Resolve builds each sub-spec from the same values map, then turns field, content, text-length
 * and size-budget problems into a single issue list. The remaining members are phrase helpers and
 * thin wrappers over CookieCutterParameterResolver that localize its SVG read results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class EmbossToolParameterResolver
{
    /// <summary>
    /// Parsing is all-or-nothing: one malformed record anywhere returns an empty list with Valid
    /// false. Empty text is an empty but valid log.
    /// </summary>
    public static (IReadOnlyList<EmbossToolMigration> Records, bool Valid) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        string raw = T(values, "id.log");
        if (raw.Length == 0) return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), true);

        // Yields null for a missing field, a non-number, or a number that does not fit an int, so
        // "r1": 2.5 or "r1": "2" both fail the record.
        int? Num(JsonElement d, string name)
        {
            return d.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : null;
        }

        // Only JSON true or false count; a quoted "true" yields null and fails the member.
        bool? Bo(JsonElement d, string name)
        {
            return d.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean()
                : null;
        }

        // Malformed JSON text throws JsonException, which is caught below and reported as an
        // invalid log rather than thrown to the caller.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), false);
            var records = new List<EmbossToolMigration>();
            foreach (JsonElement d in doc.RootElement.EnumerateArray())
            {
                if (d.ValueKind != JsonValueKind.Object) return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), false);
                // at, how, r1, v0, v1 and an object "m" are required. r0 is not checked here
                // because it may be absent or null.
                if (Str(d, "at") is not { } at || Str(d, "how") is not { } how || Num(d, "r1") is not { } r1 ||
                    Num(d, "v0") is not { } v0 || Num(d, "v1") is not { } v1 || !d.TryGetProperty("m", out JsonElement md) ||
                    md.ValueKind != JsonValueKind.Object) return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), false);
                // Ordinal keys; if a member name repeats inside "m", the indexer keeps the later
                // entry instead of throwing.
                var members = new Dictionary<string, (string G0, string G1, bool Same, int B0, int B1)>(StringComparer.Ordinal);
                foreach (JsonProperty p in md.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object || Str(p.Value, "g0") is not { } g0 || Str(p.Value, "g1") is not { } g1 ||
                        Bo(p.Value, "same") is not { } same || Num(p.Value, "b0") is not { } b0 || Num(p.Value, "b1") is not { } b1)
                        return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), false);
                    members[p.Name] = (g0, g1, same, b0, b1);
                }
                // r0 is read separately so a missing or JSON null r0 becomes a null RuleFrom
                // instead of rejecting the record.
                records.Add(new EmbossToolMigration(at, how, Num(d, "r0"), r1, v0, v1, members));
            }
            return (records, true);
        }
        catch (JsonException)
        {
            return ((IReadOnlyList<EmbossToolMigration>)Array.Empty<EmbossToolMigration>(), false);
        }
    }

    /// <summary>
    /// If the stored log is invalid, MigrationLog returns no records, so the new record starts a
    /// fresh log and the old text is dropped. At most the last 8 records are kept; when the JSON is
    /// still longer than 8000 characters, the oldest is removed and the array is written again.
    /// </summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        var records = MigrationLog(values).Records.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var stream = new MemoryStream();
            // The inner using disposes the writer, which flushes its buffered bytes into the
            // stream before ToArray reads them.
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartArray();
                foreach (EmbossToolMigration r in records)
                {
                    w.WriteStartObject();
                    w.WriteString("at", r.At);
                    w.WriteString("how", r.How);
                    // A null RuleFrom is written as an explicit JSON null; MigrationLog's Num
                    // turns that back into null, so the record round-trips.
                    if (r.RuleFrom is { } ruleFrom) w.WriteNumber("r0", ruleFrom);
                    else w.WriteNull("r0");
                    w.WriteNumber("r1", r.RuleTo);
                    w.WriteNumber("v0", r.InstanceFrom);
                    w.WriteNumber("v1", r.InstanceTo);
                    w.WriteStartObject("m");
                    // Members are written in ordinal key order, so the same record always yields
                    // the same text whatever order its dictionary holds.
                    foreach (var (key, value) in r.Members.OrderBy(static p => p.Key, StringComparer.Ordinal))
                    {
                        w.WriteStartObject(key);
                        w.WriteString("g0", value.G0);
                        w.WriteString("g1", value.G1);
                        w.WriteBoolean("same", value.Same);
                        w.WriteNumber("b0", value.B0);
                        w.WriteNumber("b1", value.B1);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            // The 8000 limit is measured in UTF-16 characters of this string, not in encoded
            // bytes.
            string result = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // A lone record is returned even if it exceeds 8000 characters. For example, 8 records
            // at 9000 characters drop to 7, then are rewritten and checked again.
            if (result.Length <= 8000 || records.Count <= 1) return result;
            records.RemoveAt(0);
        }
    }

    /// <summary>
    /// An empty reason maps to the normal-state phrase, and an unrecognised reason is used directly
    /// as a phrase key. For an invalid signature, the saved value under SignatureRole is shown cut
    /// to its first 24 characters. For a mismatch, the saved and rebuilt values are compared under
    /// MismatchRole, or under SignatureRole when MismatchRole is null.
    /// </summary>
    public static string IdentityWhy(EmbossToolIdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        string? effective = state.SignatureRole is { } signatureRole ? state.Saved.GetValueOrDefault(signatureRole) : null;
        string? shown = state.MismatchRole ?? state.SignatureRole;
        return state.Reason switch
        {
            "" => Phrase("id.state.normal"),
            "id.why.unknownRule" => Phrase("id.why.unknownRule", state.Rule),
            "id.why.sig.invalid" => Phrase("id.why.sig.invalid", (effective ?? "").Length <= 24 ? effective ?? "" : effective![..24]),
            "id.why.mismatch" => Phrase(
                "id.why.mismatch",
                Display(shown is null ? null : state.Saved.GetValueOrDefault(shown)),
                Display(shown is null ? null : state.Rebuilt?.GetValueOrDefault(shown))),
            "id.why.pending" => Phrase("id.why.pending", state.Rule, EmbossToolGeometryRules.Current),
            _ => Phrase(state.Reason),
        };
    }

    public static EmbossToolSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Later error checks receive a non-null raw map even when the caller passes none.
        raw ??= NoRaw;
        IReadOnlyList<string> activeKeys = ActiveKeys(values);
        List<(string Key, string Message)> fieldErrors = FieldErrors(values, activeKeys, raw);
        List<(string Key, string Message)> dormantErrors = DormantErrors(values, raw);
        IReadOnlyList<(string Key, string Message)> contentErrors = ContentErrors(values);
        string style = Style(values);
        bool beam = style == "S02";
        double Num(string key) => N(values, key);
        // Used only where a non-finite offset must become 0 instead of spreading NaN or infinity
        // into the spec.
        double Finite(double value) => double.IsFinite(value) ? value : 0;

        (bool On, string? Source, bool Ready, string? Why) Ref(string ns)
        {
            // Ready is true only when the reference is on and its source is known.
            bool on = RefOn(values, ns);
            string? source = Source(values, ns);
            return (on, source, on && SourceKnown(source), ExtraState(values, ns));
        }

        string outerKey = OuterLibraryKey(values);
        // A circle reuses the width as its height, and a library circle gets rotation 0.
        // ParamShape is looked up only for a library outer source.
        var outer = new EmbossToolOuterSpec(
            OuterSource(values),
            outerKey,
            OuterSource(values) == "lib" ? EmbossToolTemplateDefinition.ParamShape(outerKey) : null,
            Num("o.W"),
            outerKey == "circle" ? Num("o.W") : Num("o.H"),
            Num("o.rc"),
            Num("o.L"),
            outerKey == "circle" && OuterSource(values) == "lib" ? 0 : Num("o.rot"),
            Drawing(values),
            DrawIds(Drawing(values)),
            SvgOutline(values));
        var tool = new EmbossToolToolSpec(Polarity(values), Num("k.t"), Num("k.a"), Num("k.m"), Num("k.rmin"));
        var roller = new EmbossToolRollerSpec(Num("r.R0"), Num("r.B"), Num("r.band"), Num("r.db"), Num("r.mw"), Num("r.ph"), Num("r.seam"));
        var yoke = new EmbossToolYokeSpec(Num("y.ga"), Num("y.tf"), Num("y.gr"), Num("y.df"), Num("y.bd"), Num("y.zh"), Num("y.yf"), Num("y.hw"), Num("y.hl"));
        // A null result still gives art an empty item list; the extra flag records whether Items
        // returned a list at all.
        IReadOnlyList<CookieCutterItem>? items = Items(values);
        string graphic = GraphicKey(values);
        var art = new EmbossToolArtSpec(
            ArtOn(values),
            ArtSource(values),
            graphic,
            EmbossToolTemplateDefinition.Graphic(graphic),
            items ?? Array.Empty<CookieCutterItem>(),
            items is not null,
            SvgReference(values),
            Num("i.dx"), Num("i.dy"), Num("i.sc"), Num("i.rot"), Num("k.w"));
        var lines = EmbossToolTemplateDefinition.TextLines.Select(n => TextLine(values, n)).ToList();
        var array = new EmbossToolArraySpec(
            Flag(values, "ar.on", false),
            ArOn(values),
            Num("ar.nx"), Num("ar.ny"), Num("ar.px"), Num("ar.py"), Num("ar.ox"), Num("ar.oy"),
            ClipMode(values));
        // The cy.tpu value is NaN unless Optional reports it as set.
        var cycle = new EmbossToolCycleSpec(
            Flag(values, "cy.on", false), CyOn(values),
            Num("cy.nx"), Num("cy.nth"), Num("cy.px"), Num("cy.ox"),
            Optional(values, "cy.tpu") ? Num("cy.tpu") : double.NaN);
        bool refOn = RefOn(values, "hw");
        string hwSource = Source(values, "hw");
        // Field errors on hardware keys make the hardware not ready. Errors on axis keys are only
        // flagged.
        bool numbersBad = fieldErrors.Any(e => HardwareKeys.Contains(e.Key));
        bool axisUnknown = fieldErrors.Any(e => AxisKeys.Contains(e.Key));
        bool ready = refOn && SourceKnown(hwSource) && !numbersBad;
        // No reason is given when the reference is off or ready. Example: ref on, source known,
        // one error on a hardware key gives "hw.why.bad"; no errors but an unknown source gives
        // "hw.why.unk".
        string? whyHw = !refOn || ready ? null : numbersBad ? "hw.why.bad" : "hw.why.unk";
        var hardware = new EmbossToolHardwareSpec(
            refOn, RefShown(values, "hw"), hwSource,
            ready, ShaftDirection(values),
            Num("hw.ds"), Num("hw.L"), Num(EmbossToolHardwareStore.CylinderHoleKey),
            Num("hw.dh"), Num("hw.th"), Num("hw.wd"), Num("hw.wi"), Num("hw.wt"), Num("hw.nt"), Num("hw.nf"),
            Finite(Num("hw.ed")), Num("hw.ax"), Num("hw.ea"),
            numbersBad, axisUnknown, whyHw);
        var materialRef = Ref("mt");
        var material = new EmbossToolMaterialSpec(
            materialRef.On, RefShown(values, "mt"),
            materialRef.Source,
            materialRef.Ready,
            Num("mt.cx"), Num("mt.cy"), Num("mt.w"), Num("mt.d"), Num("mt.D"),
            materialRef.Why);
        var supportRef = Ref("sp");
        var support = new EmbossToolSupportSpec(supportRef.On, RefShown(values, "sp"), supportRef.Source, supportRef.Ready, Num("sp.cx"), Num("sp.cy"), Num("sp.w"), Num("sp.d"), Num("sp.z"), Finite(Num("sp.ez")), supportRef.Why);
        var obstacleRef = Ref("ob");
        // The obstacle also needs all three sizes set. If the reference is on, Ref gave no reason,
        // and ob.d is missing, the reason falls back to "ref.why.size".
        bool sized = Optional(values, "ob.w") && Optional(values, "ob.h") && Optional(values, "ob.d");
        bool obstacleReady = obstacleRef.Ready && sized;
        var obstacle = new EmbossToolObstacleSpec(obstacleRef.On, RefShown(values, "ob"), obstacleRef.Source, obstacleReady, Num("ob.x"), Num("ob.y"), Num("ob.z"), Reading(values, "ob.w"), Reading(values, "ob.h"), Reading(values, "ob.d"), Finite(Num("ob.ex")), Finite(Num("ob.ey")), Finite(Num("ob.ez")), obstacleRef.On && !obstacleReady ? obstacleRef.Why ?? "ref.why.size" : null);
        // Motion gets each distinct key of its own mv.* field errors.
        var motion = new EmbossToolMotionSpec(Process(values), Num("mv.p"), Num(EmbossToolMotionStore.ScanKey), Num(EmbossToolMotionStore.TravelKey), Num("mv.n"), RadiusMode(values), Num("mv.rk"),
            fieldErrors.Select(e => e.Key).Where(k => k.StartsWith("mv.", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToList());
        var output = new EmbossToolOutputSpec(Pose(values, "plate"), Pose(values, "roller"), Pose(values, "yoke"), Num("out.rot"));
        var trace = new EmbossToolTraceSpec(Flag(values, "tr.use", false), Flag(values, "tr.keep", false), Trace(values));

        var issues = new List<EmbossToolBasicIssue>();
        // Every field error becomes a "range" issue placed by PlaceOf; dormant errors are only
        // passed through on the spec.
        foreach (var (key, message) in fieldErrors)
        {
            var location = PlaceOf(key);
            issues.Add(new EmbossToolBasicIssue(
                "range",
                "error",
                Phrase("range", EmbossToolTemplateDefinition.FieldLabel(key), message), key, location.Page, location.Section));
        }

        foreach (var (key, message) in contentErrors)
        {
            // Content errors count only when the field is in use: item errors when art is on,
            // drawing or SVG errors when the style is not S02 and the outer source matches. Item
            // errors use a fixed phrase instead of the message.
            bool match = key switch
            {
                "i.items" => art.On,
                "o.draw" => !beam && outer.Source == DrawNamespace,
                "o.svg" => !beam && outer.Source == "svg",
                _ => false,
            };
            if (!match) continue;
            var location = PlaceOf(key);
            issues.Add(new EmbossToolBasicIssue(
                "range",
                "error",
                Phrase(
                    "range",
                    EmbossToolTemplateDefinition.FieldLabel(key),
                    key == "i.items" ? Phrase("content.unreadableItems") : message),
                key,
                location.Page,
                location.Section));
        }

        // Each text line marked too long becomes an issue on its "s" key, with 32 given to the
        // phrase as the limit.
        foreach (var line in lines.Where(static l => l.TooLong))
        {
            string key = EmbossToolTemplateDefinition.LineKey(line.Line, "s");
            var location = EmbossToolTemplateDefinition.IssuePlace("txtLong", key, beam);
            issues.Add(new EmbossToolBasicIssue(
                "txtLong",
                "error",
                Phrase("txtLong", EmbossToolTemplateDefinition.LineName(line.Line), line.Text, line.ScalarLength, 32),
                key,
                location.Page,
                location.Section));
        }

        // An active array takes precedence over the cycle, and with neither the count is 1. This
        // is multiplied by the art item count, with a minimum of 1. Example: a 10×20 array with
        // art on and 12 items gives 2400, which is over 2000 and raises the issue.
        double units = (array.On ? array.Nx * array.Ny : cycle.On ? cycle.Nx * cycle.NTheta : 1) * Math.Max(1, art.On ? art.Items.Count : 0);
        // The finite check stops NaN counts from raising the issue; the issue is anchored at
        // cy.nth for style S02 and at ar.nx otherwise.
        if (double.IsFinite(units) && units > 2000)
        {
            string key = beam ? "cy.nth" : "ar.nx";
            var location = EmbossToolTemplateDefinition.IssuePlace("edgeBudget", key, beam);
            issues.Add(new EmbossToolBasicIssue(
                "edgeBudget",
                "error",
                Phrase("edgeBudget.units", units, 2000),
                key,
                location.Page,
                location.Section));
        }

        return new EmbossToolSpec(
            values,
            raw,
            T(values, "preset"),
            style,
            EmbossToolTemplateDefinition.MembersOf(style),
            outer,
            tool,
            roller,
            yoke,
            art,
            lines,
            array,
            cycle,
            hardware,
            material,
            support,
            obstacle,
            motion,
            output,
            trace,
            activeKeys,
            fieldErrors,
            dormantErrors,
            contentErrors,
            issues);
    }

    public static string LayerName(string layer, bool shortName = false) => Phrase((shortName ? "lay.short." : "lay.") + layer);

    /// <summary>
    /// An unknown state falls back to its own code as the word.
    /// </summary>
    public static string StateWord(string state) => Phrases.TryGetValue("st." + state, out string? word) ? word : state;

    /// <summary>
    /// The limit is added only when it is non-empty and the state is not off, unknown or na. A
    /// given word replaces the looked-up one.
    /// </summary>
    public static string StateText(string state, string? word, string? limit) =>
        limit is { Length: > 0 } && state is not ("off" or "unknown" or "na")
            ? Phrase("status.lim", word ?? StateWord(state), limit)
            : word ?? StateWord(state);

    public static string StatusLine(IEnumerable<(string Layer, string State)> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        // Uses the short layer names, joined by ReadingSeparator.
        return string.Join(ReadingSeparator, layers.Select(l => Phrase("status.line", LayerName(l.Layer, true), l.State)));
    }

    public static string PhaseName(string phase) => Phrase("phase." + phase);

    public static string PhaseMover(string phase) => Phrase("mover." + phase);

    /// <summary>
    /// At least four uppercase hex digits: 'A' gives U+0041, and 0x1F600 gives U+1F600.
    /// </summary>
    public static string CodePoint(System.Text.Rune rune) => "U+" + ((int)rune.Value).ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// A space (value 32) is shown by a phrase, since the character itself would be invisible.
    /// </summary>
    public static string GlyphMissingItem(System.Text.Rune rune, string reason) => Phrase(
        "glyphMissing.item",
        rune.Value == 32 ? Phrase("glyph.space") : rune.ToString(),
        CodePoint(rune),
        Phrase("glyphMissing." + reason));

    public static IReadOnlyList<string> SvgLossyCodes => CookieCutterParameterResolver.SvgLossyCodes;

    public static IReadOnlyList<(string Value, double MillimetersPerUnit)> SvgUnitChoices => CookieCutterParameterResolver.SvgUnitChoices;

    public static CookieCutterSvgRead ReadSvg(string? text, double tolerance) => Localize(CookieCutterParameterResolver.ReadSvg(text, tolerance));

    /// <summary>
    /// For a non-outer role with no explicit scale but a FitShortSide, the scale is derived from a
    /// 0.05-tolerance read of the SVG's bounds. For example, bounds of 200 by 100 with FitShortSide
    /// 40 give SvgFitFactor × 40 / 200.
    /// </summary>
    public static CookieCutterSvgRoleResult SvgForRole(string? text, string role, EmbossToolSvgRoleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(role);
        options ??= new EmbossToolSvgRoleOptions(70);
        double? mm = options.MillimetersPerUnit;
        if (role != SvgRoleOuter && mm is null && options.FitShortSide is { } fitShortSide && CookieCutterParameterResolver.ReadSvg(text, 0.05).Bounds is { } bounds)
        {
            double short0 = Math.Max(bounds.X1 - bounds.X0, bounds.Y1 - bounds.Y0);
            // Zero, negative or NaN extents fall back to 1, which avoids dividing by zero.
            if (!(short0 > 0)) short0 = 1;
            mm = SvgFitFactor * fitShortSide / short0;
        }

        var result = CookieCutterParameterResolver.SvgForRole(
            text,
            role,
            new CookieCutterSvgRoleOptions(options.TargetLongSide, mm));
        // Only Read is replaced with its localized form; every other field of the result is kept.
        return result with { Read = Localize(result.Read) };
    }

    public static IReadOnlyList<CookieCutterItem> SvgItems(CookieCutterSvgRoleResult result, string resource) => CookieCutterParameterResolver.SvgItems(result, resource);

    /// <summary>
    /// Keeps only line items whose effective width is above 0 and below 0.6: 0.4 is kept, while 0
    /// and 0.6 are dropped.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem> ThinLineItems(IEnumerable<CookieCutterItem> items, double globalWidth)
    {
        ArgumentNullException.ThrowIfNull(items);
        var output = new List<CookieCutterItem>();
        output.AddRange(items.Where(i => i.IsLine && i.EffectiveWidth(globalWidth) is > 0 and < 0.5999999));
        return output;
    }

    public static string SvgContentId(string? source) => CookieCutterParameterResolver.SvgContentId(source);

    public static bool IsSvgContentId(string? id) => CookieCutterParameterResolver.IsSvgContentId(id);

    /// <summary>
    /// Hashes a pipe-joined text built from the rule number, content id, role, the JSON array of
    /// Keep's first elements and the JSON array of Loss code/element pairs, using SHA-256. The
    /// result is 64 lowercase hex characters. Any change in these inputs, including their order,
    /// yields a different key.
    /// </summary>
    public static string SvgAdoptKey(string contentId, CookieCutterSvgRead read, string role, int rule = 1)
    {
        ArgumentNullException.ThrowIfNull(contentId);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(role);
        string keep = JsonSerializer.Serialize(read.Keep.Select(k => k.Item1).ToArray());
        string loss = JsonSerializer.Serialize(read.Loss.Select(x => new[] { x.Code, x.Element }).ToArray());
        string text = "F32adopt|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + contentId + "|" + role + "|" + keep + "|" + loss;
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }
}
