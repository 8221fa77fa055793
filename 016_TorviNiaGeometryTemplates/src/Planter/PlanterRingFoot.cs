namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// A per-hole support ring resolved for claiming (cfsmbb-v1 §8.3B): its inner and outer values.
/// </summary>
public sealed record PlanterRingFoot(double Inner, double Outer);
