/*
 * Lays out the fasteners for each X side of a split collar and derives their bounds and display
 * outlines. A group places a screw head and shank on the +Y side at or above Y = −UnderHeadLength
 * + Q, and a hex nut below Y = −Q, all centred at X = side·Xb and Z = W/2. Each group then yields
 * a screw item and a nut item, whose axis-aligned boxes feed the envelope list alongside an
 * optional shaft box. The ring helpers produce X–Z outlines for drawing.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>分体夹环的紧固件（螺钉、螺母）布局、包络盒与显示环。</summary>
public static class SplitCollarHardwareLayout
{
    /// <summary>头/柄/座环面的段数（仅画面细分；不是规格）。</summary>
    public const int HeadDisplaySegments = 40;
    public const int ShankDisplaySegments = 24;
    public const int NutHoleDisplaySegments = 24;

    /// <summary>X 侧 side（±1）的一组紧固件：螺钉头、螺杆与六棱螺母。</summary>
    public static SplitCollarFastenerGroup Group(SplitCollarChain c, int side)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Only ±1 is accepted because side mirrors the groove: with Xb = 20, side −1 gives X = −20
        // and side +1 gives X = +20.
        if (side != -1 && side != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(side), "紧固组的 X 侧只能是 +1 或 −1。");
        }

        var groove = side * c.Xb;
        var zCenter = c.W / 2.0;
        var q = c.Q;
        // The head rises from Y = Q. For example, Q = 10 and HeadHeight = 4 give Y from 10 to 14.
        var head = new SplitCollarCylinderY(groove, zCenter, c.HeadDiameter / 2.0, q, q + c.HeadHeight);
        // The shank ends under the head at Q. With UnderHeadLength = 25 and Q = 10, it spans Y
        // from −15 to 10.
        var shank = new SplitCollarCylinderY(
            groove, zCenter, c.ShankDiameter / 2.0, q - c.UnderHeadLength, q);
        // 螺母六棱：位于 −Q−厚度 ≤ Y ≤ −Q，外接圆半径与对边宽取自参数，内孔半径同螺杆。
        var nut = new SplitCollarNutPrism(
            groove, zCenter, c.NutCircumRadius, c.NutAcrossFlats,
            -q - c.NutThickness, -q, c.ShankDiameter / 2.0);
        return new SplitCollarFastenerGroup(side, groove, zCenter, head, shank, nut);
    }

    public static IReadOnlyList<SplitCollarFastenerGroup> Groups(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Builds one group per entry of Sides, in order. A repeated side yields a repeated group,
        // and any value other than ±1 throws.
        return [.. c.Sides.Select(s => Group(c, s))];
    }

    /// <summary>每组紧固件的螺钉与螺母两项（另备件）。</summary>
    public static IReadOnlyList<SplitCollarHardwareItem> Items(SplitCollarChain c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // The capacity fits two sides with two items each. The list grows if more sides are
        // present.
        var list = new List<SplitCollarHardwareItem>(4);
        foreach (var g in Groups(c))
        {
            // Each group adds its screw before its nut, so the output alternates screw and nut in
            // side order.
            list.Add(new SplitCollarHardwareItem(
                g.ScrewRole, SplitCollarHardwareKind.Screw, g.Side, PartName(g.ScrewRole), g));
            list.Add(new SplitCollarHardwareItem(
                g.NutRole, SplitCollarHardwareKind.Nut, g.Side, PartName(g.NutRole), g));
        }
        return list;
    }

    public static HandStampBox3 GroupBox(SplitCollarFastenerGroup g)
    {
        ArgumentNullException.ThrowIfNull(g);
        var h = g.Head; var s = g.Shank; var n = g.Nut;
        // Takes the union of head, shank and nut. The nut reaches CircumRadius along X and half
        // the across-flats along Z, matching a hexagon with a vertex on the X axis, as HexagonRing
        // draws it.
        return new HandStampBox3(
            Math.Min(Math.Min(h.X - h.Radius, s.X - s.Radius), n.X - n.CircumRadius),
            Math.Max(Math.Max(h.X + h.Radius, s.X + s.Radius), n.X + n.CircumRadius),
            Math.Min(Math.Min(h.Y0, s.Y0), n.Y0),
            Math.Max(Math.Max(h.Y1, s.Y1), n.Y1),
            Math.Min(Math.Min(h.Z - h.Radius, s.Z - s.Radius), n.Z - n.AcrossFlats / 2.0),
            Math.Max(Math.Max(h.Z + h.Radius, s.Z + s.Radius), n.Z + n.AcrossFlats / 2.0));
    }

    public static HandStampBox3 BoxOf(SplitCollarHardwareItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var g = item.Group;
        // The screw box runs from the shank bottom (Y0) to the head top (Y1). This relies on Group
        // placing the shank below the head.
        if (item.Kind == SplitCollarHardwareKind.Screw)
        {
            var h = g.Head; var s = g.Shank;
            return new HandStampBox3(
                Math.Min(h.X - h.Radius, s.X - s.Radius), Math.Max(h.X + h.Radius, s.X + s.Radius),
                s.Y0, h.Y1,
                Math.Min(h.Z - h.Radius, s.Z - s.Radius), Math.Max(h.Z + h.Radius, s.Z + s.Radius));
        }
        // Any kind other than Screw falls through to the nut box.
        var nut = g.Nut;
        return new HandStampBox3(
            nut.X - nut.CircumRadius, nut.X + nut.CircumRadius,
            nut.Y0, nut.Y1,
            nut.Z - nut.AcrossFlats / 2.0, nut.Z + nut.AcrossFlats / 2.0);
    }

    /// <summary>包络零件：紧固件（另备件）+ 有限轴（计入成品或作外部环境参考）；
    /// 对应校验未通过时不输出。</summary>
    public static IReadOnlyList<SplitCollarEnvelopePart> EnvelopeParts(
        SplitCollarChain c, bool fastenersValid, bool shaftValid)
    {
        ArgumentNullException.ThrowIfNull(c);
        var list = new List<SplitCollarEnvelopePart>();
        // A failed fastener check drops every screw and nut but leaves the shaft decision
        // untouched.
        if (fastenersValid)
        {
            foreach (var item in Items(c))
            {
                list.Add(new SplitCollarEnvelopePart(
                    item.Role, item.Name, CadPartPurpose.Printed, BoxOf(item), InProduct: true));
            }
        }
        var sh = c.Shaft;
        // The shaft is emitted when On or InProduct is set and the check passed. A NaN or infinite
        // radius or Z bound skips it silently.
        if ((sh.On || sh.InProduct) && shaftValid
            && double.IsFinite(sh.Radius) && double.IsFinite(sh.Z0) && double.IsFinite(sh.Z1))
        {
            var r = sh.Radius;
            // The shaft box is centred on the origin, ±r in X and Y, with Z running from Z0 to Z1.
            // InProduct alone picks the name and the Printed or Reference purpose.
            list.Add(new SplitCollarEnvelopePart(
                "shaft", sh.InProduct ? "有限轴（显式计入成品 · 另备件）" : "有限轴（外部环境参考）",
                sh.InProduct ? CadPartPurpose.Printed : CadPartPurpose.Reference,
                new HandStampBox3(-r, r, -r, r, sh.Z0, sh.Z1), InProduct: sh.InProduct));
        }
        return list;
    }

    /// <summary>正六边形的六个顶点（外接圆半径，自 0° 起每 60° 一个）。</summary>
    public static IReadOnlyList<CadVector2> HexagonRing(double x, double z, double circumRadius)
    {
        var ring = new CadVector2[6];
        for (var i = 0; i < 6; i++)
        {
            // Vertices sit at 0°, 60° … 300°, and the last vertex is not repeated to close the
            // ring.
            var t = i * Math.PI / 3.0;
            ring[i] = new CadVector2(x + circumRadius * Math.Cos(t), z + circumRadius * Math.Sin(t));
        }
        return ring;
    }

    /// <summary>圆的显示环（按给定段数均分，至少 3 段）。</summary>
    public static IReadOnlyList<CadVector2> CircleRing(double x, double z, double radius, int segments)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segments, 3);
        var ring = new CadVector2[segments];
        for (var i = 0; i < segments; i++)
        {
            // With segments = 4, the angles are 0, π/2, π and 3π/2, giving four points. The ring
            // is left open.
            var t = 2 * Math.PI * i / segments;
            ring[i] = new CadVector2(x + radius * Math.Cos(t), z + radius * Math.Sin(t));
        }
        return ring;
    }

    private static string PartName(string role) => SplitCollarTemplateDefinition.RoleName(role) + "（另备件）";
}
