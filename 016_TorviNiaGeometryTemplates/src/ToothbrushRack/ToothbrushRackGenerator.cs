/*
 * Turns a resolved toothbrush-rack model into a part-set template instance. Generate takes the
 * model from the request or resolves it, then handles each member role in turn: it builds a mesh
 * through the shared boolean kernel, gates it for topology and envelope agreement, chooses a print
 * pose, and records sizes and overhang areas as statistics keyed by role. Fingerprints on each
 * output are compared with the previous result to decide the revision number. BuildDiagnostic and
 * BuildSection reuse BuildMember for previews of invalid but drawable models and for a half-space
 * cut view. Geometry failures surface as ToothbrushRackGenerationException, which carries a field,
 * a code and a user-facing message.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.ToothbrushRack;

public sealed class ToothbrushRackGenerator(DeskPlateBooleanKernel kernel)
{
    private readonly DeskPlateBooleanKernel crw = kernel;
    /// <summary>
    /// These are tolerances in model units: each mesh bound may differ from its analytical envelope
    /// by up to 0.005, and outline overhang may be at most 0.000001.
    /// </summary>
    public const double EnvelopeAgreement = 0.005, OutlineAgreement = 0.000001;

    public CadPartSetTemplateInstance Generate(ToothbrushRackGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var p = request.Parameters;
        // A model supplied in the request is used as is. For an invalid model, only its first
        // issue is reported.
        var m = request.Model ?? ToothbrushRackParameterResolver.EvaluateCached(p, token);
        if (!m.IsValid) throw new ToothbrushRackGenerationException(m.Issues[0].ParameterId, m.Issues[0].Code, m.Issues[0].Message);
        token.ThrowIfCancellationRequested();
        var outputs = new List<CadPartSetTemplateOutput>();
        var outputStatistics = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = 1d };
        foreach (var r in m.Members)
        {
            token.ThrowIfCancellationRequested();
            var mesh = BuildMember(m, r, token);
            Gate(m, r, mesh, token);
            // This hashes the mesh shifted by minus LocalZ(r) along Z. When the previous output
            // has this fingerprint, Revision compares it instead of the raw mesh hash.
            var local = ToothbrushRackGeometry.LocalFingerprint(TemplateMeshOperations.Translate(mesh, 0, 0, -m.LocalZ(r)));
            var pose = ToothbrushRackPrintPose.Choose(m, r, mesh);
            // The area of every pose candidate is recorded, although only the chosen pose supplies
            // the frame.
            foreach (var c in ToothbrushRackPrintPose.Candidates(m, r, mesh))
                outputStatistics[$"{r}.overhang.{c.Id}"] = c.Area;
            // These extents are measured after the pose transform, so they describe the printed
            // orientation; assembly sizes are written separately as ".asm" statistics.
            var (lo, hi) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(mesh, pose.Frame));
            outputStatistics[$"{r}.x"] = hi.X - lo.X;
            outputStatistics[$"{r}.y"] = hi.Y - lo.Y;
            outputStatistics[$"{r}.z"] = hi.Z - lo.Z;
            // A missing or empty item id aborts the whole generation, so no partial output list is
            // ever returned.
            if (!request.ItemIds.TryGetValue(r, out var id) || id == Guid.Empty) throw new InvalidOperationException("缺少成员物品身份。");
            var name = request.MemberNames.TryGetValue(r, out var n) ? n : request.SuiteName;
            var meshFp = CadTemplateInstance.Hash(mesh);
            outputs.Add(new(r, id, name, mesh, pose.Frame, meshFp) { PrintPose = pose.Id, GeometryFingerprint = local, Revision = Revision(request.Previous?.Output(r), local, meshFp) });
        }
        var env = m.EnvelopeSize;
        outputStatistics["env.x"] = env[0]; outputStatistics["env.y"] = env[1]; outputStatistics["env.z"] = env[2];
        foreach (var r in m.Members)
        {
            var s = m.MemberSizes[r];
            outputStatistics[r + ".asm.x"] = s[0]; outputStatistics[r + ".asm.y"] = s[1]; outputStatistics[r + ".asm.z"] = s[2];
        }
        outputStatistics["zRest"] = m.ZRest;
        outputStatistics["width"] = m.W;
        outputStatistics["depth"] = m.D;
        if (m.Tray is { } t)
        {
            outputStatistics["tray.recommended"] = t.VolumeRecommended;
            outputStatistics["tray.overflow"] = t.VolumeOverflow;
            outputStatistics["tray.recZ"] = t.ZRecommended;
            outputStatistics["tray.lift"] = t.LiftRise;
        }
        // Notices drop two codes, deduplicate by exact message text, and keep at most the first 8
        // distinct messages.
        var notices = m.Notes.Where(n => n.Code is not ("N-TBR-DEF90" or "N-TBR-DORMANT-FIELD")).Select(n => n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        // The same dictionaries go into both the instance and its input fingerprint, so the hash
        // matches the stored content.
        var p2 = p.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var o2 = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var v2 = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var q2 = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The input fingerprint covers the template id, parameters, the empty outline/vector/QR
        // maps, role and item id pairs, the origin and version 1, but not the meshes.
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "kitchen-bath.toothbrush-rack", 1, 1, 1, p2, o2, v2, q2, outputs, request.Origin, outputStatistics, notices, request.SuiteName, CadPartSetTemplateInstance.ComputeInputFingerprint("kitchen-bath.toothbrush-rack", p2, o2, v2, q2, outputs.Select(x => (x.Role, x.ItemId)), request.Origin, 1)) { ResultVersion = request.ResultVersion };
        // An inconsistent instance throws here instead of being returned.
        instance.Validate();
        return instance;
    }

    /// <summary>Build one role's union of solids, subtracted by its transient holes.</summary>
    public CadMeshData BuildMember(ToothbrushRackModel model, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var parts = ToothbrushRackGeometry.MemberSolids(model, role);
        // A role with no solids is reported as a mesh failure before the kernel is called.
        if (parts.Count == 0) throw new ToothbrushRackGenerationException(Field(model), "B-TBR-MESH", Fail(role));
        try
        {
            var bodies = new List<CadMeshData>(parts.Count);
            foreach (var (body, holes) in parts)
            {
                token.ThrowIfCancellationRequested();
                // Holes are subtracted per body before the union, so one body's holes never cut
                // another body.
                bodies.Add(holes.Count > 0 ? crw.Subtract(body, holes, token) : body);
            }
            // A single body skips the union call entirely.
            return bodies.Count == 1 ? bodies[0] : crw.Union(bodies, token);
        }
        catch (Exception ex) when ((ex is InvalidDataException or InvalidOperationException) && ex is not ToothbrushRackGenerationException)
        {
            // Kernel failures are rewrapped as B-TBR-BOOLEAN. The filter excludes
            // ToothbrushRackGenerationException, which also derives from
            // InvalidOperationException, so that exception's own code passes through unchanged.
            throw new ToothbrushRackGenerationException(Field(model), "B-TBR-BOOLEAN", Fail(role));
        }
    }

    /// <summary>Builds every role of an invalid but drawable model, or null if any role fails.</summary>
    public IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(ToothbrushRackModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Valid models go through Generate; diagnostics apply only to invalid models that are
        // drawable, have geometry and carry a status.
        if (model.IsValid || !model.Drawable || !model.HasGeometry || model.Status is null) return null;
        var retained = new Dictionary<string, CadMeshData>(StringComparer.Ordinal);
        // One failing role discards every mesh already built.
        try { foreach (var role in model.Members) retained[role] = BuildMember(model, role, token); }
        catch (ToothbrushRackGenerationException) { return null; }
        return retained;
    }

    /// <summary>The millimetre addressed by a cutter selection, or 0 if it cannot.</summary>
    public static double SectionX(ToothbrushRackModel model, string? position)
    {
        ArgumentNullException.ThrowIfNull(model);
        var point = position is null ? null : model.PointOf(position);
        // When the position is null or unresolved, the first layout point is used; with neither,
        // the result is 0.
        point ??= model.Layout is { Points.Count: > 0 } l ? l.Points[0] : null;
        return point?.X ?? 0d;
    }

    /// <summary>
    /// Because this returns true, BuildSection places the cutter on the high-X side of the section
    /// plane.
    /// </summary>
    public static bool SectionKeepsLow(ToothbrushRackModel model) => true;

    /// <summary>
    /// The isolated section view.
    /// </summary>
    public CadMeshData BuildSection(ToothbrushRackModel model, string role, string? position, CadMeshData? mesh = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry) throw new InvalidOperationException("只有求得几何才能剖切。");
        // Passing an already built mesh avoids a second boolean build.
        var body = mesh ?? BuildMember(model, role, token);
        var x = SectionX(model, position);
        const double W = 1000d;
        // For example, x = 35 gives a cutter spanning X 35 to 1035. Material above X = 35 is
        // removed, except material beyond that span or beyond ±1000 in the other two axes.
        var from = SectionKeepsLow(model) ? x : x - W;
        var cutter = ToothbrushRackGeometry.Prism(ToothbrushRackGeometry.Canonical([new(from, -W), new(from + W, -W), new(from + W, W), new(from, W)]), -W, W);
        try { return crw.Subtract(body, [cutter], token); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException) { throw new ToothbrushRackGenerationException(Field(model), "B-TBR-BOOLEAN", Fail(role)); }
    }

    private static void Gate(ToothbrushRackModel model, string role, CadMeshData mesh, CancellationToken token)
    {
        // Topology is analysed read-only; the validator's InvalidDataException is turned into a
        // flag so that all checks share one failure code.
        var r = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        var valid = true;
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { valid = false; }
        // The mesh is rejected for several components, a validator failure, an open surface, or
        // zero or negative signed volume.
        if (r.ConnectedComponentCount > 1 || !valid || !r.IsWatertight || r.SignedVolume <= 0) throw new ToothbrushRackGenerationException(Field(model), "B-TBR-MESH", Fail(role));
        var (lo, hi) = DeskPlateGeometryKit.Bounds(mesh);
        var e = model.MemberEnvelopes[role];
        // All six bounds must lie within EnvelopeAgreement of the envelope. For example, with X1 =
        // 20.000, a hi.X of 20.004 passes and 20.006 fails.
        if (Math.Abs(lo.X - e.X0) > EnvelopeAgreement || Math.Abs(hi.X - e.X1) > EnvelopeAgreement ||
            Math.Abs(lo.Y - e.Y0) > EnvelopeAgreement || Math.Abs(hi.Y - e.Y1) > EnvelopeAgreement ||
            Math.Abs(lo.Z - e.Z0) > EnvelopeAgreement || Math.Abs(hi.Z - e.Z1) > EnvelopeAgreement)
            throw new ToothbrushRackGenerationException(Field(model), "B-TBR-OUTLINE", Outline(role));
        // Even inside the envelope, the mesh must not exceed the declared outline by more than
        // OutlineAgreement.
        if (ToothbrushRackMeasures.OutlineOverhang(model, role, mesh) > OutlineAgreement)
            throw new ToothbrushRackGenerationException(Field(model), "B-TBR-OUTLINE", Outline(role));
    }

    /// <summary>
    /// With no previous output, the revision is 1. Otherwise a changed fingerprint gives the
    /// previous revision (1 if null) plus one, and an unchanged one keeps it; for example, 3
    /// becomes 4 after a change.
    /// </summary>
    private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh) =>
        previous is null ? 1 : !(previous.GeometryFingerprint is { } geometry ? geometry == local : previous.MeshFingerprint == mesh) ? (previous.Revision ?? 1) + 1 : previous.Revision ?? 1;

    private static string Field(ToothbrushRackModel model) => "H";
    public static string Fail(string role) => $"{ToothbrushRackTemplateDefinition.RoleName(role)}融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
    public static string Outline(string role) => $"{ToothbrushRackTemplateDefinition.RoleName(role)}实际网格外形与解析包络或声明的圆角外形不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
}

/// <summary>
/// Deriving from InvalidOperationException lets the catch filters above recognise this type and let
/// it through.
/// </summary>
public sealed class ToothbrushRackGenerationException(string @field, string code, string message, string? correction = null) : InvalidOperationException(message)
{
    /// <summary>
    /// Correction is optional, and none of the throws in this class set it.
    /// </summary>
    public string Field { get; } = @field; public string Code { get; } = code; public string? Correction { get; } = correction;
}
