/*
 * Parses a JSON summary of a solid's geometry into a record holding its bounding box and a list of
 * holes, each with a center, axis, radius and length. Read accepts only an object whose "version"
 * is 1. It builds every hole through ReadVector and then checks the hole dimensions. Its own
 * checks raise InvalidDataException with a single shared code.
 */
using System.Text.Json;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepGeometryFeatures(
    CadVector3 BoundsMin,
    CadVector3 BoundsMax,
    IReadOnlyList<DesktopCadBrepHole> Holes)
{
    internal static DesktopCadBrepGeometryFeatures Read(JsonElement value)
    {
        // A non-object fails before GetProperty runs, so only an object can reach the version
        // read.
        if (value.ValueKind != JsonValueKind.Object ||
            value.GetProperty("version").GetInt32() != 1)
            throw new InvalidDataException("BREP_FEATURES_CONTRACT");
        var holes = value.GetProperty("holes").EnumerateArray().Select(h =>
            new DesktopCadBrepHole(
                ReadVector(h.GetProperty("center")),
                ReadVector(h.GetProperty("axis")),
                h.GetProperty("radius").GetDouble(),
                h.GetProperty("length").GetDouble())).ToArray();
        // Radius must be strictly positive but length may be zero, so a zero-length hole passes;
        // NaN or infinity in either value is rejected.
        if (holes.Any(h => !double.IsFinite(h.Radius) ||
                           h.Radius <= 0 ||
                           !double.IsFinite(h.Length) ||
                           h.Length < 0))
            throw new InvalidDataException("BREP_FEATURES_CONTRACT");
        return new DesktopCadBrepGeometryFeatures(
            ReadVector(value.GetProperty("bboxMin")),
            ReadVector(value.GetProperty("bboxMax")),
            holes);
    }

    internal static CadVector3 ReadVector(JsonElement element)
    {
        // Only a three-number array is accepted as a vector.
        if (element.GetArrayLength() != 3)
            throw new InvalidDataException("BREP_FEATURES_CONTRACT");
        var value = new CadVector3(
            element[0].GetDouble(),
            element[1].GetDouble(),
            element[2].GetDouble());
        // Each coordinate is tested after the vector is built, so a non-finite X, Y or Z rejects
        // the whole document.
        if (!double.IsFinite(value.X) ||
            !double.IsFinite(value.Y) ||
            !double.IsFinite(value.Z))
            throw new InvalidDataException("BREP_FEATURES_CONTRACT");
        return value;
    }
}
