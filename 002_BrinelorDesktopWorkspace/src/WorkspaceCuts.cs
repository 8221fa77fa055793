using System.Collections.Generic;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// Session-only dovetail cut settings and the flattened strip imprinted on the selected side.
/// It intentionally stores no object identity: picked 3-D vertices already identify the cut
/// region and its antipodal side in this constant, flat-object viewer.
/// </summary>
public sealed record WorkspaceCutGroove(
	double Width = 4d,
	double Depth = 3d,
	double FlapAngleDegrees = 60d,
	double RotationDegrees = 0d,
	double WidthTolerance = .2,
	double DepthTolerance = .1,
	int Count = 1,
	double Gap = 6)
{
	/// <summary>
	/// Formatting follows the current culture, so the decimal separator in the summary can differ
	/// between machines; "0.##" drops trailing zeros, giving "4 × 3 mm" for the defaults.
	/// </summary>
	public string SummaryText =>
		$"Dovetail · {Count} slots · {Width:0.##} × {Depth:0.##} mm · flap {FlapAngleDegrees:0.#}° · tolerance {WidthTolerance:0.##}/{DepthTolerance:0.##}";
}

/// <summary>
/// PlaneU and PlaneV are the only required values; every other field falls back to a plug prism
/// with a circle shape, 2.5 × 3 mm.
/// </summary>
public sealed record WorkspaceCutConnector(
	double PlaneU,
	double PlaneV,
	WorkspaceCutConnectorType Type = WorkspaceCutConnectorType.Plug,
	WorkspaceCutConnectorStyle Style = WorkspaceCutConnectorStyle.Prism,
	WorkspaceCutConnectorShape Shape = WorkspaceCutConnectorShape.Circle,
	double Size = 2.5,
	double Depth = 3,
	double SizeTolerance = 0,
	double DepthTolerance = .1,
	double RotationDegrees = 0,
	double SnapSpaceProportion = .3,
	double SnapBulgeProportion = .15)
{
	/// <summary>
	/// Snap connectors always print "Circle" whatever Shape holds, and add the space and bulge
	/// proportions as percentages, so 0.3 shows as "30 %" or "30%" depending on culture.
	/// </summary>
	public string SummaryText => Type is WorkspaceCutConnectorType.Snap
		? $"Snap · Circle · {Size:0.##} × {Depth:0.##} mm · tolerance {SizeTolerance:0.##}/{DepthTolerance:0.##} · Space {SnapSpaceProportion:P0} / Bulge {SnapBulgeProportion:P0}"
		: $"{Type} · {Shape} · {Size:0.##} × {Depth:0.##} mm · tolerance {SizeTolerance:0.##}/{DepthTolerance:0.##}";
}

/// <summary>
/// Preview of one mating-connector volume in the target cut region's coordinate system.
/// This matches the virtual plug/hole placement applied during flat unfolding without
/// changing visible source or output geometry before Boxmaker imprints it.
/// </summary>
public sealed record WorkspaceCutConnectorPreview(
	WorkspaceCutConnector Connector,
	WorkspacePoint3 Center,
	double Radius,
	WorkspacePoint3 AxisU,
	WorkspacePoint3 AxisV);

/// <summary>
/// Visible preview of the four corners of the inclusive dovetail projection box.
/// It moves with the locked width/depth and flap angle while using the 2-D click reference.
/// </summary>
public sealed record WorkspaceCutGrooveStripPreview(
	WorkspacePoint3 FirstCorner,
	WorkspacePoint3 SecondCorner,
	WorkspacePoint3 ThirdCorner,
	WorkspacePoint3 FourthCorner)
{
	/// <summary>
	/// A new array is built on every read, in first-to-fourth order.
	/// </summary>
	public IReadOnlyList<WorkspacePoint3> Corners =>
		[FirstCorner, SecondCorner, ThirdCorner, FourthCorner];
}
