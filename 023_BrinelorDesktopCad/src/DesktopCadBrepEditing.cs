/*
 * Appends a fillet or chamfer node to a serialized B-rep program, acting on edges picked from a
 * selection catalog. The source is first deserialized and validated as a typed program. The
 * catalog must then match it by fingerprint and by project, item, revision and output. Each
 * selected edge becomes a pair of face references. The new node is added to a JsonNode copy of the
 * source, becomes the output, and the revision is incremented.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepEditing
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string AppendEdgeFeature(
        string sourceJson,
        DesktopCadBrepSelection catalog,
        System.Collections.Generic.IReadOnlyList<string> selectedKeys,
        DesktopCadBrepEdgeFeatureKind kind,
        double first,
        double? second = null,
        bool flipReference = false,
        int operatorVersion = 1)
    {
        if (operatorVersion is not (1 or 2))
        {
            throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
        }
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        program.Validate();
        if (catalog.SourceFingerprint
                != CadBrepDocumentState.Fingerprint(sourceJson)
            || catalog.Project != program.Project
            || catalog.Item != program.Item
            || catalog.Revision != program.Revision
            || catalog.Output != program.Output)
        {
            throw new InvalidOperationException("BREP_SELECTION_STALE");
        }
        // Between 1 and 64 keys are allowed, and they must be distinct under ordinal comparison.
        // Duplicates or an empty list are rejected.
        if (selectedKeys is null
            || selectedKeys.Count is < 1 or > 64
            || selectedKeys.Distinct(StringComparer.Ordinal).Count()
                != selectedKeys.Count)
        {
            throw new InvalidDataException("BREP_SELECTION_REQUIRED");
        }
        DesktopCadBrepToolCatalog.ValidateEdgeParameters(kind, first, second);
        // Adding a node is refused once the program already counts 256 logical bodies.
        if (program.CountLogicalBodies() >= 256)
        {
            throw new InvalidOperationException("BREP_NODE_LIMIT");
        }
        var edges = new JsonArray();
        foreach (var key in selectedKeys)
        {
            // Each key must match exactly one catalog edge, and that edge must be selectable. An
            // edge must border exactly two faces.
            var matches = catalog.Edges.Where(x => x.Key == key).ToArray();
            if (matches.Length != 1 || !matches[0].Selectable)
            {
                throw new InvalidOperationException("BREP_SELECTION_UNAVAILABLE");
            }
            var faces = matches[0].Faces;
            if (faces.Count != 2)
            {
                throw new InvalidDataException("BREP_SELECTION_IDENTITY");
            }
            // The flipReference flag reverses the face pair, so the other face is written first.
            var ordered = flipReference ? Enumerable.Reverse(faces) : faces;
            edges.Add(new JsonArray(ordered
                .Select(x => (JsonNode)new JsonObject
                {
                    ["instance"] = x.Instance.ToString(),
                    ["role"] = x.Role
                })
                .ToArray()));
        }
        var operation = kind == DesktopCadBrepEdgeFeatureKind.Fillet
            ? "fillet"
            : "chamfer";
        string id;
        // This takes the lowest free ordinal. For example, if "fillet-1" and "fillet-2" exist, the
        // id becomes "fillet-3".
        for (var ordinal = 1;; ordinal++)
        {
            id = operation + "-" + ordinal;
            if (!program.Nodes.Any(x => x.Id == id))
            {
                break;
            }
        }
        var parameters = new JsonObject
        {
            ["edges"] = edges
        };
        if (kind == DesktopCadBrepEdgeFeatureKind.Fillet)
        {
            parameters["radius"] = first;
        }
        else
        {
            // Any chamfer kind other than EqualChamfer or TwoDistanceChamfer is written as
            // "distanceAngle".
            parameters["mode"] = kind == DesktopCadBrepEdgeFeatureKind.EqualChamfer
                ? "equal"
                : kind == DesktopCadBrepEdgeFeatureKind.TwoDistanceChamfer
                    ? "distances"
                    : "distanceAngle";
            parameters["first"] = first;
            // The second parameter may be null, which is written as a JSON null.
            parameters["second"] = second;
        }
        // The edit works on a parsed copy of the original text rather than on the typed program,
        // so the rest of the document is carried over as parsed.
        var root = JsonNode.Parse(sourceJson)!.AsObject();
        var nodes = root["nodes"]!.AsArray();
        nodes.Add(new JsonObject
        {
            ["id"] = id,
            ["instance"] = Guid.NewGuid().ToString(),
            ["kind"] = operation,
            ["version"] = operatorVersion,
            ["inputs"] = new JsonArray([(JsonNode)program.Output]),
            ["parameters"] = parameters
        });
        root["output"] = id;
        // Checked arithmetic makes an overflowing revision throw instead of wrapping.
        root["revision"] = checked(program.Revision + 1);
        return root.ToJsonString(Json);
    }
}
