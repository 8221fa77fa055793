/*
 * Replaces the parameters of one pathRectSweep node in a serialized BREP program and returns the
 * new JSON text. The new parameters are checked first. An unchanged value returns the source
 * string as given. A real change bumps the revision, and the whole program is then deserialized
 * and validated again.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Changes only the path node parameters; every exact profile input node and identity is preserved.</summary>
public static class DesktopCadBrepPathSweep
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Change(string source, string nodeId, JsonElement parameters)
    {
        CadPathSweepParameters.Validate(parameters);
        var document = System.Text.Json.Nodes.JsonNode.Parse(source)!.AsObject();
        var node = document["nodes"]!.AsArray().SingleOrDefault(n => n?["id"]?.GetValue<string>() == nodeId && n?["kind"]?.GetValue<string>() == "pathRectSweep")
            ?? throw new InvalidDataException("BREP_PATH_NOT_LISTED");
        var next = System.Text.Json.Nodes.JsonNode.Parse(parameters.GetRawText())!;
        if (JsonNode.DeepEquals(node["parameters"], next)) return source;
        node["parameters"] = next;
        // checked turns a revision at long.MaxValue into an OverflowException instead of letting
        // it wrap to a negative value.
        document["revision"] = checked(document["revision"]!.GetValue<long>() + 1);
        JsonSerializer.Deserialize<TorviNia.Core.Procedural.CadBrepProgram>(document, Json)!.Validate();
        return document.ToJsonString(Json);
    }
}
