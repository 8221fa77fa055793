/*
 * Reads triangles from a GLB stream and passes them to PrintGeometryAnalyzer.GetBounds with the
 * optional matrix and the minimum largest-edge size. It returns the box size, both corners and the
 * triangle count.
 */
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

public sealed class GlbModelInspector : IGlbModelInspector
{
    public async Task<GlbModelDimensions> InspectAsync(
        Stream glbStream,
        float minimumMaximumDimension,
        float[][]? meshMatrix = null,
        CancellationToken cancellationToken = default)
    {
        // NaN and infinity fail IsFinite, so they are rejected here together with negative values
        // before the stream is touched.
        if (minimumMaximumDimension < 0 || !float.IsFinite(minimumMaximumDimension))
        {
            throw new ArgumentOutOfRangeException(nameof(minimumMaximumDimension), "最小最大边尺寸必须是有限非负数。");
        }

        var triangles = await GlbMeshReader.ReadAsync(glbStream, cancellationToken).ConfigureAwait(false);
        var (minimum, maximum) = PrintGeometryAnalyzer.GetBounds(
            triangles,
            meshMatrix,
            minimumMaximumDimension,
            cancellationToken);
        // Subtracting the corners gives the size on each axis; minimum (1,2,3) and maximum (4,6,3)
        // give X 3, Y 4, Z 0.
        var size = maximum - minimum;

        return new GlbModelDimensions(size.X, size.Y, size.Z, triangles.Count)
        {
            Minimum = minimum,
            Maximum = maximum,
        };
    }
}
