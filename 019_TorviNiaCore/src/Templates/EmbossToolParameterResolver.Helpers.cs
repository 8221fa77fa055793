/*
 * Reads typed EmbossTool parameter values and derives the small decisions the resolver makes from
 * them. Typed readers fall back to NaN, "", a default flag, or a fallback enum value instead of
 * throwing. Higher readers build on them: structure, polarity and sources decide which references,
 * text lines and repetition units apply. Content fields are JSON or item text parsed through the
 * CookieCutter helpers. Record tokens are built as JSON arrays of string rows, with numbers in
 * round-trip form or in marker strings, and read back by ParseRows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>Value readers, markers and record-token helpers the EmbossTool resolver pieces call (same shape as the
/// hand-stamp resolver's helpers, with the EmbossTool keys).</summary>
public static partial class EmbossToolParameterResolver
{
    /// <summary>
    /// Marker strings that record tokens use in place of a number: not applied, unknown, or
    /// unreadable raw text.
    /// </summary>
    public const string DrawNamespace = "draw";
    private const double Eps = 1e-09;
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string SvgRoleOuter = "outer";
    public const double SvgFitFactor = 0.8;
    /// <summary>
    /// Prefix for the resource keys of this template's UI text.
    /// </summary>
    public const string ResourcePrefix = "TemplateUi.EmbossTool.";
    public const string ReadingSeparator = " · ";

    /// <summary>Longest text line in Unicode scalars (the txtLong issue limit).</summary>
    private const int LineScalarMaximum = 32;

    /// <summary>
    /// Produces "lib:" plus the graphic key, "@", and the asset version formatted with the
    /// invariant culture.
    /// </summary>
    public static string GraphicNamespace(string graphicKey) =>
        $"lib:{graphicKey}@{EmbossToolTemplateDefinition.AssetVersion.ToString(CultureInfo.InvariantCulture)}";

    public static string ItemName(CookieCutterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Name;
    }

    /// <summary>
    /// The items text is parsed by the CookieCutter item parser; a null result is what
    /// ContentErrors reports as unreadable.
    /// </summary>
    public static IReadOnlyList<CookieCutterItem>? Items(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterParameterResolver.ParseItems(T(values, "i.items"));

    public static string FormatItems(IEnumerable<CookieCutterItem> items) =>
        CookieCutterParameterResolver.FormatItems(items);

    /// <summary>
    /// Yields null when the stored text does not parse as JSON; otherwise the drawing is read from
    /// it.
    /// </summary>
    public static CookieCutterDrawing? Drawing(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "o.draw")) is { } d ? CookieCutterDrawing.FromJson(d) : null;

    public static CookieCutterSvgOutline? SvgOutline(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "o.svg")) is { } d ? CookieCutterSvgOutline.FromJson(d) : null;

    public static CookieCutterSvgReference? SvgReference(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "i.svg")) is { } d ? CookieCutterSvgReference.FromJson(d) : null;

    public static CookieCutterTraceReference? Trace(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        CookieCutterJson.Parse(T(values, "tr")) is { } d ? CookieCutterTraceReference.FromJson(d) : null;

    /// <summary>Content fields that hold text but cannot be read; blank content is not an error.</summary>
    public static IReadOnlyList<(string Key, string Message)> ContentErrors(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errs = new List<(string Key, string Message)>();
        foreach (var key in EmbossToolTemplateDefinition.ContentKeys)
        {
            // Blank or whitespace-only content is skipped and never reported.
            var raw = T(values, key);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Items text must pass the item parser; every other content field must parse as a JSON
            // object.
            if (key == "i.items"
                ? CookieCutterParameterResolver.ParseItems(raw) is null
                : CookieCutterJson.Parse(raw) is not { ValueKind: JsonValueKind.Object })
                errs.Add((key, Phrase("content.unreadable", EmbossToolTemplateDefinition.FieldLabel(key))));
        }
        return errs;
    }

    public static string CanonicalContent(string key, string text) =>
        CookieCutterParameterResolver.CanonicalContent(key, text);

    public static string CropKey(
        IEnumerable<CookieCutterItem> items,
        IEnumerable<IEnumerable<CookieCutterPoint>> rings,
        IEnumerable<string> ids
    ) => CookieCutterParameterResolver.CropKey(items, rings, ids);

    public static string CropKeyOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Missing items or drawing are replaced by empty lists, so a key is produced even for
        // empty content.
        var drawing = Drawing(values);
        return CropKey(
            Items(values) ?? Array.Empty<CookieCutterItem>(),
            drawing?.Rings ?? Array.Empty<IReadOnlyList<CookieCutterPoint>>(),
            DrawIds(drawing));
    }

    public static IReadOnlyList<string> DrawIds(CookieCutterDrawing? drawing) =>
        CookieCutterParameterResolver.DrawIds(drawing);

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Both number and integer values read as double; a missing key or any other value type
        // gives NaN.
        return values.TryGetValue(id, out var v)
            ? v switch { TemplateNumberValue n => n.Value, TemplateIntegerValue i => i.Value, _ => double.NaN }
            : double.NaN;
    }

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key or a non-text value reads as "".
        return values.TryGetValue(id, out var v) && v is TemplateTextValue t ? t.Value : "";
    }

    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The fallback is used only when the key is missing or does not hold a boolean.
        return values.TryGetValue(id, out var v) && v is TemplateBooleanValue b ? b.Value : fallback;
    }

    /// <summary>
    /// An enum value outside the allowed list is treated as unset and replaced by the fallback.
    /// </summary>
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id,
        IReadOnlyList<string> allowed, string fallback) =>
        values.TryGetValue(id, out var v) && v is TemplateEnumValue e && allowed.Contains(e.Value) ? e.Value : fallback;

    /// <summary>Entered: a field without a companion flag always counts as entered.</summary>
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        !EmbossToolTemplateDefinition.IsOptional(key)
        || Flag(values, EmbossToolTemplateDefinition.SetId(key), EmbossToolTemplateDefinition.Field(key)?.Optional == true);

    /// <summary>An optional field that is entered and readable.</summary>
    public static bool Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Filled(values, key) && double.IsFinite(N(values, key));

    /// <summary>An optional reading: its number when entered, else NaN.</summary>
    public static double Reading(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) =>
        Optional(values, key) ? N(values, key) : double.NaN;

    /// <summary>
    /// The style falls back to S01, and only S02 counts as the roller.
    /// </summary>
    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "style", EmbossToolTemplateDefinition.Structures, "S01");

    public static bool IsRoller(IReadOnlyDictionary<string, TemplateParameterValue> values) => Style(values) == "S02";

    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        EmbossToolTemplateDefinition.MembersOf(Style(values));

    public static string Polarity(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "k.pol", EmbossToolTemplateDefinition.Polarities, "pos");

    public static bool Neg(IReadOnlyDictionary<string, TemplateParameterValue> values) => Polarity(values) == "neg";

    public static string OuterSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "o.src", EmbossToolTemplateDefinition.OuterSources, "lib");

    public static string OuterLibraryKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "o.lib").Trim();

    /// <summary>
    /// Without a flag, art is treated as off.
    /// </summary>
    public static bool ArtOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => Flag(values, "i.on");

    public static string ArtSource(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "i.src", EmbossToolTemplateDefinition.ArtSources, "draw");

    public static string GraphicKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        T(values, "i.lib").Trim();

    /// <summary>The planar array applies to the plate only.</summary>
    public static bool ArOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        !IsRoller(values) && Flag(values, "ar.on");

    /// <summary>The circumferential cycle applies to the roller only.</summary>
    public static bool CyOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        IsRoller(values) && Flag(values, "cy.on");

    public static string ClipMode(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "ar.clip", EmbossToolTemplateDefinition.ClipModes, "keep");

    public static bool LineEnabled(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Flag(values, EmbossToolTemplateDefinition.LineKey(line, "on"));

    public static string LineText(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        T(values, EmbossToolTemplateDefinition.LineKey(line, "s"));

    public static string LineFont(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Pick(values, EmbossToolTemplateDefinition.LineKey(line, "f"), EmbossToolTemplateDefinition.Fonts, "sans");

    public static string LineAlign(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        Pick(values, EmbossToolTemplateDefinition.LineKey(line, "al"), EmbossToolTemplateDefinition.Alignments, "c");

    /// <summary>
    /// Counts Unicode scalars, so a surrogate pair counts as 1. A null text counts as 0.
    /// </summary>
    public static int ScalarLength(string text) => (text ?? "").EnumerateRunes().Count();

    /// <summary>
    /// A line counts only when it is enabled and has at least one scalar.
    /// </summary>
    public static bool LineOn(IReadOnlyDictionary<string, TemplateParameterValue> values, int line) =>
        LineEnabled(values, line) && ScalarLength(LineText(values, line)) > 0;

    public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        EmbossToolTemplateDefinition.TextLines.Any(n => LineOn(values, n));

    /// <summary>The decoded state of one text line.</summary>
    public static EmbossToolTextLineSpec TextLine(IReadOnlyDictionary<string, TemplateParameterValue> values, int line)
    {
        ArgumentNullException.ThrowIfNull(values);
        var text = LineText(values, line);
        var font = LineFont(values, line);
        // The over-limit flag compares the scalar count with 32; a 33-scalar line is flagged.
        var length = ScalarLength(text);
        double Num(string field) => N(values, EmbossToolTemplateDefinition.LineKey(line, field));
        return new EmbossToolTextLineSpec(
            line, LineEnabled(values, line), LineOn(values, line), text, length, length > LineScalarMaximum,
            font, EmbossToolTemplateDefinition.FontFamily(font), EmbossToolTemplateDefinition.FontStyleIndex(font),
            Num("h"), Num("x"), Num("y"), Num("rot"), Num("sp"), LineAlign(values, line),
            EmbossToolTemplateDefinition.LineSlots(line, text));
    }

    /// <summary>
    /// Only these three sources carry usable dimensions; any other value counts as unknown.
    /// </summary>
    public static bool SourceKnown(string? source) => source is "demo" or "meas" or "conf";

    public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Pick(values, reference + ".src", EmbossToolTemplateDefinition.Sources, "unrec");

    /// <summary>Hardware and material are used unless switched off; support and obstacle must be switched on.</summary>
    public static bool RefOn(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Flag(values, reference + ".use", reference is "hw" or "mt");

    /// <summary>
    /// References are shown unless switched off.
    /// </summary>
    public static bool RefShown(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        Flag(values, reference + ".show", true);

    /// <summary>
    /// A reference's dimensions count only when it is in use and its source is known.
    /// </summary>
    public static bool RefDims(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference) =>
        RefOn(values, reference) && SourceKnown(Source(values, reference));

    /// <summary>Why a used reference is not ready: its source is unknown or one of its numbers is unreadable.</summary>
    public static string? ExtraState(IReadOnlyDictionary<string, TemplateParameterValue> values, string reference)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An unused reference is never reported as not ready.
        if (!RefOn(values, reference)) return null;
        if (!SourceKnown(Source(values, reference))) return "ref.why.unk";
        var prefix = reference + ".";
        // Only entered number fields under the reference's prefix are checked; an unentered
        // optional field is not counted as unreadable.
        return EmbossToolTemplateDefinition.NumberKeys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal)
            && Filled(values, k) && !double.IsFinite(N(values, k))) ? "ref.why.bad" : null;
    }

    public static string ShaftDirection(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "hw.dir", EmbossToolTemplateDefinition.ShaftDirections, "tail");

    /// <summary>The process; an unset one follows the structure (roll for the roller, press for the plate).</summary>
    public static string Process(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "mv.proc", EmbossToolTemplateDefinition.Processes, IsRoller(values) ? "roll" : "press");

    public static string RadiusMode(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "mv.rkm", EmbossToolTemplateDefinition.RadiusModes, "auto");

    /// <summary>The output pose of one member role.</summary>
    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values, string role)
    {
        // The first pose of the role is the fallback.
        var poses = EmbossToolTemplateDefinition.PoseKeysOf(role);
        return Pick(values, EmbossToolTemplateDefinition.PoseParameter(role), poses, poses[0]);
    }

    public static string PrintMaterial(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Pick(values, "pr.mat", EmbossToolTemplateDefinition.EvidenceMaterials, "PLA");

    /// <summary>A phase in degrees folded into [0, 360).</summary>
    public static double NormalizePhase(double degrees)
    {
        // NaN and infinities pass through unchanged.
        if (!double.IsFinite(degrees)) return degrees;
        // The C# remainder keeps the sign of the dividend, so -90 gives -90 and is lifted to 270,
        // while 720 gives 0.
        var folded = degrees % 360.0;
        if (folded < 0) folded += 360.0;
        // Folding can land on 360 by rounding and gives -0 for -360; both read as 0.
        return folded >= 360.0 || folded == 0 ? 0 : folded;
    }

    /// <summary>The repetition units: the array grid on the plate, the axial × circumferential cycle on the roller,
    /// otherwise the single unit "one".</summary>
    public static IReadOnlyList<EmbossToolUnit> UnitsOf(EmbossToolSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Counts are rounded, and anything below 1 or not finite becomes 1: 2.4 gives 2, 0.5 gives
        // 1.
        static int Count(double n) => double.IsFinite(n) && n >= 1 ? (int)Math.Round(n) : 1;
        static double Or0(double v) => double.IsFinite(v) ? v : 0;
        // The array is checked first, so when both are on in the spec, the cycle is ignored.
        if (spec.Array.On)
        {
            int nx = Count(spec.Array.Nx), ny = Count(spec.Array.Ny);
            return Grid(nx, ny, Or0(spec.Array.Px), Or0(spec.Array.Py), Or0(spec.Array.Ox), Or0(spec.Array.Oy), true);
        }
        if (spec.Cycle.On)
        {
            int nx = Count(spec.Cycle.Nx), nt = Count(spec.Cycle.NTheta);
            // The circumferential pitch splits the circumference evenly: R0 = 5 and 4 steps give
            // about 7.854.
            var pu = 2 * Math.PI * Or0(spec.Roller.R0) / nt;
            return Grid(nx, nt, Or0(spec.Cycle.Px), pu, Or0(spec.Cycle.Ox), 0, false);
        }
        return [new EmbossToolUnit("one", 0, 0, 0, 0)];

        static IReadOnlyList<EmbossToolUnit> Grid(int nx, int ny, double px, double py, double ox, double oy, bool centerY)
        {
            // A 1×1 grid is the same single "one" unit as no repetition.
            if (nx * ny == 1) return [new EmbossToolUnit("one", 0, 0, 0, 0)];
            var units = new List<EmbossToolUnit>(nx * ny);
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    // Axial positions are centred on the offset: nx = 3 with pitch 10 and offset 0
                    // gives -10, 0 and 10.
                    var x = ox + (i - (nx - 1) / 2.0) * px;
                    // The circumferential direction starts at the content and wraps; it is not centred.
                    var y = centerY ? oy + (j - (ny - 1) / 2.0) * py : j * py;
                    // Ids are row then column, one-based; the second row, third column is "u2-3".
                    units.Add(new EmbossToolUnit(
                        "u" + (j + 1).ToString(CultureInfo.InvariantCulture) + "-" + (i + 1).ToString(CultureInfo.InvariantCulture),
                        x, y, i, j));
                }
            }
            return units;
        }
    }

    /// <summary>
    /// Parsing and formatting delegate to the CookieCutter resolver, so both templates format the
    /// same way.
    /// </summary>
    public static double ParseNumber(string? raw) => CookieCutterParameterResolver.ParseNumber(raw);

    public static bool IsBlank(string? raw) => raw == null || raw.Trim().Length == 0;

    public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

    public static string G(double? gap) => CookieCutterParameterResolver.G(gap);

    /// <summary>An interval as shown in a reason: one value when it has no width, a dash without a low end.</summary>
    public static string GI(double? low, double high) =>
        low is not { } a ? "—" : Math.Abs(high - a) <= 1e-12 ? G(a) : $"[{G(a)}, {G(high)}]";

    /// <summary>
    /// The "R" format with the invariant culture writes a double that parses back to the same
    /// value.
    /// </summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Dimensions are joined with "×", each formatted by R with two digits.
        return string.Join("×", size.Select(v => R(v)));
    }

    /// <summary>A signature as shown in a reason: its first eight characters, or a dash.</summary>
    private static string Display(string? signature) => ShortOrDash(signature);

    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // A new ordinal dictionary is built, so the input stays unchanged, and every change
        // replaces or adds its key.
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) next[key] = value;
        return next;
    }

    /// <summary>Whether a record condition applies to this kind and to the current structure and references.</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An unknown key, or one whose condition excludes this kind, never applies.
        var cond = EmbossToolTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        if (cond == null || !cond.In(kind)) return false;
        var roller = IsRoller(values);
        // Example: "mt.src" reads the reference before the first dot, "mt", and "x.mt" drops its
        // first two characters, also giving "mt". "x.fx" never applies.
        return key switch
        {
            "geo.plate" => !roller,
            "geo.roller" or "geo.yoke" or "x.yoke" => roller,
            "hw.use" => roller,
            "hw.src" => roller && RefOn(values, "hw"),
            "x.hw" => roller && RefDims(values, "hw"),
            "x.ax" => roller,
            "mt.src" or "sp.src" or "ob.src" => RefOn(values, key[..key.IndexOf('.', StringComparison.Ordinal)]),
            "x.mt" or "x.sp" or "x.ob" => RefDims(values, key[2..]),
            "x.fx" => false,
            _ => true,
        };
    }

    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string>? raw)
    {
        // Raw text wins over the stored value. A number gives its round-trip form, blank text
        // gives the unknown marker, and anything else is kept after the raw prefix.
        if (raw != null && raw.TryGetValue(key, out var rawText))
        {
            var number = ParseNumber(rawText);
            return double.IsFinite(number) ? RoundTrip(number) : IsBlank(rawText) ? EvidenceUnknown : EvidenceRawPrefix + rawText;
        }
        // An unentered optional field, or one that does not hold a finite number, gives the
        // unknown marker.
        if (!Filled(values, key)) return EvidenceUnknown;
        var v = N(values, key);
        return double.IsFinite(v) ? RoundTrip(v) : EvidenceUnknown;
    }

    private static string[] Sub(IReadOnlyDictionary<string, TemplateParameterValue> values, string key,
        IReadOnlyDictionary<string, string>? raw, string? name = null) =>
        [name ?? key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..], NumberToken(values, key, raw)];

    private static string[] Row(string name, string value) => [name, value];

    private static string Json(IEnumerable<string[]> rows)
    {
        using var stream = new MemoryStream();
        // Relaxed escaping leaves non-ASCII text unescaped. The inner using disposes the writer,
        // which flushes it, before the stream is read.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartArray();
            foreach (var row in rows)
            {
                writer.WriteStartArray();
                foreach (var cell in row) writer.WriteStringValue(cell);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Reads back what <see cref="Json" /> wrote; anything else gives null.</summary>
    private static List<string[]>? ParseRows(string token)
    {
        try
        {
            using var doc = JsonDocument.Parse(token);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // Any row that is not an array of strings makes the whole token unreadable.
                if (row.ValueKind != JsonValueKind.Array || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                    return null;
                rows.Add(row.EnumerateArray().Select(c => c.GetString()!).ToArray());
            }
            return rows;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first 12 lowercase hex characters of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Digest12(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];

    /// <summary>A string property of a JSON object, or null.</summary>
    private static string? Str(JsonElement d, string name) =>
        d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>EmbossTool geometry-rule revision: rule 1 is the only production rule.</summary>
public static class EmbossToolGeometryRules
{
    /// <summary>
    /// The rule stamped into new geometry; only rule 1 passes IsKnown.
    /// </summary>
    public static int Current => 1;

    public static bool IsKnown(int rule) => rule == 1;

    /// <summary>0 while no other rule table exists.</summary>
    public static int Epoch => 0;
}

/// <summary>EmbossTool check-rule revision stamped into check records.</summary>
public static class EmbossToolCheckRules
{
    /// <summary>
    /// The check-rule number stamped into new check records.
    /// </summary>
    public static int Current => 1;
}

/// <summary>Which number fields the hardware and motion specs read for their derived slots.</summary>
public static class EmbossToolHardwareStore
{
    /// <summary>The smooth shank length under the head (the part that runs in the roller bore).</summary>
    public const string CylinderHoleKey = "hw.Ls";
}

/// <summary>
/// Field ids the motion spec reads for its derived slots.
/// </summary>
public static class EmbossToolMotionStore
{
    /// <summary>The approach start height.</summary>
    public const string ScanKey = "mv.d0";

    /// <summary>The rolling start Y.</summary>
    public const string TravelKey = "mv.y0";
}
