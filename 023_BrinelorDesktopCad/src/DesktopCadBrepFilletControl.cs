/*
 * Reads and writes the controlled-fillet settings of a Brep graph held as JSON, and each result is
 * checked by deserializing and validating it. `Append` first adds an ordinary fillet on one seed
 * edge through the shared editing code, then turns that new last node into a controlled fillet
 * that records the whole edge chain, the stop edges and whether propagation is on. `Change` edits
 * those settings on an existing node and leaves all other JSON as it was. `ActiveKeys` tests a
 * stop selection against the chain, and `Cep` makes the text key that both paths use to name an
 * edge.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Changes one controlled-fillet operation in an existing immutable CAD Brep graph.</summary>
public static class DesktopCadBrepFilletControl
{
    /// <summary>
    /// Web defaults give camelCase names, which match the "nodes", "kind" and "parameters" keys
    /// read here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Returns active chain edges in chain order; propagation halts at stop edges.</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyList<string> chain, string seed, bool propagate, IReadOnlyList<string> stops, bool closed = false)
    {
        // A seed that is not in the chain gives -1 and is rejected on the next line, as is a
        // repeated chain edge, a seed that is also a stop, or a stop outside the chain.
        var index = chain.ToList().IndexOf(seed);
        if (index < 0 || chain.Distinct(StringComparer.Ordinal).Count() != chain.Count || stops.Contains(seed) || stops.Any(x => !chain.Contains(x)))
            throw new InvalidDataException("FILLET_STOP_SELECTION_INVALID");
        var active = new HashSet<string>(StringComparer.Ordinal) { seed };
        // From the seed the walk goes left and then right; offsets stop at Count-1, so a closed
        // chain never reaches the seed again.
        if (propagate) foreach (var direction in new[] { -1, 1 })
                for (var offset = 1; offset < chain.Count; offset++)
                {
                    var next = index + direction * offset;
                    // This wraps a negative index; with 5 edges, -1 becomes (-1 % 5 + 5) % 5 = 4.
                    // For chain a..e, seed c and stop e, an open chain gives a,b,c,d.
                    if (closed) next = (next % chain.Count + chain.Count) % chain.Count;
                    else if (next < 0 || next >= chain.Count) break;
                    if (stops.Contains(chain[next])) break;
                    active.Add(chain[next]);
                }
        // The active set is filtered through the chain, so the keys come back in chain order and
        // not in visit order.
        return chain.Where(active.Contains).ToArray();
    }

    public static string Change(string sourceJson, string nodeId, bool propagate, IReadOnlyList<string> stops)
    {
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)!;
        program.Validate();
        var document = JsonNode.Parse(sourceJson)!.AsObject();
        // `Single` throws when no node has this id or when several do.
        var node = document["nodes"]!.AsArray().Single(x => x!["id"]!.GetValue<string>() == nodeId)!;
        if (node["kind"]!.GetValue<string>() != "controlledFillet") throw new InvalidDataException("FILLET_CONTROL_NODE_REQUIRED");
        var p = node["parameters"]!.AsObject();
        // `ToDictionary` throws if two chain edges give the same key.
        var chain = p["chainEdges"]!.AsArray().ToDictionary(x => Cep(x!), x => x!);
        var seed = Cep(p["edges"]![0]!);
        // This call only checks the stops; its result is not used.
        ActiveKeys(chain.Keys.ToArray(), seed, propagate, stops, p["closed"]?.GetValue<bool>() ?? false);
        if (stops.Distinct(StringComparer.Ordinal).Count() != stops.Count) throw new InvalidDataException("FILLET_STOP_SELECTION_INVALID");
        p["propagate"] = propagate;
        // Each stop is copied with `DeepClone` because a JsonNode can belong to one parent only,
        // and the original still sits in chainEdges.
        p["stopEdges"] = new JsonArray(stops.Select(key => chain[key].DeepClone()).ToArray());
        // When nothing changed, the exact source string is returned and the revision is not
        // raised.
        if (JsonNode.DeepEquals(document, JsonNode.Parse(sourceJson))) return sourceJson;
        // `checked` throws OverflowException instead of wrapping round to a negative revision.
        document["revision"] = checked(program.Revision + 1);
        var result = document.ToJsonString(Json);
        JsonSerializer.Deserialize<CadBrepProgram>(result, Json)!.Validate();
        return result;
    }

    public static string Append(string sourceJson, DesktopCadBrepSelection catalog, string seed,
        double radius, bool propagate, IReadOnlyList<string> stopKeys, int version = 3)
    {
        // Runs before any other work, with the requested version.
        CadControlledFilletParameters.Cost(version);
        var chain = catalog.FindFilletChain(seed);
        if (chain is null || !chain.Complete) throw new InvalidOperationException("FILLET_CHAIN_SOURCE_INCOMPLETE");
        // There can be at most 64 stops; each must be a different chain edge and none may be the
        // seed.
        if (stopKeys is null || stopKeys.Count > 64 || stopKeys.Distinct(StringComparer.Ordinal).Count() != stopKeys.Count || stopKeys.Any(x => x == seed || !chain.Keys.Contains(x)))
            throw new InvalidDataException("FILLET_STOP_SELECTION_INVALID");
        // Version 1 can only record a closed chain as a whole.
        if (version == 1 && chain.Closed && (!propagate && chain.Keys.Count > 1 || stopKeys.Count > 0))
            throw new InvalidOperationException("FILLET_STOP_CLOSED_CHAIN_UNSUPPORTED");
        // The appended node is taken to be the last one in the array, and the lines below rewrite
        // it in place.
        var edit = DesktopCadBrepEditing.AppendEdgeFeature(sourceJson, catalog, [seed],
            DesktopCadBrepEdgeFeatureKind.Fillet, radius);
        var document = JsonNode.Parse(edit)!.AsObject();
        var nodes = document["nodes"]!.AsArray();
        var node = nodes[nodes.Count - 1]!;
        node["kind"] = "controlledFillet"; node["version"] = version; var p = node["parameters"]!.AsObject();
        // Only version 2 and later store "closed".
        p["propagate"] = propagate; if (version >= 2) p["closed"] = chain.Closed;
        p["chainEdges"] = Array(chain.Keys); p["stopEdges"] = Array(stopKeys);
        var result = document.ToJsonString(Json);
        JsonSerializer.Deserialize<CadBrepProgram>(result, Json)!.Validate();
        return result;
        // Each key becomes an array of {instance, role} faces taken from the catalog, the form
        // that `Cep` reads back; `Single` throws unless exactly one catalog edge has the key.
        JsonArray Array(IEnumerable<string> keys) => new(keys.Select(key => (JsonNode)new JsonArray(catalog.Edges.Single(x => x.Key == key).Faces.Select(face => (JsonNode)new JsonObject
        {
            ["instance"] = face.Instance.ToString("D"), ["role"] = face.Role
        }).ToArray())).ToArray());
    }

    /// <summary>
    /// Face order does not change the key: the pairs are sorted before joining, so faces
    /// (b,x),(a,y) give "a/y|b/x".
    /// </summary>
    internal static string Cep(JsonNode reference) => string.Join("|", reference.AsArray().Select(x => x!["instance"]!.GetValue<string>() + "/" + x!["role"]!.GetValue<string>()).Order(StringComparer.Ordinal));
}
