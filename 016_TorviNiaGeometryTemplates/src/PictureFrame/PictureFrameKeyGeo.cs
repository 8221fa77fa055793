/*
 * Immutable record of two numbers, two points and a point list.
 */
namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Record equality compares the X list by reference, not by its points.
/// </summary>
public sealed record PictureFrameKeyGeo(
    double R,
    double Rw,
    (double X, double Y) C,
    (double X, double Y) U,
    IReadOnlyList<(double X, double Y)> X);
