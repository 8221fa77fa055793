/*
 * Checks and canonicalizes a local-region search scope, then tries its standard heights on one
 * faceRegionPatch node until sampled surface points land within tolerance of every target. Freeze
 * checks the scope's bounds and round-trips it through JSON. It re-parses and validates the
 * embedded program, and for certain catalogs attaches the standard catalog description.
 * EvaluateAsync freezes first, then for each height rewrites the node's height and evaluates or
 * rebuilds the source. It checks fingerprints and rebuild proof, samples the surface and measures
 * distances to the targets. Fingerprint hashes the serialized frozen scope, and every result
 * carries that hash.
 */
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepLocalRegionSearch
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; every serialize and
    /// deserialize here uses them, so round trips and fingerprints stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static DesktopCadBrepRegionScope Freeze(DesktopCadBrepRegionScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Size and range limits: source up to 1048576 characters, tolerance from 0.0001 to 1, 1 to
        // 64 targets and 1 to 8 heights; any breach throws the same code.
        if (string.IsNullOrEmpty(scope.Source) || scope.Source.Length > 1048576 ||
            scope.Object == Guid.Empty || scope.RootAction == Guid.Empty || scope.Generation < 0 ||
            !DesktopCadBrepToolCatalog.IsSupported(scope.Catalog) ||
            string.IsNullOrEmpty(scope.Purpose) || scope.Purpose.Length > 1000 ||
            !double.IsFinite(scope.PositionTolerance) || scope.PositionTolerance < .0001 || scope.PositionTolerance > 1 ||
            scope.Targets is not { Count: >= 1 and <= 64 } || scope.StandardHeights is not { Count: >= 1 and <= 8 })
            throw new InvalidDataException("LOCAL_REGION_SCOPE");
        // The serialize-then-deserialize round trip builds new objects, so later checks and the
        // with-expression work on a copy rather than on the caller's scope.
        var frozen = JsonSerializer.Deserialize<DesktopCadBrepRegionScope>(JsonSerializer.Serialize(scope, Json), Json)!;
        var program = JsonSerializer.Deserialize<CadBrepProgram>(frozen.Source, Json)!;
        program.Validate();
        // The program must match the scope's project and item, and the stored fingerprint must
        // match the source. The node id must occur once, since SingleOrDefault throws on
        // duplicates. It must be a version 1 faceRegionPatch on the target instance.
        if (program.Project != frozen.Project || program.Item != frozen.Item ||
            CadBrepDocumentState.Fingerprint(frozen.Source) != frozen.SourceFingerprint ||
            program.Nodes.SingleOrDefault(n => n.Id == frozen.Node) is not { Kind: "faceRegionPatch", Version: 1 } node ||
            node.Instance != frozen.TargetInstance)
            throw new InvalidDataException("LOCAL_REGION_SCOPE");
        foreach (var target in frozen.Targets)
        {
            // Each target's U and V must lie in 0 to 1, and its position coordinates must be
            // finite and within ±10000.
            if (target is null || !double.IsFinite(target.U) || !double.IsFinite(target.V) ||
                target.U is < 0 or > 1 || target.V is < 0 or > 1 ||
                new[]{target.Position.X, target.Position.Y, target.Position.Z}.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000))
                throw new InvalidDataException("LOCAL_REGION_TARGETS");
        }
        // UV pairs and heights must be unique, and heights must lie within ±16; for example,
        // heights [0, 0.5, 0] are rejected.
        if (frozen.Targets.Select(p => (p.U, p.V)).Distinct().Count() != frozen.Targets.Count ||
            frozen.StandardHeights.Distinct().Count() != frozen.StandardHeights.Count ||
            frozen.StandardHeights.Any(h => !double.IsFinite(h) || h is < -16 or > 16))
            throw new InvalidDataException("LOCAL_REGION_CANDIDATES");
        // For these catalog names, height 0 must be among the candidates, and the standard catalog
        // comes from Describe. A caller-supplied one must serialize identically. Other catalogs
        // must carry none.
        if (frozen.Catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36")
        {
            if (!frozen.StandardHeights.Contains(0))
                throw new InvalidDataException("LOCAL_REGION_STANDARD_COVERAGE_REQUIRED");
            var catalog = DesktopCadBrepRegionStandardCatalog.Describe(frozen.Catalog);
            if (frozen.StandardCatalog is not null && JsonSerializer.Serialize(frozen.StandardCatalog, Json) != JsonSerializer.Serialize(catalog, Json))
                throw new InvalidDataException("LOCAL_REGION_STANDARD_CATALOG");
            frozen = frozen with { StandardCatalog = catalog };
        }
        else if (frozen.StandardCatalog is not null)
            throw new InvalidDataException("LOCAL_REGION_STANDARD_CATALOG");
        return frozen;
    }
    /// <summary>
    /// Re-freezes the scope before hashing; an already-frozen scope passes again because its
    /// attached catalog matches Describe.
    /// </summary>
    public static string Fingerprint(DesktopCadBrepRegionScope scope) => CadBrepDocumentState.Fingerprint(JsonSerializer.Serialize(Freeze(scope), Json));
    public static async Task<DesktopCadBrepRegionSearchResult> EvaluateAsync(IDesktopCadBrepEvaluator evaluator, DesktopCadBrepRegionScope scope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        var frozen = Freeze(scope);
        // One sample per target in target order, so report position i is compared with target i.
        var requests = frozen.Targets.Select(t => new DesktopCadBrepSurfaceSample(new DesktopCadBrepFaceReference(frozen.TargetInstance, "Surface"), t.U, t.V)).ToArray();
        var trials = new List<DesktopCadBrepRegionTrial>();
        foreach (var height in frozen.StandardHeights)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string source = DesktopCadBrepParameters.Change(frozen.Source, frozen.Node, "height", height), fingerprint = CadBrepDocumentState.Fingerprint(source);
            try
            {
                // An unchanged source is evaluated directly. A changed one is rebuilt from the
                // original, and the evidence must include a rebuildProof that links the old and
                // new fingerprints.
                var result = source == frozen.Source
                    ? await evaluator.EvaluateAsync(source, cancellationToken).ConfigureAwait(false)
                    : await evaluator.RebuildAsync(source, frozen.Source, cancellationToken).ConfigureAwait(false);
                if (result.SourceFingerprint != fingerprint)
                    throw new InvalidDataException("LOCAL_REGION_RESULT_SOURCE");
                if (source != frozen.Source && (!result.Evidence.TryGetProperty("rebuildProof", out var rebuildProof) ||
                    rebuildProof.GetProperty("previousSourceFingerprint").GetString() != frozen.SourceFingerprint ||
                    rebuildProof.GetProperty("sourceFingerprint").GetString() != fingerprint))
                    throw new InvalidDataException("BREP_REBUILD_PROOF_REQUIRED");
                var report = await evaluator.InspectSurfaceSamplesAsync(source, requests, cancellationToken).ConfigureAwait(false);
                if (report.SourceFingerprint != fingerprint || report.Positions.Count != requests.Length)
                    throw new InvalidDataException("LOCAL_REGION_RESULT_SOURCE");
                // Euclidean distance per target, e.g. sample (1,2,2) against target (0,0,0) gives
                // 3, which fails a tolerance of 1.
                var realized = report.Positions.Select((p, i) => Distance(p, frozen.Targets[i].Position)).ToArray();
                if (realized.Any(v => !double.IsFinite(v)))
                    throw new InvalidDataException("LOCAL_REGION_RESULT_NONFINITE");
                bool pass = realized.All(r => r <= frozen.PositionTolerance);
                trials.Add(new DesktopCadBrepRegionTrial(height, source, fingerprint, pass ? "Pass" : "Fail", null, realized));
                // The first height where every distance is within tolerance ends the search;
                // untried heights leave no trial.
                if (pass)
                    return new DesktopCadBrepRegionSearchResult(Fingerprint(frozen), "StandardAccepted", trials.AsReadOnly());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or NotSupportedException or IOException or TimeoutException)
            {
                // Cancellation is rethrown, and exception types outside the filter propagate.
                // Filtered ones become an Unknown trial with a typed code, a worker code or the
                // message.
                var code = ex is DesktopCadBrepException typed ? typed.Code : ex is IOException ? "WORKER_IO" : ex is TimeoutException ? "WORKER_TIMEOUT" : ex.Message;
                trials.Add(new DesktopCadBrepRegionTrial(height, source, fingerprint, "Unknown", code, Array.Empty<double>()));
            }
        }
        // FiniteCandidatesExceeded only when every trial failed; any Unknown trial makes the
        // outcome EvidenceRequired.
        return new DesktopCadBrepRegionSearchResult(Fingerprint(frozen), trials.All(t => t.Status == "Fail") ? "FiniteCandidatesExceeded" : "EvidenceRequired", trials.AsReadOnly());
    }
    static double Distance(CadVector3 first, CadVector3 second) => Math.Sqrt(Math.Pow(first.X-second.X,2)+Math.Pow(first.Y-second.Y,2)+Math.Pow(first.Z-second.Z,2));
}
