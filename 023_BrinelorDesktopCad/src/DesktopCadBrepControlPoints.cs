/*
 * Reads and edits control points and weights held as JSON in a B-rep program's nodes array. List
 * flattens the pole grids of bezierFace nodes, and optionally nurbsFace and nurbsCurve nodes, into
 * (node, u, v, position) entries; curves use v = 0. SetValue and SetWeight edit a parsed
 * JsonObject in place after confirming the target is listed. Change and ChangeWeight wrap them for
 * a JSON string and increment revision only when the value differs. Weights of localRegionPatch
 * nodes are handed to DesktopCadBrepRegionControlPoints.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepControlPoint(string Node, int U, int V, TorviNia.Core.Models.CadVector3 Position);

public static class DesktopCadBrepControlPoints
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, both when validating and
    /// when writing output.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static IReadOnlyList<DesktopCadBrepControlPoint> List(string source, bool includeNurbs = true, bool includeCurves = true)
        => List(Parse(source), includeNurbs, includeCurves);
    public static IReadOnlyList<DesktopCadBrepControlPoint> List(JsonObject source, bool includeNurbs = true, bool includeCurves = true)
    {
        var all = new List<DesktopCadBrepControlPoint>();
        foreach (var node in source["nodes"]!.AsArray().OfType<JsonObject>().Where(n => n["kind"]?.GetValue<string>() == "bezierFace" ||
            (includeNurbs && n["kind"]?.GetValue<string>() == "nurbsFace") || (includeCurves && n["kind"]?.GetValue<string>() == "nurbsCurve")))
        {
            var p = node["parameters"]!.AsObject();
            if (node["kind"]!.GetValue<string>() == "nurbsCurve")
            {
                // Validate returns the pole count, which bounds the loop; each pole is read from
                // its first three entries.
                var poleCount = TorviNia.Core.Procedural.CadNurbsCurveParameters.Validate(JsonSerializer.SerializeToElement(p, Json));
                for (var u = 0; u < poleCount; u++)
                {
                    var row = p["poles"]![u]!.AsArray();
                    all.Add(new(node["id"]!.GetValue<string>(), u, 0, new(Coordinate(row[0]), Coordinate(row[1]), Coordinate(row[2]))));
                }
                // The 4096 limit covers all nodes together and is checked after each node is
                // added.
                if (all.Count > 4096) throw new InvalidDataException("CONTROL_NET_LIMIT");
                continue;
            }
            if (node["kind"]!.GetValue<string>() == "nurbsFace") TorviNia.Core.Procedural.CadNurbsSurfaceParameters.Validate(JsonSerializer.SerializeToElement(p, Json));
            // A bezierFace is accepted only when "poles" is its sole parameter. Any extra property
            // leaves poles null, which is rejected as CONTROL_NET_LIMIT.
            JsonArray? poles = p.Count == 1 || node["kind"]!.GetValue<string>() == "nurbsFace" ? p["poles"] as JsonArray : null;
            // The grid must be 2 to 16 rows by 2 to 16 columns, and every row must match the first
            // row's length.
            if (poles is null || poles.Count is < 2 or > 16 || poles[0] is not JsonArray first || first.Count is < 2 or > 16) throw new InvalidDataException("CONTROL_NET_LIMIT");
            for (var u = 0; u < poles.Count; u++)
            {
                if (poles[u] is not JsonArray row || row.Count != first.Count) throw new InvalidDataException("CONTROL_NET_RECTANGULAR");
                for (var v = 0; v < row.Count; v++)
                {
                    if (row[v] is not JsonArray xyz || xyz.Count != 3) throw new InvalidDataException("CONTROL_POINT_RANGE");
                    all.Add(new(node["id"]!.GetValue<string>(), u, v, new(Coordinate(xyz[0]), Coordinate(xyz[1]), Coordinate(xyz[2]))));
                }
            }
            if (all.Count > 4096) throw new InvalidDataException("CONTROL_NET_LIMIT");
        }
        return all;
    }
    public static void SetValue(JsonObject source, string node, int u, int v, TorviNia.Core.Models.CadVector3 position)
    {
        var values = new[] { position.X, position.Y, position.Z };
        if (values.Any(x => !double.IsFinite(x) || Math.Abs(x) > 10_000)) throw new InvalidDataException("CONTROL_POINT_RANGE");
        // Re-listing the source checks that the node and indices exist. If two nodes share the id,
        // SingleOrDefault throws InvalidOperationException.
        if (List(source).SingleOrDefault(x => x.Node == node && x.U == u && x.V == v) is null) throw new InvalidDataException("CONTROL_POINT_NOT_LISTED");
        var n = source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node);
        var poles = n!["parameters"]!["poles"]!.AsArray();
        // For a curve, the whole pole entry is replaced by a fresh [x, y, z] array.
        if (n["kind"]!.GetValue<string>() == "nurbsCurve") { poles[u] = new JsonArray(position.X, position.Y, position.Z); return; }
        poles[u]!.AsArray()[v] = new JsonArray(position.X, position.Y, position.Z);
    }
    public static string Change(string source, string node, int u, int v, TorviNia.Core.Models.CadVector3 position)
    {
        var root = Parse(source);
        // The old point is captured before editing so the equality check below can compare against
        // it.
        var old = List(root).SingleOrDefault(x => x.Node == node && x.U == u && x.V == v) ?? throw new InvalidDataException("CONTROL_POINT_NOT_LISTED");
        SetValue(root, node, u, v, position);
        // An unchanged position returns the original string untouched, so neither formatting nor
        // revision changes.
        if (old.Position == position) return source;
        // The increment is checked, so a revision of long.MaxValue throws OverflowException.
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        return root.ToJsonString(Json);
    }
    public static double ReadWeight(JsonObject source, string node, int u, int v)
    {
        ArgumentNullException.ThrowIfNull(source);
        var item = source["nodes"]!.AsArray().SingleOrDefault(n => n!["id"]!.GetValue<string>() == node);
        // localRegionPatch is routed out before the list check because List never yields that
        // kind.
        if (item?["kind"]?.GetValue<string>() == "localRegionPatch")
            return DesktopCadBrepRegionControlPoints.ReadWeight(source, node, u, v);
        // Only nurbsFace and nurbsCurve carry weights; a bezierFace point is rejected here.
        if (item?["kind"]?.GetValue<string>() is not ("nurbsFace" or "nurbsCurve") || !List(source).Any(point => point.Node == node && point.U == u && point.V == v))
            throw new InvalidDataException("NURBS_CONTROL_POINT_NOT_LISTED");
        var value = item!["parameters"]!["weights"]![u];
        // Curve weights form a flat array indexed by u, while face weights form a u-by-v grid.
        return JsonSerializer.Deserialize<double>(item["kind"]!.GetValue<string>() == "nurbsCurve" ? value : value![v], (JsonSerializerOptions?)null);
    }
    public static void SetWeight(JsonObject source, string node, int u, int v, double weight)
    {
        // Weights must be finite and within 1e-6 to 1,000,000.
        if (!double.IsFinite(weight) || weight is < 1e-6 or > 1_000_000) throw new InvalidDataException("NURBS_WEIGHTS_INVALID");
        // The read is used only as validation: it throws for unlisted points or kinds without
        // weights.
        _ = ReadWeight(source, node, u, v);
        var item = source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node);
        if (item!["kind"]!.GetValue<string>() == "localRegionPatch") { DesktopCadBrepRegionControlPoints.SetWeight(source, node, u, v, weight); return; }
        if (item["kind"]!.GetValue<string>() == "nurbsCurve") item["parameters"]!["weights"]![u] = weight;
        else item["parameters"]!["weights"]![u]![v] = weight;
    }
    public static string ChangeWeight(string source, string node, int u, int v, double weight)
    {
        var root = Parse(source);
        var old = ReadWeight(root, node, u, v);
        SetWeight(root, node, u, v, weight);
        // A weight equal to the stored one returns the source unchanged, without incrementing
        // revision.
        if (old == weight) return source;
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        return root.ToJsonString(Json);
    }
    /// <summary>
    /// The source is parsed twice: first as a typed program for Validate, then as a mutable node
    /// tree; a JSON null gives BREP_SOURCE_EMPTY.
    /// </summary>
    static JsonObject Parse(string source)
    {
        (JsonSerializer.Deserialize<TorviNia.Core.Procedural.CadBrepProgram>(source, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY")).Validate();
        return (JsonNode.Parse(source)?.AsObject()) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
    }
    static double Coordinate(JsonNode? value)
    {
        // Only JSON numbers are accepted, so a quoted "1" is rejected.
        if (value?.GetValueKind() is not System.Text.Json.JsonValueKind.Number) throw new InvalidDataException("CONTROL_POINT_RANGE");
        var x = JsonSerializer.Deserialize<double>(value, (JsonSerializerOptions?)null);
        // This bound matches the one SetValue enforces.
        if (!double.IsFinite(x) || Math.Abs(x) > 10_000) throw new InvalidDataException("CONTROL_POINT_RANGE");
        return x;
    }
}
