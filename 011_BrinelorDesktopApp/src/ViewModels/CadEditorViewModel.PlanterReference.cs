using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Helpers of the planter reference outlines (518).

    // The footprint polygon lifted to height z.
    private static CadVector3[] PlanterOutlineAt(double z, IReadOnlyList<(double X, double Y)> polygon)
        => polygon.Select(p => new CadVector3(p.X, p.Y, z)).ToArray();

    // The fixture obstacle's rectangle at height z: the four corners the path planner
    // (PlanterPaths.Plan) uses for the obstacle body.
    private static CadVector3[] PlanterObstacleOutlineAt(double z, (double, double, double, double, double, double) obstacle)
        => PlanterPlanar.Rect(obstacle.Item1, obstacle.Item3, obstacle.Item2, obstacle.Item4)
            .Select(p => new CadVector3(p.X, p.Y, z)).ToArray();
}
