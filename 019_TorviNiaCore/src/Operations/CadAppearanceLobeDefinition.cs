/*
 * Describes one elliptical lobe on the appearance mesh and checks it against that mesh's size and
 * sampling. The mesh definition calls Validate with its own width, depth and segment counts.
 */
using System.IO;

namespace TorviNia.Core.Operations;

public sealed record CadAppearanceLobeDefinition
{
    public double CenterX { get; init; }
    public double CenterY { get; init; }
    public double RadiusX { get; init; } = 12.0;
    public double RadiusY { get; init; } = 8.0;
    public double RotationDegrees { get; init; }
    public double Amplitude { get; init; }
    public double SkewX { get; init; }
    public double SkewY { get; init; }

    internal void Validate(double width, double depth, int uSegments, int vSegments)
    {
        // Skew is limited as a vector, so its length may be at most 0.9 (0.81 is 0.9 squared).
        if (!double.IsFinite(CenterX) || Math.Abs(CenterX) > 500.0 ||
            !double.IsFinite(CenterY) || Math.Abs(CenterY) > 500.0 ||
            !double.IsFinite(RadiusX) || RadiusX is < 0.1 or > 500.0 ||
            !double.IsFinite(RadiusY) || RadiusY is < 0.1 or > 500.0 ||
            !double.IsFinite(RotationDegrees) || RotationDegrees is < -360.0 or > 360.0 ||
            !double.IsFinite(Amplitude) || Amplitude is < -100.0 or > 100.0 ||
            !double.IsFinite(SkewX) || !double.IsFinite(SkewY) ||
            SkewX * SkewX + SkewY * SkewY > 0.81)
            throw new InvalidDataException("CAD_APPEARANCE_LOBE_PARAMETERS");
        double radians = RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        // These are the half-extents of the rotated ellipse's axis-aligned bounding box; at 90
        // degrees extentX equals RadiusY, for example 8 with the default radii.
        double extentX = Math.Sqrt(RadiusX * RadiusX * cos * cos + RadiusY * RadiusY * sin * sin);
        double extentY = Math.Sqrt(RadiusX * RadiusX * sin * sin + RadiusY * RadiusY * cos * cos);
        // The lobe's box must fit inside the rectangle centered on the origin, with a small
        // tolerance for rounding.
        if (Math.Abs(CenterX) + extentX > width / 2.0 + 1e-10 ||
            Math.Abs(CenterY) + extentY > depth / 2.0 + 1e-10)
            throw new InvalidDataException("CAD_APPEARANCE_LOBE_OUTSIDE");
        // The smaller radius must span at least two of the coarser grid cells; with the defaults
        // 80/32 and 60/24 both give 2.5, so radii below 5 fail.
        if (Math.Min(RadiusX, RadiusY) < 2.0 * Math.Max(width / uSegments, depth / vSegments))
            throw new InvalidDataException("CAD_APPEARANCE_LOBE_UNDERSAMPLED");
    }
}
