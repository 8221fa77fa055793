/*
 * Flattens the numeric parameters of a B-rep program into node, path, unit and value records, and
 * writes single values back by the same paths. Enumerate defines the path shapes and units, and
 * List filters them by node kind. Find checks that an edit targets a listed, finite field before
 * SetValue resolves the path. Change wraps this for serialized programs, validating the program
 * and bumping its revision.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Unit is one of mm, degrees, ratio or mm/t, as assigned in Enumerate.
/// </summary>
public sealed record DesktopCadBrepParameter(string Node, string Path, string Unit, double Value);

public static class DesktopCadBrepParameters
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each cleared flag hides the parameters of its node kinds. By default only arc sweeps of
    /// version 1, sketch profiles, projections and unflagged kinds stay visible. Loft guides, path
    /// sweeps, mirrors, extensions, splits, trims, local trims, fillets, setbacks, datum planes,
    /// version-2 guided lofts and version-2 sew or thicken nodes are hidden.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepParameter> List(
        string source,
        bool includeSweep = true,
        bool includeSketch = true,
        bool includeProjection = true,
        bool includeGuides = false,
        bool includeIndependentGuides = true,
        bool includePathSweep = false,
        bool includeMirrors = false,
        bool includeExtensions = false,
        bool includeIntersections = false,
        bool includeTrimLoops = false,
        bool includeAdvancedEdges = false,
        bool includeCornerSetback = false,
        bool includeVariableArc = false,
        bool includeSpatialLoft = false,
        bool includeLocalTrim = false,
        bool includeSurfaceAssembly = false,
        bool includeProcessedEdges = false,
        bool includeDatums = false)
    {
        var root = Parse(source);
        // Loft guides need includeGuides. With it set, version-2 guides also need
        // includeIndependentGuides and version-3 guides need includeSpatialLoft. Enumerate already
        // skips constrainedSketch, so includeSketch only affects planarProfile and extrudeProfile.
        var excluded = root["nodes"]!.AsArray().Where(n => !includeSweep && n!["kind"]!.GetValue<string>() == "arcRectSweep" || !includeVariableArc && n!["kind"]!.GetValue<string>() == "arcRectSweep" && n["version"]!.GetValue<int>() == 2 || !includeSpatialLoft && (n!["kind"]!.GetValue<string>() == "loftGuide" && n["version"]!.GetValue<int>() == 3 || n["kind"]!.GetValue<string>() == "guidedSketchLoft" && n["version"]!.GetValue<int>() == 2) || !includeSketch && n!["kind"]!.GetValue<string>() is "constrainedSketch" or "planarProfile" or "extrudeProfile" || !includeProjection && n!["kind"]!.GetValue<string>() == "projectTrim" || (!includeGuides || !includeIndependentGuides && n!["version"]!.GetValue<int>() == 2) && n!["kind"]!.GetValue<string>() == "loftGuide" || !includePathSweep && n!["kind"]!.GetValue<string>() == "pathRectSweep" || !includeMirrors && n!["kind"]!.GetValue<string>() is "mirrorFace" or "mirrorSolid" || !includeExtensions && n!["kind"]!.GetValue<string>() == "extendFace" || !includeIntersections && n!["kind"]!.GetValue<string>() == "splitFace" || !includeTrimLoops && n!["kind"]!.GetValue<string>() == "trimFace" || !includeLocalTrim && n!["kind"]!.GetValue<string>() == "localTrimPatch" || !includeProcessedEdges && n!["version"]!.GetValue<int>() == 2 && n["kind"]!.GetValue<string>() is "cornerSetback" or "variableFillet" || !includeSurfaceAssembly && n!["version"]!.GetValue<int>() == 2 && n["kind"]!.GetValue<string>() is "sewFaces" or "thicken" || !includeAdvancedEdges && n!["kind"]!.GetValue<string>() is "variableFillet" or "faceFillet" or "fullRound" or "sketchFillet" or "sketchChamfer" || !includeCornerSetback && n!["kind"]!.GetValue<string>() == "cornerSetback" || !includeDatums && n!["kind"]!.GetValue<string>() == "datumPlane").Select(n => n!["id"]!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
        // For DesktopCadBrepNurbsCurves.CreateExtended, the defaults list only the thicken node's
        // offset of 2 mm. Setting includeExtensions adds start 0, end 1, vStart -0.25 and vEnd
        // 1.25 as ratios.
        return Enumerate(root).Where(field => !excluded.Contains(field.Node)).ToArray();
    }

    /// <summary>
    /// Lists every field, with no kind filter and no program validation. This is the same set Find
    /// accepts.
    /// </summary>
    public static IReadOnlyList<DesktopCadBrepParameter> List(JsonObject source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return Enumerate(source).ToArray();
    }

    public static string Change(string source, string node, string path, double value)
    {
        var root = Parse(source);
        var field = Find(root, node, path, value);
        // An equal value returns the original string, so the revision moves only on a real change.
        if (field.Value == value) return source;
        SetValue(root, node, path, value);
        JsonSerializer.Deserialize<CadBrepProgram>(root, Json)!.Validate();
        // The revision rises only after Validate passes. checked makes overflow throw rather than
        // wrap.
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        return root.ToJsonString(Json);
    }

    /// <summary>
    /// Dispatches on node kind to parse the path shapes Enumerate yields. Find runs first, so
    /// unlisted kinds such as nurbsFace cannot be written here.
    /// </summary>
    public static void SetValue(JsonObject source, string node, string path, double value)
    {
        ArgumentNullException.ThrowIfNull(source);
        Find(source, node, path, value);
        var nodes = source["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == node)!;
        var parameters = nodes["parameters"]!.AsObject();
        if (nodes["kind"]!.GetValue<string>() == "localTrimPatch")
        {
            var close = path.IndexOf(']');
            // "edits[" is six characters. For edits[12].delta, close is 8 and the span 6..8 parses
            // as 12.
            var edit = int.Parse(path.AsSpan(6, close - 6), CultureInfo.InvariantCulture);
            parameters["edits"]![edit]!["delta"] = value;
            return;
        }
        if (nodes["kind"]!.GetValue<string>() == "externalSolid")
        {
            var name = path["programParams.".Length..];
            parameters["programParams"]![name] = value;
            return;
        }
        if (nodes["kind"]!.GetValue<string>() == "trimFace")
        {
            // loops[1].vertices[3].uv[0] splits into loops, 1, vertices, 3, uv, 0, so tokens 1, 3
            // and 5 give the loop, the vertex and the axis.
            var tokens = path.Split(['[', ']', '.'], StringSplitOptions.RemoveEmptyEntries);
            int Index(int position) => int.Parse(tokens[position], CultureInfo.InvariantCulture);
            parameters["loops"]![Index(1)]!["vertices"]![Index(3)]!["uv"]![Index(5)] = value;
            return;
        }
        // A plain key is written directly. For offsets[2], at is 7, and the span from 8 of length
        // 10 - 7 - 2 = 1 reads the index 2.
        var at = path.IndexOf('[');
        if (at < 0) parameters[path] = value;
        else parameters[path[..at]]!.AsArray()[int.Parse(path.AsSpan(at + 1, path.Length - at - 2), CultureInfo.InvariantCulture)] = value;
    }

    private static DesktopCadBrepParameter Find(JsonObject source, string node, string path, double value)
    {
        // Finiteness is checked before the listing, so NaN or infinity fails this way even on an
        // unknown path.
        if (!double.IsFinite(value)) throw new InvalidDataException("BREP_PARAMETER_FINITE_REQUIRED");
        return Enumerate(source).SingleOrDefault(x => x.Node == node && x.Path == path) ?? throw new InvalidDataException("BREP_PARAMETER_NOT_LISTED");
    }

    private static JsonObject Parse(string source)
    {
        (JsonSerializer.Deserialize<CadBrepProgram>(source, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY")).Validate();
        return JsonNode.Parse(source)!.AsObject();
    }
    private static IEnumerable<DesktopCadBrepParameter> Enumerate(JsonObject root)
    {
        foreach (var node in root["nodes"]!.AsArray())
        {
            var kind = node!["kind"]?.GetValue<string>();
            // These kinds never yield fields, so neither List nor SetValue reaches them; nurbsFace
            // edits go through DesktopCadBrepNurbsSurface.
            if (kind is "bezierFace" or "nurbsFace" or "nurbsCurve" or "localRegionPatch" or "constrainedSketch") continue;
            var id = node["id"]!.GetValue<string>();
            var parameters = node["parameters"]!.AsObject();
            if (node["kind"]!.GetValue<string>() == "localTrimPatch")
            {
                var edits = parameters["edits"]!.AsArray();
                for (var i = 0; i < edits.Count; i++) yield return new(id, $"edits[{i}].delta", "mm", edits[i]!["delta"]!.GetValue<double>());
                continue;
            }
            if (node["kind"]!.GetValue<string>() == "externalSolid")
            {
                var meta = parameters["programParamMeta"] as JsonObject;
                foreach (var entry in parameters["programParams"]!.AsObject()) if (entry.Value is JsonValue value && value.TryGetValue<double>(out var number))
                {
                    // A metadata unit of mm stays mm and deg becomes degrees. Anything else,
                    // missing metadata included, counts as ratio. Non-numeric program parameters
                    // are not listed.
                    var unit = (string?)meta?[entry.Key]?["unit"] switch { "mm" => "mm", "deg" => "degrees", _ => "ratio" };
                    yield return new(id, "programParams." + entry.Key, unit, number);
                }
                continue;
            }
            if (node["kind"]!.GetValue<string>() == "trimFace")
            {
                var edits = parameters["loops"]!.AsArray();
                for (var i = 0; i < edits.Count; i++)
                {
                    var vertices = edits[i]!["vertices"]!.AsArray();
                    // Each trim vertex yields two ratio fields, uv[0] and uv[1].
                    for (var vertex = 0; vertex < vertices.Count; vertex++) for (var axis = 0; axis < 2; axis++) yield return new(id, $"loops[{i}].vertices[{vertex}].uv[{axis}]", "ratio", vertices[vertex]!["uv"]![axis]!.GetValue<double>());
                }
                continue;
            }
            foreach (var entry in parameters)
            {
                if (node["kind"]?.GetValue<string>() == "faceRegionPatch" && entry.Key != "height") continue;
                // faceRegionPatch exposes only height, and path sweeps drop stations, reference
                // and frame. Version-1 loft guides keep offsets, later versions keep controlX and
                // controlY, and version 3 also keeps controlZ.
                if (node["kind"]?.GetValue<string>() == "pathRectSweep" && entry.Key is "stations" or "reference" or "frame"
                    || node["kind"]?.GetValue<string>() == "loftGuide" && !(node["version"]!.GetValue<int>() == 1 ? entry.Key == "offsets" : entry.Key is "controlX" or "controlY" || node["version"]!.GetValue<int>() == 3 && entry.Key == "controlZ")) continue;
                var rotation = entry.Key == "second" && parameters["mode"]?.GetValue<string>() == "distanceAngle"
                    || node["kind"]?.GetValue<string>() == "arcRectSweep" && entry.Key is "angle" or "twist" or "twists"
                    || node["kind"]?.GetValue<string>() == "pathRectSweep" && entry.Key == "twists"
                    || node["kind"]?.GetValue<string>() == "revolveProfile" && entry.Key == "angle";
                var tangent = node["kind"]?.GetValue<string>() == "guidedSketchLoft" && entry.Key is "startTangent" or "endTangent";
                var ratio = node["kind"]?.GetValue<string>() is "extendFace" or "splitFace" || node["kind"]?.GetValue<string>() == "variableFillet" && entry.Key == "positions" || node["kind"]?.GetValue<string>() == "datumPlane" && entry.Key is "xAxis" or "yAxis" || node["kind"]?.GetValue<string>() == "revolveProfile" && entry.Key == "axisDirection" || node["kind"]?.GetValue<string>() == "circleSketch" && entry.Key is "xAxis" or "yAxis";
                // The precedence is tangent, then ratio, then degrees, then mm. Every key of
                // extendFace and splitFace is a ratio, and second counts as degrees on any node
                // whose mode is distanceAngle.
                var unit = tangent ? "mm/t" : ratio ? "ratio" : rotation ? "degrees" : "mm";
                if (entry.Value is JsonValue value && value.TryGetValue<double>(out var number)) yield return new(id, entry.Key, unit, number);
                else if (entry.Value is JsonArray values) for (var i = 0; i < values.Count; i++) if (values[i] is JsonValue nested && nested.TryGetValue<double>(out number)) yield return new(id, entry.Key + "[" + i + "]", unit, number);
            }
        }
    }
}
