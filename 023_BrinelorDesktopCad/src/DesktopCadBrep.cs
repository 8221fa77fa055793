/*
 * Builds and edits B-rep program JSON for the desktop CAD tool. DesktopCadBrepTrimLoops produces a
 * fixed sample program: a Bezier face, trimmed by an outer and an inner UV loop, then thickened.
 * DesktopCadBrepVariableFillet turns a fillet appended on a single edge into a variable fillet,
 * and inserts or removes stations on an existing one. Both edits change a JsonNode tree, then
 * deserialize the result into CadBrepProgram and validate it before returning the string, so
 * invalid output throws instead of being returned. The checkpoint record and the argument
 * exception carry saved tool state and schema-tagged errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad
{
    /// <summary>
    /// Optional members left null are omitted from the serialized checkpoint rather than written as
    /// null.
    /// </summary>
    public sealed record DesktopCadBrepToolCheckpoint(int Version, string Catalog, Guid WorkspaceId, string Source, IReadOnlyList<DesktopCadBrepSavedCall> Calls, IReadOnlyList<DesktopCadBrepSavedSelection> Selections,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DesktopCadBrepCreationAuthority? Creation = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DesktopCadBrepLocalRegionState? LocalRegion = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<DesktopCadBrepSurfaceAsset>? SurfaceAssets = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DesktopCadBrepLocalTrimState? LocalTrim = null);
    /// <summary>
    /// The code string, which defaults to BREP_TOOL_ARGUMENTS, becomes the exception message, and
    /// Schema travels with it alongside the wrapped cause.
    /// </summary>
    internal sealed class DesktopCadBrepArgumentsException(JsonElement schema, Exception cause, string code = "BREP_TOOL_ARGUMENTS") : InvalidOperationException(code, cause)
    {
        internal JsonElement Schema { get; } = schema;
    }
    public static class DesktopCadBrepTrimLoops
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        public static string Create(Guid project, Guid item)
        {
            // A 3x3 control grid: x is 0, 20 or 40 and y is 0, 15 or 30; z rises by 4 on the last
            // row and 3 on the last column, so corner (2,2) sits at z=7.
            double[][][] points = [.. Enumerable.Range(0, 3).Select(i => Enumerable.Range(0, 3).Select(j => new double[] { 20 * i, 15 * j, (i == 2 ? 4 : 0) + (j == 2 ? 3 : 0) }).ToArray())];
            // An outer five-point UV ring and an inner four-point square; each ring and each UV
            // point gets a fresh Guid, so two calls never produce identical JSON.
            var loops = new[] { new[] { new[] { .10, .20 }, new[] { .65, .10 }, new[] { .90, .50 }, new[] { .70, .90 }, new[] { .10, .80 } }, new[] { new[] { .35, .35 }, new[] { .35, .55 }, new[] { .55, .55 }, new[] { .55, .35 } } }
                .Select(ring => new { Id = Guid.NewGuid(), Uvs = ring.Select(uv => new { Id = Guid.NewGuid(), Uv = uv }).ToArray() }).ToArray();
            // Every node is created at version 1 with its parameters serialized under web
            // defaults, giving camelCase property names.
            static CadBrepNode node(string id, string kind, string[] inputs, object parameters) => new(id, Guid.NewGuid(), kind, 1, inputs, JsonSerializer.SerializeToElement(parameters, Json));
            var nodes = new[]{
                node("surface","bezierFace",[],new { points }),
                node("trimmed","trimFace",["surface"],new { loops }),
                node("thick","thicken",["trimmed"],new { distance=2.0 })};
            var program = new CadBrepProgram(1, project, item, 0, 0.000001, nodes, "thick");
            // The graph budget is checked before serializing, so an over-budget program throws
            // instead of returning JSON.
            DesktopCadBrepGraphBudget.Validate(program);
            return JsonSerializer.Serialize(program, Json);
        }
    }
    public static class DesktopCadBrepVariableFillet
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        public static string Append(string source, DesktopCadBrepSelection catalog, string key, DesktopCadBrepFaceReference start, IReadOnlyList<double> positions, IReadOnlyList<double> radii, bool allowCircular = false)
        {
            var edge = catalog.Edges.SingleOrDefault(x => x.Key == key);
            var chain = catalog.FindFilletChain(key);
            // Only one open, complete chain made of exactly this edge qualifies, and the start
            // face must be one the edge allows for variable fillets.
            if (edge is null || !edge.Selectable || !edge.VariableFilletStartFaces.Contains(start) || chain is null || !chain.Complete || chain.Closed || chain.Keys.Count != 1)
                throw new InvalidOperationException("VARIABLE_FILLET_SINGLE_EDGE_REQUIRED");
            // A normal fillet of radius 1 is appended first; the last node in the array is then
            // rewritten into the variable fillet.
            var json = JsonNode.Parse(DesktopCadBrepEditing.AppendEdgeFeature(source, catalog, [key], DesktopCadBrepEdgeFeatureKind.Fillet, 1)).AsObject();
            var nodes = json["nodes"].AsArray(); var node = nodes[^1];
            // Version 2 marks circular use as allowed; the single radius is dropped because
            // per-station radii replace it.
            node["kind"] = "variableFillet"; node["version"] = allowCircular ? 2 : 1; var parameters = node["parameters"].AsObject(); parameters.Remove("radius");
            parameters["startFace"] = new JsonObject { ["instance"] = start.Instance.ToString("D"), ["role"] = start.Role };
            parameters["positions"] = new JsonArray(positions.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()); parameters["radii"] = new JsonArray(radii.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
            string result = json.ToJsonString(Json); JsonSerializer.Deserialize<CadBrepProgram>(result, Json)!.Validate(); return result;
        }
        public static string ChangeStations(string source, string nodeId, int index, bool insert)
        {
            // The source is validated first and its typed Revision is read here for the increment
            // below.
            var program = JsonSerializer.Deserialize<CadBrepProgram>(source, Json)!; program.Validate();
            var json = JsonNode.Parse(source).AsObject(); var node = json["nodes"].AsArray().Single(x => x!["id"]!.GetValue<string>() == nodeId);
            if (node["kind"]!.GetValue<string>() != "variableFillet") throw new InvalidDataException("VARIABLE_FILLET_PARAMETERS");
            var positions = node["parameters"]!["positions"].AsArray(); var radii = node["parameters"]!["radii"].AsArray();
            if (insert)
            {
                // A new station goes midway between index and index+1, so index must be at most
                // Count-2, and insertion stops once 16 stations exist; positions [0,1] with radii
                // [2,4] at index 0 gain 0.5 and 3.
                if (index < 0 || index >= positions.Count - 1 || positions.Count >= 16) throw new InvalidDataException("VARIABLE_FILLET_STATION_LIMIT");
                double position = (positions[index]!.GetValue<double>() + positions[index + 1]!.GetValue<double>()) / 2;
                double radius = (radii[index]!.GetValue<double>() + radii[index + 1]!.GetValue<double>()) / 2;
                positions.Insert(index + 1, JsonValue.Create(position)); radii.Insert(index + 1, JsonValue.Create(radius));
            }
            else
            {
                // Only interior stations can be removed; the first and last stay, so a two-station
                // fillet has nothing removable.
                if (index <= 0 || index >= positions.Count - 1) throw new InvalidDataException("VARIABLE_FILLET_STATION_LIMIT");
                positions.RemoveAt(index); radii.RemoveAt(index);
            }
            // The increment is checked, so a revision already at int.MaxValue throws
            // OverflowException.
            json["revision"] = checked(program.Revision + 1);
            string result = json.ToJsonString(Json); JsonSerializer.Deserialize<CadBrepProgram>(result, Json)!.Validate(); return result;
        }
    }
}
