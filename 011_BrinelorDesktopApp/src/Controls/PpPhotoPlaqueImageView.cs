/*
 * Draws an image scaled to fit and centred in the control, and can draw a frame rectangle over it.
 * Frame is given as fractions of the image's size, and each render maps it onto the displayed
 * image rectangle. The area outside the frame can be shaded, and the frame can be outlined. When
 * dragging is on, a left-button press inside the frame captures the pointer. The control then
 * raises FrameDragged with "start", then "move" offsets as fractions of the displayed image, then
 * "end". The control never moves Frame itself; a listener has to apply the offsets and write Frame
 * back.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Brinelor.Desktop.App.Controls;

public sealed class PpPhotoPlaqueImageView : Control
{
    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, IImage?>(nameof(Source));

    public static readonly StyledProperty<Rect?> FrameProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, Rect?>(nameof(Frame));

    public static readonly StyledProperty<bool> ShowMaskProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, bool>(nameof(ShowMask));

    public static readonly StyledProperty<bool> IsDraggableProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, bool>(nameof(IsDraggable));

    public static readonly StyledProperty<bool> PixelatedProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, bool>(nameof(Pixelated));

    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, IBrush?>(nameof(Background));

    public static readonly StyledProperty<IBrush?> FrameBrushProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, IBrush?>(nameof(FrameBrush));

    public static readonly StyledProperty<IBrush?> MaskBrushProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, IBrush?>(nameof(MaskBrush));

    public static readonly StyledProperty<double> FrameThicknessProperty =
        AvaloniaProperty.Register<PpPhotoPlaqueImageView, double>(nameof(FrameThickness), 2d);

    /// <summary>
    /// Pointer position of the press that began the current drag, or null when no drag is active;
    /// OnPointerMoved reports only while this is set.
    /// </summary>
    private Point? _dragStart;

    static PpPhotoPlaqueImageView()
    {
        // A change to any of these properties repaints the control; IsDraggable is left out
        // because it only changes the cursor and whether presses start a drag.
        AffectsRender<PpPhotoPlaqueImageView>(
            SourceProperty,
            FrameProperty,
            ShowMaskProperty,
            PixelatedProperty,
            BackgroundProperty,
            FrameBrushProperty,
            MaskBrushProperty,
            FrameThicknessProperty);

        // A null cursor here means no cursor is set on this control, while a draggable view shows
        // the SizeAll cursor.
        IsDraggableProperty.Changed.AddClassHandler<PpPhotoPlaqueImageView>((view, _) =>
            view.Cursor = view.IsDraggable ? new Cursor(StandardCursorType.SizeAll) : null);
    }

    public event EventHandler<PpPhotoPlaqueFrameDragEventArgs>? FrameDragged;

    public IImage? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public Rect? Frame
    {
        get => GetValue(FrameProperty);
        set => SetValue(FrameProperty, value);
    }

    public bool ShowMask
    {
        get => GetValue(ShowMaskProperty);
        set => SetValue(ShowMaskProperty, value);
    }

    public bool IsDraggable
    {
        get => GetValue(IsDraggableProperty);
        set => SetValue(IsDraggableProperty, value);
    }

    public bool Pixelated
    {
        get => GetValue(PixelatedProperty);
        set => SetValue(PixelatedProperty, value);
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public IBrush? FrameBrush
    {
        get => GetValue(FrameBrushProperty);
        set => SetValue(FrameBrushProperty, value);
    }

    public IBrush? MaskBrush
    {
        get => GetValue(MaskBrushProperty);
        set => SetValue(MaskBrushProperty, value);
    }

    public double FrameThickness
    {
        get => GetValue(FrameThicknessProperty);
        set => SetValue(FrameThicknessProperty, value);
    }

    /// <summary>
    /// Uniform fit: the smaller of the two axis ratios keeps the whole image visible, and the
    /// leftover space is split evenly on both sides. Example: bounds 400x300 and image 800x400 give
    /// scale min(0.5, 0.75) = 0.5, so the image is 400x200 at (0, 50). Returns null before layout
    /// or for an empty image, so callers skip drawing and hit tests.
    /// </summary>
    private Rect? ImageRect()
    {
        var source = Source;
        if (source is null || source.Size.Width <= 0 || source.Size.Height <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
            return null;

        var scale = Math.Min(Bounds.Width / source.Size.Width, Bounds.Height / source.Size.Height);
        var width = source.Size.Width * scale;
        var height = source.Size.Height * scale;
        return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Turns fractions into control coordinates. With the image rect (0, 50, 400, 200) and frame
    /// (0.25, 0.1, 0.5, 0.5), the result is (100, 70, 200, 100).
    /// </summary>
    private static Rect FrameRect(Rect image, Rect frame) => new(
        image.X + frame.X * image.Width,
        image.Y + frame.Y * image.Height,
        frame.Width * image.Width,
        frame.Height * image.Height);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The background covers the full bounds, not just the image, and is painted even when
        // there is no image to draw.
        if (Background is { } background)
            context.FillRectangle(background, new Rect(Bounds.Size));

        if (ImageRect() is not { } imageRect || Source is not { } source)
            return;

        if (Pixelated)
        {
            // Turning off interpolation keeps upscaled pixels as sharp blocks; disposing the scope
            // at the end of the block restores the previous render options.
            using var _ = context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None });
            context.DrawImage(source, new Rect(source.Size), imageRect);
        }
        else
        {
            context.DrawImage(source, new Rect(source.Size), imageRect);
        }

        if (Frame is not { } frame)
            return;

        var frameRect = FrameRect(imageRect, frame);

        // Four bands shade the image outside the frame: the full-width strips above and below it,
        // then the left and right strips limited to the frame's height. Math.Max(0, …) gives a
        // zero-sized band when the frame reaches or passes an image edge.
        if (ShowMask && MaskBrush is { } maskBrush)
        {
            context.FillRectangle(maskBrush, new Rect(imageRect.X, imageRect.Y, imageRect.Width, Math.Max(0, frameRect.Y - imageRect.Y)));
            context.FillRectangle(maskBrush, new Rect(imageRect.X, frameRect.Bottom, imageRect.Width, Math.Max(0, imageRect.Bottom - frameRect.Bottom)));
            context.FillRectangle(maskBrush, new Rect(imageRect.X, frameRect.Y, Math.Max(0, frameRect.X - imageRect.X), frameRect.Height));
            context.FillRectangle(maskBrush, new Rect(frameRect.Right, frameRect.Y, Math.Max(0, imageRect.Right - frameRect.Right), frameRect.Height));
        }

        if (FrameBrush is { } brush && FrameThickness > 0)
        {
            // A pen stroke is centred on its path, so insetting by half the thickness keeps the
            // whole outline inside the frame. With thickness 2 the rectangle shrinks by 1 on each
            // side.
            context.DrawRectangle(
                null,
                new Pen(brush, FrameThickness),
                frameRect.Deflate(FrameThickness / 2));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs eventArgs)
    {
        base.OnPointerPressed(eventArgs);
        // A drag needs a frame and a laid-out image as well as the draggable and enabled flags;
        // without them there is nothing to hit-test.
        if (!IsDraggable || !IsEnabled || Frame is not { } frame || ImageRect() is not { } image)
            return;
        if (!eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        var point = eventArgs.GetPosition(this);
        // The hit test uses the frame as drawn, so presses on the mask or the letterbox area do
        // not start a drag.
        if (!FrameRect(image, frame).Contains(point))
            return;

        _dragStart = point;
        // Capturing keeps move and release events coming to this control after the pointer leaves
        // it, and Handled stops parent controls from also acting on the press.
        eventArgs.Pointer.Capture(this);
        eventArgs.Handled = true;
        FrameDragged?.Invoke(this, new PpPhotoPlaqueFrameDragEventArgs("start", 0, 0));
    }

    protected override void OnPointerMoved(PointerEventArgs eventArgs)
    {
        base.OnPointerMoved(eventArgs);
        if (_dragStart is not { } start || ImageRect() is not { } image)
            return;

        var point = eventArgs.GetPosition(this);
        // Offsets run from the press point, not from the previous move, so each value is the total
        // displacement. Example: start (100, 80), pointer (140, 80) and image width 400 give (0.1,
        // 0). Dividing by the image's displayed size turns the offset into the same fractional
        // units as Frame.
        FrameDragged?.Invoke(this, new PpPhotoPlaqueFrameDragEventArgs(
            "move",
            (point.X - start.X) / image.Width,
            (point.Y - start.Y) / image.Height));
        eventArgs.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs eventArgs)
    {
        base.OnPointerReleased(eventArgs);
        EndDrag(eventArgs.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs eventArgs)
    {
        base.OnPointerCaptureLost(eventArgs);
        EndDrag(null);
    }

    /// <summary>
    /// The drag state is cleared before capture is released. If the release re-enters through
    /// OnPointerCaptureLost, the null check returns at once and "end" is raised only one time.
    /// Capture loss passes no pointer because capture is already gone.
    /// </summary>
    private void EndDrag(IPointer? pointer)
    {
        if (_dragStart is null)
            return;

        _dragStart = null;
        if (pointer is not null)
            pointer.Capture(null);

        FrameDragged?.Invoke(this, new PpPhotoPlaqueFrameDragEventArgs("end", 0, 0));
    }
}
