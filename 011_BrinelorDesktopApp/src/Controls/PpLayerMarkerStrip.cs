/*
 * Paints one horizontal tick per entry in Layers onto an overlay that maps each layer index to a
 * height on a vertically inset track. The four styled properties are registered to trigger a
 * redraw, and Render reads them again on every pass.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Draws discrete-layer position ticks along the preview vertical slider's
/// track. Each tick is a horizontal line across the full width, placed at
/// <c>TrackInset + usableHeight * (1 - layer/Maximum)</c>, so layer 0 sits at
/// the bottom of the track and <c>Maximum</c> at the top. Not hit-test visible.
/// </summary>
public sealed class PpLayerMarkerStrip : Control
{
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PpLayerMarkerStrip, double>(nameof(Maximum));

    public static readonly StyledProperty<IReadOnlyList<int>?> LayersProperty =
        AvaloniaProperty.Register<PpLayerMarkerStrip, IReadOnlyList<int>?>(nameof(Layers));

    public static readonly StyledProperty<IBrush?> MarkerBrushProperty =
        AvaloniaProperty.Register<PpLayerMarkerStrip, IBrush?>(nameof(MarkerBrush));

    public static readonly StyledProperty<double> TrackInsetProperty =
        AvaloniaProperty.Register<PpLayerMarkerStrip, double>(nameof(TrackInset), defaultValue: 8.0);

    static PpLayerMarkerStrip()
    {
        // Any change to these four properties invalidates the visual, so the ticks are recomputed
        // without a manual InvalidateVisual call.
        AffectsRender<PpLayerMarkerStrip>(
            MaximumProperty,
            LayersProperty,
            MarkerBrushProperty,
            TrackInsetProperty);
        // With hit testing off by default, pointer input reaches whatever lies beneath the strip.
        IsHitTestVisibleProperty.OverrideDefaultValue<PpLayerMarkerStrip>(false);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public IReadOnlyList<int>? Layers
    {
        get => GetValue(LayersProperty);
        set => SetValue(LayersProperty, value);
    }

    public IBrush? MarkerBrush
    {
        get => GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    public double TrackInset
    {
        get => GetValue(TrackInsetProperty);
        set => SetValue(TrackInsetProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var layers = Layers;
        // Nothing is drawn without layers or a brush. Requiring Maximum above zero keeps the later
        // division by maximum from dividing by zero or flipping sign.
        if (layers is null || layers.Count == 0 || MarkerBrush is null || Maximum <= 0)
            return;

        var maximum = Maximum;
        var inset = TrackInset;
        // A control shorter than twice the inset gets zero usable height, so every tick collapses
        // onto y = inset.
        var usableHeight = Math.Max(0, Bounds.Height - 2 * inset);
        var pen = new Pen(MarkerBrush, 2);
        foreach (var layer in layers)
        {
            // Example: Maximum 100, height 216 and inset 8 give a usable height of 200. Layer 25
            // yields ratio 0.25 and y = 8 + 200 * 0.75 = 158. Layers outside 0..Maximum are
            // clamped to the track ends.
            var ratio = Math.Clamp(layer / maximum, 0.0, 1.0);
            var y = inset + usableHeight * (1.0 - ratio);
            context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
        }
    }
}
