using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// The named part dimensions of a hanging soap dish:
///   Rim = the rim ring
///   SoapBottom, SoapRise = the soap cup
///   SupportRise = the support dish
///   Aside = the lobe
/// </summary>
public sealed record SoapDishLift(double Rim, double SoapBottom,
    double SoapRise, double SupportRise, double Aside);

/// <summary>
/// One clean-motion collision witness: the progress along the motion,
/// the moving part, the obstacle it meets and the penetration depth.
/// </summary>
public sealed record SoapDishCleanHit(double Progress, string Mover,
    string Obstacle, double Penetration);

/// <summary>
/// The soap and support clean-motion witnesses together with the number
/// of samples taken for each motion.
/// </summary>
public sealed record SoapDishCleanCheck(SoapDishCleanHit SoapHit,
    SoapDishCleanHit SupportHit, int SoapSamples, int SupportSamples);

/// <summary>
/// One reported witness step plus the soap/support transforms needed to
/// rebuild that same rendition.
/// </summary>
public sealed record SoapDishCleanPose(int Step, CadVector3 Soap,
    CadVector3 Support);

/// <summary>
/// A conflict on a stand part: its role, a tag, and the index of the
/// foot involved (-1 when none).
/// </summary>
public sealed record SoapDishConflict(string Role, string Tag,
    int FootIndex = -1);

/// <summary>The envelope of a stand body: minimum and maximum
/// coordinate on each axis.</summary>
public sealed record SoapDishEnvelope(double X0, double X1, double Y0, double Y1,
    double Z0, double Z1)
{
    /// <summary>
    /// Builds a new array on every read, so callers may change it freely. Each extent is max minus
    /// min, e.g. X0 = 2, X1 = 10 gives 8; a swapped pair yields a negative size.
    /// </summary>
    public double[] Size =>
        [X1 - X0, Y1 - Y0, Z1 - Z0];

    /// <summary>
    /// Reads a six-element array in X0, X1, Y0, Y1, Z0, Z1 order, so min and max alternate per
    /// axis; an array shorter than six throws IndexOutOfRangeException and extra elements are
    /// ignored.
    /// </summary>
    internal static SoapDishEnvelope Of(double[] b) =>
        new SoapDishEnvelope(b[0], b[1], b[2], b[3], b[4], b[5]);
}
