namespace TorviNia.Core.Templates;

/// <summary>
/// The shared geometry of a hand stamp authored as a body of rotation — the dimension lines the
/// model is drawn against.
/// </summary>
public sealed record HandStampBodySpec(
	double T,
	double H,
	bool HandleOn,
	double HandleHeight,
	double RootDiameter,
	double GripDiameter,
	double HandleX,
	double HandleY)
{
	public double RootRadius => RootDiameter / 2.0;
	public double GripRadius => GripDiameter / 2.0;
	public double TotalHeight => T + H + (HandleOn ? HandleHeight : 0.0);
	/// <summary>
	/// The grip plate occupies the bottom quarter of the handle height, below the body's top face
	/// at -T; with HandleHeight 20 and T 3 it spans -23 to -18.
	/// </summary>
	public (double GripFrom, double GripTo) GripZ => (-T - HandleHeight, -T - 0.75 * HandleHeight);
	/// <summary>
	/// The column takes the top 35 percent of the handle, so with the same numbers it runs from -10
	/// to -3, leaving the flare between -18 and -10.
	/// </summary>
	public (double RootFrom, double RootTo) RootZ => (-T - 0.35 * HandleHeight, -T);

	/// <summary>
	/// The flare's cross-section boundaries, bottom to top: from the grip plate's top
	/// <c>gripTo</c> to the column's bottom <c>rootFrom</c>, linear in z between them.
	/// </summary>
	public double FlareBoundary(int j)
	{
		int steps = 8;
		(double gripFrom, double gripTo) = GripZ;
		(double rootFrom, double rootTo) = RootZ;
		// Indices are clamped, so j below zero reads the grip top and j above eight reads the
		// column bottom; with eight steps over 8 mm each band is 1 mm.
		return j <= 0 ? gripTo : j >= steps ? rootFrom : gripTo + (rootFrom - gripTo) * j / steps;
	}

	/// <summary>
	/// Band k's boundaries and its own mid-radius, interpolated between the grip's and the
	/// column's radius.
	/// </summary>
	public (double Zfrom, double Zto, double Mid) Flare(int k)
	{
		int steps = 8;
		// The radius is taken at the band's midpoint (k + 0.5), so band 0 of eight sits one
		// sixteenth of the way from the grip radius toward the column radius.
		return (FlareBoundary(k), FlareBoundary(k + 1),
			GripRadius + (RootRadius - GripRadius) * (k + 0.5) / steps);
	}

	public CookieCutterPoint MirroredCenter => new(-HandleX, HandleY);

	// The pair assembly's parameters, set alongside this body's other dimensions.
	public bool Split { get; init; } = false;
	public double FlangeDiameter { get; init; } = double.NaN;
	public double FlangeThickness { get; init; } = double.NaN;
	public double ThreadClearance { get; init; } = double.NaN;

	/// <summary>
	/// Flange checks apply only when the stamp is split and a handle exists; otherwise every fit
	/// flag below stays false.
	/// </summary>
	public bool Joined => Split && HandleOn;

	public double FlangeRadius => FlangeDiameter / 2.0;

	/// <summary>
	/// How far the flange's cone reaches down below its plateau — zero when the flange is no wider
	/// than the column it seats on.
	/// </summary>
	public double ConeHeight => System.Math.Max(0.0, FlangeRadius - RootRadius);

	/// <summary>
	/// The flange's own stack height — its plateau plus its cone — which <see cref="FlangeTooTall"/>
	/// compares against the declared gap between the two shoulders.
	/// </summary>
	public double FlangeStackHeight => FlangeThickness + ConeHeight;

	/// <summary>The declared <c>rootFrom</c> → <c>rootTo</c> gap the stack must fit inside (mm).</summary>
	public double RootSectionHeight => RootZ.RootTo - RootZ.RootFrom;

	/// <summary>
	/// The flange's stack with both pieces joined would not fit between the shoulders.
	/// </summary>
	public bool FlangeTooTall => Joined && FlangeStackHeight > RootSectionHeight + 1e-9;

	/// <summary>The plateau's own z-band: its top sits on the column's own top (rootTo).</summary>
	public (double FlangeFrom, double FlangeTo) FlangeZ =>
		(-T - FlangeThickness, RootZ.RootTo);

	/// <summary>The conical shoulder's own z-band, directly below the plateau.</summary>
	public (double ConeFrom, double ConeTo) ConeZ =>
		(FlangeZ.FlangeFrom - ConeHeight, FlangeZ.FlangeFrom);

	/// <summary>How many conical bands are drawn: zero when there is no cone, otherwise
	/// 0.2 mm bands.</summary>
	public int ConeSteps => !(ConeHeight > 1e-9) ? 0 : (int)System.Math.Ceiling(ConeHeight / 0.2 - 1e-9);

	/// <summary>The conical shoulder's own band boundaries, bottom to top.</summary>
	public double ConeBoundary(int j)
	{
		int steps = ConeSteps;
		(double from, double to) = ConeZ;
		// With zero steps, j of zero or less reads the bottom and any positive j reads the top.
		return j <= 0 || steps == 0 ? (j > 0 ? to : from) : j >= steps ? to : from + (to - from) * j / steps;
	}

	/// <summary>Band <paramref name="k"/>'s own outer radius, widening linearly from the column's
	/// radius to the flange's. At <see cref="ConeSteps"/> = 0 every band reads the column's radius.</summary>
	public double ConeRadius(int k) =>
		ConeSteps == 0 ? RootRadius : RootRadius + ConeHeight * k / ConeSteps;

	public static double StudRadius => HandStampTemplateDefinition.Thread.StudCoreRadius;
	public (double StudZFrom, double StudZTo) StudZ => (RootZ.RootTo, -T + 5.0);

	public double HoleRadius => HandStampTemplateDefinition.Thread.HoleRadius(ThreadClearance);
	public double ChamferRadius => HoleRadius + 0.5;
	public static double HoleDepth => 5.5;
	public (double HoleZFrom, double HoleZTo) HoleZ => (RootZ.RootTo, -T + HoleDepth);
	public (double ChamferZFrom, double ChamferZTo) ChamferZ => (RootZ.RootTo, -T + 0.5);

	/// <summary>How many 0.2 mm bands the hole's chamfer takes.</summary>
	public static int ChamferSteps => (int)System.Math.Ceiling(0.5 / 0.2 - 1e-9);

	/// <summary>Band boundaries bottom to top.</summary>
	public double ChamferBoundary(int j)
	{
		int steps = ChamferSteps;
		(double from, double to) = ChamferZ;
		return j <= 0 ? from : j >= steps ? to : from + (to - from) * j / steps;
	}

	/// <summary>Band <paramref name="k"/>'s own outer radius — steps from the rim's
	/// <see cref="ChamferRadius"/> down to the hole's own radius.</summary>
	public double ChamferRadiusAt(int k) => HoleRadius + 0.5 * (ChamferSteps - k) / ChamferSteps;

	/// <summary>The body material left above the hole.</summary>
	public double HoleCeiling => T - HoleDepth;

	/// <summary>
	/// At least 1.2 mm must remain above the 5.5 mm hole, so T must be at least 6.7 mm.
	/// </summary>
	public bool HoleTooThin => Joined && HoleCeiling < 1.2 - 1e-9;

	public double BearingMinimum => HandStampTemplateDefinition.Thread.BearingMinimum(ThreadClearance);

	/// <summary>The printed ring around the hole's chamfer rim.</summary>
	public double BearingRing => FlangeRadius - ChamferRadius;

	/// <summary>The interface disc's own area minus its chamfer's.</summary>
	public double BearingArea => System.Math.PI * (FlangeRadius * FlangeRadius - ChamferRadius * ChamferRadius);

	/// <summary>Whether the joined flange's diameter falls below <see cref="BearingMinimum"/>.</summary>
	public bool BearingNarrow => Joined && FlangeDiameter < BearingMinimum - 1e-9;

	/// <summary>The hole's full disc area.</summary>
	public double BridgeArea => System.Math.PI * HoleRadius * HoleRadius;
}
