/*
 * Validates the JSON parameters of an arc sweep in one of two forms: version 1 with six scalar
 * keys, or version 2 with radius, angle and three four-value control arrays; any other version
 * throws NotSupportedException. Both forms require exactly the listed keys, finite numbers within
 * inclusive ranges, and a radius greater than half the diagonal of the largest cross-section plus
 * 0.1. Failures throw InvalidDataException carrying a short code string, and success returns
 * nothing.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadArcSweepParameters
{
    public const int VariableControlCost = 176;
    public static void Validate(JsonElement parameters, int version = 1)
    {
        if (version == 2) { ValidateVariable(parameters); return; }
        if (version != 1) throw new NotSupportedException("BREP_OPERATOR_UNSUPPORTED");
        string[] names = ["radius", "angle", "startWidth", "endWidth", "height", "twist"];
        // The count check together with the name check rejects extra keys and duplicates: a
        // repeated key gives seven properties even when all six names are present.
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != names.Length ||
            names.Any(key => !parameters.TryGetProperty(key, out _))) throw new InvalidDataException("PARAMETERS_INVALID");
        double radius = Number(parameters, "radius", 1, 1000), startWidth = Number(parameters, "startWidth", .1, 100), endWidth = Number(parameters, "endWidth", .1, 100), height = Number(parameters, "height", .1, 100);
        // Angle and twist are only range-checked, because the clearance rule below does not use
        // them.
        Number(parameters, "angle", 5, 170); Number(parameters, "twist", -90, 90);
        // For example, startWidth 6, endWidth 8 and height 6 give maxSweep = sqrt(64 + 36) = 10,
        // so a radius of 5.1 or less is rejected.
        double maxWidth = Math.Max(startWidth, endWidth), maxSweep = Math.Sqrt(maxWidth * maxWidth + height * height);
        if (radius <= maxSweep / 2d + 0.1) throw new InvalidDataException("SWEEP_INNER_RADIUS");
    }
    private static void ValidateVariable(JsonElement p)
    {
        string[] names = ["radius", "angle", "widths", "heights", "twists"];
        if (p.ValueKind != JsonValueKind.Object || p.EnumerateObject().Count() != names.Length ||
            names.Any(k => !p.TryGetProperty(k, out _))) throw new InvalidDataException("PARAMETERS_INVALID");
        double radius = Number(p, "radius", 1, 1000); Number(p, "angle", 5, 170);
        foreach (string name in new[] { "widths", "heights", "twists" })
        {
            JsonElement values = p.GetProperty(name);
            // Each law must have exactly four controls, and a wrong type or length throws a code
            // distinct from a range failure.
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() != 4) throw new InvalidDataException("SWEEP_LAW_CONTROLS");
            // Twists accept -90 to 90, while widths and heights accept 0.1 to 100.
            double minimum = name == "twists" ? -90 : .1, maximum = name == "twists" ? 90 : 100;
            if (values.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number ||
                !v.TryGetDouble(out double x) || !double.IsFinite(x) || x < minimum || x > maximum))
                throw new InvalidDataException("PARAMETER_RANGE");
        }
        // GetDouble is reached only after every element passed the checks above, and width and
        // height maxima may come from different controls.
        double maxWidth = p.GetProperty("widths").EnumerateArray().Max(v => v.GetDouble());
        double maxHeight = p.GetProperty("heights").EnumerateArray().Max(v => v.GetDouble());
        if (radius <= Math.Sqrt(maxWidth * maxWidth + maxHeight * maxHeight) / 2d + 0.1)
            throw new InvalidDataException("SWEEP_INNER_RADIUS");
    }
    /// <summary>
    /// Callers have already confirmed the key exists, so GetProperty does not miss, and
    /// non-numbers, non-finite values and values outside the inclusive range all share one error
    /// code.
    /// </summary>
    private static double Number(JsonElement parameters, string key, double minimum, double maximum)
    {
        JsonElement value = parameters.GetProperty(key);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double result) ||
            !double.IsFinite(result) || result < minimum || result > maximum)
            throw new InvalidDataException("PARAMETER_RANGE");
        return result;
    }
}
