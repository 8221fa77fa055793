/*
 * Edits a serialized BRep program by appending one fullRound or faceFillet node over a three-face
 * chain. It also converts that chain to and from two adjacent face pairs. Append parses and
 * validates the program, confirms the selection catalog came from this exact source, and checks
 * adjacency through selectable edges. It then edits the raw JSON tree, so fields outside
 * CadBrepProgram survive, makes the new node the output and bumps the revision. The result is
 * validated again before it is returned, and the input string is left untouched.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
/// <summary>Accepts and atomically appends one existing fullRound or faceFillet to a current bundle source JSON.</summary>
public static class DesktopCadBrepFaceRound
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Appends one existing fullRound or faceFillet over a contiguous expected Brep face chain.</summary>
    public static string Append(string source, DesktopCadBrepSelection catalog, IReadOnlyList<DesktopCadBrepFaceReference> faces, bool fullRound, double radius = 4)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json)!;
        program.Validate();
        // The catalog is stale unless the fingerprint of this exact text, project, item, revision
        // and output all match.
        if (catalog.SourceFingerprint != CadBrepDocumentState.Fingerprint(source) || catalog.Project != program.Project || catalog.Item != program.Item || catalog.Revision != program.Revision || catalog.Output != program.Output) throw new InvalidOperationException("BREP_SELECTION_STALE");
        // Programs with more than 252 logical bodies are rejected before anything is added.
        if (program.CountLogicalBodies() > 252) throw new InvalidOperationException("BREP_NODE_LIMIT");
        // actual selectable faces need a real common edge plus face1/face2 and face2/face3 adjacency
        if (faces.Count != 3 || faces.Distinct().Count() != 3 || faces.Any(face => !program.Nodes.Any(n => n.Instance == face.Instance))
            || !catalog.Edges.Any(e => e.Selectable && e.Faces.Contains(faces[0]) && e.Faces.Contains(faces[1]))
            || !catalog.Edges.Any(e => e.Selectable && e.Faces.Contains(faces[1]) && e.Faces.Contains(faces[2]))) throw new InvalidOperationException("FACE_ROUND_FACE_CHAIN_REQUIRED");
        // The radius is ignored for fullRound. For a fillet it must be finite and within
        // 0.0001–1000 inclusive, so 0.00005 fails.
        if (!fullRound && (!double.IsFinite(radius) || radius is < .0001 or > 1000)) throw new InvalidDataException("FACE_ROUND_RADIUS_RANGE");
        var parameters = new JsonObject { ["faces"] = JsonSerializer.SerializeToNode(faces, Json) };
        if (!fullRound) parameters["radius"] = radius;
        CadFaceRoundParameters.Validate(JsonSerializer.SerializeToElement(parameters, Json), fullRound);
        // Takes the lowest free number: if only face-fillet-2 exists, the new id is face-fillet-1;
        // if -1 and -2 exist, it is face-fillet-3.
        var prefix = fullRound ? "full-round" : "face-fillet"; var index = 1; while (program.Nodes.Any(n => n.Id == prefix + "-" + index)) index++;
        var id = prefix + "-" + index; var doc = JsonNode.Parse(source)!.AsObject();
        var nodes = doc["nodes"]!.AsArray();
        // The single input is the previous output, so the new operation applies to the whole prior
        // result.
        nodes.Add(new JsonObject { ["id"] = id, ["instance"] = Guid.NewGuid().ToString("D"), ["kind"] = fullRound ? "fullRound" : "faceFillet",
            ["version"] = 1, ["inputs"] = new JsonArray(program.Output), ["parameters"] = parameters });
        // The addition is checked, so a maximal revision throws instead of wrapping around.
        doc["output"] = id; doc["revision"] = checked(program.Revision + 1);
        var serialized = doc.ToJsonString(Json);
        // Parses the edited text again and validates it, so a bad edit throws instead of being
        // returned.
        JsonSerializer.Deserialize<CadBrepProgram>(serialized, Json)!.Validate();
        return serialized;
    }
    /// <summary>Converts strict immutable faces [left,middle,right] into stable adjacent-pair rebind input.</summary>
    public static JsonArray SelectionPairs(JsonNode faces)
    {
        var values = faces.AsArray();
        // Only a chain of exactly three faces is accepted.
        if (values.Count != 3) throw new InvalidDataException("FACE_ROUND_PARAMETERS");
        // [a,b,c] becomes [[a,b],[b,c]]. Values are deep-cloned because a JsonNode can belong to
        // only one parent.
        return new JsonArray { new JsonArray { values[0]!.DeepClone(), values[1]!.DeepClone() }, new JsonArray { values[1]!.DeepClone(), values[2]!.DeepClone() } };
    }
    /// <summary>Reconstructs the immutable face chain only from adjacent pairs sharing their middle face.</summary>
    public static JsonArray FacesFromPairs(JsonNode pairs)
    {
        var values = pairs.AsArray();
        // Requires exactly two arrays of two elements whose shared middle values are deeply equal.
        // [[a,b],[b,c]] becomes [a,b,c], while [[a,b],[d,c]] throws.
        if (values is not [JsonArray first, JsonArray second] || first is not [_, var shared] || second is not [var sharedAgain, _] || !JsonNode.DeepEquals(shared, sharedAgain)) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        return new JsonArray { first[0]!.DeepClone(), first[1]!.DeepClone(), second[1]!.DeepClone() };
    }
}
