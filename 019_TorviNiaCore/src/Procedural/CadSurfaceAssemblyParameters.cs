/*
 * Checks the parameters of surface-assembly nodes, which either sew 2 to 16 faces within a
 * tolerance or thicken one face by two distances, and prices each by its input count.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadSurfaceAssemblyParameters
{
    public const int MaximumInputs = 16;

    /// <summary>
    /// A sew with n inputs costs n − 1, and at least 1; any other kind costs 2. Sewing four faces
    /// costs 3.
    /// </summary>
    public static int LogicalCost(CadBrepNode node) =>
        node.Kind == "sewFaces" ? Math.Max(1, node.Inputs.Count - 1) : 2;

    public static void Validate(CadBrepNode node, double sourceTolerance)
    {
        if (node.Version != 2 || node.Parameters.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("SURFACE_ASSEMBLY_VERSION");
        var parameters = node.Parameters;
        if (node.Kind == "sewFaces")
        {
            // Repeated input ids, compared ordinally, are rejected.
            if (node.Inputs.Count is < 2 or > MaximumInputs || node.Inputs.Distinct(StringComparer.Ordinal).Count() != node.Inputs.Count)
                throw new InvalidDataException("ORDERED_SEW_INPUTS_INVALID");
            // The only allowed key is tolerance, which must lie between 1e-9 and sourceTolerance;
            // if sourceTolerance is below 1e-9, no value passes.
            if (parameters.EnumerateObject().Count() != 1 || !Number(parameters, "tolerance", 1e-9, sourceTolerance, out _))
                throw new InvalidDataException("BREP_PARAMETERS_INVALID");
        }
        else
        {
            if (node.Kind != "thicken" || node.Inputs.Count != 1)
                throw new InvalidDataException("BREP_DEPENDENCY_INVALID");
            // Each distance is capped at 1000, and so is their sum: 600 and 500 fail.
            if (parameters.EnumerateObject().Count() != 2 ||
                !Number(parameters, "positiveDistance", 0.0001, 1000, out var positive) ||
                !Number(parameters, "negativeDistance", 0.0001, 1000, out var negative) ||
                positive + negative > 1000)
                throw new InvalidDataException("THICKNESS_INVALID");
        }
    }

    private static bool Number(JsonElement parameters, string name, double minimum, double maximum, out double value)
    {
        value = 0;
        return parameters.TryGetProperty(name, out var item) &&
            item.ValueKind == JsonValueKind.Number &&
            item.TryGetDouble(out value) && double.IsFinite(value) &&
            value >= minimum && value <= maximum;
    }
}
