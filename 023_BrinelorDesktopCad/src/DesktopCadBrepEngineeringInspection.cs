/*
 * Builds one combined inspection for a CAD object and its BREP source. It first checks that the
 * object, its preview mesh and the source JSON still agree. It then runs a self-intersection check
 * on the preview mesh, and, if the caller asks, an engineering wall-thickness evaluation and an
 * STL export-deviation check. All four findings are packed into a version-1 CadBrepInspection
 * keyed by the source fingerprint and mesh hash. EngineeringEvidence condenses the engineering
 * report's JSON into the wall-thickness finding.
 */
using System.Text.Json;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>One schedulable combined CAD/BREP/engineering/export inspection. Its program uses <see cref="CadBrepDocumentState.Fingerprint"/>; invalidation is owned by the caller.</summary>
public sealed record DesktopCadBrepEngineeringInspection(
    CadBrepInspection Inspection,
    DesktopCadBrepEngineeringReport Engineering,
    DesktopCadBrepExportInspectionReport? Export = null)
{
    /// <summary>Freezes separate CAD preview-mesh and BREP source baselines, then evaluates the supplied engineering and export requests under a caller-owned cancellation.</summary>
    public static async Task<DesktopCadBrepEngineeringInspection> InspectAsync(
        IDesktopCadBrepEvaluator evaluator,
        CadBrepObjectSource source,
        CadObject item,
        DesktopCadBrepEngineeringRequest? request,
        CancellationToken cancellationToken = default,
        double? exportThreshold = null)
    {
        // Cancellation is checked before, between and after the awaited stages, so a cancelled
        // call never returns a partial inspection.
        cancellationToken.ThrowIfCancellationRequested();
        // Every baseline must match: same object id, no pending rebuild or error, and a mesh and
        // source JSON whose recomputed hash and fingerprint equal the stored ones. Any stale part
        // throws before work starts.
        if (source.ObjectId != item.Id || source.NeedsRebuild || source.Error is not null || item.MeshData is null ||
            source.MeshHash != CadQuerySource.GeometryHash(item.MeshData) ||
            source.SourceFingerprint != CadBrepDocumentState.Fingerprint(source.SourceJson)) throw new InvalidDataException("ENGINEERING_BASELINE_MISMATCH");
        // A null request leaves frozen null, which skips the engineering stage and leaves its
        // finding Unknown.
        string? frozen = request?.Freeze(source.SourceJson);
        // The mesh is placed in world space with the transform the source was built with, falling
        // back to the item's own. The CPU-bound check runs on the thread pool.
        CadMeshIntersectionReport intersection = await Task.Run(() => CadMeshBoolean.InspectSelfIntersections(
            CadAdvancedGeometryExecutor.ToWorld(item with { Transform = source.BuiltTransform ?? item.Transform }, cancellationToken),
            cancellationToken: cancellationToken), cancellationToken).ConfigureAwait(false);
        DesktopCadBrepEngineeringReport? engineering = null;
        if (frozen is not null)
        {
            engineering = await evaluator.InspectEngineeringAsync(source.SourceJson, DesktopCadBrepEngineeringRequest.Read(frozen), cancellationToken).ConfigureAwait(false);
            // The evaluator must echo this exact source fingerprint and the frozen request string;
            // otherwise the report is rejected as belonging to another baseline.
            if (engineering.SourceFingerprint != source.SourceFingerprint || engineering.RequestJson != frozen) throw new InvalidDataException("ENGINEERING_BASELINE_MISMATCH");
        }
        cancellationToken.ThrowIfCancellationRequested();
        DesktopCadBrepExportInspectionReport? export = null;
        if (exportThreshold is { } threshold)
        {
            // Only finite thresholds from 0.0001 to 10 are accepted. For example, 0.05 passes,
            // while 0, 20 or NaN throw before any STL is produced.
            if (!double.IsFinite(threshold) || threshold is < .0001 or > 10) throw new InvalidDataException("EXPORT_INSPECTION_SCHEMA");
            // The STL bytes are produced first and then passed to the deviation check, so the
            // check measures the actual exported artifact.
            byte[] stl = await evaluator.CreateStlInspectionArtifactAsync(source, item, cancellationToken).ConfigureAwait(false);
            export = await DesktopCadBrepActualExportInspection.InspectAsync(evaluator, source, item, stl, threshold, cancellationToken).ConfigureAwait(false);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The requirements finding is always Unknown. The other three fall back to Unknown, with a
        // fixed explanation, when their stage did not run.
        List<CadBrepInspectionFinding> findings = new()
        {
            new("requirements", "完整文字及参考图要求", "Unknown", "No complete independent evidence for every user requirement; individual engineering checks do not prove overall purpose."),
            new(
                "wall-thickness",
                "已登记范围的实际壁厚",
                engineering?.Status ?? "Unknown",
                engineering is null
                    ? "No explicit opposite-face scope or minimum threshold was registered for this source."
                    : JsonSerializer.Serialize(new {
                        sourceFingerprint = source.SourceFingerprint,
                        requestFingerprint = CadBrepDocumentState.Fingerprint(frozen!),
                        thicknessScope = "registered-opposite-face-set-only",
                        minimumThickness = engineering.MinimumThickness,
                        reportFingerprint = CadBrepDocumentState.Fingerprint(engineering.ReportJson),
                        evidence = EngineeringEvidence(engineering)
                    })),
            new("preview-self-intersection", "当前源预览网格自交检查", intersection.Status.ToString(), JsonSerializer.Serialize(new { sourceMeshHash = source.MeshHash, evidenceScope = "current-preview-mesh-only", comparisons = intersection.Comparisons, budget = intersection.EffectiveComparisonBudget, firstTriangle = intersection.FirstTriangle, secondTriangle = intersection.SecondTriangle })),
            new("export-deviation", "STL 导出与精确源偏差", export?.Status ?? "Unknown", export?.ReportJson ?? "No actual STL artifact and complete two-sided deviation certificate was checked in this inspection.")
        };
        CadBrepInspection combined = new(1, source.SourceFingerprint, source.MeshHash, findings.AsReadOnly());
        // Validate runs before the result is returned, so an inconsistent combined record throws
        // instead of being handed to the caller.
        combined.Validate();
        // Engineering is null whenever no request was frozen; the null-forgiving operator only
        // suppresses the nullable warning.
        return new DesktopCadBrepEngineeringInspection(combined, engineering!, export);
    }

    private static object EngineeringEvidence(DesktopCadBrepEngineeringReport report)
    {
        JsonElement data = report.ReadData();
        // GetProperty throws if section, coverageComplete, pairs, witnesses or missingFaces is
        // absent. Only plane, lowerBound and witnessUpperBound are optional.
        JsonElement section = data.GetProperty("section");
        // A JSON null section gives a null wall summary. Otherwise it keeps status, reason, an
        // optional plane, the edge count and each edge's measurement.
        object? wall = section.ValueKind == JsonValueKind.Null ? null : new
        {
            status = section.GetProperty("status"),
            reason = section.GetProperty("reason"),
            plane = section.TryGetProperty("plane", out var plane) ? plane : default(JsonElement?),
            edges = section.GetProperty("edges").GetArrayLength(),
            edgeUncertainty = section.GetProperty("edges").EnumerateArray().Select(edge => edge.GetProperty("measurement")).ToArray()
        };
        // pairUncertainty lists the three witnesses with the smallest upperBound, or fewer if
        // there are fewer. The counterexample field is always Unknown.
        return new { coverageComplete = data.GetProperty("coverageComplete").GetBoolean(), pairs = data.GetProperty("pairs").GetArrayLength(), witnesses = data.GetProperty("witnesses").GetArrayLength(), section = wall, lowerBound = data.TryGetProperty("lowerBound", out var low) ? low : default(JsonElement?), upperBound = data.TryGetProperty("witnessUpperBound", out var high) ? high : default(JsonElement?), missingFaces = data.GetProperty("missingFaces"), pairUncertainty = data.GetProperty("witnesses").EnumerateArray().OrderBy(p => p.GetProperty("upperBound").GetDouble()).Take(3).ToArray(), counterexample = "Unknown" };
    }
}
