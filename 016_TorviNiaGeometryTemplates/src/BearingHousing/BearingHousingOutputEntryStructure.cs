/*
 * Holds one bearing housing output entry as a record whose properties map to short JSON keys, and
 * converts it to and from a JsonObject. Recorded tracks which keys the entry carries: ToJson
 * writes only those keys, and FromJson fills Recorded with the known keys found in its input. A
 * key absent from the input therefore stays absent after a round trip instead of coming back as
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TorviNia.Geometry.Templates.BearingHousing;

public sealed record BearingHousingOutputEntry
{
    /// <summary>
    /// Lists every key the record knows, in the same order ToJson writes them; FromJson ignores any
    /// other key.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
        [
            "member", "item", "ver", "mv", "sig", "rule", "pose", "rot", "size", "dev",
            "fits", "outPoseFp", "dir", "procDev", "outFitFp", "j03", "j03Fx",
            "act", "t", "sizePolicy",
        ];

    public required string Member { get; init; }
    public string? Item { get; init; }
    public int? InstanceVersion { get; init; }
    public int? MemberVersion { get; init; }
    public string? Signature { get; init; }
    public int? Rule { get; init; }
    public string? Pose { get; init; }
    public double? Rotation { get; init; }
    public IReadOnlyList<double>? Size { get; init; }
    public string? Device { get; init; }
    public bool? Fits { get; init; }
    public string? OutputPoseFingerprint { get; init; }
    public string? Direction { get; init; }
    public string? ProcessDevice { get; init; }
    public string? OutputFitFingerprint { get; init; }
    public string? J03 { get; init; }
    public bool? J03Fixture { get; init; }
    public string? Action { get; init; }
    public string? At { get; init; }
    public string? SizePolicy { get; init; }
    /// <summary>
    /// The default records every key, so an entry built in code writes all twenty keys, with unset
    /// ones as JSON null.
    /// </summary>
    public IReadOnlySet<string> Recorded { get; init; } = new HashSet<string>(Keys, StringComparer.Ordinal);

    public bool Has(string key) => Recorded.Contains(key);

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // A recorded key whose value is null is written as JSON null; an unrecorded key is left
        // out entirely.
        void W(string key, JsonNode? value) { if (Has(key)) o[key] = value; }
        W("member", Member);
        W("item", Item);
        W("ver", InstanceVersion);
        W("mv", MemberVersion);
        W("sig", Signature);
        W("rule", Rule);
        W("pose", Pose);
        W("rot", Rotation);
        // Each number is wrapped as its own JSON value, so the array holds its own copy of Size's
        // elements.
        W("size", Size == null ? null : new JsonArray([.. Size.Select(v => (JsonNode?)JsonValue.Create(v))]));
        W("dev", Device);
        W("fits", Fits);
        W("outPoseFp", OutputPoseFingerprint);
        W("dir", Direction);
        W("procDev", ProcessDevice);
        W("outFitFp", OutputFitFingerprint);
        W("j03", J03);
        W("j03Fx", J03Fixture);
        W("act", Action);
        W("t", At);
        W("sizePolicy", SizePolicy);
        return o;
    }

    public static BearingHousingOutputEntry? FromJson(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        // A missing or non-string member rejects the whole node with null.
        if (o["member"] is not JsonValue mv || !mv.TryGetValue(out string? member) || member is null)
            return null;
        var recorded = new HashSet<string>(
            o.Select(p => p.Key).Where(k => Keys.Contains(k)), StringComparer.Ordinal);
        string? S(string k) => o[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        // Accepts only whole numbers: 3.0 gives 3, while 3.5 gives null.
        int? I(string k) => o[k] is JsonValue v && v.TryGetValue(out double d) && d == Math.Floor(d) ? (int?)d : null;
        double? D(string k) => o[k] is JsonValue v && v.TryGetValue(out double d) ? d : null;
        bool? B(string k) => o[k] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
        // One non-numeric element drops the whole array to null, while an empty array yields an
        // empty list.
        IReadOnlyList<double>? size = o["size"] is JsonArray a && a.All(x => x is JsonValue v && v.TryGetValue(out double _))
            ? [.. a.Select(x => x!.GetValue<double>())] : null;
        return new BearingHousingOutputEntry
        {
            Member = member, Item = S("item"), InstanceVersion = I("ver"), MemberVersion = I("mv"),
            Signature = S("sig"), Rule = I("rule"), Pose = S("pose"), Rotation = D("rot"), Size = size,
            Device = S("dev"), Fits = B("fits"), OutputPoseFingerprint = S("outPoseFp"),
            Direction = S("dir"), ProcessDevice = S("procDev"), OutputFitFingerprint = S("outFitFp"),
            J03 = S("j03"), J03Fixture = B("j03Fx"), Action = S("act"), At = S("t"),
            SizePolicy = S("sizePolicy"), Recorded = recorded,
        };
    }
}

public sealed record BearingHousingManifestIssue(string Code, string Level, string Message);
