/*
 * Small value types for editor rotation gestures: a centre with a radius, and a screen selection
 * rectangle with an overlap test.
 */
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Editor;

internal readonly record struct OrcaRotationGeometry(WorkspacePoint3 Center, double Radius);
internal readonly record struct OrcaSelectionRectangle(double Left, double Top, double Right, double Bottom)
{
	public double Width => Right - Left;
	public double Height => Bottom - Top;
	/// <summary>
	/// Edges that only touch count as intersecting.
	/// </summary>
	public bool Intersects(double left, double top, double right, double bottom)
		=> right >= Left && left <= Right && bottom >= Top && top <= Bottom;
}
