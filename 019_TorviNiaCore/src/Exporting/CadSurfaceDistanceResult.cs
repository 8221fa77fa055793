namespace TorviNia.Core.Exporting;

/// <summary>
/// Scalar surface-distance result in millimetres.
/// </summary>
public sealed record CadSurfaceDistanceResult(double? DistanceMm, bool SurfacesTouch, long Comparisons, string Evidence);
