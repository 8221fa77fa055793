/*
 * Draws an input timestamp as a strip of coloured cells on a scene view's overlay and watches
 * pointer input on the preview layer sliders. Mark records each frame's reasons, numbers the frame
 * and paints any non-zero timestamp. SetInput does the painting with CellColor, and Clear empties
 * the overlay. When both an owner and a callback are given, the constructor hooks window-level
 * pointer handlers that forward slider event timestamps to the callback; Dispose removes them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using SharpColor = Telrabex.SharpEngine.Common.Color4;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// 把输入时间戳编码为色块临时画到预览上。Create 始终返回 null，因此该类不会被构造。
/// </summary>
internal sealed class PreviewFrameMarker : IDisposable
{
    private readonly SceneView _view;
    private readonly SpriteBatch _sprites;
    private readonly TopLevel? _window;
    private readonly Action<ulong>? _layerInput;

    private PreviewFrameMarker(SceneView view, Control? owner, Action<ulong>? layerInput)
    {
        _view = view;
        _sprites = view.CreateOverlaySpriteBatch("Debug input identity");
        _window = owner == null ? null : TopLevel.GetTopLevel(owner);
        _layerInput = layerInput;
        if (_window != null && layerInput != null)
        {
            // handledEventsToo lets the marker see drags that the slider has already handled
            // itself.
            _window.AddHandler(InputElement.PointerMovedEvent, ObserveLayerInput,
                RoutingStrategies.Bubble, handledEventsToo: true);
            _window.AddHandler(InputElement.PointerReleasedEvent, ObserveLayerRelease,
                RoutingStrategies.Bubble, handledEventsToo: true);
        }
    }

    public static PreviewFrameMarker? Create(SceneView view, Control? owner = null, Action<ulong>? layerInput = null)
        => null;

    private ulong _frame;

    /// <summary>The reasons of the frame marked last (see Mark).</summary>
    internal FrameMarkerReasons Pending { get; private set; }

    /// <summary>
    /// Marks the frame about to be drawn: its reasons become Pending, a non-zero input timestamp is
    /// painted as with SetInput, and the frame's id (1, 2, ...) is returned.
    /// </summary>
    internal ulong Mark(FrameMarkerReasons reasons, ulong inputTimestamp)
    {
        Pending = reasons;
        if (inputTimestamp != 0) SetInput(inputTimestamp);
        return ++_frame;
    }

    internal void Clear()
    {
        // A batch with no commands replaces the previous strip with nothing.
        _sprites.Begin(true, 0);
        _sprites.End();
    }

    public void SetInput(ulong timestamp)
    {
        const int Cells = 52;
        // The strip starts at the horizontal centre and at 90% of the height. Each cell is 4 by 8
        // pixels, so the 52 cells span 208 pixels to the right.
        var position = new Vector2((int)(_view.Width * 0.5), (int)(_view.Height * 0.9));
        _sprites.Begin(useAbsoluteCoordinates: true, commandsCount: Cells);
        for (var cell = 0; cell < Cells; ++cell)
            _sprites.DrawRectangle(position + new Vector2(cell * 4f, 0f), new Vector2(4f, 8f),
                CellColor(timestamp, cell), 0, false);
        _sprites.End();
    }

    internal static SharpColor CellColor(ulong timestamp, int cell)
    {
        if ((uint)cell >= 52) throw new ArgumentOutOfRangeException(nameof(cell));
        if (cell == 0) return new SharpColor(1f, 0f, 1f, 1f);
        if (cell == 1) return new SharpColor(0f, 1f, 0f, 1f);
        // Cells 0 and 1 are fixed magenta and green markers, and cells 50 and 51 are black. Cells
        // 2 to 49 carry the low 24 bits as pairs: the even cell is white when the bit is set, the
        // odd cell when it is clear. For timestamp 5, cells 2, 5 and 6 are white and cells 3, 4
        // and 7 are black.
        var lit = cell < 50 && (((timestamp >> ((cell - 2) / 2)) & 1UL) != 0UL) == (cell % 2 == 0);
        return lit ? new SharpColor(1f, 1f, 1f, 1f) : new SharpColor(0f, 0f, 0f, 1f);
    }

    public void Dispose()
    {
        _window?.RemoveHandler(InputElement.PointerMovedEvent, ObserveLayerInput);
        _window?.RemoveHandler(InputElement.PointerReleasedEvent, ObserveLayerRelease);
    }

    private void ObserveLayerInput(object? sender, PointerEventArgs args)
    {
        var source = args.Source as Visual;
        // Move events count only while the left button is down; release events always pass this
        // test.
        if (source is null || args is not PointerReleasedEventArgs
            && !args.GetCurrentPoint(source).Properties.IsLeftButtonPressed) return;
        // The event source or one of its ancestors must be one of the three layer sliders,
        // identified by automation id.
        if (!source.GetVisualAncestors().Prepend(source).OfType<Control>().Any(control =>
            Avalonia.Automation.AutomationProperties.GetAutomationId(control)
                is "PreviewVerticalLayerSlider" or "PreviewMinimumLayerSlider" or "PreviewMoveSlider")) return;
        _layerInput?.Invoke(args.Timestamp);
    }

    private void ObserveLayerRelease(object? sender, PointerReleasedEventArgs args)
        => ObserveLayerInput(sender, args);
}
