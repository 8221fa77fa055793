/*
 * Keeps CurrentLayer and MinimumVisibleLayer inside 0..floor(Maximum), with the lower bound never
 * above the current layer, and hides the control when there is no second layer. Coercion cleans
 * each layer value on its own, and Normalize, run from every change handler, then enforces the
 * ordering across properties. LayerAtPointer turns a context-request position on the templated
 * slider part into a layer index, using the same inset geometry as the marker strip.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpLayerRangeSlider : TemplatedControl
{
    /// <summary>
    /// This is the same value as PpLayerMarkerStrip's default TrackInset. LayerAtPointer passes it
    /// to LayerFromOffset, so the pointer mapping matches the drawn ticks while that default is
    /// kept.
    /// </summary>
    private const double TrackInset = 8d;

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PpLayerRangeSlider, double>(nameof(Maximum));

    /// <summary>
    /// Two-way by default, so thumb moves flow back to the bound source. Coercion only cleans the
    /// single value; ordering against the other properties is left to Normalize.
    /// </summary>
    public static readonly StyledProperty<double> CurrentLayerProperty =
        AvaloniaProperty.Register<PpLayerRangeSlider, double>(
            nameof(CurrentLayer),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay,
            coerce: static (_, value) => NormalizeLayer(value));

    public static readonly StyledProperty<double> MinimumVisibleLayerProperty =
        AvaloniaProperty.Register<PpLayerRangeSlider, double>(
            nameof(MinimumVisibleLayer),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay,
            coerce: static (_, value) => NormalizeLayer(value));

    public static readonly StyledProperty<string> RangeTextProperty =
        AvaloniaProperty.Register<PpLayerRangeSlider, string>(
            nameof(RangeText),
            string.Empty);

    public static readonly StyledProperty<IReadOnlyList<int>?> MarkerLayersProperty =
        AvaloniaProperty.Register<PpLayerRangeSlider, IReadOnlyList<int>?>(
            nameof(MarkerLayers));

    static PpLayerRangeSlider()
    {
        MaximumProperty.Changed.AddClassHandler<PpLayerRangeSlider>(static (slider, _) => slider.Normalize());
        CurrentLayerProperty.Changed.AddClassHandler<PpLayerRangeSlider>(static (slider, _) => slider.Normalize());
        MinimumVisibleLayerProperty.Changed.AddClassHandler<PpLayerRangeSlider>(static (slider, _) => slider.Normalize());
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ControlAutomationPeer(this);

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double CurrentLayer
    {
        get => GetValue(CurrentLayerProperty);
        set => SetValue(CurrentLayerProperty, value);
    }

    public double MinimumVisibleLayer
    {
        get => GetValue(MinimumVisibleLayerProperty);
        set => SetValue(MinimumVisibleLayerProperty, value);
    }

    public string RangeText
    {
        get => GetValue(RangeTextProperty);
        set => SetValue(RangeTextProperty, value);
    }

    public IReadOnlyList<int>? MarkerLayers
    {
        get => GetValue(MarkerLayersProperty);
        set => SetValue(MarkerLayersProperty, value);
    }

    /// <summary>
    /// Non-finite input becomes 0. Finite input is handed to
    /// GCodePreviewPlayback.NormalizeLayerIndex with int.MaxValue as the bound.
    /// </summary>
    private static double NormalizeLayer(double value)
    {
        return double.IsFinite(value)
            ? GCodePreviewPlayback.NormalizeLayerIndex(value, int.MaxValue)
            : 0;
    }

    /// <summary>
    /// Returns null when the template has no PpSlider tagged PreviewVerticalLayerSlider, or when
    /// the event carries no position relative to it.
    /// </summary>
    public int? LayerAtPointer(ContextRequestedEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var track = this
            .GetVisualDescendants()
            .OfType<PpSlider>()
            .FirstOrDefault(candidate => AutomationProperties.GetAutomationId(candidate)
                == "PreviewVerticalLayerSlider");
        if (track is null || !args.TryGetPosition(track, out var position))
            return null;

        var offset = position.Y;
        var bounds = track.Bounds;
        return LayerFromOffset(offset, bounds.Height, Maximum, TrackInset);
    }

    /// <summary>
    /// Maps a vertical offset to a layer, with the top of the track as floor(maximum) and the
    /// bottom as 0. Example: height 216, inset 8 and maximum 100 give a usable height of 200.
    /// Offset 58 yields ratio 0.25 and layer round(100 * 0.75) = 75, while offset 0 clamps to ratio
    /// 0 and layer 100.
    /// </summary>
    public static int? LayerFromOffset(double offset, double height, double maximum, double inset)
    {
        var usableHeight = height - 2 * inset;
        var maximumLayer = Math.Floor(maximum);
        // Returns null for a non-finite offset, a track no taller than both insets, less than one
        // whole layer (the negated >= also rejects NaN), or a point more than one inset outside
        // the track.
        if (!double.IsFinite(offset)
            || usableHeight <= 0
            || !(maximumLayer >= 1)
            || offset < -inset
            || offset > height + inset)
        {
            return null;
        }

        var ratio = (offset - inset) / usableHeight;
        return (int)Math.Round(maximumLayer * (1 - Math.Clamp(ratio, 0, 1)));
    }

    /// <summary>
    /// Current is clamped before minimum, so the minimum is bounded by the already corrected
    /// current value. SetCurrentValue keeps any bindings alive. The change events it raises
    /// re-enter Normalize, which then finds nothing left to change.
    /// </summary>
    private void Normalize()
    {
        var maximum = double.IsFinite(Maximum) ? Math.Max(0, Math.Floor(Maximum)) : 0;
        var current = double.IsFinite(CurrentLayer) ? Math.Clamp(CurrentLayer, 0, maximum) : 0;
        var minimum = double.IsFinite(MinimumVisibleLayer) ? Math.Clamp(MinimumVisibleLayer, 0, current) : 0;
        if (!current.Equals(CurrentLayer))
            SetCurrentValue(CurrentLayerProperty, current);
        if (!minimum.Equals(MinimumVisibleLayer))
            SetCurrentValue(MinimumVisibleLayerProperty, minimum);
        // The control is hidden unless at least layers 0 and 1 exist.
        IsVisible = maximum >= 1;
    }
}
