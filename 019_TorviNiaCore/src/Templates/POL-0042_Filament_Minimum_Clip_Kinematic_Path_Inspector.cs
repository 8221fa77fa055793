/*
 * Immutable records that carry the results of a path check: a sample count, hit, maybe and press
 * lists, a closest-approach entry, text series, poses, a space need and a min/max box per axis.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record BagClipPathClose(int Progress, int Phase, double Gap, string What, string Field);

public sealed record BagClipPath(
    int Samples,
    IReadOnlyList<BagClipPathHit> Hits,
    IReadOnlyList<BagClipPathMaybe> Maybes,
    IReadOnlyList<BagClipPathPress> Press,
    BagClipPathClose Close,
    IReadOnlyList<string> Series);

public sealed record BagClipPathPose(double Progress, int Phase, double Dx, string Bag, double A, double Yc);

public sealed record BagClipSpace(double Need, string Direction, double? Available);

public sealed record BagClipEnvelope(double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Builds a new array on each read; each extent is max minus min, so X0=1 and X1=4 give 3, and
    /// a reversed pair gives a negative size.
    /// </summary>
    public double[] Size => new[] { X1 - X0, Y1 - Y0, Z1 - Z0 };

    /// <summary>
    /// Reads b in the order X0, X1, Y0, Y1, Z0, Z1; an array shorter than six throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static BagClipEnvelope Of(double[] b) => new(b[0], b[1], b[2], b[3], b[4], b[5]);
}
