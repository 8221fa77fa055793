/*
 * Post-processes a rendered software depth buffer in place: it finds feature edges and silhouettes
 * from per-pixel depth and packed attributes, darkens or fades those pixels, then paints a
 * two-tone outline around selected objects. Apply is the entry point. MarkEdges fills one mark
 * byte per pixel of the written region in parallel row chunks, and Apply then rewrites the colour
 * words from those marks. DrawSelectionOutline runs last, so its colours overwrite any darkening
 * on the same pixels. All three read Depths, Attributes and PixelWords at the same index y * Width
 * + x, so those arrays must share the buffer's dimensions.
 */
using System.Numerics;
using Avalonia;
namespace Brinelor.Desktop.App.Controls;
internal static class SoftwareEdgePass
{
    /// <summary>
    /// Factor applied to the premultiplied colour channels of feature-edge pixels; alpha is left
    /// unchanged, so 0.45 keeps 45 percent of each channel.
    /// </summary>
    internal const float EdgeDarkening = 0.45f;
    internal const float CreaseAngleDegrees = 35f;
    /// <summary>
    /// Mark byte layout: bit 0 flags a feature or depth edge, bit 1 a silhouette against empty
    /// pixels, and bits 2 to 7 hold the count of empty neighbours that SilhouetteAlpha turns into a
    /// fade.
    /// </summary>
    private const byte EdgeMark = 1, SilhouetteMark = 2;
    /// <summary>
    /// Neighbouring normals whose dot product falls below this value, about 0.819 for 35 degrees,
    /// differ by more than the crease angle.
    /// </summary>
    private static readonly float CreaseCos = MathF.Cos(CreaseAngleDegrees * MathF.PI / 180f);
    private static readonly float[] GradientTable = BuildGradientTable();
    /// <summary>
    /// Offsets for the eight neighbours: entries 0 to 3 are the axis steps +x, -x, +y, -y, and 4 to
    /// 7 are the diagonals; both passes rely on the axis steps coming first.
    /// </summary>
    private static readonly int[] DirectionX = [1, -1, 0, 0, 1, 1, -1, -1];
    private static readonly int[] DirectionY = [0, 0, 1, -1, 1, -1, 1, -1];
    internal static void Apply(SoftwareTriangleDepthBuffer buffer, in SoftwareEdgePassSettings settings, CancellationToken cancellationToken)
    {
        // With no requested work or an empty buffer, this returns before the selection outline
        // too.
        if (!settings.HasWork || buffer.Width <= 0 || buffer.Height <= 0) return;
        // An inverted written-bounds box means nothing was drawn, so there is no edge to find.
        var bounds = buffer.WrittenBounds; int left = bounds.MinimumX, top = bounds.MinimumY, right = bounds.MaximumX, bottom = bounds.MaximumY; if (right < left || bottom < top) return;
        // The region is grown by one pixel on each side and clamped to the image, e.g. bounds
        // 10..20 on a 21-pixel-wide image become 9..20.
        left = Math.Max(0, left - 1); top = Math.Max(0, top - 1); right = Math.Min(buffer.Width - 1, right + 1); bottom = Math.Min(buffer.Height - 1, bottom + 1);
        // checked turns an overflowing region size into an OverflowException rather than a wrong
        // array length.
        int width = buffer.Width, regionWidth = right - left + 1, regionHeight = bottom - top + 1, totalPixels = checked(regionWidth * regionHeight);
        // One mark byte per region pixel, row-major from (left, top); zero means the pixel is left
        // untouched.
        var marks = new byte[totalPixels];
        // Marks are only computed when an option that reads them is on; otherwise the loop below
        // sees only zeros.
        if (settings.FeatureEdges || settings.SoftenSilhouettes) MarkEdges(buffer, settings, left, top, right, bottom, marks, cancellationToken);
        var pixels = buffer.PixelWords; var attributes = buffer.Attributes;
        for (int y = top; y <= bottom; y++)
        {
            // Cancellation is polled once every 64 rows, when the low six bits of y are zero.
            if ((y & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
            int markRow = (y - top) * regionWidth;
            for (int x = left; x <= right; x++)
            {
                byte mark = marks[markRow + x - left]; if (mark == 0) continue;
                int index = y * width + x;
                // Darkens the colour channels only; Scale keeps alpha when its alpha argument
                // stays at 1.
                if ((mark & EdgeMark) != 0 && settings.FeatureEdges) pixels[index] = Scale(pixels[index], EdgeDarkening);
                // Fades colour and alpha together so the word stays premultiplied; pixels with a
                // zero attribute word are not faded.
                if ((mark & SilhouetteMark) != 0 && settings.SoftenSilhouettes && attributes[index] != 0)
                    pixels[index] = Scale(pixels[index], 1f, SilhouetteAlpha(mark));
            }
        }
        if (settings.SelectedObjectIds.Count > 0) DrawSelectionOutline(buffer, settings, cancellationToken);
    }
    /// <summary>
    /// Reads the empty-neighbour count from bits 2 to 7 and removes 0.1 of opacity per neighbour,
    /// clamped to 0.6..1: one empty neighbour gives 0.9, three give 0.7, four or more give 0.6.
    /// </summary>
    private static float SilhouetteAlpha(byte mark) => Math.Clamp(1f - ((mark >> 2) * 0.1f), 0.6f, 1f);
    /// <summary>
    /// Marks each attributed pixel that has an empty neighbour with non-finite depth, a neighbour
    /// of another object with no greater depth, a crease, or a depth step larger than its slope
    /// allows. Rows are split into up to eight chunks, and each chunk writes only its own rows of
    /// edges, so the parallel writes do not overlap.
    /// </summary>
    private static void MarkEdges(SoftwareTriangleDepthBuffer buffer, SoftwareEdgePassSettings settings, int left, int top, int right, int bottom, byte[] edges, CancellationToken cancellationToken)
    {
        int width = buffer.Width, height = buffer.Height, regionWidth = right - left + 1;
        // PixelsPerUnit is floored at 1e-6 so a zero or negative value cannot make the threshold
        // divisor zero.
        float texelsPerUnit = (float)Math.Max(1e-6d, settings.PixelsPerUnit); bool thick = settings.ThickCreases;
        int rows = bottom - top + 1, chunks = Math.Clamp(Environment.ProcessorCount, 1, 8);
        Parallel.For(0, chunks, new ParallelOptions
        {
            CancellationToken = cancellationToken, MaxDegreeOfParallelism = chunks
        }, chunk =>
        {
            ReadOnlySpan<float> depths = buffer.Depths; ReadOnlySpan<uint> attributes = buffer.Attributes;
            // The row split is done in long to avoid overflow; with 10 rows and 4 chunks the
            // ranges are [0,2), [2,5), [5,7) and [7,10) relative to top, covering every row once.
            int first = top + (int)((long)rows * chunk / chunks), end = top + (int)((long)rows * (chunk + 1) / chunks);
            for (int y = first; y < end; y++)
            {
                if ((y & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
                for (int x = left; x <= right; x++)
                {
                    // Pixels with a zero attribute word carry no surface and get no mark.
                    int index = y * width + x; uint packed = attributes[index]; if (packed == 0) continue;
                    float depth = depths[index];
                    int object0 = SoftwarePixelAttribute.ObjectId(packed);
                    Vector3 normal0 = SoftwarePixelAttribute.Normal(packed);
                    // Slope of this pixel's surface from its normal, used to widen the depth-step
                    // threshold on steep faces.
                    float grad0 = GradientTable[packed & 0xFFFF];
                    int missing = 0; bool depthEdge = false;
                    for (int direction = 0; direction < 8; direction++)
                    {
                        int x1 = x + DirectionX[direction], y1 = y + DirectionY[direction];
                        // Only neighbours outside the whole image are skipped; neighbours outside
                        // the region but inside the image are still read.
                        if (x1 < 0 || y1 < 0 || x1 >= width || y1 >= height) continue;
                        int neighborIndex = y1 * width + x1; uint n = attributes[neighborIndex];
                        if (n == 0)
                        {
                            // An empty neighbour counts towards the silhouette only when its depth
                            // is NaN or infinite; empty neighbours with a finite depth are
                            // ignored.
                            if (!float.IsFinite(depths[neighborIndex])) missing++;
                            continue;
                        }
                        // Diagonal neighbours only feed the empty-neighbour count, and once a
                        // depth edge is found the remaining axis neighbours are not compared.
                        if (direction >= 4 || depthEdge) continue;
                        // silhouette holds when this pixel's depth is not smaller than the
                        // neighbour's, so across a step only the side with the larger depth gets
                        // marked.
                        float nDepth = depths[neighborIndex]; bool silhouette = depth >= nDepth;
                        if (n == packed)
                        {
                            // Identical attribute words make an edge only when the depth step
                            // exceeds (2 * gradient + 1.5) / PixelsPerUnit: at 10 pixels per unit,
                            // gradient 0 needs a step above 0.15 and gradient 1 above 0.35.
                            if (silhouette && depth - nDepth > (2f * grad0 + 1.5) / texelsPerUnit) depthEdge = true;
                        }
                        else if (SoftwarePixelAttribute.ObjectId(n) != object0)
                        {
                            depthEdge = silhouette;
                        }
                        else if (Vector3.Dot(normal0, SoftwarePixelAttribute.Normal(n)) < CreaseCos)
                        {
                            // Without ThickCreases a crease is marked only from the +x and +y
                            // neighbours, so it is one pixel wide instead of covering both sides.
                            depthEdge = thick || direction == 0 || direction == 2;
                        }
                        else
                        {
                            // Same object with similar normals: the threshold uses the steeper of
                            // the two slopes.
                            float grad1 = MathF.Max(grad0, GradientTable[n & 0xFFFF]);
                            if (silhouette && depth - nDepth > (2f * grad1 + 1.5) / texelsPerUnit) depthEdge = true;
                        }
                    }
                    byte mark = 0;
                    // Any empty neighbour sets both edge and silhouette bits and stores the count
                    // capped at 63 to fit six bits; three empty neighbours give 1 | 2 | 12 = 15.
                    if (missing > 0) mark |= (byte)(EdgeMark | SilhouetteMark | (Math.Min(missing, 63) << 2));
                    if (depthEdge) mark |= EdgeMark;
                    if (mark != 0) edges[(y - top) * regionWidth + x - left] = mark;
                }
            }
        });
    }
    private static float[] BuildGradientTable()
    {
        // One entry per 16-bit value, looked up in MarkEdges with the low 16 bits of an attribute
        // word and computed from SoftwarePixelAttribute.Normal of that value.
        var values = new float[65536];
        for (int index = 0; index < values.Length; index++)
        {
            var normal = SoftwarePixelAttribute.Normal((uint)index);
            // (|x| + |y|) / z is the depth change per screen step of a plane with that normal; z
            // is floored at 0.08 so edge-on and back-facing normals stay finite: (0, 0, 1) gives
            // 0, (0.6, 0, 0.8) gives 0.75 and (1, 0, 0) gives 12.5.
            values[index] = (MathF.Abs(normal.X) + MathF.Abs(normal.Y)) / MathF.Max(normal.Z, 0.08f);
        }
        return values;
    }
    // Selection outline: seeds on the boundary of selected pixels are flooded outwards by distance and
    // painted with the inner colour up to InnerHalfWidth and the outer colour up to OuterHalfWidth.
    private static void DrawSelectionOutline(SoftwareTriangleDepthBuffer buffer, in SoftwareEdgePassSettings settings,
        CancellationToken cancellationToken)
    {
        int width = buffer.Width, height = buffer.Height;
        ReadOnlySpan<float> depths = buffer.Depths; ReadOnlySpan<uint> attributes = buffer.Attributes;
        // Flags indexed by object id; id 0 and out-of-range ids in the settings are skipped, so
        // object id 0 is never selected.
        var selected = new bool[ushort.MaxValue + 1];
        foreach (int objectId in settings.SelectedObjectIds) if (objectId > 0 && objectId < selected.Length) selected[objectId] = true;
        var expansionBounds = buffer.WrittenBounds; int left = expansionBounds.MinimumX, top = expansionBounds.MinimumY, right = expansionBounds.MaximumX, bottom = expansionBounds.MaximumY;
        if (right < left) return;
        left = Math.Max(0, left); top = Math.Max(0, top); right = Math.Min(width - 1, right); bottom = Math.Min(height - 1, bottom);
        float outerDistance = (float)settings.OuterHalfWidth; float innerDistance = (float)settings.InnerHalfWidth;
        // Neighbourhood half-size in whole pixels; an outer half width of 2.5 gives 3.
        int radius = (int)Math.Ceiling(outerDistance);
        // Pass 1 (read-only, parallel per row-chunk): classify selected pixels and collect silhouette seeds.
        int rows = bottom - top + 1, chunks = Math.Clamp(Environment.ProcessorCount, 1, 8);
        // Each chunk fills its own list, so the parallel pass shares no writable state; the lists
        // are joined afterwards in chunk order.
        var chunkSeeds = new List<(int X, int Y, float Distance)>[chunks];
        int scanLeft = left, scanTop = top, scanRight = right;
        Parallel.For(0, chunks, new ParallelOptions
        {
            CancellationToken = cancellationToken, MaxDegreeOfParallelism = chunks
        }, chunk =>
        {
            ReadOnlySpan<float> depths = buffer.Depths; ReadOnlySpan<uint> attributes = buffer.Attributes;
            var seeds = new List<(int X, int Y, float Distance)>();
            int first = scanTop + (int)((long)rows * chunk / chunks), end = scanTop + (int)((long)rows * (chunk + 1) / chunks);
            // The first chunk starts one row above the written bounds and the last ends one row
            // below, and columns are widened by one, so unselected pixels just outside the bounds
            // can become seeds.
            int rowStart = Math.Max(0, first - (chunk == 0 ? 1 : 0));
            int rowEnd = Math.Min(height, end + (chunk == chunks - 1 ? 1 : 0));
            for (int y = rowStart; y < rowEnd; y++)
            {
                int x0 = Math.Max(0, scanLeft - 1), x1 = Math.Min(width - 1, scanRight + 1);
                for (int x = x0; x <= x1; x++)
                {
                    int index = y * width + x; uint mine = attributes[index];
                    bool mineSelected = selected[SoftwarePixelAttribute.ObjectId(mine)];
                    float boundary = float.NegativeInfinity;
                    for (int direction = 0; direction < 4; direction++)
                    {
                        int nx = x + DirectionX[direction], ny = y + DirectionY[direction];
                        bool neighborOutside = nx < 0 || ny < 0 || nx >= width || ny >= height;
                        // A selected pixel is a seed if an axis neighbour lies off the image, or
                        // is unselected and either empty or not deeper than this pixel; the seed
                        // carries this pixel's depth.
                        if (mineSelected)
                        {
                            if (neighborOutside) { boundary = MathF.Max(boundary, depths[index]); continue; }
                            int neighborIndex = ny * width + nx; uint neighbor = attributes[neighborIndex];
                            if (!selected[SoftwarePixelAttribute.ObjectId(neighbor)]
                                && (neighbor == 0 || !(depths[neighborIndex] > depths[index])))
                                boundary = MathF.Max(boundary, depths[index]);
                        }
                        else if (!neighborOutside)
                        {
                            // An unselected pixel is a seed if an axis neighbour is selected and
                            // this pixel is empty or not deeper than it; the seed then carries
                            // that selected neighbour's depth.
                            int neighborIndex = ny * width + nx;
                            if (selected[SoftwarePixelAttribute.ObjectId(attributes[neighborIndex])]
                                && (mine == 0 || !(depths[index] > depths[neighborIndex])))
                                boundary = MathF.Max(boundary, depths[neighborIndex]);
                        }
                    }
                    // A pixel becomes a seed only if at least one side qualified, and it keeps the
                    // largest depth found across those sides.
                    if (boundary > float.NegativeInfinity) seeds.Add((x, y, boundary));
                }
            }
            chunkSeeds[chunk] = seeds;
        });
        var seedList = chunkSeeds.SelectMany(list => list).ToList();
        // With no seeds there is nothing to outline.
        if (seedList.Count == 0) return;
        int seedLeft = int.MaxValue, seedTop = int.MaxValue, seedRight = -1, seedBottom = -1;
        foreach (var (x, y, _) in seedList) { seedLeft = Math.Min(seedLeft, x); seedRight = Math.Max(seedRight, x);
            seedTop = Math.Min(seedTop, y); seedBottom = Math.Max(seedBottom, y); }
        // Bounded distance flood over a local window large enough for the outer perimeter.
        int regionLeft = Math.Max(0, seedLeft - radius), regionTop = Math.Max(0, seedTop - radius);
        int regionRight = Math.Min(width - 1, seedRight + radius), regionBottom = Math.Min(height - 1, seedBottom + radius);
        int regionWidth = regionRight - regionLeft + 1, cells = checked(regionWidth * (regionBottom - regionTop + 1));
        var distance = new float[cells];
        var centerDistance = new float[cells];
        Array.Fill(distance, float.PositiveInfinity);
        var neighborhood = new List<(int X, int Y, float Distance)>();
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                // Adding 0.5 gives the seed pixel itself distance 0.5; with an outer half width of
                // 2.5, offset (2, 0) gives 2.5 and is kept, while (2, 1) gives about 2.74 and is
                // dropped.
                float d = 0.5f + MathF.Sqrt(dx * dx + (float)dy * dy);
                if (d <= outerDistance) neighborhood.Add((dx, dy, d));
            }
        foreach (var (x, y, boundary) in seedList)
            foreach (var (dx, dy, d) in neighborhood)
            {
                int nx = x + dx, ny = y + dy;
                if (nx < regionLeft || ny < regionTop || nx > regionRight || ny > regionBottom) continue;
                int ri = (ny - regionTop) * regionWidth + nx - regionLeft;
                // Each cell keeps the smallest distance from any seed, and on a tie the seed with
                // the larger depth wins; that depth is kept for the occlusion test below. The work
                // grows with the number of seeds times the neighbourhood size.
                if (d < distance[ri] || (d == distance[ri] && boundary > centerDistance[ri])) { distance[ri] = d; centerDistance[ri] = boundary; }
            }
        cancellationToken.ThrowIfCancellationRequested();
        var pixels = buffer.PixelWords;
        for (int row = 0; row < regionBottom - regionTop + 1; row++)
            for (int column = 0; column < regionWidth; column++)
            {
                int ri = row * regionWidth + column; float d = distance[ri];
                // Cells no seed reached still hold positive infinity and are skipped here.
                if (d > outerDistance) continue;
                int x = column + regionLeft, y = row + regionTop, index = y * width + x;
                uint hitMine = attributes[index];
                // Pixels of an unselected object whose depth exceeds the depth recorded for their
                // nearest seed are left unpainted.
                if (hitMine != 0 && !selected[SoftwarePixelAttribute.ObjectId(hitMine)] && depths[index] > centerDistance[ri]) continue;
                // The colour replaces the pixel word outright, with no blending.
                pixels[index] = d <= innerDistance ? settings.InnerColor : settings.OuterColor;
            }
    }
    /// <summary>
    /// Alpha is scaled by alpha only and each colour channel by factor * alpha, each rounded and
    /// clamped to 0..255; with factor 0.45 the word 0xFF804020 becomes 0xFF3A1D0E.
    /// </summary>
    private static uint Scale(uint premultiplied, float factor, float alpha = 1f)
    {
        uint Channel(uint value, int shift, float scale) => (uint)(Math.Clamp((int)(((value >> shift) & 255u) * scale + 0.5f), 0, 255) << shift);
        float channelScale = factor * alpha;
        return (uint)(Math.Clamp((int)(((premultiplied >> 24) & 255u) * alpha + 0.5f), 0, 255) << 24)
            | Channel(premultiplied, 16, channelScale) | Channel(premultiplied, 8, channelScale) | Channel(premultiplied, 0, channelScale);
    }
}
