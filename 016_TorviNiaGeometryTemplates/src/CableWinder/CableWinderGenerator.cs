/*
 * Turns an evaluated cable-winder model into a validated part-set template instance. Generate uses
 * the model from the request, or evaluates a cached one from the parameters. It hands the model to
 * BuildLocal, which builds the mesh and passes it through Gate. It then fingerprints the mesh,
 * picks a print pose, records measured facts and computes a revision number against the previous
 * output. Every hard failure is raised as a CableWinderGenerationException that carries a field
 * and a code, so the caller can keep its last output.
 */
using System.Security.Cryptography;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.CableWinder;

/// <summary>已解算的生成入口；不读取照片、外部依赖、对话框或统一 3MF 私有槽。</summary>
public sealed record CableWinderGenerationRequest(Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters, Guid ItemId, string Name, CadVector3 Origin,
    int ResultVersion) {
    /// <summary>上一版主体输出（用于同态修订计数）。</summary>
    public CadPartSetTemplateInstance? Previous { get; init; }

    /// <summary>预解算模型（界面预览/渐进式重生成传入，避免重复基准求值）；为空则按形状缓存求值。</summary>
    public CableWinderModel? Model { get; init; }
}

/// <summary>参数化 3MF 绕线器生成器；有效求值后生成局部主体，并经闭合、单组件门禁。</summary>
public sealed class CableWinderGenerator(DeskPlateBooleanKernel kernel) {
    /// <summary>局部网格包围盒与解析包络（尺寸与中心）的允许偏差。</summary>
    public const double EnvelopeAgreement = 0.005;

    /// <summary>网格顶点相对声明外轮廓的允许越界量（负值）。</summary>
    public const double OutlineAgreement = -1e-05;

    /// <summary>计算成功后生成 trial 输出；失败时调用方保留旧输出与版本，界面显示就近字段问题。</summary>
    public CadPartSetTemplateInstance Generate(CableWinderGenerationRequest request, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        var model = request.Model ?? CableWinderParameterResolver.EvaluateCached(values, token);
        // Only the first issue is raised, even when the model reports several.
        if (!model.IsValid) { var issue = model.Issues[0]; throw new CableWinderGenerationException(issue.ParameterId, issue.Code, issue.Message); }
        // This is checked after model validity, so a parameter problem is reported before a
        // missing item identity.
        if (request.ItemId == Guid.Empty) { throw new InvalidOperationException("缺少绕线器主体物品身份。"); }
        token.ThrowIfCancellationRequested();
        var mesh = BuildLocal(model, token);
        // The fingerprint is taken from the local mesh, before any print-pose transform, so a
        // change of pose alone does not change it.
        string localFingerprint = Fingerprint(mesh);
        var poses = CableWinderPrintPose.Candidates(model.Flat, mesh);
        var chosen = CableWinderPrintPose.Choose(poses);
        // The env.* and envelope.* keys hold the same three envelope values.
        var facts = new Dictionary<string, double>(StringComparer.Ordinal) {["geometry.version"] = 1d,
            ["env.x"] = model.Envelope[0], ["env.y"] = model.Envelope[1], ["env.z"] = model.Envelope[2],
            ["envelope.x"] = model.Envelope[0], ["envelope.y"] = model.Envelope[1], ["envelope.z"] = model.Envelope[2],
            ["wound.x"] = model.Package[0], ["wound.y"] = model.Package[1], ["wound.z"] = model.Package[2]};
        // Capacity is recorded only when a path exists, and turns and layers only when that path
        // has a Used value.
        var path = model.Path; if (path is not null) {
            facts["capacity"] = path.Capacity; if (path.Used is { } used) { facts["turns"] = used.Turns; facts["layers"] = used.Layers; }
        }
        // Each candidate pose adds one overhang fact keyed by its Id. A repeated Id overwrites the
        // earlier entry.
        foreach (var pose in poses) { facts["body.overhang." + pose.Id] = pose.Area; }
        // The print extents are measured after the chosen frame is applied, so they can differ
        // from the envelope when the pose rotates the body.
        var printBounds = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(mesh, chosen.Frame));
        facts["print.x"] = printBounds.Max.X - printBounds.Min.X; facts["print.y"] = printBounds.Max.Y - printBounds.Min.Y; facts["print.z"] = printBounds.Max.Z - printBounds.Min.Z;
        var output = new CadPartSetTemplateOutput("body", request.ItemId, request.Name, mesh, chosen.Frame, CadTemplateInstance.Hash(mesh)) {
            PrintPose = chosen.Id, GeometryFingerprint = localFingerprint, Revision = Revision(request.Previous?.Output("body"), localFingerprint, CadTemplateInstance.Hash(mesh))};
        // Four note codes are dropped and duplicate messages removed. At most eight messages are
        // kept, in their original order.
        var notes = model.Notes.Where(n => n.Code is not ("N-WIND-DEF90" or "N-WIND-DORMANT-FIELD" or "N-WIND-SIDE-INSERT" or "N-WIND-ROUND-ONLY")).Select(n => n.Message).Distinct(StringComparer.Ordinal).Take(8).ToList();
        var valuesCopy = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // This template produces no texts, regions or QR codes, but the instance and its input
        // fingerprint still take these empty dictionaries.
        var texts = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal); var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qr = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The same template id, dictionaries, output role and item id and origin are passed to the
        // input fingerprint, so they must stay in step with the constructor arguments.
        var instance = new CadPartSetTemplateInstance(request.InstanceId, "stands-holders.cable-winder",
            1, 1, 1, valuesCopy, texts, regions, qr, [output],
            request.Origin, facts, notes, request.Name,
            CadPartSetTemplateInstance.ComputeInputFingerprint("stands-holders.cable-winder",
                valuesCopy, texts, regions, qr, [(output.Role, output.ItemId)], request.Origin,
                1)) { ResultVersion = request.ResultVersion };
        instance.Validate(); return instance;
    }

    /// <summary>生成局部模型主体；仅在求值有效时生成，并经闭合、单组件与解析几何一致性门禁。</summary>
    public CadMeshData BuildLocal(CableWinderModel model, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) { throw new InvalidOperationException("只有有效求值才能生成。"); }
        var body = CableWinderGeometry.Body(model, kernel, token);
        // Gate throws on failure, so an ungated mesh is never returned.
        Gate(model, body, token);
        return body;
    }

    /// <summary>生成预览剖切网格；主体先经生成门禁。</summary>
    public CadMeshData BuildSection(CableWinderModel model, CancellationToken token = default)
        => CableWinderGeometry.Section(BuildLocal(model, token), kernel, token);

    /// <summary>生成门禁：闭合、单组件、体积为正且与解析包络、（平）规范外轮廓一致。</summary>
    private static void Gate(CableWinderModel model, CadMeshData mesh, CancellationToken token) {
        // Errors point to the style's L field for flat winders and to s4.Df otherwise.
        string field = model.Flat ? CableWinderTemplateDefinition.StyleKey(model.Style) + ".L" : "s4.Df";
        var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: token);
        // A validator failure is folded into a flag, so it shares one message with the topology
        // failures.
        bool valid = true; try { StlMeshValidator.Validate(mesh); } catch (InvalidDataException) { valid = false; }
        if (!valid || !topology.IsWatertight || topology.ConnectedComponentCount != 1 || topology.SignedVolume <= 0) {
            throw new CableWinderGenerationException(field, "B-WIND-MESH", "绕线器主体网格未通过闭合与单连通检查，本次未更新，保持上次有效结果；可调整尺寸、圆角或卡位后重试。");
        }
        var (lo, hi) = CableWinderMeasures.Bounds(mesh);
        var env = model.Envelope;
        // Flat bodies are expected to be centred on the midpoint of their loop extent, and other
        // bodies on X = 0. For example, loop X from -10 to 30 gives ex = 10.
        double ex = model.Flat ? (model.Shape.LoopPoints.Min(p => p.X) + model.Shape.LoopPoints.Max(p => p.X)) / 2 : 0d;
        double ey = model.Flat ? (model.Shape.LoopPoints.Min(p => p.Y) + model.Shape.LoopPoints.Max(p => p.Y)) / 2 : 0d;
        // Each span and XY centre must be within 0.005 of the envelope, and the bottom must sit at
        // Z = 0. For example, an envelope x of 40 accepts a span of 40.004 but rejects 40.006.
        if (Math.Abs(hi.X - lo.X - env[0]) > EnvelopeAgreement || Math.Abs(hi.Y - lo.Y - env[1]) > EnvelopeAgreement
            || Math.Abs(hi.Z - lo.Z - env[2]) > EnvelopeAgreement
            || Math.Abs((hi.X + lo.X) / 2 - ex) > EnvelopeAgreement || Math.Abs((hi.Y + lo.Y) / 2 - ey) > EnvelopeAgreement
            || Math.Abs(lo.Z) > EnvelopeAgreement) {
            throw new CableWinderGenerationException(field, "B-WIND-MESH", "绕线器主体实际网格外形与解析包络不一致，本次未更新，保持上次有效结果；请调整尺寸后重试。");
        }
        // Only flat bodies are checked against the loop. A worst value of exactly -1e-05 still
        // passes.
        if (model.Flat && CableWinderMeasures.OutlineWorst(mesh, model.Loop) < OutlineAgreement) {
            throw new CableWinderGenerationException(field, "B-WIND-OUTLINE", "绕线器主体有顶点越出声明的外轮廓，本次未更新，保持上次有效结果；请调整圆角或卡位后重试。");
        }
    }

    /// <summary>局部网格指纹：顶点坐标按 1e-6 取整后与三角索引一并求 SHA-256。</summary>
    public static string Fingerprint(CadMeshData mesh) {
        ArgumentNullException.ThrowIfNull(mesh);
        // The capacity matches the output: three 8-byte longs per vertex and 4 bytes per index.
        var bytes = new List<byte>(mesh.Vertices.Length * 24 + mesh.TriangleIndices.Length * 4);
        foreach (var vertex in mesh.Vertices) {
            // Coordinates become integer micro-units with Math.Round's default to-even rounding.
            // For example, 1.2345674 becomes 1234567. BitConverter uses the machine's byte order.
            foreach (double value in new[] { vertex.Position.X, vertex.Position.Y, vertex.Position.Z }) { bytes.AddRange(BitConverter.GetBytes((long)Math.Round(value * 1_000_000d))); }
        }
        // Indices follow all vertices, so reordering either list changes the hash.
        foreach (int index in mesh.TriangleIndices) { bytes.AddRange(BitConverter.GetBytes(index)); }
        // The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData([.. bytes]));
    }

    private static int Revision(CadPartSetTemplateOutput? previous, string local, string mesh) {
        if (previous is null) { return 1; }
        string? prior = previous.GeometryFingerprint;
        // The geometry fingerprint is compared when the previous output has one, and the mesh hash
        // otherwise. A missing previous revision counts as 1. For example, a previous revision of
        // 3 with a changed fingerprint gives 4, and an unchanged one stays 3.
        return (prior is not null ? prior != local : previous.MeshFingerprint != mesh) ? previous.Revision.GetValueOrDefault(1) + 1 : previous.Revision.GetValueOrDefault(1);
    }
}

/// <summary>绕线器生成期硬错误；字段与稳定代码指向覆盖检验的 error 表，用于只清该字段。</summary>
public sealed class CableWinderGenerationException(string field, string code, string message, string? correction = null) : InvalidOperationException(message) {
    /// <summary>
    /// Field is the parameter id from a model issue, or the field chosen in Gate. Code is the
    /// stable error code, such as B-WIND-MESH.
    /// </summary>
    public string Field { get; } = field; public string Code { get; } = code;

    /// <summary>修正指向提示（可为空）。</summary>
    public string? Correction { get; } = correction;
}
