/*
 * Checks face-intersection nodes and the split nodes that consume them. An intersectFaces node
 * takes two distinct face inputs and an empty parameter object and returns 256. A splitFace node
 * takes a face, an intersectFaces node built from that same face and a keep point, and returns 0.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSurfaceIntersectionParameters
{
    public static int Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(node); ArgumentNullException.ThrowIfNull(nodes);
        if (node.Inputs.Count != 2 || node.Inputs[0] == node.Inputs[1])
            throw new InvalidDataException("INTERSECTION_INPUTS");
        var first = nodes.SingleOrDefault(n => n.Id == node.Inputs[0]);
        var second = nodes.SingleOrDefault(n => n.Id == node.Inputs[1]);
        // The first input must be a face for both kinds; the second input is checked separately
        // for each kind.
        if (!IsFace(first)) throw new InvalidDataException("INTERSECTION_FACE_UNSUPPORTED");
        var parameters = node.Parameters;
        if (parameters.ValueKind != JsonValueKind.Object) throw new InvalidDataException("INTERSECTION_PARAMETERS");
        if (node.Kind == "intersectFaces")
        {
            if (!IsFace(second)) throw new InvalidDataException("INTERSECTION_FACE_UNSUPPORTED");
            if (parameters.EnumerateObject().Any()) throw new InvalidDataException("INTERSECTION_PARAMETERS");
            return 256;
        }
        // A kind other than the two handled here ends up in this check. So does a split whose
        // second input is not an intersection that uses the split's first input.
        if (node.Kind != "splitFace" || second is not
            { Version: 1, Kind: "intersectFaces" } || !second.Inputs.Contains(node.Inputs[0], StringComparer.Ordinal))
            throw new InvalidDataException("INTERSECTION_SOURCE_MISMATCH");
        // keepU and keepV are the only keys, and each must lie from 0 to 1.
        if (parameters.EnumerateObject().Count() != 2 || !ValidPosition(parameters, "keepU") || !ValidPosition(parameters, "keepV"))
            throw new InvalidDataException("INTERSECTION_KEEP_POINT");
        return 0;
    }

    /// <summary>
    /// Accepts extended and boundary-filled faces as well as primitive ones, all at version 1.
    /// </summary>
    private static bool IsFace(CadBrepNode? node) => node is
        { Version: 1, Kind: "bezierFace" or "nurbsFace" or "boundaryPatch" or "ruledFace" or "extendFace" or "fillBoundary" };

    private static bool ValidPosition(JsonElement parameters, string key) =>
        parameters.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number &&
        item.TryGetDouble(out var value) && double.IsFinite(value) && value is >= 0d and <= 1d;
}
