using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

public static partial class BushingParameterResolver
{
    /// <summary>Record JSON is written compact with non-ASCII text kept readable.</summary>
    private static readonly JsonSerializerOptions RecordJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>The record sub-keys with a readable name (the "recsub." resources), in
    /// <see cref="BushingTemplateDefinition.RecordSubName" /> order.</summary>
    private static readonly string[] RecordSubKeys =
    [
        "Db", "t", "Dsup", "fz", "src", "mount", "shaftProd", "shaft", "rule", "set",
        "wall", "flT", "flP", "str", "near", "iface", "d0", "comp", "dev", "mat", "lh", "dir",
        "shOn", "shL", "shZ",
    ];

    private static readonly Lazy<SortedDictionary<string, string>> LazyResources = new(BuildResources);

    /// <summary>A string member of a JSON object, or null.</summary>
    private static string? Jn(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var node) && node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A signature as shown in a reason: its first eight characters, or a dash when absent.</summary>
    private static string fec(string? signature) =>
        signature is null ? "—" : signature.Length <= 8 ? signature : signature[..8];
}
