/*
 * Gathers build-volume fit, topology, overhang and bed-contact figures into one immutable record,
 * deriving completeness and bed-contact verdicts from them.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record QuickPrintGeometryAnalysis(
  BuildVolume BuildVolume,
  bool FitsBuildVolume,
  string BuildVolumeMessage,
  WorkspaceMeshTopology Topology,
  int ReversedShellCount,
  int OverhangRegionCount,
  double OverhangArea,
  double LargestOverhangArea
)
{
  /// <summary>
  /// Both check flags default to true unless an initializer sets them.
  /// </summary>
  public bool SurfacesChecked { get; init; } = true;
  public bool TopologyChecked { get; init; } = true;
  /// <summary>
  /// A watertight mesh with even one reversed shell still counts as incomplete.
  /// </summary>
  public bool IsMeshComplete => Topology.IsWatertight && ReversedShellCount == 0;
  public int FloatingObjectCount { get; init; }
  public int InsufficientBedContactObjectCount { get; init; }
  public double BedContactArea { get; init; }
  public bool HasSufficientBedContact =>
    FloatingObjectCount == 0 && InsufficientBedContactObjectCount == 0;
}
