/*
 * Builds and edits projectTrim programs as JSON trees, and every result is serialized and
 * validated as a CadBrepProgram before it is returned. Create assembles, at revision 0, a surface
 * node and a solved sketch node that feed a trim, which in turn feeds a thicken node used as the
 * output. ChangeRegion switches a trim's keep value and returns the source untouched when the
 * value is unchanged. SetRegion applies the same change to a caller's tree, but only after a
 * validated trial on a deep copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Creates and edits exact single-face projection-trim operations through only the shared Core graph boundary.</summary>
public static class DesktopCadBrepProjection
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Creates one new trim followed by thickening from a supported original face without materializing a mesh.</summary>
    public static string Create(Guid project, Guid item, string surfaceKind, JsonElement surfaceParameters, CadConstrainedSketchDefinition sketch, IReadOnlyList<double> displacement, string keep, double thickness, CancellationToken cancellationToken = default)
    {
        if (surfaceKind is not "bezierFace" and not "nurbsFace") throw new InvalidDataException("PROJECTION_SINGLE_FACE_REQUIRED");
        // Only the magnitude is bounded to 0.0001 to 1000, so -2 passes while 0 and NaN fail.
        if (!double.IsFinite(thickness) || Math.Abs(thickness) is < .0001 or > 1000) throw new InvalidDataException("THICKNESS_INVALID");
        // The sketch is solved first, and the solved definition, not the input one, is stored in
        // the sketch node.
        var solved = CadConstrainedSketchSolver.Solve(sketch, cancellationToken: cancellationToken).Definition;
        var root = new JsonObject
        {
            ["version"] = 1,
            ["project"] = project,
            ["item"] = item,
            ["revision"] = 0,
            ["tolerance"] = 1e-6,
            ["nodes"] = new JsonArray(
                Node("surface", surfaceKind, JsonNode.Parse(surfaceParameters.GetRawText())!),
                Node("sketch", "constrainedSketch", JsonSerializer.SerializeToNode(solved, Json)!),
                Node("trim", "projectTrim", JsonSerializer.SerializeToNode(new { displacement, keep }, Json)!, "surface", "sketch"),
                Node("thicken", "thicken", new JsonObject { ["thickness"] = thickness }, "trim")),
            ["output"] = "thicken"
        };
        // The return value is discarded, so this call can stop creation only by throwing.
        DesktopCadBrepControlPoints.List(root, true, true);
        return Finish(root);
    }

    public static string ChangeRegion(string source, string node, string keep)
    {
        var root = Parse(source);
        var target = Find(root, node);
        // Find runs before this check, so a missing node is reported ahead of a bad keep value.
        if (keep is not ("inside" or "outside")) throw new InvalidDataException("PROJECTION_PARAMETERS_INVALID");
        if (target["parameters"]!["keep"]!.GetValue<string>() == keep) return source;
        SetRegion(root, node, keep);
        // The revision is bumped here and not in SetRegion, so callers of SetRegion handle the
        // revision themselves.
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1L);
        return Finish(root);
    }

    public static void SetRegion(JsonObject source, string node, string keep)
    {
        // Editing and validating a deep copy first means an invalid result throws while source is
        // still unchanged.
        var copy = source.DeepClone().AsObject();
        Find(copy, node)["parameters"]!["keep"] = keep;
        Finish(copy);
        Find(source, node)["parameters"]!["keep"] = keep;
    }

    private static JsonObject Find(JsonObject source, string id) => source["nodes"]!.AsArray().OfType<JsonObject>().SingleOrDefault(n => n["id"]?.GetValue<string>() == id && n["kind"]?.GetValue<string>() == "projectTrim") ?? throw new InvalidDataException("PROJECTION_NODE_REQUIRED");
    /// <summary>
    /// Incoming programs are validated before any edit begins.
    /// </summary>
    private static JsonObject Parse(string source) { var root = JsonNode.Parse(source)!.AsObject(); Finish(root); return root; }
    /// <summary>
    /// Returns the same text that was validated.
    /// </summary>
    private static string Finish(JsonObject source) { var text = source.ToJsonString(Json); JsonSerializer.Deserialize<CadBrepProgram>(text, Json)!.Validate(); return text; }
    private static JsonObject Node(string id, string kind, JsonNode parameters, params string[] inputs) => new() { ["id"] = id, ["instance"] = Guid.NewGuid(), ["kind"] = kind, ["version"] = 1, ["parameters"] = parameters, ["inputs"] = new JsonArray(inputs.Select(i => JsonValue.Create(i)).ToArray()) };
}
