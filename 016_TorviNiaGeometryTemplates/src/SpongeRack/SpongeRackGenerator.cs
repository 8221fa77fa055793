/*
 * Turns a sponge-rack request into a part-set instance with one "body" output. Generate uses the
 * request's pre-evaluated model, or evaluates one from the raw parameters, and throws on the first
 * model issue. It then builds the body by cutting holes from each member and uniting the members,
 * and runs the mesh through Gate. After that it picks a print pose, gathers measures and works out
 * the revision number against the previous output. BuildDiagnostic and BuildSection reuse
 * BuildBody, and kernel failures come back as SpongeRackGenerationException with a B-SPR code.
 */
using System.IO;
using System.Linq;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.SpongeRack;

/// <summary>规格生成请求。
/// <see cref="Parameters"/> 是审计快照；<see cref="Model"/> 是创建/刷新入口同一次参数评估出的类型化状态。</summary>
public sealed record SpongeRackGenerationRequest(
    Guid InstanceId, IReadOnlyDictionary<string, TemplateParameterValue> Parameters, Guid ItemId, string Name,
    CadVector3 Origin, string SuiteName, int ResultVersion)
{
    /// <summary>上次结果：打印姿态在面积相近时稳定，并递增或保留修订号。首次为空。</summary>
    public CadPartSetTemplateInstance Previous { get; init; }
    /// <summary>已评参数；空保持旧调用形状，规格入口必须提供。</summary>
    public SpongeRackModel Model { get; init; }
}

/// <summary>海绵架正式生成：单个 <c>body</c> 成员，网格须水密、单连通、体积为正，
/// 轴对齐外包等于报告包络，且不超出声明外形。</summary>
public sealed class SpongeRackGenerator
{
    /// <summary>包络许差 ±0.005。</summary>
    public const double EnvelopeAgreement = 0.005;
    /// <summary>无超出声明外轮廓（给求布尔噪声的极小量）。</summary>
    public const double OutlineAgreement = 1e-6;
    /// <summary>
    /// Boolean kernel shared by BuildBody's subtract and union and by BuildSection's cut.
    /// </summary>
    private readonly DeskPlateBooleanKernel _kernel;

    public SpongeRackGenerator(DeskPlateBooleanKernel kernel) => _kernel = kernel;

    public CadPartSetTemplateInstance Generate(SpongeRackGenerationRequest request, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;

        // 规格入口使用创建/刷新时已评的 model；旧结果刷新只有原始参数，仍走同一路径。
        var model = request.Model ?? SpongeRackParameterResolver.EvaluateCached(parameters, token);
        // Only the first issue is reported, and its parameter id and code go into the exception.
        if (!model.IsValid)
        {
            var issue = model.Issues[0];
            throw new SpongeRackGenerationException(issue.ParameterId, issue.Code, issue.Message);
        }

        token.ThrowIfCancellationRequested();
        // BuildBody also checks the token before each member, so a cancellation can stop the build
        // partway through.
        var mesh = BuildBody(model, token);
        // Gate throws on any contract failure, so the measures and the result below are built only
        // from a mesh that passed.
        Gate(model, mesh, token);

        // Compared with the previous output's fingerprint in Revision, and stored on the new
        // output.
        var fingerprint = SpongeRackGeometry.LocalFingerprint(mesh);

        // 打印姿态与各候选姿态的悬垂面积。
        var pose = SpongeRackPrintPose.Choose(model, mesh);
        var measures = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = 1 };
        // Every candidate pose records its overhang area, not just the chosen one.
        foreach (var candidate in SpongeRackPrintPose.Candidates(model, mesh))
        {
            measures["body.overhang." + candidate.Id] = candidate.Area;
        }

        // The mesh is transformed by the pose frame first, so body.* are extents in print
        // orientation, while env.* are copied unchanged from the model.
        var (lo, hi) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(mesh, pose.Frame));
        measures["body.x"] = hi.X - lo.X;
        measures["body.y"] = hi.Y - lo.Y;
        measures["body.z"] = hi.Z - lo.Z;
        var envelope = model.EnvelopeSize;
        measures["env.x"] = envelope[0];
        measures["env.y"] = envelope[1];
        measures["env.z"] = envelope[2];
        // Spout, hole and hook measures appear only when the model carries that feature, and
        // hook.gap only for style S02.
        if (model.Spout is { } spout)
        {
            measures["spout.tip"] = spout.TipSolid;
        }
        measures["slope.rise"] = model.Slope.Rise;
        measures["slope.length"] = model.Slope.Length;
        measures["lift"] = model.Path.Rise;
        if (model.Holes is { } holes)
        {
            measures["holes.web"] = holes.Web;
            measures["holes.distance"] = holes.Distance;
        }
        if (model.Style == "S02")
        {
            measures["hook.gap"] = model.HookGap;
        }

        // This check comes after the build and the gate, so a request with an empty item id still
        // pays for the geometry.
        if (request.ItemId == Guid.Empty)
        {
            throw new InvalidOperationException("缺少物品身份。");
        }
        // The mesh hash is what Revision falls back on when the previous output has no geometry
        // fingerprint.
        var mine = CadTemplateInstance.Hash(mesh);
        var revision = Revision(request.Previous?.Output("body"), fingerprint, mine);
        var output = new CadPartSetTemplateOutput(
            "body", request.ItemId, request.Name, mesh, pose.Frame, mine)
        {
            PrintPose = pose.Id,
            GeometryFingerprint = fingerprint,
            Revision = revision,
        };
        // Drops notes with the two listed codes, removes duplicate messages with ordinal
        // comparison, and keeps at most the first 8.
        var notes = model.Notes.Where(n => n.Code is not ("N-SPR-DEF90" or "N-SPR-DORMANT-FIELD")).Select(n => n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        // One ordinal copy feeds both the instance and its input fingerprint, so the two see the
        // same parameters.
        var parameterCopy = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Text, region and QR maps stay empty but are still passed into the input fingerprint.
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var codes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        var result = new CadPartSetTemplateInstance(
            request.InstanceId, "kitchen-bath.sponge-rack", 1,
            1, 1, parameterCopy,
            texts,
            regions,
            codes,
            [output], request.Origin, measures,
            notes,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "kitchen-bath.sponge-rack", parameterCopy, texts, regions, codes, [("body", request.ItemId)],
                request.Origin, 1))
        {
            ResultVersion = request.ResultVersion,
        };
        // Validation failures of the assembled instance propagate to the caller.
        result.Validate();
        return result;
    }

    /// <summary>逐成员扣减各自的孔，再一次求并；布尔失败统一转为生成异常。</summary>
    public CadMeshData BuildBody(SpongeRackModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry)
        {
            // A model without geometry fails with the same code and message as a failed mesh gate.
            throw new SpongeRackGenerationException(Field(model), "B-SPR-MESH", Fail());
        }
        var members = SpongeRackGeometry.MemberSolids(model);
        try
        {
            var solids = new List<CadMeshData>(members.Count);
            foreach (var (body, holes) in members)
            {
                token.ThrowIfCancellationRequested();
                // Each member loses only its own holes, so one member's holes never cut another
                // member; members with no holes pass through untouched.
                solids.Add(holes.Count > 0 ? _kernel.Subtract(body, holes, token) : body);
            }
            // A single solid skips the union call.
            return solids.Count == 1
                ? solids[0]
                : _kernel.Union(solids, token);
        }
        catch (Exception exception) when (exception is (InvalidDataException or InvalidOperationException)
            and not SpongeRackGenerationException)
        {
            // Kernel data and operation errors become B-SPR-BOOLEAN. The "and not" clause lets an
            // existing generation exception, itself an InvalidOperationException, pass through
            // unchanged.
            throw new SpongeRackGenerationException(Field(model), "B-SPR-BOOLEAN", Fail());
        }
    }

    /// <summary>诊断用：不合法但可画、有几何与状态的模型仍尝试构建；构建失败返回空。</summary>
    public CadMeshData BuildDiagnostic(SpongeRackModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Valid models return null here; diagnostics are only for invalid models that are drawable
        // and have both geometry and a status.
        if (model.IsValid || !model.Drawable || !model.HasGeometry || model.Status == null)
        {
            return null;
        }
        try
        {
            // Only generation exceptions are turned into null, so cancellation still propagates.
            return BuildBody(model, token);
        }
        catch (SpongeRackGenerationException)
        {
            return null;
        }
    }

    // ---------- 声明剖面 ----------

    /// <summary>声明剖面的 X 位置：按风格取吐口偏移、耳或孔托的位置。</summary>
    public static double SectionX(SpongeRackModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // For S02 and the default style, the second listed position is used; a missing outlet,
        // ears or holes gives 0.
        return model.Style switch
        {
            "S01" => model.Outlet?.Offset ?? 0,
            "S02" => model.Ears?.Xs[1] ?? 0,
            _ => model.Holes?.Xs[1] ?? 0,
        };
    }

    /// <summary>剖切切除方向恒为 X+，保留低侧。</summary>
    public static bool SectionKeepsLow(SpongeRackModel model) => true;

    /// <summary>剖切：按声明剖面对正式体作 X+ 切除，保留低侧。</summary>
    public CadMeshData BuildSection(SpongeRackModel model, CadMeshData mesh = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.HasGeometry)
        {
            throw new InvalidOperationException("只有求得几何才能剖切。");
        }
        // A caller that already holds the gated body can pass it in to avoid rebuilding it.
        var body = mesh ?? BuildBody(model, token);
        var sectionX = SectionX(model);
        const double Size = 1000;
        // Since SectionKeepsLow is true, floor equals sectionX. For sectionX = 40 the cutter spans
        // X 40 to 1040 and ±1000 in Y and Z, removing everything above X = 40.
        var floor = SectionKeepsLow(model) ? sectionX : sectionX - Size;
        var cutter = SpongeRackGeometry.Prism(SpongeRackGeometry.Canonical([
            new(floor, -Size), new(floor + Size, -Size), new(floor + Size, Size), new(floor, Size)]), 'z', -Size, Size);
        try
        {
            return _kernel.Subtract(body, [cutter], token);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            throw new SpongeRackGenerationException(Field(model), "B-SPR-BOOLEAN", Fail());
        }
    }

    // ---------- 合同门 ----------

    /// <summary>单连通（流形、有体积）；包络轴对齐外包 = 报告包络 ±0.005；
    /// 实际网格外形 ⊂ 声明外形。任一不合即失败。</summary>
    private static void Gate(SpongeRackModel model, CadMeshData mesh, CancellationToken token)
    {
        // A validator failure is kept as a flag so that every topology problem ends in the same
        // single B-SPR-MESH error.
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, progress: null, token);
        var isValid = true;
        try
        {
            StlMeshValidator.Validate(mesh);
        }
        catch (InvalidDataException)
        {
            isValid = false;
        }
        // More than one component, an invalid mesh, an open surface, or zero or negative volume
        // each fail the gate.
        if (topology.ConnectedComponentCount > 1 || !isValid || !topology.IsWatertight || topology.SignedVolume <= 0)
        {
            throw new SpongeRackGenerationException(Field(model), "B-SPR-MESH", Fail());
        }
        var (lo, hi) = DeskPlateGeometryKit.Bounds(mesh);
        var envelope = model.Envelope;
        // Each of the six bound faces is checked on its own. With X0 = 0, a lo.X of -0.004 passes
        // and -0.006 fails.
        if (Math.Abs(lo.X - envelope.X0) > EnvelopeAgreement || Math.Abs(hi.X - envelope.X1) > EnvelopeAgreement
            || Math.Abs(lo.Y - envelope.Y0) > EnvelopeAgreement || Math.Abs(hi.Y - envelope.Y1) > EnvelopeAgreement
            || Math.Abs(lo.Z - envelope.Z0) > EnvelopeAgreement || Math.Abs(hi.Z - envelope.Z1) > EnvelopeAgreement)
        {
            throw new SpongeRackGenerationException(Field(model), "B-SPR-OUTLINE", Outline());
        }
        // A second outline check: any overhang past the declared outline beyond 1e-6 fails.
        if (SpongeRackMeasures.OutlineOverhang(model, mesh) > OutlineAgreement)
        {
            throw new SpongeRackGenerationException(Field(model), "B-SPR-OUTLINE", Outline());
        }
    }

    /// <summary>
    /// The first result gets 1. Otherwise the geometry fingerprints are compared, or the mesh
    /// hashes when the previous output has no fingerprint. A match keeps the previous revision,
    /// counting null as 1; a change adds one, so revision 3 becomes 4.
    /// </summary>
    private static int Revision(CadPartSetTemplateOutput previous, string local, string mesh)
    {
        if (previous == null)
        {
            return 1;
        }
        var fingerprint = previous.GeometryFingerprint;
        return (fingerprint == null ? previous.MeshFingerprint == mesh : fingerprint == local)
            ? previous.Revision ?? 1
            : (previous.Revision ?? 1) + 1;
    }

    /// <summary>
    /// The model is ignored, and every error raised in this class reports field "H".
    /// </summary>
    private static string Field(SpongeRackModel _) => "H";

    /// <summary>统一失败话术：保持旧结果。</summary>
    public static string Fail() =>
        "海绵架融合结果未通过网格闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸后重试。";

    public static string Outline() =>
        "海绵架实际网格外形与解析包络或声明的圆角外形不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。";
}

/// <summary>海绵架生成失败：<see cref="Field"/>/<see cref="Code"/> 供诊断与原位修正。</summary>
public sealed class SpongeRackGenerationException : InvalidOperationException
{
    /// <summary>
    /// Correction is optional, and every construction in this class leaves it null.
    /// </summary>
    public SpongeRackGenerationException(string field, string code, string message, string correction = null)
        : base(message)
    {
        Field = field;
        Code = code;
        Correction = correction;
    }
    public string Field { get; }
    public string Code { get; }
    public string Correction { get; }
}
