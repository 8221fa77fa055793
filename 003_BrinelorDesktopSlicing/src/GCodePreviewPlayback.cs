/*
 * Turns slider values from the G-code preview UI into whole layer indices and per-layer visible
 * segment counts, and moves an autoplay cursor forward through the document's layers.
 * SelectVisibleLayerRanges and Advance both resolve the layer through ClampLayerIndex, which
 * relies on NormalizeLayerIndex, and the segment count through ClampVisibleSegmentCount, so NaN,
 * infinite, negative or too-large slider values always end up as a valid layer and count. The
 * methods keep no state between calls.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 3D G-code preview 自动回放图层范围。
/// </summary>
/// <param name="Layer">目标图层。</param>
/// <param name="VisibleSegmentCount">图层内可见线段数量。</param>
/// <param name="IsCurrentLayer">是否为当前自动回放图层。</param>
public sealed record GCodePreviewLayerPlaybackRange(GCodePreviewLayer Layer,
    int VisibleSegmentCount, bool IsCurrentLayer);

/// <summary>
/// 3D G-code preview 自动回放游标。
/// </summary>
/// <param name="LayerIndex">当前回放图层索引。</param>
/// <param name="VisibleSegmentCount">当前图层可见线段数量。</param>
/// <param name="IsCompleted">是否已播放到文档末尾。</param>
public sealed record GCodePreviewPlaybackCursor(int LayerIndex,
    int VisibleSegmentCount, bool IsCompleted);

/// <summary>
/// 3D G-code preview UI 自动回放边界计算。
/// </summary>
public static class GCodePreviewPlayback
{
    /// <summary>
    /// 将请求的回放线段数量约束到单个图层范围内。
    /// </summary>
    /// <param name="layer">目标图层；为空时返回 0。</param>
    /// <param name="requestedValue">UI 滑块发来的线段数量。</param>
    public static int ClampVisibleSegmentCount(GCodePreviewLayer layer, double requestedValue)
    {
        int segmentCount = layer?.Segments.Count ?? 0;
        // A null or empty layer, a NaN request and any request of zero or less all return 0, so a
        // null layer is never indexed.
        if (segmentCount == 0 || double.IsNaN(requestedValue) || requestedValue <= 0)
            return 0;
        // The infinity and upper-bound checks run before the cast, so very large doubles never
        // reach the int conversion; for example, 250.7 on a 200-segment layer returns 200.
        if (double.IsPositiveInfinity(requestedValue) || requestedValue >= segmentCount)
            return segmentCount;

        // Values that reach this point lie strictly between 0 and segmentCount; halves round away
        // from zero, so 2.5 becomes 3 and 0.4 becomes 0.
        return Math.Clamp(
            (int)Math.Round(requestedValue, MidpointRounding.AwayFromZero),
            0, segmentCount);
    }

    /// <summary>
    /// 计算当前图层及被快速拖动跳过的底层图层应该可见的范围。
    /// </summary>
    /// <param name="document">G-code 预览文档。</param>
    /// <param name="selectedLayerIndex">滑块选择的当前图层索引（包含小数）。</param>
    /// <param name="requestedCurrentSegmentCount">滑块选择的当前图层可见线段数量。</param>
    /// <param name="minimumVisibleLayerIndex">需要保留显示的最低图层。</param>
    public static IReadOnlyList<GCodePreviewLayerPlaybackRange> SelectVisibleLayerRanges(
        GCodePreviewDocument document, double selectedLayerIndex,
        double requestedCurrentSegmentCount, double minimumVisibleLayerIndex = 0)
    {
        if (document == null || document.Layers.Count == 0)
            return Array.Empty<GCodePreviewLayerPlaybackRange>();

        int currentLayerIndex = ClampLayerIndex(document, selectedLayerIndex);
        // Min keeps the lower bound at or below the current layer, so a minimum of 9 with current
        // layer 5 shows only layer 5 and the array always has at least one entry.
        int firstVisibleLayerIndex = Math.Min(currentLayerIndex, ClampLayerIndex(document, minimumVisibleLayerIndex));
        // Entries are ordered from the lowest layer upward; for example, first 2 and current 5
        // give four entries.
        var ranges = new GCodePreviewLayerPlaybackRange[currentLayerIndex - firstVisibleLayerIndex + 1];
        for (int index = firstVisibleLayerIndex; index <= currentLayerIndex; index++)
        {
            GCodePreviewLayer layer = document.Layers[index];
            bool isCurrentLayer = index == currentLayerIndex;
            // 当前图层以下的图层都显示整层。
            int visibleSegmentCount = isCurrentLayer
                ? ClampVisibleSegmentCount(layer, requestedCurrentSegmentCount)
                : layer.Segments.Count;
            ranges[index - firstVisibleLayerIndex] = new GCodePreviewLayerPlaybackRange(
                layer, visibleSegmentCount, isCurrentLayer);
        }

        return ranges;
    }

    /// <summary>
    /// 将回放游标从当前位置向前推进指定线段数量，必要时跨越到后续图层。
    /// </summary>
    /// <param name="document">G-code 预览文档。</param>
    /// <param name="selectedLayerIndex">当前游标图层索引（包含小数）。</param>
    /// <param name="requestedCurrentSegmentCount">当前图层已播放线段数量。</param>
    /// <param name="segmentStep">每次自动回放步进的线段数量，必须大于零。</param>
    public static GCodePreviewPlaybackCursor Advance(
        GCodePreviewDocument document, double selectedLayerIndex,
        double requestedCurrentSegmentCount, int segmentStep)
    {
        if (segmentStep <= 0)
            throw new ArgumentOutOfRangeException(nameof(segmentStep),
                segmentStep, "自动回放推进量必须大于零。");
        // An empty document yields a cursor already marked completed at layer 0.
        if (document == null || document.Layers.Count == 0)
            return new GCodePreviewPlaybackCursor(0, 0, true);

        int layerIndex = ClampLayerIndex(document, selectedLayerIndex);
        // The starting count is clamped to the current layer, so a slider count larger than the
        // layer is capped before stepping.
        int visibleSegmentCount = ClampVisibleSegmentCount(
            document.Layers[layerIndex], requestedCurrentSegmentCount);
        int remainingSteps = segmentStep;
        while (true)
        {
            GCodePreviewLayer layer = document.Layers[layerIndex];
            int remainingSegments = layer.Segments.Count - visibleSegmentCount;
            // Example: a 10-segment layer with 7 visible and a step of 5 has 3 remaining, so the
            // steps drop to 2 and the cursor moves on at count 0; a next layer of two or more
            // segments then returns count 2.
            if (remainingSteps <= remainingSegments)
            {
                visibleSegmentCount += remainingSteps;
                // The cursor is completed only when this is the last layer and it is now fully
                // drawn.
                bool completed = layerIndex == document.Layers.Count - 1 &&
                    visibleSegmentCount >= layer.Segments.Count;
                return new GCodePreviewPlaybackCursor(
                    layerIndex, visibleSegmentCount, completed);
            }

            remainingSteps -= remainingSegments;
            // On the last layer, leftover steps are dropped and the cursor stops at the full layer
            // with completion set.
            if (layerIndex >= document.Layers.Count - 1)
                return new GCodePreviewPlaybackCursor(
                    layerIndex, layer.Segments.Count, true);

            layerIndex++;
            // Empty layers have 0 remaining segments, so a positive step always passes through
            // them; layerIndex grows on each pass, which ends the loop.
            visibleSegmentCount = 0;
        }
    }

    private static int ClampLayerIndex(GCodePreviewDocument document, double selectedLayerIndex)
    {
        // 滑块存储连续浮点值；轨迹数据仍按自然整数图层执行几何逻辑。
        return NormalizeLayerIndex(selectedLayerIndex, document.Layers.Count - 1);
    }

    /// <summary>
    /// 将滑块数字值约束为可索引的图层下标。
    /// </summary>
    /// <param name="selectedLayerIndex">滑块当前数字值。</param>
    /// <param name="maximumLayerIndex">最大可选图层数。</param>
    public static int NormalizeLayerIndex(double selectedLayerIndex, int maximumLayerIndex)
    {
        // A negative maximum, such as the -1 from a document with no layers, is treated as 0.
        maximumLayerIndex = Math.Max(0, maximumLayerIndex);
        if (double.IsNaN(selectedLayerIndex) || double.IsNegativeInfinity(selectedLayerIndex) || selectedLayerIndex <= 0)
            return 0;
        // As in the segment clamp, the bounds are checked before the cast to int.
        if (double.IsPositiveInfinity(selectedLayerIndex) || selectedLayerIndex >= maximumLayerIndex)
            return maximumLayerIndex;

        return Math.Clamp((int)Math.Round(selectedLayerIndex, MidpointRounding.AwayFromZero),
            0, maximumLayerIndex);
    }
}
