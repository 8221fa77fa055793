/*
 * Projects template parameter values for a fixed key list into tagged text tokens, pairs them with
 * a source identity, and at construction derives a canonical JSON text and its lowercase SHA-256
 * hex digest. Project builds an instance from parameters, ToDictionary flattens it into an
 * ordinally sorted dictionary of "fmt", "id." and "p." entries, and Read rebuilds an instance from
 * such a dictionary through the same constructor, so JSON and digest are recomputed rather than
 * stored. Number, Flag and Text decode stored tokens, and ChainInput uses them to fill a chain
 * input. FormatFrame and TryParseFrame convert a twelve-value local frame to and from
 * comma-separated text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// 剖分轴环整数/要点/紧固件模板源件商品条件的稳定投影。
///
/// 写入端只经 <see cref="Project"/> 由模板参数值投影；存取键使用显式清单。
/// 数值为 <see cref="double.ToString(string?, IFormatProvider?)"/> 的 "R"（往返精度，跨调用
/// 字节一致）加 "n:" 标记、布尔为 "b:true"/"b:false"、其余为 "t:" 标记文本；缺失以显式
/// 哨兵 "#missing" 记入规范 JSON。
/// 摘要 = 规范 JSON 的 SHA-256（小写十六进制）。
/// </summary>
public sealed class SplitCollarSourceCondition
{
    /// <summary>
    /// 规范 JSON 中条件缺失值的哨兵。
    /// </summary>
    public const string MissingToken = "#missing";

    /// <summary>
    /// "fmt" carries the storage format "1" that Read requires, and "id." and "p." separate
    /// identity entries from condition entries in ToDictionary.
    /// </summary>
    private const string FormatKey = "fmt";
    private const string IdPrefix = "id.";
    private const string ValuePrefix = "p.";
    /// <summary>
    /// Each tag is exactly two characters ending in ':', which Text relies on when it strips
    /// stored[2..].
    /// </summary>
    private const string NumberTag = "n:";
    private const string BoolTag = "b:";
    private const string TextTag = "t:";

    /// <summary>
    /// Maps a key from Keys to its tagged token; Project and Read both build it with an ordinal
    /// comparer and only admit keys from the list.
    /// </summary>
    private readonly Dictionary<string, string> _values;

    /// <summary>
    /// 整数/要点/紧固件模板源件的显式键清单。
    /// </summary>
    public static IReadOnlyList<string> Keys =>
        ["structure", "body.outerDiameter", "body.width",
         "lug.seatHalfSpan", "fastener.radialOffset", "fastener.shankDiameter",
         "fastener.underHeadLength", "fastener.headDiameter", "fastener.headHeight",
         "fastener.nutAcrossFlats", "fastener.nutThickness",
         "shaft.enabled", "shaft.inProduct", "shaft.diameter", "shaft.length", "shaft.startZ"];

    /// <summary>
    /// Canonical JSON and digest are computed once here, so they stay fixed for the instance; the
    /// hex is lowercased because Convert.ToHexString yields uppercase, and 32 hash bytes give 64
    /// characters.
    /// </summary>
    private SplitCollarSourceCondition(Dictionary<string, string> values,
        SplitCollarSourceIdentity identity)
    {
        _values = values;
        Identity = identity;
        CanonicalJson = BuildCanonicalJson(values, identity);
        Digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson))).ToLowerInvariant();
    }

    /// <summary>
    /// 源件身段（策略、来源、版本、角色、签名、几何规则、模板、局部坐标系），
    /// 与条件一同进入规范 JSON 与摘要。
    /// </summary>
    public SplitCollarSourceIdentity Identity { get; }

    /// <summary>已投影条件值（只读）。</summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>规范 JSON（身段键按序数排序），摘要的明文口径。</summary>
    public string CanonicalJson { get; }

    /// <summary>条件摘要（32 字节 SHA-256 的小写十六进制，64 字符）。</summary>
    public string Digest { get; }

    /// <summary>
    /// 清单内未投影的键。
    /// </summary>
    public IReadOnlyList<string> MissingKeys =>
        [.. Keys.Where(k => !_values.ContainsKey(k))];

    /// <summary>
    /// 由模板参数值投影源件商品条件：只收清单内且非 null 的参数；数值与整数取 "R"
    /// 往返文本，布尔取 true/false，其余取不变文化文本；缺失的键不登记。
    /// </summary>
    public static SplitCollarSourceCondition Project(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        SplitCollarSourceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(identity);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Iterating Keys rather than parameters ignores parameters outside the list and fixes
        // insertion order to the list order.
        foreach (var key in Keys)
        {
            // Absent and null parameters are skipped alike; they later appear in MissingKeys and
            // as "#missing" in the canonical JSON.
            if (!parameters.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }
            // Integers are widened to double, so an integer 12 and a number 12.0 both store "n:12"
            // and produce the same digest; a number 2.5 stores "n:2.5", and true stores "b:true".
            values[key] = value switch
            {
                TemplateNumberValue number =>
                    NumberTag + number.Value.ToString("R", CultureInfo.InvariantCulture),
                TemplateIntegerValue integer =>
                    NumberTag + ((double)integer.Value).ToString("R", CultureInfo.InvariantCulture),
                TemplateBooleanValue flag => BoolTag + (flag.Value ? "true" : "false"),
                _ => TextTag + value.ToInvariantString(),
            };
        }
        return new SplitCollarSourceCondition(values, identity);
    }

    /// <summary>投影内是否登记该键。</summary>
    public bool Has(string key) => _values.ContainsKey(key);

    /// <summary>键的已存原文（含标记）；键不在投影内时返回 null。</summary>
    public string? Token(string key)
        => _values.TryGetValue(key, out var stored) ? stored : null;

    /// <summary>
    /// "n:" 数值键的已存数值；键不在投影内、标记不对或解析失败时返回 NaN。
    /// </summary>
    public double Number(string key)
    {
        // The tag must be "n:", so a "t:" token whose text looks numeric still yields NaN.
        if (!_values.TryGetValue(key, out var stored) || !stored.StartsWith(NumberTag, StringComparison.Ordinal))
        {
            return double.NaN;
        }
        // Parses the text after the tag; unparsable text and infinities both collapse to NaN, so
        // callers test with double.IsNaN.
        return double.TryParse(stored.AsSpan(NumberTag.Length), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : double.NaN;
    }

    /// <summary>
    /// "b:" 布尔键的已存布尔；键不在投影内或标记不对时返回 null。
    /// </summary>
    public bool? Flag(string key)
        => _values.TryGetValue(key, out var stored)
            ? stored switch { "b:true" => true, "b:false" => false, _ => null }
            : null;

    /// <summary>
    /// 键的已存文本（去掉两字符标记；无标记者原样返回）；键不在投影内时返回 null。
    /// </summary>
    public string? Text(string key)
        => _values.TryGetValue(key, out var stored)
            ? (stored.Length >= 2 && stored[1] == ':' ? stored[2..] : stored)
            : null;

    /// <summary>
    /// 字典投影：<c>fmt="1"</c> + 非空身段字段（"id." 前缀）+ 已投影条件（"p." 前缀）。
    /// </summary>
    public IReadOnlyDictionary<string, string> ToDictionary()
    {
        // The sorted ordinal dictionary makes enumeration order independent of insertion order,
        // and "fmt" is always present.
        var dictionary = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            [FormatKey] = 1.ToString(CultureInfo.InvariantCulture),
        };
        // Null identity fields are omitted rather than stored, and Read maps an absent "id." key
        // back to null; the constant sizePolicy and srcFmt entries are always written.
        foreach (var pair in IdentityPairs(Identity))
        {
            if (pair.Value is not null)
            {
                dictionary[IdPrefix + pair.Key] = pair.Value;
            }
        }
        foreach (var pair in _values)
        {
            dictionary[ValuePrefix + pair.Key] = pair.Value;
        }
        return dictionary;
    }

    /// <summary>
    /// 从已存字典读回条件（身段随 "id." 往返；ToDictionary → Read 摘要一致）。
    /// missing = 字典为空；unreadable = 格式不符或内容无效。
    /// </summary>
    public static SplitCollarSourceConditionStatus Read(
        IReadOnlyDictionary<string, string> stored,
        out SplitCollarSourceCondition? condition)
    {
        // Cleared first so every non-Ok return leaves condition null.
        condition = null;
        if (stored is null || stored.Count == 0)
        {
            return SplitCollarSourceConditionStatus.Missing;
        }
        // The format entry must equal "1" exactly; any other value or its absence makes the whole
        // dictionary unreadable.
        if (!stored.TryGetValue(FormatKey, out var format)
            || format != 1.ToString(CultureInfo.InvariantCulture))
        {
            return SplitCollarSourceConditionStatus.Unreadable;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in stored)
        {
            // Identity entries are skipped here and read by the local functions below; entries
            // such as "id.sizePolicy" and "id.srcFmt" are not read at all.
            if (pair.Key == FormatKey || pair.Key.StartsWith(IdPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            // Any key that is neither "fmt" nor prefixed with "id." or "p." rejects the whole
            // dictionary.
            if (!pair.Key.StartsWith(ValuePrefix, StringComparison.Ordinal))
            {
                return SplitCollarSourceConditionStatus.Unreadable;
            }
            var name = pair.Key[ValuePrefix.Length..];
            // Only the key name is checked against the list; token tags are not validated, so a
            // malformed token surfaces later as NaN or null from the accessors.
            if (!Keys.Contains(name, StringComparer.Ordinal) || pair.Value is null)
            {
                return SplitCollarSourceConditionStatus.Unreadable;
            }
            values[name] = pair.Value;
        }
        // Role is the only identity field that must be present and non-empty; every other field
        // may come back null.
        var role = StoredIdentity("role");
        if (role is null || role.Length == 0)
        {
            return SplitCollarSourceConditionStatus.Unreadable;
        }
        var identity = new SplitCollarSourceIdentity(
            StoredIdentity("policy"),
            StoredIdentity("from"),
            StoredIdentityInt("ver"),
            role,
            StoredIdentity("sig"),
            StoredIdentityInt("gr"),
            StoredIdentity("tpl"),
            StoredIdentityInt("tplVer"),
            StoredIdentity("frame"));
        condition = new SplitCollarSourceCondition(values, identity);
        return SplitCollarSourceConditionStatus.Ok;

        string? StoredIdentity(string name) =>
            stored.TryGetValue(IdPrefix + name, out var value) ? value : null;
        // A value that fails integer parsing reads as null instead of making the dictionary
        // unreadable, e.g. "id.ver"="x" gives a null version.
        int? StoredIdentityInt(string name) =>
            StoredIdentity(name) is { } raw
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : null;
    }

    /// <summary>条件值投影 → 链入参（缺维为 NaN/null）。</summary>
    public SplitCollarChainInput ChainInput() => new()
    {
        Structure = SplitCollarTemplateDefinition.StructureKind(Text("structure")),
        OuterDiameter = Number("body.outerDiameter"),
        Width = Number("body.width"),
        SeatHalfSpan = Number("lug.seatHalfSpan"),
        RadialOffset = Number("fastener.radialOffset"),
        ShankDiameter = Number("fastener.shankDiameter"),
        UnderHeadLength = Number("fastener.underHeadLength"),
        HeadDiameter = Number("fastener.headDiameter"),
        HeadHeight = Number("fastener.headHeight"),
        NutAcrossFlats = Number("fastener.nutAcrossFlats"),
        NutThickness = Number("fastener.nutThickness"),
        ShaftEnabled = Flag("shaft.enabled"),
        ShaftInProduct = Flag("shaft.inProduct"),
        ShaftDiameter = Number("shaft.diameter"),
        ShaftLength = Number("shaft.length"),
        ShaftStartZ = Number("shaft.startZ"),
    };

    /// <summary>
    /// 局部坐标系文本：原点 3 项 + 行主序旋转 9 项，共十二项逗号分隔，
    /// "R" 往返精度跨调用字节一致。
    /// </summary>
    public static string FormatFrame(
        (double X, double Y, double Z) origin, IReadOnlyList<double> rotation)
    {
        ArgumentNullException.ThrowIfNull(rotation);
        // Exactly nine rotation values are required; the origin tuple always supplies the other
        // three.
        if (rotation.Count != 9)
        {
            throw new ArgumentException("旋转必须是行主序 3×3 的 9 项", nameof(rotation));
        }
        // Origin comes first, then rotation in list order; origin (0,0,5) with an identity
        // rotation formats as "0,0,5,1,0,0,0,1,0,0,0,1".
        IEnumerable<double> frame = [origin.X, origin.Y, origin.Z, .. rotation];
        // Invariant "R" text uses '.' as the decimal separator, so commas only ever separate
        // fields.
        return string.Join(",", frame.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// frame 解析（十二项全有限数按位置序；与格式化产物无损往返）。
    /// </summary>
    public static bool TryParseFrame(string? text, out double[] values)
    {
        // An empty array is the result on every failure path.
        values = [];
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var parts = text.Split(',');
        // Exactly twelve fields are required; a trailing comma yields thirteen parts and fails.
        if (parts.Length != 12)
        {
            return false;
        }
        var parsed = new double[12];
        for (var i = 0; i < 12; i++)
        {
            // NumberStyles.Float accepts exponents and surrounding whitespace, while NaN and
            // infinities are rejected by the finiteness check.
            if (!double.TryParse(parts[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed[i]) || !double.IsFinite(parsed[i]))
            {
                return false;
            }
        }
        values = parsed;
        return true;
    }

    /// <summary>
    /// Supplies the identity entries for both ToDictionary and the canonical JSON, so adding a
    /// field here changes both the stored form and the digest.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string?>> IdentityPairs(SplitCollarSourceIdentity id)
    {
        yield return new KeyValuePair<string, string?>("frame", id.LocalFrame);
        yield return new KeyValuePair<string, string?>("from", id.SourceInstance);
        yield return new KeyValuePair<string, string?>(
            "gr", id.GeometryRule is int rule ? rule.ToString(CultureInfo.InvariantCulture) : null);
        yield return new KeyValuePair<string, string?>("policy", id.Policy);
        yield return new KeyValuePair<string, string?>("role", id.Role);
        yield return new KeyValuePair<string, string?>("sig", id.Signature);
        // sizePolicy and srcFmt are constants, so they enter every digest without depending on the
        // identity.
        yield return new KeyValuePair<string, string?>("sizePolicy",
            $"EJ-100@{1.ToString(CultureInfo.InvariantCulture)}");
        yield return new KeyValuePair<string, string?>(
            "srcFmt", 1.ToString(CultureInfo.InvariantCulture));
        yield return new KeyValuePair<string, string?>("tpl", id.TemplateId);
        yield return new KeyValuePair<string, string?>(
            "tplVer", id.TemplateVersion is int tplVersion
                ? tplVersion.ToString(CultureInfo.InvariantCulture) : null);
        yield return new KeyValuePair<string, string?>(
            "ver", id.SourceVersion is int version
                ? version.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Writes [identityObject, [[key, token], ...]]: identity fields as one object with null fields
    /// written as JSON null, then one pair per listed key in Keys order, with "#missing" for absent
    /// keys, so equal inputs give equal text.
    /// </summary>
    private static string BuildCanonicalJson(
        Dictionary<string, string> values, SplitCollarSourceIdentity identity)
    {
        using var stream = new MemoryStream();
        // The writer's block ends before stream.ToArray, and disposing the writer flushes its
        // buffered bytes into the stream; reading the stream inside the block could lose the tail
        // of the JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            writer.WriteStartObject();
            // 身段字段统一取自 IdentityPairs，按键序数排序写出。
            foreach (var pair in IdentityPairs(identity).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (pair.Value is null)
                {
                    writer.WriteNull(pair.Key);
                }
                else
                {
                    writer.WriteString(pair.Key, pair.Value);
                }
            }
            writer.WriteEndObject();
            writer.WriteStartArray();
            foreach (var key in Keys)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(key);
                writer.WriteStringValue(values.TryGetValue(key, out var stored)
                    ? stored : MissingToken);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
