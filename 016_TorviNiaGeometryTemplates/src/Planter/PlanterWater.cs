namespace TorviNia.Geometry.Templates.Planter;

/// <summary>How water reaches the planter.</summary>
public sealed record PlanterWater(
    bool Used,
    double? H,
    bool Bad,
    bool HtBad,
    double? OutletHeight,
    string Relation)
{
}
