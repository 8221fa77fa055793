/*
 * Builds a canonical JSON array describing a split collar's assembly-condition parameters and
 * derives a short fingerprint from it. Of emits eleven rows in a fixed order: the structure key,
 * five numeric fields, three row lists from the resolver's lug, shaft and fastener tokens, then
 * target and install direction. Numeric fields come from the raw text when the key is present
 * there, otherwise from the resolved value. Either way they are rounded by R6 and printed by
 * JsNumber. Fingerprint hashes Prefix plus Canonical with SHA-256 and keeps the first 16 lowercase
 * hex characters, and record equality compares Canonical.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// E03 装配条件身份（spec §3.3.4）：影响装配关系（目标/规则/基准）的参数集合。
/// 独立标识 <c>$PC_SCH_ASSY_CONDITION</c>，任一成员变化 -> 对应图号标 Stale、
/// 不静默改引用。键范围严格遵循 §3.3.4（<c>structure_key / bore.nominalDiameter /
/// bore.diameterDelta / body.outerDiameter / body.width / split.freeGap /
/// lug.profileType / lug.width / shaft.jointKind / fastener.nominalDiameter /
/// target / installDirection</c>）——<b>正交于</b> <c>power</c>（将在 P03.8c 追加的 power
/// 角色也属「身份之外」，装配条件集合永远不得包含 <c>power</c>）。
/// 数值先写禁用值三态（缺失/非数/非有限），再统一稳定格式化后 <see cref="Fingerprint"/>
/// 首 16 位，保证同语义不会因 <c>140</c>/<c>140.0</c> 打印差异伪变化。
/// </summary>
public sealed record SplitCollarAssemblyCondition(string Canonical)
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped, so they appear
    /// literally in Canonical; switching encoders would change every existing fingerprint.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>指纹域隔离前缀（Canonical 只描述成员，身份保留在此字段里，跨条件不撞车）。</summary>
    public const string Prefix = "E03asm|";

    /// <summary>SHA-256（前缀 + Canonical）小写十六进制的前 16 位。</summary>
    public string Fingerprint =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Prefix + Canonical))).Substring(0, 16);

    /// <summary>由侧域解析值装配（<see cref="SplitCollarParameterResolver"/> 已重算前）。</summary>
    public static SplitCollarAssemblyCondition Of(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The position of each row is part of the identity, so reordering, adding or removing a
        // row changes every fingerprint.
        var rows = new[]
        {
            E03JsonStr(SplitCollarTemplateDefinition.StructureKey(SplitCollarParameterResolver.Structure(values))),
            NumField(values, raw, "bore.nominalDiameter"),
            NumField(values, raw, "bore.diameterDelta"),
            NumField(values, raw, "body.outerDiameter"),
            NumField(values, raw, "body.width"),
            NumField(values, raw, "split.freeGap"),
            E03JsonRows(SplitCollarParameterResolver.LugToken(values, raw)),
            E03JsonRows(SplitCollarParameterResolver.ShaftToken(values, raw)),
            E03JsonRows(SplitCollarParameterResolver.FastenerToken(values, raw)),
            E03JsonStr(SplitCollarParameterResolver.Target(values)),
            E03JsonStr(SplitCollarParameterResolver.InstallDirection(values)),
        };
        var json = "[" + string.Join(",", rows) + "]";
        return new SplitCollarAssemblyCondition(json);
    }

    private static string NumField(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw, string key)
    {
        // A raw entry wins over the resolved value for the same key. Text that does not parse to a
        // finite number becomes a string marker instead: blank text gives "#unk", and anything
        // else gives "#raw:" plus the text, so two different bad inputs still differ.
        if (raw is not null && raw.TryGetValue(key, out var text))
        {
            var parsed = SplitCollarParameterResolver.ParseNumber(text);
            if (!double.IsFinite(parsed))
            {
                return E03JsonVal(SplitCollarParameterResolver.IsBlank(text) ? "#unk" : "#raw:" + text);
            }

            // R6 returning null for a finite input is treated as impossible and throws rather than
            // emitting a value.
            return SplitCollarParameterResolver.JsNumber(
                SplitCollarParameterResolver.R6(parsed) ?? throw new InvalidOperationException());
        }

        // Without a raw entry the resolved value is used, and a non-finite one becomes JSON null,
        // which stays distinct from the raw string markers.
        var numeric = SplitCollarParameterResolver.N(values, key);
        if (!double.IsFinite(numeric))
        {
            return "null";
        }

        return SplitCollarParameterResolver.JsNumber(
            SplitCollarParameterResolver.R6(numeric) ?? throw new InvalidOperationException());
    }

    internal static string E03JsonRows(IReadOnlyList<(string key, object? value)> rows)
    {
        // Each row becomes a two-element array: a key ("width", 12.0) is printed as ["width",…],
        // with the value from JsNumber(12), and an empty list gives [].
        return "[" + string.Join(",", rows.Select(r => $"[{E03JsonStr(r.key)},{E03JsonVal(r.value)}]")) + "]";
    }

    private static string E03JsonStr(string? text) => JsonSerializer.Serialize(text, JsonOptions);

    private static string E03JsonVal(object? value)
    {
        // Only finite doubles are printed as numbers; NaN and infinities fall through to null
        // below.
        if (value is double d && double.IsFinite(d))
        {
            return SplitCollarParameterResolver.JsNumber(d);
        }

        if (value is string s)
        {
            return E03JsonStr(s);
        }

        // Any other non-null object is written as a JSON string of its ToString text, so an int 3
        // becomes "3", not the number 3.
        return value is null or double ? "null" : E03JsonStr(value.ToString() ?? "");
    }
}
