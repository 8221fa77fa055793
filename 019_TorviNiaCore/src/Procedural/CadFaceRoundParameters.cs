/*
 * Checks the JSON parameters of a face-round operation and throws InvalidDataException with a code
 * for the first rule broken. The object must hold exactly three face references, each with a
 * non-empty GUID instance and a role, and no reference may repeat; when fullRound is false it also
 * needs a numeric radius.
 */
using System.Text.Json;

namespace TorviNia.Core.Procedural;

public static class CadFaceRoundParameters
{
    public const int LogicalBodyCost = 4;

    public static void Validate(JsonElement parameters, bool fullRound)
    {
        double radius = 0;
        // The exact property count rejects extra keys: a full round allows only faces, and a
        // partial round allows faces plus radius.
        if (parameters.ValueKind != JsonValueKind.Object ||
            parameters.EnumerateObject().Count() != (fullRound ? 1 : 2) ||
            !parameters.TryGetProperty("faces", out var faces) ||
            faces.ValueKind != JsonValueKind.Array ||
            faces.GetArrayLength() != 3)
            throw new InvalidDataException("FACE_ROUND_PARAMETERS");
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        foreach (var face in faces.EnumerateArray())
        {
            if (face.ValueKind != JsonValueKind.Object ||
                face.EnumerateObject().Count() != 2 ||
                !face.TryGetProperty("instance", out var instance) ||
                instance.ValueKind != JsonValueKind.String ||
                !Guid.TryParseExact(instance.GetString(), "D", out var id) ||
                id == Guid.Empty ||
                !face.TryGetProperty("role", out var role) ||
                role.ValueKind != JsonValueKind.String ||
                role.GetString() is not ({ Length: >= 1 and <= 64 } value) ||
                value.Contains('|') || value.Contains('/'))
                throw new InvalidDataException("FACE_REFERENCE_INVALID");
            // Duplicates are keyed on the canonical GUID text plus the role, and the check above
            // bans '/' in roles so the joined key cannot be ambiguous.
            if (!distinct.Add(id.ToString("D") + "/" + value))
                throw new InvalidDataException("FACE_ROUND_DISTINCT_FACES_REQUIRED");
        }
        // Radius must lie in [0.0001, 1000]; a full round never reads it.
        if (!fullRound &&
            (!parameters.TryGetProperty("radius", out var textRadius) ||
             textRadius.ValueKind != JsonValueKind.Number ||
             !textRadius.TryGetDouble(out radius) ||
             !double.IsFinite(radius) ||
             radius is < 0.0001 or > 1000))
            throw new InvalidDataException("FACE_ROUND_RADIUS_RANGE");
    }
}
