/*
 * An immutable bundle of edge-filter settings, with HasWork letting callers skip the pass
 * entirely.
 */
using System.Buffers;
using System.Collections.Generic;
using Telrabex.SharpEngine.Common;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Value bundle consumed by the software edge-filter pass.
/// </summary>
internal readonly record struct SoftwareEdgePassSettings(
    bool FeatureEdges,
    IReadOnlyCollection<int> SelectedObjectIds,
    double OuterHalfWidth,
    double InnerHalfWidth,
    uint OuterColor,
    uint InnerColor,
    double PixelsPerUnit,
    bool ThickCreases,
    bool SoftenSilhouettes)
{
    /// <summary>
    /// Widths, colors, scale and ThickCreases alone never make this true.
    /// </summary>
    internal bool HasWork => FeatureEdges || SoftenSilhouettes || SelectedObjectIds.Count > 0;
}
