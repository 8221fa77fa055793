/*
 * Immutable pair of double coordinates, compared by value.
 */
using System.Numerics;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public readonly record struct PhotoPlaqueVec2(double X, double Y);
