/*
 * Builds the point lists used to hit-test picture-frame geometry, each paired with a flag saying
 * whether it forms a closed loop. One routine clips a polyline against a section plane and keeps
 * only the parts on its non-negative side. The other two build cylinder wireframes, one along Y
 * and one along Z, each shifted by the offset d.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Splits a polyline into the runs on the non-negative side of the plane. Each run comes back
    /// open, since clipping breaks the loop.
    /// </summary>
    // Contours within this distance of the section plane count as lying on it.
    private const double SectionWorldToleranceMm = 1e-6;

    // Signed distance of a point from the section plane (Normal·p = D, as PictureFrameGenerator.BuildSection
    // places it); the kept side is non-negative.
    private static double PictureFrameSectionSide(PictureFrameSectionPlane plane, CadVector3 point)
        => plane.Normal.X * point.X + plane.Normal.Y * point.Y + plane.Normal.Z * point.Z - plane.D;

    private static IEnumerable<ValueTuple<CadVector3[], bool>> BuildSectionGraphicsHitSegments(
        PictureFrameSectionPlane plane,
        CadVector3[] points,
        bool closed)
    {
        if (plane == null || points.Length < 2)
        {
            yield return (points, closed);
            yield break;
        }

        // Repeating the first point at the end lets the loop's closing edge be clipped like any
        // other edge.
        CadVector3[] scanPoints = closed ? [.. points, points[0]] : points;
        // A contour lying within tolerance of the plane is returned unchanged, because tiny
        // negative distances would otherwise drop some of its points.
        if (scanPoints.All(point => Math.Abs(PictureFrameSectionSide(plane, point)) <= SectionWorldToleranceMm))
        {
            yield return (points, closed);
            yield break;
        }

        var current = new List<CadVector3>();
        for (int index = 0; index < scanPoints.Length; index++)
        {
            CadVector3 point = scanPoints[index];
            double value = PictureFrameSectionSide(plane, point);
            if (index > 0)
            {
                CadVector3 previous = scanPoints[index - 1];
                double previousValue = PictureFrameSectionSide(plane, previous);
                // The edge crosses the plane only when the signs differ. The 1e-12 guard keeps the
                // division below from using a near-zero denominator.
                if ((previousValue >= 0d) != (value >= 0d) && Math.Abs(previousValue - value) > 1e-12)
                {
                    // The fraction of the way from previous to point where the distance reaches
                    // zero. For distances 2 and -1, parameter = 2/(2-(-1)) = 2/3.
                    double parameter = previousValue / (previousValue - value);
                    CadVector3 crossing = new(
                        previous.X + (point.X - previous.X) * parameter,
                        previous.Y + (point.Y - previous.Y) * parameter,
                        previous.Z + (point.Z - previous.Z) * parameter);
                    current.Add(crossing);
                    // When the edge leaves the kept side, the crossing ends the current run. When
                    // it enters, the crossing starts a new run, and the point itself is added
                    // below.
                    if (value < 0d)
                    {
                        if (current.Count >= 2) yield return (current.ToArray(), false);
                        current = new List<CadVector3>();
                    }
                }
            }

            // A distance of exactly zero counts as the kept side.
            if (value >= 0d) current.Add(point);
        }

        // A closed input that stays entirely on the kept side comes out here with its first point
        // repeated and is flagged open.
        if (current.Count >= 2) yield return (current.ToArray(), false);
    }

    private static IEnumerable<ValueTuple<CadVector3[], bool>> EnumerateBoxHitSegments(
        double x,
        double z,
        double r,
        (double X, double Y, double Z) d,
        double y0,
        double y1)
    {
        // A negated comparison also rejects NaN, so a non-positive or NaN height or radius yields
        // no segments.
        if (!(y1 > y0) || !(r > 0)) yield break;

        CadVector3[] Ring(double ringY)
        {
            // Each ring has 32 points spaced 2π/32 apart and is flagged closed, so its first point
            // is not repeated.
            var ring = new CadVector3[32];
            for (int i = 0; i < ring.Length; i++)
            {
                double angle = 2d * Math.PI * i / ring.Length;
                ring[i] = new CadVector3(x + r * Math.Cos(angle) + d.X, ringY + d.Y, z + r * Math.Sin(angle) + d.Z);
            }
            return ring;
        }

        yield return (Ring(y0), true);
        yield return (Ring(y1), true);
        // The two straight side lines sit at x−r and x+r, at depth z, and run from y0 to y1.
        yield return ([new CadVector3(x - r + d.X, y0 + d.Y, z + d.Z), new CadVector3(x - r + d.X, y1 + d.Y, z + d.Z)], false);
        yield return ([new CadVector3(x + r + d.X, y0 + d.Y, z + d.Z), new CadVector3(x + r + d.X, y1 + d.Y, z + d.Z)], false);
    }

    private static IEnumerable<ValueTuple<CadVector3[], bool>> EnumerateGaskHoleHitSegments(
        double x,
        double r,
        (double X, double Y, double Z) d,
        double z0,
        double z1,
        double y)
    {
        // Same guard as above, with the span taken along Z.
        if (!(z1 > z0) || !(r > 0)) yield break;

        CadVector3[] Ring(double ringZ)
        {
            var ring = new CadVector3[32];
            for (int i = 0; i < ring.Length; i++)
            {
                double angle = 2d * Math.PI * i / ring.Length;
                ring[i] = new CadVector3(x + r * Math.Cos(angle) + d.X, y + r * Math.Sin(angle) + d.Y, ringZ + d.Z);
            }
            return ring;
        }

        yield return (Ring(z0), true);
        yield return (Ring(z1), true);
        // The side lines here run along Z from z0 to z1, at x±r and height y.
        yield return ([new CadVector3(x - r + d.X, y + d.Y, z0 + d.Z), new CadVector3(x - r + d.X, y + d.Y, z1 + d.Z)], false);
        yield return ([new CadVector3(x + r + d.X, y + d.Y, z0 + d.Z), new CadVector3(x + r + d.X, y + d.Y, z1 + d.Z)], false);
    }
}
