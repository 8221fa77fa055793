/*
 * Turns a cookie-cutter evaluation into a validated part-set template instance. Generate uses the
 * request's result or evaluates one, checks that members have distinct, non-empty item ids, and
 * builds and gates each member mesh. It then moves each mesh into the template frame, fingerprints
 * it and works out its revision against any previous instance. Named measurements are collected
 * into a numbers map, and when a migration is requested a receipt is appended to the public
 * values. Helper methods give placement, print frames, envelopes and a side-by-side print layout,
 * and Identity memoises an identity decision per fingerprint key in a shared cache.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
namespace TorviNia.Geometry.Templates.CookieCutter;
public static class CookieCutterGenerator
{
    /// <summary>
    /// Spacing left between neighbouring slots in PrintLayout, in mesh units.
    /// </summary>
    public const double PrintGap = 10;
    /// <summary>
    /// Shared by all callers and threads. It is emptied as a whole in Identity once it holds more
    /// than 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CookieCutterIdentityState> IdentityCache = new(StringComparer.Ordinal);
    public static CookieCutterInputs Inputs(CookieCutterGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Converts the optional text outlines into a text input and carries the request's asset
        // store into the evaluation inputs.
        return new(request.Parameters, null, CookieCutterTextInput.FromOutlines(request.TextOutlines)) { Store = request.Store };
    }
    public static CadPartSetTemplateInstance Generate(CookieCutterGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A result already present on the request wins. Otherwise the cached evaluator runs with
        // the request's device and cancellation token.
        var values = request.Parameters; var result = request.Result ?? CookieCutterEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        if (!result.IsValid)
        {
            var first = result.Issues.FirstOrDefault(i => i.IsError);
            // The first error issue supplies field, code and message. With no error issue, the
            // field "o.L", a generic mesh code and the shared Fail message are used.
            throw new CookieCutterGenerationException(first?.Field ?? "o.L", first?.NativeCode ?? "E-CKS-MESH-INVALID", first?.Message ?? Fail());
        }
        token.ThrowIfCancellationRequested();
        // Any runs first, so the indexer in Select only sees roles that have ids. Two roles
        // sharing one Guid give a distinct count of 1 against 2, and Generate throws.
        var members = result.Members; if (members.Any(r => !request.ItemIds.TryGetValue(r, out var id) || id == Guid.Empty) || members.Select(r => request.ItemIds[r]).Distinct().Count() != members.Count) throw new CookieCutterGenerationException("mt", "E-CKS-MESH-INVALID", Fail());
        var epoch = CookieCutterGeometryRules.Current;
        var numbers = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = epoch };
        // The envelope is written under both "env" and "envelope" keys, the latter for x and y
        // only.
        var env = result.EnvelopeSize; numbers["env.x"] = env[0]; numbers["env.y"] = env[1]; numbers["env.z"] = env[2]; numbers["envelope.x"] = env[0]; numbers["envelope.y"] = env[1];
        // These are the negated envelope centre and floor from Placement.
        var place = Placement(result); numbers["place.x"] = place.Origin.X; numbers["place.y"] = place.Origin.Y; numbers["place.z"] = place.Origin.Z;
        var dims = result.Dims; if (dims is not null) { numbers["cut.x"] = dims.Cut[0]; numbers["cut.y"] = dims.Cut[1]; }
        var pattern = result.Model?.Pattern; if (pattern is not null) numbers["pattern.area"] = pattern.Area;
        // Only when both a migration method and a previous instance exist are version tuples
        // collected and a receipt written.
        var revised = request.MigrationHow is not null && request.Previous is not null;
        var outputs = new List<CadPartSetTemplateOutput>(); var versions = new Dictionary<string, (string PreviousGeometry, string GeometryFingerprint, bool RealizationChanged, int ResultRevision, int Revision)>(StringComparer.Ordinal);
        foreach (var role in members)
        {
            // The gate runs on the untransformed mesh, before any frame is applied.
            var local = CookieCutterGenerator.BuildMember(result, role, token); if (!MeshPassesGate(local, token)) throw new CookieCutterGenerationException("o.L", "E-CKS-MESH-INVALID", Fail());
            // The geometry fingerprint is taken before the transform, so it does not depend on
            // placement. The stored mesh is the one transformed into the template frame.
            var localFingerprint = TorviNia.Geometry.Templates.Planter.PlanterGeometry.LocalFingerprint(local); var final = DeskPlateGeometryKit.Transform(local, CookieCutterGenerator.TemplateFrame(result, role)); var placementPose = CookieCutterGenerator.PrintFrame(result, role);
            var envelope = CookieCutterGenerator.OutputEnvelope(result, role); var part = result.Part(role)!; numbers[role + ".x"] = part.Size[0]; numbers[role + ".y"] = part.Size[1]; numbers[role + ".z"] = part.Size[2]; numbers[role + ".print.x"] = envelope[0]; numbers[role + ".print.y"] = envelope[1]; numbers[role + ".print.z"] = envelope[2]; numbers[role + ".volume"] = part.Volume;
            // A role without a prior output starts at revision 1. Otherwise VersionPlan decides,
            // and the output counts as changed when the geometry fingerprints differ. If the prior
            // has no geometry fingerprint, its mesh hash is compared with this one.
            var fp = CadTemplateInstance.Hash(final); var prior = request.Previous?.Output(role); var revision = prior is null ? 1 : CookieCutterParameterResolver.VersionPlan(1, false, revised, new Dictionary<string, (int? PriorRevision, bool OutputChanged, bool RealizationChanged)>(StringComparer.Ordinal) { [role] = (prior.Revision ?? 1, prior.GeometryFingerprint is { } g ? g != localFingerprint : prior.MeshFingerprint != fp, true) }).Members[role].To;
            // Entries exist only for roles with a prior output during a migration. A missing prior
            // geometry fingerprint is stored as an empty string.
            if (revised && prior is not null) versions[role] = (prior.GeometryFingerprint ?? "", localFingerprint, prior.GeometryFingerprint == localFingerprint, prior.Revision ?? 1, revision);
            // The display name falls back to the role's default name. The print pose key uses the
            // pose resolved from the parameters.
            outputs.Add(new(role, request.ItemIds[role], request.Names.GetValueOrDefault(role) ?? CookieCutterTemplateDefinition.RoleName(role), final, placementPose, fp) { PrintPose = CookieCutterTemplateDefinition.PoseKey(role, CookieCutterParameterResolver.PoseOf(values, role)), GeometryFingerprint = localFingerprint, Revision = revision });
        }
        // A copy, so adding "id.log" does not touch the request's parameters.
        var publicValues = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (revised)
        {
            // The timestamp is MigrationAt or the current UTC time in invariant format. A previous
            // generator version of zero or less is recorded as null.
            var receipt = new CookieCutterMigration(request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), request.MigrationHow, request.Previous!.GeneratorVersion is <= 0 ? null : request.Previous.GeneratorVersion, epoch, request.Previous.ResultVersion, request.ResultVersion, versions);
            publicValues["id.log"] = new TemplateTextValue(CookieCutterParameterResolver.AppendMigration(publicValues, receipt));
        }
        // Two note codes are dropped, along with messages over 400 characters and duplicates, and
        // at most 8 notes are kept.
        var notes = result.Notes.Where(n => n.Code is not ("def90" or "realUnverified")).Select(n => n.Message).Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        var text = request.TextOutlines?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var vectors = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal); var qr = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal); var ids = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        // The input fingerprint is computed from the same public values, including any new
        // "id.log", plus each role's item id.
        var built = new CadPartSetTemplateInstance(request.InstanceId, "craft.cookie-cutter-stamp", 1, epoch, 1, publicValues, text, vectors, qr, outputs, request.Origin, numbers, notes, request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("craft.cookie-cutter-stamp", publicValues, text, vectors, qr, ids, request.Origin, 1)) { ResultVersion = request.ResultVersion };
        // Empty source collections are stored as null, and the instance must pass Validate before
        // it is returned.
        built = built with { PatternSources = request.PatternSources is { Count: > 0 } ? request.PatternSources : null, ImageSources = request.ImageSources is { Count: > 0 } ? request.ImageSources : null }; built.Validate(); return built;
    }
    public static CadMeshData BuildMember(CookieCutterEvaluation result, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An undrawable evaluation or an unknown role is reported as an invalid mesh.
        if (!result.Drawable || result.Part(role) is not { } member) throw new CookieCutterGenerationException("o.L", "E-CKS-MESH-INVALID", Fail());
        token.ThrowIfCancellationRequested(); var mesh = member.Mesh;
        // Copies the vertex and index arrays, so callers can change the result without altering
        // the evaluation's mesh.
        return new(mesh.Vertices.ToArray(), (int[])mesh.TriangleIndices.Clone());
    }
    public static CadRigidPose Placement(CookieCutterEvaluation result)
    {
        // Centres the envelope in X and Y and drops its floor to zero. For X0 = -10, X1 = 30 and
        // Z0 = 5, the origin is (-10, y, -5). A missing envelope box throws.
        ArgumentNullException.ThrowIfNull(result); var box = result.EnvelopeBox!.Value; return CadRigidPose.Identity with { Origin = new(-(box.X0 + box.X1) / 2, -(box.Y0 + box.Y1) / 2, -box.Z0) };
    }
    public static CadRigidPose TemplateFrame(CookieCutterEvaluation result, string role)
    {
        // Raises the placement by the part's OffsetZ, or by 0 for an unknown role.
        ArgumentNullException.ThrowIfNull(result); var z = result.Part(role)?.OffsetZ ?? 0; var b = Placement(result); return b with { Origin = b.Origin + new CadVector3(0, 0, z) };
    }
    public static CadRigidPose PrintFrame(CookieCutterEvaluation result, string role, string? pose = null, double? rotationDegrees = null)
    {
        // A NaN or infinite rotation becomes 0. A null pose falls back to the one resolved from
        // the evaluation's values.
        ArgumentNullException.ThrowIfNull(result); var rotation = rotationDegrees ?? result.Spec.Output.Rotation; return CookieCutterTemplateDefinition.PoseFrame(role, pose ?? CookieCutterParameterResolver.PoseOf(result.Values, role), double.IsFinite(rotation) ? rotation : 0);
    }
    public static IReadOnlyList<double> OutputEnvelope(CookieCutterEvaluation result, string role, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        // An unknown role yields a zero-size envelope.
        return result.Part(role) is { } member ? TorviNia.Geometry.Templates.Planter.PlanterGeometry.RotatedSize(member.Mesh, PrintFrame(result, role, pose, rotationDegrees)) : [0, 0, 0];
    }
    public static bool FitsDevice(CookieCutterEvaluation result, string role, CookieCutterDevice? device = null)
    { ArgumentNullException.ThrowIfNull(result); return result.Part(role) is not null && (device ?? result.Device).Fits(OutputEnvelope(result, role)); }
    public static IReadOnlyList<CookieCutterPrintSlot> PrintLayout(CookieCutterEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result); var slots = new List<CookieCutterPrintSlot>(); double offset = 0;
        foreach (var role in result.Members)
        {
            // Bounds are taken over the vertices rotated by the print pose, not over the raw mesh.
            var pose = PrintFrame(result, role); double minX = double.PositiveInfinity, minY = minX, minZ = minX, maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
            foreach (var v in result.Parts[role].Mesh.Vertices) { var p = pose.Direction(v.Position); minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X); minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z); }
            // Each slot moves its minimum X to the running offset, centres Y and lifts the minimum
            // Z to zero. The offset then grows by width plus gap.
            slots.Add(new(role, pose, offset - minX, -(minY + maxY) / 2, -minZ, [maxX - minX, maxY - minY, maxZ - minZ], offset)); offset += maxX - minX + PrintGap;
        }
        // Widths 20 and 30 give offsets 0 and 30 and a total of 60. Shifting by -30 puts the slots
        // at -30 and 0, centring the row.
        double total = offset - PrintGap; List<CookieCutterPrintSlot> shifted = []; shifted.AddRange(slots.Select(s => s with { Dx = s.Dx - total / 2, Left = s.Left - total / 2 })); return shifted;
    }
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // A validator rejection becomes false instead of an exception.
        try { StlMeshValidator.Validate(mesh); } catch (System.IO.InvalidDataException) { return false; }
        // The mesh must be a single connected, watertight component with positive signed volume.
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token); return report.ConnectedComponentCount == 1 && report.IsWatertight && report.SignedVolume > 0;
    }
    public static CookieCutterIdentityState Identity(CadPartSetTemplateInstance instance, CookieCutterAssetStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // The key joins the input fingerprint, generator version, role-sorted geometry
        // fingerprints, store id and geometry epoch. A change in any of them forces a new
        // decision.
        var fingerprint = string.Concat(instance.InputFingerprint, "|", instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|", string.Join(",", instance.Outputs.OrderBy(o => o.Role, StringComparer.Ordinal).Select(o => o.Role + ":" + o.GeometryFingerprint)), "|", CookieCutterGeometryCache.StoreId(store), "|", CookieCutterGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture));
        if (IdentityCache.TryGetValue(fingerprint, out var cached)) return cached;
        CookieCutterEvaluation? result = null;
        // Only cast and missing-key failures are swallowed, leaving the result null. Other
        // exceptions propagate.
        try { result = CookieCutterEvaluator.EvaluateCached(new(instance.Parameters, null, CookieCutterTextInput.FromOutlines(instance.TextOutlines)) { Store = store }); }
        catch (Exception exception) when (exception is InvalidCastException or KeyNotFoundException) { }
        var valid = result is not null && result.IsValid;
        var current = instance.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var state = CookieCutterParameterResolver.IdentityDecide(instance.GeneratorVersion, valid, current, rule =>
        {
            // The callback gives no fingerprints when evaluation failed or the rule is unknown.
            if (result is null || !CookieCutterGeometryRules.IsKnown(rule)) return null;
            // Rebuilds each member and returns its local geometry fingerprint. A member that
            // cannot be built makes the whole answer null.
            try { return result.Members.ToDictionary(r => r, r => TorviNia.Geometry.Templates.Planter.PlanterGeometry.LocalFingerprint(CookieCutterGenerator.BuildMember(result, r)), StringComparer.Ordinal); }
            catch (CookieCutterGenerationException) { return null; }
        });
        // The whole cache is emptied before storing once it exceeds 512 entries.
        if (IdentityCache.Count > 512) IdentityCache.Clear(); IdentityCache[fingerprint] = state; return state;
    }
    /// <summary>
    /// The shared message used for every invalid-mesh error raised here.
    /// </summary>
    public static string Fail() => CookieCutterParameterResolver.Phrase("meshInvalid", "", "");
}
