using System.Text.Json;
using System.Globalization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Core.Templates;

/// <summary>
/// Split-collar semantic boundary over the normalized template slots.
/// </summary>
public static partial class SplitCollarParameterResolver
{
    public const string ResourcePrefix = "TemplateUi.SplitCollar.";
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    /// <summary>
    /// Reads a numeric slot. A Number value or an Integer value widens to double, for example an
    /// integer slot holding 3 gives 3.0. A missing key or any other kind (text, enum, Boolean)
    /// yields NaN instead of throwing, so callers test the result with double.IsFinite.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out TemplateParameterValue? value) switch
        {
            true when value is TemplateNumberValue n => n.Value,
            true when value is TemplateIntegerValue i => i.Value,
            _ => double.NaN
        };
    }
    /// <summary>
    /// Reads a text or enum slot as its string. A missing key or any other kind yields "", so an
    /// empty result cannot tell an absent slot from an authored empty one.
    /// </summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out TemplateParameterValue? value) switch
        {
            true when value is TemplateTextValue t => t.Value,
            true when value is TemplateEnumValue e => e.Value,
            _ => ""
        };
    }
    /// <summary>
    /// Only a stored TemplateBooleanValue counts. A missing slot, or one holding text such as
    /// "true", returns fallback.
    /// </summary>
    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateBooleanValue b ? b.Value : fallback;
    }

    /// <summary>Nullable bool: an explicit authored Boolean, or null when the
    /// slot is absent — lets a caller tell a conflicting authored pair apart
    /// from a slot that was legitimately never authored.</summary>
    public static bool? FlagOrNull(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A slot holding a non-Boolean value also yields null, the same as an absent slot.
        return values.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateBooleanValue b
            ? b.Value
            : null;
    }

    /// <summary>A text or enum slot's value restricted to a finite allow-list;
    /// anything outside it yields the fallback.</summary>
    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, IReadOnlyList<string> allowed, string fallback)
    {
        // The match is an exact, case-sensitive Contains against the list. A missing slot reads as
        // "", so it falls back unless "" is itself allowed.
        string value = T(values, id);
        return allowed.Contains(value) ? value : fallback;
    }

    /// <summary>Delegates to the tokenizer shared with
    /// CookieCutterParameterResolver.ParseNumber.  NaN without exception.</summary>
    public static double ParseNumber(string? raw) => CookieCutterParameterResolver.ParseNumber(raw);

    /// <summary>
    /// Text that is only whitespace counts as blank; NumberToken uses this to choose "#unk" over a
    /// "#raw:" token.
    /// </summary>
    public static bool IsBlank(string? raw) => raw is null || raw.Trim().Length == 0;

    /// <summary>A slot's numeric value under a possibly-dirty raw text: the raw text
    /// governs when supplied and present, falling back to the normalized value.</summary>
    public static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, IReadOnlyDictionary<string, string>? raw)
        => raw is not null && raw.TryGetValue(key, out string? text)
            ? ParseNumber(text)
            : N(values, key);

    /// <summary>
    /// True only when the governing number is finite: the raw text if a raw entry exists, otherwise
    /// the normalized slot. An unparseable raw entry makes the slot unknown even when the
    /// normalized slot holds a valid number.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key, IReadOnlyDictionary<string, string>? raw = null)
        => double.IsFinite(Value(values, key, raw));

    public static string R(double value, int digits = 2)
        => CookieCutterParameterResolver.R(value, digits);

    /// <summary>
    /// The "R" format with the invariant culture gives text that parses back to the same double,
    /// always with a dot as the decimal separator.
    /// </summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Each component goes through R with its default of two digits and is joined with "×". A
        // null list throws and an empty list gives "".
        return string.Join("×", size.Select(v => R(v)));
    }

    /// <summary>"R" text with the exponent spelled in the JS manner (e+n / e-n),
    /// and the JS names for NaN and the infinities.</summary>
    public static string JsNumber(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "Infinity";
        if (double.IsNegativeInfinity(value)) return "-Infinity";
        // Both +0 and -0 compare equal to 0d, so negative zero prints as "0".
        if (value == 0d) return "0";
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        // "R" text writes exponents as "1E+21" or "1E-07". Reparsing the part after 'E' as an int
        // drops the leading zeros, so these become "1e+21" and "1e-7".
        int i = text.IndexOf('E');
        if (i < 0) return text;
        // AllowLeadingSign accepts the explicit "+" or "-" that "R" places before the exponent
        // digits.
        int exponent = int.Parse(text[(i + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return text[..i] + "e" + (exponent >= 0 ? "+" : "-") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The raw structure text, "" when absent; Resolve keeps it next to the mapped kind and a
    /// support check.
    /// </summary>
    public static string StructureKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "structure");

    public static SplitCollarStructure Structure(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => SplitCollarTemplateDefinition.StructureKind(StructureKey(values));

    public static bool IsS02(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Structure(values) == SplitCollarStructure.S02;

    private const double RangeEps = 1e-12;
    private const int RawClip = 24;

    /// <summary>
    /// Only the exact text "install" selects install. Absent, empty or any other text normalizes to
    /// "designOnly".
    /// </summary>
    public static string Target(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "evaluation.target") == "install" ? "install" : "designOnly";

    public static bool InstallTarget(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Target(values) == "install";

    /// <summary>
    /// Only the exact text "-Z" selects -Z; everything else, including an absent slot, defaults to
    /// "+Z".
    /// </summary>
    public static string InstallDirection(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "install.dir") == "-Z" ? "-Z" : "+Z";

    /// <summary>
    /// An absent source, or one outside the definition's ShaftSources list, reads as "unrec".
    /// </summary>
    public static string ShaftSource(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Pick(values, "shaft.source", SplitCollarTemplateDefinition.ShaftSources, "unrec");

    /// <summary>
    /// True when either flag is explicitly true, so a shaft that is switched off but still marked
    /// in-product still counts as live. Absent flags read as false.
    /// </summary>
    public static bool ShaftLive(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Flag(values, "shaft.enabled") || Flag(values, "shaft.inProduct");

    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Reads the stored pose text; the next line decides whether it survives.
        string stored = T(values, "output.pose");
        // An unknown pose falls back to "flat", and "seam" is kept only for the S02 structure; for
        // example, a stored "seam" on any other structure resolves to "flat".
        return !SplitCollarTemplateDefinition.IsPose(stored) || (stored == "seam" && !IsS02(values))
            ? "flat"
            : stored;
    }

    /// <summary>Radial is the true split-gap delta; diameter is the natural
    /// two-way callout commonly read on drawings.  0.1 diameter is 0.05 radial.</summary>
    public static double DeltaInView(double deltaD, string view) => view == "rad" ? deltaD / 2d : deltaD;

    /// <summary>
    /// Inverse of DeltaInView: a shown 0.05 in "rad" gives a 0.1 diameter delta. Any view other
    /// than "rad" is treated as diameter.
    /// </summary>
    public static double DeltaFromView(double shown, string view) => view == "rad" ? 2d * shown : shown;

    /// <summary>
    /// Returns a new draft through Apply and leaves values untouched. Any view other than "rad" is
    /// stored as "dia".
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> DeltaViewDraft(IReadOnlyDictionary<string, TemplateParameterValue> values, string view)
        => Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["fit.deltaView"] = new TemplateEnumValue(view == "rad" ? "rad" : "dia")
        });

    public static IReadOnlyList<string> PrintMembers(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => SplitCollarTemplateDefinition.PrintRoles(Structure(values));

    public static IReadOnlyList<string> PurchasedMembers(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => SplitCollarTemplateDefinition.PurchasedRoles(Structure(values));

    public static string Label(string id) => SplitCollarTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Builds a new ordinal dictionary from values, then overwrites or adds each change, so a
    /// change always wins over the existing slot. Neither input is mutated.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        Dictionary<string, TemplateParameterValue> result = new(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) result[key] = value;
        return result;
    }

    /// <summary>Stable navigation identity for one repeated product member.  The
    /// instance is durable; the role is a public, locale-independent suffix.</summary>
    public static string MemberIdentity(Guid instanceId, string role)
        => instanceId.ToString("N", CultureInfo.InvariantCulture) + "/" + role;

    /// <summary>The evaluated <c>fx.</c> fixture subset: exactly the fixture
    /// slots that exist, in ordinal key order, with their normalized value as
    /// invariant text.</summary>
    public static IReadOnlyDictionary<string, string> FixtureParameters(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The "fx." prefix match is ordinal and case-sensitive. Each value becomes text through
        // ToInvariantString, so numbers and other kinds all end up as strings.
        return values.Where(p => p.Key.StartsWith("fx.", StringComparison.Ordinal))
            .OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value.ToInvariantString(), StringComparer.Ordinal);
    }

    /// <summary>Derivation input using the same number-authority model as resolved output.</summary>
    public static SplitCollarChainInput ChainInput(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every numeric field goes through Value with the same raw map, so a dirty raw entry
        // overrides its normalized slot here exactly as it does in the rest of Resolve.
        double V(string key) => Value(values, key, raw);
        return new SplitCollarChainInput
        {
            Structure = Structure(values),
            NominalDiameter = V("bore.nominalDiameter"), DiameterDelta = V("bore.diameterDelta"),
            OuterDiameter = V("body.outerDiameter"), Width = V("body.width"), FreeGap = V("split.freeGap"),
            RootInset = V("lug.rootInset"), OuterExtension = V("lug.outerExtension"), SeatHalfSpan = V("lug.seatHalfSpan"),
            RadialOffset = V("fastener.radialOffset"), ClearanceDiameter = V("fastener.clearanceDiameter"),
            ShankDiameter = V("fastener.shankDiameter"), UnderHeadLength = V("fastener.underHeadLength"), HeadDiameter = V("fastener.headDiameter"),
            HeadHeight = V("fastener.headHeight"), NutAcrossFlats = V("fastener.nutAcrossFlats"), NutThickness = V("fastener.nutThickness"),
            ShaftEnabled = FlagOrNull(values, "shaft.enabled"), ShaftInProduct = FlagOrNull(values, "shaft.inProduct"),
            ShaftDiameter = V("shaft.diameter"), ShaftLength = V("shaft.length"), ShaftStartZ = V("shaft.startZ"),
            ShaftSource = ShaftSource(values), InstallTarget = InstallTarget(values), InstallDirectionMinusZ = InstallDirection(values) == "-Z"
        };
    }

    public static SplitCollarSpec Resolve(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A null raw map becomes an empty one, which behaves the same in Value because every
        // lookup then falls back to the normalized slot. Copying into a fresh ordinal map means
        // the spec keeps its own entries, independent of later edits to the caller's dictionary.
        Dictionary<string, string> rawMap = raw is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(raw, StringComparer.Ordinal);
        // The chain input is built before derivation so that Derive and the spec's ChainInput
        // field see the same numbers.
        var input = ChainInput(values, rawMap);
        SplitCollarChain chain = SplitCollarMechanics.Derive(input);
        IReadOnlyList<string> active = ActiveKeys(values);
        // Field issues are computed only over the active keys and read the same raw map as the
        // chain. FieldErrors is built from them with ToDictionary, so each issue key must be
        // distinct.
        var issues = FieldIssues(values, active, rawMap);
        return new SplitCollarSpec
        {
            Values = values,
            Raw = rawMap,
            StructureKey = StructureKey(values),
            StructureSupported = SplitCollarTemplateDefinition.IsStructure(StructureKey(values)),
            Structure = Structure(values),
            ActiveKeys = active,
            DormantKeys = DormantKeys(values),
            FieldIssues = issues,
            FieldErrors = issues.ToDictionary(e => e.Key, e => e.Reason, StringComparer.Ordinal),
            DormantErrors = DormantErrors(values, rawMap),
            StructureIssues = StructureIssues(values),
            ChainInput = input,
            Chain = chain,
            DeltaView = T(values, "fit.deltaView") == "rad" ? "rad" : "dia",
            ShaftSource = ShaftSource(values),
            ShaftNote = T(values, "shaft.note"),
            TargetRaw = T(values, "evaluation.target"),
            InstallDirection = InstallDirection(values),
            SpecState = SplitCollarTemplateDefinition.SpecState(values, key => Value(values, key, rawMap)),
            Process = new SplitCollarProcess(T(values, "process.material"), T(values, "process.device"), Value(values, "process.layerHeight", rawMap)),
            PoseRaw = T(values, "output.pose"),
            Pose = Pose(values),
            Fixture = FixtureParameters(values)
        };
    }

    /// <summary>
    /// The attach envelope: one ledger row per member — printed roles, then
    /// purchased roles, then the shaft when live, either as a purchased
    /// product member or as a reference.
    /// </summary>
    public static EngineeringEnvelopeScope EnvelopeScope(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var entries = new List<EngineeringEnvelopeEntry>();
        // Rows come out in a fixed order: printed roles first, then purchased roles, then the
        // shaft.
        foreach (string role in spec.PrintRoles)
            entries.Add(new(role, SplitCollarTemplateDefinition.RoleName(role), CadPartPurpose.Printed, true, Phrase("scope.printed")));
        foreach (string role in spec.PurchasedRoles)
            entries.Add(new(role, SplitCollarTemplateDefinition.RoleName(role), CadPartPurpose.Purchased, true, Phrase("scope.purchased")));
        // When the shaft is in the product it is a Purchased row with the included flag set;
        // otherwise it is a Reference row without it. Its note checks ScopeConflict first, so the
        // conflict note overrides both.
        if (spec.ShaftLive)
            entries.Add(new("shaft", Phrase(spec.ShaftInProduct ? "bom.shaft.prod" : "bom.shaft.ref"), spec.ShaftInProduct ? CadPartPurpose.Purchased : CadPartPurpose.Reference, spec.ShaftInProduct,
                Phrase(spec.ScopeConflict ? "scope.shaftConflict" : spec.ShaftInProduct ? "scope.shaftProd" : "scope.shaftRef")));
        // The last argument is true only when the shaft is both enabled and in the product; a
        // shaft that is live through only one flag leaves it false.
        return new EngineeringEnvelopeScope("engineering-parts.split-collar", entries, false, "", spec.ShaftEnabled && spec.ShaftInProduct);
    }

    /// <summary>Bill-of-materials lines: the purchased fastener members, then
    /// the shaft when live.</summary>
    public static IReadOnlyList<EngineeringBomLine> BomLines(SplitCollarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var lines = new List<EngineeringBomLine>();
        SplitCollarChain chain = spec.Chain;
        SplitCollarSpecState specState = spec.SpecState;
        // In demo state the demo mark is appended to every fastener family line; otherwise nothing
        // is appended.
        string warn = specState.Demo ? Phrase("bom.demoMark", "演示尺寸（不是标准件、不是实物）") : "";
        foreach (string role in spec.PurchasedRoles)
        {
            // Each purchased role takes either the screw spec or the nut spec; any role that is
            // not a screw role is described by the nut spec.
            bool isScrew = SplitCollarTemplateDefinition.IsScrewRole(role);
            SplitCollarSpecPart specPart = isScrew ? specState.Spec.Screw : specState.Spec.Nut;
            // For example, Id "A" with Version "2" gives "A v2", an empty version gives just "A",
            // and an empty Id gives the unrecognized-spec phrase.
            string specId = specPart.Id.Length > 0 ? specPart.Id + (specPart.Version.Length > 0 ? " v" + specPart.Version : "") : Phrase("bom.specUnrec");
            // Fastener dimensions are taken from the derived chain, not from the raw slots, and
            // are formatted to three digits.
            string size = isScrew
                ? Phrase("bom.screw.size", R(chain.ShankDiameter, 3), R(chain.UnderHeadLength, 3), R(chain.HeadDiameter, 3), R(chain.HeadHeight, 3))
                : Phrase("bom.nut.size", R(chain.NutAcrossFlats, 3), R(chain.NutThickness, 3));
            string family = Phrase("bom.fast.src", specState.Name, specId, SplitCollarTemplateDefinition.SpecSourceKindName(specPart.SourceKind), size) + warn;
            lines.Add(new(CadPartPurpose.Purchased, SplitCollarTemplateDefinition.RoleName(role), family, 1, role, true, Phrase("bom.purchasedNote")));
        }
        if (spec.ShaftLive)
        {
            // The shaft diameter is formatted to four digits; its length and start Z are formatted
            // to three.
            string family = Phrase("bom.shaft.src", SplitCollarTemplateDefinition.ShaftSourceName(spec.ShaftSource), R(chain.Shaft.Ds, 4), R(chain.Shaft.Length, 3), R(chain.Shaft.Z0, 3));
            // An in-product shaft is a purchased line with quantity 1. A reference shaft has
            // quantity 0 and the included flag false.
            lines.Add(spec.ShaftInProduct
                ? new(CadPartPurpose.Purchased, Phrase("bom.shaft.prod"), family, 1, "shaft", true, Phrase("bom.purchasedNote"))
                : new(CadPartPurpose.Reference, Phrase("bom.shaft.ref"), family, 0, "shaft", false, Phrase("bom.referenceNote")));
        }
        return lines;
    }

    /// <summary>Build the native template-parameter map from a legacy flat JSON shape that uses
    /// the same slot IDs: every named template slot's raw scalar is converted to its native
    /// kind; the <c>fx.</c>
    /// render-session group arrives through the same map; unmapped names are reported as
    /// foreign keys for migration/diagnostics.</summary>
    public static SplitCollarFlatImport FromFlat(JsonElement flat)
    {
        // Anything other than a JSON object, such as an array or a null, throws ArgumentException.
        if (flat.ValueKind != JsonValueKind.Object) throw new ArgumentException("扁平参数必须是 JSON 对象。", nameof(flat));
        // The import starts from the definition's base map, so slots absent from the JSON keep
        // their base values unless a case below removes them.
        Dictionary<string, TemplateParameterValue> values = SplitCollarTemplateDefinition.CreateBase();
        Dictionary<string, string> unknownRaw = new(StringComparer.Ordinal);
        List<string> unknown = [];
        // The lookup of each slot id's declared kind decides how its JSON scalar is converted.
        // ToDictionary throws if the definition repeats an id.
        var kindById = SplitCollarTemplateDefinition.Definition.Parameters.ToDictionary(p => p.Id, p => p.Kind, StringComparer.Ordinal);
        foreach (JsonProperty property in flat.EnumerateObject())
        {
            string key = property.Name;
            JsonElement value = property.Value;
            // Keys starting with "fx." skip the kind table: a JSON number stays a number and
            // anything else becomes text.
            if (key.StartsWith("fx.", StringComparison.Ordinal))
            {
                values[key] = value.ValueKind == JsonValueKind.Number ? new TemplateNumberValue(value.GetDouble()) : new TemplateTextValue(JsonText(value));
                continue;
            }
            // Names that are not template slots are collected in JSON order and otherwise ignored.
            if (!kindById.TryGetValue(key, out TemplateParameterKind kind)) { unknown.Add(key); continue; }
            switch (kind)
            {
                case TemplateParameterKind.Number:
                    // A non-number removes the slot, so N later reads NaN. A string is also kept
                    // in unknownRaw, for example "12,5" stays as raw text that can serve as the
                    // raw map later.
                    if (value.ValueKind == JsonValueKind.Number) values[key] = new TemplateNumberValue(value.GetDouble());
                    else { values.Remove(key); if (value.ValueKind == JsonValueKind.String) unknownRaw[key] = value.GetString() ?? ""; }
                    break;
                case TemplateParameterKind.WholeNumber:
                    // Only an integral number within Int32 range becomes an integer; for example,
                    // 2.5 is stored as the text "2.5", which N then reads as NaN.
                    values[key] = value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int whole) ? new TemplateIntegerValue(whole) : new TemplateTextValue(JsonText(value)); break;
                case TemplateParameterKind.Boolean:
                    // JSON true or false map directly, and null removes the slot. Anything else,
                    // such as the string "true", stays text, which Flag then treats as its
                    // fallback.
                    if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) values[key] = new TemplateBooleanValue(value.ValueKind == JsonValueKind.True);
                    else if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) values.Remove(key);
                    else values[key] = new TemplateTextValue(JsonText(value));
                    break;
                // Enum slots take JsonText, so a JSON number 3 becomes the enum text "3".
                case TemplateParameterKind.Enum: values[key] = new TemplateEnumValue(JsonText(value)); break;
                case TemplateParameterKind.Text:
                default: values[key] = new TemplateTextValue(JsonText(value)); break;
            }
        }
        return new SplitCollarFlatImport(values, unknownRaw, unknown);
    }

    /// <summary>
    /// Numbers are formatted through JsNumber, JSON null becomes "", and arrays or objects keep
    /// their raw JSON text.
    /// </summary>
    private static string JsonText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => JsNumber(e.GetDouble()),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => e.GetRawText()
    };

    /// <summary>Native-value signature rounding: 6 decimal places, ties away
    /// from zero, then +0-normalized (a negative true zero becomes +0 — the W6
    /// "-0 vs empty" hazard).  NaN has no signature (null).</summary>
    public static double? R6(double v)
    {
        // NaN and both infinities have no signature.
        if (!double.IsFinite(v)) return null;
        double r = Math.Round(v, 6, MidpointRounding.AwayFromZero);
        // Adding 0d turns an IEEE negative zero into +0. For example, -0.0000004 rounds to -0 and
        // comes out as 0.
        return r + 0d;
    }

    /// <summary>
    /// Produces a quoted, escaped JSON string literal using the RecordJson serializer options.
    /// </summary>
    private static string JsonString(string text) => JsonSerializer.Serialize(text, RecordJson);

    /// <summary>
    /// A non-finite double becomes the JSON null literal. Any other non-string value is written as
    /// its quoted ToString text, so a bool would appear as "True" in quotes.
    /// </summary>
    private static string JsonOf(object? value) => value switch
    {
        null => "null",
        double d when double.IsFinite(d) => JsNumber(d),
        double => "null",
        string text => JsonString(text),
        _ => JsonString(value.ToString() ?? "")
    };

    private static string PairsJson(IEnumerable<(string, object?)> rows)
        => "[" + string.Join(",", rows.Select(r => "[" + JsonString(r.Item1) + "," + JsonOf(r.Item2) + "]")) + "]";

    /// <summary>Same classification as the JS <c>numberToken</c>: raw text
    /// governs when supplied and present; a finite value tokenizes through
    /// <see cref="R6"/>, a blank text is "#unk", any other unparseable text
    /// carries its raw text, and with no raw entry the normalized number
    /// decides ("#unk" when it is not finite).</summary>
    private static object NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        if (raw is not null && raw.TryGetValue(key, out string? text))
        {
            double numeric = ParseNumber(text);
            // For example, raw "abc" gives "#raw:abc" and raw "  " gives "#unk"; a finite parse
            // falls through to its rounded number.
            if (!double.IsFinite(numeric)) return IsBlank(text) ? "#unk" : "#raw:" + text;
            // R6 returns a value for every finite input, so the nullable result always has one
            // here.
            return R6(numeric)!.Value;
        }
        double normalized = N(values, key);
        // With no raw entry the normalized slot decides; absent or non-numeric slots give "#unk".
        return double.IsFinite(normalized) ? R6(normalized)!.Value : "#unk";
    }

    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var condition = SplitCollarTemplateDefinition.RecordCondition(key);
        // A key with no record condition, or whose condition excludes this kind, never applies.
        if (condition is null || !condition.In(kind)) return false;
        // The "x.fx" record additionally needs at least one "fx." slot to be present.
        return key != "x.fx" || FixtureParameters(values).Count > 0;
    }

    private static string Digest16(string text)
    {
        // Hashes the UTF-8 bytes of the text with SHA-256.
        byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        // Keeps the first 16 lowercase hex characters, which is 64 bits of the hash.
        return Convert.ToHexStringLower(hash)[..16];
    }

    /// <summary>The <c>g_splitCollarTemplateShaftToken</c> tokens in exact
    /// JS Map insertion order, one projection for the render and cost
    /// payloads.  Each number token goes through <see cref="NumberToken"/>
    /// with the optional raw map; source/prod are finite enum selectors with
    /// the "unrec"/false fallbacks.  A disabled shaft yields only its
    /// switch, plus <c>prod</c> when it is still in the product.</summary>
    public static IReadOnlyList<(string, object?)> ShaftToken(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        bool inProduct = Flag(values, "shaft.inProduct");
        // A disabled shaft emits only its switch, plus "prod" when it is still in the product, so
        // edits to its dimensions leave the token unchanged. Flags are the strings "true" and
        // "false", so JsonOf writes them as quoted strings.
        if (!Flag(values, "shaft.enabled")) return inProduct ? [("shOn", (object?)"false"), ("prod", "true")] : [("shOn", "false")];
        // The tuple order here is the token order, and each number token comes from NumberToken,
        // so raw text overrides the normalized value.
        return [("shOn", "true"),
            ("Ds", NumberToken(values, "shaft.diameter", raw)),
            ("L", NumberToken(values, "shaft.length", raw)),
            ("z0", NumberToken(values, "shaft.startZ", raw)),
            ("src", ShaftSource(values)),
            ("prod", inProduct ? "true" : "false")];
    }

}
