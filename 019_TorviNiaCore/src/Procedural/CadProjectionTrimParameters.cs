/*
 * Validates projection trim parameters. They must form an object with exactly two properties:
 * keep, set to inside or outside, and a displacement of three finite numbers. Each number must be
 * at most 1000 in magnitude, and the vector's length must be neither near zero nor too large.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadProjectionTrimParameters
{
    public static void Validate(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object || parameters.EnumerateObject().Count() != 2 ||
            !parameters.TryGetProperty("keep", out var keep) ||
            keep.ValueKind != JsonValueKind.String ||
            keep.GetString() is not ("inside" or "outside") ||
            !parameters.TryGetProperty("displacement", out var vector) ||
            vector.ValueKind != JsonValueKind.Array || vector.GetArrayLength() != 3)
        {
            throw new InvalidDataException("PROJECTION_PARAMETERS_INVALID");
        }

        var squared = 0d;
        foreach (var item in vector.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number ||
                !item.TryGetDouble(out var value) || !double.IsFinite(value) || Math.Abs(value) > 1000)
            {
                throw new InvalidDataException("PROJECTION_DISPLACEMENT_INVALID");
            }

            squared += value * value;
        }

        // The bounds apply to the squared length. 1e-8 rejects lengths below 0.0001, and 1,000,000
        // caps the length at 1000. For example, (600, 600, 600) passes the per-component check but
        // squares to 1,080,000 and fails.
        if (squared is < 1e-8 or > 1_000_000)
        {
            throw new InvalidDataException("PROJECTION_DISPLACEMENT_INVALID");
        }
    }
}
