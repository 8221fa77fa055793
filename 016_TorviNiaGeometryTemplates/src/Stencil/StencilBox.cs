/*
 * Immutable record holding X, Y and Z values, each with a matching half-size and error.
 */
namespace TorviNia.Geometry.Templates.Stencil;

public sealed record StencilBox(
    double X,
    double Y,
    double Z,
    double HalfX,
    double HalfY,
    double HalfZ,
    double ErrorX,
    double ErrorY,
    double ErrorZ);
