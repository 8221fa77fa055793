/*
 * Builds the fastener list for a bearing housing from a configuration chain. It then turns those
 * fasteners, the bearing, existing member cells and an optional shaft into bounding boxes,
 * clearance cells and envelope parts. Of produces screw and nut items through the private Screw
 * and Nut builders, which fix each item's spans along its cell axis. BoxOf, CellsOf and ToolCellOf
 * read only those spans and radii, and HexagonRing supplies the nut outline to both the box and
 * the cell code. EnvelopeParts calls BoxOf once per item. Two records follow: evaluation inputs
 * with their defaults, and test-only hooks.
 */
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 轴承座的紧固件布局：由构型解出螺栓与螺母，并给出包围盒、干涉单元与包络件。
/// </summary>
public static class BearingHousingHardwareLayout
{
    /// <summary>轴承件的键。</summary>
    public const string BearingKey = "brg";
    /// <summary>
    /// Key of the shaft envelope part that EnvelopeParts adds.
    /// </summary>
    public const string ShaftKey = "shaft";
    /// <summary>轴承件的名称（轴承另备，不随产品制造）。</summary>
    public const string BearingName = "轴承（另备）";

    /// <summary>由构型解出的紧固件清单：安装螺栓、压盖螺栓与螺母、剖分盖螺栓与螺母。</summary>
    public static IReadOnlyList<BearingHousingHardwareItem> Of(BearingHousingChain c, bool mountInProduct)
    {
        System.ArgumentNullException.ThrowIfNull(c);
        var items = new List<BearingHousingHardwareItem>();
        var hs = c.Hardware;
        double axisZ = c.AxisZ;
        // Structure S02 seats mount screws along Y on the flange face (FlangeY1 − MountCbH). Every
        // other structure seats them along Z on the base top (BaseT − MountCbH). Both cases use
        // the same screw length and in-product flag.
        bool flanged = c.Structure == BearingHousingStructure.S02;
        foreach (var mp in BearingHousingMechanics.MountPoints(c))
            items.Add(flanged
                ? Screw(c, "mnt:" + mp.Key, "mnt", BearingHousingCellAxis.Y,
                    mp.X, mp.V, c.FlangeY1 - c.MountCbH, c.MountScrewL,
                    BearingHousingGeometryText.T("bhw.mnt", mp.Key), mountInProduct, "body")
                : Screw(c, "mnt:" + mp.Key, "mnt", BearingHousingCellAxis.Z,
                    mp.X, mp.V, c.BaseT - c.MountCbH, c.MountScrewL,
                    BearingHousingGeometryText.T("bhw.mnt", mp.Key), mountInProduct, "body"));
        // Each enabled retainer gives two screw-and-nut pairs, at +RetX and −RetX on the axis
        // height. Each nut uses side −1, so it extends toward lower Y from its face. S01 puts the
        // face at Y0. Otherwise the face is at Y0 + RetPocket. For example, with Y0 = 10 and NutH
        // = 5 the S01 nut spans 5..10.
        if (c.RetainerOn)
            foreach (var sgn in new[] { 1, -1 })
            {
                string key = sgn > 0 ? "+x" : "-x";
                items.Add(Screw(c, "ret:" + key, "ret", BearingHousingCellAxis.Y,
                    sgn * c.RetX, axisZ, c.RetY1, c.RetScrewL,
                    BearingHousingGeometryText.T("bhw.ret", key), true, "ret"));
                items.Add(c.Structure == BearingHousingStructure.S01
                    ? Nut(hs, "retn:" + key, "retn", BearingHousingCellAxis.Y,
                        sgn * c.RetX, axisZ, c.Y0, -1,
                        BearingHousingGeometryText.T("bhw.retn", key))
                    : Nut(hs, "retn:" + key, "retn", BearingHousingCellAxis.Y,
                        sgn * c.RetX, axisZ, c.Y0 + c.RetPocket, -1,
                        BearingHousingGeometryText.T("bhw.retnPocket", key)));
            }
        // An S03 split cap gets vertical screws halfway between Y0 and Y1. Their heads are seated
        // SplitGap + SplitEarH above the axis, and the matching nuts hang below axisZ − SplitEarH.
        if (c.Structure == BearingHousingStructure.S03)
        {
            double sy = (c.Y0 + c.Y1) / 2;
            foreach (var sgn in new[] { 1, -1 })
            {
                string key = sgn > 0 ? "+x" : "-x";
                items.Add(Screw(c, "cap:" + key, "cap", BearingHousingCellAxis.Z,
                    sgn * c.SplitXh, sy, axisZ + c.SplitGap + c.SplitEarH, c.SplitScrewL,
                    BearingHousingGeometryText.T("bhw.cap", key), true, "cap"));
                items.Add(Nut(hs, "capn:" + key, "capn", BearingHousingCellAxis.Z,
                    sgn * c.SplitXh, sy, axisZ - c.SplitEarH, -1,
                    BearingHousingGeometryText.T("bhw.capn", key)));
            }
        }
        // Items come out in a fixed order: mount screws, then retainer pairs, then cap pairs, with
        // + before − in each pair.
        return items;
    }

    /// <summary>紧固件的包围盒。</summary>
    public static HandStampBox3 BoxOf(BearingHousingHardwareItem h)
    {
        System.ArgumentNullException.ThrowIfNull(h);
        var r = h.Range;
        double rx, ry;
        // A screw box is square around its head radius. A nut box uses the hexagon extents: at
        // rotation 0 these are af/2 in U and af/√3 in V, so af = 10 gives rx = 5 and ry ≈ 5.77.
        if (h.IsScrew) { rx = h.HeadRadius; ry = h.HeadRadius; }
        else
        {
            var ring = HexagonRing(h.U, h.V, h.NutAcrossFlats, h.NutRotation);
            rx = h.U - ring.Min(p => p.X);
            ry = ring.Max(p => p.Y) - h.V;
        }
        // For Y-axis items the span occupies Y and V maps to Z. For Z-axis items V is Y and the
        // span is Z.
        return h.Axis switch
        {
            BearingHousingCellAxis.Y => new HandStampBox3(h.U - rx, h.U + rx, r.Lo, r.Hi, h.V - ry, h.V + ry),
            _ => new HandStampBox3(h.U - rx, h.U + rx, h.V - ry, h.V + ry, r.Lo, r.Hi),
        };
    }

    /// <summary>
    /// 紧固件的干涉单元：螺栓为头部与杆部两个圆盘，螺母为一个六角。
    /// </summary>
    public static IReadOnlyList<BearingHousingClearanceCell> CellsOf(BearingHousingHardwareItem h)
    {
        System.ArgumentNullException.ThrowIfNull(h);
        // Items from Screw always have Head and Shank set, so the null-forgiving reads hold for
        // them; nut items rely on NutRange set by Nut.
        if (h.IsScrew)
            return new[]
            {
                DiskCell(h.Axis, h.Head!.Value, h.U, h.V, h.HeadRadius, h.Key, "head"),
                DiskCell(h.Axis, h.Shank!.Value, h.U, h.V, h.ShankRadius, h.Key, "shank"),
            };
        var ring = HexagonRing(h.U, h.V, h.NutAcrossFlats, h.NutRotation);
        // The region is filled from the single hexagon ring, and the same ring is kept alongside
        // its bounds for the cell.
        var hex = CookieCutterPlanar.Region(new[] { ring }, Clipper2Lib.FillRule.NonZero);
        var prim = new BearingHousingPrimitive(BearingHousingPrimitiveKind.Hexagon,
            h.U, h.V, 0, 0, h.NutAcrossFlats, h.NutRotation, 0);
        var ar = h.NutRange!.Value;
        return new[] { new BearingHousingClearanceCell(h.Axis, ar.Lo, ar.Hi, hex,
            CookieCutterBounds.Of(ring), prim, ring, h.Key, "nut") };
    }

    /// <summary>工具（扳手）的干涉单元；非螺栓或工具尺寸未知时为 null。</summary>
    public static BearingHousingClearanceCell? ToolCellOf(BearingHousingHardwareItem h)
    {
        System.ArgumentNullException.ThrowIfNull(h);
        // ToolRadius is NaN when the tool size is unknown, so the finiteness test and the Tool
        // span both gate the result. Nuts always return null.
        return h.IsScrew && h.Tool is { } r && double.IsFinite(h.ToolRadius)
            ? DiskCell(h.Axis, r, h.U, h.V, h.ToolRadius, h.Key, "tool")
            : null;
    }

    /// <summary>轴承的平面义项：外环减通孔。</summary>
    public static BearingHousingClearanceCell BearingCell(BearingHousingChain c)
    {
        System.ArgumentNullException.ThrowIfNull(c);
        // Both circles use the same segment count N, so the annulus is outer disk minus inner
        // bore. It spans Y from 0 to B around the axis, with no ring stored.
        var outer = BearingHousingCurves.Disk(c.AxisX, c.AxisZ, c.R, c.N);
        var inner = BearingHousingCurves.Disk(c.AxisX, c.AxisZ, c.InnerR, c.N);
        var region = CookieCutterPlanar.Difference(outer, inner);
        var prim = new BearingHousingPrimitive(BearingHousingPrimitiveKind.Annulus,
            c.AxisX, c.AxisZ, c.R, c.InnerR, 0, 0, c.N);
        return new BearingHousingClearanceCell(BearingHousingCellAxis.Y,
            0, c.B, region, CookieCutterPlanar.Bounds(region), prim, null,
            BearingKey, BearingKey);
    }

    /// <summary>
    /// 构型已有的件单元转为碰撞对象义项。
    /// </summary>
    public static IReadOnlyList<BearingHousingClearanceCell> MemberCells(BearingHousingMemberCells cells)
    {
        System.ArgumentNullException.ThrowIfNull(cells);
        // Member cells keep their axis span, region and bounds but carry no primitive or ring. The
        // owner is the group's Role and the part is each cell's Zone.
        return cells.Cells.Select(q => new BearingHousingClearanceCell(
            q.Axis, q.A0, q.A1, q.Region, q.Bounds, null, null,
            cells.Role, q.Zone)).ToList();
    }

    /// <summary>
    /// 包络件：轴承、各紧固件，以及尺寸有效时启用的轴。
    /// </summary>
    public static IReadOnlyList<BearingHousingEnvelopePart> EnvelopeParts(
        BearingHousingChain c, IReadOnlyList<BearingHousingHardwareItem> items, BearingHousingShaftReference shaft)
    {
        System.ArgumentNullException.ThrowIfNull(c);
        System.ArgumentNullException.ThrowIfNull(items);
        var parts = new List<BearingHousingEnvelopePart>();
        // The bearing always comes first, as a purchased in-product part boxed by a 2R square in
        // X/Z over Y 0..B.
        parts.Add(new BearingHousingEnvelopePart(BearingKey, BearingName, CadPartPurpose.Purchased,
            new HandStampBox3(c.AxisX - c.R, c.AxisX + c.R, 0, c.B,
                              c.AxisZ - c.R, c.AxisZ + c.R),
            true, null));
        foreach (var it in items)
            parts.Add(new BearingHousingEnvelopePart(it.Key, it.Name, CadPartPurpose.Purchased,
                BoxOf(it), it.InProduct, it.Group));
        // The shaft is added only when enabled and D, L and Y0 are all finite. Product picks both
        // the label text and whether the part is purchased or reference-only.
        if (shaft is { Use: true } sh
            && double.IsFinite(sh.D) && double.IsFinite(sh.L) && double.IsFinite(sh.Y0))
        {
            double rr = sh.D / 2;
            parts.Add(new BearingHousingEnvelopePart(ShaftKey,
                BearingHousingGeometryText.T("bhw.shaft", sh.Product ? BearingHousingGeometryText.T("bhw.shaft.product") : BearingHousingGeometryText.T("bhw.shaft.env")),
                sh.Product ? CadPartPurpose.Purchased : CadPartPurpose.Reference,
                new HandStampBox3(c.AxisX - rr, c.AxisX + rr, sh.Y0, sh.Y0 + sh.L,
                                  c.AxisZ - rr, c.AxisZ + rr),
                sh.Product, null));
        }
        return parts;
    }

    /// <summary>六边形顶点（af 为对边距）。</summary>
    public static IReadOnlyList<CookieCutterPoint> HexagonRing(double cx, double cy, double af, double rotation)
    {
        // The circumradius is af/√3; for example af = 10 gives r ≈ 5.77.
        double r = af / System.Math.Sqrt(3);    // 外接圆半径
        var pts = new CookieCutterPoint[6];
        for (int i = 0; i < 6; i++)
        {
            // The first vertex sits at rotation + 30°, so at rotation 0 there are vertices at top
            // and bottom and the flats face ±U at distance af/2.
            double a = rotation + System.Math.PI / 6 + i * System.Math.PI / 3;
            pts[i] = new CookieCutterPoint(cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a));
        }
        return pts;
    }

    private static BearingHousingHardwareItem Screw(BearingHousingChain c, string key, string group,
        BearingHousingCellAxis axis, double u, double v, double h0, double length,
        string name, bool inProduct, string member)
    {
        var hs = c.Hardware;
        // The head rises ScrewHeadH above the seat h0, the shank runs length below it, and the tip
        // is the shank bottom. For example, h0 = 20, length 30 and ScrewHeadH 5 give head 20..25,
        // shank −10..20 and tip −10. The tool span stacks ToolL above the head top.
        var head = new BearingHousingSpan(h0, h0 + hs.ScrewHeadH);
        var shank = new BearingHousingSpan(h0 - length, h0);
        var tool = hs.ToolKnown
            ? (BearingHousingSpan?)new BearingHousingSpan(head.Hi, head.Hi + hs.ToolL)
            : null;
        return new BearingHousingHardwareItem
        {
            Key = key, Group = group, Kind = BearingHousingHardwareKind.Screw, Axis = axis,
            U = u, V = v, Name = name, InProduct = inProduct, Member = member,
            Length = length, HeadSeat = h0, Sign = -1,
            Head = head, Shank = shank, Tool = tool, Tip = shank.Lo,
            ShankRadius = hs.ScrewD / 2, HeadRadius = hs.ScrewHeadD / 2,
            ToolRadius = hs.ToolKnown ? hs.ToolD / 2 : double.NaN,
        };
    }

    /// <summary>
    /// A negative side puts the nut span below the face (f0 − NutH..f0); any other side puts it
    /// above. Nuts are always in the product and belong to no member.
    /// </summary>
    private static BearingHousingHardwareItem Nut(BearingHousingHardwareSizes hs, string key, string group,
        BearingHousingCellAxis axis, double u, double v, double f0, int side, string name)
        => new()
        {
            Key = key, Group = group, Kind = BearingHousingHardwareKind.Nut, Axis = axis,
            U = u, V = v, Name = name, InProduct = true, Member = null,
            NutFace = f0, NutSide = side,
            NutRange = side < 0
                ? new BearingHousingSpan(f0 - hs.NutH, f0)
                : new BearingHousingSpan(f0, f0 + hs.NutH),
            NutAcrossFlats = hs.NutAf, NutRotation = 0,
        };

    private static BearingHousingClearanceCell DiskCell(BearingHousingCellAxis axis, BearingHousingSpan range,
        double u, double v, double r, string owner, string part)
    {
        // The segment count is derived from the radius, and the same count is stored in the
        // primitive so the polygon and its primitive description agree.
        int n = BearingHousingCurves.Segments(r, 0.01);
        var ring = BearingHousingCurves.CircleRing(u, v, r, n);
        var region = CookieCutterPlanar.Region(new[] { ring }, Clipper2Lib.FillRule.NonZero);
        var prim = new BearingHousingPrimitive(BearingHousingPrimitiveKind.Disk, u, v, r, 0, 0, 0, n);
        return new BearingHousingClearanceCell(axis, range.Lo, range.Hi, region,
            CookieCutterBounds.Of(ring), prim, ring, owner, part);
    }
}

/// <summary>
/// 轴承座模板的求值输入：参数值、原始文本与求值选项。
/// </summary>
public sealed record BearingHousingInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null)
{
    /// <summary>求值所用的几何规则版本；为 null 时取当前版本。</summary>
    public int? Rule { get; init; }
    /// <summary>配合公差的偏差方案。</summary>
    public BearingHousingFitProfile FitProfile { get; init; }
    /// <summary>偏差数据服务的状态；缺省为未连接。</summary>
    public BearingHousingFitServiceStatus FitService { get; init; } = BearingHousingFitServiceStatus.NotConnected;
    /// <summary>输出装置。</summary>
    public BearingHousingOutputDevice Device { get; init; }
    /// <summary>正式签名表（可选）。</summary>
    public IReadOnlyDictionary<string, string>? OfficialSignatures { get; init; }
    /// <summary>是否记录结果；缺省为记录。</summary>
    public bool Store { get; init; } = true;
    /// <summary>无路径标记；缺省为 false。</summary>
    public bool NoPath { get; init; }
    /// <summary>求值钩子；为 null 时不挂钩子，仅供测试使用。</summary>
    internal BearingHousingEvaluationHooks? Hooks { get; init; }
    /// <summary>实际生效的规则版本。</summary>
    public int EffectiveRule => Rule ?? BearingHousingGeometryRules.Current;
    /// <summary>挂有测试钩子时为 true。</summary>
    public bool HasTestHooks => Hooks is not null;

    /// <summary>
    /// Throws on null values; raw text stays optional, and every init-only option keeps its
    /// declared default.
    /// </summary>
    public static BearingHousingInputs Of(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        System.ArgumentNullException.ThrowIfNull(values);
        return new BearingHousingInputs(values, raw);
    }
}

/// <summary>求值钩子：仅供测试在求值各环节注入替换或故障。</summary>
internal sealed record BearingHousingEvaluationHooks
{
    /// <summary>按 (部件键, 段, 网格) 替换网格。</summary>
    public Func<string, int, CadMeshData, CadMeshData>? Mesh { get; init; }
    /// <summary>视为缺席的部件键。</summary>
    public IReadOnlySet<string>? DropMembers { get; init; }
    /// <summary>注入的故障标记。</summary>
    public string? Throw { get; init; }
    /// <summary>按键给出的覆盖度（0..1）。</summary>
    public IReadOnlyDictionary<string, double>? Coverage { get; init; }
    /// <summary>本组钩子的说明。</summary>
    public string Note { get; init; } = "";
}
