using System.Text.Json.Nodes;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// J-01 reporting/idempotence block emitted by the mounting checker.
/// 1:1 typed mapping of PractInterface §5.3 / §5.3.1 (reporting shape).
/// Unlike the §7 result-input block, EVERY key may legitimately be absent
/// depending on the branch (cluster/plate/bushing/PLA differ), so `Recorded`
/// carries which keys were actually present: an absent key is never a silent
/// null default.
///
/// There is no schema versioning on this block.
/// </summary>
public sealed record BushingOutputEntry
{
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
    public string? OutputFitFingerprint { get; init; }
    public string? J01 { get; init; }
    public bool? J01Fixture { get; init; }
    public int? CheckRule { get; init; }
    public string? Action { get; init; }
    public string? At { get; init; }
    public string? SizePolicy { get; init; }

    /// PractInterface §5.3.1 closed 24-key reporting set, in reporting order.
    /// Keys outside this set are ignored when reading.
    public static IReadOnlyList<string> Keys { get; } =
    [
        "member","item","ver","mv","sig","rule","pose","rot","size",
        "prodOk","dev","fits","outPoseFp","dir","procDev","mat","lh",
        "outFitFp","j01","j01Fx","ckRule","act","t","sizePolicy",
    ];

    /// Which §5.3.1 keys were actually present. Never an absent-vs-null
    /// conflation: a key missing here means "box had no such key".
    public IReadOnlySet<string> Recorded { get; init; }
        = new HashSet<string>(Keys, StringComparer.Ordinal);

    /// <summary>
    /// Key matching is ordinal and case-sensitive against the §5.3.1 spellings, not the property
    /// names.
    /// </summary>
    public bool Has(string key) => Recorded.Contains(key);

    /// Emits only recorded keys; a recorded key whose value is absent is
    /// written as a JSON null.
    public JsonObject ToJson()
    {
        // Keys are emitted in the §5.3.1 reporting order because the put calls below follow Keys.
        var o = new JsonObject();
        // A recorded key whose property is null is still written, as JSON null; an unrecorded key
        // is omitted even when its property has a value.
        void put(string key, JsonNode? value) { if (Has(key)) o[key] = value; }

        put("member", Member); put("item", Item);
        put("ver", InstanceVersion); put("mv", MemberVersion);
        put("sig", Signature); put("rule", Rule); put("pose", Pose);
        put("rot", Rotation);
        put("size", Size is null ? null : new JsonArray(Size.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()));
        put("prodOk", ProductOk); put("dev", Device); put("fits", Fits);
        put("outPoseFp", OutputPoseFingerprint); put("dir", Direction);
        put("procDev", ProcessDevice); put("mat", Material);
        put("lh", LayerHeight); put("outFitFp", OutputFitFingerprint);
        put("j01", J01); put("j01Fx", J01Fixture); put("ckRule", CheckRule);
        put("act", Action); put("t", At); put("sizePolicy", SizePolicy);
        return o;
    }

    /// Lenient closed read: unknown keys are not recorded; a present key
    /// with the wrong JSON type reads as null.
    /// Returns null when the node is not an object or has no string "member" key.
    public static BushingOutputEntry? FromJson(JsonNode node)
    {
        if (node is not JsonObject o)
            return null;

        // Member is required, so a missing, non-string or null "member" rejects the whole entry
        // instead of recording it as absent.
        if (o["member"] is not JsonValue mv || !mv.TryGetValue<string>(out string? member) || member is null)
            return null;

        // Only keys from the closed set are recorded, so a round trip through ToJson drops unknown
        // keys; a present key holding JSON null is still recorded.
        var recorded = new HashSet<string>(o.Select(p => p.Key).Where(Keys.Contains), StringComparer.Ordinal);

        string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
        // Accepts any JSON number that is whole and within ±int.MaxValue, so 3.0 reads as 3 while
        // 3.5 or 1e12 read as null; a numeric string such as "3" is not a number here and also
        // reads as null.
        int? I(string k) => o[k] is JsonValue v && v.TryGetValue<double>(out double d) && d == Math.Floor(d) && Math.Abs(d) <= int.MaxValue ? (int)d : null;
        double? D(string k) => o[k] is JsonValue v && v.TryGetValue<double>(out double d) ? d : null;
        bool? B(string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;

        // All-or-nothing: if any element is not a number, the whole size reads as null rather than
        // a shortened list; an empty array reads as an empty list.
        IReadOnlyList<double>? size = o["size"] is JsonArray a && a.All(x => x is JsonValue v && v.TryGetValue<double>(out _))
            ? [.. a.Select(x => x!.GetValue<double>())]
            : null;

        // Each present key with a wrong type yields null here, but stays in Recorded, so ToJson
        // writes it back as JSON null.
        return new BushingOutputEntry
        {
            Member = member,
            Item = S("item"),
            InstanceVersion = I("ver"),
            MemberVersion = I("mv"),
            Signature = S("sig"),
            Rule = I("rule"),
            Pose = S("pose"),
            Rotation = D("rot"),
            Size = size,
            ProductOk = B("prodOk"),
            Device = S("dev"),
            Fits = B("fits"),
            OutputPoseFingerprint = S("outPoseFp"),
            Direction = S("dir"),
            ProcessDevice = S("procDev"),
            Material = S("mat"),
            LayerHeight = D("lh"),
            OutputFitFingerprint = S("outFitFp"),
            J01 = S("j01"),
            J01Fixture = B("j01Fx"),
            CheckRule = I("ckRule"),
            Action = S("act"),
            At = S("t"),
            SizePolicy = S("sizePolicy"),
            Recorded = recorded,
        };
    }
}
