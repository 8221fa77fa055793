/*
 * Default caps and minimum sizes for contours, points, coordinates, areas and edges.
 */
namespace TorviNia.Geometry.Contours;

public sealed record CadContourLimits(
    int MaximumContours = 4096,
    int MaximumPoints = 250000,
    double MaximumCoordinate = 10000,
    double MinimumArea = .01,
    double MinimumEdgeLength = .001);
