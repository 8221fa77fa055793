/*
 * Turns a resolved light-hook model into a checked solid mesh and packages it as a part-set
 * template instance with a single "body" output. Generate either uses the model carried by the
 * request or resolves one from the parameters, and stops on the first model issue. It builds the
 * body by joining member solids and subtracting cutters through the shared boolean kernel. It then
 * gates the mesh and measures overlap with the screw heads, after which it derives the pose,
 * metrics, fingerprints and revision. Every geometric failure is reported as a
 * LightHookGenerationException carrying a field id and an error code. Static helpers convert
 * frames and give section planes, and diagnostic and section builders reuse the same kernel.
 */
using System.Globalization;
using System.Linq;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.LightHook;

/// <summary>方板当前前面上的独立局部坐标截面；后面由挂钩本体 X=0 构成。</summary>
public sealed record LightHookSectionPlane(string Id, double X);

/// <summary>
/// 轻挂钩 v1.0 §7 程序化发生器，与 <see cref="LightHookModel"/>、参数、输出和撤销契约对齐。
/// </summary>
public sealed class LightHookGenerator
{
    /// <summary>
    /// Tolerances: each bounding-box face may differ from the analytic envelope by 0.005, the plate
    /// front may exceed YF by 0.00001, and total head overlap volume may reach 0.001.
    /// </summary>
    public const double EnvelopeAgreement = .005, FrontAgreement = .00001, HeadVolumeTolerance = .001;
    /// <summary>
    /// Every boolean union and subtraction in this class goes through this one kernel instance.
    /// </summary>
    private readonly DeskPlateBooleanKernel kernel;

    public LightHookGenerator(DeskPlateBooleanKernel kernel) => this.kernel = kernel;

    public CadPartSetTemplateInstance Generate(
        LightHookGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;
        // A model already present on the request is used as given, so the parameters are only
        // evaluated when none is supplied.
        var model = request.Model ?? LightHookParameterResolver.EvaluateCached(parameters, token);
        if (!model.IsValid)
        {
            // Only the first issue is reported, even when the model lists several.
            var issue = model.Issues[0];
            throw new LightHookGenerationException(
                issue.ParameterId, issue.Code, issue.Message);
        }

        token.ThrowIfCancellationRequested();
        var body = BuildBody(model, token);
        Gate(model, body, token);
        var headVolume = HeadVolume(model, body, token);
        // headVolume is the summed overlap of all head discs with the body; for example 0.002
        // exceeds 0.001 and rejects the body.
        if (headVolume > HeadVolumeTolerance)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-OUTLINE", Outline());
        }

        var localOrigin = model.LocalOrigin;
        // The fingerprint is taken from the body shifted so the model's LocalOrigin sits at zero,
        // while the output mesh stays placed.
        var localBody = TemplateMeshOperations.Translate(
            body, -localOrigin.X, -localOrigin.Y, -localOrigin.Z);
        var localFingerprint = LightHookGeometry.LocalFingerprint(localBody);
        // The pose is chosen on the unplaced body, and every candidate pose also records its
        // overhang area as a metric.
        var pose = LightHookPrintPose.Choose(model, body);
        var metrics = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = 1
        };
        foreach (var candidate in LightHookPrintPose.Candidates(model, body))
            metrics[$"body.overhang.{candidate.Id}"] = candidate.Area;

        var placement = model.Placement;
        var placedBody = DeskPlateGeometryKit.Transform(body, placement);
        var outputFrame = TemplateFrame(model, pose.Frame);
        // Extents are measured after placement and then the output frame, so body.x/y/z describe
        // the part in its print orientation.
        var (min, max) = DeskPlateGeometryKit.Bounds(
            DeskPlateGeometryKit.Transform(placedBody, outputFrame));
        metrics["body.x"] = max.X - min.X;
        metrics["body.y"] = max.Y - min.Y;
        metrics["body.z"] = max.Z - min.Z;
        var envelope = model.EnvelopeSize;
        metrics["env.x"] = envelope[0];
        metrics["env.y"] = envelope[1];
        metrics["env.z"] = envelope[2];
        metrics["place.x"] = placement.Origin.X;
        metrics["place.y"] = placement.Origin.Y;
        metrics["place.z"] = placement.Origin.Z;
        metrics["hook.opening"] = model.O;
        metrics["hook.rise"] = model.U;
        metrics["hook.width"] = model.B;
        metrics["hook.thickness"] = model.T;
        // Tape offset is only meaningful for style S01; other styles report 0.
        metrics["mount.offset"] = model.Style == "S01" ? model.TapeOffset : 0;
        metrics["head.volume"] = headVolume;
        if (model.Pass is not null) metrics["item.narrowest"] = model.Pass.Width;
        if (model.Style == "S02")
        {
            metrics["holes.pitch"] = model.HolePitch;
            metrics["holes.web"] = model.HoleWeb;
        }
        if (model.Style == "S03")
        {
            metrics["slot.g"] = model.SlotWidth;
            metrics["slot.margin"] = model.SlotMargin;
            metrics["board.lift"] = model.Zb;
        }

        // An empty item id is checked only after all geometry work and throws a plain
        // InvalidOperationException, not a generation exception.
        if (request.ItemId == Guid.Empty) throw new InvalidOperationException("缺少物品身份。");
        var mesh = CadTemplateInstance.Hash(placedBody);
        // The earlier "body" output, if any, decides whether the revision number advances.
        var previous = request.Previous?.Output("body");
        var output = new CadPartSetTemplateOutput(
            "body", request.ItemId, request.Name, placedBody, outputFrame, mesh)
        {
            PrintPose = pose.Id,
            GeometryFingerprint = localFingerprint,
            Revision = Revision(previous, localFingerprint, mesh)
        };
        // Two informational note codes are dropped, duplicate messages are merged by ordinal
        // comparison, and at most eight remain.
        var disclosures = model.Notes
            .Where(n => n.Code is not "N-LHK-DEF90" and not "N-LHK-DORMANT-FIELD")
            .Select(n => n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var values = parameters.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The input fingerprint is computed from the same template id and values, empty text,
        // vector and QR maps, and the single ("body", ItemId) slot.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId, "home-hardware.light-hook",
            1,
            1, 1,
            values,
            new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
            new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
            new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
            [output], request.Origin, metrics, disclosures, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "home-hardware.light-hook", values,
                new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal),
                new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal),
                new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal),
                [("body", request.ItemId)], request.Origin, 1))
        { ResultVersion = request.ResultVersion };
        instance.Validate();
        return instance;
    }

    /// <summary>按 §7.7 构造挂钩本体；只用非退化体库与有限布尔，不输出隐形/重叠/空体。</summary>
    public CadMeshData BuildBody(LightHookModel model, CancellationToken token = default)
    {
        // A model without geometry fails with the mesh error code before any solid is built.
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry)
            throw new LightHookGenerationException(
                Field(model), "B-LHK-MESH", Fail());

        IReadOnlyList<CadMeshData> members, cutters;
        // InvalidDataException while building member solids is reported as an outline mismatch
        // rather than a boolean failure.
        try { (members, cutters) = LightHookGeometry.MemberSolids(model); }
        catch (InvalidDataException)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-OUTLINE", Outline());
        }

        try
        {
            // A single member is used directly, skipping the union.
            var body = members.Count == 1 ? members[0] : kernel.Union(members, token);
            token.ThrowIfCancellationRequested();
            return cutters.Count > 0 ? kernel.Subtract(body, cutters, token) : body;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException
            && ex is not LightHookGenerationException)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-BOOLEAN", Fail());
        }
    }

    /// <summary>维护诊断：仅 §6.3 非法几何返回，永远不发布 canonical。</summary>
    public CadMeshData? BuildDiagnostic(
        LightHookModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Returns null for valid models and for invalid ones that are not drawable, lack geometry
        // or have no status; build failures also yield null.
        if (model.IsValid || !model.Drawable || !model.HasGeometry || model.Status is null)
            return null;
        try { return DeskPlateGeometryKit.Transform(BuildBody(model, token), model.Placement); }
        catch (LightHookGenerationException) { return null; }
    }

    /// <summary>用参考螺钉蓝方程的逆刚体把实际挂钩网格变回用户坐标，仅用于 ROI/切口预览。</summary>
    public static CadMeshData ToUse(LightHookModel model, CadMeshData templateMesh)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(templateMesh);
        // The inverse placement maps the placed mesh back into the model's user coordinates.
        return DeskPlateGeometryKit.Transform(templateMesh, model.Placement.Inverse());
    }

    /// <summary>将参考螺钉坐标系中的推荐朝向转换为普通方板局部坐标系；挂钩原点仍保持不动。</summary>
    public static CadRigidPose TemplateFrame(LightHookModel model, CadRigidPose useFrame)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(useFrame);
        // The origin of the inverse is zeroed, so composing only reorients the frame and never
        // translates it.
        var inverse = model.Placement.Inverse() with { Origin = CadVector3.Zero };
        return useFrame.Compose(inverse);
    }

    public static IReadOnlyList<LightHookSectionPlane> SectionPlanes(LightHookModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The "hook" plane at X=0 is always first; a "hole" plane is added only for S02 with
        // exactly two hole positions, at the first one.
        var planes = new List<LightHookSectionPlane> { new("hook", 0) };
        if (model.Style == "S02" && model.HoleX.Length == 2)
            planes.Add(new("hole", model.HoleX[0]));
        return planes;
    }

    /// <summary>两个截面都保留前面一侧；该规则显式记录在查询中，避免隐含的轮廓隐藏。</summary>
    public static bool SectionKeepsLow(LightHookModel model) => true;

    public CadMeshData BuildSection(
        LightHookModel model, string sectionId, CadMeshData mesh,
        CadVector3 offset = default, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // An unknown section id falls back to the "hook" plane.
        var plane = SectionPlanes(model).FirstOrDefault(p => p.Id == sectionId)
            ?? SectionPlanes(model)[0];
        // The plane's X is mapped through the placement and then shifted by the offset, giving the
        // cut position in the mesh's own coordinates.
        var worldPoint = model.Placement.Point(new CadVector3(plane.X, 0, 0));
        var localX = worldPoint.X - offset.X;
        // Because SectionKeepsLow returns true, the box spans localX to localX + 2000, so
        // subtracting it keeps the part of the mesh with smaller X.
        var cutter = LightHookGeometry.Box(
            SectionKeepsLow(model) ? localX : localX - 2000, SectionKeepsLow(model)
            ? localX + 2000 : localX, -2000, 2000, -2000, 2000);
        try { return kernel.Subtract(mesh, [cutter], token); }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-BOOLEAN", Fail());
        }
    }

    public double HeadVolume(
        LightHookModel model, CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        // Returns 0 unless the style is S02 and both the head diameter and head height are set.
        if (model.Style != "S02" || model.HeadDiameter is not { } diameter
            || model.HeadHeight is not { } height) return 0;
        double total = 0;
        foreach (var head in model.Heads)
        {
            // Each head is a disc of radius diameter/2 at the head's X and Z, extruded along y
            // from YF to YF + height.
            var disc = LightHookGeometry.Prism(LightHookPolygons.Circle(
                head.X, head.Z, diameter / 2), 'y', model.YF, model.YF + height);
            try
            {
                // Overlap is disc volume minus the volume left after removing the body, clamped at
                // 0; a disc of 10 leaving 9.9995 contributes 0.0005.
                total += Math.Max(0, LightHookGeometry.Volume(disc)
                    - LightHookGeometry.Volume(kernel.Subtract(disc, [mesh], token)));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                throw new LightHookGenerationException(
                    Field(model), "B-LHK-BOOLEAN", Fail());
            }
        }
        return total;
    }

    private static void Gate(LightHookModel model, CadMeshData mesh, CancellationToken token)
    {
        // The body must form one connected component, pass the validator, be watertight and have
        // positive signed volume.
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        bool valid = true;
        try { StlMeshValidator.Validate(mesh); }
        catch (InvalidDataException) { valid = false; }
        if (report.ConnectedComponentCount > 1 || !valid
            || !report.IsWatertight || report.SignedVolume <= 0)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-MESH", Fail());
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(mesh);
        var e = model.Envelope;
        // Each of the six bounding-box faces is compared separately with the analytic envelope.
        if (Math.Abs(min.X - e.X0) > EnvelopeAgreement || Math.Abs(max.X - e.X1) > EnvelopeAgreement
            || Math.Abs(min.Y - e.Y0) > EnvelopeAgreement || Math.Abs(max.Y - e.Y1) > EnvelopeAgreement
            || Math.Abs(min.Z - e.Z0) > EnvelopeAgreement || Math.Abs(max.Z - e.Z1) > EnvelopeAgreement)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-OUTLINE", Outline());
        }
        // When PlateFront yields no value the front check is skipped.
        var front = LightHookMeasures.PlateFront(model, mesh);
        if (front is { } value && value > model.YF + FrontAgreement)
        {
            throw new LightHookGenerationException(
                Field(model), "B-LHK-OUTLINE", Outline());
        }
    }

    /// <summary>
    /// No previous output gives 1; otherwise the geometry fingerprints are compared, or the mesh
    /// hashes if the old output has no fingerprint. A match keeps the old revision and a mismatch
    /// increments it, so 3 becomes 4.
    /// </summary>
    private static int Revision(
        CadPartSetTemplateOutput? previous, string local, string mesh) => previous is null ? 1
        : (previous.GeometryFingerprint is { } old ? old == local : previous.MeshFingerprint == mesh)
        ? (previous.Revision ?? 1) : (previous.Revision ?? 1) + 1;
    /// <summary>
    /// Errors point to field "c.hz" for style S03 and to "h.z" for every other style.
    /// </summary>
    private static string Field(LightHookModel model) => model.Style == "S03" ? "c.hz" : "h.z";
    public static string Fail() =>
        "挂钩融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";
    public static string Outline() =>
        "挂钩实际网格外形与解析包络、名义背板前面或参考螺钉头不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
    /// <summary>
    /// Joins values with "×", using up to three decimals in invariant culture; [12, 3.5] gives
    /// "12×3.5".
    /// </summary>
    public static string Size(IReadOnlyList<double> size) =>
        string.Join("×", size.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
}

/// <summary>
/// Carries the field id and error code that the generator attaches to each failure, plus an
/// optional correction text.
/// </summary>
public sealed class LightHookGenerationException : InvalidOperationException
{
    public LightHookGenerationException(
        string field, string code, string message, string? correction = null)
        : base(message) { Field = field; Code = code; Correction = correction; }

    public string Field { get; }
    public string Code { get; }
    public string? Correction { get; }
}
