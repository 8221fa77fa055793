/*
 * Checks that a local trim-patch scope is well formed and matches the program it carries, then
 * uses it to score a surface against fixed target points. Freeze is the gate for everything else
 * here: StandardCoverage and MeasureAsync both call it first and throw whatever it throws. Freeze
 * returns a detached copy of the scope after checking its ranges, the embedded program, the target
 * trimFace node and the target points. MeasureAsync then samples the target instance's surface at
 * each target's U and V. It compares each sampled point with the stored position and reports Pass,
 * Fail or Unknown.
 */
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;
public static class DesktopCadBrepLocalTrimScopeRules
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the round trip
    /// in Freeze and the program parse use the same naming.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static DesktopCadBrepLocalTrimScope Freeze(DesktopCadBrepLocalTrimScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The catalog must be one of the listed names. Source holds 1 to 1,048,576 characters,
        // Purpose 1 to 1,000, tolerance lies between 0.0001 and 1, and there are 1 to 64 targets.
        if (scope.Catalog is not ("desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39")
            || string.IsNullOrEmpty(scope.Source) || scope.Source.Length > 1_048_576
            || scope.Object == Guid.Empty || scope.RootAction == Guid.Empty || scope.Generation < 0
            || string.IsNullOrEmpty(scope.Purpose) || scope.Purpose.Length > 1_000 || !double.IsFinite(scope.PositionTolerance)
            || scope.PositionTolerance is < 0.0001 or > 1 || scope.Targets is null || scope.Targets.Count is < 1 or > 64)
            throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");
        // A serialize and deserialize round trip builds a new object graph, so the returned scope
        // shares no objects with the caller's instance.
        var frozen = JsonSerializer.Deserialize<DesktopCadBrepLocalTrimScope>(JsonSerializer.Serialize(scope, Json), Json)!;
        var program = JsonSerializer.Deserialize<CadBrepProgram>(frozen.Source, Json)!;
        DesktopCadBrepGraphBudget.Validate(program);
        // SingleOrDefault throws InvalidOperationException if two nodes share the id. A missing
        // node, a different kind, or a version other than 1 fails the pattern and gives the scope
        // error.
        if (program.Project != frozen.Project || program.Item != frozen.Item
            || CadBrepDocumentState.Fingerprint(frozen.Source) != frozen.SourceFingerprint
            || program.Nodes.SingleOrDefault(n => n.Id == frozen.Node) is not { Kind: "trimFace", Version: 1 } target
            || target.Instance != frozen.TargetInstance) throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");
        var targetParameters = target.Parameters;
        var locks = targetParameters.GetProperty("loops");
        // A target that already feeds a localTrimPatch node is rejected, so the same trim cannot
        // be patched twice.
        if (program.Nodes.Any(n => n.Kind == "localTrimPatch" && n.Inputs.Contains(target.Id))) throw new InvalidDataException("LOCAL_PATCH_ALREADY_AUTHORED");
        // A trim with exactly one loop of exactly four vertices is refused. Only trims with
        // several loops or a non-four-vertex loop pass this check.
        if (locks.GetArrayLength() == 1 && locks[0].GetProperty("vertices").GetArrayLength() == 4) throw new InvalidDataException("LOCAL_PATCH_STANDARD_SCOPE_UNPROVEN");
        // Each target needs finite U and V in [0, 1] and finite coordinates no larger than 10,000
        // in absolute value.
        foreach (var point in frozen.Targets)
            if (point is null || !double.IsFinite(point.U) || !double.IsFinite(point.V) || point.U is < 0 or > 1 || point.V is < 0 or > 1
                || new[] { point.Position.X, point.Position.Y, point.Position.Z }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10_000))
                throw new InvalidDataException("LOCAL_PATCH_TARGETS");
        // Duplicate parameter pairs are refused even when their positions differ. For example, two
        // targets at (0.5, 0.5) fail.
        if (frozen.Targets.Select(p => (p.U, p.V)).Distinct().Count() != frozen.Targets.Count) throw new InvalidDataException("LOCAL_PATCH_TARGETS");
        return frozen;
    }

    public static IReadOnlyList<string> StandardCoverage(DesktopCadBrepLocalTrimScope scope)
    {
        // Freeze runs only as a check here, and its result is discarded. An invalid scope throws
        // before the list is returned.
        Freeze(scope);
        return [
            "Existing carrier and trim: applicable baseline, always measured against all frozen targets.",
            "faceRegionPatch: box Top and rectangular planar region only; cannot replace this existing trimFace producer.",
            "fillBoundary: current standard four-sided single-loop construction does not support this non-four-sided outer loop or inner window.",
            "Sweep/loft/primitive and offset families: generate different faces or solids; current contracts do not preserve this locked trim producer and every original 3D boundary curve.",
            "bezierFace/nurbsFace/localRegionPatch control authoring: free design variables, not a standard candidate; original carrier is locked.",
            "This is a frozen-catalog applicability statement plus one actual baseline, not a search over all possible CAD constructions." ];
    }

    public static async Task<DesktopCadBrepLocalTrimMeasurement> MeasureAsync(IDesktopCadBrepEvaluator evaluator,
        DesktopCadBrepLocalTrimScope scope, string source, CancellationToken cancellationToken = default)
    {
        var frozen = Freeze(scope);
        // The fingerprint is taken from the source being measured, which may differ from the
        // frozen source.
        var hash = CadBrepDocumentState.Fingerprint(source);
        // An edited source goes through ValidateOutside against the frozen source and target
        // instance. An identical source skips this step.
        if (source != frozen.Source) DesktopCadBrepLocalTrimAuthor.ValidateOutside(frozen.Source, source, frozen.TargetInstance);
        // There is one sample per target, in target order, so report position i pairs with
        // Targets[i].
        var samples = frozen.Targets.Select(p => new DesktopCadBrepSurfaceSample(new(frozen.TargetInstance, "Surface"), p.U, p.V)).ToArray();
        // Freeze and ValidateOutside run outside this try, so their errors propagate. The errors
        // thrown inside it, including LOCAL_PATCH_TARGET_SOURCE, become an "Unknown" result with
        // empty radii. Cancellation is rethrown.
        try
        {
            var report = await evaluator.InspectSurfaceSamplesAsync(source, samples, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (report.SourceFingerprint != hash || report.Positions.Count != samples.Length) throw new InvalidDataException("LOCAL_PATCH_TARGET_SOURCE");
            // Each radius is the Euclidean distance to the stored position. For example, a sample
            // at (1, 2, 2) against a target at (0, 0, 0) gives 3.
            var radii = report.Positions.Select((p, i) => Math.Sqrt(Math.Pow(p.X-frozen.Targets[i].Position.X,2)+Math.Pow(p.Y-frozen.Targets[i].Position.Y,2)+Math.Pow(p.Z-frozen.Targets[i].Position.Z,2))).ToArray();
            if (radii.Any(r => !double.IsFinite(r))) throw new InvalidDataException("LOCAL_PATCH_TARGET_NONFINITE");
            // The result is Pass only if every radius is within tolerance. With tolerance 0.001,
            // radii [0.0005, 0.002] give Fail.
            return new(hash, radii.All(r => r <= frozen.PositionTolerance) ? "Pass" : "Fail", null, radii);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or NotSupportedException or IOException or TimeoutException)
        { return new(hash, "Unknown", exception is DesktopCadBrepException d ? d.Code : exception.Message, Array.Empty<double>()); }
    }
}
