using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>Every shape input in millimetres.</summary>
public sealed record NapkinRingPlaqueInput(
	/// <summary>Cloud, flower, ticket, plain.</summary>
	string Style,
	/// <summary>Width of the face.</summary>
	double Width,
	/// <summary>Height of the face.</summary>
	double Height,
	/// <summary>Corner radius - only the ticket style uses it.</summary>
	double Corner,
	/// <summary>Ticket only : a semicircle removed at both side edges.</summary>
	double SideNotch,
	/// <summary>Radius of a circle cut from the face at its origin before it is placed.</summary>
	double BottomNotch,
	/// <summary>Top edge of the ring - the witness stops 0.5mm below it.</summary>
	double RingTop,
	/// <summary>How far below the ring's top edge the plaque starts.</summary>
	double Overlap,
	/// <summary>The underside narrows to this width.</summary>
	double RootWidth,
	/// <summary>Vertical extent of the underside.</summary>
	double RootHeight
)
{
	/// <summary>Bottom edge of the root and of the joint.</summary>
	public double Y0 => RingTop - Overlap;
}

/// <summary>One sampled face : the placed plaque, its integrated underside and the union that prints as one part.</summary>
public sealed record NapkinRingPlaqueShape(
	/// <summary>The parameters this was built from.</summary>
	NapkinRingPlaqueInput Input,
	/// <summary>The face outline with its notches, moved up to Y0.</summary>
	Paths64 Core,
	/// <summary>The root rectangle, empty when it has no area.</summary>
	Paths64 Root,
	/// <summary>Core ∪ Root - the same outline in every slice.</summary>
	Paths64 Plaque,
	/// <summary>The root's box, clipped 0.5mm below the ring's top edge.</summary>
	NapkinRingRect Witness
);

/// <summary>Placed plaque faces and walls - one class per style, one body.</summary>
public static class NapkinRingPlaque
{
	/// <summary>A flat band with four round bumps along its top.</summary>
	public const string Cloud = "cloud";
	/// <summary>An ellipse ringed by twelve circular buds.</summary>
	public const string Flower = "flower";
	/// <summary>A rounded rectangle with an optional semicircle cut at each side.</summary>
	public const string Ticket = "ticket";
	/// <summary>A rounded plate.</summary>
	public const string Plain = "plain";

	/// <summary>The face outline for a style, fitted to width by height; empty for an unknown style or a bad size.</summary>
	public static Paths64 Outline(string style, double width, double height, double corner = 0, double sideNotch = 0)
	{
		// Written as a negation so that NaN sizes are rejected as well.
		if (!(width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height))) return [];
		switch (style)
		{
			case Cloud:
			{
				var parts = new List<Paths64>
				{
					NapkinRingPlanar.Region([.. NapkinRingPlanar.RoundRect(33, 11, 3, 0.01).Select(q => (q.Item1, q.Item2 + 5.5))]),
				};
				// The cloud is drawn in fixed design units, and only FitBox applies width and
				// height.
				foreach (var (cx, cy, cr) in new[] { (-16.5, 9.0, 6.5), (-6.5, 13.5, 8.5), (6.5, 14.5, 7.5), (16.5, 9.5, 6.5) })
					parts.Add(NapkinRingPlanar.Region(NapkinRingPlanar.Circle(cx, cy, cr, 0.02)));
				return NapkinRingPlanar.FitBox(CookieCutterPlanar.Union(parts), width, height);
			}
			case Flower:
			{
				// The bud radius is 20% of the shorter side. Bud centres sit on an ellipse inset
				// by r, so the buds reach the box edges. For example, 50 by 40 gives r = 8, ax =
				// 17 and ay = 12.
				double r = Math.Min(width, height) * 0.2, ax = width / 2 - r, ay = height / 2 - r;
				var parts = new List<Paths64>
				{
					// the ellipse fills the middle between the buds
					NapkinRingPlanar.Region(NapkinRingPlanar.Ellipse(ax, ay, 0.02)),
				};
				for (int i = 0; i < 12; i++)
				{
					// The first bud is at the bottom (-π/2), and the rest follow in 30° steps.
					double t = -Math.PI / 2 + 2 * Math.PI * i / 12;
					parts.Add(NapkinRingPlanar.Region(NapkinRingPlanar.Circle(ax * Math.Cos(t), ay * Math.Sin(t), r, 0.02)));
				}
				return NapkinRingPlanar.FitBox(CookieCutterPlanar.Union(parts), width, height);
			}
			case Ticket:
			{
				// The corner is clamped to half the shorter side, and a non-finite corner counts
				// as 0. For example, 30 by 10 with corner 8 gives 5.
				double cr = Math.Max(0, Math.Min(double.IsFinite(corner) ? corner : 0, Math.Min(width / 2, height / 2)));
				var f = NapkinRingPlanar.Region(NapkinRingPlanar.RoundRect(width, height, cr, 0.01));
				double sn = double.IsFinite(sideNotch) ? sideNotch : 0;
				// Both notch circles are centred at x = ±width/2, y = 0, and one union of them is
				// subtracted in a single cut.
				if (sn > 1e-9) f = CookieCutterPlanar.Difference(f, CookieCutterPlanar.Union([NapkinRingPlanar.Region(NapkinRingPlanar.Circle(-width / 2, 0, sn, 0.02)), NapkinRingPlanar.Region(NapkinRingPlanar.Circle(width / 2, 0, sn, 0.02))]));
				return NapkinRingPlanar.FitBox(f, width, height);
			}
			default: return [];
		}
	}

	/// <summary>The style's face sitting on its joint line, its underside integrated through the notches and the root.</summary>
	public static NapkinRingPlaqueShape Of(NapkinRingPlaqueInput input)
	{
		ArgumentNullException.ThrowIfNull(input);
		var core = Outline(input.Style, input.Width, input.Height, input.Corner, input.SideNotch);
		// The notch is cut while the face still sits at its own origin, and only then is the face
		// moved up to Y0.
		if (input.BottomNotch > 1e-9 && core.Count > 0) core = CookieCutterPlanar.Difference(core, NapkinRingPlanar.Region(NapkinRingPlanar.Circle(0, 0, input.BottomNotch, 0.02)));
		double y0 = input.Y0;
		core = CookieCutterPlanar.Translate(core, 0, y0);
		var box = new NapkinRingRect(-input.RootWidth / 2, input.RootWidth / 2, y0, y0 + input.RootHeight);
		// A root with no area adds nothing, so the plaque is just the core.
		var root = box.HasArea ? NapkinRingPlanar.Region(NapkinRingPlanar.Rect(box)) : (Paths64)[];
		var plaque = CookieCutterPlanar.Union(core, root);
		// The witness top is the lower of the root's top and 0.5mm below RingTop.
		var witness = new NapkinRingRect(-input.RootWidth / 2, input.RootWidth / 2, y0, Math.Min(y0 + input.RootHeight, input.RingTop - 0.5));
		return new NapkinRingPlaqueShape(input, core, root, plaque, witness);
	}

	/// <summary>The point of the region's first piece farthest from its boundary, and that distance; null when there is nothing to search.</summary>
	public static NapkinRingPole? Pole(Paths64 region, double precision = 0.1)
	{
		ArgumentNullException.ThrowIfNull(region);
		var s = new Shape();
		var pieces = CookieCutterPlanar.Pieces(region);
		// An empty region has no pieces, which gives null.
		if (pieces.Count == 0) return null;
		// only the first piece is searched : its outer boundary and its holes
		var first = pieces[0];
		s.Outer = first.Outer.Select(p => (p.X, p.Y)).ToArray();
		s.Rings = [s.Outer];
		s.Rings.AddRange(first.Holes.Select(h => h.Select(p => (p.X, p.Y)).ToArray()));
		double minX = double.PositiveInfinity, maxX = double.NegativeInfinity, minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
		foreach (var (x, y) in s.Outer)
		{
			minX = Math.Min(minX, x);
			maxX = Math.Max(maxX, x);
			minY = Math.Min(minY, y);
			maxY = Math.Max(maxY, y);
		}
		double w = maxX - minX, h = maxY - minY;
		// The starting cells are a quarter of the shorter side. For example, a 40 by 20 outline
		// gets 5mm cells, which makes an 8 by 4 grid.
		double initial = Math.Min(w, h) / 4;
		// A flat or degenerate outline gives a size of 0, and NaN also fails this test, so either
		// way there is nothing to search.
		if (!(initial > 0)) return null;
		s.Seq = 0;
		s.Queue = new PriorityQueue<(double X, double Y, double S, double D, double Max), (double Neg, long Seq)>();
		var cells = new List<(double X, double Y, double S, double D, double Max)>();
		for (double x = minX + initial / 2; x < maxX; x += initial)
			for (double y = minY + initial / 2; y < maxY; y += initial)
				cells.Add(Cell(x, y, initial / 2, ref s));
		var c = NapkinRingPlanar.Centroid(s.Outer);
		// This seed has size 0, so its Max equals its D. It gives best a starting value before any
		// cell is popped. On a concave outline the centroid can fall outside, and then D is
		// negative.
		var best = Cell(c.Item1, c.Item2, 0, ref s);
		foreach (var cell in cells)
		{
			if (cell.D > best.D) best = cell;
			Push(cell, ref s);
		}
		// The cap of 4000 pops bounds the work. If it is reached, the best found so far is
		// returned.
		for (int i = 0; s.Queue.Count > 0 && i++ < 4000;)
		{
			var cell = s.Queue.Dequeue();
			if (cell.D > best.D) best = cell;
			// Cells come out in falling order of Max, so once the best possible gain is within
			// precision, no queued cell can beat best by more than that.
			if (cell.Max - best.D <= precision) break;
			double h2 = cell.S / 2;
			Push(Cell(cell.X - h2, cell.Y - h2, h2, ref s), ref s);
			Push(Cell(cell.X + h2, cell.Y - h2, h2, ref s), ref s);
			Push(Cell(cell.X - h2, cell.Y + h2, h2, ref s), ref s);
			Push(Cell(cell.X + h2, cell.Y + h2, h2, ref s), ref s);
		}
		return new NapkinRingPole(best.X, best.Y, best.D);
	}

	/// <summary>Signed distance to the nearest boundary : positive inside the outer ring and outside every hole, negative elsewhere.</summary>
	private static double Field(double x, double y, ref Shape s)
	{
		bool inside = NapkinRingPlanar.InRing(x, y, s.Outer);
		// A point inside any hole counts as outside. The loop stops as soon as inside turns false.
		for (int k = 1; k < s.Rings.Count && inside; k++) inside = !NapkinRingPlanar.InRing(x, y, s.Rings[k]);
		double d = double.PositiveInfinity;
		foreach (var ring in s.Rings)
		{
			int n = ring.Length;
			// The modulo joins the last vertex back to the first, so the closing edge is measured
			// too.
			for (int i = 0; i < n; i++) d = Math.Min(d, NapkinRingPlanar.SegmentDistance(x, y, ring[i], ring[(i + 1) % n]));
		}
		return inside ? d : -d;
	}

	/// <param name="s">Half the cell's side.</param>
	/// <param name="sh">The shape's search state.</param>
	private static (double X, double Y, double S, double D, double Max) Cell(double x, double y, double s, ref Shape sh) { double d = Field(x, y, ref sh); return (x, y, s, d, d + s * Math.Sqrt(2)); }
	/// <summary>
	/// Priorities are negated so the min-heap hands back the cell with the largest possible
	/// distance first; Seq breaks ties by arrival order.
	/// </summary>
	private static void Push((double X, double Y, double S, double D, double Max) c, ref Shape s) => s.Queue.Enqueue(c, (-c.Max, s.Seq++));

	/// <param name="Outer">The outer boundary of the searched piece.</param>
	/// <param name="Rings">Outer boundary first, then each enclosed hole - <see cref="Field"/> walks this order when deciding inside from outside.</param>
	/// <param name="Queue">Open cells - popped by their best possible distance first.</param>
	/// <param name="Seq">Monotonic tie-breaker : two cells with equal bounds leave the queue in the order they arrived.</param>
	private struct Shape
	{
		public (double X, double Y)[] Outer;
		public List<(double X, double Y)[]> Rings;
		public PriorityQueue<(double X, double Y, double S, double D, double Max), (double Neg, long Seq)> Queue;
		public long Seq;
	}
}

/// <summary>The point found by Pole and its distance to the nearest boundary.</summary>
public readonly record struct NapkinRingPole(double X, double Y, double Radius);
