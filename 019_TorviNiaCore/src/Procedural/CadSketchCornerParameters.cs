/*
 * Checks a sketch fillet or chamfer node. It requires three parameters: two segment ids, a corner
 * id, and either a radius or two distances. The ids must be distinct non-empty GUIDs, and the
 * dimensions must lie within 0.0001 to 1000. It then follows the node's single input to a planar
 * profile, and that profile's single input to a constrained sketch. The sketch must be closed,
 * must contain both segments, must not already use the corner id, and the two segments must meet.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSketchCornerParameters
{
    public static void Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        var radius = node.Kind == "sketchFillet";
        var parameters = node.Parameters;
        // Exactly three properties leaves room for segments, corner and one dimension property. A
        // fillet that carries distances as its third property passes this test but fails later on
        // the missing radius.
        if (node.Kind is not ("sketchFillet" or "sketchChamfer") || node.Version != 1 ||
            parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 3 ||
            !parameters.TryGetProperty("segments", out var pair) || pair.ValueKind != JsonValueKind.Array ||
            pair.GetArrayLength() != 2 || !parameters.TryGetProperty("corner", out var cornerElement))
        {
            throw new InvalidDataException("SKETCH_CORNER_PARAMETERS");
        }

        var first = Identity(pair[0]);
        var second = Identity(pair[1]);
        var corner = Identity(cornerElement);
        if (first == second || first == corner || second == corner)
        {
            throw new InvalidDataException("SKETCH_CORNER_IDENTITY");
        }

        if (radius)
        {
            if (!parameters.TryGetProperty("radius", out var element))
            {
                throw new InvalidDataException("SKETCH_CORNER_PARAMETERS");
            }

            Dimension(element);
        }
        else
        {
            if (!parameters.TryGetProperty("distances", out var distances) ||
                distances.ValueKind != JsonValueKind.Array || distances.GetArrayLength() != 2)
            {
                throw new InvalidDataException("SKETCH_CORNER_DISTANCES");
            }

            foreach (var element in distances.EnumerateArray())
            {
                Dimension(element);
            }
        }

        // Any input count other than one, or an id not found in nodes, leaves profile null.
        // SingleOrDefault throws if two nodes share the id.
        var profile = node.Inputs.Count == 1
            ? nodes.SingleOrDefault(n => n.Id == node.Inputs[0])
            : null;
        var definition = profile is { Kind: "planarProfile", Version: 1, Inputs.Count: 1 }
            ? nodes.SingleOrDefault(n => n.Id == profile.Inputs[0] && n.Kind == "constrainedSketch")
            : null;
        if (definition is null)
        {
            throw new InvalidDataException("SKETCH_CORNER_PROFILE_REQUIRED");
        }

        var sketch = CadConstrainedSketchDefinition.Read(definition.Parameters);
        if (!sketch.Closed)
        {
            throw new InvalidDataException("CLOSED_SKETCH_REQUIRED");
        }

        var a = sketch.Segments.SingleOrDefault(s => s.Id == first);
        var b = sketch.Segments.SingleOrDefault(s => s.Id == second);
        // The corner id must be new, so it may not collide with an existing segment id.
        if (a is null || b is null || sketch.Segments.Any(s => s.Id == corner))
        {
            throw new InvalidDataException("SKETCH_CORNER_IDENTITY");
        }

        // The pair is accepted when a's Points[3] equals b's Points[0], or b's Points[3] equals
        // a's Points[0]. Either listing order of the two segments therefore works.
        if (a.Points[3] != b.Points[0] && b.Points[3] != a.Points[0])
        {
            throw new InvalidDataException("SKETCH_CORNER_ADJACENCY");
        }
    }

    private static Guid Identity(JsonElement value)
    {
        // Only the hyphenated D format parses. Braces or 32 digits without hyphens fail, and so
        // does the all-zero GUID.
        if (value.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(value.GetString(), "D", out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("SKETCH_CORNER_IDENTITY");
        }

        return id;
    }

    private static void Dimension(JsonElement element)
    {
        // The range is inclusive: 0.0001 and 1000 pass, while 0 and negative values fail.
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetDouble(out var value) || !double.IsFinite(value) ||
            value is < 0.0001 or > 1000)
        {
            throw new InvalidDataException("SKETCH_CORNER_DIMENSION_RANGE");
        }
    }
}
