using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// The current J-01 fit condition of a bushing: the key/value pairs in <see cref="CurrentKeys"/>
/// order (null marks an unknown value), the missing keys, a note per missing key, and where the
/// device came from. The fingerprint hashes the pairs in that order.
/// </summary>
public sealed record BushingFitCondition(
    IReadOnlyList<KeyValuePair<string, object?>> Pairs,
    IReadOnlyList<string> Missing,
    IReadOnlyDictionary<string, string> Why,
    string? DeviceSource)
{
    /// <summary>The condition keys in their fixed order: interface, bore, compensation, shaft, device, material, layer height, direction.</summary>
    public static IReadOnlyList<string> CurrentKeys { get; } = ["iface", "d0", "comp", "shaft", "dev", "mat", "lh", "dir"];

    /// <summary>Display name of a condition key; an unknown key is shown as itself.</summary>
    public static string KeyName(string key) => key switch
    {
        "iface" => "配合界面",
        "d0" => "名义孔径",
        "comp" => "直径补偿",
        "shaft" => "参考轴",
        "dev" => "设备",
        "mat" => "材料",
        "lh" => "层高",
        "dir" => "输出方向",
        _ => key,
    };

    /// <summary>True when no key is missing.</summary>
    public bool Complete => Missing.Count == 0;

    /// <summary>The value of a key, or null when it is unknown or not listed.</summary>
    public object? this[string key] => Pairs.FirstOrDefault(p => p.Key == key).Value;

    /// <summary>The pairs as one JSON object in <see cref="CurrentKeys"/> order.</summary>
    public string Canonical => "{" + string.Join(",", Pairs.Select(p => JsonText(p.Key) + ":" + JsonValue(p.Value))) + "}";

    /// <summary>The canonical pairs as the token a review record stores.</summary>
    public string RecordToken => Canonical;

    /// <summary>First 16 hex characters of the SHA-256 of the canonical pairs.</summary>
    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("J01fit|" + Canonical)))[..16];

    /// <summary>Rounds to 6 decimals (midpoint away from zero, -0 as 0); null and non-finite values give null.</summary>
    public static double? R6(double? value) =>
        value is double v && double.IsFinite(v) ? Math.Round(v, 6, MidpointRounding.AwayFromZero) + 0d : null;

    /// <summary>A JSON string literal.</summary>
    public static string JsonText(string text) => JsonSerializer.Serialize(text, JsonOptions);

    /// <summary>A value as JSON: null, a number in its shortest round-trip form, a boolean, or a string.</summary>
    public static string JsonValue(object? value) => value switch
    {
        null => "null",
        double d => double.IsFinite(d) ? BushingParameterResolver.JsNumber(d) : "null",
        int i => i.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        string s => JsonText(s),
        _ => JsonText(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
    };

    private static JsonSerializerOptions JsonOptions { get; } = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
