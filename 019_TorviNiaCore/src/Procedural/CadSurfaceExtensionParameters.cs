/*
 * Checks an extend-surface node. It must take one version-1 face node and give four parametric
 * bounds that go past the face's unit range on at least one side, and it returns 256 on success.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSurfaceExtensionParameters
{
    private static readonly string[] Fields = ["uStart", "uEnd", "vStart", "vEnd"];

    public static int Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(nodes);
        // A missing input id fails the pattern. Two nodes sharing the id make SingleOrDefault
        // throw.
        if (node.Inputs.Count != 1 ||
            nodes.SingleOrDefault(n => n.Id == node.Inputs[0]) is not
                { Version: 1, Kind: "bezierFace" or "nurbsFace" or "boundaryPatch" or "ruledFace" })
            throw new InvalidDataException("EXTENSION_INPUT_UNSUPPORTED");
        var parameters = node.Parameters;
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != Fields.Length ||
            Fields.Any(key => !parameters.TryGetProperty(key, out _)))
            throw new InvalidDataException("PARAMETERS_INVALID");
        var extends = false;
        for (var index = 0; index < Fields.Length; index++)
        {
            var field = parameters.GetProperty(Fields[index]);
            // Even indices are start bounds, allowed from −1 to 0; odd indices are end bounds,
            // from 1 to 2.
            var lower = index % 2 == 0;
            if (field.ValueKind != JsonValueKind.Number || !field.TryGetDouble(out var value) ||
                !double.IsFinite(value) || value < (lower ? -1 : 1) || value > (lower ? 0 : 2))
                throw new InvalidDataException("EXTENSION_RANGE");
            // A bound left at 0 for a start or 1 for an end extends nothing, and all four at those
            // values is rejected.
            extends |= value != (lower ? 0 : 1);
        }
        if (!extends) throw new InvalidDataException("EXTENSION_EMPTY");
        return 256;
    }
}
