namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// A box given by its position, half extents and error per axis. Read-only so no caller
/// can edit the checked box.
/// </summary>
public sealed record NapkinRingBox(
    double X,
    double Y,
    double Z,
    double HalfX,
    double HalfY,
    double HalfZ,
    double ErrorX,
    double ErrorY,
    double ErrorZ);
