/*
 * Turns a JSON object describing a bearing housing spec into an immutable snapshot. It returns
 * null when the spec is marked unresolved or lacks required data. FromJson reads fields through
 * helpers that fall back to empty strings, NaN or null instead of throwing, then checks the
 * required ones together.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;


public sealed record BearingHousingSpecSnapshot(
    string Id, int? Version, string Name,
    double D, double InnerD, double B,
    BearingHousingSpecFace Rear,
    BearingHousingSpecFace Front,
    double? ErrorD, double? ErrorB,
    string Source, string At)
{
    public string Key => BearingHousingTemplateDefinition.SpecKey(Id, Version);

    
    public static BearingHousingSpecSnapshot? FromJson(JsonElement spec)
    {
        if (spec.ValueKind != JsonValueKind.Object) return null;
        // An explicit true "unresolved" flag rejects the spec even when every other field is
        // valid.
        if (spec.TryGetProperty("unresolved", out var unres) && unres.ValueKind == JsonValueKind.True)
            return null;
        var id = Str(spec, "id");
        // The version must be an integral JSON number in Int32 range, so 3.5 or a quoted "3" gives
        // null and the spec is rejected below.
        int? ver = spec.TryGetProperty("ver", out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var vv) ? vv : (int?)null;
        var d = Num(spec, "D");
        var i = Num(spec, "d");
        var b = Num(spec, "B");
        // Only id, version and the three diameters are required; the name, source, timestamp,
        // faces and tolerances may be absent.
        if (id.Length == 0 || ver is null || !double.IsFinite(d) || !double.IsFinite(i) || !double.IsFinite(b))
            return null;
        return new BearingHousingSpecSnapshot(
            id, ver, Str(spec, "n"), d, i, b,
            Face(spec, "cr"), Face(spec, "cf"),
            Opt(spec, "eD"), Opt(spec, "eB"),
            Str(spec, "src"), Str(spec, "at"));
    }

    private static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";

    private static double Num(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            ? e.GetDouble() : double.NaN;

    private static double? Opt(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            ? e.GetDouble() : null;

    /// <summary>
    /// A missing face gets NaN radii and Unknown; only the exact string "forbid" maps to Forbid.
    /// </summary>
    private static BearingHousingSpecFace Face(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Object)
            return new BearingHousingSpecFace(double.NaN, double.NaN, BearingHousingOutsideBand.Unknown);
        return new BearingHousingSpecFace(
            Num(e, "ri"), Num(e, "ro"),
            Str(e, "out") == "forbid" ? BearingHousingOutsideBand.Forbid : BearingHousingOutsideBand.Unknown);
    }
}
