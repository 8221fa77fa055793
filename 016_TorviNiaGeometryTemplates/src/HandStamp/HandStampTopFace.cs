/*
 * Top face region and area at Z; Matches holds when Difference is at most 1e-06.
 */
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HandStamp;

public sealed record HandStampTopFace(double Z, Paths64 Region, double Area, double Difference, bool OnlyBorder)
{
    public bool Matches => Difference <= 1e-06;
}
