/*
 * Enums that pick a coordinate origin mode, a cut connector's type, style and shape, and an array
 * layout.
 */
namespace Brinelor.Desktop.Workspace;

public enum WorkspaceCoordinateOriginMode { PositiveCorner, Centered, Generic, KeepOriginalScene }
public enum WorkspaceCutConnectorType { Plug, Dowel, Snap }
public enum WorkspaceCutConnectorStyle { Prism, Frustum }
public enum WorkspaceCutConnectorShape { Triangle, Square, Hexagon, Circle }
public enum WorkspaceArrayKind { Linear, Circular, Grid }
