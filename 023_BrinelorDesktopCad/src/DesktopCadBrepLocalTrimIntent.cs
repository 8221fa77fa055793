/*
 * Record holding a node name, purpose text, position tolerance and region targets.
 */
namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepLocalTrimIntent(
    string Node,
    string Purpose,
    double PositionTolerance,
    IReadOnlyList<DesktopCadBrepRegionTarget> Targets);
