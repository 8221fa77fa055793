/*
 * Validates the JSON parameters of face-region nodes and returns how many control values the
 * region uses. Validate picks one of three forms: localRegionPatch version 2 is rational, with
 * eleven keys; any other localRegionPatch uses a plain pole grid; any other kind uses a single
 * height. In every form the node needs exactly one input, a version 1 box, and its face must name
 * that box's instance with role Top. ValidateRationalDefinition and ValidatePoles are public, so a
 * NURBS definition or a pole grid can also be checked on its own.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Procedural;

public static class CadFaceRegionParameters
{
    /// <summary>
    /// Together with face, uRange and vRange, these eight keys make up the eleven a rational node
    /// must have.
    /// </summary>
    private static readonly string[] NurbsKeys = ["poles", "weights", "uDegree", "vDegree", "uKnots", "vKnots", "uMultiplicities", "vMultiplicities"];

    public static int Validate(CadBrepNode node, IReadOnlyList<CadBrepNode> nodes)
    {
        var parameters = node.Parameters;
        bool local = node.Kind == "localRegionPatch";
        bool rational = local && node.Version == 2;
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != (rational ? 11 : 4) ||
            !parameters.TryGetProperty("face", out JsonElement face) ||
            !parameters.TryGetProperty("uRange", out JsonElement u) ||
            !parameters.TryGetProperty("vRange", out JsonElement v) ||
            !parameters.TryGetProperty(local ? "poles" : "height", out JsonElement capability))
            throw new InvalidDataException("FACE_REGION_PARAMETERS");
        // The list pattern accepts only a single input; none or several fail.
        if (node.Inputs is not [var source])
            throw new InvalidDataException("FACE_REGION_STANDARD_BOX_REQUIRED");
        // SingleOrDefault throws rather than picking one if two nodes share the input's id.
        CadBrepNode? box = nodes.SingleOrDefault(n => n.Id == source);
        if (box is null || box.Kind != "box" || box.Version != 1)
            throw new InvalidDataException("FACE_REGION_STANDARD_BOX_REQUIRED");
        // The face object must have exactly two properties, and its instance is compared against
        // the box GUID in hyphenated "D" form.
        if (face.ValueKind != JsonValueKind.Object || face.EnumerateObject().Count() != 2 ||
            !face.TryGetProperty("instance", out JsonElement instance) ||
            instance.ValueKind != JsonValueKind.String || instance.GetString() != box.Instance.ToString("D") ||
            !face.TryGetProperty("role", out JsonElement role) || role.ValueKind != JsonValueKind.String ||
            role.GetString() != "Top")
            throw new InvalidDataException("FACE_REGION_SOURCE_REQUIRED");
        ValidateInterval(u); ValidateInterval(v);
        if (rational)
        {
            if (NurbsKeys.Any(key => !parameters.TryGetProperty(key, out _)))
                throw new InvalidDataException("FACE_REGION_PARAMETERS");
            // Only the NURBS keys are copied into the definition, so face and ranges do not reach
            // the surface validation.
            return ValidateRationalDefinition(JsonSerializer.SerializeToElement(NurbsKeys
                .ToDictionary(key => key, key => parameters.GetProperty(key))));
        }
        if (local) return ValidatePoles(capability);
        // The height form has a fixed control count of 49, whatever the height in [-16, 16].
        if (!Number(capability, -16, 16, out _)) throw new InvalidDataException("FACE_REGION_HEIGHT");
        return 49;
    }

    public static int ValidateRationalDefinition(JsonElement definition)
    {
        CadNurbsSurfaceParameters.Validate(definition);
        JsonElement poles = definition.GetProperty("poles");
        int count = ValidatePoles(poles);
        int u = poles.GetArrayLength(), v = poles[0].GetArrayLength();
        // Each axis must be a single span: degree is control count minus one and there are exactly
        // two knots, so a 7 by 9 grid needs uDegree 6 and vDegree 8.
        foreach ((string axis, int controls) in new[] { ("u", u), ("v", v) })
            if (definition.GetProperty($"{axis}Degree").GetInt32() != controls - 1 ||
                definition.GetProperty($"{axis}Knots").GetArrayLength() != 2)
                throw new InvalidDataException("LOCAL_REGION_SINGLE_SPAN_REQUIRED");
        JsonElement weights = definition.GetProperty("weights");
        for (int i = 0; i < u; i++) for (int j = 0; j < v; j++)
        {
            // Pole x and y must equal i/(u-1) and j/(v-1) exactly here, where ValidatePoles
            // allowed 1e-12. For u = 7 and i = 3, x must be 0.5.
            if (poles[i][j][0].GetDouble() != (double)i / (u - 1) ||
                poles[i][j][1].GetDouble() != (double)j / (v - 1))
                throw new InvalidDataException("LOCAL_REGION_GRAPH_REQUIRED");
            // The three outer rings keep weight 1. With 7 controls on an axis, only index 3 is
            // free on that axis.
            if ((i < 3 || j < 3 || i >= u - 3 || j >= v - 3) && weights[i][j].GetDouble() != 1)
                throw new InvalidDataException("LOCAL_REGION_BOUNDARY_WEIGHT_LOCKED");
        }
        return count;
    }

    public static int ValidatePoles(JsonElement poles)
    {
        // Each side needs 7 to 16 controls. Seven is the least that leaves an interior row once
        // three rings are locked on both sides.
        if (poles.ValueKind != JsonValueKind.Array || poles.GetArrayLength() is < 7 or > 16 ||
            poles[0].ValueKind != JsonValueKind.Array || poles[0].GetArrayLength() is < 7 or > 16)
            throw new InvalidDataException("LOCAL_REGION_CONTROL_LIMIT");
        int u = poles.GetArrayLength(), v = poles[0].GetArrayLength();
        for (int i = 0; i < u; i++)
        {
            // Every row must match the first row's length, so the grid is rectangular.
            if (poles[i].ValueKind != JsonValueKind.Array || poles[i].GetArrayLength() != v)
                throw new InvalidDataException("LOCAL_REGION_CONTROL_RECTANGULAR");
            for (int j = 0; j < v; j++)
            {
                JsonElement point = poles[i][j];
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3 ||
                    !Number(point[0], -16, 16, out double x) || !Number(point[1], -16, 16, out double y) ||
                    !Number(point[2], -16, 16, out double height))
                    throw new InvalidDataException("LOCAL_REGION_CONTROL_POINT");
                if (Math.Abs(x - (double)i / (u - 1)) > 1e-12 || Math.Abs(y - (double)j / (v - 1)) > 1e-12)
                    throw new InvalidDataException("LOCAL_REGION_GRAPH_REQUIRED");
                // Poles in the three outer rings must have height 0, so the patch meets the
                // surrounding face flat.
                if ((i < 3 || j < 3 || i >= u - 3 || j >= v - 3) && height != 0)
                    throw new InvalidDataException("LOCAL_REGION_BOUNDARY_LOCKED");
            }
        }
        // With both sides at most 16, the product is at most 256.
        return checked(u * v);
    }

    private static void ValidateInterval(JsonElement interval)
    {
        // Both ends must lie in [0, 1] and b must exceed a by at least 0.0001, so reversed or
        // near-empty intervals fail.
        if (interval.ValueKind != JsonValueKind.Array || interval.GetArrayLength() != 2 ||
            !Number(interval[0], 0, 1, out double a) || !Number(interval[1], 0, 1, out double b) ||
            b - a < 0.0001)
            throw new InvalidDataException("FACE_REGION_INTERVAL");
    }
    private static bool Number(JsonElement value, double minimum, double maximum, out double number)
    {
        number = 0;
        // Only JSON numbers pass. Strings holding digits are rejected, as are non-finite or
        // out-of-range values.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) &&
            double.IsFinite(number) && number >= minimum && number <= maximum;
    }
}
