/*
 * Maps layer numbers to colors in sections: the constructor checks and copies the start layers and
 * colors, and ColorFor returns the color of the last section starting at or below a layer.
 */
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// 按层号做区间插值的颜色表：StartLayers 必须从 0 开始严格升序，与 Colors 一一对应。
/// </summary>
public sealed class GCodePreviewLayerColors
{
    public GCodePreviewLayerColors(IReadOnlyList<int> startLayers, IReadOnlyList<Color> colors)
    {
        ArgumentNullException.ThrowIfNull(startLayers);
        ArgumentNullException.ThrowIfNull(colors);

        // Rejects empty lists, unequal counts, a first start other than 0, or any start not above
        // the one before it (so {0, 5, 5} fails).
        if (startLayers.Count == 0 ||
            startLayers.Count != colors.Count ||
            startLayers[0] != 0 ||
            startLayers.Zip(startLayers.Skip(1)).Any(pair => pair.Item2 <= pair.Item1))
        {
            throw new ArgumentException(
                "按层段颜色的起始层必须从 0 开始严格升序，且与颜色一一对应。",
                nameof(startLayers));
        }

        // ToArray copies both lists, so later changes by the caller don't alter lookups.
        StartLayers = startLayers.ToArray();
        Colors = colors.ToArray();
    }

    public IReadOnlyList<int> StartLayers { get; }

    public IReadOnlyList<Color> Colors { get; }

    /// <summary>取首个起始层号 ≤ layerIndex 的那一段颜色（StartLayers[0] 恒为 0，永远能命中）。</summary>
    public Color ColorFor(int layerIndex)
    {
        var section = 0;
        // With starts {0, 10, 20}, layer 15 stops at i = 2 and gives section 1. A negative layer
        // keeps section 0.
        for (var i = 1; i < StartLayers.Count && StartLayers[i] <= layerIndex; i++)
        {
            section = i;
        }

        return Colors[section];
    }
}
