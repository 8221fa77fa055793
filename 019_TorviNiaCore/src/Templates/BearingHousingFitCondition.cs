/*
 * Turns a JSON condition object into an ordered list of key/value pairs, with each value stored as
 * compact JSON text, and derives identity, fingerprint and key differences from that list.
 * FromJson keeps the object's property order, FromElement maps each value to a CLR value, and
 * Write renders it back as text. Canonical joins the entries in that order and Fingerprint hashes
 * the result. DifferentKeys and DeviceUnknown read the stored text back through the indexer, and
 * DeviceUnknown re-parses it.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// 座孔配合试片的条件档位，及其可比较的身份．
/// </summary>
/// <remarks>
/// 这一条件档位只描述试片的条件，不参与任何特征、进程签名或余量计算．
/// <para>
/// 1 条件档位身份的确定性
///  完全由键值的排列给出．键值按列出时的顺序即是身份的一部分：相同的键值若排列不同，算作
///  不同的条件档位．这样才能逐字打回试片包里的条件．按键排序的入口在调用侧自行做，不影响身份．
/// 2 身份由座孔尺寸与配合方式（几何键）及进程（进程键）共同构成．
///  任一几何项不同，算作不同的条件档位．仅进程项不同，同样算作不同的条件
///  档位（参见 <see cref="DifferentKeys"/>）．
/// 3 确定性的指纹
///  指纹所用的散列函数是确定性的．
/// 4 进程条件来自设备能力画像，不自行给出．
///  没有设备能力画像时，条件中不给进程一项．
///  若进程一项中设备（第二项）为 null，条件按未知设备能力画像处理（参见 <see cref="DeviceUnknown"/>），
///  其余各项照常保留．
/// </para>
/// </remarks>
public sealed record BearingHousingFitCondition(
    IReadOnlyList<KeyValuePair<string, string>> Entries)
{
    /// <summary>几何键．</summary>
    public static IReadOnlyList<string> GeometryKeys =>
    [
        "spec", "D", "B", "dD", "form", "L", "sh", "cr", "cf", "mode", "entry", "front",
    ];

    /// <summary>进程键（工艺与输出方向）．</summary>
    public static IReadOnlyList<string> ProcessKeys => ["proc", "dir"];

    /// <summary>全部键：几何键在前，再接 <see cref="ProcessKeys"/>．</summary>
    public static IReadOnlyList<string> AllKeys =>
        [.. GeometryKeys, .. ProcessKeys];

    /// <summary>按键返回在条件档位里用的中文名．</summary>
    public static string KeyName(string key) => key switch
    {
        "spec" => "规格身份",
        "D" => "轴承外径 D",
        "B" => "轴承宽 B",
        "dD" => "座孔直径修正 ΔD",
        "form" => "座孔形式",
        "L" => "座孔有效长度",
        "sh" => "后肩（开口、倒角、厚）",
        "cr" => "后端面接触资料",
        "cf" => "前端面接触资料",
        "mode" => "配合方式",
        "proc" => "工艺（材料、设备、层高）",
        "dir" => "输出方向（孔轴相对床面）",
        "front" => "前限位（盖／半肩）",
        "entry" => "入口倒角与卡边",
        _ => key,
    };

    /// <summary>给当前键值是否登记了该键．</summary>
    public bool Has(string key) =>
        Entries.Any(e => e.Key == key);

    /// <summary>给当前键值的取值．</summary>
    public string? this[string key] =>
        Entries.FirstOrDefault(e => e.Key == key).Key is null ? null
            : Entries.First(e => e.Key == key).Value;

    /// <summary>键值按列出顺序的正规形式．</summary>
    public string Canonical =>
        "{" + string.Join(",", Entries.Select(e => JsonString(e.Key) + ":" + e.Value)) + "}";

    /// <summary>条件档位身份的确定性散列（SHA-256 十六进制的前 16 位）．</summary>
    public string Fingerprint
    {
        get
        {
            // A fixed prefix is hashed ahead of Canonical, so reordering the same entries changes
            // the hash.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("E01fit|" + Canonical));
            // SHA-256 yields 32 bytes, or 64 hex characters; keeping the first 16 keeps 8 bytes.
            return Convert.ToHexStringLower(hash).Substring(0, 16);
        }
    }

    /// <summary>
    /// 给当前条件档位是否属于生产者未知的设备能力画像．
    /// </summary>
    /// <remarks>
    /// 进程一项是一个数组，其第二项（设备）为 null 时，本条件档位属于生产者未知的
    /// 设备能力画像，本属性为 true．层高、方向、工艺其余各项不受此影响．
    /// </remarks>
    public bool DeviceUnknown
    {
        get
        {
            // Returns false when there is no "proc" entry, or when its text is not a JSON array.
            string? process = this["proc"];
            if (process is null)
            {
                return false;
            }

            IReadOnlyList<object?>? items = ParseArray(process);
            // For a stored value of ["PLA",null,0.2,"up"], the list has 4 items and items[1] is
            // null, so the result is true.
            return items is not null && items.Count >= 2 && items[1] is null;
        }
    }

    /// <summary>
    /// 给当前条件档位与 <paramref name="other"/> 取值不同的键．
    /// </summary>
    public IReadOnlyList<string> DifferentKeys(BearingHousingFitCondition other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // The union covers the listed keys and any extra keys on either side, with duplicates
        // removed by ordinal comparison.
        IEnumerable<string> keys = AllKeys.Concat(Entries.Select(e => e.Key))
            .Concat(other.Entries.Select(e => e.Key)).Distinct(StringComparer.Ordinal);
        // Values are compared as strings. A key missing on one side gives null against a value and
        // counts as different; a key missing on both sides counts as equal.
        return [.. keys.Where(k => this[k] != other[k])];
    }

    /// <summary>
    /// 把试片指定的条件档位对象（<see cref="JsonElement"/>）转成条件档位．
    /// </summary>
    public static BearingHousingFitCondition? FromJson(JsonElement condition)
    {
        if (condition.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var entries = new List<KeyValuePair<string, string>>();
        // Properties are taken in document order, and duplicate names are kept as separate
        // entries.
        entries.AddRange(condition.EnumerateObject()
            .Select(p => new KeyValuePair<string, string>(p.Name, Write(FromElement(p.Value)))));
        return new BearingHousingFitCondition(entries);
    }

    internal static string JsonString(string text) =>
        JsonSerializer.Serialize(text, JsonOptions);

    /// <summary>
    /// Finite values are rounded to 9 places, so 0.1234567894 becomes 0.123456789. NaN and the
    /// infinities come back as text instead.
    /// </summary>
    internal static object R9(double v) =>
        double.IsFinite(v)
            ? Math.Round(v, 9, MidpointRounding.AwayFromZero)
            : v.ToString(CultureInfo.InvariantCulture); // 非有限数写成字面字符串．

    /// <summary>
    /// A zero double, including -0.0, is written as "0". Other finite doubles use round-trip "R"
    /// format, and non-finite doubles become quoted strings.
    /// </summary>
    internal static string Write(object? value) => value switch
    {
        null => "null",
        double d => double.IsFinite(d) ? d == 0d ? "0" : d.ToString("R", CultureInfo.InvariantCulture) : JsonString(d.ToString(CultureInfo.InvariantCulture)),
        int i => i.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        string s => JsonString(s),
        IEnumerable<object?> list =>
            "[" + string.Join(",", list.Select(Write)) + "]",
        _ => JsonString(value.ToString() ?? ""),
    };

    internal static JsonSerializerOptions JsonOptions { get; } = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Numbers always become double. Nested objects come back as key-sorted text, so Write later
    /// quotes and escapes them as a single string. JSON null gives null.
    /// </summary>
    internal static object? FromElement(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(FromElement).ToList(),
        JsonValueKind.Object => "{" + string.Join(",", e.EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => JsonString(p.Name) + ":" + Write(FromElement(p.Value)))) + "}",
        _ => null,
    };

    /// <summary>
    /// Malformed JSON returns null, the same result that JSON null produces.
    /// </summary>
    internal static object? Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return FromElement(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON array yields the List produced by FromElement; any other kind casts to null.
    /// </summary>
    internal static IReadOnlyList<object?>? ParseArray(string json) =>
        Parse(json) as List<object?>;
}
