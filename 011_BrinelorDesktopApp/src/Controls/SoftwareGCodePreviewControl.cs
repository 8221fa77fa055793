using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// The software fallback of the G-code preview, shown while the GPU preview is not ready. It
/// rasterizes the document's layers from MinimumVisibleLayerIndex to SelectedLayerIndex as lines
/// (SoftwareGCodeGeometry, feature colours of the GPU preview, travel moves hidden) into a depth
/// buffer and draws it as a bitmap. The camera offers the GPU preview's presets (heading and
/// attitude in the GPU's degrees) and always fits the document bounds.
/// </summary>
public sealed class SoftwareGCodePreviewControl : Control
{
    public static readonly StyledProperty<GCodePreviewDocument?> DocumentProperty =
        AvaloniaProperty.Register<SoftwareGCodePreviewControl, GCodePreviewDocument?>(nameof(Document));

    public static readonly StyledProperty<double> SelectedLayerIndexProperty =
        AvaloniaProperty.Register<SoftwareGCodePreviewControl, double>(nameof(SelectedLayerIndex), double.MaxValue);

    public static readonly StyledProperty<double> MinimumVisibleLayerIndexProperty =
        AvaloniaProperty.Register<SoftwareGCodePreviewControl, double>(nameof(MinimumVisibleLayerIndex));

    private readonly SoftwareTriangleDepthBuffer _buffer = new();
    private GCodePreviewDocument? _geometryDocument;
    private SoftwareGCodeGeometry? _geometry;
    private WriteableBitmap? _bitmap;
    private float _heading = PreviewViewCubeMath.IsometricHeading;
    private float _attitude = PreviewViewCubeMath.IsometricAttitude;

    static SoftwareGCodePreviewControl()
    {
        AffectsRender<SoftwareGCodePreviewControl>(DocumentProperty, SelectedLayerIndexProperty, MinimumVisibleLayerIndexProperty);
        ClipToBoundsProperty.OverrideDefaultValue<SoftwareGCodePreviewControl>(true);
    }

    public event EventHandler? CameraOrientationChanged;

    public GCodePreviewDocument? Document { get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }

    public double SelectedLayerIndex { get => GetValue(SelectedLayerIndexProperty); set => SetValue(SelectedLayerIndexProperty, value); }

    public double MinimumVisibleLayerIndex { get => GetValue(MinimumVisibleLayerIndexProperty); set => SetValue(MinimumVisibleLayerIndexProperty, value); }

    public float CameraHeading => _heading;

    public float CameraAttitude => _attitude;

    public void ShowIsometricView() => SetCameraPreset(PreviewViewCubeMath.IsometricHeading, PreviewViewCubeMath.IsometricAttitude);

    public void ShowTopView() => SetCameraPreset(0, -89);

    public void ShowFrontView() => SetCameraPreset(0, 0);

    public void ShowRightView() => SetCameraPreset(PreviewViewCubeMath.RightHeading, 0);

    public void ShowLeftView() => SetCameraPreset(PreviewViewCubeMath.LeftHeading, 0);

    public void ShowBackView() => SetCameraPreset(180, 0);

    public void ShowBottomView() => SetCameraPreset(0, 89);

    public void ShowViewCubeDirection(PreviewViewDirection viewDirection)
    {
        ArgumentNullException.ThrowIfNull(viewDirection);
        SetCameraPreset(viewDirection.Heading, viewDirection.Attitude);
    }

    /// <summary>The view always fits the document, so fitting returns to the isometric view (GPU form).</summary>
    public void FitCamera() => ShowIsometricView();

    private void SetCameraPreset(float heading, float attitude)
    {
        if (!float.IsFinite(heading) || !float.IsFinite(attitude))
            return;
        _heading = heading;
        _attitude = attitude;
        InvalidateVisual();
        CameraOrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var document = Document;
        var width = (int)Math.Floor(Bounds.Width);
        var height = (int)Math.Floor(Bounds.Height);
        if (document is null || document.Layers.Count == 0 || width <= 0 || height <= 0)
            return;

        if (!ReferenceEquals(document, _geometryDocument))
        {
            _geometryDocument = document;
            _geometry = SoftwareGCodeGeometry.Create(document.Layers, (_, segment) =>
            {
                var color = GpuGCodePreviewControl.GetFeatureColor(segment.Feature);
                return new SoftwareGCodeLineStyle(Color.FromArgb(color.A, color.R, color.G, color.B), segment.LineWidthMillimeters > 0 ? segment.LineWidthMillimeters : 0.4);
            }, CancellationToken.None);
        }

        var last = (int)Math.Clamp(Math.Floor(SelectedLayerIndex), 0, document.Layers.Count - 1);
        var first = (int)Math.Clamp(Math.Floor(MinimumVisibleLayerIndex), 0, last);
        var projection = CreateProjection(document, width, height, out var scale);
        _buffer.BeginFrame(width, height);
        // The projection works in millimetres; the cursor scales to pixels, so line widths follow the zoom.
        var cursor = new SoftwareGCodeRasterCursor(projection, scale);
        for (var index = first; index <= last; index++)
        {
            foreach (ref readonly var line in _geometry!.GetLines(document.Layers[index]))
            {
                if (line.Feature is GCodeFeatureKind.Travel)
                    continue;
                cursor.Rasterize(_buffer, in line);
            }
        }

        var size = new PixelSize(width, height);
        if (_bitmap is null || _bitmap.PixelSize != size)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        using (var target = _bitmap.Lock())
            _buffer.CopyTo(target.Address, target.RowBytes);
        context.DrawImage(_bitmap, new Rect(0, 0, width, height));
    }

    /// <summary>
    /// Fits the document's plate bounds and layer heights into the control. The GPU camera's
    /// heading/attitude turn the opposite way to the raster projection, hence the negation.
    /// </summary>
    private SoftwareRasterProjection CreateProjection(GCodePreviewDocument document, int width, int height, out double scale)
    {
        var bounds = document.Bounds;
        var minZ = document.Layers.Min(layer => layer.Z);
        var maxZ = document.Layers.Max(layer => layer.Z);
        var heading = -_heading * Math.PI / 180;
        var attitude = -_attitude * Math.PI / 180;
        var unit = new SoftwareRasterProjection(1, 0, 0, heading, attitude, 0, 0, 0, 1e9);

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var x in new[] { bounds.MinX, bounds.MaxX })
        foreach (var y in new[] { bounds.MinY, bounds.MaxY })
        foreach (var z in new[] { minZ, maxZ })
        {
            var point = unit.Project(x, y, z);
            minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
            minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
        }

        const double margin = 24;
        var spanX = Math.Max(maxX - minX, 1e-3);
        var spanY = Math.Max(maxY - minY, 1e-3);
        scale = Math.Min(Math.Max(1, width - 2 * margin) / spanX, Math.Max(1, height - 2 * margin) / spanY);
        var offsetX = width / 2d - (minX + maxX) / 2 * scale;
        var offsetY = height / 2d - (minY + maxY) / 2 * scale;
        return new SoftwareRasterProjection(1, offsetX / scale, offsetY / scale, heading, attitude, 0, 0, 0, 1e9);
    }
}
