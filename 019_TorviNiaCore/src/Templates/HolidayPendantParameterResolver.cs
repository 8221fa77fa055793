/*
 * Applies the parameter rules of a pendant template whose state is a string-keyed dictionary of
 * typed values: it reads values, decides which numeric fields are active or dormant, validates
 * them and links edits. It never edits its input. Every edit is returned as a patch or a new
 * dictionary, which callers merge with Apply. Evidence records of each kind are linked by
 * snapshotting condition tokens into JSON with a SHA-256 signature. RecordState later rebuilds the
 * tokens from current values and compares them to classify the record as applicable, stale or
 * incomplete. Geometry identity compares saved fingerprints against rebuilt ones, and a bounded
 * JSON log keeps migrations. All display text comes from Phrase, which reads a lazily built table
 * merged from the five phrase arrays at the end.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// F26 节日与个性挂件参数规则：字段可见性、跨段联动、当前有效性诊断、休眠保留、记录条件与身份判定、
/// 预设与结构切换说明。本类只做纯规则，不碰界面。
/// </summary>
public static class HolidayPendantParameterResolver
{
    /// <summary>
    /// Tolerance for the integer and range checks in FieldErrors. With a range of 0…10, the value
    /// 10.0000000005 still passes, and 3.0000000001 counts as an integer.
    /// </summary>
    private const double Eps = 1e-09;
    public const int SvgParserVersion = 1;
    /// <summary>
    /// Sentinel tokens in record condition snapshots: #na marks a condition that did not apply,
    /// #unk marks an unfilled value, and #raw: prefixes input text that could not be parsed.
    /// Because they start with '#', RecordLink keeps them whole when it shortens the geometry
    /// signature.
    /// </summary>
    public const string EvidenceNotApplied = "#na";
    public const string EvidenceUnknown = "#unk";
    public const string EvidenceRawPrefix = "#raw:";
    public const string ListSeparator = "、";
    public const string ClauseSeparator = "；";
    public const string ReadingSeparator = " · ";

    // ---- 值读取 -----------------------------------------------------------
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Accepts both real and integer values, so callers need not know how a numeric field is
    /// stored. Any other type throws InvalidCastException carrying the key id.
    /// </summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    {
        TemplateNumberValue n => n.Value,
        TemplateIntegerValue i => i.Value,
        _ => throw new InvalidCastException(id),
    };
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    // ---- 条件占位（休眠保留） --------------------------------------------
    public static bool Filled(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !HolidayPendantTemplateDefinition.IsOptional(key) || values.GetValueOrDefault(HolidayPendantTemplateDefinition.SetId(key)) is TemplateBooleanValue on && on.Value;

    /// <summary>
    /// Builds on Filled. Filled treats a non-optional key as always filled, and treats an optional
    /// key as filled only when its set flag (SetId) holds a true boolean. The short-circuit order
    /// checks presence before N, so a missing or dormant optional key yields false instead of
    /// throwing.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => Filled(values, key) && values.ContainsKey(key) && double.IsFinite(N(values, key));

    /// <summary>
    /// Null stands for "not known": optional and unset, missing, or NaN/infinite. Otherwise it
    /// returns the numeric value.
    /// </summary>
    public static double? Optional(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => Known(values, key) ? N(values, key) : null;

    /// <summary>
    /// Only the exact enum value "open" selects the open structure. A missing key, a non-enum value
    /// or any other string falls back to "solid".
    /// </summary>
    public static string Structure(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.TryGetValue("st", out var s) && s is TemplateEnumValue se && se.Value == "open" ? "open" : "solid";

    /// <summary>结果键后缀 S／O（实心／镂空）。</summary>
    public static string Style(IReadOnlyDictionary<string, TemplateParameterValue> values) => HolidayPendantTemplateDefinition.StyleOf(Structure(values));
    /// <summary>
    /// Shares Structure's fallback, so a missing "st" key reads as not open.
    /// </summary>
    public static bool IsOpen(IReadOnlyDictionary<string, TemplateParameterValue> values) => Structure(values) == "open";

    /// <summary>
    /// Only "capsule" and "rrect" are accepted. Any other value, or a missing or non-enum entry, is
    /// treated as a circle, which has no separate width or corner radius.
    /// </summary>
    public static string BodyShape(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.TryGetValue("b.sh", out var s) && s is TemplateEnumValue e && e.Value is "capsule" or "rrect" ? e.Value : "circle";

    /// <summary>
    /// A source id outside PatternSourceIds, or a missing entry, reads as "none". Later checks then
    /// never meet an unexpected source.
    /// </summary>
    public static string PatternSource(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.TryGetValue("pt.src", out var s) && s is TemplateEnumValue e && HolidayPendantTemplateDefinition.PatternSourceIds.Contains(e.Value) ? e.Value : "none";

    /// <summary>
    /// "snow6" is not counted as content because it is built from its own spoke parameters. Its
    /// pattern role and placement keys are therefore not consulted.
    /// </summary>
    public static bool HasPatternContent(IReadOnlyDictionary<string, TemplateParameterValue> values) => PatternSource(values) is not ("none" or "snow6");
    /// <summary>
    /// TextOn and HoleOn read through B, so the "tx.on" and "h.on" flags must be present as
    /// booleans.
    /// </summary>
    public static bool TextOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "tx.on");
    public static bool HoleOn(IReadOnlyDictionary<string, TemplateParameterValue> values) => B(values, "h.on");

    /// <summary>采用且材料身份确定（unk／unrec 等价未采用）。</summary>
    public static bool SourceOk(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => B(values, "r.use") && E(values, "r.src") is not ("unk" or "unrec");

    /// <summary>
    /// A role is in use when it is set on the pattern (only when there is pattern content) or on
    /// the text (only when text is on). It is also in use when the source is SVG and the
    /// caller-supplied svgRoles contains it. With svgRoles null, roles coming from SVG content are
    /// ignored.
    /// </summary>
    public static bool HasRole(IReadOnlyDictionary<string, TemplateParameterValue> values, string role, IReadOnlyCollection<string>? svgRoles = null)
        => (HasPatternContent(values) && E(values, "pt.role") == role) || (TextOn(values) && E(values, "tx.role") == role)
           || (PatternSource(values) == "svg" && svgRoles != null && svgRoles.Contains(role));

    // ---- 数值解析（拒绝非有限数与不合格式） -------------------------------
    public static double ParseNumber(string? raw)
    {
        // Null input gives NaN instead of an exception. NaN is this class's marker for "not a
        // usable number".
        if (raw == null) return double.NaN;
        // Normalises the full-width comma to a decimal point and the minus sign and en dash to a
        // hyphen. For example, "−1，5" becomes "-1.5" before it is checked.
        var s = raw.Trim().Replace('，', '.').Replace('−', '-').Replace('–', '-');
        // The pattern allows only an optional leading hyphen, digits with an optional fraction or
        // a bare ".5" form, and an optional exponent. "+1", "1.", "1,000", "0x10" and "Infinity"
        // are all rejected as NaN.
        if (s.Length == 0 || !Regex.IsMatch(s, @"^-?(\d+(\.\d+)?|\.\d+)([eE][-+]?\d+)?$")) return double.NaN;
        // "1e999" passes the pattern but parses to infinity. The finiteness test turns it into NaN
        // too.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : double.NaN;
    }

    // ---- 连接桥列表（有序、id 稳定、上限 8） ------------------------------
    public static IReadOnlyList<HolidayPendantBridge> Bridges(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Builds the list of active connecting bridges from the eight fixed slots. Each entry
        // carries its slot, its stable id and display name, and its endpoint and width values.
        ArgumentNullException.ThrowIfNull(values);
        var list = new List<HolidayPendantBridge>();
        // Slots are scanned 1 to 8. The list is therefore in slot order, not id order.
        for (var s = 1; s <= 8; s++)
        {
            var slot = HolidayPendantTemplateDefinition.BridgeSlot(s);
            // A slot counts only when its ".on" entry is a boolean true. Switched-off slots keep
            // their values as dormant data.
            if (values.GetValueOrDefault(slot + ".on") is not TemplateBooleanValue on || !on.Value) continue;
            // Only real-number entries are read. A missing field, or one stored in another type,
            // becomes NaN, which FieldErrors later reports as required.
            double V(string field) => values.GetValueOrDefault(slot + "." + field) is TemplateNumberValue n ? n.Value : double.NaN;
            // A missing id becomes an empty string. BridgeName then also yields an empty name, and
            // BridgeSlotIssues reports the bridge as invalid.
            var id = values.GetValueOrDefault(slot + ".id") is TemplateTextValue ti ? ti.Value : "";
            list.Add(new HolidayPendantBridge(s, id, BridgeName(id), V("x0"), V("y0"), V("x1"), V("y1"), V("w")));
        }
        return list;
    }

    /// <summary>
    /// Ids of the form "br:N" display as "BN", so "br:3" shows as "B3". Any other id is shown
    /// unchanged.
    /// </summary>
    public static string BridgeName(string id) => id.StartsWith("br:", StringComparison.Ordinal) ? "B" + id[3..] : id;

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace. "br:03" gives 3, while "br:-1" and "br:x"
    /// give 0, which BridgeSlotIssues treats as invalid.
    /// </summary>
    static int BridgeNumber(string id)
        => id.StartsWith("br:", StringComparison.Ordinal) && int.TryParse(id[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>连接桥身份问题（无问题返回 null）。</summary>
    public static string? BridgeSlotIssues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Reads the highest number handed out so far, rounded. A missing or non-finite counter
        // reads as 0.
        var seq = values.GetValueOrDefault("br.seq") is TemplateNumberValue qn && double.IsFinite(qn.Value) ? (int)Math.Round(qn.Value) : 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in Bridges(values))
        {
            var n = BridgeNumber(b.Id);
            // An id number must lie between 1 and the counter. With counter 3, an active bridge
            // "br:4" is invalid. With counter 0, every active bridge is invalid.
            if (n < 1 || n > seq) return "连接桥身份无效";
            // Returns only the first problem found, checking invalid ids before duplicates, in
            // slot order.
            if (!seen.Add(b.Id)) return "连接桥身份重复";
        }
        return null;
    }

    /// <summary>下一个从未用过的身份号（＝已保存的最高号＋1；永不回收）。</summary>
    public static int NextBridgeNumber(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A negative counter is clamped to 0, so the result is at least 1. With a counter of 5 it
        // returns 6, even if bridge 5 was later removed, so numbers are never reused.
        var seq = values.GetValueOrDefault("br.seq") is TemplateNumberValue qn && double.IsFinite(qn.Value) ? (int)Math.Max(0, Math.Round(qn.Value)) : 0;
        return seq + 1;
    }

    /// <summary>
    /// Counts active slots only. A dormant slot that still holds values does not block adding.
    /// </summary>
    public static bool CanAddBridge(IReadOnlyDictionary<string, TemplateParameterValue> values) => Bridges(values).Count < 8;

    /// <summary>可新增时返回“开启一个空槽并写入给定线路”的补丁，否则 null（满 8 条）。</summary>
    public static Dictionary<string, TemplateParameterValue>? AddBridge(IReadOnlyDictionary<string, TemplateParameterValue> values, double x0, double y0, double x1, double y1, double w)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Finds the first slot whose ".on" is not a boolean true. Because the range starts at 1,
        // FirstOrDefault returning 0 means all eight slots are on.
        var free = Enumerable.Range(1, 8)
            .FirstOrDefault(k => values.GetValueOrDefault(HolidayPendantTemplateDefinition.BridgeSlot(k) + ".on") is not TemplateBooleanValue on || !on.Value);
        if (free == 0) return null;
        // The id number comes from the counter, not from the slot. Slot 2 can carry "br:7" after
        // earlier adds and removes.
        var seq = NextBridgeNumber(values);
        var slot = HolidayPendantTemplateDefinition.BridgeSlot(free);
        // The patch rounds the coordinates through Dec and advances "br.seq" to the number it just
        // used. Applying the patch therefore keeps the next id unique.
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [slot + ".on"] = new TemplateBooleanValue(true),
            [slot + ".id"] = new TemplateTextValue("br:" + seq.ToString(CultureInfo.InvariantCulture)),
            [slot + ".x0"] = new TemplateNumberValue(Dec(x0)), [slot + ".y0"] = new TemplateNumberValue(Dec(y0)),
            [slot + ".x1"] = new TemplateNumberValue(Dec(x1)), [slot + ".y1"] = new TemplateNumberValue(Dec(y1)),
            [slot + ".w"] = new TemplateNumberValue(Dec(w)),
            ["br.seq"] = new TemplateNumberValue(seq),
        };
    }

    /// <summary>按身份删条（槽位关闭；号码永不回收）；身份不存在返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RemoveBridge(IReadOnlyDictionary<string, TemplateParameterValue> values, string bridgeId)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Searches active bridges only. The patch switches the slot off and leaves its id,
        // coordinates and the counter in place, so the values stay as dormant data.
        var hit = Bridges(values).FirstOrDefault(x => x.Id == bridgeId);
        return hit != null ? new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { [HolidayPendantTemplateDefinition.BridgeSlot(hit.Slot) + ".on"] = new TemplateBooleanValue(false) } : null;
    }

    /// <summary>身份所在的槽位（没有返回 0）。</summary>
    public static int BridgeSlotOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string bridgeId)
        => Bridges(values).FirstOrDefault(x => x.Id == bridgeId)?.Slot ?? 0;

    /// <summary>SVG 资源引用（pt.res 里的 JSON；内容身份无效时返回 null）。</summary>
    public static HolidayPendantSvgResource? SvgResource(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A missing "pt.res", or one that is not text, reads as empty, and blank text means no
        // resource.
        var text = values.GetValueOrDefault("pt.res") is TemplateTextValue t ? t.Value : "";
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // The parsed document is disposed on leaving the block. Strings taken from it are
            // copied out before that.
            using var doc = JsonDocument.Parse(text);
            var o = doc.RootElement;
            // The root must be a JSON object with a string "id". Arrays, scalars and objects
            // without such an id give null.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;
            var name = o.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "";
            // The parser version must be a JSON number that fits Int32. A missing, fractional or
            // out-of-range value becomes 0, and the name defaults to empty.
            var parser = o.TryGetProperty("parser", out var ps) && ps.ValueKind == JsonValueKind.Number && ps.TryGetInt32(out var pv) ? pv : 0;
            var rid = id.GetString() ?? "";
            // The id must have the content-id shape checked by IsSvgContentId. Otherwise the
            // reference is treated as absent, as is any malformed JSON caught below.
            return IsSvgContentId(rid) ? new HolidayPendantSvgResource(rid, name, parser) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Writes the same three properties that SvgResource reads. JsonSerializer quotes and escapes
    /// id and name, so a name containing quotes still round-trips.
    /// </summary>
    public static string FormatSvgResource(HolidayPendantSvgResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        return "{\"id\":" + JsonSerializer.Serialize(resource.Id) + ",\"name\":" + JsonSerializer.Serialize(resource.Name)
               + ",\"parser\":" + resource.Parser.ToString(CultureInfo.InvariantCulture) + "}";
    }

    /// <summary>
    /// Derives a content identity: the SHA-256 of the UTF-8 source, rendered as hex, cut to the
    /// first 16 characters and lower-cased, with the prefix "svg-". The result is 20 characters,
    /// and identical source text always gives the same id.
    /// </summary>
    public static string SvgContentId(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return "svg-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Accepts exactly the shape SvgContentId produces: 20 characters, the prefix "svg-", then 16
    /// lower-case hex digits. Upper-case hex is rejected.
    /// </summary>
    public static bool IsSvgContentId(string id) => id.Length == 20 && id.StartsWith("svg-", StringComparison.Ordinal) && id[4..].All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    // ---- 数值显示 -------------------------------------------------------
    public static string R(double value, int digits = 2)
    {
        // NaN and infinities display as an em dash, never as a number.
        if (!double.IsFinite(value)) return "—";
        // Rounds half away from zero, and the "#" format drops trailing zeros. R(2.5, 0) gives
        // "3", R(1.20) gives "1.2", and R(-1.005, 2) gives "-1.01".
        var s = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        // A small negative value such as R(-0.001) rounds to "-0", which is shown as "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>无有效缝隙 → “—”；极小的非零缝隙多显示几位。</summary>
    public static string G(double? gap) => gap is { } g && double.IsFinite(g) ? (g != 0 && Math.Abs(g) < 0.0001 ? R(g, 7) : R(g, 4)) : "—";

    /// <summary>
    /// Joins dimensions rounded to two places with "×". [40, 30.5, 3] becomes "40×30.5×3".
    /// </summary>
    public static string Size(IReadOnlyList<double> size) => string.Join("×", size.Select(v => R(v)));

    /// <summary>9 位小数收敛（消除 "49.9999999…"）。</summary>
    public static double Dec(double v) => double.IsFinite(v) ? Math.Round(v, 9, MidpointRounding.AwayFromZero) : v;

    /// <summary>
    /// Labels a field for messages. Bridge fields get a name from their bridge, and all other keys
    /// use the definition's field label.
    /// </summary>
    public static string Label(string id, IReadOnlyDictionary<string, TemplateParameterValue>? values = null)
    {
        // BridgeFieldOf yields the slot number as Item1 when the key belongs to a bridge slot.
        if (HolidayPendantTemplateDefinition.BridgeFieldOf(id) is { } bridge)
        {
            // Uses the bridge's display name (for example "B3") when values are given and the slot
            // is active. Otherwise it falls back to the raw slot key.
            var name = values != null ? Bridges(values).FirstOrDefault(b => b.Slot == bridge.Item1)?.Name ?? HolidayPendantTemplateDefinition.BridgeSlot(bridge.Item1) : HolidayPendantTemplateDefinition.BridgeSlot(bridge.Item1);
            return Phrase("bridge.field", name, HolidayPendantTemplateDefinition.FieldLabel(id));
        }
        return HolidayPendantTemplateDefinition.FieldLabel(id);
    }

    // ---- 当前有效性诊断 ---------------------------------------------------
    /// <summary>当前采用的数值字段键（休眠项不入集合）。</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyCollection<string>? svgRoles = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Collects the numeric keys that currently take part in geometry or checks. Body length
        // and thickness are always active.
        var keys = new List<string> { "b.L", "b.t" };
        var bodyShape = BodyShape(values);
        // A capsule adds the short side. A rounded rectangle adds both the short side and the
        // corner radius.
        if (bodyShape != "circle") keys.Add("b.W");
        if (bodyShape == "rrect") keys.Add("b.R");
        if (IsOpen(values)) keys.Add("o.w");
        var src = PatternSource(values);
        // The snow pattern uses its own spoke parameters. Any other real source uses the shared
        // scale, position and rotation keys instead.
        if (src == "snow6") keys.AddRange(["sn.n", "sn.rc", "sn.w", "sn.ov0", "sn.ov1", "sn.a0"]);
        else if (src != "none") keys.AddRange(["pt.s", "pt.x", "pt.y", "pt.rot"]);
        if (TextOn(values)) keys.AddRange(["tx.h", "tx.sp", "tx.x", "tx.y", "tx.rot", "tx.bw"]);
        // Engrave depth and emboss height are active only when some content actually uses that
        // role, including roles reported by SVG content.
        if (HasRole(values, "engrave", svgRoles)) keys.Add("c.dp");
        if (HasRole(values, "emboss", svgRoles)) keys.Add("c.hh");
        if (HoleOn(values)) keys.AddRange(["h.d", "h.e", "h.dx"]);
        // The rope group counts only when the rope reference is adopted.
        if (B(values, "r.use"))
        {
            keys.AddRange(["r.eD", "r.ox", "r.oy"]);
            var known = E(values, "r.cap") == "known";
            // The rope diameter, cap diameter and cap length need a known material source. The cap
            // tolerances below depend only on the cap being known.
            if (SourceOk(values))
            {
                keys.Add("r.d");
                if (known) keys.AddRange(["r.cD", "r.cL"]);
            }
            if (known) keys.AddRange(["r.eC", "r.eL"]);
        }
        keys.Add("out.rot");
        // Adds every field key of each active bridge. Dormant slots contribute nothing.
        foreach (var b in Bridges(values)) keys.AddRange(HolidayPendantTemplateDefinition.BridgeFields.Select(f => HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, f.Item1)));
        // Distinct keeps the order of first appearance, so the result stays in the order the keys
        // were added.
        return keys.Distinct().ToList();
    }

    /// <summary>当前有效性诊断。传入 keys 时跳过整体级问题。</summary>
    public static List<(string Key, string Message)> FieldErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IEnumerable<string>? keys = null,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyCollection<string>? svgRoles = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errs = new List<(string Key, string Message)>();
        // With no explicit key list, the whole-model checks such as the text length run as well.
        // DormantErrors passes a list to switch them off.
        var whole = keys == null;
        foreach (var key in keys ?? ActiveKeys(values, svgRoles))
        {
            // Only numeric template fields and bridge numeric fields are validated here. Enums,
            // flags and text are skipped.
            if (!HolidayPendantTemplateDefinition.IsNumber(key) && !HolidayPendantTemplateDefinition.IsBridgeNumber(key)) continue;
            // Optional fields whose set flag is off are dormant placeholders and are not
            // validated.
            if (!Filled(values, key)) continue;
            var text = raw != null && raw.TryGetValue(key, out var r) ? r : null;   // 结构化恢复值无原文 → 按已解析值校验
            var v = N(values, key);
            // Any entry in raw is pending input that did not parse, so it is always reported.
            // Blank text becomes "required", other text becomes a format error quoting the
            // original. A NaN value with no raw text is treated as unfilled.
            if (text != null || !double.IsFinite(v)) { errs.Add(text == null || text.Trim().Length == 0 ? (key, Phrase("field.required")) : (key, Phrase("field.format", text))); continue; }
            // The integer check runs before the range check, so 3.5 on an integer field reports
            // only the integer problem.
            var (lo, hi) = HolidayPendantTemplateDefinition.FieldRange(key);
            if (HolidayPendantTemplateDefinition.IsInteger(key) && Math.Abs(v - Math.Round(v)) > Eps) errs.Add((key, Phrase("field.integer", R(v, 6))));
            else if (v < lo - Eps || v > hi + Eps) errs.Add((key, Phrase("field.range", R(lo, 3), R(hi, 3), HolidayPendantTemplateDefinition.FieldUnit(key))));
            else if (key == "r.eL" && E(values, "r.cap") == "known" && SourceOk(values) && Known(values, "r.cL")
                     && (raw == null || !raw.ContainsKey("r.cL")) && v >= N(values, "r.cL") - 1e-7)
                errs.Add((key, Phrase("field.capErr", R(N(values, "r.cL"), 3))));
        }
        // With an explicit key list, the caller only wanted field-level problems.
        if (!whole) return errs;
        if (TextOn(values))
        {
            // Counts Unicode scalar values. An emoji stored as a surrogate pair counts as one
            // character, so the 24 limit is not applied in UTF-16 units.
            var n = T(values, "tx.s").EnumerateRunes().Count();
            if (n == 0) errs.Add(("tx.s", Phrase("text.empty")));
            else if (n > 24) errs.Add(("tx.s", Phrase("text.long", 24, n)));
        }
        return errs;
    }

    /// <summary>休眠字段待处理输入（重新启用时再显现）。</summary>
    public static IReadOnlyList<string> DormantErrors(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyCollection<string>? svgRoles = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Validates every numeric key that is not currently active. The problems stay hidden until
        // the owning feature is switched back on.
        var active = ActiveKeys(values, svgRoles).ToHashSet(StringComparer.Ordinal);
        // Passing an explicit key list skips the whole-model text checks. Only the keys are
        // returned, for the dormant-input notice.
        return FieldErrors(values, HolidayPendantTemplateDefinition.NumberKeys.Where(k => !active.Contains(k)), raw).Select(e => e.Key).ToList();
    }

    // ---- 联动补丁与选择集 -------------------------------------------------
    /// <summary>一次编辑联动：主体长边变化时按旧长边比例改图案尺寸／位置与短边。
    /// <paramref name="changes"/> 只含本次编辑的补丁；返回完整值（含联动目标）。</summary>
    public static Dictionary<string, TemplateParameterValue> ApplyLinked(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // Starts from a plain merge. Linked scaling is then applied on top of the merged values.
        var next = Apply(values, changes);
        // Linking happens only when this edit sets the body length as a real number. Other edits
        // return the plain merge.
        if (!changes.TryGetValue("b.L", out var cv) || cv is not TemplateNumberValue cn) return next;
        // The ratio uses the length from before the edit, so repeated edits scale relative to each
        // step.
        var oldL = values.TryGetValue("b.L", out var ov) && ov is TemplateNumberValue on ? on.Value : double.NaN;
        var newL = cn.Value;
        // Skips scaling when either length is unusable or non-positive, or when the change is
        // below 1e-12. This avoids dividing by zero and rewriting values for no real change.
        if (!double.IsFinite(oldL) || !double.IsFinite(newL) || oldL <= 0 || newL <= 0 || Math.Abs(newL - oldL) <= 1e-12) return next;
        // For example, changing the length from 40 to 50 gives k = 1.25.
        var k = newL / oldL;
        // With the pattern lock on, and the pattern size not set in the same edit, size and offset
        // scale together. With k = 1.25, size 20 becomes 25 and an x offset of -4 becomes -5, each
        // rounded through Dec.
        if (B(next, "pt.lock") && !changes.ContainsKey("pt.s"))
            foreach (var id in new[] { "pt.s", "pt.x", "pt.y" })
                if (next[id] is TemplateNumberValue n && double.IsFinite(n.Value)) next[id] = new TemplateNumberValue(Dec(n.Value * k));
        // The short side follows only when the ratio lock is on, the body is not a circle, and the
        // user did not edit the width at the same time.
        if (B(next, "b.lock") && BodyShape(next) != "circle" && !changes.ContainsKey("b.W") && next["b.W"] is TemplateNumberValue sv && double.IsFinite(sv.Value))
            next["b.W"] = new TemplateNumberValue(Dec(sv.Value * k));
        return next;
    }

    /// <summary>当前预设可见的全部键。</summary>
    public static IReadOnlySet<string> VisibleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // These keys are always visible. Engrave depth and emboss height stay visible even when no
        // content uses those roles, although ActiveKeys only counts them when one does.
        var set = new HashSet<string>(StringComparer.Ordinal) { "st", "theme", "b.sh", "b.lock", "b.L", "b.t", "pt.src", "tx.on", "c.dp", "c.hh", "h.on", "out.pose", "out.rot" };
        foreach (var b in Bridges(values)) set.UnionWith(HolidayPendantTemplateDefinition.BridgeFields.Select(f => HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, f.Item1)));
        var bodyShape = BodyShape(values);
        if (bodyShape != "circle") set.Add("b.W");
        if (bodyShape == "rrect") set.Add("b.R");
        if (IsOpen(values)) set.Add("o.w");
        var src = PatternSource(values);
        if (src == "snow6") set.UnionWith(["sn.n", "sn.rc", "sn.w", "sn.ov0", "sn.ov1", "sn.a0"]);
        else if (src != "none")
        {
            set.UnionWith(["pt.role", "pt.mir", "pt.lock", "pt.s", "pt.x", "pt.y", "pt.rot"]);
            // Only an SVG source exposes the unit mode and the resource reference.
            if (src == "svg") set.UnionWith(["pt.unit", "pt.res"]);
        }
        if (TextOn(values)) set.UnionWith(["tx.s", "tx.f", "tx.role", "tx.h", "tx.sp", "tx.x", "tx.y", "tx.rot", "tx.bw"]);
        if (HoleOn(values)) set.UnionWith(["h.d", "h.e", "h.dx"]);
        // The rope group is visible even when the reference is not adopted, so dormant values can
        // still be seen and restored.
        set.UnionWith(["r.use", "r.src", "r.cap", "r.mode", "r.hole", "r.d", "r.eD", "r.ox", "r.oy", "r.cD", "r.cL", "r.eC", "r.eL"]);
        set.Add("ck.note");
        // Fields of the print, assembly and use evidence records are always visible.
        set.UnionWith(["pr.mat", "pr.dev", "pr.proc", "pr.obs"]);
        set.UnionWith(["as.mat", "as.dev", "as.proc", "as.rope", "as.cnt", "as.obs", "as.lim"]);
        set.UnionWith(["ev.mat", "ev.dev", "ev.proc", "ev.place", "ev.test", "ev.when", "ev.obs", "ev.lim"]);
        return set;
    }

    /// <summary>字段在阅读区间里的位置（分组，小节）。未知键落到形状／主体。</summary>
    public static (string Group, string Cap) PlaceOf(string key)
    {
        // An explicit placement from the definition takes priority over the prefix rules below.
        if (HolidayPendantTemplateDefinition.FieldPlace(key) is var known && known != null) return known.Value;
        // The key is normalised by BaseOf before any prefix matching.
        key = HolidayPendantTemplateDefinition.BaseOf(key);
        // Keys under any evidence kind prefix go to the "check" group, with the kind as their
        // section.
        foreach (var kind in HolidayPendantTemplateDefinition.EvidenceKinds) if (key.StartsWith(kind + ".", StringComparison.Ordinal)) return ("check", kind);
        return key switch
        {
            "st" or "theme" or "b.sh" or "b.lock" => ("shape", "body"),
            "pt.src" or "pt.mir" or "pt.res" or "pt.role" or "pt.lock" or "pt.unit" => ("shape", "pattern"),
            "tx.on" or "tx.s" or "tx.f" or "tx.role" => ("shape", "text"),
            "br.seq" => ("shape", "bridge"),
            _ when key.StartsWith("br", StringComparison.Ordinal) && (key.EndsWith(".on", StringComparison.Ordinal) || key.EndsWith(".id", StringComparison.Ordinal)) => ("shape", "bridge"),
            "h.on" => ("hang", "hole"),
            "r.use" or "r.src" or "r.cap" or "r.mode" or "r.hole" => ("hang", "rope"),
            "out.pose" => ("check", "out"),
            _ => ("shape", "body"),
        };
    }

    /// <summary>把补丁叠加到当前值上（返回新字典）。</summary>
    public static Dictionary<string, TemplateParameterValue> Apply(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        // Copies into a new ordinal dictionary, so the caller's input is never changed. Later
        // entries in changes simply overwrite earlier values.
        var next = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) next[key] = value;
        return next;
    }

    // ---- 身份 -------------------------------------------------------------
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder();
        // Sorting by ordinal key makes the text independent of insertion order. Two equal
        // parameter sets give the same string.
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (key == "id.log") continue;   // 元数据不参与身份
            // Numbers use the round-trip "R" format, so distinct doubles never collide. Each pair
            // ends with the unit separator U+001F. Unlike InputKey, an enum and a text with the
            // same string give the same text here.
            sb.Append(key).Append('=').Append(value switch
            {
                TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            }).Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>输入键：类型标签加文本长度前缀，空值与缺失不撞车。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Builds a fingerprint of all input values. Each value gets a type tag so that different
        // types, empty values and absent keys cannot produce the same text.
        var sb = new StringBuilder(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append(key).Append('=');
            switch (value)
            {
                // Type tags: n for real, i for integer, e for enum, b0/b1 for flags, t for text.
                case TemplateNumberValue n: sb.Append('n').Append(n.Value.ToString("R", CultureInfo.InvariantCulture)); break;
                case TemplateIntegerValue i: sb.Append('i').Append(i.Value.ToString(CultureInfo.InvariantCulture)); break;
                case TemplateEnumValue e: sb.Append('e').Append(e.Value); break;
                case TemplateBooleanValue b: sb.Append(b.Value ? "b1" : "b0"); break;
                // Text carries its length. "t0:" is empty text, and text "a" becomes "t1:a" while
                // the enum "a" becomes "ea".
                case TemplateTextValue t: sb.Append('t').Append(t.Value.Length).Append(':').Append(t.Value); break;
                // An unknown value type writes "?" and its type name. A null value writes "?"
                // alone.
                default: sb.Append('?').Append(value?.GetType().Name); break;
            }
            sb.Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>记录条件键在当前值下是否适用。</summary>
    public static bool RecordApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // RecordConditions holds tuples. An unknown key gives the default tuple, whose Item1 is
        // null.
        var row = HolidayPendantTemplateDefinition.RecordConditions.FirstOrDefault(c => c.Item1 == key);
        // A condition applies only when it is known and listed for this record kind.
        if (row.Item1 == null || !HolidayPendantTemplateDefinition.ConditionIn(row, kind)) return false;
        return key switch
        {
            "r.src" or "r.mode" or "r.hole" => B(values, "r.use"),
            "x.rope" => SourceOk(values),
            "x.br" => Bridges(values).Count > 0,
            _ => true,
        };
    }

    /// <summary>
    /// Shorthand for the four-decimal display used in diagnostics.
    /// </summary>
    public static string Q4(double v) => R(v, 4);

    /// <summary>数值条件令牌：有原文时保留原文，未填写为未知。</summary>
    static string NumberToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string>? raw)
    {
        // Pending raw text is recorded verbatim behind the "#raw:" prefix, so "abc" becomes
        // "#raw:abc" and is never stored as 0.
        if (raw != null && raw.TryGetValue(key, out var text)) return EvidenceRawPrefix + text;
        // A dormant optional field records as unknown, not as its leftover value.
        if (!Filled(values, key)) return EvidenceUnknown;
        var v = N(values, key);
        // Finite values use the round-trip format. A NaN with no raw text records as "#raw:NaN".
        return double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : EvidenceRawPrefix + v.ToString("R", CultureInfo.InvariantCulture);
    }

    static string Json(IEnumerable<string[]> rows)
    {
        // Writes a JSON array of string arrays, the format ParseRows reads back.
        using var stream = new MemoryStream();
        // The writer's own using block disposes it, which flushes it, before the stream bytes are
        // read below.
        using (var writer = new Utf8JsonWriter(stream))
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
        // Utf8JsonWriter escapes non-ASCII characters by default, so the text is plain ASCII with
        // escape sequences.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    static List<string[]>? ParseRows(string token)
    {
        try
        {
            using var doc = JsonDocument.Parse(token);
            // Accepts only an array of arrays of strings. Any other shape, or invalid JSON, gives
            // null. An empty array gives an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var rows = new List<string[]>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Array || row.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.String)) return null;
                rows.Add(row.EnumerateArray().Select(c => c.GetString()!).ToArray());
            }
            return rows;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>记录条件的当前取值令牌。</summary>
    public static string RecordToken(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, HolidayPendantRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Computes the condition token for one key. A condition that does not apply is recorded as
        // "#na", so a later change in applicability shows up as a change.
        if (!RecordApplies(values, key, kind)) return EvidenceNotApplied;
        switch (key)
        {
            case "geo.body":
                // An official signature supplied by the caller wins, then the facts' body
                // signature, then "#unk".
                return official is { Length: > 0 } ? official : facts.BodySignature is { Length: > 0 } s ? s : EvidenceUnknown;
            case "x.rope":
            {
                var cap = E(values, "r.cap");
                // The rope token lists diameter, tolerance, axis offsets and cap state as [name,
                // token] pairs. A known cap adds its diameter, length and tolerances, giving 9
                // rows instead of 5.
                List<string[]> rows = [["d", NumberToken(values, "r.d", raw)], ["eD", NumberToken(values, "r.eD", raw)], ["ox", NumberToken(values, "r.ox", raw)], ["oy", NumberToken(values, "r.oy", raw)], ["cap", cap]];
                if (cap == "known")
                    rows.AddRange([["cD", NumberToken(values, "r.cD", raw)], ["cL", NumberToken(values, "r.cL", raw)], ["eC", NumberToken(values, "r.eC", raw)], ["eL", NumberToken(values, "r.eL", raw)]]);
                return Json(rows);
            }
            case "x.hole":
            {
                // Asset holes are joined with '+'. SubValue later shows them as a count.
                var asset = string.Join("+", facts.AssetHoles);
                // With the body hole off, only its off state and the asset holes are recorded, so
                // dormant hole sizes do not affect the record.
                return Json(HoleOn(values)
                    ? new[] { new[] { "H1", "on" }, new[] { "d", NumberToken(values, "h.d", raw) }, new[] { "e", NumberToken(values, "h.e", raw) }, new[] { "dx", NumberToken(values, "h.dx", raw) }, new[] { "asset", asset } }
                    : new[] { new[] { "H1", "off" }, new[] { "asset", asset } });
            }
            case "x.br":
                // One row per active bridge: its id, its name, then one number token per
                // BridgeFields entry. SubDiff and RecordShow read a row of at least 7 cells as a
                // bridge with endpoints and width.
                return Json(Bridges(values).Select(b => new[] { b.Id, b.Name }
                    .Concat(HolidayPendantTemplateDefinition.BridgeFields.Select(f => NumberToken(values, HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, f.Item1), raw)))
                    .ToArray()));
            case "x.content":
            {
                var src = PatternSource(values);
                // The resource id is recorded only for SVG sources, and an unreadable reference
                // becomes "#unk". The role is empty when there is no pattern.
                List<string[]> rows = [["pt", src], ["res", src == "svg" ? SvgResource(values)?.Id ?? EvidenceUnknown : ""],
                                       ["role", src == "none" ? "" : E(values, "pt.role")], ["tx", TextOn(values) ? "on" : "off"]];
                // Text details, including the glyph snapshot from the facts, are recorded only
                // while text is on.
                if (TextOn(values))
                    rows.AddRange([["s", T(values, "tx.s")], ["f", E(values, "tx.f")], ["snap", facts.GlyphSnapshot is { Length: > 0 } snap ? snap : EvidenceUnknown], ["trole", E(values, "tx.role")]]);
                return Json(rows);
            }
        }
        // Any other numeric field uses the same rules as the composite tokens.
        if (HolidayPendantTemplateDefinition.IsNumber(key)) return NumberToken(values, key, raw);
        // Other keys record flags as "true"/"false", enums by value, and empty or missing text as
        // "#unk".
        return values.GetValueOrDefault(key) switch
        {
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateEnumValue e => e.Value,
            TemplateTextValue t => t.Value.Length == 0 ? EvidenceUnknown : t.Value,
            _ => EvidenceUnknown,
        };
    }

    public static IReadOnlyList<(string Key, string Cur)> RecordCurrent(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Produces one (key, token) pair per condition key of this kind, in the order RecordKeys
        // returns them. This list is what gets signed and compared.
        return HolidayPendantTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))).ToList();
    }

    /// <summary>条件快照签名（按 <paramref name="kind"/> 域分离）。</summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Cur)> cond, string kind)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F26" + kind + 1.ToString(CultureInfo.InvariantCulture) + "|" + 1.ToString(CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Cur)))));

    /// <summary>写入 cond 的原文。</summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Cur)> cond)
        => Json(cond.Select(c => new[] { c.Key, c.Cur }));

    /// <summary>读出条件快照（解析失败返回 null）。</summary>
    public static IReadOnlyList<(string Key, string Cur)>? RecordSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        // Reads the snapshot stored under "<kind>.cond". Missing or empty text means there is no
        // snapshot.
        ArgumentNullException.ThrowIfNull(values);
        var json = values.GetValueOrDefault(kind + ".cond") is TemplateTextValue t ? t.Value : "";
        if (json.Length == 0) return null;
        var rows = ParseRows(json);
        // Every row must be a [key, token] pair. One malformed row rejects the whole snapshot.
        return rows == null || rows.Any(r => r.Length != 2) ? null : [.. rows.Select(r => (r[0], r[1]))];
    }

    /// <summary>软件检查记录绑定的检查口径版本（没有标记返回 null）。</summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The link text is a ';'-separated list of name=value items.
        var lk = values.GetValueOrDefault("ck.lk") is TemplateTextValue t ? t.Value : "";
        // The first "ckRule=" item with an integer value wins. In "fmt=1;geo=…;n=9;ckRule=1" the
        // result is 1. Leading signs and surrounding spaces are accepted.
        foreach (var token in lk.Split(';'))
            if (token.StartsWith("ckRule=", StringComparison.Ordinal)
                && int.TryParse(token[7..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rule))
                return rule;
        return null;
    }

    /// <summary>重算记录对当前条件的适用性。</summary>
    public static HolidayPendantEvidence RecordState(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantRecordFacts facts, string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Classifies a record as unverified, record, stale or incomplete by comparing the stored
        // snapshot with tokens rebuilt from the current values.
        var lk = values.GetValueOrDefault(kind + ".lk") is TemplateTextValue t ? t.Value : "";
        // The check-rule version matters only for software check records that are actually
        // recorded.
        var ckRule = kind == "ck" && E(values, "ck.st") == "rec" ? CheckRuleOf(values) : null;
        // Anything other than status "rec" means no record. No snapshot is read, and the state is
        // "unverified".
        if (E(values, kind + ".st") != "rec") return new HolidayPendantEvidence(kind, "unverified", [], [], "", lk, null);
        var cur = RecordCurrent(values, facts, kind, raw, official);
        var cond = RecordSnapshot(values, kind);
        // Only format "1" is understood. The legacy fixture writes "0".
        var fmt = T(values, kind + ".fmt");
        var fmtOk = fmt == 1.ToString(CultureInfo.InvariantCulture);
        string broken = "";
        var changes = new List<HolidayPendantEvidenceChange>();
        var missing = new List<(string, string, string)>();
        // Only the conditions listed for this kind are judged.
        var judged = HolidayPendantTemplateDefinition.RecordConditions.Where(c => HolidayPendantTemplateDefinition.ConditionIn(c, kind)).ToArray();
        // Without a readable snapshot, every condition that applies now is reported as missing.
        // Nothing is compared, so the state can only be incomplete.
        if (cond == null) { broken = Phrase("ev.unreadable"); foreach (var c in judged) if (cur.First(x => x.Key == c.Item1).Cur != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3)); }
        else
        {
            // The signature is checked only when the format is recognised. Both problems make the
            // record incomplete rather than stale.
            if (!fmtOk) broken = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            else if (RecordHash(cond, kind) != T(values, kind + ".sig")) broken = Phrase("ev.hashMismatch");
            // If a key appears twice in the snapshot, the first occurrence is used.
            var ds = cond.GroupBy(p => p.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
            foreach (var c in judged)
            {
                var now = cur.First(x => x.Key == c.Item1).Cur;
                // A condition absent from the snapshot counts as missing only if it applies now.
                // One that is "#na" now did not need to be recorded.
                if (!ds.TryGetValue(c.Item1, out var then)) { if (now != EvidenceNotApplied) missing.Add((c.Item1, c.Item2, c.Item3)); }
                else if (then != now)
                {
                    // Composite "x." tokens get a per-item diff when both sides were applicable. A
                    // change to or from "#na" is shown as a whole.
                    var detail = c.Item1.StartsWith("x.", StringComparison.Ordinal) && then != EvidenceNotApplied && now != EvidenceNotApplied ? SubDiff(c.Item1, then, now) : null;
                    changes.Add(new HolidayPendantEvidenceChange(c.Item1, c.Item2, c.Item3, then, now, detail));
                }
            }
        }
        // Any real change makes the record stale, even if the snapshot is also broken. For
        // example, a rope diameter recorded as "2" that is now "2.5" gives stale.
        if (changes.Count > 0) return new HolidayPendantEvidence(kind, "stale", changes, missing, broken, lk, ckRule);
        // With no change, a broken snapshot or a missing condition gives incomplete. Only a clean
        // match keeps the record applicable.
        if (broken.Length > 0 || missing.Count > 0) return new HolidayPendantEvidence(kind, "incomplete", changes, missing, broken, lk, ckRule);
        return new HolidayPendantEvidence(kind, "record", [], [], "", lk, ckRule);
    }

    static string SubValue(string sub, string v)
    {
        // Formats one sub-item of a composite token for display. Unknown values read as not
        // entered, and raw text is shown quoted as invalid original input.
        if (v == EvidenceUnknown) return Phrase("ev.unk");
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]);  // 无效原文保留
        // Sub-items map to phrases where one exists. Resource and snapshot ids drop "svg-" and
        // show at most 8 characters. Asset holes show as a count of '+'-separated names, and other
        // values are shown as four-decimal numbers when they parse.
        return sub switch
        {
            "cap" => v switch { "none" => Phrase("evsub.capNone"), "known" => Phrase("cap.known"), "unk" => Phrase("evsub.capUnk"), _ => v },
            "H1" or "tx" => Phrase(v == "on" ? "evsub.on" : "evsub.off"),
            "pt" => Phrases.ContainsKey("pat." + v) ? Phrase("pat." + v) : v,
            "role" or "trole" => v.Length == 0 ? "—" : Phrases.ContainsKey("role." + v) ? Phrase("role." + v) : v,
            "f" => Phrases.ContainsKey("font." + v) ? Phrase("font." + v) : v,
            "res" or "snap" => v.Length == 0 ? "—" : (v.StartsWith("svg-", StringComparison.Ordinal) ? v[4..] : v) is var id && id.Length > 8 ? id[..8] : v,
            "asset" => v.Length == 0 ? Phrase("evsub.none") : Phrase("evsub.count", v.Split('+', StringSplitOptions.RemoveEmptyEntries).Length),
            "s" => Phrase("evsub.quote", v),
            _ => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? R(d, 4) : v,
        };
    }

    /// <summary>
    /// Reads cells 2 to 6 of a bridge row as the start point, end point and width shown by the
    /// evbr.span phrase. Callers check that the row has at least 7 cells.
    /// </summary>
    static string BridgeSpan(string[] b) => Phrase("evbr.span", ShowRaw(b[2]), ShowRaw(b[3]), ShowRaw(b[4]), ShowRaw(b[5]), ShowRaw(b[6]));

    /// <summary>记录里的一个数值令牌的展示（无效原文保留；不当 0 显示）。</summary>
    static string ShowRaw(string token) => token == EvidenceUnknown ? Phrase("ev.unk")
        : token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal) ? Phrase("ev.raw", token[EvidenceRawPrefix.Length..])
        : double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? R(d, 4) : token;

    /// <summary>
    /// The hole's "d" sub-item needs its own label because the rope token also uses "d" for the
    /// rope diameter.
    /// </summary>
    static string SubLabel(string key, string sub) => Phrase(key == "x.hole" && sub == "d" ? "evsub.hd" : "evsub." + sub);

    /// <summary>逐条件差异具体化（解析失败返回 null）；连接桥按身份逐桥对比。</summary>
    public static string? SubDiff(string key, string from, string to)
    {
        // Both tokens must parse as arrays of string rows. Otherwise no detail is given and the
        // change is shown whole.
        var f = ParseRows(from);
        var t = ParseRows(to);
        if (f == null || t == null) return null;
        // Bridges are matched by id, not by slot, so moving a bridge between slots does not look
        // like an add plus a remove.
        if (key == "x.br")
        {
            var items = new List<string>();
            // Goes through every id seen on either side, in first-seen order.
            foreach (var id in f.Select(r => r[0]).Concat(t.Select(r => r[0])).Distinct(StringComparer.Ordinal))
            {
                var a = f.FirstOrDefault(r => r[0] == id);
                var b = t.FirstOrDefault(r => r[0] == id);
                // An id only in the new token is an addition, one only in the old token is a
                // removal, and one whose cells differ is a change. Rows too short to hold
                // endpoints are skipped.
                if (a == null && b is { Length: >= 7 }) items.Add(Phrase("evbr.added", b[1], BridgeSpan(b)));
                else if (b == null && a is { Length: >= 2 }) items.Add(Phrase("evbr.removed", a[1]));
                else if (a is { Length: >= 7 } && b is { Length: >= 7 } && !a.SequenceEqual(b)) items.Add(Phrase("evbr.changed", a[1], BridgeSpan(a), BridgeSpan(b)));
            }
            return string.Join(ClauseSeparator, items);
        }
        // Other composite tokens must consist of [sub-key, value] pairs.
        if (f.Any(r => r.Length != 2) || t.Any(r => r.Length != 2)) return null;
        // Sub-keys within a token must be unique, because ToDictionary throws on a repeat.
        // RecordToken writes each sub-key once.
        var ma = f.ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        var mb = t.ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        // Lists only the sub-items whose values differ, in first-seen order, with a side lacking
        // the item shown as not applicable. For example, cap "none" → "known" gives one entry,
        // plus entries for the cap rows that appear.
        return string.Join(ListSeparator, f.Select(r => r[0]).Concat(t.Select(r => r[0])).Distinct(StringComparer.Ordinal)
            .Where(s => ma.GetValueOrDefault(s) != mb.GetValueOrDefault(s))
            .Select(s => Phrase("evsub.diff", SubLabel(key, s),
                ma.TryGetValue(s, out var a) ? SubValue(s, a) : Phrase("ev.na"),
                mb.TryGetValue(s, out var b) ? SubValue(s, b) : Phrase("ev.na"))));
    }

    public static string RecordShow(string key, string? token)
    {
        // Null means the record's snapshot has no value for this key at all.
        if (token == null) return Phrase("ev.notSaved");
        if (token == EvidenceNotApplied) return Phrase("ev.na");
        // For geometry and composite keys, an unknown token means there was no valid geometry, not
        // a missing input.
        if (token == EvidenceUnknown) return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) ? Phrase("ev.noGeo") : Phrase("ev.unk");
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        // A bridge token shows each bridge with its name, id, endpoints and width. An empty list
        // shows as none.
        if (key == "x.br")
        {
            var rows = ParseRows(token);
            if (rows != null) return rows.Count == 0 ? Phrase("evsub.none") : string.Join(ClauseSeparator, rows.Where(r => r.Length >= 7)
                .Select(r => Phrase("evbr.item", r[1], r[0], ShowRaw(r[2]), ShowRaw(r[3]), ShowRaw(r[4]), ShowRaw(r[5]), ShowRaw(r[6]))));
        }
        // Other composite tokens are shown as label–value items, skipping empty values such as the
        // resource when the source is not SVG.
        if (key.StartsWith("x.", StringComparison.Ordinal))
        {
            var rows = ParseRows(token);
            if (rows != null && rows.All(r => r.Length == 2))
                return string.Join(Phrase("st.itemSep"), rows.Where(static r => r[1].Length > 0)
                    .Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
        }
        // Geometry signatures, and composite tokens that did not parse, are cut to their first 8
        // characters.
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)) return token.Length <= 8 ? token : token[..8];
        if (token == "true") return Phrase("ev.yes");
        if (token == "false") return Phrase("ev.no");
        // Numeric fields are shown with four decimals. Anything else that parses as a number is
        // left as is.
        if (HolidayPendantTemplateDefinition.IsNumber(key) && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return R(v, 4);
        // Enum values are translated where a matching phrase exists. Unknown values are shown raw
        // rather than failing.
        return key switch
        {
            "st" => Phrase("st." + (token == "open" ? "open" : "solid")),
            "r.src" when Phrases.ContainsKey("src." + token) => Phrase("src." + token),
            "r.mode" when Phrases.ContainsKey("mode." + token) => Phrase("mode." + token),
            "out.pose" when Phrases.ContainsKey("pose." + token) => Phrase("pose." + token),
            "pr.mat" or "as.mat" or "ev.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }

    /// <summary>一条变化的说明。</summary>
    static string Why(HolidayPendantEvidenceChange c) => c.Detail is { Length: > 0 } d ? Phrase("ev.detail", c.Name, d)
        : c.Key == "geo.body" ? Phrase("ev.geoChanged", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))
        : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));

    /// <summary>实质变化说明（按组归并）；没有变化时读 Broken 与 Missing。</summary>
    public static string RecordWhy(HolidayPendantEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var parts = new List<string>();
        // Changes are merged per condition group, for example "group: change、change".
        foreach (var g in evidence.Changes.GroupBy(c => c.Group)) parts.Add(Phrase("ev.group", g.Key, string.Join(ListSeparator, g.Select(Why))));
        var rest = new List<string>();
        // When there are real changes, a broken snapshot is not mentioned; only the missing
        // conditions are added after them.
        if (parts.Count > 0)
        {
            var text = Phrase("ev.changes", string.Join(ClauseSeparator, parts));
            if (evidence.Missing.Count > 0) text = text + ClauseSeparator + Phrase("ev.missingAlso", string.Join(ListSeparator, evidence.Missing.Select(static x => x.Item2)));
            rest.Add(text);
        }
        else
        {
            // Without changes, the explanation is the broken-snapshot message followed by the
            // missing conditions. A matching record gives empty text.
            if (evidence.Broken.Length > 0) rest.Add(evidence.Broken);
            if (evidence.Missing.Count > 0) rest.Add(Phrase("ev.missing", string.Join(ListSeparator, evidence.Missing.Select(static x => x.Item2))));
        }
        return string.Join(ClauseSeparator, rest);
    }

    /// <summary>记录状态一行标签。</summary>
    public static string RecordLabel(HolidayPendantEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The phrase key combines kind and state, for example "rec.ck.stale".
        var basis = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        var label = full && why.Length > 0 ? Phrase("ev.labelWhy", basis, why) : basis;
        // Recorded software checks made under a check rule other than 1, or with no rule noted,
        // get a note that the old conclusion is kept as written.
        if (evidence.Kind == "ck" && evidence.State is not ("unverified" or "na") && evidence.CheckRule != 1)
        {
            label += Phrase("ev.ckRule", evidence.CheckRule is { } c ? c.ToString(CultureInfo.InvariantCulture) : Phrase("ev.ckRuleMissing"));
        }
        return label;
    }

    static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Key, string Cur)> cond, string lk)
    {
        // Writes all the fields RecordState reads. The signature is computed from the same
        // snapshot, so a fresh link always passes the hash check. The link text is capped at 1600
        // characters.
        return new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind)),
            [kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk),
        };
    }

    /// <summary>生成／建立链接：记录当前几何身份＋当前条件。事实无效或有原文待处理时返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, string? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Refuses to link while facts are invalid or any field has pending raw input. A record
        // never captures "#raw:" tokens.
        if (!facts.Valid || raw != null && raw.Count > 0) return null;
        // Raw text is deliberately not passed, because the check above already guarantees it is
        // empty.
        var cur = RecordCurrent(values, facts, kind, null, official);
        // If the kind has no body-geometry condition, the default tuple's Cur is null.
        var geo = cur.FirstOrDefault(c => c.Key == "geo.body").Cur;
        // Long signatures are cut to 16 characters. Sentinel tokens such as "#unk" start with '#'
        // and are kept whole.
        var geoShort = geo == null || geo.Length <= 16 || geo.StartsWith('#') ? geo ?? "" : geo[..16];
        // The link text looks like "fmt=1;geo=<16 chars>;n=12;ckRule=1;sum=…". Semicolons in the
        // summary become full-width commas so the ';' split in CheckRuleOf stays intact.
        var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";geo=" + geoShort + ";n=" + cur.Count.ToString(CultureInfo.InvariantCulture)
                 + (kind == "ck" ? ";ckRule=" + 1.ToString(CultureInfo.InvariantCulture) + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "")
                 + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cur, lk);
    }

    /// <summary>测试用旧格式记录（缺少新增条件键、格式 0）。</summary>
    public static Dictionary<string, TemplateParameterValue> LegacyRecordFixture(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantRecordFacts facts, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Leaves out the condition keys listed as missing from the legacy format, so RecordState
        // reports them as missing.
        var cond = RecordCurrent(values, facts, kind).Where(c => !HolidayPendantTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        var patch = LinkPatch(kind, cond, "fmt=0;n=" + cond.Count.ToString(CultureInfo.InvariantCulture) + (kind == "ck" ? ";ckRule=0" : "") + ";fixture=legacy");
        // The signature still matches the reduced snapshot, but format "0" makes RecordState
        // report an unrecognised format as well.
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>重新链接失效或不完整的记录，旧状态写入 .prev；记录仍适用或未记录时返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, string? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Relinks only records that are stale or incomplete. Applicable, unrecorded and
        // not-applicable ones return null.
        var evidence = RecordState(values, facts, kind, raw, official);
        if (evidence.State is "record" or "unverified" or "na") return null;
        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch == null) return null;
        // The previous state, link text and explanation are kept as "state|lk|why" in the ".prev"
        // field, capped at 8000 characters.
        var prev = evidence.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(evidence);
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return patch;
    }

    /// <summary>
    /// Only the status changes. The snapshot and signature stay stored, but RecordState ignores
    /// them and reports unverified.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
        => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>复制挂件时清空记录与迁移日志的补丁。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        // A copy starts without a migration log, and every evidence kind is reset to "none" with
        // its hidden record fields emptied.
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue("") };
        foreach (var kind in HolidayPendantTemplateDefinition.EvidenceKinds)
        {
            patch[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in HolidayPendantTemplateDefinition.RecordHiddenSuffixes) patch[kind + "." + suffix] = new TemplateTextValue("");
        }
        return patch;
    }

    /// <summary>记录条件快照的可读摘要（按分组）。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Gives a readable summary of a stored snapshot, grouped by condition group.
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot == null) return Phrase("ev.noSnapshot");
        // If a key appears twice in the snapshot, the first occurrence is used, as in RecordState.
        var saved = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Cur, StringComparer.Ordinal);
        var count = 0;
        var groups = new List<(string Group, List<string> Items)>();
        foreach (var c in HolidayPendantTemplateDefinition.RecordConditions.Where(c => HolidayPendantTemplateDefinition.ConditionIn(c, kind)))
        {
            if (!saved.TryGetValue(c.Item1, out var token)) continue;
            // The count covers every saved condition of this kind, including those skipped from
            // the text below.
            count++;
            // Not-applicable conditions, the record's own fields, and the ".use" and ".src"
            // switches are counted but not listed.
            if (token == EvidenceNotApplied
                || HolidayPendantTemplateDefinition.EvidenceKinds.Any(k => c.Item1.StartsWith(k + ".", StringComparison.Ordinal))
                || c.Item1.EndsWith(".use", StringComparison.Ordinal) || c.Item1.EndsWith(".src", StringComparison.Ordinal)) continue;
            // FirstOrDefault returns a copy of the tuple, but Items is a shared list, so adding to
            // it updates the stored group. A missing group gives a null Items list.
            var group = groups.FirstOrDefault(x => x.Group == c.Item3);
            if (group.Items == null)
            {
                group = (c.Item3, new List<string>());
                groups.Add(group);
            }
            group.Items.Add(c.Item2 + " " + RecordShow(c.Item1, token));
        }
        return Phrase("ev.condText", count, string.Join(ClauseSeparator, groups.Select(g => g.Group + " " + string.Join(" / ", g.Items))));
    }

    // ---- 几何身份与迁移 ---------------------------------------------------
    public static HolidayPendantIdentityState IdentityDecide(int rule, bool structureValid, IReadOnlyDictionary<string, string> saved, Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule is "missing" when it is 0 or below, and "unknown" otherwise. The
        // invalid-structure flag is passed through, and a current-rule rebuild is offered only for
        // a valid structure.
        if (!HolidayPendantGeometryRules.IsKnown(rule))
            return new HolidayPendantIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null, structureValid ? rebuild(HolidayPendantGeometryRules.Current) : null);
        // With a valid rule but an invalid structure, nothing is rebuilt.
        if (!structureValid)
            return new HolidayPendantIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        // Saved identity must be non-empty and every value a 64-hex fingerprint. It is not
        // backfilled from a rebuild.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new HolidayPendantIdentityState("unknown", rule, "id.why.savedMissing", false, saved, null, rebuild(HolidayPendantGeometryRules.Current));
        // Rebuilds under the recorded rule. The current-rule rebuild reuses that result when the
        // two rules are the same.
        var rebuilt = rebuild(rule);
        var current = rule == HolidayPendantGeometryRules.Current ? rebuilt : rebuild(HolidayPendantGeometryRules.Current);
        // The rebuild must reproduce the saved identity exactly: same keys in both directions and
        // equal values. A failed rebuild (null) also counts as a mismatch.
        if (rebuilt == null
            || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) is not { } v || v != p.Value)
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new HolidayPendantIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt, current);
        // The old geometry is confirmed under its own rule, but the rule is not current, so
        // migration waits for confirmation.
        if (rule != HolidayPendantGeometryRules.Current)
            return new HolidayPendantIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, current);
        // Confirmed under the current rule: the state is normal and no reason phrase is given.
        return new HolidayPendantIdentityState("normal", rule, "", false, saved, rebuilt, current);
    }

    /// <summary>
    /// Exactly 64 hex digits, in either case, which is the length of a SHA-256 hex digest.
    /// </summary>
    public static bool IsFingerprint(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Plans version numbers per member as (old, new, migration-only). A member with version 3,
    /// unchanged, with migration confirmed gets (3, 4, true). A member with no version starts at
    /// (1, 1, false).
    /// </summary>
    public static HolidayPendantVersionPlan VersionPlan(int instance, bool parametersChanged, bool migrationConfirmed, IReadOnlyDictionary<string, (int?, bool)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var plan = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        foreach (var (name, (version, changed)) in members)
            plan[name] = version is { } v ? (v, changed | migrationConfirmed ? v + 1 : v, migrationConfirmed && !changed) : (1, 1, false);
        // The instance number rises by one when parameters changed or migration was confirmed.
        return new HolidayPendantVersionPlan(instance, parametersChanged | migrationConfirmed ? instance + 1 : instance, plan);
    }

    /// <summary>
    /// Hashes the action (a confirmation, or an edit with its canonical draft), the sorted saved
    /// fingerprints, the rule and the instance. The first 32 hex characters are kept. The same
    /// inputs always give the same token.
    /// </summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, IReadOnlyDictionary<string, string> saved, int rule, int instance)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft == null ? "confirm" : "edit|" + Canonical(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value))
            + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture))))[..32];

    /// <summary>读出迁移日志（id.log）；格式不符时返回空表与 false。</summary>
    public static (IReadOnlyList<HolidayPendantMigration> Log, bool Ok) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty log is valid and empty. Ok is false only when text exists but does not match
        // the format.
        var text = values.GetValueOrDefault("id.log") is TemplateTextValue t ? t.Value : "";
        if (text.Length == 0) return (Array.Empty<HolidayPendantMigration>(), true);
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Any malformed part rejects the whole log. No partial entries are returned.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return (Array.Empty<HolidayPendantMigration>(), false);
            var list = new List<HolidayPendantMigration>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return (Array.Empty<HolidayPendantMigration>(), false);
                // Each entry needs string "at" and "how", Int32 "r1", "v0" and "v1", and an object
                // "m". "r0" may be missing or null.
                if (StringProperty(item, "at") is not { } at || StringProperty(item, "how") is not { } how
                    || I(item, "r1") is not { } r1 || I(item, "v0") is not { } v0 || I(item, "v1") is not { } v1
                    || !item.TryGetProperty("m", out var m) || m.ValueKind != JsonValueKind.Object)
                    return (Array.Empty<HolidayPendantMigration>(), false);
                var members = new Dictionary<string, (string, string, bool, int, int)>(StringComparer.Ordinal);
                foreach (var p in m.EnumerateObject())
                {
                    // Each member needs string "g0" and "g1", a boolean "same", and Int32 "b0" and
                    // "b1".
                    if (p.Value.ValueKind != JsonValueKind.Object
                        || StringProperty(p.Value, "g0") is not { } g0 || StringProperty(p.Value, "g1") is not { } g1
                        || Bo(p.Value, "same") is not { } same || I(p.Value, "b0") is not { } b0 || I(p.Value, "b1") is not { } b1)
                        return (Array.Empty<HolidayPendantMigration>(), false);
                    members[p.Name] = (g0, g1, same, b0, b1);
                }
                list.Add(new HolidayPendantMigration(at, how, I(item, "r0"), r1, v0, v1, members));
            }
            return (list, true);
        }
        catch (JsonException) { return (Array.Empty<HolidayPendantMigration>(), false); }

        // Accepts only numbers that fit Int32. A fraction such as 1.5 gives null, which rejects
        // the entry.
        static int? I(JsonElement o, string name)
            => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
        // Accepts only JSON true or false, not strings or numbers.
        static bool? Bo(JsonElement o, string name)
            => o.TryGetProperty(name, out var v) && (v.ValueKind is JsonValueKind.True or JsonValueKind.False) ? v.GetBoolean() : null;
    }

    /// <summary>追加一条迁移记录（最多 8 条，超过 8000 字符时丢弃最早的）。</summary>
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, HolidayPendantMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // A stored log that fails to parse reads as empty here. The new entry is appended and only
        // the last 8 are kept.
        var log = MigrationLog(values).Log.Append(record).TakeLast(8).ToList();
        // Serialises the log and drops the oldest entry until the JSON is at most 8000 characters.
        // A single remaining entry is returned whatever its size.
        while (true)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var m in log)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", m.At);
                    writer.WriteString("how", m.How);
                    // A missing source rule is written as JSON null, which the reader's number
                    // check turns back into null.
                    if (m.RuleFrom is { } r0) writer.WriteNumber("r0", r0);
                    else writer.WriteNull("r0");
                    writer.WriteNumber("r1", m.RuleTo);
                    writer.WriteNumber("v0", m.InstanceFrom);
                    writer.WriteNumber("v1", m.InstanceTo);
                    writer.WriteStartObject("m");
                    // Members are written in ordinal order, so the same log always serialises to
                    // the same text.
                    foreach (var (name, (g0, g1, same, b0, b1)) in m.Members.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        writer.WriteStartObject(name);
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
            if (json.Length <= 8000 || log.Count <= 1) return json;
            log.RemoveAt(0);
        }
    }

    // ---- 结构切换与预设 ---------------------------------------------------
    public static Dictionary<string, TemplateParameterValue> SwitchedValues(IReadOnlyDictionary<string, TemplateParameterValue> values, string toStructure)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Any target other than "open" selects solid. Only "st" changes, so structure-specific
        // values such as the ring width stay as dormant data.
        return Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["st"] = new TemplateEnumValue(toStructure == "open" ? "open" : "solid") });
    }

    public static string SwitchTitle(string from, string to)
        => Phrase("switch.title", HolidayPendantTemplateDefinition.StructureName(from), HolidayPendantTemplateDefinition.StructureName(to));

    public static List<string> SwitchLines(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var open = to == "open";
        // Describes a structure switch: the header, then what becomes active or dormant, the hole,
        // the bridges and the records affected.
        var lines = new List<string> { Phrase("switch.head", HolidayPendantTemplateDefinition.StructureName(Structure(values)), HolidayPendantTemplateDefinition.StructureName(to)) };
        // Going to open shows the stored ring width, or a dash when there is none.
        lines.Add(open
            ? Phrase("switch.toOpen", values.GetValueOrDefault("o.w") is TemplateNumberValue w ? R(w.Value) : "—")
            : Phrase("switch.toSolid"));
        // The snow pattern and the "solid" content role are warned about only when switching to
        // solid.
        if (PatternSource(values) == "snow6" && !open) lines.Add(Phrase("switch.snow"));
        if (!open && (HasPatternContent(values) && E(values, "pt.role") == "solid" || TextOn(values) && E(values, "tx.role") == "solid"))
            lines.Add(Phrase("switch.solidRole"));
        // The hole line is always included, whichever direction the switch goes.
        lines.Add(Phrase("switch.hole"));
        var bridges = Bridges(values);
        lines.Add(Phrase("switch.bridges", bridges.Count == 0 ? Phrase("switch.noBridge") : string.Join(ListSeparator, bridges.Select(b => b.Name))));
        // Lists only the evidence kinds whose status is currently "rec".
        var records = HolidayPendantTemplateDefinition.EvidenceKinds
            .Where(k => values.GetValueOrDefault(k + ".st") is TemplateEnumValue { Value: "rec" }).ToList();
        if (records.Count > 0) lines.Add(Phrase("switch.records", string.Join(ListSeparator, records.Select(k => HolidayPendantTemplateDefinition.RecordName(k)))));
        return lines;
    }

    /// <summary>换用预设的新值与说明（保留文字、SVG 资源、记录与迁移日志）。</summary>
    public static (Dictionary<string, TemplateParameterValue> Values, List<string> Lines) PresetPlan(IReadOnlyDictionary<string, TemplateParameterValue> values, string presetId, bool importPending)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Starts from a fresh preset and copies over only what must survive.
        var next = HolidayPendantTemplateDefinition.CreatePreset(presetId);
        var kept = new List<string>();
        // Text is kept only if it is on with non-empty text now and the preset also has text on.
        // The font travels with it.
        if (TextOn(values) && T(values, "tx.s").Length > 0 && TextOn(next))
        {
            next["tx.s"] = values["tx.s"];
            next["tx.f"] = values["tx.f"];
            kept.Add(Phrase("preset.keepText", T(values, "tx.s")));
        }
        // An SVG reference is kept when it parses as a valid content id, together with its unit
        // mode.
        if (SvgResource(values) is { } svg)
        {
            next["pt.res"] = values["pt.res"];
            next["pt.unit"] = values["pt.unit"];
            kept.Add(Phrase("preset.keepSvg", svg.Name.Length > 0 ? svg.Name : svg.Id));
        }
        // The migration log and every evidence record field are carried over unchanged.
        foreach (var (key, value) in values)
            if (key == "id.log" || HolidayPendantTemplateDefinition.EvidenceKinds.Any(kind => key.StartsWith(kind + ".", StringComparison.Ordinal)))
                next[key] = value;
        // A key is listed as changed when it exists in both and its canonical single-value text
        // differs. Keys new in the preset are not listed, and set flags and the bridge counter are
        // hidden.
        var changed = next
            .Where(p => values.TryGetValue(p.Key, out var old)
                        && Canonical(new Dictionary<string, TemplateParameterValue> { [p.Key] = old }) != Canonical(new Dictionary<string, TemplateParameterValue> { [p.Key] = p.Value }))
            .Select(p => p.Key)
            .Where(k => !HolidayPendantTemplateDefinition.IsSetId(k) && k != "br.seq")
            .ToList();
        var lines = new List<string> { Phrase("preset.title", HolidayPendantTemplateDefinition.PresetName(PresetOf(values)), HolidayPendantTemplateDefinition.PresetName(presetId)) };
        // At most 12 changed labels are shown.
        lines.Add(changed.Count == 0 ? Phrase("preset.none") : Phrase("preset.changes", string.Join(ListSeparator, changed.Take(12).Select(k => Label(k, values)))));
        if (kept.Count > 0) lines.Add(Phrase("preset.keep", string.Join(ListSeparator, kept)));
        if (importPending) lines.Add(Phrase("preset.import"));
        return (next, lines);
    }

    public static string PresetOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var st = Structure(values);
        // A missing theme is treated as "birthday".
        var theme = values.GetValueOrDefault("theme") is TemplateEnumValue t ? t.Value : "birthday";
        // Prefers a preset matching both structure and theme, then one matching the structure,
        // then the first preset.
        return HolidayPendantTemplateDefinition.PresetIds.FirstOrDefault(p => HolidayPendantTemplateDefinition.StructureOf(HolidayPendantTemplateDefinition.PresetStyle(p)) == st && HolidayPendantTemplateDefinition.PresetTheme(p) == theme)
               ?? HolidayPendantTemplateDefinition.PresetIds.FirstOrDefault(p => HolidayPendantTemplateDefinition.StructureOf(HolidayPendantTemplateDefinition.PresetStyle(p)) == st)
               ?? HolidayPendantTemplateDefinition.PresetIds[0];
    }

    public static List<string> UseSwitchLines(string key, bool on)
    {
        // The rope reference uses "adopt/not adopted" wording. Every other switch uses "on/off"
        // wording.
        var reference = key == "r.use";
        var name = Phrase("useref." + key);
        var what = Phrase("useref." + key + ".what");
        return [on ? Phrase(reference ? "useref.onRef" : "useref.onStructure", name, what) : Phrase(reference ? "useref.offRef" : "useref.offStructure", name, what)];
    }

    // ---- 文案 -------------------------------------------------------------
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    static Dictionary<string, string> BuildPhrases()
    {
        // Every key must be unique across the five tables, because Add throws on a repeat.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in BasePhrases.Concat(IssuePhrases).Concat(GeometryPhrases).Concat(PathPhrases).Concat(StatusPhrases)) map.Add(key, text);
        // Each issue phrase with a heading also gets a "head.<key>" entry holding just the
        // heading.
        foreach (var (key, text) in IssuePhrases)
        {
            var head = Head(text);
            // The heading is kept only if it is shorter than the full text and still has words
            // once its {n} placeholders are removed.
            if (head != text && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0) map["head." + key] = head;
        }
        return map;
    }

    /// <summary>括号外第一个全角冒号或“——”之前的标题部分（没有则原样返回）。</summary>
    public static string Head(string message)
    {
        // Tracks nesting across ASCII and full-width brackets and CJK quote marks, so a separator
        // inside a quotation does not end the heading. Depth never goes below zero.
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            if (c is '(' or '“' or '「' or '（') depth++;
            else if (c is ')' or '”' or '」' or '）') depth = Math.Max(0, depth - 1);
            else if (depth == 0 && (c == '：' || c == '—' && i + 1 < message.Length && message[i + 1] == '—')) return message[..i];
        }
        return message;
    }

    public static string Phrase(string key, params object[] args)
    {
        // A missing key throws KeyNotFoundException.
        var text = Phrases[key];
        // Without arguments the text is returned as is, and braces are not processed.
        if (args.Length == 0) return text;
        // Double arguments are first formatted through R with four decimals, so 1.23456 shows as
        // "1.2346". Other arguments are formatted normally.
        return string.Format(CultureInfo.InvariantCulture, text, args.Select(a => a is double d ? (object)R(d, 4) : a).ToArray());
    }

    /// <summary>
    /// The switches that UseSwitchLines explains. Each key needs matching "useref" phrases.
    /// </summary>
    public static IReadOnlyList<string> UseSwitchKeys { get; } = ["r.use", "tx.on", "h.on", "pt.lock", "b.lock", "pt.mir"];

    /// <summary>
    /// Display texts keyed by id. Placeholders {n} are filled by Phrase.
    /// </summary>
    static readonly (string Key, string Text)[] BasePhrases =
    [
        ("field.required", "请输入数值（必填）"),
        ("field.format", "格式错误：「{0}」不是数字（原文保留，不改成 0 或旧值）"),
        ("field.formatShort", "格式错误：「{0}」不是数字（原文保留）"),
        ("field.integer", "请输入整数（原文「{0}」保留，不四舍五入）"),
        ("field.range", "超出本轮候选支持域 {0}…{1} {2}（原值保留，不夹成合法值）"),
        ("field.rangeShort", "超出本轮候选支持域 {0}…{1} {2}（原值保留）"),
        ("field.capErr", "须小于端头长度 {0} mm（长度减去误差必须仍大于 0；原值保留，不夹成合法值）"),
        ("bridge.field", "连接桥 {0} {1}"),
        ("text.empty", "文字为空：请输入文字或关闭“启用文字”"),
        ("text.long", "文字超过 {0} 个字符（按 Unicode 标量计 {1}）：原文保留，不截短"),
        ("text.label", "文字原文"),
        ("pair", "{0} ↔ {1}"),
        ("st.itemSep", "，"),
        ("st.solid", "实心底片"),
        ("st.open", "镂空连片"),
        ("style.S", "实心挂件"),
        ("style.O", "镂空挂件"),
        ("theme.birthday", "生日"),
        ("theme.holiday", "节日"),
        ("theme.family", "家庭装饰"),
        ("theme.custom", "个性姓名"),
        ("shape.circle", "圆形"),
        ("shape.capsule", "胶囊"),
        ("shape.rrect", "圆角矩形"),
        ("pat.none", "无图案"),
        ("pat.cake", "生日蛋糕"),
        ("pat.heart", "爱心"),
        ("pat.star", "五角星"),
        ("pat.snow6", "冬季六辐／窗花"),
        ("pat.svg", "本地 SVG"),
        ("role.engrave", "凹刻"),
        ("role.emboss", "凸起"),
        ("role.cut", "贯穿"),
        ("role.solid", "实体"),
        ("font.sans", "内置黑体"),
        ("font.serif", "内置宋体"),
        ("unit.fit", "按图案尺寸归一化"),
        ("unit.file", "按文件单位"),
        ("member.body", "挂件本体"),
        ("src.demo", "示例"),
        ("src.meas", "用户实测"),
        ("src.unk", "未知"),
        ("src.unrec", "来源未记录／待确认"),
        ("cap.none", "无端头（裸绳）"),
        ("cap.known", "已知圆柱端头"),
        ("cap.unk", "有端头、尺寸未知"),
        ("mode.single", "单股直线穿入"),
        ("mode.knot", "已打结的绳"),
        ("mode.double", "双股折入"),
        ("mode.ring", "闭合金属环"),
        ("mode.single.sub", "沿目标孔轴的直线穿入与反向退出（本轮建模范围）"),
        ("mode.knot.sub", "绳结形状未建模：未确认（不按裸单股直径判通过）"),
        ("mode.double.sub", "双股截面未建模：未确认"),
        ("mode.ring.sub", "闭合环的拓扑装配未建模：未确认"),
        ("pose.flat", "平放（底面贴床）"),
        ("pose.front", "正面贴床（翻转）"),
        ("pose.flat.sup", "底面整面贴床；凸起朝上生长；安装孔为竖直通孔"),
        ("pose.front.sup", "正面贴床：凹刻朝下成为贴床面上的空腔、凸起会顶在床面使底片悬空——正面贴床时凸起与悬出部分待切片确认"),
        ("device.name", "当前机型 · 名义 {0}×{1}×{2}"),
        ("hole.body", "H1（本体安装孔）"),
        ("hole.bodyShort", "H1"),
        ("hole.asset", "{0}（{1}）"),
        ("hole.option", "{0} · {1}"),
        ("hole.missing", "{0}（当前几何中不存在）"),
        ("hole.assetName", "资产"),
        ("dim.w", "宽"),
        ("dim.h", "高"),
        ("dim.t", "厚"),
        ("switch.title", "切换材料结构：{0} → {1}"),
        ("switch.head", "材料结构：{0} → {1}（同一模板、同一打印本体；内容与用途维度不变）"),
        ("switch.toOpen", "外环宽 {0} 生效：外环以内变为空区，只有“实体”方式的图案／文字、参数化辐条与连接桥形成材料"),
        ("switch.toSolid", "外环宽休眠保留：主体恢复为连续底片"),
        ("switch.snow", "冬季六辐／窗花只用于镂空连片：切换后需要换图案（原参数休眠保留）"),
        ("switch.solidRole", "“实体”方式在实心底片中不改变几何：需改为凹刻、凸起或贯穿"),
        ("switch.hole", "安装孔 H1（body:H1）身份不变：孔径、孔位约束保留；穿绳参考的目标孔引用保持"),
        ("switch.bridges", "连接桥 {0}：身份与参数保留，按新材料域重新核对是否仍有有效连接"),
        ("switch.noBridge", "（无）"),
        ("switch.records", "已链接记录（{0}）按条件重新判断：结构与几何改变会使它们失效（原记录保留）"),
        ("switch.envelope", "完整挂件包络：{0} → {1}"),
        ("switch.todo", "切换后需处理：{0}"),
        ("switch.ok", "切换后几何可生成（检查结论以切换后的读数为准）"),
        ("preset.title", "换用预设：{0} → {1}"),
        ("preset.changes", "会改变：{0}"),
        ("preset.keep", "保留：{0}"),
        ("preset.keepText", "文字原文“{0}”与字体"),
        ("preset.keepSvg", "本地 SVG 资源 {0}"),
        ("preset.import", "进行中的 SVG 导入会作废（不写回）"),
        ("preset.none", "参数与当前相同：无需改动"),
        ("useref.r.use", "绳与端头参考"),
        ("useref.r.use.what", "穿绳适配与穿入／退出过程"),
        ("useref.tx.on", "文字"),
        ("useref.tx.on.what", "姓名与文字的真实字形"),
        ("useref.h.on", "本体安装孔"),
        ("useref.h.on.what", "孔边、穿绳目标孔"),
        ("useref.pt.lock", "图案随主体缩放"),
        ("useref.pt.lock.what", "改主体长边时的图案尺寸与位置联动"),
        ("useref.b.lock", "长短边比例锁"),
        ("useref.b.lock.what", "改长边时短边同比改变"),
        ("useref.pt.mir", "图案镜像"),
        ("useref.pt.mir.what", "图案几何（会改变）"),
        ("useref.onRef", "重新采用{0}：{1}立即重新检查（原值原样保留）"),
        ("useref.onStructure", "重新开启{0}：{1}立即重新检查（原值原样保留）"),
        ("useref.offRef", "{0}原值保留；{1}变为“未采用”（不是通过）；相关记录按条件重新判断（不自动重新链接）"),
        ("useref.offStructure", "{0}原值保留；{1}变为“关闭”；相关记录按条件重新判断（不自动重新链接）"),
        ("ev.na", "不适用／未采用"),
        ("ev.unk", "未输入"),
        ("ev.noGeo", "无有效几何"),
        ("ev.notSaved", "（旧记录未保存）"),
        ("ev.raw", "「{0}」（无效原文）"),
        ("ev.yes", "是"),
        ("ev.no", "否"),
        ("evmat.other", "其他"),
        ("ev.group", "{0}：{1}"),
        ("ev.change", "{0} {1} → {2}"),
        ("ev.changes", "记录时 → 当前：{0}"),
        ("ev.detail", "{0}：{1}"),
        ("ev.geoChanged", "{0}已变化（技术详情：签名 {1} → {2}）"),
        ("ev.missing", "历史条件不完整：记录没有保存 {0}（不按当前值倒填；适用性待确认）"),
        ("ev.missingAlso", "另：记录缺少 {0}"),
        ("ev.unreadable", "记录没有可读的条件快照"),
        ("ev.hashMismatch", "记录快照校验不符"),
        ("ev.format", "记录格式 {0} 无法识别"),
        ("ev.labelWhy", "{0}（{1}）"),
        ("ev.noSnapshot", "（没有可读的条件快照）"),
        ("ev.condText", "{0} 项 · {1}"),
        ("ev.ckRule", "（检查口径版本 {0}；当时结论保留原文，当前结论以本次检查为准）"),
        ("ev.ckRuleMissing", "未记录"),
        ("evsub.d", "绳直径"),
        ("evsub.eD", "绳直径误差"),
        ("evsub.ox", "轴线偏移 x"),
        ("evsub.oy", "轴线偏移 y"),
        ("evsub.cap", "端头"),
        ("evsub.cD", "端头直径"),
        ("evsub.cL", "端头长度"),
        ("evsub.eC", "端头直径误差"),
        ("evsub.eL", "端头长度误差"),
        ("evsub.H1", "本体安装孔 H1"),
        ("evsub.hd", "安装孔径"),
        ("evsub.e", "孔心到主体上缘"),
        ("evsub.dx", "孔心横向偏移"),
        ("evsub.asset", "资产孔"),
        ("evsub.pt", "图案来源"),
        ("evsub.res", "SVG 资源（内容身份）"),
        ("evsub.role", "图案方式"),
        ("evsub.tx", "文字"),
        ("evsub.s", "文字原文"),
        ("evsub.f", "字体"),
        ("evsub.snap", "字形快照"),
        ("evsub.trole", "文字方式"),
        ("evsub.on", "开启"),
        ("evsub.off", "关闭"),
        ("evsub.none", "无"),
        ("evsub.count", "{0} 个"),
        ("evsub.quote", "“{0}”"),
        ("evsub.capUnk", "有端头但尺寸未知"),
        ("evsub.capNone", "无端头"),
        ("evsub.item", "{0} {1}"),
        ("evsub.diff", "{0} {1} → {2}"),
        ("evbr.item", "{0}（{1}）({2}, {3})→({4}, {5}) 宽 {6}"),
        ("evbr.span", "({0}, {1})→({2}, {3}) 宽 {4}"),
        ("evbr.added", "新增 {0} {1}"),
        ("evbr.removed", "删除 {0}"),
        ("evbr.changed", "{0} {1} → {2}"),
        ("rec.ck.unverified", "无软件检查记录"),
        ("rec.ck.record", "软件检查记录适用于当前条件"),
        ("rec.ck.stale", "软件检查记录已失效"),
        ("rec.ck.incomplete", "软件检查记录条件不完整／待确认"),
        ("rec.ck.na", "不适用"),
        ("rec.pr.unverified", "无实际打印记录"),
        ("rec.pr.record", "实际打印记录适用于当前几何与打印条件"),
        ("rec.pr.stale", "实际打印记录不适用于当前条件"),
        ("rec.pr.incomplete", "实际打印记录条件不完整／待确认"),
        ("rec.pr.na", "不适用"),
        ("rec.as.unverified", "无穿绳／装配记录"),
        ("rec.as.record", "穿绳／装配记录适用于当前条件"),
        ("rec.as.stale", "穿绳／装配记录已失效／不适用于当前条件"),
        ("rec.as.incomplete", "穿绳／装配记录历史条件不完整／待确认"),
        ("rec.as.na", "不适用"),
        ("rec.ev.unverified", "待实物验证（无悬挂使用记录）"),
        ("rec.ev.record", "已链接悬挂使用记录（适用于当前条件）"),
        ("rec.ev.stale", "悬挂使用记录已失效／不适用于当前条件"),
        ("rec.ev.incomplete", "历史条件不完整／当前适用性待确认"),
        ("rec.ev.na", "不适用"),
        ("ck.noGeo", "无有效几何"),
        ("id.why.missing", "生成规则缺失（保存的实例没有记录生成规则）"),
        ("id.why.unknownRule", "生成规则无法识别（记录的规则 {0} 不在当前规则表中）"),
        ("id.why.savedMissing", "保存的几何身份缺失或格式错（不以当前规则重算的签名补上）"),
        ("id.why.mismatch", "签名不匹配（按记录的生成规则重建的几何与保存的几何身份不同）"),
        ("id.why.invalid", "当前检查下结构无效"),
        ("id.why.resource", "必需资源缺失：{0}（不能重建、不补造签名）"),
        ("id.why.pending", "旧几何已按记录的生成规则 {0} 重建并核对签名；当前规则 {1} 生成结果不同，需确认迁移"),
        ("id.preview", "视口显示的是当前规则预览；确认迁移前不得按这份新几何输出"),
        ("id.histBad", "旧规则与签名已核对，但历史网格不合法；保留诊断，不能输出"),
        ("Fix.seek", "{0}改为 {1}"),
        ("Fix.floor", "凹刻深度改为 {0}（剩余底厚 1.2）"),
        ("Fix.bodyW", "主体短边改为 {0}（＝长边）"),
        ("Fix.bodyR", "圆角半径改为 {0}"),
        ("Fix.holeOut", "孔心到主体上缘改为 {0}"),
        ("Fix.bridgeW", "连接桥 {0} 桥宽改为 {1}"),
        ("Fix.bridge", "添加候选连接桥 {0}：({1}, {2}) → ({3}, {4})，宽 1.6（只是建议：采用后可撤销，仍按实际颈宽复核）"),
        ("Fix.textEngrave", "文字方式改为凹刻（有底片连接，不贯穿）"),
        ("Fix.textEngrave.2", "文字方式改为凹刻"),
        ("Fix.patternEngrave", "图案方式改为凹刻"),
        ("Fix.toOpen", "结构改为镂空连片"),
        ("Fix.toStar", "图案改为五角星（凹刻）"),
        ("Fix.suggest", "按测量建议孔径（先预览孔径、孔边与薄区影响）"),
        ("Fix.unuse", "明确不采用绳参考（原值保留；不是通过）"),
        ("Fix.font", "字体改为另一款内置字体（先核对是否有此字）"),
        ("fix.verified", "已按完整组合复核"),
        ("fix.rest", "已消除此项；仍有 {0} 项需另处理"),
        ("fix.newNotes", "；新增提示：{0}"),
        ("sug.none", "没有可用的绳与端头实测（未采用、来源未知或尺寸不全）：不生成建议"),
        ("sug.noHole", "本体安装孔已关闭：不生成孔径建议"),
        ("sug.d", "安装孔径 {0} → {1}（＝最大外径＋声明误差＋2×候选单边间隙 0.2，向上取到 0.1）"),
        ("sug.same", "安装孔径已与建议一致：无需改动"),
        ("sug.edge", "孔边保留材料 {0} → {1}（候选 ≥ 1.2）"),
        ("sug.todo", "应用后仍需处理：{0}"),
        ("sug.ok", "应用后几何与穿绳检查可通过（仍需实物验证）"),
        ("sug.title", "按测量建议孔径"),
    ];

    /// <summary>
    /// Static fields are initialised in textual order and this one comes before the later tables.
    /// The Lazy defers BuildPhrases until Phrases is first read, by which time every table exists,
    /// and then builds the map once.
    /// </summary>
    static readonly Lazy<Dictionary<string, string>> LazyPhrases = new(BuildPhrases);

    /// <summary>
    /// Issue texts keyed by diagnostic code. Their headings feed the derived "head." entries.
    /// </summary>
    static readonly (string Key, string Text)[] IssuePhrases =
    [
        ("C-HPD-TPL-UNKNOWN", "不是 F26 节日与个性挂件参数"),
        ("C-HPD-GEO-RULE", "生成规则 {0} 无法识别：不按当前规则替身生成"),
        ("C-HPD-RANGE", "{0}：{1}"),
        ("C-HPD-BRIDGE-LIST", "连接桥列表无效（{0}）：不能生成（原文保留）"),
        ("C-HPD-BODY-W", "主体短边 {0} 大于长边 {1}：长边是权威尺寸，请把短边改为不大于长边（不自动交换）"),
        ("C-HPD-BODY-R", "圆角半径 {0} 大于短边一半 {1}：轮廓不成立（不自动改小）"),
        ("C-HPD-RING-W", "外环宽 {0} 不小于主体短边一半 {1}：外环内没有镂空空间"),
        ("C-HPD-SNOW-SOLID", "冬季六辐／窗花是镂空连片的参数化图案：实心底片不开放此组合（请换结构或图案）"),
        ("C-HPD-ROLE-BAD", "图案方式“实体”：实心底片本身就是全厚材料：“实体”方式不改变几何，请选凹刻、凸起或贯穿"),
        ("C-HPD-ROLE-BAD.2", "文字方式“实体”：实心底片本身就是全厚材料：“实体”方式不改变几何，请选凹刻、凸起或贯穿"),
        ("C-HPD-SNOW-RC", "中心圆半径 {0} 不小于外环内半径 {1}：没有镂空"),
        ("C-HPD-SNOW-OV", "辐条伸入中心圆 {0} 大于中心圆半径"),
        ("C-HPD-SVG-NONE", "已选“本地 SVG”但还没有导入资源：请从资源入口选择一个 SVG 文件"),
        ("C-HPD-SVG-MISSING", "SVG 资源 {0} 在工程中缺失：不能生成、不能输出（不拿旧模型贴新名字）；重新导入同一文件（内容相同即恢复同一身份）或换图案"),
        ("C-HPD-SVG-PARSER", "SVG 解析模块不可用"),
        ("C-HPD-SVG-EMPTY", "SVG 中没有可用的闭合填充轮廓：不能形成材料（不支持项见上）"),
        ("C-HPD-SVG-HOLE-SHAPE", "SVG {0} 标为安装孔但不是圆（或经非等比变换）：首版安装孔只支持圆"),
        ("C-HPD-GLYPH", "文字 {0}：字体缺字——不能生成该文字（不换字体、不画方框、不用屏幕文字代替）"),
        ("C-HPD-GLYPH.2", "文字 {0}：快照缺少重排依据（字体不可用，字形快照没有保存{1}的墨迹度量；不按任何固定比例估算字高）——不能生成该文字（不换字体、不画方框、不用屏幕文字代替）"),
        ("C-HPD-GLYPH.3", "文字 {0}：字体不可用且已保存的字形未覆盖——不能生成该文字（不换字体、不画方框、不用屏幕文字代替）"),
        ("C-HPD-GLYPH.4", "文字：{0}——不能生成该文字（不换字体、不画方框、不用屏幕文字代替）"),
        ("C-HPD-BRIDGE-ZERO", "连接桥 {0} 起点与终点重合：没有长度"),
        ("C-HPD-EMPTY", "没有材料：当前组合切除了全部材料"),
        ("C-HPD-ISLAND", "孤岛：{0} 附近有一块独立材料（{1} mm²，位置约 ({2}, {3})）——最终实体里它与主体不相连（各层之间也没有正面积界面）；一体挂件不能有悬浮孤岛；不删除、不填实，请加连接桥或换内容方式"),
        ("C-HPD-HOLE-OUT", "安装孔 {0} 的孔心不在材料内（位置 ({1}, {2})）：不是本体上的封闭孔"),
        ("C-HPD-HOLE-OPEN", "安装孔 {0} 与{1}相交（保留材料 {2}）：孔与外部或空区连通，不是独立封闭通孔"),
        ("C-HPD-HOLE-OPEN.2", "安装孔 {0} 与{1}相切（保留材料 0）：零厚度，不是独立封闭通孔"),
        ("C-HPD-HOLE-EDGE", "安装孔 {0} 孔缘到{1}只剩 {2}，低于本轮候选孔边保留材料 1.2（不是材料或载荷认证）"),
        ("C-HPD-BRIDGE-LOOSE", "{0} 起点没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-BRIDGE-LOOSE.2", "{0} 终点没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-BRIDGE-LOOSE.3", "{0} 两端没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-SPOKE-LOOSE", "{0} 起点没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-SPOKE-LOOSE.2", "{0} 终点没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-SPOKE-LOOSE.3", "{0} 两端没有与其它材料形成正面积搭接（未搭上，或只在一点／一条线上接触）：不是有效连接"),
        ("C-HPD-NECK-THIN", "{0} 有效连接颈宽 {1}（桥宽 {2}，起点搭接 {3}、终点搭接 {4}）低于本轮候选 1.2"),
        ("C-HPD-SPOKE-THIN", "{0} 有效连接颈宽 {1}（桥宽 {2}，起点搭接 {3}、终点搭接 {4}）低于本轮候选 1.2"),
        ("C-HPD-ENGRAVE-DEEP", "凹刻深度 {0} 达到或超过底片厚度 {1}：按凹刻合同不成立（不自动改成贯穿；需要贯穿请明确把方式改为“贯穿”）"),
        ("C-HPD-FLOOR-THIN", "凹刻后剩余底厚 {0}（＝底片 {1} − 凹刻 {2}）低于本轮候选 1.2"),
        ("C-HPD-EMBOSS-FLOAT", "凸起 {0} 没有坐在材料上（支承面积 0）：悬空凸起不能打印成一体"),
        ("C-HPD-CONTENT-HOLE", "图案或文字（{0}）与安装孔重叠 {1} mm²：内容须避开安装孔"),
        ("C-HPD-CONTENT-HOLE.2", "图案或文字与安装孔重叠 {0} mm²：内容须避开安装孔"),
        ("C-HPD-MESH-OPEN", "挂件网格不闭合（{0} 条未成对边）"),
        ("C-HPD-SOLID-MISMATCH", "最终网格连通分量 {0} 与分层连接判定 {1} 不一致：内部判定冲突，不放行（请报告此组合）"),
        ("C-HPD-MESH-INVALID", "挂件网格自检不通过：{0}"),
        ("C-HPD-ROPE-MISS", "{0}：{1}（未通过选定安装孔；这是目标孔条件，不是材料碰撞读数）"),
        ("C-HPD-ROPE-FIT", "{0}：与{1}确定干涉（{2}）——已采用参考下的必要通过关系不成立"),
        ("C-HPD-PATH-HIT", "{0}：{1}——正确路径上有确定干涉（不能用最后位置看起来已穿过放行）"),
        ("N-HPD-SVG", "SVG {0}"),
        ("N-HPD-SVG.2", "SVG {0}（未计入材料）"),
        ("N-HPD-ENGRAVE-VOID", "凹刻内容有 {0} mm² 落在空区或材料外：这部分没有可刻的材料（不改几何）"),
        ("N-HPD-EMBOSS-OVER", "凸起 {0} 有 {1} mm² 伸出底片边缘或悬在空区（悬垂由切片确认）"),
        ("N-HPD-CUT-VOID", "贯穿内容有 {0} mm² 落在空区或材料外：这部分没有可切的材料（不改几何；镂空连片里请把文字或图案改为“实体”并与外环或桥连接）"),
        ("N-HPD-CONTENT-NEAR-HOLE", "凹凸内容离安装孔缘只有 {0}（孔边保留材料内有凹刻或凸起）"),
        ("N-HPD-NO-HOLE", "没有安装孔：不能穿绳（本体安装孔已关闭，SVG 中也没有标为安装孔的圆）"),
        ("N-HPD-ROPE-TOUCH", "{0}：与{1}名义接触（净距 0；不等于能顺畅穿入）"),
        ("N-HPD-ROPE-REF", "穿绳目标孔 {0} 在当前几何中不存在：引用保留并标失效（不按同名、最近或第一个孔改绑）——请重新选择目标孔"),
        ("N-HPD-PATH-TOUCH", "{0}：{1}（名义接触不等于能顺畅穿入）"),
        ("N-HPD-DORMANT", "休眠字段有待处理输入（不影响本次生成与检查；重新启用时需要修正）：{0}"),
        ("N-HPD-FIXTURE", "人工测试夹具：{0}——只用于测试，不是预设，也不是用户功能"),
        ("N-HPD-SVG-UNIT-FIT", "SVG 没有可确定的物理单位（px、无单位或百分比）：已按“图案尺寸”{0} mm 归一化长边，不按像素／DPI 换算"),
        ("N-HPD-TXT-BOX", "文字实际轮廓宽 {0} 超出排版框宽 {1}（只作对照；没有自动缩小字高）"),
        ("N-HPD-GLYPH-UNION", "字形内有重叠的笔画轮廓：按并集合并（{0}）"),
        ("N-HPD-FONT-SAVED", "当前环境没有找到字体 {0}：按随工程保存的字形快照重建（轮廓、尺寸与身份不变；新增字符不能生成）"),
        ("N-HPD-DEF90", "完整挂件包络 {0} mm 超过默认推荐 90：合法自定义照常完成、保存与普通导出；不截断、不缩放；当前设备资格按本次输出姿态另判"),
        ("N-HPD-ROPE-OFF", "绳与端头参考未采用：穿绳适配与过程“未采用（未核对）”（不是通过）"),
        ("N-HPD-ROPE-TGT-UNK", "{0}：{1}"),
        ("N-HPD-ROPE-UNK", "{0}：{1}"),
        ("N-HPD-PATH-UNK", "{0}：{1}（未确认：不阻止完成，也不保证能穿过）"),
        ("N-HPD-REAL-UNVERIFIED", "实物待验证：打印、穿绳、绳结保持与悬挂使用不在软件检查范围（没有实物记录不阻止合法完成、保存与普通输出）"),
    ];

    /// <summary>
    /// Names of boundaries, layers, objects and fit readings used in geometry messages.
    /// </summary>
    static readonly (string Key, string Text)[] GeometryPhrases =
    [
        ("bnd.outer", "主体外边"),
        ("bnd.inner", "内侧镂空边界"),
        ("bnd.hole", "另一个安装孔"),
        ("bnd.cut", "贯穿空区边界"),
        ("bnd.bridge", "连接桥外边"),
        ("bnd.content", "图案或文字的外边"),
        ("bnd.engrave", "凹刻区边缘"),
        ("bnd.emboss", "凸起边缘"),
        ("bnd.wall", "孔壁（{0}）"),
        ("bnd.none", "无材料"),
        ("layer.base", "底层"),
        ("layer.top", "凹刻后的正面层"),
        ("layer.emboss", "凸起层"),
        ("obj.center", "中心圆"),
        ("obj.spoke", "辐条 {0}（{1}°）"),
        ("obj.svg", "SVG 对象「{0}」"),
        ("obj.glyph", "“{0}”"),
        ("obj.ring", "外环"),
        ("obj.body", "主体"),
        ("obj.island", "{0} 的内岛"),
        ("obj.bridge", "连接桥 {0}"),
        ("obj.emboss", "凸起"),
        ("obj.material", "材料"),
        ("obj.hole", "安装孔 {0}"),
        ("obj.cake", "蛋糕"),
        ("obj.heart", "爱心"),
        ("obj.star", "五角星"),
        ("obj.embossOf", "凸起 {0}"),
        ("cp.name", "“{0}”（{1}）"),
        ("cp.space", "空格"),
        ("glyph.pending", "字形尚未取得（字体与字形快照都不可用）"),
        ("ref.cjk", "汉字参考“国”"),
        ("ref.lat", "拉丁参考“H”"),
        ("fixture.noBody", "去掉主体底片／外环，只用图案（SVG 实体）与桥形成材料（核对填充规则、孔内岛与桥连接的纯几何夹具）"),
        ("fixture.prims", "额外加入 {0} 个同厚矩形作为同一打印本体的并集"),
        ("mesh.open", "未成对边 {0} 条"),
        ("mesh.dup", "重复有向边 {0} 条（重复面或零厚度接触）"),
        ("mesh.volume", "体积不为正"),
        ("mesh.degenerate", "退化三角形 {0} 个"),
        ("tag.item", "{0}：{1}"),
        ("tag.default", "需要处理的问题"),
        ("tag.holeEdge", "孔边材料不足"),
        ("tag.holeOpen", "孔与外部或空区连通"),
        ("tag.holeOut", "孔心不在材料上"),
        ("tag.loose", "未连接"),
        ("tag.neckThin", "连接颈过窄"),
        ("tag.island", "孤岛（与主体不相连）"),
        ("tag.embossFloat", "悬空凸起"),
        ("tag.embossOver", "凸起伸出底片"),
        ("tag.contentHole", "内容压到安装孔"),
        ("tag.ropeFit", "与材料干涉"),
        ("tag.ropeMiss", "未通过选定安装孔"),
        ("fit.rope", "绳 ⌀{0}"),
        ("fit.ropeBare", "绳"),
        ("fit.ropeQ", "绳 ⌀?"),
        ("fit.cap", "端头 ⌀{0}"),
        ("fit.capQ", "端头 ⌀?"),
        ("fit.capBare", "端头"),
        ("fit.target", "目标孔 {0}"),
        ("fit.material", "实际材料"),
        ("fit.mode", "穿法“{0}”"),
        ("fit.which", "{0}·{1}"),
        ("fit.diam", "直径 {0}"),
        ("fit.diamE", "直径 {0}±{1}"),
        ("fit.band", "[{0}, {1}]"),
        ("fit.tgt.ok", "{0} ↔ 孔 ⌀{1}：目标孔包含余量 {2}"),
        ("fit.tgt.hit", "{0} ↔ 孔 ⌀{1}：目标孔包含余量 {2}——截面伸出选定孔：路径不满足目标孔条件"),
        ("fit.tgt.unk", "{0} ↔ 孔 ⌀{1}：目标孔包含余量 {2}，横跨 0：是否在孔内未确认"),
        ("fit.tgtOff.ok", "{0} ↔ 孔 ⌀{1}，轴线偏移 {2}：目标孔包含余量 {3}"),
        ("fit.tgtOff.hit", "{0} ↔ 孔 ⌀{1}，轴线偏移 {2}：目标孔包含余量 {3}——截面伸出选定孔：路径不满足目标孔条件"),
        ("fit.tgtOff.unk", "{0} ↔ 孔 ⌀{1}，轴线偏移 {2}：目标孔包含余量 {3}，横跨 0：是否在孔内未确认"),
        ("fit.mat", "{0}：轴线处到{1}的真实材料净距 {2}"),
        ("fit.mat.in", "{0}：轴线处到{1}（轴线落在材料里）的真实材料净距 {2}"),
        ("fit.mat.layers", "{0}：轴线处到{1}的真实材料净距 {2}（取 {3} 层中最近的一层：{4}）"),
        ("fit.mat.inLayers", "{0}：轴线处到{1}（轴线落在材料里）的真实材料净距 {2}（取 {3} 层中最近的一层：{4}）"),
        ("fit.srcUnk", "绳参考来源未知：未确认（旧值休眠，不当已知）"),
        ("fit.sizeUnk", "尺寸未知或未输入：未确认（不按其它直径代替）"),
        ("fit.capUnk", "有端头但尺寸未知：未确认（不按裸绳直径代替）"),
    ];

    /// <summary>
    /// Texts for the stepwise threading path and its readings.
    /// </summary>
    static readonly (string Key, string Text)[] PathPhrases =
    [
        ("seq.prep", "准备：绳头在孔口平面上方，沿目标孔轴线方向对准（预期路径）"),
        ("seq.in", "穿入（−z）：前端（端头在前，如有）沿目标孔轴线直线移动（预期穿过选定安装孔）"),
        ("seq.use", "穿过后（静止）：观察行程终点（预期绳留在选定孔中）；没有实际止挡，不代表承力到位"),
        ("seq.out", "退出（+z）：沿原路反向退出"),
        ("seq.end", "完成"),
        ("proc.in", "穿入"),
        ("proc.use", "穿过后静止"),
        ("proc.out", "退出"),
        ("proc.prep", "准备"),
        ("proc.end", "完成"),
        ("act.prep", "准备"),
        ("act.in", "穿入"),
        ("act.use", "穿过后"),
        ("act.out", "退出"),
        ("act.end", "完成"),
        ("body.cap", "端头 ⌀{0}×{1}"),
        ("body.rope", "绳 ⌀{0}"),
        ("why.mayHit", "可能干涉（{0}）"),
        ("why.mayTouch", "可能接触（{0}）"),
        ("why.dE", "直径误差 ±{0}"),
        ("why.lE", "端头长度误差 ±{0}"),
        ("joint.hit", "端头与绳首尾相接、共用同一端头长度 {0}：每个允许长度下至少一处干涉，落在哪一个物体上随长度变化"),
        ("joint.hitE", "端头与绳首尾相接、共用同一端头长度 {0}±{1}：每个允许长度下至少一处干涉，落在哪一个物体上随长度变化"),
        ("joint.touch", "端头与绳首尾相接、共用同一端头长度 {0}：每个允许长度下至少一处名义接触，落在哪一个物体上随长度变化"),
        ("joint.touchE", "端头与绳首尾相接、共用同一端头长度 {0}±{1}：每个允许长度下至少一处名义接触，落在哪一个物体上随长度变化"),
        ("who.or", "{0} 或 {1}"),
        ("inH.miss", "未经过选定孔：截面伸出目标孔，目标孔条件未满足"),
        ("inH.unk", "是否在选定孔内未确认"),
        ("inH.in", "绳在选定孔内"),
        ("lbl.useHit", "静止状态仍干涉（{0} 与实际材料：静态穿透不降为接触；{1}）"),
        ("lbl.useHitJ", "静止状态仍干涉（{0} 与实际材料：静态穿透不降为接触；{1}；{2}）"),
        ("lbl.useUnk", "静止状态未确认（{0}；{1}）"),
        ("lbl.useTouch", "静止状态名义接触（{0}；名义接触不等于顺畅穿入或承力）"),
        ("lbl.useTouchJ", "静止状态名义接触（{0}；{1}；名义接触不等于顺畅穿入或承力）"),
        ("lbl.useClear", "静止状态当前无材料接触（{0}；此处为观察行程终点，不代表实际止挡）"),
        ("lbl.unkItem", "{0}{1}"),
        ("lbl.hit", "确定干涉：{0} 与实际材料，{1}"),
        ("lbl.joint", "（其中 {0} 由两者联合确定：{1}）"),
        ("lbl.jointAll", "（{0}）"),
        ("lbl.alsoTouch", "名义接触 {0}"),
        ("lbl.unk", "未确认 {0}（{1}）"),
        ("lbl.unkTail", "未确认尾段 {0}（{1}）"),
        ("lbl.unkPt", "{0} 为可能接触"),
        ("lbl.unkPtRest", "{0} 为可能接触，其余可能干涉"),
        ("lbl.unkHit", "可能干涉"),
        ("lbl.unkTouch", "可能接触"),
        ("lbl.touch", "名义接触：{0}"),
        ("lbl.clear", "全程分离（{0} 段按区间解析，不是采样）"),
        ("lbl.phys", "（物理关系：{0}；本步观察 s∈[{1}, {2}]，{3} 是观察行程端点，不是开始或结束接触的物理边界）"),
        ("rel.hit", "干涉 {0}"),
        ("rel.touch", "名义接触 {0}"),
        ("rel.unk", "未确认 {0}"),
        ("note.off", "绳与端头参考未采用：穿入／退出过程未核对（不是通过）"),
        ("note.noHole", "目标孔 {0} 不存在：过程未确认"),
        ("note.src", "绳参考来源未知或直径未输入：过程未确认"),
        ("note.cap", "端头尺寸未知：过程未确认（不按裸绳直径代替）"),
        ("note.mode", "穿法“{0}”未建模：过程未确认（不退回裸单股直线模型判通过）"),
        ("pv.none", "结构无效：过程未核对"),
        ("pv.miss", "未通过选定安装孔 {0}（截面伸出目标孔：路径不满足目标孔条件；下面是实际材料碰撞，两者分开）"),
        ("pv.tgtUnk", "是否在目标孔内未确认"),
        ("pv.step", "{0} {1}"),
        ("pv.axis", "（{0} 沿轴线 ({1}, {2}) 直线移动；直线模型只代表单股直线穿入）"),
        ("pv.axisOff", "（{0} 沿轴线 ({1}, {2}) 直线移动，相对 {3} 偏移 {4}；直线模型只代表单股直线穿入）"),
        ("pw.hit", "干涉"),
        ("pw.unk", "未确认"),
        ("pw.touch", "名义接触"),
        ("pw.ok", "分离"),
        ("grp.hit", "干涉"),
        ("grp.miss", "未通过目标孔"),
        ("grp.clear", "分离"),
        ("grp.unk", "未确认"),
        ("grp.touch", "名义接触"),
        ("grp.off", "未采用"),
        ("path.now.hit", "当前干涉"),
        ("path.now.unk", "当前未确认"),
        ("path.now.touch", "当前名义接触"),
        ("path.now.clear", "当前无干涉"),
        ("path.now.none", "静止"),
        ("path.now.off", "未采用（未核对）"),
        ("path.pose", "{0} · 前端 s＝{1} · {2}"),
        ("path.poseMiss", "{0} · 前端 s＝{1} · {2} · 未经过目标孔"),
        ("path.poseIdle", "{0} · {1}"),
    ];

    /// <summary>
    /// Status and summary words for the check layers and evidence records.
    /// </summary>
    static readonly (string Key, string Text)[] StatusPhrases =
    [
        ("state.ok", "成立"),
        ("state.partial", "部分（有未确认或提示）"),
        ("state.bad", "不成立"),
        ("state.unknown", "未确认"),
        ("state.off", "未采用（未核对）"),
        ("state.na", "不适用"),
        ("state.unverified", "待实物验证"),
        ("state.record", "有记录"),
        ("state.out", "放不下"),
        ("status.lim", "{0}（{1}）"),
        ("status.item", "{0} {1}"),
        ("layer.geom", "参数、资源与基础几何"),
        ("layer.struct", "连通·孔边·连接颈·底厚"),
        ("layer.fit", "穿绳参考适配"),
        ("layer.path", "穿入／退出过程"),
        ("layer.mfg", "当前设备与输出姿态"),
        ("layer.real", "实物验证"),
        ("st.noSolid", "实体未生成"),
        ("st.geom.bad", "实体不成立"),
        ("st.geom.ok", "一个打印本体（{0}）：网格闭合、面合法、体积为正"),
        ("st.geom.svg", "SVG 可用轮廓 {0} 个（按图案尺寸归一化）"),
        ("st.geom.svgFile", "SVG 可用轮廓 {0} 个（按文件单位）"),
        ("st.geom.text", "文字 {0} 字由真实字形轮廓生成（{1}）"),
        ("st.geom.svgSkip", "{0} 个 SVG 不支持项未计入"),
        ("word.geomPartial", "部分（SVG 有未计入材料的不支持项）"),
        ("st.struct", "最终实体单一连通（{0} 个打印实体）"),
        ("st.structVia", "最终实体单一连通（{0} 个打印实体；底层剖面 {1} 个平面区域，由凸起层正面积界面连成一体）"),
        ("st.edge", "孔边保留材料 {0}（候选 ≥ 1.2）"),
        ("st.neck", "连接颈最小 {0}（候选 ≥ 1.2）"),
        ("st.floor", "凹刻剩余底厚 {0}（候选 ≥ 1.2）"),
        ("st.emboss", "凸起 {0}，完整最大厚度 {1}"),
        ("st.deco", "装饰细部不按承载阈值判定"),
        ("word.structPartial", "部分（{0}）"),
        ("st.fitOff", "绳与端头参考未采用：未核对（不是通过）"),
        ("st.fitRef", "目标孔引用失效：{0}"),
        ("st.fitUnk", "{0} 未确认"),
        ("st.fitTgt", "{0} 包含余量 {1}"),
        ("st.fitMat", "{0} 材料净距 {1}"),
        ("st.fitBand", "{0}（±{1}）"),
        ("st.fitMiss", "{0}（未通过选定安装孔）"),
        ("word.fitTouch", "名义接触（零间隙）"),
        ("word.touch", "名义接触"),
        ("lim.single", "只代表单股直线穿入"),
        ("st.mfgOk", "{0}：本次姿态「{1}」转 {2}° → {3} 可放（空间可放不代表细区、支撑与实物用途全部通过）"),
        ("st.mfgOut", "{0}：本次姿态「{1}」转 {2}° → {3}——放不下（只限制该设备切片／发送，不阻止保存与普通导出）"),
        ("st.realItem", "{0}：{1}"),
        ("st.realCk", "。软件检查记录（{0}）不属于实物验证"),
        ("realKind.pr", "实际打印"),
        ("realKind.as", "穿绳／装配"),
        ("realKind.ev", "悬挂使用"),
        ("word.realRec", "有记录：{0}"),
        ("word.realPending", "（{0}待验证）"),
        ("word.realStale", "{0}记录失效或待确认"),
        ("word.realStaleOnly", "{0}记录失效或待确认（当前无适用实物记录）"),
    ];

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    internal static string? StringProperty(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
