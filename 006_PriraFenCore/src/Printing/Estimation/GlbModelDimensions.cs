/*
 * Carries a mesh's bounding-box size per axis, its triangle count, and the box's minimum and
 * maximum corners.
 */
using System.Buffers.Text;
using System.Numerics;

namespace PriraFen.Core.Printing.Estimation;

public sealed record GlbModelDimensions(float X, float Y, float Z, int TriangleCount)
{
    public Vector3 Minimum { get; init; }

    public Vector3 Maximum { get; init; }
}
