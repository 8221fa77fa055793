namespace TorviNia.Core.Templates;

/// <summary>One INSTALL pose: the offsets as set, and how the headphone sits on the pad.</summary>
public sealed record HeadphoneStandInstallPose(
    int Step,
    double NutDx,
    double TipDz,
    double BodyDy,
    double PadDx,
    double PadDy,
    double PadDz,
    double ScrewDy = 0.0,
    double? HeadphoneDy = null,
    double? HeadphoneDz = null);

/// <summary>One point on a path: its height, the solid there, and what blocks it.</summary>
public sealed record HeadphoneStandToolPath(
    double Z,
    HeadphoneStandSolid Solid,
    string Blocker);

/// <summary>Bounding box of a geometry.</summary>
public sealed record HeadphoneStandEnvelope(
    double X0,
    double X1,
    double Y0,
    double Y1,
    double Z0,
    double Z1)
{
    /// <summary>
    /// Recomputed and newly allocated on each read, in X, Y, Z order; a side comes out negative if
    /// its max is below its min.
    /// </summary>
    public double[] Size => [X1 - X0, Y1 - Y0, Z1 - Z0];

    /// <summary>
    /// Reads b in the order X0, X1, Y0, Y1, Z0, Z1, so b needs at least six entries or indexing
    /// throws. For example, [0, 10, 0, 5, 0, 2] gives a box of size [10, 5, 2].
    /// </summary>
    internal static HeadphoneStandEnvelope Of(double[] b) => new(
        b[0], b[1], b[2], b[3], b[4], b[5]);
}

/// <summary>Whether each assumption behind the design still holds.</summary>
public sealed record HeadphoneStandStatus(
    string Structure,
    string Install,
    string InstallWhy,
    string Fit,
    string FitWhy,
    string Load = "unverified");
