/*
 * Reads a bearing-housing parameter dictionary as numbers, text, flags and structure-dependent
 * switches, imports a flat JSON object into a working value set, and builds record-condition
 * evidence strings, hashes and snapshots. The N, T, Flag and Pick readers give a neutral result
 * (NaN, "", a fallback) for a missing key or a different value type instead of throwing. Optional
 * raw text, keyed like the values, takes precedence over stored numbers wherever it is passed;
 * FromFlat fills it for numeric fields that arrived as JSON strings. RecordCurrent gathers one
 * RecordToken per key of a kind, RecordHash digests that list, and SnapshotJson and RecordSnapshot
 * write and read the same array-of-pairs JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

/// <summary>
/// E01 参数解析层（D01）— 入口、UI 与 CAD 共读的唯一来源。
/// </summary>
public static partial class BearingHousingParameterResolver
{
    private const double RangeEps = 1e-12;

    /// <summary>x.* 订正证据非适用件标记 — 非适用 ≠ 未知（D03）。</summary>
    public const string EvidenceNotApplied = "#na";

    /// <summary>x.* 订正证据未知标记 — 落缓存键（D03 状态枚举之一） ; 无数值键一律此标记（D16 确定性）。</summary>
    public const string EvidenceUnknown = "#unk";

    /// <summary>x.* 订正证据带失败语义时的原文前缀（D03 状态枚举之一）。</summary>
    public const string EvidenceRawPrefix = "#raw:";

    /// <summary>il8n 资源前缀 — ui.key 有键且非空时优先于 label（D01 14.2）。</summary>
    public const string ResourcePrefix = "TemplateUi.BearingHousing.";

    /// <summary>枚举类值列表分片符（≡ 分片符表 ⟨TemplateContracts ROW 04.2⟩ 列表分片）。</summary>
    public const string ListSeparator = "、";

    /// <summary>条文短语分隔符（≡ 分片符表 ⟨TemplateContracts ROW 04.2⟩）。</summary>
    public const string ClauseSeparator = "；";

    /// <summary>校验读数分隔符（≡ 分片符表 ⟨TemplateContracts ROW 04.2⟩）。</summary>
    public const string ReadingSeparator = " · ";

    /// <summary>键 → double；仅 <see cref="TemplateNumberValue"/> 与 <see cref="TemplateIntegerValue"/>
    /// 入内，其余类型与缺键一律 NaN（D01 I-03）。</summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Integer values are widened to double. Any other value type yields NaN, so a text value
        // "12" does not count as 12.
        return values.TryGetValue(id, out var v) switch
        {
            true when v is TemplateNumberValue n => n.Value,
            true when v is TemplateIntegerValue i => i.Value,
            _ => double.NaN,
        };
    }

    /// <summary>键 → 文本（<see cref="TemplateTextValue.Value"/> 与 <see cref="TemplateEnumValue.Value"/> 共此一处）；缺键 "" （D01 I-03）。</summary>
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Number and boolean values give "", not their formatted text, so callers that need a
        // number must use N or Value.
        return values.TryGetValue(id, out var v) switch
        {
            true when v is TemplateTextValue tv => tv.Value,
            true when v is TemplateEnumValue ev => ev.Value,
            _ => "",
        };
    }

    /// <summary>键 → 布尔；缺键或类型不符取 <paramref name="fallback"/> （D01 I-03）。</summary>
    public static bool Flag(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, bool fallback = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only a TemplateBooleanValue counts; a text value "true" still returns the fallback.
        return values.TryGetValue(id, out var v) && v is TemplateBooleanValue b ? b.Value : fallback;
    }

    /// <summary>枚举键再验闭集：文本不在闭集则回 <paramref name="fallback"/>；工作态允许出闭集（D07），分支停在合法态。</summary>
    private static string Pick(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id,
        IReadOnlyList<string> allowed,
        string fallback)
    {
        // A missing key reads as "", which passes only if the allowed list itself contains "". For
        // example, with allowed {"a","b"}, a stored "c" returns the fallback.
        var v = T(values, id);
        return allowed.Contains(v) ? v : fallback;
    }

    /// <summary>数值文本解析 — 委托 <see cref="CookieCutterParameterResolver.ParseNumber"/>。</summary>
    public static double ParseNumber(string raw)
        => CookieCutterParameterResolver.ParseNumber(raw);

    /// <summary>raw 值是否是空态 — 复核输入清空回缺省的判据（D01 06）。</summary>
    public static bool IsBlank(string raw) => raw == null || raw.Trim().Length == 0;

    /// <summary>键 → double；raw 命中则以 raw 为准，否则回缺键语义（D01 I-03）。</summary>
    public static double Value(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw)
        => raw != null && raw.TryGetValue(key, out var text) ? ParseNumber(text) : N(values, key);

    /// <summary>
    /// Because Value checks raw first, a key present in raw ignores the stored number; Known then
    /// reflects only whether the raw text parses to a finite number.
    /// </summary>
    public static bool Known(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw = null)
        => double.IsFinite(Value(values, key, raw));

    /// <summary>数值格式 — 委托 <see cref="CookieCutterParameterResolver.R"/>。</summary>
    public static string R(double value, int digits = 2)
        => CookieCutterParameterResolver.R(value, digits);

    /// <summary>键身份往返格式（D08 R08）：KeyCoordinate 串按 round-trip 语义读写，点与法向不漂移。</summary>
    public static string RoundTrip(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>member 尺寸三元组固定拼接。</summary>
    public static string Size(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Each element is formatted through R with its default of two digits, and the parts are
        // joined with "×", so three values become "a×b×c".
        return string.Join("×", size.Select(v => R(v)));
    }

    /// <summary>键 → 结构键字面量（回缺）。</summary>
    public static string StructureKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "structure");

    /// <summary>键 → 结构枚举。</summary>
    public static BearingHousingStructure Structure(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => BearingHousingTemplateDefinition.StructureKind(StructureKey(values));

    public static bool IsS03(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Structure(values) == BearingHousingStructure.S03;

    public static bool IsS02(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => Structure(values) == BearingHousingStructure.S02;

    /// <summary>卡圈层开关 — 非 S03 ∧ fr.mode=ret（S03 恒 false）。</summary>
    public static bool RetainerOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => !IsS03(values) && T(values, "fr.mode") == "ret";

    /// <summary>密封唇开关 — seat.lip.on（S03 恒 false）。</summary>
    public static bool LipOn(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => !IsS03(values) && Flag(values, "seat.lip.on");

    /// <summary>当前装配件顺序（键参——与结构键一处）。</summary>
    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => BearingHousingTemplateDefinition.MembersOf(Structure(values), RetainerOn(values));

    /// <summary>轴承选择模式 — spec.mode=spec。</summary>
    public static bool SpecMode(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => T(values, "spec.mode") == "spec";

    /// <summary>
    /// Only "demo" and "meas" return true; "unrec" and any other text return false.
    /// </summary>
    public static bool SourceKnown(string source) => source is "demo" or "meas";

    /// <summary>数据源键三态（D02 4.2）：源值再验闭集，出闭集回 "unrec" ——
    /// 与 <see cref="Pick"/> 同质，但缺省值是「未核对」而非具体源。</summary>
    public static string Source(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => Pick(values, key, BearingHousingTemplateDefinition.Sources, "unrec");

    /// <summary>角色法向 — 按结构取角色可用法向；当前值非本结构值域则回角色首位。</summary>
    public static string Pose(IReadOnlyDictionary<string, TemplateParameterValue> values, string role)
    {
        // The allowed poses depend on both the role and the current structure, so changing
        // structure can invalidate a stored out.<role> value without it being rewritten.
        var poses = BearingHousingTemplateDefinition.PosesOf(role, Structure(values));
        var v = T(values, "out." + role);
        // The stored pose is kept if any allowed pose has that Id. Otherwise the first allowed
        // pose is used, and "" is returned when the role has none for this structure.
        return poses.Any(p => p.Id == v) ? v : poses.Count > 0 ? poses[0].Id : "";
    }

    /// <summary>键 → LabelCN（D01 I-03 复用 <see cref="BearingHousingTemplateDefinition.FieldLabel"/>）。</summary>
    public static string Label(string id) => BearingHousingTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// 工作态合并（D01 I-11）：<paramref name="changes"/> 逐项覆盖 <paramref name="values"/> 的副本（后写覆盖）。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // The copy always uses an ordinal comparer, whatever comparer the source dictionary had.
        // Neither input is modified.
        var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes)
        {
            // Indexer assignment means a key in changes replaces the copied value or adds a new
            // key; entries are never removed.
            result[key] = value;
        }
        return result;
    }

    /// <summary>member 身份 — <c>instanceId/role</c>（D04，role 语义闭集同 <see cref="BearingHousingTemplateDefinition.RoleMeanings"/>）。</summary>
    public static string MemberIdentity(Guid instanceId, string role)
        => $"{instanceId:N}/{role}";

    /// <summary>fx.* 夹具参数 — 按键序排列，值取不变区域文本。</summary>
    public static IReadOnlyDictionary<string, string> FixtureParameters(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The prefix test is ordinal and case-sensitive, so "FX.a" is not a fixture key. An empty
        // result is what makes RecordApplies report x.fx as not applicable.
        return values
            .Where(p => p.Key.StartsWith("fx.", StringComparison.Ordinal))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToDictionary(p => p.Key, p => p.Value.ToInvariantString(), StringComparer.Ordinal);
    }

    /// <summary>扁平 JSON 对象导入：已知键按类型落值，数值键非数值时文本转入 raw，未知键收集回报。</summary>
    public static BearingHousingFlatImport FromFlat(JsonElement flat)
    {
        if (flat.ValueKind != JsonValueKind.Object)
        {
            // Arrays, strings and other non-object roots are rejected before any value set is
            // built.
            throw new ArgumentException("扁平参数必须是 JSON 对象。", nameof(flat));
        }

        // The import starts from the base value set, so keys absent from the JSON keep their base
        // values.
        var values = BearingHousingTemplateDefinition.CreateBase();
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknown = new List<string>();
        var kinds = BearingHousingTemplateDefinition.Definition.Parameters
            .ToDictionary(p => p.Id, p => p.Kind, StringComparer.Ordinal);

        foreach (var property in flat.EnumerateObject())
        {
            var key = property.Name;
            var value = property.Value;
            // Any fx.* key is accepted without a definition lookup: JSON numbers become number
            // values and every other JSON kind becomes text through JsonText.
            if (key.StartsWith("fx.", StringComparison.Ordinal))
            {
                if (value.ValueKind == JsonValueKind.Number)
                {
                    values[key] = new TemplateNumberValue(value.GetDouble());
                }
                else
                {
                    values[key] = new TemplateTextValue(JsonText(value));
                }
                continue;
            }

            if (!kinds.TryGetValue(key, out var kind))
            {
                // Unknown keys are reported in the order they appear in the JSON and are not added
                // to values.
                unknown.Add(key);
                continue;
            }

            switch (kind)
            {
                case TemplateParameterKind.Number:
                    // For example, "mnt.L": 12.5 stores a number, while "mnt.L": "12,5" removes
                    // mnt.L from values and keeps "12,5" in raw.
                    if (value.ValueKind == JsonValueKind.Number)
                    {
                        values[key] = new TemplateNumberValue(value.GetDouble());
                        break;
                    }
                    // Removing the base value makes N return NaN for this key, so only the raw
                    // text speaks for it. A JSON null, boolean or object leaves no raw entry
                    // either, and the key then reads as unknown.
                    values.Remove(key);
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        raw[key] = value.GetString() ?? "";
                    }
                    break;
                case TemplateParameterKind.Boolean:
                    // Only the JSON literal true gives true; "true" as a string, 1 or null all
                    // give false.
                    values[key] = new TemplateBooleanValue(value.ValueKind == JsonValueKind.True);
                    break;
                case TemplateParameterKind.Enum:
                    // Enum text is stored without a closed-set check; readers such as Pick and
                    // Source revalidate it.
                    values[key] = new TemplateEnumValue(JsonText(value));
                    break;
                default:
                    values[key] = new TemplateTextValue(JsonText(value));
                    break;
            }
        }

        return new BearingHousingFlatImport(values, raw, unknown);
    }

    /// <summary>
    /// Numbers go through RoundTrip, so 1.50 becomes "1.5" in invariant form; objects and arrays
    /// keep their raw JSON text.
    /// </summary>
    private static string JsonText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => RoundTrip(e.GetDouble()),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => e.GetRawText(),
    };

    /// <summary>记录条件键是否适用于 <paramref name="kind"/> 与当前工作态。</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A key without a record condition, or whose condition does not cover this kind, is never
        // applicable. The structure-dependent checks below apply only after this gate.
        var condition = BearingHousingTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Key == key);
        if (condition == null || !condition.In(kind))
        {
            return false;
        }
        return key switch
        {
            "geo.ret" => RetainerOn(values),
            "geo.cap" => IsS03(values),
            "x.fx" => FixtureParameters(values).Count > 0,
            _ => true,
        };
    }

    private static string NumberToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        IReadOnlyDictionary<string, string>? raw)
    {
        // Token rules: raw text that parses to a finite number gives its round-trip text. A blank
        // raw entry gives the unknown marker, and other raw text keeps its original form behind
        // the raw prefix, so "abc" becomes "#raw:abc".
        if (raw != null && raw.TryGetValue(key, out var text))
        {
            var parsed = ParseNumber(text);
            if (double.IsFinite(parsed))
            {
                return RoundTrip(parsed);
            }
            return IsBlank(text) ? EvidenceUnknown : EvidenceRawPrefix + text;
        }
        var number = N(values, key);
        // Without a raw entry, the stored number is used, and a missing or non-numeric value gives
        // the unknown marker.
        return double.IsFinite(number) ? RoundTrip(number) : EvidenceUnknown;
    }

    /// <summary>
    /// Each pair becomes a two-element string array, producing an outer array such as
    /// [["mount","x"],["shaft","true/false"]] under the RecordJson options.
    /// </summary>
    private static string PairsJson(IEnumerable<(string, string)> rows)
        => JsonSerializer.Serialize(rows.Select(r => new[] { r.Item1, r.Item2 }).ToArray(), RecordJson);

    /// <summary>
    /// Null means unusable: empty text, malformed JSON, a non-array root, or any row that is not an
    /// array of strings. "[]" gives an empty list, not null, and rows of any length are accepted
    /// here.
    /// </summary>
    private static List<string[]>? ParseRows(string token)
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
            var rows = new List<string[]>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array
                    || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String))
                {
                    return null;
                }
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
    /// Keeps the first 16 hex characters, which is 64 bits of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Digest16(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);

    /// <summary>记录条件键 → 当前证据串；不适用回 <see cref="EvidenceNotApplied"/>，无值回 <see cref="EvidenceUnknown"/>。</summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        BearingHousingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Applicability is checked first, so keys that do not apply never compute evidence and
        // always give the not-applied marker.
        if (!RecordApplies(values, key, kind))
        {
            return EvidenceNotApplied;
        }

        if (key.StartsWith("geo.", StringComparison.Ordinal))
        {
            // The "geo." prefix is stripped, so "geo.ret" looks up "ret". A non-empty official
            // signature wins over the facts signature, and the unknown marker is returned when
            // both are missing or empty.
            var name = key.Substring(4);
            if (official != null && official.TryGetValue(name, out var officialSignature) && !string.IsNullOrEmpty(officialSignature))
            {
                return officialSignature;
            }
            return facts.Signatures.TryGetValue(name, out var signature) && !string.IsNullOrEmpty(signature)
                ? signature
                : EvidenceUnknown;
        }

        switch (key)
        {
            case "x.fit":
                // Raw text is passed into Resolve, so numeric fields held only as raw text still
                // affect the fit fingerprint.
                return FitFingerprint(Resolve(values, raw));
            case "x.env":
                // Shaft packs two flags into one token, for example "true/false" when use is on
                // and prod is off.
                return PairsJson(
                [
                    ("mount", T(values, "env.mount")),
                    ("shaft", (Flag(values, "env.shaft.use") ? "true" : "false") + "/" + (Flag(values, "env.shaft.prod") ? "true" : "false")),
                ]);
            case "x.chk":
                // The rule version and the fixed numbers are written in round-trip form, so
                // changing either one changes this token and every hash built from it.
                return PairsJson(
                [
                    ("rule", BearingHousingCheckRules.Current.ToString(CultureInfo.InvariantCulture)),
                    ("wall", RoundTrip(3d)),
                    ("edge", RoundTrip(3d)),
                    ("ovl", RoundTrip(0.5)),
                ]);
            case "x.j03":
            {
                var reference = T(values, "j03.ref").Trim();
                // An empty reference gives the not-applied marker rather than the unknown marker,
                // even though RecordApplies accepted the key.
                return reference.Length > 0 ? reference : EvidenceNotApplied;
            }
            case "x.out":
                // One pair per member, in the order Members returns, each paired with its resolved
                // pose.
                return PairsJson(Members(values).Select(r => (r, Pose(values, r))));
            case "x.hw":
            {
                // The row order is fixed and rows are only appended, so the same state always
                // serializes identically. Lengths go through NumberToken, so bad raw text shows up
                // as a raw-prefixed token instead of being lost.
                var rows = new List<(string, string)>
                {
                    ("brg", SpecMode(values) ? Bearing(values, raw).Id : "custom:" + T(values, "brg.src")),
                    ("mntL", NumberToken(values, "mnt.L", raw)),
                };
                if (RetainerOn(values))
                {
                    rows.Add(("retL", NumberToken(values, "ret.L", raw)));
                }
                if (IsS03(values))
                {
                    // The capL row reads sp.L and is present only when IsS03 holds; retL is
                    // present only when RetainerOn holds.
                    rows.Add(("capL", NumberToken(values, "sp.L", raw)));
                }
                rows.Add(("tool", T(values, "hw.tool")));
                return PairsJson(rows);
            }
            case "x.fx":
                // The fixture pairs are serialized and then shortened to a 16-hex-character
                // digest.
                return Digest16(PairsJson(FixtureParameters(values).Select(p => (p.Key, p.Value))));
        }

        // Fallback for other keys: a value stored as a number reads as "" through T and so gives
        // the unknown marker.
        var text = T(values, key);
        return IsBlank(text) ? EvidenceUnknown : text;
    }

    /// <summary>当前工作态下 <paramref name="kind"/> 的全部记录条件（键, 证据串）。</summary>
    public static IReadOnlyList<(string Key, string Digest)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BearingHousingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Tokens follow the order of RecordKeys(kind). Every key yields a token, including
        // not-applied ones, so the list length depends only on the kind.
        return [.. BearingHousingTemplateDefinition.RecordKeys(kind)
            .Select(k => (k, RecordToken(values, k, facts, kind, raw, official)))];
    }

    /// <summary>记录条件哈希（SHA-256 小写十六进制）。</summary>
    public static string RecordHash(IReadOnlyList<(string, string)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        var text = "E01" + kind + format.ToString(CultureInfo.InvariantCulture) + "|1|"
            + string.Join("\u001F", cond.Select(c => c.Item1 + "=" + c.Item2));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static string SnapshotJson(IReadOnlyList<(string, string)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // Produces the same pair-array shape that ParseCond accepts, so a snapshot written here
        // can be read back by RecordSnapshot.
        return PairsJson(cond.Select(c => (c.Item1, c.Item2)));
    }

    /// <summary>记录快照 — 读 <c>kind.cond</c>；格式不符回 null。</summary>
    public static IReadOnlyList<(string Key, string Digest)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseCond(T(values, kind + ".cond"));
    }

    private static List<(string, string)>? ParseCond(string text)
    {
        var rows = ParseRows(text);
        // One row that does not have exactly two cells rejects the whole snapshot instead of
        // dropping that row.
        if (rows == null || rows.Any(r => r.Length != 2))
        {
            return null;
        }
        return rows.Select(r => (r[0], r[1])).ToList();
    }

    public static bool RecordLinked(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
        => T(values, kind + ".st") == "rec";

    /// <summary>记录版本 — <c>kind.v</c> 正整数优先；否则已链接为 1，未链接为 0。</summary>
    public static int RecordVersion(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // "3" gives 3, while "0", "-2", "x" or a missing key fall through to the linked check,
        // which gives 1 when linked and 0 otherwise.
        if (int.TryParse(T(values, kind + ".v"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) && version > 0)
        {
            return version;
        }
        return RecordLinked(values, kind) ? 1 : 0;
    }

    public static JsonObject? RecordLinkInfo(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Text that is valid JSON but not an object, such as an array or a number, also comes back
        // null because of the "as JsonObject" cast in ParseObject.
        return ParseObject(T(values, kind + ".lk"));
    }

    private static JsonObject? ParseObject(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Returns null when the ck link info is missing, ckRule is absent or not a value node, or
        // it cannot be read as an int.
        var node = RecordLinkInfo(values, "ck")?["ckRule"] as JsonValue;
        return node != null && node.TryGetValue<int>(out var rule) ? rule : null;
    }

    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var node = RecordLinkInfo(values, "ck")?["sum"] as JsonValue;
        // Any summary that is missing or not a string reads as "", so callers never receive null.
        return node != null && node.TryGetValue<string>(out var summary) ? summary ?? "" : "";
    }
}
