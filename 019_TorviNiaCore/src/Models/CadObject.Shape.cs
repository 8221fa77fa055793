/*
 * Enumerates seventeen shape kinds numbered by position, Box at 0 through Scribble at 16, with
 * Combined at 10.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

public enum CadShapeKind
{
    Box,
    Cylinder,
    Sphere,
    Cone,
    Frustum,
    TriangularPrism,
    RoundedBox,
    Torus,
    Tube,
    Text,
    Combined,
    Wedge,
    Hemisphere,
    Capsule,
    RoundedCylinder,
    StarPrism,
    Scribble
}
