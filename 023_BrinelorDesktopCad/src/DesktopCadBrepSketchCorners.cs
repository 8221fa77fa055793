/*
 * Finds and inserts 2D fillets or chamfers at the corners of a sketch inside a serialized B-rep
 * program. List only recognises a chain of exactly three nodes: a constrained sketch feeds a
 * planar profile, which feeds an extrude that is the output. The sketch must also be closed with
 * at least three segments. Each choice is one pair of adjacent segments, stamped with a
 * fingerprint of the source text. Insert calls List again on the same text, so a choice taken from
 * an older text is refused. It then places a new corner node between the profile and the extrude,
 * raises the revision, and validates the result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepSketchCornerChoice(
    string SourceFingerprint,
    Guid First,
    Guid Second,
    int Ordinal);

public static class DesktopCadBrepSketchCorner
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IReadOnlyList<DesktopCadBrepSketchCornerChoice> List(string source)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json)!;
        program.Validate();
        // Any other program shape gives an empty list rather than an error. Single throws if a
        // node has more or fewer than one input.
        if (program.Nodes.Count != 3 ||
            program.Nodes[0].Kind != "constrainedSketch" ||
            program.Nodes[1].Kind != "planarProfile" ||
            program.Nodes[2].Kind != "extrudeProfile" ||
            program.Output != program.Nodes[2].Id ||
            program.Nodes[1].Inputs.Single() != program.Nodes[0].Id ||
            program.Nodes[2].Inputs.Single() != program.Nodes[1].Id)
            return Array.Empty<DesktopCadBrepSketchCornerChoice>();
        var sketch = CadConstrainedSketchDefinition.Read(
            program.Nodes[0].Parameters);
        if (!sketch.Closed || sketch.Segments.Count < 3)
            return Array.Empty<DesktopCadBrepSketchCornerChoice>();
        var fingerprint = CadBrepDocumentState.Fingerprint(source);
        // For segments A, B and C this yields (A,B,1), (B,C,2) and (C,A,3); the modulo closes the
        // loop back to the first segment.
        return sketch.Segments.Select((segment, i) => new
            DesktopCadBrepSketchCornerChoice(
                fingerprint,
                segment.Id,
                sketch.Segments[(i + 1) % sketch.Segments.Count].Id,
                i + 1)).ToArray();
    }

    public static string Insert(
        string source,
        DesktopCadBrepSketchCornerChoice selected,
        bool chamfer,
        double first = 2,
        double second = 2)
    {
        // Record equality compares all four fields, including the fingerprint, so any change to
        // the source text makes an earlier choice stale.
        if (!List(source).Contains(selected))
            throw new InvalidOperationException("SKETCH_CORNER_SELECTION_STALE");
        // The second distance is checked only for a chamfer; a fillet uses first as its radius and
        // ignores second.
        if (!double.IsFinite(first) || first < 0.0001 || first > 1000 ||
            (chamfer && (!double.IsFinite(second) || second < 0.0001 ||
                second > 1000)))
            throw new InvalidDataException("SKETCH_CORNER_DIMENSION_RANGE");
        var root = JsonNode.Parse(source)!.AsObject();
        var nodes = root["nodes"]!.AsArray();
        var prefix = chamfer ? "sketch-chamfer" : "sketch-fillet";
        // Takes the lowest free suffix. For example, if sketch-fillet-1 already exists, the new id
        // is sketch-fillet-2.
        int ordinal = 1;
        while (nodes.Any(n => n!["id"]!.GetValue<string>() == $"{prefix}-{ordinal}"))
            ordinal++;
        var identity = $"{prefix}-{ordinal}";
        var parameters = new JsonObject
        {
            ["segments"] = new JsonArray(
                selected.First.ToString("D"),
                selected.Second.ToString("D")),
            ["corner"] = Guid.NewGuid().ToString("D")
        };
        if (chamfer)
            parameters["distances"] = new JsonArray(first, second);
        else
            parameters["radius"] = first;
        // The extrude gets a fresh instance id and now reads from the new node. This must happen
        // before the insert, while index 2 still holds the extrude.
        nodes[2]!["instance"] = Guid.NewGuid().ToString("D");
        nodes[2]!["inputs"] = new JsonArray(identity);
        nodes.Insert(2, new JsonObject
        {
            ["id"] = identity,
            ["instance"] = Guid.NewGuid().ToString("D"),
            ["kind"] = chamfer ? "sketchChamfer" : "sketchFillet",
            ["version"] = 1,
            ["inputs"] = new JsonArray(nodes[1]!["id"]!.GetValue<string>()),
            ["parameters"] = parameters
        });
        // checked makes a revision overflow throw instead of wrapping.
        root["revision"] = checked(root["revision"]!.GetValue<long>() + 1);
        var candidate = root.ToJsonString(Json);
        // Deserializing and validating the edited text makes Insert throw rather than return a
        // program that fails Validate.
        JsonSerializer.Deserialize<CadBrepProgram>(candidate, Json)!.Validate();
        return candidate;
    }
}
