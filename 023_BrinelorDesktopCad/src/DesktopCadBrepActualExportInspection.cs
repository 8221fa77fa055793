/*
 * Checks an evaluator's deviation report for one exported mesh artifact against the request that
 * produced it. InspectAsync derives the source-to-export matrix from the object's build state,
 * then builds and freezes a request and awaits the evaluator. It then confirms that the report
 * echoes the same source fingerprint and frozen request text. Read is the strict parser: it ties
 * the report to the frozen request's fingerprint, artifact hash, threshold and matrix, checks
 * rules specific to each status, and wraps the raw text. Any mismatch raises InvalidDataException.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;
/// <summary>Strict actual-artifact deviation decision; Pass never claims manufacturing validity.</summary>
public sealed record DesktopCadBrepExportInspectionReport(string SourceFingerprint, string RequestJson, string ReportJson)
{
    /// <summary>
    /// Each read parses ReportJson again, because nothing parsed is cached in the record.
    /// </summary>
    public string Status { get { var data = ReadData(); return data.GetProperty("status").GetString()!; } }
    public System.Text.Json.JsonElement ReadData() => System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(ReportJson);
    internal static DesktopCadBrepExportInspectionReport Read(System.Text.Json.JsonElement data, string sourceFingerprint, string frozen)
    {
        // Every failed check raises the same error code, so a caller cannot tell which field broke
        // the contract.
        void Require(bool value) { if (!value) throw new InvalidDataException("EXPORT_INSPECTION_CONTRACT"); }
        // NaN and infinities are rejected here, so a non-finite threshold, bound or matrix entry
        // fails the contract instead of being compared.
        double Number(System.Text.Json.JsonElement value) { var number = value.GetDouble(); Require(double.IsFinite(number)); return number; }
        var request = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(frozen);
        // Binds the report to this exact request. The request fingerprint is computed from the
        // frozen text, the artifact hash and threshold must equal the request's, and the matrices
        // are compared entry by entry in order, so a difference in any entry or in length fails.
        Require(data.GetProperty("version").GetInt32() == 1
            && data.GetProperty("sourceFingerprint").GetString() == sourceFingerprint
            && data.GetProperty("requestFingerprint").GetString() == CadBrepDocumentState.Fingerprint(frozen)
            && data.GetProperty("artifactSha256").GetString() == request.GetProperty("artifactSha256").GetString()
            && Number(data.GetProperty("threshold")) == request.GetProperty("threshold").GetDouble()
            && data.GetProperty("sourceToExport").EnumerateArray().Select(Number).SequenceEqual(request.GetProperty("sourceToExport").EnumerateArray().Select(Number))
            && data.GetProperty("scope").GetString() == "actual-artifact-two-sided-deviation-only"
            && data.GetProperty("units").GetString() == "export-mm" && data.GetProperty("wholeManufacturing").GetString() == "Unknown");
        // bounded immutable certificate envelope
        var triangles = data.GetProperty("triangleCount").GetInt32();
        // Both ends are inclusive: a count of 1 or 80,000 is accepted, while 0 or 80,001 fails.
        Require(triangles >= 1 && triangles <= 80_000);
        var status = data.GetProperty("status").GetString();
        // Any other status string, or null, fails.
        Require(status is "Pass" or "Fail" or "Unknown");
        var complete = data.GetProperty("coverageComplete").GetBoolean();
        var threshold = Number(data.GetProperty("threshold"));
        // A Pass needs complete coverage and an upper bound between 0 and the threshold. With
        // threshold 0.05, an upperBound of 0.05 is accepted and 0.0501 fails. Only the length of
        // the certificate hash is checked.
        if (status == "Pass")
        {
            Require(complete);
            var bound = Number(data.GetProperty("upperBound"));
            Require(bound >= 0 && bound <= threshold && data.GetProperty("certificateSha256").GetString() is { Length: 64 }
                && data.GetProperty("sourceCorrespondence").GetString() == "ordered-full-triangle-and-exact-degenerate-edge-cover-v1");
            var faces = data.GetProperty("faces");
            // The face array must hold 1 to 256 entries and agree with faceCount.
            Require(faces.GetArrayLength() is >= 1 and <= 256 && faces.GetArrayLength() == data.GetProperty("faceCount").GetInt32());
            var facePartition = 0;
            foreach (var face in faces.EnumerateArray())
            {
                // Face indices must run 0, 1, 2… in array order, and each face must itself be a
                // Pass with at least one triangle, a non-negative bound and a non-empty coverage
                // label.
                Require(face.GetProperty("face").GetInt32() == facePartition++ && face.GetProperty("status").GetString() == "Pass"
                    && face.GetProperty("triangleCount").GetInt32() > 0 && Number(face.GetProperty("twoSidedUpperBound")) >= 0 && face.GetProperty("coverage").GetString() is { Length: > 0 });
            }
        }
        else
        {
            // Fail and Unknown both require coverageComplete to be false.
            Require(!complete);
            if (status == "Fail")
            {
                var witness = data.GetProperty("witness");
                // The witness lower bound must strictly exceed the threshold: with threshold 0.05,
                // a lowerBound of 0.05 fails the contract. The witness needs a 3-value point and
                // 6-value bounds.
                Require(Number(witness.GetProperty("lowerBound")) > threshold && witness.GetProperty("method").GetString() == "actual-STL-vertex-outside-complete-exact-source-bounds"
                    && witness.GetProperty("sourcePoint").GetArrayLength() == 3 && witness.GetProperty("sourceBounds").GetArrayLength() == 6);
                // Point and bound components are only checked for finiteness; the values are
                // discarded.
                foreach (var component in witness.GetProperty("sourcePoint").EnumerateArray().Concat(witness.GetProperty("sourceBounds").EnumerateArray())) _ = Number(component);
            }
        }
        // The stored request is the frozen string passed in, and the report is the raw text of the
        // element that was checked.
        return new DesktopCadBrepExportInspectionReport(sourceFingerprint, frozen, data.GetRawText());
    }
}
/// <summary>Typed bundle-local actual-artifact export inspection seam; it never chooses settings.</summary>
public static class DesktopCadBrepActualExportInspection
{
    /// <summary>Composes exact BRep->working->authoritative mm affine transforms with no outward mesh offset.</summary>
    public static global::System.Numerics.Matrix4x4 SourceToExport(CadBrepObjectSource source, CadObject item)
    {
        // The source must belong to this item and be built without error. Its mesh hash must match
        // the current mesh, its fingerprint must match its JSON, and the base transform must be
        // invertible. The base is BuiltTransform when present, otherwise the current transform.
        if (source.ObjectId != item.Id || source.NeedsRebuild || source.Error is not null || item.MeshData is null || source.MeshHash != CadQuerySource.GeometryHash(item.MeshData) || source.SourceFingerprint != CadBrepDocumentState.Fingerprint(source.SourceJson)
            || !global::System.Numerics.Matrix4x4.Invert((source.BuiltTransform ?? item.Transform).CreateMatrix(), out var inverseBase)) throw new InvalidDataException("EXPORT_BASELINE_MISMATCH");
        // Multiplies the inverse of the base by the current transform. With no BuiltTransform both
        // are the same matrix, so the result is identity up to float rounding. Setting the last
        // column to (0,0,0,1) forces the result to be affine.
        var sourceToExport = inverseBase * item.Transform.CreateMatrix(); sourceToExport.M14 = sourceToExport.M24 = sourceToExport.M34 = 0f; sourceToExport.M44 = 1f;
        return sourceToExport;
    }
    /// <summary>Inspect one already captured immutable final artifact; caller owns file/serialization-artifact authority.</summary>
    public static async global::System.Threading.Tasks.Task<DesktopCadBrepExportInspectionReport> InspectAsync(IDesktopCadBrepEvaluator evaluator, CadBrepObjectSource source, CadObject item, global::System.ReadOnlyMemory<byte> artifact, double threshold, global::System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // SourceToExport can throw EXPORT_BASELINE_MISMATCH here, before the evaluator is called.
        var request = DesktopCadBrepExportInspectionRequest.Create(artifact.Span, SourceToExport(source, item), threshold);
        // The frozen text is kept so it can be compared with the request the report echoes back.
        var frozen = request.Freeze();
        var report = await evaluator.InspectExportAsync(source.SourceJson, request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The report is rejected unless it carries the same source fingerprint and a request
        // string identical to the frozen one.
        if (report.SourceFingerprint != source.SourceFingerprint || report.RequestJson != frozen) throw new InvalidDataException("EXPORT_BASELINE_MISMATCH");
        return report;
    }
}
