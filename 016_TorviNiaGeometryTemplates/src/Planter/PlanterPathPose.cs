namespace TorviNia.Geometry.Templates.Planter;

/// The sample the path gives at one progress: its height, its phase, and whether it hits.
public sealed record PlanterPathPose(double Progress, double Offset, string Phase, string Label, string Brief, bool Hit);
