using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

/// <summary>
/// 收纳盒模型：一个规则化的 3D 箱体，上有隔板格。
/// 所有尺度以 mm 表达。
/// </summary>
/// <remarks>
/// 坐标系：+X 右、+Y 后（深度方向）、+Z 上。
/// </remarks>
public sealed record StorageBoxModel
{
    /// <summary>基准外形。</summary>
    public required string Basis { get; init; }
    /// <summary>布局标识（L06 为低前型）。</summary>
    public required string LayoutId { get; init; }
    /// <summary>已准备好的 CAD 3D 主体解。</summary>
    public required StorageBoxBodySolution Body { get; init; }

    /// <summary>壁厚（mm）。</summary>
    public double Tw { get; init; }
    /// <summary>箱底厚（mm）。</summary>
    public double Tb { get; init; }
    /// <summary>隔板厚（mm）。</summary>
    public double Td { get; init; }
    /// <summary>外观倒角半径（mm；R=0 直角）。</summary>
    public double R { get; init; }
    /// <summary>内壁圆角半径 Ri（mm；R=0 时亦 0）。</summary>
    public double Ri => Math.Max(0, R - Tw);

    /// <summary>外尺寸宽 W（mm）。</summary>
    public double W => Body.W;
    /// <summary>外尺寸深 D（mm）。</summary>
    public double D => Body.D;
    /// <summary>后墙外高 Hb（mm）。</summary>
    public double Hb => Body.Hb;
    /// <summary>前墙外高 Hf（mm；低前型 L06）。</summary>
    public double Hf => Body.Hf;

    /// <summary>内部净宽 Wi = W − 2·Tw（mm）。</summary>
    public double Wi => W - 2 * Tw;
    /// <summary>内部净深 Di = D − 2·Tw（mm）。</summary>
    public double Di => D - 2 * Tw;
    /// <summary>箱底内顶距 Hi = Hb − Tb（mm）。</summary>
    public double Hi => Hb - Tb;

    /// <summary>是否为低前型（L06）。</summary>
    public bool LowFront => LayoutId == "L06";
    /// <summary>低前型外形坡度 (Hb − Hf)/D。</summary>
    public double Slope => LowFront && D > 0 ? (Hb - Hf) / D : 0;

    /// <summary>前墙顶压边开启。</summary>
    public bool Rim => Body.RimE > 0;
    /// <summary>前墙顶压边高度 RimH（mm）。</summary>
    public double RimH { get; init; }
    /// <summary>侧墙凹字下标签带开启。</summary>
    public bool Label => Body.Relief > 0;
    /// <summary>顶圈取物缺口开启。</summary>
    public bool Notch { get; init; }
    /// <summary>缺口宽（mm）。</summary>
    public double NotchW { get; init; }
    /// <summary>缺口深（mm）。</summary>
    public double NotchD { get; init; }
    /// <summary>后侧取拿孔开启。</summary>
    public bool Hole { get; init; }
    /// <summary>孔径 Ø（mm）。</summary>
    public double HoleD { get; init; }
    /// <summary>孔离后墙外面中线距 x（mm）。</summary>
    public double HoleX { get; init; }
    /// <summary>孔距后墙顶 z（mm）。</summary>
    public double HoleZ { get; init; }

    /// <summary>收敛层计算出的布局快照。</summary>
    public required StorageBoxLayout Layout { get; init; }
    /// <summary>收敛层计算出的容纳预算快照。</summary>
    public required StorageBoxSpaceBudget Space { get; init; }

    /// <summary>前侧面接缝区域 FrontArea = (x0, x1, z0, z1)。</summary>
    public (double X0, double X1, double Z0, double Z1) FrontArea
    {
        // The area is recomputed on every read from the front wall height Hf, which applies even
        // when the box is not the low-front layout.
        get
        {
            // The rim and the notch both reach down from the front top edge, so only the deeper of
            // the two limits the area. A disabled feature counts as 0, and with neither enabled a
            // is 0.
            double a = Math.Max(Rim ? RimH : 0, Notch ? NotchD : 0);
            // X is inset by R + 2 on each side to keep clear of the rounded corners. Z runs from 2
            // mm above the bottom edge to 1.5 mm below the lowest front cut. For example, W = 200,
            // R = 5, Hf = 60, RimH = 3 and NotchD = 8 give X from −93 to 93 and Z from 2 to 50.5.
            // Nothing is clamped, so a small Hf or a large cut can leave Z1 below Z0, and a large
            // R can leave X1 below X0.
            return (-W / 2 + R + 2, W / 2 - R - 2, 2.0, Hf - a - 1.5);
        }
    }

    /// <summary>带前侧接缝的隔板段。</summary>
    public IEnumerable<StorageBoxDivider> FrontJoints =>
        Layout.Dividers.Where(d => d.FrontJoint);

    /// <summary>顶面在 y 处的高度（低前型 = Hf + (Hb−Hf)·(y + D/2)/D，否则 Hb）。</summary>
    public double TopAt(double y) =>
        LowFront ? Hf + (Hb - Hf) * (Math.Clamp(y, -D / 2, D / 2) + D / 2) / D : Hb;

    /// <summary>前内壁处的可用高度（mm）。</summary>
    public double FrontUsableHeight => TopAt(-D / 2 + Tw) - Tb;

    /// <summary>后内壁处的可用高度（mm）。</summary>
    public double BackUsableHeight => TopAt(D / 2 - Tw) - Tb;

    /// <summary>逐墙下单所需的注意事项与不会进入 CAD 几何的主体小功能。</summary>
    public IReadOnlyList<StorageBoxNote> Notes { get; init; } = Array.Empty<StorageBoxNote>();
    /// <summary>本次参数解析暴露的合同冲突。</summary>
    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = Array.Empty<TemplateValidationIssue>();
    /// <summary>无合同冲突。</summary>
    public bool IsValid => Issues.Count == 0;

    /// <summary>包络 X 范围（mm）：[−W/2 − xp，W/2 + xp]。</summary>
    public (double Min, double Max) EnvelopeXRange => (-W / 2 - Body.Xp, W / 2 + Body.Xp);
    /// <summary>包络 Y 范围（mm）：[−D/2 − yf，D/2 + yb]。</summary>
    public (double Min, double Max) EnvelopeYRange => (-D / 2 - Body.Yf, D / 2 + Body.Yb);

    /// <summary>格子数与隔板段数的摘要文字。</summary>
    public string CellSummary => $"{Layout.Regions.Count} 格 · 隔板 {Layout.Dividers.Count} 段";
}
