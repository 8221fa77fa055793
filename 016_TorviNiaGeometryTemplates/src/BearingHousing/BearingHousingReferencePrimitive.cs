/*
 * Collects the reference-only primitives for a bearing housing, which are not printed. These are
 * the bearing tube, the screw heads and shanks or nut prisms, the tool-approach envelopes, an
 * optional shaft, and an optional mount box. Each primitive carries its axis, its position (U, V),
 * its axial span A0..A1 and a precomputed bounding box. Items are emitted in that order, and every
 * tool envelope follows all of the hardware.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using static TorviNia.Geometry.Templates.BearingHousing.BearingHousingGeometryText;
using static TorviNia.Geometry.Templates.BearingHousing.BearingHousingHardwareLayout;
using static TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks;

namespace TorviNia.Geometry.Templates.BearingHousing;

// 参考导出基元（不参与打印）：Tube／Cylinder 沿轴向 A0..A1，六棱柱对边距 = AcrossFlats，安装盒体含定位裕量 6mm。
public sealed record BearingHousingReferencePrimitive(
    string Key,
    string Part,
    BearingHousingReferenceShape Shape,
    CadPartPurpose Role,
    string Label,
    BearingHousingCellAxis Axis,
    double U,
    double V,
    double A0,
    double A1,
    double Radius,
    double InnerRadius,
    double AcrossFlats,
    double Rotation,
    HandStampBox3 Bounds,
    string? State);

public static class BearingHousingReferences
{
    public const string BearingLabel =
        "轴承（另备件 Purchased · 不打印、不进 STL／3MF；计入成品尺寸）";

    public const string ShaftLabel = "轴段参考（不打印）";

    public const string ToolLabel = "工具接近包络 DEMO-T（参考）";

    public const double MountMargin = 6d;

    public const double MountThickness = 4d;

    public static IReadOnlyList<BearingHousingReferencePrimitive> Of(
        BearingHousingChain c,
        IReadOnlyList<BearingHousingHardwareItem> items,
        BearingHousingShaftReference? shaft,
        HandStampBox3? productBox,
        IReadOnlyList<BearingHousingToolResult>? tools)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(items);

        // The bearing is a tube along Y from 0 to B around (AxisX, AxisZ), with outer radius R and
        // inner radius InnerR. Its box is 2R wide in X and in Z.
        var list = new List<BearingHousingReferencePrimitive>
        {
            new("brg", "brg", BearingHousingReferenceShape.Tube, CadPartPurpose.Reference, BearingLabel,
                BearingHousingCellAxis.Y, c.AxisX, c.AxisZ, 0d, c.B, c.R, c.InnerR, 0d, 0d,
                new HandStampBox3(c.AxisX - c.R, c.AxisX + c.R, 0d, c.B, c.AxisZ - c.R, c.AxisZ + c.R), null),
        };

        foreach (var h in items)
        {
            var label = T("bhr.hw", h.Name, h.InProduct ? T("bhr.hw.in") : T("bhr.hw.out"));
            if (h.IsScrew)
            {
                // A screw is expected to carry Head and Shank spans, and each becomes its own
                // cylinder under the same key.
                list.Add(Cylinder(h.Key, "head", CadPartPurpose.Reference, label, h.Axis, h.U, h.V, h.Head!.Value, h.HeadRadius));
                list.Add(Cylinder(h.Key, "shank", CadPartPurpose.Reference, label, h.Axis, h.U, h.V, h.Shank!.Value, h.ShankRadius));
            }
            else
            {
                var r = h.NutRange!.Value;
                // The radius passed here is AcrossFlats/√3, which is the hexagon's corner radius.
                // For example, 10 across flats gives about 5.774.
                list.Add(new BearingHousingReferencePrimitive(h.Key, "nut", BearingHousingReferenceShape.HexPrism,
                    CadPartPurpose.Reference, label, h.Axis, h.U, h.V, r.Lo, r.Hi, h.NutAcrossFlats / Math.Sqrt(3d),
                    0d, h.NutAcrossFlats, h.NutRotation, BoxOf(h), null));
            }
        }

        foreach (var h in items)
        {
            // Tool envelopes are added only for screws that have a tool span and a finite tool
            // radius.
            if (!h.IsScrew || h.Tool is not { } tp || !double.IsFinite(h.ToolRadius)) continue;
            // The state comes from the first tool result with the same key. It is null when tools
            // is null or no result matches.
            var st = tools is null
                ? null
                : System.Linq.Enumerable.FirstOrDefault(tools, v => v.Key == h.Key)?.StateKey;
            list.Add(Cylinder(h.Key, "tool", CadPartPurpose.Reference, ToolLabel + " · " + h.Name,
                h.Axis, h.U, h.V, tp, h.ToolRadius, st));
        }

        // The shaft is drawn only when enabled and when D, L and Y0 are all finite. It runs along
        // Y from Y0 to Y0+L with radius D/2.
        if (shaft is { Use: true } sh && double.IsFinite(sh.D) && double.IsFinite(sh.L) && double.IsFinite(sh.Y0))
            list.Add(Cylinder("shaft", "shaft", CadPartPurpose.Reference, ShaftLabel,
                BearingHousingCellAxis.Y, c.AxisX, c.AxisZ, new BearingHousingSpan(sh.Y0, sh.Y0 + sh.L), sh.D / 2d));

        if (productBox is { } b)
        {
            // For S02, the mount is a 4 mm plate just below c.Y0 in Y. Any other structure gets a
            // 4 mm base under z=0. In both cases the two other directions are widened by
            // MountMargin on each side, so product X 0..50 becomes −6..56.
            var bottom = c.Structure switch
            {
                BearingHousingStructure.S02 => new HandStampBox3(
                    b.X0 - MountMargin, b.X1 + MountMargin, c.Y0 - 4d, c.Y0, b.Z0 - MountMargin, b.Z1 + MountMargin),
                _ => new HandStampBox3(
                    b.X0 - MountMargin, b.X1 + MountMargin, b.Y0 - MountMargin, b.Y1 + MountMargin, -4d, 0d),
            };
            var label = c.Structure == BearingHousingStructure.S02
                ? T("bhr.plate", Fmt(c.Y0, 2))
                : T("bhr.base");
            // The mount box always reports axis Z with A0..A1 taken from its Z extent, even for
            // the S02 plate.
            list.Add(new BearingHousingReferencePrimitive("mount", "mount", BearingHousingReferenceShape.Box,
                CadPartPurpose.Reference, label, BearingHousingCellAxis.Z, 0d, 0d, bottom.Z0, bottom.Z1, 0d, 0d, 0d, 0d, bottom, null));
        }

        return list;
    }

    /// <summary>
    /// When the axis is Y, u and v map to X and Z and the span fills Y. For any other axis, u and v
    /// fill the first two coordinates and the span fills Z.
    /// </summary>
    private static BearingHousingReferencePrimitive Cylinder(
        string key,
        string part,
        CadPartPurpose role,
        string label,
        BearingHousingCellAxis axis,
        double u,
        double v,
        BearingHousingSpan range,
        double r,
        string? state = null) =>
        new(key, part, BearingHousingReferenceShape.Cylinder, role, label, axis, u, v, range.Lo, range.Hi, r, 0d, 0d, 0d,
            axis == BearingHousingCellAxis.Y
                ? new HandStampBox3(u - r, u + r, range.Lo, range.Hi, v - r, v + r)
                : new HandStampBox3(u - r, u + r, v - r, v + r, range.Lo, range.Hi), state);
}
