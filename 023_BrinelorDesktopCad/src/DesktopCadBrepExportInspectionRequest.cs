/*
 * Builds and checks a versioned inspection request carrying a binary STL as base64, its lowercase
 * hex SHA-256 and a flattened 4x4 source-to-export matrix. Create checks only the byte size and
 * flattens the matrix. Freeze re-checks every field from the stored values, parsing the STL count
 * and records, and returns JSON text only when all checks pass.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// An inspection request for an exported part: a small binary STL, its SHA-256 fingerprint and the
/// source-to-export transform, validated before it is serialized.
/// </summary>
public sealed record DesktopCadBrepExportInspectionRequest(
    int Version,
    double Threshold,
    string StlBase64,
    string ArtifactSha256,
    IReadOnlyList<double> SourceToExport)
{
    /// <summary>
    /// Web defaults write camelCase property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static DesktopCadBrepExportInspectionRequest Create(
        ReadOnlySpan<byte> data, System.Numerics.Matrix4x4 sourceToExport, double threshold)
    {
        // 134 bytes is the smallest binary STL: an 80-byte header, a 4-byte count and one 50-byte
        // triangle.
        if (data.Length is < 134 or > 4_194_304)
        {
            throw new InvalidDataException("EXPORT_ARTIFACT_LIMIT");
        }

        // The matrix is flattened row by row, M11 to M44, each float widened to double.
        return new DesktopCadBrepExportInspectionRequest(
            1,
            threshold,
            Convert.ToBase64String(data),
            Convert.ToHexStringLower(SHA256.HashData(data)),
            [sourceToExport.M11, sourceToExport.M12, sourceToExport.M13, sourceToExport.M14,
             sourceToExport.M21, sourceToExport.M22, sourceToExport.M23, sourceToExport.M24,
             sourceToExport.M31, sourceToExport.M32, sourceToExport.M33, sourceToExport.M34,
             sourceToExport.M41, sourceToExport.M42, sourceToExport.M43, sourceToExport.M44]);
    }

    /// <summary>Validates the request before serialization.</summary>
    public string Freeze()
    {
        // The base64 cap, 5,592,408 characters, is the encoded size of a 4,194,304-byte artifact;
        // the threshold range is inclusive.
        if (Version != 1 || !double.IsFinite(Threshold) || Threshold is < 0.0001 or > 10 ||
            StlBase64 is null || StlBase64.Length > (4_194_304 + 2) / 3 * 4)
        {
            throw new InvalidDataException("EXPORT_INSPECTION_SCHEMA");
        }

        byte[] data;
        try { data = Convert.FromBase64String(StlBase64); }
        catch (FormatException exception) { throw new InvalidDataException("EXPORT_ARTIFACT_ENCODING", exception); }
        if (data.Length is < 134 or > 4_194_304 ||
            Convert.ToHexStringLower(SHA256.HashData(data)) != ArtifactSha256)
        {
            throw new InvalidDataException("EXPORT_ARTIFACT_FINGERPRINT_MISMATCH");
        }
        // The count at offset 80 must match the length exactly: 2 triangles need 84 + 2 × 50 = 184
        // bytes, and the 80,000 cap allows at most 4,000,084. Each record's 12 floats (normal and
        // three vertices) are checked, not its 2-byte attribute.
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(80));
        if (count is < 1 or > 80_000 ||
            data.Length != 84 + (long)count * 50)
        {
            throw new InvalidDataException("EXPORT_BINARY_STL_SCHEMA");
        }
        // Every normal and vertex coordinate must be finite.
        for (var record = 84; record < data.Length; record += 50)
            for (var component = 0; component < 12; component++)
                if (!float.IsFinite(BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(record + component * 4))))
                    throw new InvalidDataException("EXPORT_STL_NONFINITE");

        var transform = SourceToExport?.ToArray();
        // Indices 3, 7 and 11 are M14, M24 and M34 and index 15 is M44, so only affine matrices
        // pass.
        if (transform is null || transform.Length != 16 || transform.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000) ||
            transform[3] != 0 || transform[7] != 0 || transform[11] != 0 || transform[15] != 1)
        {
            throw new InvalidDataException("EXPORT_TRANSFORM_SCHEMA");
        }
        // Determinant of the upper-left 3x3 block; zero means the transform flattens a dimension.
        var determinant = transform[0] * (transform[5] * transform[10] - transform[6] * transform[9])
            - transform[1] * (transform[4] * transform[10] - transform[6] * transform[8])
            + transform[2] * (transform[4] * transform[9] - transform[5] * transform[8]);
        if (!double.IsFinite(determinant) || determinant == 0)
        {
            throw new InvalidDataException("EXPORT_TRANSFORM_SINGULAR");
        }
        // Serializes a copy whose transform is the array just checked.
        return System.Text.Json.JsonSerializer.Serialize(this with { SourceToExport = Array.AsReadOnly(transform) }, Json);
    }
}
