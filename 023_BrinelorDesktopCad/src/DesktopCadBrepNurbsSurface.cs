/*
 * Replaces the whole parameter object of one nurbsFace node. It edits the raw JSON tree so the
 * rest of the document keeps its form. The program is validated before the edit and its graph
 * budget after it, and the revision rises only when the parameters really differ.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepNurbsSurface
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static string Change(string source, string nodeId, JsonElement parameters)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        if (!program.Nodes.Any(node => node.Id == nodeId && node.Kind == "nurbsFace")) throw new InvalidDataException("BREP_NURBS_NOT_LISTED");
        CadNurbsSurfaceParameters.Validate(parameters);
        var document = JsonNode.Parse(source)!.AsObject();
        // Single throws if more than one node carries this id.
        var node = document["nodes"]!.AsArray().Single(node => node!["id"]!.GetValue<string>() == nodeId)!.AsObject();
        var candidate = JsonNode.Parse(parameters.GetRawText())!;
        // An identical object returns the original string, so an edit that changes nothing keeps
        // the revision.
        if (JsonNode.DeepEquals(node["parameters"], candidate)) return source;
        node["parameters"] = candidate;
        // checked makes an overflowing revision throw instead of wrapping.
        document["revision"] = checked(program.Revision + 1);
        DesktopCadBrepGraphBudget.Validate(JsonSerializer.Deserialize<CadBrepProgram>(document, Json)!);
        return document.ToJsonString(Json);
    }
}
