/*
 * Splits preview layer ranges into history groups and decides when the current-layer style is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

/// <summary>Pure layer segmentation shared by slider rendering and tests.</summary>
internal static class PreviewLayerGeometryLayout
{
    /// <summary>
    /// The current layer is left out. Solid geometry gets one group per layer; otherwise layers
    /// fall into buckets of 16, so layer 37 goes to bucket 2.
    /// </summary>
    internal static IEnumerable<IGrouping<int, GCodePreviewLayerPlaybackRange>>
        GroupHistory(IEnumerable<GCodePreviewLayerPlaybackRange> ranges, bool solidGeometry)
        => ranges.Where(range => !range.IsCurrentLayer)
            .GroupBy(range => solidGeometry ? range.Layer.Index : range.Layer.Index / 16);


    internal static bool RequiresCurrentStyle(bool showExtrusionGeometry, bool showTravel, bool showRetractions)
        => !showExtrusionGeometry || showTravel || showRetractions;
}
