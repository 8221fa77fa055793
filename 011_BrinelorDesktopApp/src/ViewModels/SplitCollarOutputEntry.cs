/*
 * Holds one output entry under short JSON keys and converts it to and from System.Text.Json nodes.
 * Recorded lists the keys the entry carries: ToJson writes only those keys, and FromJson fills
 * Recorded from the known keys found in the input. A newly built entry records every key, so
 * ToJson writes all of them and writes null for unset values.
 */
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record SplitCollarOutputEntry
{
    /// <summary>
    /// ToJson writes keys in this same order, and FromJson drops any input key that is not in this
    /// list.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        "member", "item", "ver", "mv", "sig", "rule", "pose", "rot", "size",
        "prodOk", "dev", "fits", "outPoseFp", "dir", "procDev", "mat", "lh",
        "asmFp", "srcFp", "frozen", "act", "t", "sizePolicy",
    ];

    /// <summary>
    /// Holds the same keys in the same order, without "asmFp".
    /// </summary>
    public static IReadOnlyList<string> FrozenKeys { get; } =
        [.. Keys.Where(k => k != "asmFp")];

    public required string Member { get; init; }
    public string? Item { get; init; }
    public int? InstanceVersion { get; init; }
    public int? MemberVersion { get; init; }
    public string? Signature { get; init; }
    public int? Rule { get; init; }
    public string? Pose { get; init; }
    public double? Rotation { get; init; }
    public IReadOnlyList<double>? Size { get; init; }
    public bool? ProductOk { get; init; }
    public string? Device { get; init; }
    public bool? Fits { get; init; }
    public string? OutputPoseFingerprint { get; init; }
    public string? Direction { get; init; }
    public string? ProcessDevice { get; init; }
    public string? Material { get; init; }
    public double? LayerHeight { get; init; }
    public string? AssemblyFingerprint { get; init; }
    public string? SourceDigest { get; init; }
    public bool? Frozen { get; init; }
    public string? Action { get; init; }
    public string? At { get; init; }
    public string? SizePolicy { get; init; }
    /// <summary>
    /// By default every key in Keys is recorded, compared ordinally.
    /// </summary>
    public IReadOnlySet<string> Recorded { get; init; } = new HashSet<string>(Keys, StringComparer.Ordinal);

    public bool Has(string key) => Recorded.Contains(key);

    public JsonObject ToJson()
    {
        var o = new JsonObject();

        // Skips keys that are not recorded; a recorded key whose value is null is written as an
        // explicit JSON null, so an absent key stays different from a null one.
        void put(string key, JsonNode? value)
        {
            if (Has(key))
            {
                o[key] = value;
            }
        }

        put("member", Member);
        put("item", Item);
        put("ver", InstanceVersion);
        put("mv", MemberVersion);
        put("sig", Signature);
        put("rule", Rule);
        put("pose", Pose);
        put("rot", Rotation);
        // Each double becomes a numeric JSON element; a null Size stays null rather than an empty
        // array.
        put("size", Size == null ? null : new JsonArray(Size.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));
        put("prodOk", ProductOk);
        put("dev", Device);
        put("fits", Fits);
        put("outPoseFp", OutputPoseFingerprint);
        put("dir", Direction);
        put("procDev", ProcessDevice);
        put("mat", Material);
        put("lh", LayerHeight);
        put("asmFp", AssemblyFingerprint);
        put("srcFp", SourceDigest);
        put("frozen", Frozen);
        put("act", Action);
        put("t", At);
        put("sizePolicy", SizePolicy);
        return o;
    }

    public static SplitCollarOutputEntry? FromJson(JsonNode node)
    {
        if (node is not JsonObject o)
        {
            return null;
        }

        // A missing, non-string or null "member" rejects the whole node, because Member is
        // required.
        if (o["member"] is not JsonValue memberNode || !memberNode.TryGetValue<string>(out var member) || member == null)
        {
            return null;
        }

        // A key counts as recorded even if its value is null or of the wrong type, so ToJson later
        // writes that key back as null.
        var recorded = new HashSet<string>(o.Select(p => p.Key).Where(Keys.Contains), StringComparer.Ordinal);

        string? s(string k)
        {
            // A value of the wrong type, such as a number under "item", reads as null instead of
            // throwing.
            return o[k] is JsonValue v && v.TryGetValue<string>(out var value) ? value : null;
        }

        int? i(string k)
        {
            // Only whole numbers within the int range convert: 3.0 gives 3, while 3.5 or 1e12
            // gives null.
            return o[k] is JsonValue v && v.TryGetValue<double>(out var value) && value == Math.Floor(value) && Math.Abs(value) <= int.MaxValue
                ? (int)value
                : null;
        }

        double? d(string k)
        {
            return o[k] is JsonValue v && v.TryGetValue<double>(out var value) ? value : null;
        }

        bool? b(string k)
        {
            return o[k] is JsonValue v && v.TryGetValue<bool>(out var value) ? value : null;
        }

        // The array converts all or nothing: one non-numeric element makes Size null, and an empty
        // array gives an empty list.
        IReadOnlyList<double>? size = o["size"] is JsonArray arr && arr.All(x => x is JsonValue vv && vv.TryGetValue<double>(out var _))
            ? [.. arr.Select(x => x!.GetValue<double>())]
            : null;

        return new SplitCollarOutputEntry
        {
            Member = member,
            Item = s("item"),
            InstanceVersion = i("ver"),
            MemberVersion = i("mv"),
            Signature = s("sig"),
            Rule = i("rule"),
            Pose = s("pose"),
            Rotation = d("rot"),
            Size = size,
            ProductOk = b("prodOk"),
            Device = s("dev"),
            Fits = b("fits"),
            OutputPoseFingerprint = s("outPoseFp"),
            Direction = s("dir"),
            ProcessDevice = s("procDev"),
            Material = s("mat"),
            LayerHeight = d("lh"),
            AssemblyFingerprint = s("asmFp"),
            SourceDigest = s("srcFp"),
            Frozen = b("frozen"),
            Action = s("act"),
            At = s("t"),
            SizePolicy = s("sizePolicy"),
            Recorded = recorded,
        };
    }
}
