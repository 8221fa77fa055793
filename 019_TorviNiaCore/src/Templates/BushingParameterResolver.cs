/*
 * Turns a bushing template's parameter dictionary, plus optional raw field text, into typed
 * values, a derived BushingSpec, engineering scope and BOM lines. Readers such as N, T, Flag and
 * Value resolve single keys. ChainInput and Resolve combine them so every numeric field is read
 * the same way, with raw text taking priority. FromFlat goes the other way, from a flat JSON
 * object to a value dictionary with raw text and ignored keys. The JSON and token helpers at the
 * end write and read the compact number and row text used in records, and JsNumber keeps number
 * text identical across .NET and JavaScript.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>轴套模板的结构化值解析与草稿变换。</summary>
public static partial class BushingParameterResolver
{
    private const double RangeEps = 1e-12;

    private const int SourceModelClip = 24;

    public const int OutputPoseDigits = 9;

    private const int ReferenceClip = 40;

    public const string ResourcePrefix = "TemplateUi.Bushing.";

    public const string ListSeparator = "、";

    public const string ClauseSeparator = "；";

    public const string ReadingSeparator = " · ";

    public const string ShaftConditionAmbiguous = "历史参考轴启用状态无法确认；若当时启用，轴段长度和位置也未保存。当前关闭参考不能补足这些历史条件。";

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Integers are widened to double. A missing key or a non-numeric kind yields NaN rather
        // than throwing, so callers test the result with double.IsFinite instead of checking for
        // presence.
        return values.TryGetValue(id, out var value)
            ? value switch
            {
                TemplateNumberValue n => n.Value,
                TemplateIntegerValue i => (double)i.Value,
                _ => double.NaN
            }
            : double.NaN;
    }

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Text and enum values both read as plain strings. Missing keys and other kinds give the
        // empty string, which Pick and the equality checks below then treat as "not that option".
        return values.TryGetValue(id, out var value)
            ? value switch
            {
                TemplateTextValue t => t.Value,
                TemplateEnumValue e => e.Value,
                _ => ""
            }
            : "";
    }

    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only a real boolean value counts. A text "true" or a number falls back, so the default
        // applies to any mistyped entry.
        return values.TryGetValue(id, out var value) && value is TemplateBooleanValue b ? b.Value : fallback;
    }

    private static string Pick(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, IReadOnlyList<string> allowed, string fallback)
    {
        // Because T returns "" for a missing key, a missing or unknown option lands on the
        // fallback unless "" itself is listed as allowed.
        var value = T(values, id);
        return allowed.Contains(value) ? value : fallback;
    }

    public static double ParseNumber(string raw) => CookieCutterParameterResolver.ParseNumber(raw);

    public static bool IsBlank(string raw) => raw is null || raw.Trim().Length == 0;

    /// <summary>字段文本优先于已归一化值。</summary>
    public static double Value(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw)
        => raw is not null && raw.TryGetValue(key, out var text) ? ParseNumber(text) : N(values, key);

    /// <summary>
    /// Raw text wins even when it does not parse, so a field whose text is "abc" is unknown even if
    /// the dictionary still holds an older finite number.
    /// </summary>
    public static bool Known(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw = null)
        => double.IsFinite(Value(values, key, raw));

    /// <summary>固定小数格式化入口（同域 CookieCutter 语义）。</summary>
    public static string R(double value, int digits = 2) => CookieCutterParameterResolver.R(value, digits);

    /// <summary>最短可逆的数值文本。</summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Each entry is formatted with R at its default two digits. For example, a three-element
        // size becomes three R strings joined by the multiplication sign.
        return string.Join("×", size.Select(v => R(v)));
    }

    /// <summary>二进制浮点的最短往返文本，并转成同一浮点值在 JavaScript 与 .NET 的共同词法。</summary>
    public static string JsNumber(double value)
    {
        // Non-finite values get JavaScript's spellings, since the "R" format would otherwise
        // produce .NET symbols that a JavaScript reader does not parse the same way.
        if (double.IsNaN(value))
        {
            return "NaN";
        }

        if (double.IsPositiveInfinity(value))
        {
            return "Infinity";
        }

        if (double.IsNegativeInfinity(value))
        {
            return "-Infinity";
        }

        // Both +0 and -0 compare equal to 0 here, so negative zero is written as "0", matching
        // JavaScript's String(-0).
        if (value == 0)
        {
            return "0";
        }

        var text = value.ToString("R", CultureInfo.InvariantCulture);
        // Only exponent-form text needs rewriting. Plain decimal output from "R" is already valid
        // in both languages.
        var markerIndex = text.IndexOf('E', StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return text;
        }

        // .NET writes exponents as, for example, "1E+21" or "1.5E-07". Parsing the exponent as an
        // int drops the padding, so these become "1e+21" and "1.5e-7". The sign is always written
        // explicitly, as JavaScript does.
        var exponent = int.Parse(text[(markerIndex + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var mantissa = text[..markerIndex];
        var sign = exponent >= 0 ? "+" : "-";
        return mantissa + "e" + sign + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
    }

    public static string StructureKey(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "structure");

    /// <summary>
    /// StructureKind maps the raw key. StructureSupported in Resolve separately records whether the
    /// key is a recognised structure.
    /// </summary>
    public static BushingStructure Structure(IReadOnlyDictionary<string, TemplateParameterValue> values) => BushingTemplateDefinition.StructureKind(StructureKey(values));

    public static bool IsS02(IReadOnlyDictionary<string, TemplateParameterValue> values) => Structure(values) == BushingStructure.S02;

    /// <summary>
    /// Only "demo" and "meas" count as known sources. Every other string, including "" and the
    /// "unrec" fallback, returns false.
    /// </summary>
    public static bool SourceKnown(string source) => source is "demo" or "meas";

    public static string SourceKind(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Pick(values, "source.kind", BushingTemplateDefinition.SourceKinds, "unrec");

    public static string ShaftSource(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Pick(values, "shaftRef.source", BushingTemplateDefinition.ShaftSources, "unrec");

    public static string MountSource(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Pick(values, "mountRef.source", BushingTemplateDefinition.MountSources, "unk");

    public static bool InstallPlan(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "plan.mode") == "install";

    public static bool PressIntent(IReadOnlyDictionary<string, TemplateParameterValue> values) => T(values, "fit.intent") == "press";

    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var value = T(values, "output.pose");
        // An unrecognised pose falls back to "up". Resolve keeps the raw text separately as
        // PoseRaw, so the substitution remains visible.
        return BushingTemplateDefinition.IsPose(value) ? value : "up";
    }

    /// <summary>
    /// In the radial view the shown value is half the diametral delta: 0.04 becomes 0.02.
    /// DeltaFromView doubles it back, so the dictionary always stores the diametral value.
    /// </summary>
    public static double DeltaInView(double deltaD, string view) => view == "rad" ? deltaD / 2 : deltaD;

    public static double DeltaFromView(double shown, string view) => view == "rad" ? 2 * shown : shown;

    /// <summary>量纲切换草稿：只回写视图量纲本身，其余参数保持原样。</summary>
    public static Dictionary<string, TemplateParameterValue> DeltaViewDraft(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string view)
        => Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["fit.deltaView"] = new TemplateEnumValue(view == "rad" ? "rad" : "dia")
        });

    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values) => BushingTemplateDefinition.Members;

    public static string Label(string id) => BushingTemplateDefinition.FieldLabel(id);

    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // Copies into a new ordinal dictionary, so the caller's dictionary is never mutated. Later
        // entries in changes overwrite both base values and earlier changes.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes)
        {
            result[key] = value;
        }

        return result;
    }

    /// <summary>按实例 id 稳定派生、精确匹配；自由编辑的名称永不进身份。</summary>
    public static string MemberIdentity(System.Guid instanceId)
        => instanceId.ToString("N", CultureInfo.InvariantCulture) + "/bushing";

    /// <summary>fx.* 槽按键序排列的字典。</summary>
    public static IReadOnlyDictionary<string, string> FixtureParameters(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Values are flattened to invariant text and inserted in ordinal key order, so identical
        // fixture slots produce the same sequence regardless of the source dictionary's order.
        return values.Where(p => p.Key.StartsWith("fx.", StringComparison.Ordinal))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value.ToInvariantString(), StringComparer.Ordinal);
    }

    public static BushingChainInput ChainInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Every numeric field goes through Value, so raw text overrides normalized numbers here
        // too. Flags and source strings are read only from values.
        double V(string key) => Value(values, key, raw);
        return new BushingChainInput
        {
            Structure = Structure(values),
            NominalDiameter = V("bore.nominalDiameter"),
            DiameterDelta = V("bore.diameterDelta"),
            OuterDiameter = V("body.outerDiameter"),
            TotalLength = V("body.totalLength"),
            FlangeOuterDiameter = V("flange.outerDiameter"),
            FlangeThickness = V("flange.thickness"),
            ChamferStart = V("bore.chamferStart"),
            ChamferEnd = V("bore.chamferEnd"),
            ShaftEnabled = Flag(values, "shaftRef.enabled"),
            ShaftDiameter = V("shaftRef.diameter"),
            ShaftLength = V("shaftRef.length"),
            ShaftStartZ = V("shaftRef.startZ"),
            ShaftSource = T(values, "shaftRef.source"),
            ShaftInProduct = Flag(values, "shaftRef.inProduct"),
            MountEnabled = Flag(values, "mountRef.enabled"),
            MountBoreDiameter = V("mountRef.boreDiameter"),
            MountThickness = V("mountRef.thickness"),
            MountSupportOuterDiameter = V("mountRef.supportOuterDiameter"),
            MountFaceZ = V("mountRef.faceZ"),
            MountSource = T(values, "mountRef.source"),
            PressIntent = PressIntent(values),
            InstallPlan = InstallPlan(values)
        };
    }

    /// <summary>从参数集构造轴套规格。</summary>
    public static BushingSpec Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The raw map is copied into a fresh ordinal dictionary, so the spec does not change if
        // the caller later edits its own map. A null raw becomes an empty map, not null.
        var rawText = raw is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(raw, StringComparer.Ordinal);
        // The same rawText is passed to the chain input, FieldIssues, DormantErrors and the layer
        // height, so every derived part agrees on which fields were overridden by text.
        var input = ChainInput(values, rawText);
        var chain = BushingMechanics.Derive(input);
        var active = ActiveKeys(values);
        var issues = FieldIssues(values, active, rawText);
        // FieldErrors is built with ToDictionary, which requires each issue key from FieldIssues
        // to be distinct.
        return new BushingSpec
        {
            Values = values,
            Raw = rawText,
            StructureKey = StructureKey(values),
            StructureSupported = BushingTemplateDefinition.IsStructure(StructureKey(values)),
            Structure = Structure(values),
            ActiveKeys = active,
            DormantKeys = DormantKeys(values),
            FieldIssues = issues,
            FieldErrors = issues.ToDictionary(e => e.Key, e => e.Reason, StringComparer.Ordinal),
            DormantErrors = DormantErrors(values, rawText),
            StructureIssues = StructureIssues(values),
            ChainInput = input,
            Chain = chain,
            SourceKind = SourceKind(values),
            SourceNote = T(values, "source.note"),
            SourceModel = T(values, "source.model"),
            DeltaView = T(values, "fit.deltaView") == "rad" ? "rad" : "dia",
            FitIntent = T(values, "fit.intent"),
            ShaftSource = ShaftSource(values),
            ShaftNote = T(values, "shaftRef.note"),
            MountSource = MountSource(values),
            MountNote = T(values, "mountRef.note"),
            PlanMode = T(values, "plan.mode"),
            J01Reference = T(values, "fit.j01ProfileRef").Trim(),
            Process = new BushingProcess(T(values, "process.material"), T(values, "process.device"), Value(values, "process.layerHeight", rawText)),
            PoseRaw = T(values, "output.pose"),
            Pose = Pose(values),
            Fixture = FixtureParameters(values)
        };
    }

    /// <summary>参与块：模板即结构身份，零条件。</summary>
    public static TorviNia.Core.Templates.Engineering.EngineeringEnvelopeScope EnvelopeScope(BushingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The printed bushing entry is always present and always first. Shaft and mount entries
        // are appended only when they are enabled.
        var entries = new List<TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry>
        {
            new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry("bushing", BushingTemplateDefinition.RoleBodyName(spec.Structure), TorviNia.Core.Models.CadPartPurpose.Printed, true, Phrase("scope.printed"))
        };
        if (spec.ShaftEnabled)
        {
            // A shaft in the product is Purchased and counted, while an enabled shaft outside the
            // product is only a Reference. The same flag picks the label and the scope phrase.
            entries.Add(new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry(
                "shaft",
                Phrase(spec.ShaftInProduct ? "bom.shaft.prod" : "bom.shaft.ref"),
                spec.ShaftInProduct ? TorviNia.Core.Models.CadPartPurpose.Purchased : TorviNia.Core.Models.CadPartPurpose.Reference,
                spec.ShaftInProduct,
                Phrase(spec.ShaftInProduct ? "scope.shaftProd" : "scope.shaftRef")));
        }

        if (spec.MountEnabled)
        {
            // The mount is always a Reference with its count flag false, whatever its source.
            entries.Add(new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeEntry("mount", Phrase("bom.mount"), TorviNia.Core.Models.CadPartPurpose.Reference, false, Phrase("scope.mountRef")));
        }

        return new TorviNia.Core.Templates.Engineering.EngineeringEnvelopeScope("engineering-parts.bushing", entries, false, "", spec.ShaftInProduct);
    }

    /// <summary>材料清单：产品轴 Purchased 计入，参考件 Reference 不计。</summary>
    public static IReadOnlyList<TorviNia.Core.Templates.Engineering.EngineeringBomLine> BomLines(BushingSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var lines = new List<TorviNia.Core.Templates.Engineering.EngineeringBomLine>();
        var c = spec.Chain;
        // With neither reference enabled the list is empty. Diameters are formatted to four
        // decimals and lengths and thicknesses to three, taken from the derived chain rather than
        // the raw inputs.
        if (spec.ShaftEnabled)
        {
            var source = Phrase("bom.shaft.src", BushingTemplateDefinition.ShaftSourceName(spec.ShaftSource), R(c.Shaft.Ds, 4), R(c.Shaft.Ls, 3));
            // Quantity is 1 only for a product shaft. A reference shaft is listed with quantity 0,
            // so it shows up without being counted.
            lines.Add(spec.ShaftInProduct
                ? new TorviNia.Core.Templates.Engineering.EngineeringBomLine(TorviNia.Core.Models.CadPartPurpose.Purchased, Phrase("bom.shaft.prod"), source, 1, "shaft", true, Phrase("bom.purchasedNote"))
                : new TorviNia.Core.Templates.Engineering.EngineeringBomLine(TorviNia.Core.Models.CadPartPurpose.Reference, Phrase("bom.shaft.ref"), source, 0, "shaft", false, Phrase("bom.referenceNote")));
        }

        if (spec.MountEnabled)
        {
            lines.Add(new TorviNia.Core.Templates.Engineering.EngineeringBomLine(TorviNia.Core.Models.CadPartPurpose.Reference, Phrase("bom.mount"),
                Phrase("bom.mount.src", BushingTemplateDefinition.MountSourceName(spec.MountSource), R(c.Mount.Db, 4), R(c.Mount.T, 3), R(c.Mount.Dsup, 3)),
                0, "mount", false, Phrase("bom.referenceNote")));
        }

        return lines;
    }

    public static BushingFlatImport FromFlat(JsonElement flat)
    {
        // Any root other than a JSON object, including arrays and null, is rejected before
        // defaults are created.
        if (flat.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("扁平参数必须是 JSON 对象。", nameof(flat));
        }

        // Import starts from the base defaults, so keys absent from the JSON keep their default
        // values.
        var values = BushingTemplateDefinition.CreateBase();
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        var ignored = new List<string>();
        // Kinds are looked up from the template's declared parameters. Keys that are neither
        // declared nor fx.* end up in the ignored list rather than in values.
        var kinds = BushingTemplateDefinition.Definition.Parameters.ToDictionary(p => p.Id, p => p.Kind, StringComparer.Ordinal);
        foreach (var item in flat.EnumerateObject())
        {
            var key = item.Name;
            var element = item.Value;
            if (key.StartsWith("fx.", StringComparison.Ordinal))
            {
                // Fixture slots bypass the definition. Numbers stay numeric and everything else is
                // stored as text.
                values[key] = element.ValueKind == JsonValueKind.Number ? new TemplateNumberValue(element.GetDouble()) : new TemplateTextValue(JsonText(element));
                continue;
            }

            if (!kinds.TryGetValue(key, out var kind))
            {
                ignored.Add(key);
                continue;
            }

            switch (kind)
            {
                case TemplateParameterKind.Number:
                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        values[key] = new TemplateNumberValue(element.GetDouble());
                    }
                    else
                    {
                        // A non-numeric entry removes the default so it cannot mask the bad input.
                        // String text is kept in raw for Value to parse later, while a boolean or
                        // null leaves the key simply unknown.
                        values.Remove(key);
                        if (element.ValueKind == JsonValueKind.String)
                        {
                            raw[key] = element.GetString() ?? "";
                        }
                    }

                    break;

                case TemplateParameterKind.WholeNumber:
                    // Only numbers that fit in an Int32 become integers. For example, 2.5 or a
                    // string is kept as text, so it reads as NaN through N.
                    values[key] = element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var whole)
                        ? new TemplateIntegerValue(whole)
                        : new TemplateTextValue(JsonText(element));
                    break;

                case TemplateParameterKind.Boolean:
                    // Only JSON true gives true. The string "true", 1 and null all import as
                    // false.
                    values[key] = new TemplateBooleanValue(element.ValueKind == JsonValueKind.True);
                    break;

                case TemplateParameterKind.Enum:
                    // Enum text is stored unchecked here. Readers such as Pick and Pose apply the
                    // allowed lists later.
                    values[key] = new TemplateEnumValue(JsonText(element));
                    break;

                default:
                    values[key] = new TemplateTextValue(JsonText(element));
                    break;
            }
        }

        return new BushingFlatImport(values, raw, ignored);
    }

    private static string JsonText(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? "",
        JsonValueKind.Number => JsNumber(element.GetDouble()),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => element.GetRawText()
    };

    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var condition = BushingTemplateDefinition.RecordCondition(key);
        // The fixture record "x.fx" applies only when at least one fx.* slot exists. Keys with no
        // record condition never apply.
        return condition is not null && condition.In(kind) && (key != "x.fx" || FixtureParameters(values).Count > 0);
    }

    private static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        // Raw text takes priority. Blank text becomes "#unk", and unparseable text is kept
        // verbatim: "abc" gives "#raw:abc", while "2.50" gives "2.5".
        if (raw is not null && raw.TryGetValue(key, out var text))
        {
            var parsed = ParseNumber(text);
            if (!double.IsFinite(parsed))
            {
                return IsBlank(text) ? "#unk" : "#raw:" + text;
            }

            return JsNumber(parsed);
        }

        var entry = N(values, key);
        // Without raw text the stored number is used. A missing or non-finite value becomes
        // "#unk".
        return double.IsFinite(entry) ? JsNumber(entry) : "#unk";
    }

    private static string PairsJson(params IEnumerable<(string K, string V)> rows)
        => JsonSerializer.Serialize(rows.Select(r => new[] { r.K, r.V }).ToArray(), RecordJson);

    private static List<string[]>? ParseRows(string token)
    {
        // Null or empty input, a non-array root, any non-array row, any non-string cell, or
        // malformed JSON all yield null. An empty array yields an empty list.
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(token);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var result = new List<string[]>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Array || element.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                {
                    return null;
                }

                // Rows may have any length. The null-forgiving operator is valid because every
                // cell was checked to be a string above.
                result.Add(element.EnumerateArray().Select(c => c.GetString()!).ToArray());
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static List<(string Key, string Raw, string? Value)>? ParseSubs(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(token);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var result = new List<(string, string, string?)>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                // Each entry must be exactly a [key, value] pair with a string key. One bad entry
                // rejects the whole token.
                if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2 || element[0].ValueKind != JsonValueKind.String)
                {
                    return null;
                }

                var value = element[1];
                result.Add(
                    (
                        element[0].GetString()!,
                        value.GetRawText(),
                        value.ValueKind switch
                        {
                            JsonValueKind.String => value.GetString(),
                            JsonValueKind.Number => JsNumber(value.GetDouble()),
                            JsonValueKind.True => "true",
                            JsonValueKind.False => "false",
                            _ => (string?)null
                        }));
            }

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Digest16(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
}
