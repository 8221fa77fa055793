using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// One face's (the + or - solid's) raw signature bounds over a swept linear-z
/// pose interval: the hull of its support gap over that interval. Exact, small,
/// human-readable. The witness is the argmin/argmax point: the surface point
/// whose projection realizes (LoL / HiL): the model-level NEGATIVE certificate.
/// </summary>
public sealed record NapkinRingBounds(
    double LoL, double LoU, double HiL, double HiU,
    (double X, double Y)? WitnessLo, (double X, double Y)? WitnessHi,
    string How, string Who)
{
    /// <summary>
    /// The eps margin is passed straight through with the four bounds, so widening before
    /// classifying shifts every bound the classifier compares.
    /// </summary>
    public NapkinRingRelationClass Classify(double eps = 1e-7)
        => NapkinRingRelationClassifier.ClassifyBound(LoL, LoU, HiL, HiU, eps);

    /// <summary>
    /// Subtracts e from both lower bounds and adds e to both upper bounds, so each interval grows
    /// by 2e. For example, LoL -0.3 and LoU -0.1 widened by 0.05 become -0.35 and -0.05. A negative
    /// e shrinks the intervals instead.
    /// </summary>
    public NapkinRingBounds Widened(double e) => this with
    { LoL = LoL - e, LoU = LoU + e, HiL = HiL - e, HiU = HiU + e };

    /// <summary>Named direction claim: the witness penetrates only when LoU certifies it.</summary>
    public (double X, double Y)? PenetrationWitness(double eps = 1e-7) => LoU < -eps ? WitnessLo : null;

    /// <summary>Named direction claim: the witness separates only when HiL certifies it.</summary>
    public (double X, double Y)? SeparationWitness(double eps = 1e-7) => HiL > eps ? WitnessHi : null;
}

/// <summary>
/// Plaque is one scalar margin paired with its PlaqueName, while Ring carries its own clearance
/// record.
/// </summary>
public sealed record NapkinRingPoseNominal(NapkinRingRingClearance Ring, double Plaque, string PlaqueName, double Union);

/// <summary>A pose interval [FrontZ, BackZ] with every fact the Pose Leaf Pipeline
/// needs: raw per-face bounds (Who/How), the union predicate (Q_U), per-face nominal
/// sign margins, and an explicit CapReached flag (a driver cap is never Infeasible).</summary>
public sealed record NapkinRingPoseBounds(
    double FrontZ, double BackZ,
    NapkinRingBounds Ring, NapkinRingBounds? Plaque, NapkinRingBounds? Union,
    NapkinRingPoseNominal Nominal,
    bool CapReached);
