/*
 * Rewrites fillet and chamfer edge selectors in a feature plan so that they follow a host box's
 * parameters instead of fixed coordinates. TryRebind compares two compiled graphs of the plan. For
 * each selector, Matches finds the box edge it hit in the original graph, using numeric box
 * extents from Bounds and expression values from Number. When that edge is found exactly once
 * there but the candidate graph's selector finds nothing, TryRebind writes center and length
 * expressions, built from SymbolicBounds and Op, back into the plan.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.AiServer.Contracts;

public static class CadFeatureSelectorRebinding
{
    /// <summary>
    /// Mutates plan in place and returns true if at least one edge selector was rewritten. Both
    /// compilations must hold operations whose ids match the plan's feature ids, and each fillet or
    /// chamfer names its host as its first input. Features whose host is not a box or box_bounds
    /// feature are skipped.
    /// </summary>
    public static bool TryRebind(CadFeaturePlanCompilation original, CadFeaturePlanCompilation candidate, JsonObject plan)
    {
        bool changed = false;
        var og = Operations(original.Graph);
        var cg = Operations(candidate.Graph);
        // Plan features are keyed by id, so a duplicate id makes ToDictionary throw.
        var features = plan["features"]!.AsArray().OfType<JsonObject>().ToDictionary(x => x["id"]!.GetValue<string>());
        foreach (var feature in features.Values.Where(x => x["type"]!.GetValue<string>() is "fillet" or "chamfer"))
        {
            var host = feature["inputs"]![0]!.GetValue<string>();
            if (!features.TryGetValue(host, out var primitive) || primitive["type"]!.GetValue<string>() is not ("box" or "box_bounds")) continue;
            var bounds = Bounds(host, og, original.Graph);
            var cb = Bounds(host, cg, candidate.Graph);
            var symbolic = SymbolicBounds(primitive);
            var oldEdges = og[feature["id"]!.GetValue<string>()].GetProperty("params").GetProperty("edges");
            var newEdges = cg[feature["id"]!.GetValue<string>()].GetProperty("params").GetProperty("edges");
            var edgeIndex = 0;
            foreach (var descriptor in oldEdges.EnumerateArray())
            {
                // Old and new selectors are paired by position: the candidate's edges array is
                // read at the same index as the original's.
                var after = newEdges[edgeIndex];
                var matches = Matches(bounds, descriptor, original.Graph);
                // Rebinding happens only when the old selector is unambiguous, hitting exactly one
                // box edge, and the same selector no longer lands on any edge of the candidate
                // box.
                if (matches.Count == 1 && Matches(cb, after, candidate.Graph).Count == 0)
                {
                    var edge = matches[0];
                    var target = feature["params"]!["edges"]![edgeIndex]!.AsObject();
                    var center = new JsonArray();
                    for (var axis = 0; axis < 3; axis++)
                        center.Add(axis == edge.Axis ? Op("div", Op("add", symbolic.Minimum[axis], symbolic.Maximum[axis]), JsonValue.Create(2)!) : (edge.Sides[axis] == 0 ? symbolic.Minimum[axis] : symbolic.Maximum[axis]).DeepClone());
                    target["center"] = center;
                    target["length"] = Op("sub", symbolic.Maximum[edge.Axis], symbolic.Minimum[edge.Axis]);
                    changed = true;
                }
                edgeIndex++;
            }
        }
        return changed;
    }

    private sealed record Edge(int Axis, int[] Sides);
    /// <summary>
    /// Tests all 12 edges of the axis-aligned box against a LINE selector: for each axis, the four
    /// edges parallel to it, picked by min or max on the other two axes. An edge counts when its
    /// midpoint lies within tolerance (Euclidean) of the selector center and its length is within
    /// tolerance of the selector length. Example: bounds (-5,-2,0)..(5,2,6) with axis 0, first 1,
    /// second 0 give midpoint (0,2,0) and length 10. Non-LINE selectors give an empty list.
    /// </summary>
    private static List<Edge> Matches((double[] Minimum, double[] Maximum) bounds, JsonElement selector, JsonElement graph)
    {
        var result = new List<Edge>();
        if (selector.GetProperty("kind").GetString() != "LINE") return result;
        var center = selector.GetProperty("center").EnumerateArray().Select(x => Number(x, graph)).ToArray();
        var length = Number(selector.GetProperty("length"), graph);
        var tol = Number(selector.GetProperty("tolerance"), graph);
        for (var axis = 0; axis < 3; axis++)
        {
            for (var first = 0; first < 2; first++)
            for (var second = 0; second < 2; second++)
            {
                var sides = new int[3];
                // The edge's own axis stays at side 0 and is unused. Only the two perpendicular
                // axes carry a side choice.
                sides[(axis+1)%3] = first; sides[(axis+2)%3] = second;
                double distance = 0;
                for (var i=0;i<3;i++)
                {
                    var value = i == axis ? (bounds.Minimum[i] + bounds.Maximum[i]) / 2 : (sides[i] == 0 ? bounds.Minimum[i] : bounds.Maximum[i]);
                    distance += Math.Pow(value - center[i], 2);
                }
                if (Math.Sqrt(distance) <= tol && Math.Abs(bounds.Maximum[axis] - bounds.Minimum[axis] - length) <= tol)
                    result.Add(new Edge(axis, sides));
            }
        }
        return result;
    }

    private static Dictionary<string, JsonElement> Operations(JsonElement graph)
        => graph.GetProperty("operations").EnumerateArray().ToDictionary(x => x.GetProperty("id").GetString()!);
    /// <summary>
    /// Numeric box extents are centered on the origin in x and y and run from 0 to height in z.
    /// Width 10, depth 4 and height 6 give (-5,-2,0)..(5,2,6). A transform adds its translation and
    /// is unwrapped once to its first input, which must carry width, depth and height.
    /// </summary>
    private static (double[] Minimum, double[] Maximum) Bounds(string id, Dictionary<string, JsonElement> operations, JsonElement graph)
    {
        var operation = operations[id];
        var translation = new double[] {0,0,0};
        if (operation.GetProperty("type").GetString() == "transform")
        {
            var t = operation.GetProperty("params").GetProperty("translation");
            translation = t.EnumerateArray().Select(x => Number(x, graph)).ToArray();
            operation = operations[operation.GetProperty("inputs")[0].GetString()!];
        }
        var p = operation.GetProperty("params");
        var width = Number(p.GetProperty("width"), graph);
        var depth = Number(p.GetProperty("depth"), graph);
        var height = Number(p.GetProperty("height"), graph);
        return (new[] {-width/2+translation[0], -depth/2+translation[1], translation[2]}, new[] {width/2+translation[0], depth/2+translation[1], height+translation[2]});
    }
    /// <summary>
    /// Gives the same extents as Bounds, but as plan expressions. A box_bounds feature returns
    /// copies of its min and max arrays. A box returns 0 - width/2, 0 - depth/2, 0 and width/2,
    /// depth/2, height. No translation is applied.
    /// </summary>
    private static (JsonNode[] Minimum, JsonNode[] Maximum) SymbolicBounds(JsonObject primitive)
    {
        var p = primitive["params"]!;
        if (primitive["type"]!.GetValue<string>() == "box_bounds")
            return (p["min"]!.AsArray().Select(x => x!.DeepClone()).ToArray(), p["max"]!.AsArray().Select(x => x!.DeepClone()).ToArray());
        var hw = Op("div", p["width"]!, JsonValue.Create(2)!);
        var hd = Op("div", p["depth"]!, JsonValue.Create(2)!);
        return (new JsonNode[] {Op("sub", JsonValue.Create(0)!, hw), Op("sub", JsonValue.Create(0)!, hd), JsonValue.Create(0)!}, new JsonNode[] {hw, hd, p["height"]!.DeepClone()});
    }
    /// <summary>
    /// Arguments are deep-cloned because a JsonNode can belong to only one parent, and the same
    /// plan nodes are reused across several expressions.
    /// </summary>
    private static JsonObject Op(string op, JsonNode left, JsonNode right) => new() { ["op"] = op, ["args"] = new JsonArray(left.DeepClone(), right.DeepClone()) };
    /// <summary>
    /// A JSON number is returned as is. An object with a parameter key reads
    /// graph.parameters[name].value. Anything else is an op whose args are evaluated recursively:
    /// add, mul, min and max use all args, while sub and div use only the first two. Nesting deeper
    /// than 12 throws.
    /// </summary>
    private static double Number(JsonElement expression, JsonElement graph, int depth = 0)
    {
        if (depth > 12) throw new InvalidDataException("EXPRESSION_DEPTH_LIMIT");
        if (expression.ValueKind == JsonValueKind.Number) return expression.GetDouble();
        if (expression.TryGetProperty("parameter", out var parameter)) return graph.GetProperty("parameters").GetProperty(parameter.GetString()!).GetProperty("value").GetDouble();
        var args = expression.GetProperty("args").EnumerateArray().Select(x => Number(x, graph, depth + 1)).ToArray();
        return expression.GetProperty("op").GetString() switch { "add" => args.Sum(), "sub" => args[0] - args[1], "mul" => args.Aggregate(1d, (a, b) => a * b), "div" => args[0] / args[1], "min" => args.Min(), "max" => args.Max(), _ => throw new InvalidDataException("EXPRESSION_INVALID") };
    }
}
