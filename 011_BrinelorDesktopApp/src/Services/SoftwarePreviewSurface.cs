/*
 * Holds the latest software-rendered raster in one WriteableBitmap shared between publishers and
 * the render pass, guarded by a single lock. Publish copies pixels and bumps a version, and Update
 * bumps the version for a new frame over the same pixels. Render, reached through the custom draw
 * operations, draws the bitmap and optionally the input marker, then reports the frame once per
 * version. RequestFrame callbacks are drained by the next Render that draws a bitmap.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Owns the shared raster upload and reports each newly drawn frame.
/// </summary>
internal sealed class SoftwarePreviewSurface<TFrame> : IDisposable
    where TFrame : class
{
    private readonly Action<TFrame> _rendered;
    private readonly string _view;
    private readonly object _gate;
    /// <summary>
    /// Recreated only when the buffer size changes; it is null before the first Publish and after
    /// Clear.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private TFrame? _frame;
    private ulong _input;
    private ulong _drawnInput;
    /// <summary>
    /// Counts Publish and Update calls; Render compares it with _drawnVersion, so each version is
    /// reported once however often the bitmap is redrawn.
    /// </summary>
    private long _version;
    private long _drawnVersion;
    private bool _disposed;
    /// <summary>Callbacks waiting for the next composition of the surface (RequestFrame).</summary>
    private Action? _frameRequests;

    public SoftwarePreviewSurface(Action<TFrame> rendered, string view = "software")
    {
        _rendered = rendered;
        _view = view;
        _gate = new object();
    }

    internal void Publish(Controls.SoftwareTriangleDepthBuffer buffer, TFrame frame, ulong input)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var size = new PixelSize(buffer.Width, buffer.Height);
            if (_bitmap is null || _bitmap.PixelSize != size)
            {
                // The new bitmap is allocated at 96 DPI as premultiplied BGRA before the old one
                // is disposed.
                var replacement = new WriteableBitmap(
                    size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                _bitmap?.Dispose();
                _bitmap = replacement;
            }

            // The buffer writes straight into the locked pixel memory using the bitmap's row
            // stride; the lock is released before the frame is recorded.
            using (var target = _bitmap.Lock())
                buffer.CopyTo(target.Address, target.RowBytes);

            _frame = frame;
            _input = input;
            _version++;
        }
    }

    /// <summary>
    /// Names a new frame for the pixels already published, e.g. a refined key over the same
    /// raster; it is reported once, like a published frame, when the surface is next drawn.
    /// </summary>
    internal void Update(TFrame frame)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _frame = frame;
            _version++;
        }
    }

    /// <summary>Runs the callback once, after the surface is next drawn.</summary>
    internal void RequestFrame(Action rendered)
    {
        // Delegates are combined, so several requests queue up, and they survive a Render that
        // finds no bitmap.
        lock (_gate)
            _frameRequests += rendered;
    }

    internal ICustomDrawOperation CreateDrawOperation(
        Rect viewport, double renderScale, bool includeMarker = true)
    {
        return new SurfaceOperation(this, viewport, renderScale, includeMarker);
    }

    internal ICustomDrawOperation CreateCompletedMarkerOperation(
        Rect viewport, double renderScale)
    {
        return new CompletedMarkerOperation(this, viewport, renderScale);
    }

    private void Render(ImmediateDrawingContext context, Rect viewport, double renderScale, bool includeMarker)
    {
        TFrame? publish = null;
        Action? requested;
        lock (_gate)
        {
            if (_bitmap is null || _disposed)
                return;
            // Requests are taken only when a bitmap is actually drawn.
            requested = _frameRequests;
            _frameRequests = null;

            PreviewRenderTiming.RecordSoftwareCompositionNow(_input, "beforeBitmap");
            context.DrawBitmap(_bitmap, new Rect(_bitmap.Size), viewport);
            // Remembered so CompletedMarkerOperation draws the marker for exactly the input that
            // was composited.
            _drawnInput = _input;
            if (includeMarker)
                SoftwarePreviewFrameMarker.DrawCompletedFrame(
                    context, viewport, _drawnInput, renderScale);
            PreviewRenderTiming.RecordSoftwareCompositionNow(_input, "afterBitmap");
            if (_drawnVersion != _version)
            {
                _drawnVersion = _version;
                publish = _frame;
                PreviewRenderTiming.RecordSoftwareSurface(
                    _view, _input, _bitmap.PixelSize.Width, _bitmap.PixelSize.Height);
            }
        }

        // The frame callback and then the request callbacks run after the lock is released.
        if (publish is not null)
            _rendered(publish);
        requested?.Invoke();
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _bitmap?.Dispose();
            _bitmap = null;
            _frame = null;
            // Both inputs drop to 0, so both marker paths stop drawing; the version counters and
            // queued requests are kept.
            _input = 0;
            _drawnInput = 0;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The flag is set before Clear, so Publish and Update throw and Render draws nothing
            // from now on; Clear re-enters the same lock.
            _disposed = true;
            Clear();
        }
    }

    private sealed class SurfaceOperation(
        SoftwarePreviewSurface<TFrame> surface,
        Rect viewport,
        double renderScale,
        bool includeMarker) : ICustomDrawOperation
    {
        public Rect Bounds => viewport;

        /// <summary>
        /// Returns false, so the operation never takes pointer hits.
        /// </summary>
        public bool HitTest(Point point) => false;

        /// <summary>
        /// Reference equality makes every operation distinct, even from one built for the same
        /// viewport.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);

        public void Render(ImmediateDrawingContext context)
        {
            surface.Render(context, viewport, renderScale, includeMarker);
        }

        public void Dispose() { }
    }

    private sealed class CompletedMarkerOperation(
        SoftwarePreviewSurface<TFrame> surface,
        Rect viewport,
        double scale) : ICustomDrawOperation
    {
        public Rect Bounds => viewport;

        public bool HitTest(Point point) => false;

        public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);

        public void Render(ImmediateDrawingContext context)
        {
            // Reads _drawnInput under the surface lock; it is 0 before any draw or after Clear,
            // and then nothing is drawn.
            lock (surface._gate)
            {
                SoftwarePreviewFrameMarker.DrawCompletedFrame(
                    context, viewport, surface._drawnInput, scale);
            }
        }

        public void Dispose() { }
    }
}
