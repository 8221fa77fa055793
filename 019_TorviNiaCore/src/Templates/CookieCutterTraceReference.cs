/*
 * Wraps a JSON object for a trace reference and gives typed access to its resource, name, opacity,
 * offset and scale, with defaults when fields are absent. Instances come from FromJson or Create,
 * and both feed the private constructor. ContentId derives a short id from image bytes by hashing
 * them, and Describe formats a one-line summary.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed class CookieCutterTraceReference : CookieCutterJsonObject
{
    private CookieCutterTraceReference(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        Resource = CookieCutterJson.ReadText(Get("res")) ?? "";
        Name = CookieCutterJson.ReadText(Get("name")) ?? "";
        // An absent op reads as 0.35, and absent X and Y read as 0, the same defaults that Create
        // uses.
        Opacity = CookieCutterJson.ReadNumber(Get("op")) ?? 0.35;
        X = CookieCutterJson.ReadNumber(Get("x")) ?? 0;
        Y = CookieCutterJson.ReadNumber(Get("y")) ?? 0;
        Scale = CookieCutterJson.ReadNumber(Get("s"));
    }

    public string Resource { get; }

    public string Name { get; }

    public double Opacity { get; }

    public double X { get; }

    public double Y { get; }

    public double? Scale { get; }

    public static CookieCutterTraceReference? FromJson(JsonElement element) =>
        element.ValueKind != JsonValueKind.Object
            ? null
            : new CookieCutterTraceReference(element.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.Clone())));

    public static CookieCutterTraceReference Create(string resource, string name,
        double opacity = 0.35, double x = 0, double y = 0, double? scale = null)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["res"] = CookieCutterJson.Text(resource),
            ["name"] = CookieCutterJson.Text(name),
            ["op"] = CookieCutterJson.Number(opacity),
            ["x"] = CookieCutterJson.Number(x),
            ["y"] = CookieCutterJson.Number(y),
        };
        // Scale is written only when given, so a null scale reads back as null.
        if (scale is { } s) { fields["s"] = CookieCutterJson.Number(s); }
        return new CookieCutterTraceReference(fields);
    }

    public static string ContentId(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Lowercase hex of the SHA-256 digest is 64 characters long. Keeping the first 16 (64
        // bits) gives "img-" plus 16 hex digits, and the same bytes always give the same id.
        string hex = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return "img-" + hex[..16];
    }

    /// <summary>
    /// Defers entirely to PhotoPlaqueParameterResolver.IsImageId.
    /// </summary>
    public static bool IsContentId(string id) => PhotoPlaqueParameterResolver.IsImageId(id);

    /// <summary>
    /// Invariant culture keeps a dot in the opacity under any locale, for example op=0.35.
    /// </summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture, $"{Name} ({Resource}) op={Opacity}");
}
