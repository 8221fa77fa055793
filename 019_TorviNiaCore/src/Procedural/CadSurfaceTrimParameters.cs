/*
 * Checks a trim node that cuts one version-1 face with one to five loops of parametric vertices.
 * Each loop and each vertex carries a GUID id. All ids go into one shared set, so no id may repeat
 * anywhere in the node. The total vertex count across all loops is capped, and 256 is returned
 * when every check passes.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSurfaceTrimParameters
{
    public static int Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(node); ArgumentNullException.ThrowIfNull(nodes);
        if (node.Version != 1 || node.Inputs.Count != 1 ||
            nodes.SingleOrDefault(n => n.Id == node.Inputs[0]) is not
                { Version: 1, Kind: "bezierFace" or "nurbsFace" or "boundaryPatch" or "ruledFace" or "extendFace" or "fillBoundary" })
            throw new InvalidDataException("TRIM_LOOP_INPUT");
        var parameters = node.Parameters;
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 1 ||
            !parameters.TryGetProperty("loops", out var loops) || loops.ValueKind != JsonValueKind.Array ||
            loops.GetArrayLength() is < 1 or > 5)
            throw new InvalidDataException("TRIM_LOOP_PARAMETERS");
        var identities = new HashSet<Guid>();
        var totalVertices = 0;
        foreach (var loop in loops.EnumerateArray())
        {
            // A loop has exactly two keys: vertices, holding 3 to 16 entries, and the id that
            // ReadIdentity requires.
            if (loop.ValueKind != JsonValueKind.Object || loop.EnumerateObject().Count() != 2 ||
                !loop.TryGetProperty("vertices", out var vertices) || vertices.ValueKind != JsonValueKind.Array ||
                vertices.GetArrayLength() is < 3 or > 16)
                throw new InvalidDataException("TRIM_LOOP_PARAMETERS");
            ReadIdentity(loop, identities); totalVertices += vertices.GetArrayLength();
            // The cap is checked as each loop is counted: loops of 16 and 16 reach 32 and pass,
            // and a third loop of 3 makes 35 and fails.
            if (totalVertices > 32) throw new InvalidDataException("TRIM_LOOP_LIMIT");
            foreach (var vertex in vertices.EnumerateArray())
            {
                // Each vertex has exactly an id and a uv pair, and both coordinates must lie
                // within the unit square.
                if (vertex.ValueKind != JsonValueKind.Object || vertex.EnumerateObject().Count() != 2 ||
                    !vertex.TryGetProperty("uv", out var uv) || uv.ValueKind != JsonValueKind.Array || uv.GetArrayLength() != 2)
                    throw new InvalidDataException("TRIM_LOOP_PARAMETERS");
                ReadIdentity(vertex, identities);
                foreach (var axis in uv.EnumerateArray())
                    if (axis.ValueKind != JsonValueKind.Number || !axis.TryGetDouble(out var value) ||
                        !double.IsFinite(value) || value < 0d || value > 1d)
                        throw new InvalidDataException("TRIM_LOOP_PARAMETERS");
            }
        }
        return 256;
    }
    private static void ReadIdentity(JsonElement value, HashSet<Guid> identities)
    {
        // The id must parse in hyphenated D form, must not be empty and must print back as the
        // same text, so uppercase hex is refused. Add returning false catches a reused id.
        if (!value.TryGetProperty("id", out var item) || item.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(item.GetString(), "D", out var id) || id == Guid.Empty ||
            id.ToString("D") != item.GetString() || !identities.Add(id))
            throw new InvalidDataException("TRIM_LOOP_IDENTITY");
    }
}
