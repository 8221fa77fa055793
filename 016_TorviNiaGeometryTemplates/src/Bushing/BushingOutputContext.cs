/*
 * Collects every fact about one bushing output into a single immutable record and renders the
 * output's status text, manifest, assembly BOM and output record from that record. All the public
 * Build overloads end in the mesh-based factory. That factory places the mesh under the output
 * transform and runs the product check. It also resolves the output fit and J01 state for the
 * target device, and computes output fingerprints next to the project-saved ones. Fits, CanExport
 * and CanSlice are derived from those stored facts. ManifestFile and Entry throw rather than write
 * when the gate fails. Every user-visible string comes from Phrases through T, formatted with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>本次输出条件的唯一入口。<para>
/// 设备／产品尺寸／指纹／J01／文本全部从<b>同一份</b>输出条件派生；几何
/// 事实只经 <see cref="Build(BushingSpec, CadMeshData, string, BushingOutputTransform, BushingDeviceVolume?, IReadOnlyList{HoleShaftFitProfile}, HoleShaftFitServiceStatus)"/>
/// 工厂建立（全部属性为 init-only，调用侧无法事后改写）。状态的显示、装配 BOM、导出清单、记录
/// 与切片结果共用一个 Context。
/// </para></summary>
public sealed record BushingOutputContext
{
    /// <summary>清单输出矩阵取值的小数位数。</summary>
    public const int ManifestMatrixDigits = 6;

    /// <summary>成品尺寸记录的小数位数（mm）。</summary>
    public const int RecordSizeDigits = 4;

    /// <summary>装配关系清单里尺寸的小数位数（mm）。</summary>
    public const int ManifestDigits = 4;

    /// <summary>校核回读的小数位数（mm）——比清单精细。</summary>
    public const int ReadbackDigits = 6;

    /// <summary>文档短指纹位数（签名、输出指纹均取前 8 位）。</summary>
    public const int ShortFingerprint = 8;

    /// <summary>本次输出方式（编辑姿态或制造姿态）。</summary>
    public required BushingOutputMode Mode { get; init; }

    /// <summary>当前目标设备；<see langword="null"/> = 目标设备未确认。</summary>
    public required BushingDeviceVolume? Device { get; init; }

    /// <summary>本次输出的成员（默认 <c>bushing</c>）。</summary>
    public string Role { get; init; } = "bushing";

    /// <summary>角色件显示名。</summary>
    public required string Name { get; init; }

    /// <summary>本次成员几何事实签名（须为当前活动实例的 <c>ActiveSignature()</c>）。</summary>
    public required string Signature { get; init; }

    /// <summary>本次成员几何事实包络（mm；来自 <see cref="BushingEnvelope.Box(CadMeshData)"/>）。</summary>
    public required IReadOnlyList<double> MemberEnvelope { get; init; }

    /// <summary>本次输出姿态变换（<see cref="BushingOutputTransform.Supported"/> 为 false 时不参与几何）。</summary>
    public required BushingOutputTransform Transform { get; init; }

    /// <summary>本次输出姿态的真实包络（变换不受支持时为 null，见
    /// <see cref="BushingOutput.Place"/>）。</summary>
    public required BushingOutputPlacement? Placement { get; init; }

    /// <summary>本次输出的 E02 产品门禁。</summary>
    public required BushingProductCheck Product { get; init; }

    /// <summary>本次工艺设备 + 本次方向 + 继承的材料／层高，以及由它们派生的 J01 状态。</summary>
    public required BushingOutputFit Fit { get; init; }

    /// <summary>本次输出指纹（<see cref="BushingParameterResolver.OutputPoseFingerprint"/>；
    /// null = <see cref="Transform"/> 无受支持姿态）。</summary>
    public required string? OutputPoseFingerprint { get; init; }

    /// <summary>工程保存姿态的指纹（<see cref="BushingParameterResolver.PoseFingerprint"/>）。</summary>
    public required string ProjectPoseFingerprint { get; init; }

    /// <summary>工程保存配合条件的指纹（<see cref="BushingParameterResolver.FitFingerprint"/>）。</summary>
    public required string? ProjectFitFingerprint { get; init; }

    /// <summary>工程保存配合条件下的 J01 状态。</summary>
    public required BushingJ01Result ProjectJ01 { get; init; }

    /// <summary>本次有效输出条件（由 <see cref="Fit"/> 派生）。</summary>
    public BushingOutputCondition Condition => Fit.Condition;

    /// <summary>本次输出下的 J01 状态（由 <see cref="Fit"/> 派生）。</summary>
    public BushingJ01Result J01 => Fit.J01;

    /// <summary>本次输出下的配合指纹（条件不完整时为 null）。</summary>
    public string? FitFingerprint => Fit.FitFingerprint;

    /// <summary>本次的方向名（由 <see cref="Condition"/> 直接给出）。</summary>
    public string Direction => Condition.Direction;

    /// <summary>本次输出姿态的真实包络；失败时为 null。</summary>
    public IReadOnlyList<double>? Envelope => Placement?.Envelope;

    /// <summary>本次输出姿态是否放得下本次目标设备；<b>目标设备未确认时不作断言</b>。</summary>
    public bool? Fits => Device is not null && Placement is not null
        ? Device.Fits(Placement.Envelope) : null;

    /// <summary>比较范围标注（<see cref="BushingParameterResolver.ComparedScope"/>）。</summary>
    public string ComparedScope => BushingParameterResolver.ComparedScope(J01);

    /// <summary>条件展示文案（<see cref="BushingParameterResolver.OutputConditionNote"/>）。</summary>
    public string ConditionNote => BushingParameterResolver.OutputConditionNote(Condition);

    /// <summary>指纹说明（已生成时点明"本次有效条件的配合指纹"）。</summary>
    public string FitFingerprintNote
    {
        // Explains FitFingerprint instead of showing a value, so a missing output fingerprint is
        // never confused with one that exists.
        get
        {
            // A null fingerprint has two reasons, and the condition device tells them apart: no
            // process device at all, or a known device with missing fit keys.
            if (FitFingerprint is null)
            {
                // Missing keys are turned into names by HoleShaftFitFormats.KeyName and joined
                // with "、". For example, two missing keys A and B give "条件不完整（A、B）".
                return T("bso.fitFp.none", Condition.Device is null
                    ? T("bso.fitFp.devUnk")
                    : T("bso.fitFp.incomplete", string.Join("、", Fit.Fit.Missing.Select(HoleShaftFitFormats.KeyName))));
            }
            // The note names the device that the fingerprint was actually computed for, taken from
            // Condition rather than from the project.
            return T("bso.fitFp.note", Condition.Device);
        }
    }

    /// <summary>本次是否通过产品门禁、可以按用户意图导出。</summary>
    public bool CanExport => Product.Ok;

    /// <summary>本次是否允许发送到切片：产品门禁通过 <b>且</b> 本次姿态放得下
    /// <b>已确认</b>的目标设备。目标设备<b>未确认</b>时一律阻止发送到切片。</summary>
    public bool CanSlice => Product.Ok && Fits == true;

    /// <summary>本模块的用户可见文案表。</summary>
    public static IReadOnlyList<(string Key, string Format)> Phrases { get; } =
    [
        ("bso.fitFp.note", "本次有效条件（本次工艺设备 {0}、继承的材料与层高、本次方向）的配合指纹"),
        ("bso.fitFp.none", "未生成：{0}（不拿工程 fitFp 顶替）"),
        ("bso.fitFp.devUnk", "本次工艺设备身份未确认"),
        ("bso.fitFp.incomplete", "条件不完整（{0}）"),
        ("bso.template", "{0} v{1} · {2} · 检查口径 {3} · {4} v{5}"),
        ("bso.geometry", "{0} · 包络 {1} mm · {2}"),
        ("bso.outer", "{0} · Dh {1}（d0 {2}{3}{4}）· D {5} · L {6}{7}"),
        ("bso.outer.flange", " · Df {0} × tf {1}"),
        ("bso.outer.minus", "−"),
        ("bso.outer.plus", "＋"),
        ("bso.product", "{0} mm（整套来源的成品门禁已通过；只选部分成员不绕过）"),
        ("bso.outputDirection", "{0}（由本次输出矩阵算出）"),
        ("bso.outputEnvelope", "{0} mm（本次输出变换；先真实旋转后取包络）"),
        ("bso.outputProduct", "E02 本次姿态产品门禁：{0} mm 各轴 ≤100（{1} v{2}；与目标设备资格分开）"),
        ("bso.device.fit", "{0} · 放得下"),
        ("bso.device.out", "{0} · 放不下（制造限制）"),
        ("bso.device.none", "目标设备未确认"),
        ("bso.target", "本次输出：{0} · {1} · {2} · {3} mm"),
        ("bso.target.fit", "放得下"),
        ("bso.target.out", "放不下（制造限制：{0}）"),
        ("bso.target.none", "本次输出：目标设备未确认（不假设当前机型） · {0} · {1} mm"),
        ("bso.src.value", "{0} · {1}"),
        ("bso.outJ01", "本次输出条件（工艺设备 {0} · {1}）：{2}"),
        ("bso.devUnk", "未确认"),
        ("bso.why", "——{0}"),
        ("bso.outJ01.differs", "——与工程配置条件不同：一次输出覆盖不改工程参数，也不改历史试配记录"),
        ("bso.svc", "{0} · 真实 J01 未接入"),
        ("bso.readback", "{0}——{1}截面回读"),
        ("bso.rb.item", "{0} {1}（{2}）"),
        ("bso.rb.ok", "一致"),
        ("bso.rb.unk", "未确认"),
        ("bso.rb.bad", "不符"),
        ("bso.rb.mesh", "内存网格"),
        ("bso.rb.stl", "STL 字节"),
        ("bso.projFitFp.none", "（工程配置条件不完整：未计算）"),
        ("bso.j01", "工程配置条件：{0}"),
        ("bso.status", "工程配置条件（不含目标制造）：{0}"),
        ("bso.records", "工程配置条件：{0}（不声称适用于本次输出）"),
        ("bso.record", "{0} {1}"),
        ("bso.sources", "poseFp／fitFp／j01／status／records＝工程配置条件（工程保存的输出姿态、工艺设备、材料与层高）；outputPose*（含 outputMatrix、outputPoseFp）／outputCondition／outputFitFp／outputJ01／targetManufacturing＝本次输出条件：变换与方向来自本次输出矩阵，工艺设备来自本次目标设备的工艺身份（未确认时如实标注、不回退到工程设备），材料与层高继承工程配置；BOM 的 J01 两行分别标注本次与工程配置条件"),
        ("bso.fileBase", "{0} - {1} v{2}"),
        ("bso.bom.member.out", "{0} {1}（本次输出）"),
        ("bso.bom.member.kept", "{0} {1}（本次未选，仍属整套来源）"),
        ("bso.bom.line", "{0} · {1}（{2}）"),
        ("bso.bom.aux", "接触示意与路径／尺寸／剖面辅助物（参考，不输出、不计件数）"),
        ("bso.bom.product", "{0} mm（{1}）"),
        ("bso.bom.plan.install", "安装方案（政策）：已启用参考的配合、止挡与路径为必要条件；必要条件失败或未评估时不放行"),
        ("bso.bom.plan.bushing", "仅设计轴套（政策）：安装未评估"),
        ("bso.bom.plan.diag", "（参考结果只作诊断，不是安装验证）"),
        ("bso.bom.j01.none", "J01：未关联（未试配）"),
        ("bso.bom.j01.out", "J01（本次输出条件：工艺设备 {0} · {1}）：{2}"),
        ("bso.bom.j01.proj", "J01（工程配置条件，不代表本次输出）：{0}"),
        ("bso.rec.line", "{0} 实例 v{1} · {2} v{3} · 规则 {4} · 尺寸策略 {5} · 签名 {6} · {7} · 目标设备 {8} · 本次工艺设备 {9} · 本次材料／层高 {10} · 本次 J01 {11} · 本次配合指纹 {12}"),
        ("bso.rec.pose", "{0} {1}°"),
        ("bso.rec.poseMatrix", "{0}（实际编辑变换）"),
        ("bso.rec.poseRotUnrecorded", "{0} 转角未记录"),
        ("bso.rec.matLh", "{0}／{1}"),
        ("bso.rec.export", "导出"),
        ("bso.rec.slice", "发送到切片"),
        ("bso.rec.unrecorded", "未记录"),
        ("bso.rec.unconfirmed", "未确认"),
        ("bso.rec.fitFpNone", "未生成（条件未确认）"),
        ("bso.rec.fixture", "（测试夹具）"),
        ("bso.rec.fixtureUnrecorded", "（是否测试夹具：未记录）"),
    ];

    /// <summary>本模块的用户可见文案。</summary>
    public static string T(string key, params object[] args)
    {
        // Enumerable.First throws InvalidOperationException when the key is not in Phrases, so a
        // misspelled key fails loudly instead of printing empty text.
        var fmt = Phrases.First(p => p.Key == key).Format;
        // With no arguments, the format is returned verbatim and string.Format is skipped.
        // T("bso.outer.minus") is therefore just "−", and a key that has placeholders but is
        // called without arguments keeps its "{0}" literally.
        return args.Length == 0 ? fmt : string.Format(CultureInfo.InvariantCulture, fmt, args);
    }

    /// <summary>
    /// Nine NaN entries forming a row-major 3×3 matrix. OutputFit receives this whenever the
    /// transform carries no matrix, so it always gets nine values.
    /// </summary>
    private static readonly double[] Unsupported =
    [
        double.NaN, double.NaN, double.NaN,
        double.NaN, double.NaN, double.NaN,
        double.NaN, double.NaN, double.NaN
    ];

    /// <summary>成品尺寸策略标识（记录与清单的 <c>sizePolicy</c> 字段）。</summary>
    public static string SizePolicyId => "ej-product-100@" + 1.ToString(CultureInfo.InvariantCulture);

    /// <summary>本次输出（输出矩阵 + 目标设备 + 条件）——从同一份派生全部展示与记录事实。
    /// <paramref name="signature"/> 须为当前活动实例的 <c>ActiveSignature()</c>。</summary>
    public static BushingOutputContext Build(BushingSpec spec, CadMeshData mesh, string signature,
        BushingOutputTransform transform, BushingDeviceVolume? device,
        IReadOnlyList<HoleShaftFitProfile> available, HoleShaftFitServiceStatus service)
    {
        // device is deliberately not checked here: a null device means the target is unconfirmed,
        // and the code below carries that through as null.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(service);
        // An empty mesh has no envelope, placement or product check to derive, so the whole
        // context is refused up front.
        if (mesh.Vertices.Length == 0)
        {
            throw new ArgumentException("轴套没有生成网格：不能建立本次输出条件。", nameof(mesh));
        }

        // Only OutputFit uses this fallback. The placement and the pose fingerprint below look at
        // transform.Supported instead.
        var matrix = transform.Matrix ?? Unsupported;
        // An unsupported transform leaves Placement null. That makes Envelope and Fits null, so
        // CanSlice is false and ManifestFile refuses the context.
        BushingOutputPlacement? assembly = transform.Supported ? BushingOutput.Place(mesh, transform) : null;
        // Only the device's Target is passed on. A null device therefore gives OutputFit a null
        // target, so the output condition does not fall back to the project device.
        var fit = BushingParameterResolver.OutputFit(spec, device?.Target, matrix, available, service);
        // Every property is filled in this one initializer, so each derived property on the result
        // reads facts from the same mesh, transform and device.
        return new BushingOutputContext
        {
            Mode = transform.IsEdit ? BushingOutputMode.Edit : BushingOutputMode.Recommended,
            Device = device,
            Name = BushingTemplateDefinition.RoleBodyName(spec.Structure),
            Signature = signature,
            MemberEnvelope = BushingEnvelope.Box(mesh).Size,
            Transform = transform,
            Placement = assembly,
            Product = BushingOutput.ProductCheck(mesh, transform),
            Fit = fit,
            OutputPoseFingerprint = transform.Supported
                ? BushingParameterResolver.OutputPoseFingerprint(spec, signature, matrix, device?.Target)
                : null,
            ProjectPoseFingerprint = BushingParameterResolver.PoseFingerprint(spec, signature),
            ProjectFitFingerprint = BushingParameterResolver.FitFingerprint(spec),
            ProjectJ01 = BushingParameterResolver.J01State(spec, available, service, process: null),
        };
    }

    /// <summary>用 <see cref="BushingSolidResult"/> 建立（成员件与清单导出都已有该结果）。</summary>
    public static BushingOutputContext Build(BushingSpec spec, BushingSolidResult solid,
        BushingOutputTransform transform, BushingDeviceVolume? device,
        IReadOnlyList<HoleShaftFitProfile> available, HoleShaftFitServiceStatus service)
    {
        // spec is checked by the overload this call forwards to. The signature comes from the same
        // result as the mesh, so the two always belong together.
        ArgumentNullException.ThrowIfNull(solid);
        return Build(spec, solid.Mesh, solid.Signature, transform, device, available, service);
    }

    /// <summary>用输出方式建立；<paramref name="editAngle"/> 是<b>正在编辑/实际要保存</b>的转角，
    /// 不得用<b>旧值</b>——输出矩阵、预览/清单/记录的姿态与转角才会自一致。</summary>
    public static BushingOutputContext Build(BushingSpec spec, BushingSolidResult solid,
        BushingOutputMode mode, BushingDeviceVolume? device,
        IReadOnlyList<HoleShaftFitProfile> available, HoleShaftFitServiceStatus service,
        double? editAngle = null)
    {
        // spec is checked before BushingOutput.Transform uses it. solid is checked by the next
        // overload after the transform has been built from editAngle.
        ArgumentNullException.ThrowIfNull(spec);
        return Build(spec, solid, BushingOutput.Transform(spec, mode, editAngle), device, available, service);
    }

    /// <summary>外径标签：结构名 · Dh（d0 与偏差）· D · L；S02 带法兰时附 Df × tf。</summary>
    public static string OuterLabel(BushingSpec spec)
    {
        // Each dimension is passed through BushingParameterResolver.R with 3 digits.
        ArgumentNullException.ThrowIfNull(spec);
        var c = spec.Chain;
        // The structure name is split on spaces, and the second word is used when there is one. A
        // name "X Y" gives "Y", and a single-word name is used as it is.
        var kind = BushingTemplateDefinition.StructureName(spec.StructureKey).Split(' ');
        var kindZh = kind.Length > 1 ? kind[1] : kind[0];
        // The Df × tf suffix is added only for S02 chains; other chains get an empty string in its
        // slot.
        var flange = c.IsS02
            ? T("bso.outer.flange",
                BushingParameterResolver.R(c.Df, 3), BushingParameterResolver.R(c.Tf, 3))
            : string.Empty;
        // The sign and the size of DeltaD are printed separately. For example, DeltaD = −0.05
        // gives "−" and then R(0.05, 3), while 0 or a positive value gives "＋".
        return T("bso.outer",
            kindZh,
            BushingParameterResolver.R(c.Dh, 3),
            BushingParameterResolver.R(c.D0, 3),
            T(c.DeltaD < 0 ? "bso.outer.minus" : "bso.outer.plus"),
            BushingParameterResolver.R(Math.Abs(c.DeltaD), 3),
            BushingParameterResolver.R(c.D, 3),
            BushingParameterResolver.R(c.L, 3),
            flange);
    }

    /// <summary>状态展示文案（含外部连接缺失标签）。</summary>
    public static string J01Label(BushingJ01Result j01)
    {
        // When the service is unconnected, its note is wrapped around the label, so the text shows
        // that the J01 result did not come from the real service.
        ArgumentNullException.ThrowIfNull(j01);
        return j01.ServiceUnconnected ? T("bso.svc", j01.Label) : j01.Label;
    }

    /// <summary>用户可读的 J01 输出行：本次输出条件的结果，与工程配置条件分开标注。
    /// 目标设备<b>未确认</b>时如实标注，不回退到工程设备。</summary>
    public static string OutputJ01Line(BushingOutputContext context)
    {
        // Everything here is read from the output condition. The project J01 is only compared with
        // it, never shown in its place.
        ArgumentNullException.ThrowIfNull(context);
        var condition = context.Condition;
        // An unknown process device is shown with the "未确认" phrase rather than the project device.
        var device = condition.Device ?? T("bso.devUnk");
        var direction = BushingTemplateDefinition.DirectionName(condition.Direction);
        // The reason is appended only when there is a J01 state. The "differs" note appears only
        // when the output state is not the same as the project state.
        return T("bso.outJ01", device, direction, J01Label(context.J01))
            + (context.J01.State != HoleShaftFitState.None ? T("bso.why", context.J01.Why) : string.Empty)
            + (context.J01.State != context.ProjectJ01.State ? T("bso.outJ01.differs") : string.Empty);
    }

    /// <summary>回读一行：逐截面 + 来源。</summary>
    public static string ReadbackLine(BushingReadbackVerdict verdict, BushingReadbackSource source)
    {
        // verdict.Items is joined with "；". Each item shows its measured value at ReadbackDigits
        // (6) decimals, together with its state.
        ArgumentNullException.ThrowIfNull(verdict);
        // Only Ok and Unconfirmed have their own labels; any other state is printed as "不符".
        var items = string.Join("；", verdict.Items.Select(i =>
            T("bso.rb.item", i.Name, BushingParameterResolver.R(i.Measured, ReadbackDigits), T(i.State switch
            {
                BushingReadbackState.Ok => "bso.rb.ok",
                BushingReadbackState.Unconfirmed => "bso.rb.unk",
                _ => "bso.rb.bad"
            }))));
        // Only the Stl source is labelled as STL bytes; every other source value is labelled as
        // the in-memory mesh.
        return T("bso.readback", items, T(source == BushingReadbackSource.Stl ? "bso.rb.stl" : "bso.rb.mesh"));
    }

    /// <summary>完整输出清单：成员、主体尺寸、下单产品尺寸、设备、输出 J01、工程配置条件与回读结果都从
    /// <b>这同一个 Context</b> 取值。<paramref name="instanceVersion"/>／<paramref name="memberVersion"/>
    /// 是供文件命名的工程版本；正文始终写同代的 <see cref="Signature"/>。</summary>
    public static BushingManifestFile ManifestFile(BushingSpec spec, BushingOutputContext context,
        IReadOnlyList<double> product, string instanceName, int instanceVersion, int memberVersion, int geometryRule,
        string projectStatusLine, BushingRecordFacts facts, string readback, string? instance = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(instanceName);
        ArgumentNullException.ThrowIfNull(projectStatusLine);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(readback);
        // This guard must come first. Placement, Transform.Matrix and OutputPoseFingerprint are
        // used below without null checks. Fits is not required here, so a manifest can still be
        // written for a device the part does not fit.
        if (!context.Product.Ok || context.Placement is null
            || context.Transform.Matrix is null || context.OutputPoseFingerprint is null)
        {
            // The message includes Product.Why. When the product check passed but a pose fact is
            // missing, that reason may not describe the actual cause.
            throw new ArgumentException($"本次姿态未通过 E02 产品门禁（{context.Product.Why}）：不写清单。", nameof(context));
        }

        // Size rounds each value through R and joins the results with "×". For example, [10, 20,
        // 30] at 2 digits becomes the three rounded values joined as "10×20×30".
        string Size(IReadOnlyList<double> v, int p) => string.Join("×", v.Select(y => BushingParameterResolver.R(y, p)));

        var device = context.Device;
        var condition = context.Condition;
        var envelope = context.Placement.Envelope;
        var matrix = context.Transform.Matrix;
        var poseName = context.Transform.PoseName;
        // The "unrecorded" text here comes from the resolver's phrase table, not from this
        // record's Phrases.
        var un = BushingParameterResolver.Phrase("out.unrecorded");
        var readbackLine = readback;
        // With a device and the non-null placement already ensured, Fits is either true or false
        // here. Anything other than true therefore means "does not fit".
        string deviceLine = device is not null
            ? T(context.Fits == true ? "bso.device.fit" : "bso.device.out", device.Name)
            : T("bso.device.none");
        // When the part does not fit, the device volume is printed at 2 digits so that it can be
        // compared with the envelope printed next to it.
        string targetLine = device is not null
            ? T("bso.target", context.Fits == true ? T("bso.target.fit") : T("bso.target.out", Size(device.Volume, 2)),
                device.Name, poseName, Size(envelope, 2))
            : T("bso.target.none", poseName, Size(envelope, 2));
        // One entry is built per record kind in BushingTemplateDefinition.RecordKinds. Each state
        // is resolved from the spec values, facts, raw data and the optional official value, and
        // the entries are joined with " · ".
        var records = string.Join(" · ", BushingTemplateDefinition.RecordKinds.Select(k =>
            T("bso.record", BushingTemplateDefinition.RecordName(k),
                BushingParameterResolver.RecordLabel(
                    BushingParameterResolver.RecordState(spec.Values, facts, k, spec.Raw, official), false))));
        // R6 yields a nullable double. A null layer height becomes the unrecorded text instead of
        // a number.
        var lh = BushingFitCondition.R6(condition.LayerHeight) is double lhv
            ? BushingParameterResolver.JsNumber(lhv) : un;
        // Output-side fields are taken from the context's current condition, while PoseFp, FitFp,
        // J01, Status and Records describe the project-saved condition. FileBase uses
        // memberVersion for the name, but the body carries the signature.
        var m = new BushingManifestFile
        {
            Role = context.Name,
            Instance = instance,
            Member = context.Role,
            Template = T("bso.template", "engineering-parts.bushing", 1,
                BushingTemplateDefinition.GeometryRuleName(geometryRule),
                1, "E02-R1", 1),
            InstanceVersion = instanceVersion,
            MemberVersion = memberVersion,
            MemberGeometrySig = context.Signature,
            Geometry = T("bso.geometry", context.Name, Size(context.MemberEnvelope, 4), OuterLabel(spec)),
            Product = T("bso.product", Size(product, 4)),
            OutputPose = poseName,
            OutputPoseId = context.Transform.PoseId,
            OutputMatrix = MatrixRows(matrix),
            OutputDirection = T("bso.outputDirection", BushingTemplateDefinition.DirectionName(condition.Direction)),
            OutputEnvelope = T("bso.outputEnvelope", Size(envelope, 4)),
            OutputProduct = T("bso.outputProduct", Size(envelope, 4), "ej-product-100", 1),
            Device = deviceLine,
            TargetManufacturing = targetLine,
            OutputPoseFp = context.OutputPoseFingerprint,
            OutputCondition = new BushingManifestCondition(condition.Target, condition.Device, condition.DeviceSource,
                condition.ProjectDevice,
                T("bso.src.value", condition.Material.Length > 0 ? condition.Material : un,
                    BushingOutputCondition.MaterialSource),
                T("bso.src.value", lh, BushingOutputCondition.LayerHeightSource),
                T("bso.src.value", BushingTemplateDefinition.DirectionName(condition.Direction),
                    BushingOutputCondition.DirectionSource),
                context.ComparedScope, context.ConditionNote),
            OutputFitFp = context.FitFingerprint,
            OutputFitFpNote = context.FitFingerprintNote,
            OutputJ01 = OutputJ01Line(context),
            Readback = readbackLine,
            PoseFp = context.ProjectPoseFingerprint,
            FitFp = context.ProjectFitFingerprint ?? T("bso.projFitFp.none"),
            J01 = T("bso.j01", J01Label(context.ProjectJ01)),
            Status = T("bso.status", projectStatusLine),
            Records = T("bso.records", records),
            ConditionSources = T("bso.sources"),
            FileBase = T("bso.fileBase", instanceName, context.Name, memberVersion),
            SizePolicy = SizePolicyId
        };
        return m;
    }

    /// <summary>装配 BOM：成员计件、方案的零件与几何参考、政策标注、可修问题与 J01 行。</summary>
    public static BushingManifestBom ManifestBom(BushingSpec spec, BushingOutputContext? context,
        BushingJ01Result projectJ01, IReadOnlyList<double> product, string instanceName,
        string itemLabel, bool selected, string installResult, IEnumerable<BushingManifestIssue> projectIssues,
        string? instance = null)
    {
        // context is allowed to be null; in that case the BOM lists only the project J01 line.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(projectJ01);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(instanceName);
        ArgumentNullException.ThrowIfNull(itemLabel);
        ArgumentNullException.ThrowIfNull(installResult);
        ArgumentNullException.ThrowIfNull(projectIssues);
        var role = BushingTemplateDefinition.RoleBodyName(spec.Structure);
        // The member list has one line, marked as output or kept depending on selected.
        var members = new List<string>
        {
            T(selected ? "bso.bom.member.out" : "bso.bom.member.kept", role, itemLabel)
        };
        // 方案的零件与几何参考全部从同一份 BomLines 渲染。
        var lines = BushingParameterResolver.BomLines(spec);
        // Lines are split by purpose into printed shapes and references. A line with any other
        // purpose appears in neither list.
        var shapes = lines.Where(l => l.Purpose == CadPartPurpose.Printed).ToList();
        var references = lines.Where(l => l.Purpose == CadPartPurpose.Reference).ToList();
        string Line(EngineeringBomLine l) => T("bso.bom.line", l.Name, l.SpecSource, l.SourceNote);
        // The key-shape list is every reference line followed by a fixed note on auxiliary
        // objects, which are not counted as parts.
        var keyShapes = references.Select(Line).Append(T("bso.bom.aux")).ToList();
        // The diagnostic suffix is added only to the bushing-only plan, and only when a shaft or a
        // mount is enabled.
        var plan = spec.InstallPlan
            ? T("bso.bom.plan.install")
            : T("bso.bom.plan.bushing") + ((spec.ShaftEnabled || spec.MountEnabled) ? T("bso.bom.plan.diag") : string.Empty);
        // 只摆门禁相关的问题，并去掉长理由。
        var keep = new[] { "j01Svc", "realUnverified", "stopScope", "stopShapeOnly", "noStop", "fitNA", "budget" };
        // Issues with the code "j01" are dropped here because J01 lines are added separately
        // below. An issue is kept if it is a warning, is unconfirmed, or has a listed code. Each
        // message is cut at the first "——", so "A——B" becomes "A".
        var problems = projectIssues.Where(i => i.Code != "j01"
            && (i.Level == "warn" || i.IsUnconfirmed || keep.Contains(i.Code)))
            .Select(i => i.Message.Split("——")[0]).ToList();
        // When the project has no J01 state, only the "not associated" line is added, even if an
        // output context with its own J01 exists.
        if (projectJ01.State == HoleShaftFitState.None)
        {
            problems.Add(T("bso.bom.j01.none"));
        }
        else
        {
            // 输出 J01 是本次输出条件的结果；工程条件另列。
            if (context is not null)
            {
                // The output J01 line comes before the project line and is added only when a
                // context is supplied.
                problems.Add(T("bso.bom.j01.out",
                    context.Condition.Device ?? T("bso.devUnk"),
                    BushingTemplateDefinition.DirectionName(context.Condition.Direction),
                    J01Label(context.J01)));
            }

            problems.Add(T("bso.bom.j01.proj", J01Label(projectJ01)));
        }

        // The product size is printed at 4 digits, followed by a fixed size-policy text.
        var m = new BushingManifestBom(
            instance,
            instanceName,
            members,
            shapes,
            references,
            [.. shapes.Select(Line)],
            keyShapes,
            T("bso.bom.product", string.Join("×", product.Select(v => BushingParameterResolver.R(v, 4))),
                "E/J 产品尺寸策略 ej-product-100 v1：成品、每个打印件、规定输出姿态各轴 0＜extent≤100 mm（硬上限，数值比较容差 1e-9 mm，与制造余量分开）"),
            plan,
            installResult,
            problems);
        return m;
    }

    /// <summary>生成一条输出记录：记录只写<b>本次实际输出</b>的结构化事实（成员签名、规则、尺寸策略、
    /// 姿态、输出目标、本次输出条件与 J01、配合指纹）；它<b>不是</b>产品验收。
    /// <para>门禁未通过（导出：产品门禁；切片：产品门禁且放得下已确认的目标设备）时
    /// <b>本次输出被阻止、不落记录</b>。</para></summary>
    /// <param name="context">本次输出条件的全部基础事实（姿态矩阵、目标设备、条件）。</param>
    /// <param name="instanceVersion">记录的实例版本。</param>
    /// <param name="memberVersion">记录的成员版本。</param>
    /// <param name="geometryRule">记录的几何规则。</param>
    /// <param name="slice">是否为发送到切片的动作（false 为导出）。</param>
    /// <param name="at">输出时间（按 UTC 记录）。</param>
    /// <param name="item">装载项标签。</param>
    public static BushingOutputEntry Entry(BushingOutputContext context, int instanceVersion, int memberVersion,
        int geometryRule, bool slice, DateTimeOffset at, string? item = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Export needs only the product gate. Slicing also needs Fits == true, so an unconfirmed
        // device (Fits null) blocks it.
        if (slice ? !context.CanSlice : !context.CanExport)
        {
            // Once the product check has passed, the only remaining reason for a block is the
            // device, so the message names that case.
            throw new InvalidOperationException("本次输出被门禁阻止（"
                + (context.Product.Ok ? "目标设备放不下或未确认" : context.Product.Why)
                + "）：不写输出记录。");
        }

        var condition = context.Condition;
        // Size is null when there is no placement envelope. Otherwise each axis is rounded to 4
        // decimals, away from zero. An empty material becomes null, and At is converted to UTC and
        // written to the second without an offset.
        return new BushingOutputEntry
        {
            Member = context.Role,
            Item = item,
            InstanceVersion = instanceVersion,
            MemberVersion = memberVersion,
            Signature = context.Signature,
            Rule = geometryRule,
            Pose = context.Transform.PoseId,
            Rotation = context.Transform.EditAngle,
            // + 0d 把 -0 归一为 0。
            Size = context.Envelope is { } env
                ? [.. env.Select(v => Math.Round(v, 4, MidpointRounding.AwayFromZero) + 0d)]
                : null,
            ProductOk = context.Product.Ok,
            Device = context.Device?.Id,
            Fits = context.Fits,
            OutputPoseFingerprint = context.OutputPoseFingerprint,
            Direction = context.Direction,
            ProcessDevice = condition.Device,
            Material = condition.Material.Length > 0 ? condition.Material : null,
            LayerHeight = BushingFitCondition.R6(condition.LayerHeight),
            OutputFitFingerprint = context.FitFingerprint,
            J01 = context.J01.Key,
            J01Fixture = context.J01.Fixture,
            CheckRule = 1,
            Action = slice ? "slice" : "export",
            At = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            SizePolicy = SizePolicyId
        };
    }

    /// <summary>一条输出记录的单行摘要；字段未写入时显示"未记录"。</summary>
    public static string SummaryLine(BushingOutputEntry entry, BushingStructure structure)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A field that is absent from the entry is shown as "unrecorded", whatever its current
        // value is.
        var un = T("bso.rec.unrecorded");
        // 字段存在且有值才显示值，否则显示"未记录"。
        string print(string key, string? v) => entry.Has(key) && v is not null ? v : un;
        // Versions are formatted with the invariant culture, and a null version stays null so that
        // print shows it as unrecorded.
        static string? RecordVersion(int? v) => v?.ToString(CultureInfo.InvariantCulture);
        // The signature is cut to ShortFingerprint (8) characters, and a shorter one is kept
        // whole. A 12-character signature shows its first 8.
        var sig = entry.Has("sig") ? entry.Signature is { } rs ? rs[..Math.Min(ShortFingerprint, rs.Length)] : un : un;
        var pose = print("pose", entry.Pose);
        // There are three cases: a recorded angle gives "pose N°"; a recorded but null rotation
        // marks a matrix edit; an absent rotation field gives "rotation unrecorded".
        var rot = entry.Has("rot") ? entry.Rotation is { } a ? T("bso.rec.pose", pose, BushingParameterResolver.JsNumber(a)) : T("bso.rec.poseMatrix", pose) : T("bso.rec.poseRotUnrecorded", pose);
        var proc = entry.Has("procDev") ? entry.ProcessDevice ?? T("bso.rec.unconfirmed") : un; // 已记录但为空＝未确认，不是"未记录"
        // The single "mat" field decides whether material and layer height are shown at all.
        // Inside it, each null value is printed as unrecorded on its own.
        var mat = entry.Has("mat") ? T("bso.rec.matLh", entry.Material ?? un, entry.LayerHeight is { } lh ? BushingParameterResolver.JsNumber(lh) : un) : un;
        // The J01 key is mapped back to a state name, and an unknown key is shown raw. A fixture
        // tag is added when the fixture is true. A "fixture unrecorded" tag is added when the key
        // is not "none" and there is no j01Fx field; an empty key shows as unrecorded.
        var j01 = entry.J01 is { Length: > 0 } jk
            ? (J01Key(jk) is { } js ? BushingParameterResolver.J01StateName(js) : jk)
              + (entry.J01Fixture == true ? T("bso.rec.fixture")
                 : jk != "none" && !entry.Has("j01Fx") ? T("bso.rec.fixtureUnrecorded") : string.Empty)
            : un;
        // 输出配合指纹字段已记录、值为 null＝条件未确认，不写成"未记录"。
        var fp = entry.Has("outFitFp")
            ? entry.OutputFitFingerprint is { } outFp ? outFp[..Math.Min(ShortFingerprint, outFp.Length)] : T("bso.rec.fitFpNone")
            : un;
        // Any action other than "slice" is labelled as an export. The arguments follow the
        // placeholder order of "bso.rec.line".
        return T("bso.rec.line",
            entry.Action == "slice" ? T("bso.rec.slice") : T("bso.rec.export"),
            print("ver", RecordVersion(entry.InstanceVersion)), BushingTemplateDefinition.RoleBodyName(structure),
            print("mv", RecordVersion(entry.MemberVersion)), print("rule", RecordVersion(entry.Rule)),
            print("sizePolicy", entry.SizePolicy), sig,
            rot, print("dev", entry.Device), proc, mat, j01, fp);
    }

    /// <summary>把 3×3 输出矩阵按行拆开，取值保留 <see cref="ManifestMatrixDigits"/> 位小数。</summary>
    private static List<IReadOnlyList<double>> MatrixRows(IReadOnlyList<double> m)
    {
        // The list expects a row-major input of at least nine values. Index r*3+c puts m[5] at row
        // 1, column 2.
        var rows = new List<IReadOnlyList<double>>(3);
        for (var r = 0; r < 3; r++)
        {
            var row = new double[3];
            for (var c = 0; c < 3; c++)
            {
                // + 0d 把 -0 归一为 0。
                row[c] = Math.Round(m[r * 3 + c], ManifestMatrixDigits, MidpointRounding.AwayFromZero) + 0d;
            }
            rows.Add(row);
        }
        // Always returns exactly three rows of three values, whatever the length of the input
        // beyond its first nine entries.
        return rows;
    }

    /// <summary>记录里的 J01 键还原为状态；未知键为 null。</summary>
    private static HoleShaftFitState? J01Key(string key) =>
        Enum.GetValues<HoleShaftFitState>().Cast<HoleShaftFitState?>()
            .FirstOrDefault(s => BushingParameterResolver.J01StateKey(s!.Value) == key);
}
