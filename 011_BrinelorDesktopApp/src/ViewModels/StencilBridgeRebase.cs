using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Keeps anchored stencil bridges on their anchors when the text layout changes: each bridge with an
/// anchor is re-placed from its anchor's frame in the old layout to its frame in the new one (019
/// StencilParameterResolver.PlaceBridge/BridgeMoved), and its anchor records the new frame.
/// </summary>
internal static class StencilBridgeRebase
{
    /// <summary>The values with the moved bridges written to br.items; the same instance when no bridge moved.</summary>
    public static Dictionary<string, TemplateParameterValue> Rebase(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        Dictionary<string, TemplateParameterValue> values,
        StencilFrameResolver frames)
    {
        if (StencilParameterResolver.Bridges(values) is not { Count: > 0 } bridges) return values;
        var moved = false;
        var next = new List<StencilBridge>(bridges.Count);
        foreach (var bridge in bridges)
        {
            if (bridge.Anchor is not { } anchor)
            {
                next.Add(bridge);
                continue;
            }
            var current = frames(values, anchor.Island);
            var placed = StencilParameterResolver.PlaceBridge(bridge, frames(before, anchor.Island), current);
            if (!StencilParameterResolver.BridgeMoved(placed, bridge))
            {
                next.Add(bridge);
                continue;
            }
            moved = true;
            next.Add(bridge.WithNumber("cx", placed.Cx).WithNumber("cy", placed.Cy).WithNumber("ang", placed.Angle)
                .WithNumber("len", placed.Length).WithNumber("w", placed.Width).WithAnchor(anchor with { Frame = current }));
        }
        return moved
            ? StencilParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue>(System.StringComparer.Ordinal)
                { ["br.items"] = new TemplateTextValue(StencilParameterResolver.FormatBridges(next)) })
            : values;
    }
}
