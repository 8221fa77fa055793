namespace TorviNia.Geometry.Templates.Stencil;

using TorviNia.Core.Templates;

/// <summary>One stretch of the stroke that has a single relation to the paper.</summary>
/// <param name="S0">Where the stretch starts, in millimetres along the cut.</param>
/// <param name="S1">Where the stretch ends, in millimetres along the cut.</param>
/// <param name="Kind">Whether this part of the stroke lies inside the paper, outside it, or across its edge.</param>
public readonly record struct StencilPaperRun(double S0, double S1, StencilPaperRunKind Kind);

/// <summary>The result of testing a stroke against a paper.</summary>
/// <param name="Scope">Where the stroke stands relative to the paper.</param>
/// <param name="Why">Why this result was given, when it cannot be worked out.</param>
/// <param name="Rect">The paper's outline, with the half-width added all round.</param>
/// <param name="Row">The measurement this carries.</param>
/// <param name="Coverage">Of the part that comes out, how much is <see cref="StencilPaperCoverage.Full" />, <see cref="StencilPaperCoverage.Partial" />, or <see cref="StencilPaperCoverage.Off" />.</param>
/// <param name="OverlapArea">The overlap, in square millimetres.</param>
/// <param name="OuterArea">The part that comes out, in square millimetres.</param>
/// <param name="OpeningCoverage">Coverage of the part that is already cut.</param>
/// <param name="OpeningOverlap">The <i>already-cut</i> overlap area, in square millimetres.</param>
/// <param name="OpeningArea">The already-cut parts' total area, in square millimetres.</param>
/// <remarks>
/// <para>
/// Rect and Row are absent for <see cref="Off" /> and <see cref="Unknown"/>; Why is set only by <see cref="Unknown"/>.<br />
/// Hit = Row holds a non-empty list of hits<br />
/// </para>
/// </remarks>
public sealed record StencilPaperRelation(
	StencilScope Scope,
	string? Why,
	StencilRect? Rect,
	StencilBoxRelation? Row,
	StencilPaperCoverage Coverage,
	double OverlapArea,
	double OuterArea,
	StencilPaperCoverage OpeningCoverage = StencilPaperCoverage.None,
	double OpeningOverlap = 0,
	double OpeningArea = 0) {
	/// <summary>The paper's outline, with the half-width added all round.</summary>
	public StencilRect? Rect { get; init; } = Rect;

	/// <summary>Of the part that comes out, how much is <see cref="StencilPaperCoverage.Full" />, <see cref="StencilPaperCoverage.Partial" />, or <see cref="StencilPaperCoverage.Off" />.</summary>
	public StencilPaperCoverage Coverage { get; init; } = Coverage;

	/// <summary>Whether this carries anything at all.</summary>
	public bool Hit => Row?.Hit?.Count > 0;

	/// <summary>A result that could not be worked out, with the reason.</summary>
	internal static StencilPaperRelation Unknown(string why) => new(StencilScope.Unknown, why, null, null, StencilPaperCoverage.None, 0, 0);

	/// <summary>The empty result of having nothing to look at.</summary>
	internal static StencilPaperRelation Off { get; } = new(StencilScope.Off, null, null, null, StencilPaperCoverage.None, 0, 0);
}

/// <summary>Tests a mark against a piece of paper.</summary>
/// <remarks>
/// <para>
/// A stroke's centre-line is expanded by half its thickness, the picture is intersected with the paper's rectangle, and the fraction of the area that comes out is the coverage.
/// </para>
/// </remarks>
/// <example>
/// <code language="cs">
/// StencilPaper.Coverage(0, 100) == StencilPaperCoverage.Off;
/// StencilPaper.Coverage(100, 100) == StencilPaperCoverage.Full;
/// StencilPaper.Coverage(50, 100) == StencilPaperCoverage.Partial;
/// </code>
/// </example>
public static class StencilPaper {
	/// <summary>Half the thickness of a mark, in millimetres.</summary>
	public const double HalfThickness = 25;

	/// <summary>The paper's outline.</summary>
	/// <param name="paper">The paper to measure.</param>
	public static StencilRect Rect(StencilPaperSpec paper) {
		// Only paper is checked here; Runs checks only stroke and relies on rect being a struct or
		// non-null.
		ArgumentNullException.ThrowIfNull(paper);
		// X and Y are the centre; W spans x and D spans y, each split evenly either side.
		return new(paper.X - paper.W / 2, paper.X + paper.W / 2, paper.Y - paper.D / 2, paper.Y + paper.D / 2);
	}

	/// <summary>Judges how much of one area falls inside another.</summary>
	/// <param name="overlap">The area of the part that is in both.</param>
	/// <param name="full">The whole area.</param>
	public static StencilPaperCoverage Coverage(double overlap, double full)
		=> overlap >= full - 1e-06 * Math.Max(1, full)
			? StencilPaperCoverage.Full
			: overlap > 1e-06 ? StencilPaperCoverage.Partial : StencilPaperCoverage.Off;

	/// <summary>The stroke, cut into runs of which way it passes relative to the paper's rectangle.</summary>
	/// <param name="stroke">The stroke to read.</param>
	/// <param name="rect">The paper's outline.</param>
	/// <param name="r0">The half-width.</param>
	/// <remarks>
	/// <para>
	/// The stroke is cut into small pieces of up to 0.1 mm by its length.
	/// <br />
	/// Each piece is given one of three ways it passes — inside, outside, or passing through the edge — judged at its middle.
	/// <br />
	/// A piece that has the same way as the run before it is joined onto that run; otherwise it starts a new run.
	/// <br />
	/// </para>
	/// </remarks>
	public static IReadOnlyList<StencilPaperRun> Runs(StencilPathStroke stroke, StencilRect rect, double r0) {
		StencilPaperRunKind At(double x, double y) {
			// Inside only when the whole square of side 2*r0 around the point fits in the rect;
			// the 1e-9 slack lets a stroke lying exactly on the inset line still count as In.
			if (x - r0 >= rect.X0 - 1e-9 && x + r0 <= rect.X1 + 1e-9 && y - r0 >= rect.Y0 - 1e-9 && y + r0 <= rect.Y1 + 1e-9) {
				return StencilPaperRunKind.In;
			}
			// Out needs the square to miss the rect on at least one axis; anything neither In nor
			// Out touches the edge. With r0 = 25 and rect X0 = 0, a centre at x = 30 is In on that
			// axis, x = -30 is Out, and x = 10 is Edge.
			return x + r0 < rect.X0 || x - r0 > rect.X1 || y + r0 < rect.Y0 || y - r0 > rect.Y1
				? StencilPaperRunKind.Out
				: StencilPaperRunKind.Edge;
		}

		ArgumentNullException.ThrowIfNull(stroke);
		var runs = new List<StencilPaperRun>();
		var points = stroke.Points;
		const double maximum = 0.1;
		var s = 0.0;
		// Points are taken in order; each consecutive pair is one straight segment.
		for (var i = 1; i < points.Count; ++i) {
			var a = points[i - 1];
			var b = points[i];
			var l = Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
			// At least one piece even for a zero-length segment, so repeated points still yield a
			// piece; a 0.35 mm segment gives ceil(3.5) = 4 pieces of 0.0875 mm.
			var steps = Math.Max(1, (int)Math.Ceiling(l / maximum));
			for (var j = 0; j < steps; ++j) {
				var t = (double)j / steps;
				var tt = (double)(j + 1) / steps;
				// Judged at the piece's midpoint, so a run boundary can be off by up to half a
				// piece from where the true change of kind lies.
				var x = a.X + ((b.X - a.X) * ((t + tt) / 2));
				var y = a.Y + ((b.Y - a.Y) * ((t + tt) / 2));
				var k = At(x, y);
				// Positions are measured from stroke.S0 plus the length of all earlier segments,
				// so runs continue across segment joins.
				var a0 = stroke.S0 + s + (t * l);
				// Adjacent pieces of the same kind merge, so consecutive runs never share a kind
				// and each run's S0 equals the previous run's S1.
				if (runs.Count == 0 || runs[^1].Kind != k) {
					runs.Add(new(a0, stroke.S0 + s + (tt * l), k));
				}
				else {
					runs[^1] = runs[^1] with { S1 = stroke.S0 + s + (tt * l) };
				}
			}
			// Added only after the inner loop, since the pieces above measure from the start of
			// this segment.
			s += l;
		}

		// Empty when the stroke has fewer than two points.
		return runs;
	}
}
