/*
 * Stores the dimensions of one metric fastener size as an immutable record, and maps a fit name to
 * its clearance hole diameter.
 */
using System;

namespace TorviNia.Geometry.Templates.Fasteners;

public sealed record MetricFastenerStandard(
    string Id,
    double NominalDiameter,
    double CloseHole,
    double NormalHole,
    double LooseHole,
    double NutAcrossFlats,
    double NutHeight,
    double HeadDiameter)
{
    /// <summary>
    /// The match is exact and case-sensitive. Any other string, including null, reaches the discard
    /// arm and throws.
    /// </summary>
    public double GetClearanceHole(string fit) =>
        fit switch
        {
            "close" => CloseHole,
            "normal" => NormalHole,
            "loose" => LooseHole,
            _ => throw new ArgumentOutOfRangeException(nameof(fit), "未知孔配合预设。")
        };
}
