/*
 * A slice at one Z holds closed loops with area and centroid, plus a count named Open. IsRing
 * needs exactly two loops and none open.
 */
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Bushing;

public sealed record BushingSliceLoop(
    IReadOnlyList<CadVector2> Points, double Area, CadVector2 Centroid);

public sealed record BushingSlice(
    double Z, IReadOnlyList<BushingSliceLoop> Loops, int Open)
{
    public bool IsRing => Loops.Count == 2 && Open == 0;
}
