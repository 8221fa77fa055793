/*
 * Records that describe a product's parts and overall box for a bearing housing. The product
 * envelope keeps every part with its 3D box and an overall box, filters the parts marked
 * InProduct, and finds which of those touch the overall box's ends along one axis. Sizes come from
 * BearingHousingEnvelope.SizeOf for both product and member envelopes.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 产品外包: 全部装配段及整体包围盒。
/// </summary>
public sealed record BearingHousingProductEnvelope(IReadOnlyList<BearingHousingProductPart> Parts, HandStampBox3 Box)
{
    /// <summary>
    /// 包围盒尺寸。
    /// </summary>
    public IReadOnlyList<double> Size => BearingHousingEnvelope.SizeOf(Box);

    /// <summary>
    /// 产品范围内 (InProduct) 的装配段。
    /// </summary>
    public IReadOnlyList<BearingHousingProductPart> Included
    {
        get
        {
            // Each read builds a new filtered list, so Bounding refilters Parts on every call.
            return [.. Parts.Where(static p => p.InProduct)];
        }
    }

    /// <summary>
    /// 在第 axis 轴上, 端点与整体包围盒端点重合的产品范围段。
    /// </summary>
    public IReadOnlyList<BearingHousingProductPart> Bounding(int axis)
    {
        var (lo, hi) = BearingHousingEnvelope.Range(Box, axis);
        return
        [
            .. Included.Where(p =>
            {
                var (l, h) = BearingHousingEnvelope.Range(p.Box, axis);
                // A part qualifies if either end matches within ZeroRadius (1e-9); with overall
                // range 0..120, a part spanning 0..40 qualifies through its low end alone.
                return Math.Abs(l - lo) < BearingHousingCurves.ZeroRadius || Math.Abs(h - hi) < BearingHousingCurves.ZeroRadius;
            }),
        ];
    }
}

/// <summary>
/// 产品装配中的单个段。
/// </summary>
public sealed record BearingHousingProductPart(string Key, string Name, CadPartPurpose Purpose, HandStampBox3 Box, bool InProduct, bool Measured);

/// <summary>
/// 单个构件的包围盒及其姿态包围盒。
/// </summary>
public sealed record BearingHousingMemberEnvelope(string Role, string Name, HandStampBox3 Box, string PoseId, string PoseName, HandStampBox3 PoseBox)
{
    /// <summary>
    /// 零件包围盒尺寸。
    /// </summary>
    public IReadOnlyList<double> Size => BearingHousingEnvelope.SizeOf(Box);

    /// <summary>
    /// 姿态包围盒尺寸。
    /// </summary>
    public IReadOnlyList<double> PoseSize => BearingHousingEnvelope.SizeOf(PoseBox);
}
