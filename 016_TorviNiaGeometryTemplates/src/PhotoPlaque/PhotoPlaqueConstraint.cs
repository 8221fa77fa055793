/*
 * Holds four doubles as an immutable value type compared by value.
 */
namespace TorviNia.Geometry.Templates.PhotoPlaque
{
    public readonly record struct PhotoPlaqueConstraint(double A, double B, double C, double D);
}
