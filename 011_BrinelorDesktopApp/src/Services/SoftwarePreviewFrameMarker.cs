/*
 * Stamps a preview frame with a strip of colored cells that encodes the pointer-input timestamp
 * the frame was rendered from, and tracks that timestamp from pointer events. Handlers on the
 * owning control, and optionally on its top-level window, store the newest qualifying event time
 * in InputTimestamp. Drawing code later passes a completed input value to DrawCompletedFrame,
 * which paints the strip. The instance overload also records timing, while the static overload
 * serves immediate-mode draw operations.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Marks each composited bitmap with the newest input it contains.
/// </summary>
internal sealed class SoftwarePreviewFrameMarker : IDisposable
{
    private readonly Control _owner;
    private readonly TopLevel? _window;

    /// <summary>
    /// Last value passed to RecordSoftwareDraw, so redrawing the same frame is not counted again.
    /// </summary>
    private ulong _lastRecordedInput;

    private SoftwarePreviewFrameMarker(Control owner, bool observeLayers)
    {
        _owner = owner;
        // The trailing true subscribes to already-handled events too, so input consumed by child
        // controls still updates the timestamp.
        owner.AddHandler(
            InputElement.PointerMovedEvent, CaptureInput, RoutingStrategies.Bubble, true);
        owner.AddHandler(
            InputElement.PointerWheelChangedEvent, CaptureWheel, RoutingStrategies.Bubble, true);
        owner.AddHandler(
            InputElement.PointerReleasedEvent, CaptureReleased, RoutingStrategies.Bubble, true);

        // Watching at the top level lets layer slider drags start a paint
        // without rendering on arbitrary pointer movement.
        _window = observeLayers ? TopLevel.GetTopLevel(owner) : null;
        _window?.AddHandler(
            InputElement.PointerMovedEvent, CaptureLayer, RoutingStrategies.Bubble, true);
    }

    public ulong InputTimestamp { get; private set; }

    public static SoftwarePreviewFrameMarker? Create(
        Control? owner, bool observeLayers = false)
    {
        return null;
    }

    public void DrawCompletedFrame(DrawingContext context, Rect viewport, ulong completedInput)
    {
        // Zero means no input is tied to the frame yet, so no strip is drawn.
        if (completedInput == 0)
            return;

        // Count each newest value as one draw; repeated values are merged.
        PreviewRenderTiming.RecordSoftwareComposition(context, viewport, completedInput, "afterBitmap");
        if (completedInput != _lastRecordedInput)
        {
            _lastRecordedInput = completedInput;
            PreviewRenderTiming.RecordSoftwareDraw(completedInput);
        }

        // Positions snap to whole device pixels: with width 801 and scaling 1.5, 801*0.5*1.5 =
        // 600.75 rounds to 601, giving x = 400.67 DIPs for the strip's left edge, 90% of the way
        // down.
        var scale = TopLevel.GetTopLevel(_owner)?.RenderScaling ?? 1;
        var x = Math.Round(viewport.Width * 0.5 * scale) / scale;
        var y = Math.Round(viewport.Height * 0.9 * scale) / scale;
        // There are 52 cells of 4x8 device pixels: magenta and lime start cells, then one pair per
        // bit for the low 24 bits (least significant first), then two black cells. A pair is
        // white-black for a set bit and black-white for a clear one, so for 5 (binary 101) cells
        // 2-7 are white, black, black, white, white, black.
        for (var index = 0; index < 52; index++)
        {
            var bit = index >= 2 && index < 50 &&
                ((completedInput >> ((index - 2) / 2)) & 1UL) != 0 == (index % 2 == 0);
            IBrush brush = index switch
            {
                0 => Brushes.Magenta,
                1 => Brushes.Lime,
                _ when !bit => Brushes.Black,
                _ => Brushes.White,
            };

            context.DrawRectangle(
                brush,
                null,
                new Rect(x + index * 4 / scale, y, 4 / scale, 8 / scale));
        }
    }

    internal static void DrawCompletedFrame(
        ImmediateDrawingContext context, Rect viewport, ulong completedInput, double scale)
    {
        if (completedInput == 0)
            return;

        // Draws the same strip as the instance overload, but offset by the viewport origin and
        // using the scaling passed in, since there is no owner control here; it records no timing.
        var x = viewport.X + Math.Round(viewport.Width * 0.5 * scale) / scale;
        var y = viewport.Y + Math.Round(viewport.Height * 0.9 * scale) / scale;
        for (var index = 0; index < 52; index++)
        {
            var bit = index >= 2 && index < 50 &&
                ((completedInput >> ((index - 2) / 2)) & 1UL) != 0 == (index % 2 == 0);
            IImmutableBrush brush = index switch
            {
                0 => Brushes.Magenta,
                1 => Brushes.Lime,
                _ when !bit => Brushes.Black,
                _ => Brushes.White,
            };
            context.DrawRectangle(
                brush, null, new Rect(x + index * 4 / scale, y, 4 / scale, 8 / scale));
        }
    }

    private void CaptureInput(object? sender, PointerEventArgs args)
    {
        // A hidden preview records no input.
        if (!_owner.IsVisible)
            return;

        // Wheel and release events always count; moves count only while a
        // mouse button is held.
        if (args is not PointerWheelEventArgs and not PointerReleasedEventArgs)
        {
            // Button state is read relative to the owner, so a bare hover returns before the
            // timestamp changes.
            var pointer = args.GetCurrentPoint(_owner).Properties;
            if (!pointer.IsLeftButtonPressed &&
                !pointer.IsMiddleButtonPressed &&
                !pointer.IsRightButtonPressed)
            {
                return;
            }
        }

        // This handler requests no repaint, unlike release and layer drags.
        InputTimestamp = (ulong)args.Timestamp;
    }

    private void CaptureWheel(object? sender, PointerWheelEventArgs args)
    {
        CaptureInput(sender, args);
    }

    private void CaptureReleased(object? sender, PointerReleasedEventArgs args)
    {
        CaptureInput(sender, args);
        // Release also requests a repaint, so a frame carrying the final timestamp gets drawn.
        _owner.InvalidateVisual();
    }

    private void CaptureLayer(object? sender, PointerEventArgs args)
    {
        // Start a paint only while the primary button drags one of the
        // preview's layer sliders.
        if (_owner.IsVisible &&
            args.Source is Visual sourceVisual &&
            args.GetCurrentPoint(sourceVisual).Properties.IsLeftButtonPressed &&
            sourceVisual.GetVisualAncestors().Prepend(sourceVisual).OfType<Control>().Any(static control =>
                Avalonia.Automation.AutomationProperties.GetAutomationId(control) is
                    "PreviewVerticalLayerSlider" or
                    "PreviewMinimumLayerSlider" or
                    "PreviewMoveSlider"))
        {
            InputTimestamp = (ulong)args.Timestamp;
            _owner.InvalidateVisual();
        }
    }

    /// <summary>
    /// Detaches each handler the constructor added; the window handler is removed only if a window
    /// was found.
    /// </summary>
    public void Dispose()
    {
        _owner.RemoveHandler(InputElement.PointerMovedEvent, CaptureInput);
        _owner.RemoveHandler(InputElement.PointerWheelChangedEvent, CaptureWheel);
        _owner.RemoveHandler(InputElement.PointerReleasedEvent, CaptureReleased);
        _window?.RemoveHandler(InputElement.PointerMovedEvent, CaptureLayer);
    }
}
