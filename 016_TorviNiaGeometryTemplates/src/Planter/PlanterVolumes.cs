/*
 * Declares immutable records that carry planter volume figures, reference-fit details and capacity
 * tag results; they hold data only, apart from two derived values.
 */
namespace TorviNia.Geometry.Templates.Planter;

public sealed record PlanterVolume(double Analytic, double Mesh)
{
    /// <summary>
    /// Divides the raw figure by 1000, so an Analytic of 250000 gives 250.
    /// </summary>
    public double AnalyticMl => Analytic / 1000.0;
    public double MeshMl => Mesh / 1000.0;
}

public sealed record PlanterReferenceForCapacity(
    bool Used,
    bool? Fits,
    string Unknown,
    double? Hz,
    bool HzBad,
    (double Min, double Max)? Area);

public sealed record PlanterCapacityTag(
    double Target,
    double Effective,
    double Ht,
    bool Over,
    bool AtRim,
    string Tag,
    string OverText);
