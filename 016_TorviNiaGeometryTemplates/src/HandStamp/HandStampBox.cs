namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// One-part envelope: X..Z extents, Half* half extents and Error* errors.
/// </summary>
public sealed record HandStampBox(
    double X, double Y, double Z,
    double HalfX, double HalfY, double HalfZ,
    double ErrorX, double ErrorY, double ErrorZ);
