/*
 * Tests whether a triangle is degenerate and derives a unit face normal from three corner points.
 * TryGetUnitNormal runs IsDegenerate first, so it only divides by a cross-product length that
 * passed the size-relative test.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Geometry;

/// <summary>
/// Shared triangle degeneracy rule.
/// The tolerance is relative to the longest edge, so a collapsed triangle is rejected
/// independently of the model's size.
/// </summary>
public static class CadTriangleGeometry
{
    const double RelativeAreaSquaredTolerance = 1e-20d;

    public static bool IsDegenerate(CadVector3 first, CadVector3 second, CadVector3 third)
    {
        var firstEdge = second - first;
        var secondEdge = third - first;
        var opposingEdge = third - second;
        // The squared lengths of all three edges are compared, so the tolerance follows the
        // longest edge. A NaN or infinite coordinate, or three coincident points, makes this
        // non-finite or zero, and the triangle counts as degenerate.
        var maximumReference = Math.Max(Dot(firstEdge, firstEdge), Math.Max(Dot(secondEdge, secondEdge), Dot(opposingEdge, opposingEdge)));
        if (!double.IsFinite(maximumReference) || maximumReference <= 0d) {
            return true;
        }
        var cross = new CadVector3(
            firstEdge.Y * secondEdge.Z - firstEdge.Z * secondEdge.Y,
            firstEdge.Z * secondEdge.X - firstEdge.X * secondEdge.Z,
            firstEdge.X * secondEdge.Y - firstEdge.Y * secondEdge.X);
        // Both sides grow with the fourth power of model size, so the test does not depend on
        // scale. With a longest edge of 1, the cross product may be at most 1e-10 long.
        var tolerance = maximumReference * maximumReference * RelativeAreaSquaredTolerance;
        return Dot(cross, cross) <= tolerance;
    }

    public static bool TryGetUnitNormal(CadVector3 first, CadVector3 second, CadVector3 third, out CadVector3 normal)
    {
        if (IsDegenerate(first, second, third)) {
            normal = CadVector3.Zero;
            return false;
        }
        var firstEdge = second - first;
        var secondEdge = third - first;
        var cross = new CadVector3(
            firstEdge.Y * secondEdge.Z - firstEdge.Z * secondEdge.Y,
            firstEdge.Z * secondEdge.X - firstEdge.X * secondEdge.Z,
            firstEdge.X * secondEdge.Y - firstEdge.Y * secondEdge.X);
        var length = Math.Sqrt(Dot(cross, cross));
        // The normal follows the right-hand rule for the vertex order first, second, third.
        normal = new CadVector3(cross.X / length, cross.Y / length, cross.Z / length);
        return true;
    }

    static double Dot(CadVector3 first, CadVector3 second) => first.X * second.X + first.Y * second.Y + first.Z * second.Z;
}
