/*
 * Holds triangle counts and topology before and after a mesh repair, plus repair counts.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record MeshRepairResult(
  int BeforeTriangles,
  int AfterTriangles,
  WorkspaceMeshTopology BeforeTopology,
  WorkspaceMeshTopology AfterTopology,
  int FilledHoleCount,
  int FlippedTriangleCount
);
