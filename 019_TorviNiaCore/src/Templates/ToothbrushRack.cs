using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/******************************************************************************
** 牙刷架 v5：同一几何件的柄截面沿 Z 变化，底槽段一次切出（无自锁角，主参数
** Delta；安装别名 Clear）。
******************************************************************************/

// 柄：分段、覆盖量、来源、矩形截面、可选尾段范围与解析错误。
public sealed record ToothbrushRackHandle(IReadOnlyList<ToothbrushRackSegment> Segments, double Cover,
	string Source, ToothbrushRackSection Rect, (double, double)? Tail,
	IReadOnlyList<ToothbrushRackHandleError> Errors);

// 安装底槽的放实尺寸（§13.2 / §13.3）：需要槽内切上端 Dtop、安装容差后的有效直径 Def。
public sealed record ToothbrushRackSpan(double Diameter, ToothbrushRackSegment At, bool Covered);

// 柄截面合同（§7）：直径仍是同一个“横向尺寸”标量，矩形只给出该标量必须取包
// 络的语义（允许安装槽的最小横向宽度，不是圆柱截面直径）。
public sealed record ToothbrushRackShape(bool IsRect, double Radius, double HalfX, double HalfY,
	double Corner, bool Envelope, bool Rotating, ToothbrushRackSection Source, char Orient);

// 一条分区/quad 片段在配置槽柄深度上的非空交集（§8.3）——几何按输入顺序、不重排。
public sealed record ToothbrushRackHandleSection(double Z0, double Z1, ToothbrushRackShape Shape,
	ToothbrushRackSegment Segment, bool Extrapolated)
{
	/// <summary>
	/// A section counts as an envelope when its shape is an envelope or when it was extrapolated;
	/// either flag alone is enough.
	/// </summary>
	public bool IsEnvelope => Shape.Envelope || Extrapolated;
}

// 有限笔头包络（§11.3）。任一必填尺寸为 0/NaN 即关闭；缺尺寸不补默认值。
// header `笔头=<Length>×<宽>×<Thickness>/<Height>/<朝向>`；Orientation 是 x/y，分别对应
// 把有限长度沿刷柄轴方向或横向铺在架上的备选模式。
public sealed record ToothbrushRackHead(double Length, double Width, double Thickness, double Height,
	string Orientation);

// 柄过渡带（§11.1）：离安装槽左端最近的 x=DL 竖切 nx 上每层分段。Rect 为空时柄过渡带
// 顶直等效边复用 ClearBand 自身 cr×(Def+2·t) 壳体的顶边（被 1mm 的 DC 泡沫外皮包住时必须
// 直接计算，不能再次外扩），并仟 Def<=2·cr 的情况使用直等效外推（§8.1）。
public sealed class ToothbrushRackSlot
{
	/// <summary>
	/// Id, Scope, Label and MeasureMode are required, so a slot cannot be constructed without them.
	/// </summary>
	public required string Id { get; init; }
	public required string Scope { get; init; }
	public required string Label { get; init; }
	/// <summary>
	/// Use defaults to false, so a slot is unused unless it is set explicitly at construction.
	/// </summary>
	public bool Use { get; init; }
	// 行/列的手动叠加层（§10.3 P3）：非空表示网格层的覆盖，Use/Measure/Shift 经
	// ToothbrushRackLayout.Apply 合并；网格节点自身的 Manual 为 false。
	public bool Manual { get; init; }
	/// <summary>
	/// Length defaults to NaN rather than zero, so an unset length stays distinguishable from a
	/// measured length of zero and any arithmetic on it yields NaN.
	/// </summary>
	public double Length { get; init; } = double.NaN;
	public required string MeasureMode { get; init; }

	// 柄过渡带（§11.1），离安装槽左端最近的 x=DL 竖切 nx 上取直径：
	// Def = Low.Diameter + Delta（Clear 是 Delta 的成立文档兼容别名）
	// needUp = Def > Low.Diameter，gap = 直径界 max(0, Def − Low.Diameter)。
	public required ToothbrushRackHandle Handle { get; init; }
	public required ToothbrushRackSpan Need { get; init; }
	public double D { get; init; }
	public double Dt { get; init; }
	// 过渡带顶直等效边：Rect 非空时是现成的壳体边（不可把 cr×DC 再外扩一次，
	// 否则套在 cr×(Def+2·t) 壳体外一层 1mm 的 DC 泡沫外皮会被误当成柄过渡带，ClearBand 接管
	// 发出的斜壁环会完全盖在泡沫顶上，CutGeometry.Classify 误判实为安装槽上缘切口）。
	public double Dtop { get; init; }

	// 安装槽底槽段 geometry（§13.4）：由 ToothbrushRackLayer 在写槽坐标后统一解析，
	// 不重排片段数组——origin.x 是参考槽的 global X 基准（不进 SlotPositions()）。
	public required ToothbrushRackSpan Guide { get; init; }

	// ===================== 刚体柄纵截面延伸（§11.1 / tail / ToothbrushRackHandle.Tail）=====================
	// 配置槽柄深度 LH 的最深切片 x=LH，从刷柄根部步进 DX 到右端 0.05mm 窗口；沿 ToothbrushRackHandleStep.Local
	// 做刚体扫掠，失败只记 HandleTailSweepError 并回退离散 x=DL 过渡带（§12.2 反模式：桥/毡段几何不落 Z<0）。
	public double TailContact { get; init; }

	// 笔头包络（§11.3）：非 Width 朝向时该宽绕 X 旋转仍落进 Width×Height，必须与 Gate 同式。
	// 宽-高自相交（Height<Width）记 InvalidHandleGeometry 并清空 Rect/Head（§12.2 不
	// 造 chord、不伪造切面），模式摘要经 Layout.BrushHeadStatus 暴露。
	public ToothbrushRackHead Head { get; init; }

	// ===================== 安装槽底壳体（§13.5）=====================
	// 分层统一写 global 坐标；Need/Guide/Low 只写 low.radius。
	public double RingHeight { get; init; }

	// 槽内切 Z ∈ [0,RH] 净有效直径下界（Low.X/Y 写壳体，未刮圆角）。
	public required ToothbrushRackSpan Low { get; init; }

	// 槽段首片（§13.7 / §6.5）：夹紧/移出计算的 low.radius（参考切片），
	// 不再外推截锥壁，镜像另取同片直径压缩。
	public double DLow { get; init; }

	// 外吸口对称基准（§13.3）：inR 镜像中心的有效过盈直径（Dout 未知时）。
	// Dout>0 时改用 Dout 式，与 CONTAINER.outletR 同源，镜像走 CIRC(dist,Dout)。
	public double OutletInscribed { get; internal set; }

	// 桥/毡分区 [全局 X]：放实底槽一次切开同段（§8.4.1 / §8.5.2）。
	public double Delta { get; init; }

	/// <summary>
	/// Orient starts as 'n' and only code inside this assembly can change it after construction,
	/// since the setter is internal.
	/// </summary>
	public char Orient { get; internal set; } = 'n';
}

// 均分单元矩阵展开节点（§16.2）：由 ToothbrushRackLayer.SlotPositions() 写回网格位置与单元宽。
public sealed class ToothbrushRackPoint
{
	/// <summary>
	/// Id and Row are required; Column defaults to zero when not given.
	/// </summary>
	public required string Id { get; init; }
	public double X { get; init; }
	public double Y { get; init; }
	public required string Row { get; init; }
	public int Column { get; init; }
	/// <summary>
	/// CellWidth, X0 and X1 default to NaN, so a point whose cell bounds were never written stays
	/// distinguishable from one at coordinate zero.
	/// </summary>
	public double CellWidth { get; init; } = double.NaN;
	public double X0 { get; init; } = double.NaN;
	public double X1 { get; init; } = double.NaN;
	// 左/右边 [草图]：Port·Board·Ball 是可选输入（表头另有默认），
	// 右/左任一未知时不定义该边（§16.2）。
	public double Edge { get; internal set; } = double.NaN;
	/// <summary>
	/// Edge and WallGap default to NaN and only code inside this assembly can set them; a NaN value
	/// means the value was never assigned.
	/// </summary>
	public double WallGap { get; internal set; } = double.NaN;
}
