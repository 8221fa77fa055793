/*
 * A cut plane given by a local point and normal; both sides are kept by default.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceCutPlane(
  WorkspacePoint3 LocalPoint,
  WorkspacePoint3 LocalNormal,
  bool KeepNegativeSide = true,
  bool KeepPositiveSide = true
);
