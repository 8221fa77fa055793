/*
 * Checks requests to sample B-rep faces at normalized (U, V) points, and checks the response that
 * answers them. Freeze copies the caller's samples into an array and validates each one against
 * the program parsed from the source JSON. Read then walks the response's samples array in the
 * same order as that frozen list. Each item must echo its face, role, u and v before its
 * three-coordinate position is kept, so positions line up index for index with the samples.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// U and V are surface parameters; Freeze accepts only finite values from 0 to 1 inclusive.
/// </summary>
public sealed record DesktopCadBrepSurfaceSample(
    DesktopCadBrepFaceReference Face,
    double U,
    double V);

public sealed record DesktopCadBrepSurfaceSampleReport(
    string SourceFingerprint,
    IReadOnlyList<CadVector3> Positions)
{
    internal static DesktopCadBrepSurfaceSample[] Freeze(
        string source,
        IReadOnlyList<DesktopCadBrepSurfaceSample> samples)
    {
        // Between 1 and 64 samples are allowed, so a null or empty list fails here before the
        // source is parsed.
        if (samples is null || samples.Count is < 1 or > 64)
        {
            throw new InvalidDataException("SURFACE_SAMPLE_LIMIT");
        }

        // The array copy is what gets checked and returned, so later changes to the caller's list
        // do not reach it.
        var frozen = samples.ToArray();
        var program = JsonSerializer.Deserialize<CadBrepProgram>(
            source,
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        program.Validate();
        foreach (var sample in frozen)
        {
            // A sample is rejected if its face is missing or its role is not 1 to 64 characters
            // long. It is also rejected if its instance matches no program node, or if U or V is
            // not finite or lies outside 0 to 1.
            if (sample?.Face is null || sample.Face.Role is not { Length: >= 1 and <= 64 } ||
                !program.Nodes.Any(n => n.Instance == sample.Face.Instance) ||
                !double.IsFinite(sample.U) || !double.IsFinite(sample.V) ||
                sample.U is < 0 or > 1 || sample.V is < 0 or > 1)
            {
                throw new InvalidDataException("SURFACE_SAMPLE_SCHEMA");
            }
        }

        return frozen;
    }

    internal static DesktopCadBrepSurfaceSampleReport Read(
        JsonElement value,
        string fingerprint,
        IReadOnlyList<DesktopCadBrepSurfaceSample> samples)
    {
        // The length check ties the response to the request, which keeps the positional indexing
        // into samples below in range.
        if (value.GetProperty("version").GetInt32() != 1 ||
            value.GetProperty("coordinateSpace").GetString() != "source-mm" ||
            value.GetProperty("method").GetString() != "native-final-face-uv" ||
            value.GetProperty("samples").GetArrayLength() != samples.Count)
        {
            throw new InvalidDataException("SURFACE_SAMPLE_RESPONSE");
        }

        var positions = new List<CadVector3>();
        var ordinal = 0;
        foreach (var item in value.GetProperty("samples").EnumerateArray())
        {
            var expected = samples[ordinal++];
            var face = item.GetProperty("face");
            var point = item.GetProperty("position").EnumerateArray()
                .Select(p => p.GetDouble()).ToArray();
            // The echoed u and v are compared with exact double equality, so they must match the
            // requested values exactly. Each coordinate must be finite and within ±10000 in the
            // "source-mm" space declared by the header.
            if (face.GetProperty("instance").GetGuid() != expected.Face.Instance ||
                face.GetProperty("role").GetString() != expected.Face.Role ||
                item.GetProperty("u").GetDouble() != expected.U ||
                item.GetProperty("v").GetDouble() != expected.V ||
                point.Length != 3 || point.Any(p => !double.IsFinite(p) || Math.Abs(p) > 10000))
            {
                throw new InvalidDataException("SURFACE_SAMPLE_RESPONSE");
            }
            positions.Add(new CadVector3(point[0], point[1], point[2]));
        }

        return new DesktopCadBrepSurfaceSampleReport(
            fingerprint,
            positions.AsReadOnly());
    }
}
