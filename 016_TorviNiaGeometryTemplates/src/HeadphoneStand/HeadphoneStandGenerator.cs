/*
 * Turns a headphone-stand parameter set into a part-set template instance. The evaluated model
 * comes from the request, or from the cached resolver when the request carries none. For each
 * member role it is built from boolean solids, moved into assembly space, gated for topology and
 * envelope agreement, shifted into place and given a print pose. Per-role sizes and overhangs,
 * model-wide envelope, placement and clamp or wall figures, and filtered notes are gathered, then
 * fingerprinted and wrapped in a validated instance. Any failure throws, so no partial instance is
 * returned.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.HeadphoneStand;

/// <summary>创建台头戴式耳机架。求值与装配失败都不产生新结果。</summary>
public sealed record HeadphoneStandGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// When present, its per-role outputs supply the revision numbers that Revision carries forward
    /// or increments.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>预览请求携带的唯一模型；缺失时生成器回退缓存求值。</summary>
    public HeadphoneStandModel? Model { get; init; }
}

public sealed class HeadphoneStandGenerator(DeskPlateBooleanKernel kernel)
{
    private readonly DeskPlateBooleanKernel boolean = kernel;

    /// <summary>
    /// Allowed gap, in mesh units, between each face of a member's bounds and its analytic
    /// envelope; a minimum X of 10.004 against X0 = 10 passes, while 10.006 fails.
    /// </summary>
    public const double EnvelopeAgreement = 0.005;

    public CadPartSetTemplateInstance Generate(HeadphoneStandGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        // A model already on the request takes precedence, so preview and generation use the same
        // evaluation.
        var model = request.Model ?? HeadphoneStandParameterResolver.EvaluateCached(values, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported, even when the model lists several.
            var issue = model.Issues[0];
            throw new HeadphoneStandGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }
        token.ThrowIfCancellationRequested();
        var outputs = new List<CadPartSetTemplateOutput>();
        var metrics = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = 1 };
        var shift = model.PlacementShift;
        foreach (var role in model.Members)
        {
            token.ThrowIfCancellationRequested();
            var (local, localFingerprint) = BuildLocal(model, role, token);
            var cad = DeskPlateGeometryKit.Transform(local, HeadphoneStandGeometry.LocalToAssembly(model, role));
            // The gate checks the mesh before the placement shift, because MemberEnvelopes are
            // compared in unshifted assembly coordinates.
            Gate(model, role, cad, token);
            var assembly = TemplateMeshOperations.Translate(cad, shift.X, shift.Y, shift.Z);
            var pose = HeadphoneStandPrintPose.Choose(model, role, cad);
            // Every candidate's overhang area is recorded, not just the chosen pose's, under keys
            // such as role.overhang.candidateId.
            foreach (var candidate in HeadphoneStandPrintPose.Candidates(model, role, cad))
            {
                metrics[$"{role}.overhang.{candidate.Id}"] = candidate.Area;
            }
            // Extents are measured after applying the pose frame, so they describe the part as
            // laid for printing; the translation alone would not change them.
            var (minimum, maximum) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(assembly, pose.Frame));
            metrics[$"{role}.x"] = maximum.X - minimum.X;
            metrics[$"{role}.y"] = maximum.Y - minimum.Y;
            metrics[$"{role}.z"] = maximum.Z - minimum.Z;
            // A missing or empty item id aborts the whole generation instead of skipping the
            // member.
            if (!request.ItemIds.TryGetValue(role, out var itemId) || itemId == Guid.Empty) throw new InvalidOperationException("缺少成员物品身份。");
            // Members without their own name fall back to the suite name.
            var name = request.MemberNames.TryGetValue(role, out var value) ? value : request.SuiteName;
            var meshFingerprint = CadTemplateInstance.Hash(assembly);
            outputs.Add(new CadPartSetTemplateOutput(role, itemId, name, assembly, pose.Frame, meshFingerprint)
            {
                PrintPose = pose.Id,
                GeometryFingerprint = localFingerprint,
                Revision = Revision(request.Previous?.Output(role), localFingerprint, meshFingerprint),
            });
        }
        var envelope = model.Envelope;
        metrics["env.x"] = envelope.Size[0];
        metrics["env.y"] = envelope.Size[1];
        metrics["env.z"] = envelope.Size[2];
        metrics["zr"] = model.Zr;
        metrics["place.x"] = shift.X;
        metrics["place.y"] = shift.Y;
        metrics["place.z"] = shift.Z;
        if (model.Clamp is { } clamp)
        {
            metrics["q"] = clamp.Q;
            metrics["reserve"] = clamp.Reserve;
        }
        if (model.Wall is { } wall)
        {
            metrics["z1"] = wall.Z1;
            metrics["z2"] = wall.Z2;
        }
        // Drops two note codes, removes duplicate messages and keeps at most the first eight.
        var notes = model.Notes.Where(n => n.Code is not ("N-HPH-DEF90" or "N-HPH-DORMANT-FIELD")).Select(n => n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var values2 = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // This template has no text, vector or QR content, so empty dictionaries go into both the
        // fingerprint and the instance.
        var text = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var vector = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qr = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The input fingerprint covers the template id, parameters, role-to-item pairs and origin,
        // but not the produced meshes.
        var inputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(
            "stands-holders.headphone-stand", values2, text, vector, qr,
            outputs.Select(x => (x.Role, x.ItemId)), request.Origin, 1);
        var instance = new CadPartSetTemplateInstance(request.InstanceId,
            "stands-holders.headphone-stand", 1,
            1, 1,
            values2, text, vector, qr, outputs, request.Origin, metrics, notes,
            request.SuiteName, inputFingerprint) { Version = 1, ResultVersion = request.ResultVersion };
        // Validation runs last, so an instance that fails it is never returned.
        instance.Validate();
        return instance;
    }

    /// <summary>
    /// Each composition entry is an additive solid minus its cuts; entries without cuts are used as
    /// they are, and a single section skips the union. The returned hash is of the local mesh,
    /// before any transform or shift.
    /// </summary>
    public (CadMeshData Mesh, string Fingerprint) BuildLocal(HeadphoneStandModel model, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var composition = HeadphoneStandGeometry.MemberSolids(model, role);
        // A role with no solids is treated as a mesh failure rather than yielding an empty mesh.
        if (composition.Count == 0) throw new HeadphoneStandGenerationException(Field(model), "B-HPH-MESH", Fail(model, role));
        CadMeshData local;
        try
        {
            var sections = new List<CadMeshData>(composition.Count);
            foreach (var (add, cuts) in composition)
            {
                token.ThrowIfCancellationRequested();
                sections.Add(cuts.Count > 0 ? boolean.Subtract(add, cuts, token) : add);
            }
            local = sections.Count == 1 ? sections[0] : boolean.Union(sections, token);
        }
        catch (Exception exception) when ((exception is InvalidDataException or InvalidOperationException) && exception is not HeadphoneStandGenerationException)
        {
            throw new HeadphoneStandGenerationException(Field(model), "B-HPH-BOOLEAN", Fail(model, role));
        }
        return (local, CadTemplateInstance.Hash(local));
    }

    /// <summary>
    /// Requires a valid model with geometry and, unlike Generate, never evaluates one itself or
    /// runs the gate.
    /// </summary>
    public CadMeshData BuildSection(HeadphoneStandModel model, string role, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) throw new InvalidOperationException("只有有效求值才能生成。");
        var cad = DeskPlateGeometryKit.Transform(BuildLocal(model, role, token).Mesh, HeadphoneStandGeometry.LocalToAssembly(model, role));
        var envelope = model.MemberEnvelopes[role];
        static CadVector2[] Rect(double u0, double u1, double v0, double v1) =>
            [new(u0, v0), new(u1, v0), new(u1, v1), new(u0, v1)];
        // The rectangle pads the member's Y/Z envelope by 5 on each side so the cutting prism
        // spans the whole part; for Y 0..40 it covers −5..45. Its x bounds are X0 − 5 and 0.
        var halfPlane = HeadphoneStandGeometry.Prism(Rect(envelope.Y0 - 5, envelope.Y1 + 5, envelope.Z0 - 5, envelope.Z1 + 5),
            'x', envelope.X0 - 5, 0);
        CadMeshData cut;
        try { cut = boolean.Subtract(cad, [halfPlane], token); }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new HeadphoneStandGenerationException(Field(model), "B-HPH-BOOLEAN", Fail(model, role));
        }
        // The shift is applied after the cut, so the cut is placed in unshifted assembly
        // coordinates.
        var shift = model.PlacementShift;
        return TemplateMeshOperations.Translate(cut, shift.X, shift.Y, shift.Z);
    }

    private static void Gate(HeadphoneStandModel model, string role, CadMeshData mesh, CancellationToken token)
    {
        // A mesh passes only as one connected, watertight piece with positive signed volume that
        // also passes the validator, whose InvalidDataException is turned into a flag.
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        var valid = true;
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { valid = false; }
        if (topology.ConnectedComponentCount > 1 || !valid || !topology.IsWatertight || topology.SignedVolume <= 0)
        {
            throw new HeadphoneStandGenerationException(Field(model), "B-HPH-MESH", Fail(model, role));
        }
        var (minimum, maximum) = DeskPlateGeometryKit.Bounds(mesh);
        var envelope = model.MemberEnvelopes[role];
        // All six faces must agree with the envelope within EnvelopeAgreement.
        if (Math.Abs(minimum.X - envelope.X0) > EnvelopeAgreement || Math.Abs(maximum.X - envelope.X1) > EnvelopeAgreement ||
            Math.Abs(minimum.Y - envelope.Y0) > EnvelopeAgreement || Math.Abs(maximum.Y - envelope.Y1) > EnvelopeAgreement ||
            Math.Abs(minimum.Z - envelope.Z0) > EnvelopeAgreement || Math.Abs(maximum.Z - envelope.Z1) > EnvelopeAgreement)
        {
            throw new HeadphoneStandGenerationException(Field(model), "B-HPH-OUTLINE", Outline(model, role));
        }
    }

    /// <summary>
    /// With no previous output the result is 1. A previous local geometry fingerprint is compared
    /// with the new one; otherwise the mesh fingerprint is compared. A match keeps the old revision
    /// and a change adds one, with a null revision read as 1, so revision 3 with a changed hash
    /// becomes 4. The mesh fingerprint includes the placement shift, so in that fallback a shift
    /// alone bumps the revision.
    /// </summary>
    private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh)
        => previous is null ? 1 : previous.GeometryFingerprint is { } identity ? identity == local ? previous.Revision ?? 1 : (previous.Revision ?? 1) + 1 : previous.MeshFingerprint == mesh ? previous.Revision ?? 1 : (previous.Revision ?? 1) + 1;

    /// <summary>
    /// Styles other than S01 and S02 all report their failures against w.Dw.
    /// </summary>
    private static string Field(HeadphoneStandModel model) => model.Style switch { "S01" => "d.Hp", "S02" => "c.Dy", _ => "w.Dw" };
    /// <summary>
    /// Prefixes the role's display name for the model's style to the message.
    /// </summary>
    public static string Fail(HeadphoneStandModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        return HeadphoneStandTemplateDefinition.RoleName(role, model.Style) + "融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
    }
    public static string Outline(HeadphoneStandModel model, string role)
    {
        ArgumentNullException.ThrowIfNull(model);
        return HeadphoneStandTemplateDefinition.RoleName(role, model.Style) + "实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
    }
}

/// <summary>
/// Deriving from InvalidOperationException lets callers catch it as one. No throw in this generator
/// sets Correction, so it stays null here.
/// </summary>
public sealed class HeadphoneStandGenerationException(string field, string code, string message, string? correction = null)
    : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
    public string? Correction { get; } = correction;
}
