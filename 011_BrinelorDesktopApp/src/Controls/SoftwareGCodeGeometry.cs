/*
 * Turns sliced GCode preview layers into flat arrays of styled line segments for the software
 * renderer, plus an axis-aligned box for each block of up to 64 segments, and draws those segments
 * into a depth buffer. Create estimates the memory needed and passes it to an allocation check. It
 * then packs each layer's segments and block bounds into dictionaries keyed by layer object, which
 * GetLines and GetBlockBounds read back. SoftwareGCodeRasterCursor draws lines one at a time and
 * carries the last endpoint forward, so connected segments fed in path order share one projection.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
namespace Brinelor.Desktop.App.Controls;
internal readonly struct SoftwareGCodeLineStyle
{
    internal readonly Color Color;
    internal readonly double Width;
    internal readonly uint PackedColor;
    public SoftwareGCodeLineStyle(Color color, double width)
    {
        Color = color; Width = width;
        // Stores premultiplied ARGB: each colour channel is multiplied by A / 255 with integer
        // truncation, so R 255 at A 128 becomes 128, giving 0x80800000 when G and B are 0.
        PackedColor = ((uint)color.A << 24) | (((uint)color.R * color.A / 255) << 16) | (((uint)color.G * color.A / 255) << 8) | ((uint)color.B * color.A / 255);
    }
}
internal readonly struct SoftwareGCodeLine
{
    internal readonly double X1, Y1, Z1, X2, Y2, Z2;
    internal readonly GCodeFeatureKind Feature;
    internal readonly SoftwareGCodeLineStyle Style;
    public SoftwareGCodeLine(double x1, double y1, double z1, double x2, double y2, double z2, GCodeFeatureKind feature, SoftwareGCodeLineStyle style)
    { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; Feature = feature; Style = style; }
}
/// <summary>Immutable device-independent GCode rasterization payload.</summary>
internal sealed class SoftwareGCodeGeometry
{
    /// <summary>
    /// Keyed by reference, so lookups need the same layer instances that were passed to Create; any
    /// other layer makes the indexers below throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<GCodePreviewLayer, SoftwareGCodeLine[]> _layers;
    private readonly Dictionary<GCodePreviewLayer, SoftwareRasterBlockBounds[]> _bounds;
    private SoftwareGCodeGeometry(Dictionary<GCodePreviewLayer, SoftwareGCodeLine[]> layers, Dictionary<GCodePreviewLayer, SoftwareRasterBlockBounds[]> bounds)
    { _layers = layers; _bounds = bounds; }
    internal ReadOnlySpan<SoftwareGCodeLine> GetLines(GCodePreviewLayer layer) => _layers[layer];
    /// <summary>
    /// Returns the box of the block holding segmentIndex; index 130 reads block 2, which covers
    /// segments 128 to 191.
    /// </summary>
    internal SoftwareRasterBlockBounds GetBlockBounds(GCodePreviewLayer layer, int segmentIndex) => _bounds[layer][segmentIndex / SoftwareRasterBlockBounds.BlockSize];
    internal static SoftwareGCodeGeometry Create(IReadOnlyList<GCodePreviewLayer> layers, Func<GCodePreviewLayer,
        GCodePreviewSegment, SoftwareGCodeLineStyle> style, CancellationToken token, Action<long>? allocationCheck = null)
    {
        token.ThrowIfCancellationRequested();
        // The byte estimate is one line record per segment, one bounds record per started block of
        // 64, plus 192 bytes per layer; checked makes an overflowing total throw instead of
        // wrapping.
        long required = checked(layers.Sum(layer => (long)layer.Segments.Count) * Unsafe.SizeOf<SoftwareGCodeLine>()
            + layers.Sum(layer => (layer.Segments.Count + (long)SoftwareRasterBlockBounds.BlockSize - 1) / SoftwareRasterBlockBounds.BlockSize) * Unsafe.SizeOf<SoftwareRasterBlockBounds>()
            + layers.Count * 192L);
        // The estimate goes to the caller's allocationCheck when one is given, otherwise to a new
        // ModelLoadPolicy, before any array is created.
        if (allocationCheck is null) new ModelLoadPolicy().EnsureAvailable(required, 0);
        else allocationCheck(required);
        var lines = new Dictionary<GCodePreviewLayer, SoftwareGCodeLine[]>(ReferenceEqualityComparer.Instance);
        var boundsByLayer = new Dictionary<GCodePreviewLayer, SoftwareRasterBlockBounds[]>(ReferenceEqualityComparer.Instance);
        foreach (var layer in layers)
        {
            token.ThrowIfCancellationRequested();
            var packed = new SoftwareGCodeLine[layer.Segments.Count];
            var boxes = new SoftwareRasterBlockBounds[(packed.Length + SoftwareRasterBlockBounds.BlockSize - 1) / SoftwareRasterBlockBounds.BlockSize];
            var currentBounds = SoftwareRasterBlockBounds.Empty;
            int target = 0;
            foreach (var segment in layer.Segments)
            {
                // Cancellation is polled every 1024 segments.
                if ((target & 1023) == 0) token.ThrowIfCancellationRequested();
                // A non-finite Z on either end is replaced by the layer's Z.
                packed[target] = new SoftwareGCodeLine(
                    segment.X1, segment.Y1, double.IsFinite(segment.Z1) ? segment.Z1 : layer.Z,
                    segment.X2, segment.Y2, double.IsFinite(segment.Z2) ? segment.Z2 : layer.Z,
                    segment.Feature, style(layer, segment));
                ref readonly var stored = ref packed[target];
                currentBounds = currentBounds.Include(stored.X1, stored.Y1, stored.Z1).Include(stored.X2, stored.Y2, stored.Z2);
                target++;
                // A block's box is stored when the block fills or at the last segment, then reset;
                // 130 segments store boxes at counts 64, 128 and 130 into slots 0, 1 and 2.
                if (target % SoftwareRasterBlockBounds.BlockSize == 0 || target == packed.Length)
                {
                    boxes[(target - 1) / SoftwareRasterBlockBounds.BlockSize] = currentBounds;
                    currentBounds = SoftwareRasterBlockBounds.Empty;
                }
            }
            // A Segments sequence that yields fewer items than its Count ends in
            // InvalidDataException instead of leaving default lines in the array.
            if (target != packed.Length) throw new InvalidDataException("软件显示数据与源层段数不一致。");
            // Add throws ArgumentException if the same layer instance is listed twice.
            lines.Add(layer, packed); boundsByLayer.Add(layer, boxes);
        }
        token.ThrowIfCancellationRequested();
        return new SoftwareGCodeGeometry(lines, boundsByLayer);
    }
}
internal readonly record struct SoftwareRasterBlockBounds(double MinimumX, double MinimumY, double MinimumZ, double MaximumX, double MaximumY, double MaximumZ)
{
    internal const int BlockSize = 64;
    /// <summary>
    /// Infinite minimums and negative-infinite maximums make the first Include shrink the box to
    /// exactly that point.
    /// </summary>
    internal static SoftwareRasterBlockBounds Empty => new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
        double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
    internal SoftwareRasterBlockBounds Include(double x, double y, double z) => new(
        Math.Min(MinimumX, x), Math.Min(MinimumY, y), Math.Min(MinimumZ, z),
        Math.Max(MaximumX, x), Math.Max(MaximumY, y), Math.Max(MaximumZ, z));
}
/// <summary>Rasterizes consecutive GCode lines, reusing the projected start point when a line continues the previous one.</summary>
internal sealed class SoftwareGCodeRasterCursor
{
    private readonly SoftwareRasterProjection _projection;
    private readonly double _scale;
    /// <summary>
    /// These hold the last drawn end point and width; the NaN start values make the first line fail
    /// both comparisons, so it is projected and its radius computed.
    /// </summary>
    private double _lastX, _lastY, _lastZ, _lastWidth;
    private SoftwareRasterVertex _lastProjected;
    private int _radius;
    public SoftwareGCodeRasterCursor(SoftwareRasterProjection projection, double scale)
    {
        _projection = projection;
        _scale = scale;
        _lastX = double.NaN;
        _lastWidth = double.NaN;
    }
    internal void Rasterize(SoftwareTriangleDepthBuffer target, in SoftwareGCodeLine line)
    {
        // The previous projected end point is reused only when the new start equals the last end
        // exactly; any difference triggers a fresh projection.
        var first = line.X1 == _lastX && line.Y1 == _lastY && line.Z1 == _lastZ
            ? _lastProjected : _projection.Project(line.X1, line.Y1, line.Z1, _scale);
        var second = _projection.Project(line.X2, line.Y2, line.Z2, _scale);
        // The pixel radius is recomputed only when the width changes: half the width in pixels,
        // rounded with ties to even and clamped to 0..6. Width 0.4 at scale 10 gives 2.
        if (line.Style.Width != _lastWidth) { _lastWidth = line.Style.Width; _radius = Math.Clamp((int)Math.Round(_lastWidth * _scale / 2.0), 0, 6); }
        // The end point is saved after drawing so the next connected line can start from it.
        target.RasterizeLine(in first, in second, line.Style.PackedColor, _radius); _lastX = line.X2; _lastY = line.Y2; _lastZ = line.Z2; _lastProjected = second;
    }
}
