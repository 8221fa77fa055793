/*
 * Holds the document state of a plant label template: member geometry, text layout, insert and
 * soil path plans, evidence records and diagnostics. Setters are internal, so other code outside
 * this assembly only reads the state. Derived members such as IsValid, EnvelopeSize, Facts and
 * Placement are recomputed from the stored values on every read. PathPose and ActionProgress pick
 * the insert plan when kind is "insert" and the soil plan for any other kind. When that plan is
 * absent, they return fixed fallback values.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>插入或入土路径在某一进度处的位姿：偏移、阶段、读数标签与命中状态。</summary>
public sealed record PlantLabelPathPose(string Kind, double Progress, double Offset, string Phase, string Label, bool Hit);

/// <summary>页面与日志共用的状态定义。</summary>
public sealed record PlantLabelStatusLayer(string State, IReadOnlyList<string> Codes, IReadOnlyList<string> Texts);

/// <summary>文档层在页面与日志中的共同状态描述。</summary>
public sealed record PlantLabelStatus(
    PlantLabelStatusLayer Geometry,
    PlantLabelStatusLayer Text,
    PlantLabelStatusLayer Assembly,
    PlantLabelStatusLayer Path,
    PlantLabelStatusLayer Default,
    PlantLabelStatusLayer Real);

/// <summary>植物名牌模板的文档模型：成员几何、文本布局、路径计划与诊断的聚合。</summary>
public sealed class PlantLabelModel
{
    /// <summary>风格代码；由调用方写入。</summary>
    public required string Style { get; init; }
    /// <summary>是否带插入口的风格。</summary>
    public bool IsInsert => Style == "S03";
    /// <summary>模板定义给出的成员序列。</summary>
    public IReadOnlyList<string> Members => PlantLabelTemplateDefinition.Members(Style);
    /// <summary>分层状态。</summary>
    public PlantLabelStatus? Status { get; internal set; }
    /// <summary>几何是否可绘制。</summary>
    public bool Drawable { get; internal set; }
    /// <summary>是否已通过文档不变量校验。</summary>
    public bool IsValid => Issues.Count == 0 && Drawable && Body is not null;
    /// <summary>茎部几何。</summary>
    public PlantLabelPlanar.Stem? Stem { get; internal set; }
    /// <summary>套接链几何。</summary>
    public PlantLabelSocketChain? Chain { get; internal set; }
    /// <summary>边缘半宽。</summary>
    public double EdgeHalf { get; internal set; }
    /// <summary>头部多边形。</summary>
    public IReadOnlyList<(double X, double Y)>? Head { get; internal set; }
    /// <summary>边框不可用时保持为空。</summary>
    public (double X, double Y, double Width, double Height)? Frame { get; internal set; }
    /// <summary>已装配文本的视图几何聚合。</summary>
    public PlantLabelTextLayout? Layout { get; internal set; }
    /// <summary>是否存在文本诊断。</summary>
    public bool TextDiagnostic { get; internal set; }
    /// <summary>体上是否存在实际字形。</summary>
    public bool AnyText { get; internal set; }
    /// <summary>文本是否凹入。</summary>
    public bool Engraved { get; internal set; }
    /// <summary>文本浮雕深度。</summary>
    public double Relief { get; internal set; }
    /// <summary>铭牌厚度。</summary>
    public double Thickness { get; internal set; }
    /// <summary>残留厚度；未设置时为空。</summary>
    public double? Residual { get; internal set; }
    /// <summary>铭牌几何成员。</summary>
    public PlantLabelMember? Body { get; internal set; }
    /// <summary>插入口几何成员。</summary>
    public PlantLabelMember? Insert { get; internal set; }
    /// <summary>按逻辑角色取成员。</summary>
    public PlantLabelMember? Member(string role) => role == "insert" ? Insert : Body;
    /// <summary>插入口导出位置的聚合。</summary>
    public CadVector3? InsertPosition { get; internal set; }
    /// <summary>插入口显示位置的聚合。</summary>
    public CadVector3? InsertShown { get; internal set; }
    /// <summary>避让包络最小/最大角的聚合。</summary>
    public (CadVector3 Minimum, CadVector3 Maximum)? Envelope { get; internal set; }
    /// <summary>包络尺寸；没有包络时为空序列。</summary>
    public IReadOnlyList<double> EnvelopeSize =>
        Envelope is { } current
            ? [current.Maximum.X - current.Minimum.X,
               current.Maximum.Y - current.Minimum.Y,
               current.Maximum.Z - current.Minimum.Z]
            : [];
    /// <summary>默认 90 度标志。</summary>
    public bool Default90 { get; internal set; }
    /// <summary>唇边的限值、高度与间隙；未设置时为空。</summary>
    public (double Limit, double? Height, double? Clear)? Lip { get; internal set; }
    /// <summary>落座结果。</summary>
    public PlantLabelSeat? Seat { get; internal set; }
    /// <summary>与障碍体的接触距离。</summary>
    public double? ObstacleContact { get; internal set; }
    /// <summary>与障碍体的最近间隙。</summary>
    public double? NearGap { get; internal set; }
    /// <summary>插入口能量计划和实测刀路的聚合。</summary>
    public PlantLabelPathPlan? InsertPath { get; internal set; }
    /// <summary>入土能量计划和实测刀路的聚合。</summary>
    public PlantLabelPathPlan? SoilPath { get; internal set; }
    /// <summary>入土土层结果。</summary>
    public PlantLabelSoil? Soil { get; internal set; }
    /// <summary>插入口落点测试包络的聚合。</summary>
    public PlantLabelBox? InsertObstacle { get; internal set; }
    /// <summary>是否使用了环境障碍。</summary>
    public bool EnvironmentUsed { get; internal set; }
    /// <summary>配合签名；仅插入口风格写入记录事实。</summary>
    public string? FitSignature { get; internal set; }
    /// <summary>打印证据。</summary>
    public PlantLabelEvidence? PrintRecord { get; internal set; }
    /// <summary>装配证据。</summary>
    public PlantLabelEvidence? AssemblyRecord { get; internal set; }
    /// <summary>使用证据。</summary>
    public PlantLabelEvidence? UseRecord { get; internal set; }
    /// <summary>记录用的文档事实。</summary>
    public PlantLabelRecordFacts Facts =>
        new(Body?.Fingerprint,
            Insert?.Fingerprint,
            Layout?.Lines is [var line, ..] ? line.Height : null,
            AnyText ? Relief : null,
            IsInsert ? FitSignature : null,
            IsValid);

    /// <summary>导出位置、包络和参考方向聚合成模型可读的位姿。</summary>
    public CadRigidPose Placement
    {
        // Recomputed on each access from UprightFrame and the current Envelope, so changing
        // Envelope changes the pose returned next time.
        get
        {
            var frame = PlantLabelTemplateDefinition.UprightFrame;
            // With no envelope, the upright frame is returned unchanged.
            if (Envelope is not { } envelope) return frame;
            var (minimum, maximum) = envelope;
            // The anchor is the envelope's bottom-centre point: mid X, minimum Y, mid Z. For min
            // (0,0,0) and max (10,4,6) that point is (5,0,3), which is then passed through the
            // frame's Direction.
            var anchor = frame.Direction(new CadVector3((minimum.X + maximum.X) / 2, minimum.Y, (minimum.Z + maximum.Z) / 2));
            // The negated anchor becomes the origin, which offsets the pose by the anchor point
            // taken through Direction.
            return frame with { Origin = new CadVector3(-anchor.X, -anchor.Y, -anchor.Z) };
        }
    }
    /// <summary>给定路径与进度处的位姿。</summary>
    public PlantLabelPathPose PathPose(string kind, double progress)
    {
        // Out-of-range progress is pinned, so 120 becomes 100 and -5 becomes 0; the clamped value
        // is what the pose reports.
        var value = Math.Clamp(progress, 0, 100);
        var plan = kind == "insert" ? InsertPath : SoilPath;
        // Without a plan, the pose still carries the kind and clamped progress, but has zero
        // offset, empty phase and label, and no hit.
        if (plan is null) return new PlantLabelPathPose(kind, value, 0, "", "", false);
        var off = plan.OffsetAt(value);
        // Phase codes by progress are: 1 at 0, 2 below 46, 3 from 46 to 54 inclusive, 4 below 100,
        // and 5 at 100. The epsilons let values a hair off a boundary land in the intended band.
        // For example, 50 gives code 3 and 45.9999999995 also gives 3.
        var code = value < 1e-9 ? 1 : value < 45.999999999 ? 2 : value <= 54.000000001 ? 3 : value < 99.999999999 ? 4 : 5;
        // InvariantCulture keeps the key as plain digits, such as "phase.soil.4", whatever the
        // current culture is.
        var phase = "phase." + kind + "." + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The label joins the phase phrase and a reading phrase with " · ". The reading key
        // follows the same insert-or-soil choice as the plan. The hit flag comes from the plan
        // tested at the computed offset.
        return new PlantLabelPathPose(kind, value, off, phase, PlantLabelParameterResolver.Phrase(phase) + " · " + PlantLabelParameterResolver.Phrase(kind == "insert" ? "read.insert" : "read.soil", PlantLabelParameterResolver.R(off, 2)), plan.HitAt(off));
    }
    /// <summary>动作对应的路径进度。</summary>
    public double ActionProgress(string action, string kind)
    {
        // Any kind other than "insert" selects SoilPath.
        var plan = kind == "insert" ? InsertPath : SoilPath;
        // With no plan, "align" maps to 2 and every other action maps to 50.
        if (plan is null) return action is "align" ? 2 : 50;
        // Half of the plan's O0 is the position used to look up the mid and out progress values.
        var ride = plan.O0 / 2;
        // "mid" and "out" convert that position into progress through the plan's entry and exit
        // mappings, rounded to two decimals. Unknown actions fall back to 50.
        return action switch { "align" => 2, "mid" => Math.Round(plan.ProgressIn(ride), 2), "out" => Math.Round(plan.ProgressOut(ride), 2), _ => 50 };
    }
    /// <summary>不可恢复的模板错误；文档不可绘制。</summary>
    public List<TemplateValidationIssue> Issues { get; } = [];
    /// <summary>问题上下文。</summary>
    public List<PlantLabelIssueContext> Contexts { get; } = [];
    /// <summary>诊断标注文本。</summary>
    public List<PlantLabelNote> Notes { get; } = [];
    /// <summary>区域轮廓。</summary>
    public IReadOnlyList<(double X, double Y)> Area { get; internal set; } = [];
    /// <summary>阻塞区域标注。</summary>
    public string BlockedText { get; internal set; } = "";
    /// <summary>数据来源。</summary>
    public string Source { get; internal set; } = "demo";
    /// <summary>未识别的条目。</summary>
    public List<string> Unknown { get; } = [];
}
