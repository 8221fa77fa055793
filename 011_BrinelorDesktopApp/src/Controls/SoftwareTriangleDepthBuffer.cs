/*
 * Rasterizes projected triangles and thick line segments on the CPU into three per-pixel arrays:
 * depth, premultiplied colour and attribute. Larger depth values count as nearer. BeginFrame must
 * run first for each frame: it sizes or clears the arrays and resets the written-bounds rectangle.
 * The rasterize methods then test covered pixels against the stored depth and widen that
 * rectangle. MergeNearest folds another buffer of equal size into this one within the other's
 * bounds, IsRectangleOccluded queries the depths, and CopyTo or GetPixelColor read the colours
 * out.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia.Media;

namespace Brinelor.Desktop.App.Controls;

/// <summary>スクリーン空間へ投影済みの頂点と深度。</summary>
internal readonly struct SoftwareRasterVertex(double x, double y, double depth)
{
    internal readonly double X = x;
    internal readonly double Y = y;
    /// <summary>
    /// Larger values are nearer for every depth comparison in SoftwareTriangleDepthBuffer.
    /// </summary>
    internal readonly double Depth = depth;
}

/// <summary>投影済み3角形の厳密なピクセルカバレッジを求め、最近接深度で不透明素材色を書く。</summary>
internal sealed class SoftwareTriangleDepthBuffer
{
    /// <summary>
    /// Largest line half-width in pixels; the Color overload of RasterizeLine clamps to it and the
    /// packed overload rejects anything above it.
    /// </summary>
    private const int MaximumLineRadius = 6;

    /// <summary>
    /// One float per pixel, row-major with index y * Width + x; BeginFrame fills it with negative
    /// infinity so any finite depth wins the first test.
    /// </summary>
    private float[] _depths = [];
    /// <summary>
    /// Four bytes per pixel, written through a uint view as premultiplied ARGB words; GetPixelColor
    /// reads byte 0 as blue and byte 3 as alpha.
    /// </summary>
    private byte[] _pixels = [];
    /// <summary>
    /// Caller-supplied tag stored with each triangle sample; line pixels reset it to zero, and
    /// BeginFrame clears it to zero.
    /// </summary>
    private uint[] _attributes = [];
    /// <summary>
    /// These four fields hold the union of rectangles touched since BeginFrame; the empty state is
    /// minimums of int.MaxValue and maximums of -1, which MergeNearest checks before merging.
    /// </summary>
    private int _minimumX;
    private int _minimumY;
    private int _maximumX;
    private int _maximumY;

    internal int Width { get; private set; }

    internal int Height { get; private set; }

    internal ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>
    /// Writable uint view over the same bytes as Pixels, one packed premultiplied word per pixel.
    /// </summary>
    internal Span<uint> PixelWords => MemoryMarshal.Cast<byte, uint>(_pixels.AsSpan());

    internal ReadOnlySpan<float> Depths => _depths;

    internal ReadOnlySpan<uint> Attributes => _attributes;

    /// <summary>
    /// The rectangle can be larger than the pixels actually written, because each triangle adds its
    /// whole clipped bounding box.
    /// </summary>
    internal (int MinimumX, int MinimumY, int MaximumX, int MaximumY) WrittenBounds
        => (_minimumX, _minimumY, _maximumX, _maximumY);

    internal int OccludedPrimitiveCount { get; private set; }

    /// <summary>
    /// Only accumulated here and in MergeNearest; BeginFrame resets it to zero.
    /// </summary>
    internal void RecordOccludedPrimitives(int count) => OccludedPrimitiveCount += count;

    /// <summary>
    /// Arrays are reallocated only when the pixel count changes, so a 100x50 frame followed by a
    /// 50x100 frame reuses them. A non-positive size sets Width and Height to zero, and the
    /// rasterize methods then return without drawing.
    /// </summary>
    internal void BeginFrame(int width, int height)
    {
        OccludedPrimitiveCount = 0;
        _minimumX = _minimumY = int.MaxValue;
        _maximumX = _maximumY = -1;
        if (width <= 0 || height <= 0)
        {
            Width = 0;
            Height = 0;
            return;
        }

        // checked turns an overflowing pixel count into an OverflowException instead of a wrapped
        // array size.
        int length = checked(width * height);
        if (_depths.Length != length)
        {
            _depths = new float[length];
            _pixels = new byte[checked(length * 4)];
            _attributes = new uint[length];
        }
        else
        {
            // Fresh arrays are already zeroed, so only reused ones need clearing.
            Array.Clear(_pixels);
            Array.Clear(_attributes);
        }

        // Depths are filled in both branches because their empty value is negative infinity, not
        // zero.
        Array.Fill(_depths, float.NegativeInfinity);
        Width = width;
        Height = height;
    }

    /// <summary>
    /// A fully transparent colour draws nothing and returns false; the attribute written is zero.
    /// </summary>
    internal bool Rasterize(in SoftwareRasterVertex first, in SoftwareRasterVertex second, in SoftwareRasterVertex third, Color color)
        => color.A != 0 && RasterizeCore(first, second, third, Pack(color), 0, 0, false, 0);

    internal bool Rasterize(in SoftwareRasterVertex first, in SoftwareRasterVertex second, in SoftwareRasterVertex third, Color color, uint attribute)
        => color.A != 0 && RasterizeCore(first, second, third, Pack(color), 0, 0, false, attribute);

    /// <summary>
    /// Colours are blended per pixel by barycentric weight only when their packed values differ;
    /// alpha is checked on, and later taken from, the first colour only.
    /// </summary>
    internal bool RasterizeShaded(in SoftwareRasterVertex first, in SoftwareRasterVertex second, in SoftwareRasterVertex third,
        Color firstColor, Color secondColor, Color thirdColor, uint attribute)
    {
        uint packedFirst = Pack(firstColor), packedSecond = Pack(secondColor), packedThird = Pack(thirdColor);
        return firstColor.A != 0 && RasterizeCore(first, second, third, packedFirst, packedSecond, packedThird,
            packedFirst != packedSecond || packedFirst != packedThird, attribute);
    }

    /// <summary>
    /// Returns true when at least one pixel passed the depth test. A pixel is covered when its
    /// centre (x + 0.5, y + 0.5) lies inside or on the triangle within a 1e-6 tolerance, so a pixel
    /// exactly on an edge shared by two triangles is tested for both.
    /// </summary>
    private bool RasterizeCore(in SoftwareRasterVertex first, in SoftwareRasterVertex second, in SoftwareRasterVertex third,
        uint packedColor, uint secondColor, uint thirdColor, bool interpolate, uint attribute)
    {
        if (Width <= 0 || Height <= 0)
        {
            return false;
        }

        // This is twice the signed area, and its sign encodes the winding; near-zero or non-finite
        // values mean a degenerate triangle, and no pixel is drawn.
        double determinant = Edge(first, second, third.X, third.Y);
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-6)
        {
            return false;
        }

        // Selects rows whose centre y + 0.5 lies inside the vertical extent. For a Y range of 2.3
        // to 5.4 this gives rows 2 through 4, because row 5's centre 5.5 is past 5.4.
        double minimumYValue = Math.Ceiling(Math.Min(first.Y, Math.Min(second.Y, third.Y)) - 0.5);
        double maximumYValue = Math.Floor(Math.Max(first.Y, Math.Max(second.Y, third.Y)) - 0.5);
        // An empty row range means the triangle falls between two rows of pixel centres.
        if (minimumYValue > maximumYValue || minimumYValue >= Height || maximumYValue < 0)
        {
            return false;
        }

        int minimumY = (int)Math.Max(0, minimumYValue);
        int maximumY = (int)Math.Min(Height - 1, maximumYValue);
        // Column limits are a loose floor/ceiling box clipped to the buffer; the exact test
        // happens per pixel.
        int minimumX = Math.Max(0, (int)Math.Floor(Math.Min(first.X, Math.Min(second.X, third.X))));
        int maximumX = Math.Min(Width - 1, (int)Math.Ceiling(Math.Max(first.X, Math.Max(second.X, third.X))));
        if (minimumX > maximumX)
        {
            return false;
        }

        bool wroteAnySample = false;
        Span<uint> pixels = MemoryMarshal.Cast<byte, uint>(_pixels.AsSpan());
        // Multiplying by the sign makes all three edge values non-negative inside the triangle for
        // either winding, and keeps the denominator positive.
        double orientation = Math.Sign(determinant);
        double denominator = determinant * orientation;
        for (int y = minimumY; y <= maximumY; y++)
        {
            double sampleY = y + 0.5;
            // Span where the row's centre line crosses the edges; it only narrows the loop, so it
            // is widened by one pixel on each side and the edge test below decides coverage.
            double left = double.PositiveInfinity, right = double.NegativeInfinity;
            IncludeScanlineIntersection(first, second, sampleY, ref left, ref right);
            IncludeScanlineIntersection(second, third, sampleY, ref left, ref right);
            IncludeScanlineIntersection(third, first, sampleY, ref left, ref right);
            if (left > right)
            {
                continue;
            }

            int x0 = Math.Max(minimumX, (int)Math.Floor(left) - 1);
            int x1 = Math.Min(maximumX, (int)Math.Ceiling(right) + 1);
            for (int x = x0; x <= x1; x++)
            {
                double sampleX = x + 0.5;
                // Each weight is the edge function of the edge opposite that vertex, proportional
                // to the area of the sub-triangle facing it.
                double weightFirst = Edge(second, third, sampleX, sampleY) * orientation;
                double weightSecond = Edge(third, first, sampleX, sampleY) * orientation;
                double weightThird = Edge(first, second, sampleX, sampleY) * orientation;
                if (weightFirst < -1e-6 || weightSecond < -1e-6 || weightThird < -1e-6)
                {
                    continue;
                }

                // After dividing by the full area the three weights sum to 1, so depth and colour
                // are interpolated linearly in screen space.
                weightFirst /= denominator; weightSecond /= denominator; weightThird /= denominator;
                float depth = (float)(weightFirst * first.Depth + weightSecond * second.Depth + weightThird * third.Depth);
                int index = y * Width + x;
                // Strictly greater wins, so at equal depth the triangle drawn first keeps the
                // pixel; non-finite depths are never written.
                if (!float.IsFinite(depth) || depth <= _depths[index])
                {
                    continue;
                }

                _depths[index] = depth;
                pixels[index] = interpolate
                    ? Interpolate(packedColor, secondColor, thirdColor, (float)weightFirst, (float)weightSecond, (float)weightThird)
                    : packedColor;
                _attributes[index] = attribute;
                wroteAnySample = true;
            }
        }

        if (wroteAnySample)
        {
            // The whole clipped bounding box is recorded, not just the written pixels.
            IncludeBounds(minimumX, minimumY, maximumX, maximumY);
        }

        return wroteAnySample;
    }

    /// <summary>
    /// Produces 0xAARRGGBB with the colour channels premultiplied and rounded, e.g. red 255 at
    /// alpha 128 gives (255 * 128 + 127) / 255 = 128.
    /// </summary>
    private static uint Pack(Color color) =>
        ((uint)color.A << 24) | ((uint)Premultiply(color.R, color.A) << 16) |
        ((uint)Premultiply(color.G, color.A) << 8) | Premultiply(color.B, color.A);

    /// <summary>
    /// Blends the three colour channels only; alpha comes from the first word. Each channel adds
    /// 0.5 before truncation to round, and clamping keeps it in 0..255 when the edge tolerance lets
    /// a weight dip slightly below zero.
    /// </summary>
    private static uint Interpolate(uint first, uint second, uint third, float firstWeight, float secondWeight, float thirdWeight)
    {
        static uint Channel(uint a, uint b, uint c, int shift, float wa, float wb, float wc)
            => (uint)(Math.Clamp((int)((((a >> shift) & 255) * wa) + (((b >> shift) & 255) * wb) + (((c >> shift) & 255) * wc) + 0.5f), 0, 255) << shift);
        return (first & 0xFF000000) | Channel(first, second, third, 16, firstWeight, secondWeight, thirdWeight)
            | Channel(first, second, third, 8, firstWeight, secondWeight, thirdWeight)
            | Channel(first, second, third, 0, firstWeight, secondWeight, thirdWeight);
    }

    /// <summary>ピクセルに書き込まれた属性を返す。(x,y)の境界はここでは検査しない。</summary>
    internal uint GetAttribute(int x, int y) => _attributes[y * Width + x];

    /// <summary>
    /// Widens [minimum, maximum] by where the edge meets the horizontal line y. Edges not spanning
    /// y are ignored, and a horizontal edge lying on y contributes both endpoints. Example: from
    /// (0,0) to (4,8) at y = 2 gives x = 0 + 2 / 8 * 4 = 1.
    /// </summary>
    private static void IncludeScanlineIntersection(in SoftwareRasterVertex first, in SoftwareRasterVertex second,
        double y, ref double minimum, ref double maximum)
    {
        if (y < Math.Min(first.Y, second.Y) || y > Math.Max(first.Y, second.Y))
        {
            return;
        }

        double height = second.Y - first.Y;
        if (height == 0)
        {
            minimum = Math.Min(minimum, Math.Min(first.X, second.X));
            maximum = Math.Max(maximum, Math.Max(first.X, second.X));
            return;
        }

        double value = first.X + ((y - first.Y) / height * (second.X - first.X));
        minimum = Math.Min(minimum, value);
        maximum = Math.Max(maximum, value);
    }

    /// <summary>Returns the pixel as an unpremultiplied Avalonia color.</summary>
    internal Color GetPixelColor(int x, int y)
    {
        if (x < 0 || x >= Width)
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        // Bytes are read as blue, green, red and alpha at offsets 0 to 3.
        int source = ((y * Width) + x) * 4;
        byte alpha = _pixels[source + 3];
        // Returning here keeps Unpremultiply from dividing by a zero alpha.
        if (alpha == 0)
        {
            return Colors.Transparent;
        }

        return Color.FromArgb(alpha,
            Unpremultiply(_pixels[source + 2], alpha),
            Unpremultiply(_pixels[source + 1], alpha),
            Unpremultiply(_pixels[source], alpha));
    }

    /// <summary>Copies the premultiplied BGRA rows into the target buffer.
    /// Each target row may have padding (rowBytes ≥ Width×4).</summary>
    internal void CopyTo(IntPtr address, int rowBytes)
    {
        // rowBytes is the destination stride and must hold at least one full row of Width * 4
        // bytes.
        if (address == IntPtr.Zero || rowBytes < Width * 4)
        {
            throw new ArgumentException("目标帧缓冲无效。", nameof(address));
        }

        int rowLength = Width * 4;
        for (int row = 0; row < Height; row++)
        {
            // Source rows are contiguous, so each copy reads from row * rowLength and writes row *
            // rowBytes into the destination, leaving any padding untouched.
            Marshal.Copy(_pixels, row * rowLength, IntPtr.Add(address, row * rowBytes), rowLength);
        }
    }

    /// <summary>
    /// Copies each pixel of other that is nearer than this buffer's pixel, together with its colour
    /// and attribute, then unions the written bounds. With preferLaterAtEqualDepth set, other also
    /// wins ties; otherwise ties keep this buffer's pixel. Only the other buffer's written
    /// rectangle is visited.
    /// </summary>
    internal void MergeNearest(SoftwareTriangleDepthBuffer other, bool preferLaterAtEqualDepth = true)
    {
        if (other.Width != Width || other.Height != Height)
        {
            throw new ArgumentException("深度缓冲尺寸不一致。", nameof(other));
        }
        // The occlusion count is summed even when other wrote nothing.
        OccludedPrimitiveCount += other.OccludedPrimitiveCount;
        if (other._maximumX < 0 || other._maximumY < 0)
        {
            return;
        }

        Span<uint> pixels = MemoryMarshal.Cast<byte, uint>(_pixels.AsSpan());
        ReadOnlySpan<uint> sourcePixels = MemoryMarshal.Cast<byte, uint>(other._pixels);
        Span<uint> attributes = _attributes;
        ReadOnlySpan<uint> sourceAttributes = other._attributes;
        for (int y = other._minimumY; y <= other._maximumY; y++)
        {
            int index = y * Width + other._minimumX;
            int end = (y * Width) + other._maximumX + 1;
            // The vector loop handles whole Vector<float>.Count-wide chunks inside the row span;
            // the scalar loop below finishes the remainder, or the whole span without hardware
            // acceleration.
            if (Vector.IsHardwareAccelerated)
            {
                int preferredWidth = Vector<float>.Count;
                for (; index <= end - preferredWidth; index += preferredWidth)
                {
                    var destinationDepth = new Vector<float>(_depths, index);
                    var sourceDepth = new Vector<float>(other._depths, index);
                    // The comparison yields all-ones lanes where the source wins; reinterpreted as
                    // uint, the same mask selects colours and attributes, so the three arrays stay
                    // consistent per pixel.
                    Vector<int> selectSource = preferLaterAtEqualDepth
                        ? Vector.GreaterThanOrEqual(sourceDepth, destinationDepth)
                        : Vector.GreaterThan(sourceDepth, destinationDepth);
                    Vector.ConditionalSelect(selectSource, sourceDepth, destinationDepth).CopyTo(_depths, index);

                    Vector<uint> selectColor = Vector.AsVectorUInt32(selectSource);
                    var destinationColor = new Vector<uint>(pixels.Slice(index));
                    var sourceColor = new Vector<uint>(sourcePixels.Slice(index));
                    Vector.ConditionalSelect(selectColor, sourceColor, destinationColor).CopyTo(pixels.Slice(index));
                    var destinationAttribute = new Vector<uint>(attributes.Slice(index));
                    var sourceAttribute = new Vector<uint>(sourceAttributes.Slice(index));
                    Vector.ConditionalSelect(selectColor, sourceAttribute, destinationAttribute).CopyTo(attributes.Slice(index));
                }
            }

            for (; index < end; index++)
            {
                // Same rule as the vector mask: skip when the source is farther, or equal without
                // the tie preference.
                if (other._depths[index] < _depths[index]
                    || (!preferLaterAtEqualDepth && other._depths[index] == _depths[index]))
                {
                    continue;
                }
                _depths[index] = other._depths[index];
                pixels[index] = sourcePixels[index];
                attributes[index] = sourceAttributes[index];
            }
        }
        IncludeBounds(other._minimumX, other._minimumY, other._maximumX, other._maximumY);
    }

    /// <summary>
    /// Premultiplies by truncating integer division and turns the width into a radius by rounding
    /// half the width to even. Width 2 gives radius 1, a 3-pixel square per sample; width 1 gives
    /// radius 0, a single pixel.
    /// </summary>
    internal void RasterizeLine(in SoftwareRasterVertex first, in SoftwareRasterVertex second,
        Color color, double width = 1)
        => RasterizeLine(first, second, (uint)color.A << 24
            | ((uint)(color.R * color.A / 255) << 16) | ((uint)(color.G * color.A / 255) << 8)
            | ((uint)color.B * color.A / 255), Math.Clamp((int)Math.Round(width / 2d), 0, MaximumLineRadius));

    /// <summary>
    /// Stamps a (2 * radius + 1)-pixel square at evenly spaced points between the endpoints,
    /// clipped to the buffer, with depth interpolated linearly. Pixels are written when depth is
    /// greater than or equal to the stored one, so a line beats a triangle at equal depth; the
    /// attribute is reset to zero.
    /// </summary>
    internal void RasterizeLine(in SoftwareRasterVertex first, in SoftwareRasterVertex second,
        uint packedColor, int radius)
    {
        if (radius < 0 || radius > MaximumLineRadius)
        {
            throw new ArgumentOutOfRangeException(nameof(radius));
        }
        if (Width <= 0 || Height <= 0
            || !double.IsFinite(first.X) || !double.IsFinite(first.Y)
            || !double.IsFinite(second.X) || !double.IsFinite(second.Y)
            || !double.IsFinite(first.Depth) || !double.IsFinite(second.Depth))
        {
            return;
        }

        double dx = second.X - first.X, dy = second.Y - first.Y;
        double near = 0, far = 1;
        // Parametric clipping against one boundary: p is the rate at which the distance to the
        // boundary shrinks per unit t, and q is that distance at t = 0. It narrows [near, far] and
        // fails when the interval empties; p = 0 means the segment is parallel and is kept only if
        // it starts inside.
        bool Clip(double p, double q)
        {
            if (p == 0)
            {
                return q >= 0;
            }

            double value = q / p;
            if (p < 0)
            {
                if (value > far)
                {
                    return false;
                }
                near = Math.Max(near, value);
            }
            else
            {
                if (value < near)
                {
                    return false;
                }
                far = Math.Min(far, value);
            }
            return true;
        }
        // Clipping runs only when an endpoint lies outside [0, Width - 1] x [0, Height - 1];
        // otherwise near and far stay 0 and 1.
        if (first.X < 0 || first.X > Width - 1 || first.Y < 0 || first.Y > Height - 1
            || second.X < 0 || second.X > Width - 1 || second.Y < 0 || second.Y > Height - 1)
        {
            if (!Clip(-dx, first.X) || !Clip(dx, (Width - 1) - first.X)
                || !Clip(-dy, first.Y) || !Clip(dy, (Height - 1) - first.Y))
            {
                return;
            }
        }

        // One step per pixel along the major axis of the visible part: a clipped span with dx = 10
        // and dy = 3 gives 10 steps and 11 samples.
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)) * (far - near)));
        // Bounds are widened by the clipped segment's box grown by radius, unless both unclipped
        // endpoints already lie inside the recorded bounds shrunk by radius.
        if (first.X < _minimumX + radius || first.X > _maximumX - radius
            || first.Y < _minimumY + radius || first.Y > _maximumY - radius
            || second.X < _minimumX + radius || second.X > _maximumX - radius
            || second.Y < _minimumY + radius || second.Y > _maximumY - radius)
        {
            double clippedStartX = first.X + near * dx, clippedStartY = first.Y + near * dy,
                   clippedEndX = first.X + far * dx, clippedEndY = first.Y + far * dy;
            IncludeBounds(Math.Max(0, (int)Math.Floor(Math.Min(clippedStartX, clippedEndX)) - radius),
                Math.Max(0, (int)Math.Floor(Math.Min(clippedStartY, clippedEndY)) - radius),
                Math.Min(Width - 1, (int)Math.Ceiling(Math.Max(clippedStartX, clippedEndX)) + radius),
                Math.Min(Height - 1, (int)Math.Ceiling(Math.Max(clippedStartY, clippedEndY)) + radius));
        }
        Span<uint> pixels = MemoryMarshal.Cast<byte, uint>(_pixels.AsSpan());
        for (int step = 0; step <= steps; step++)
        {
            // t runs from near to far inclusive, so the first and last samples are the clipped
            // endpoints.
            double t = near + ((far - near) * step / steps);
            int centerX = (int)Math.Round(first.X + (t * dx));
            int centerY = (int)Math.Round(first.Y + (t * dy));
            float depth = (float)(first.Depth + (t * (second.Depth - first.Depth)));
            if (steps == 1 && step == 0)
            {
                // When both samples land on the same pixel, keep the nearer depth and draw it once.
                double endpoint = near + (far - near);
                int endpointX = (int)Math.Round(first.X + (endpoint * dx));
                int endpointY = (int)Math.Round(first.Y + (endpoint * dy));
                if (centerX == endpointX && centerY == endpointY)
                {
                    float endpointDepth = (float)(first.Depth + (endpoint * (second.Depth - first.Depth)));
                    if (float.IsFinite(endpointDepth) && (!float.IsFinite(depth) || endpointDepth > depth))
                    {
                        depth = endpointDepth;
                    }
                    // Setting step to 1 ends the loop after this sample, so the shared pixel is
                    // stamped once.
                    step = 1;
                }
            }
            // Casting a very large double depth to float can still give infinity; such samples are
            // skipped.
            if (!float.IsFinite(depth))
            {
                continue;
            }
            int top = Math.Max(0, centerY - radius), bottom = Math.Min(Height - 1, centerY + radius);
            int left = Math.Max(0, centerX - radius), right = Math.Min(Width - 1, centerX + radius);
            for (int y = top; y <= bottom; y++)
            {
                // A 3-pixel-wide row, the radius-1 case away from the borders, is written without
                // the inner loop, using the same greater-or-equal test.
                if (right - left == 2)
                {
                    int index = (y * Width) + left;
                    if (depth >= _depths[index]) { _depths[index] = depth; pixels[index] = packedColor; _attributes[index] = 0; }
                    index++;
                    if (depth >= _depths[index]) { _depths[index] = depth; pixels[index] = packedColor; _attributes[index] = 0; }
                    index++;
                    if (depth >= _depths[index]) { _depths[index] = depth; pixels[index] = packedColor; _attributes[index] = 0; }
                    continue;
                }
                int rowEnd = (y * Width) + right;
                for (int index = (y * Width) + left; index <= rowEnd; index++)
                {
                    if (depth < _depths[index])
                    {
                        continue;
                    }
                    _depths[index] = depth;
                    pixels[index] = packedColor;
                    _attributes[index] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Unions the rectangle into the written bounds; from the empty state the first call sets them
    /// outright.
    /// </summary>
    private void IncludeBounds(int minimumX, int minimumY, int maximumX, int maximumY)
    {
        _minimumX = Math.Min(_minimumX, minimumX);
        _minimumY = Math.Min(_minimumY, minimumY);
        _maximumX = Math.Max(_maximumX, maximumX);
        _maximumY = Math.Max(_maximumY, maximumY);
    }

    /// <summary>矩形内の全画素が指定深度より手前の描写で覆われているかを返す。
    /// 4096画素を超える矩形や範囲外の矩形は覆われていないものとして扱う。</summary>
    internal bool IsRectangleOccluded(int left, int top, int right, int bottom, float nearestPossibleDepth)
    {
        // A non-finite threshold is never reported as occluded.
        if (!float.IsFinite(nearestPossibleDepth))
        {
            return false;
        }
        // An empty rectangle has nothing to cover and counts as occluded.
        if (left > right || top > bottom)
        {
            return true;
        }
        if (left < 0 || top < 0 || right >= Width || bottom >= Height)
        {
            return false;
        }
        // Widened to long so the area cannot overflow; 64 x 64 = 4096 pixels still passes, 65 x 64
        // does not.
        if ((long)(right - left + 1) * (bottom - top + 1) > 4096)
        {
            return false;
        }

        // A pixel covers only when its depth is strictly greater than the threshold; any lane at
        // or below it ends the search with false.
        var farthest = new Vector<float>(nearestPossibleDepth);
        int vectorWidth = Vector<float>.Count;
        for (int y = top; y <= bottom; y++)
        {
            int offset = (y * Width) + left;
            int end = (y * Width) + right + 1;
            for (; offset <= end - vectorWidth; offset += vectorWidth)
            {
                var depths = new Vector<float>(_depths, offset);
                if (Vector.LessThanOrEqualAny(depths, farthest))
                {
                    return false;
                }
            }
            for (; offset < end; offset++)
            {
                if (_depths[offset] <= nearestPossibleDepth)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Two-dimensional cross product of (point - first) and (second - first): zero on the line
    /// through both vertices, with the sign telling which side the point is on.
    /// </summary>
    private static double Edge(in SoftwareRasterVertex first, in SoftwareRasterVertex second, double x, double y)
        => (x - first.X) * (second.Y - first.Y) - (y - first.Y) * (second.X - first.X);

    /// <summary>
    /// Rounds to nearest by adding 127 before dividing by 255.
    /// </summary>
    private static byte Premultiply(byte component, byte alpha) => (byte)((component * alpha + 127) / 255);

    /// <summary>
    /// Inverse of Premultiply with rounding; alpha must be non-zero. E.g. 128 at alpha 128 gives
    /// (128 * 255 + 64) / 128 = 255.
    /// </summary>
    private static byte Unpremultiply(byte component, byte alpha)
        => (byte)Math.Clamp((component * 255 + alpha / 2) / alpha, 0, 255);
}
