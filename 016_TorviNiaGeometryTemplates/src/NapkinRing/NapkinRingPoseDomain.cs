namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// The pose error domain of the napkin: diameter error and the lateral (X, Y) and axial (Z)
/// position errors, each a half width around the nominal pose.
/// </summary>
public sealed record NapkinRingPoseDomain(double ErrorD, double ErrorX, double ErrorY, double ErrorZ)
{
    /// <summary>Whether any error is present, so the pose is a domain rather than a single pose.</summary>
    public bool Any => ErrorD > 0 || ErrorX > 0 || ErrorY > 0 || ErrorZ > 0;

    public static NapkinRingPoseDomain FromDiameterError(double errorD, double errorX, double errorY, double errorZ) =>
        new(errorD, errorX, errorY, errorZ);
}

/// <summary>One axial segment of the napkin: its id, display name, range [A0, A1] and section.</summary>
public sealed record NapkinRingSegment(string Id, string Name, double A0, double A1, NapkinRingBundleSection Section);
