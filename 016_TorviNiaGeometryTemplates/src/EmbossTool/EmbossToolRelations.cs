/*
 * Evaluates how an emboss tool relates to material, support and an obstacle over a normalized time
 * s from 0 to 1, and turns the result into relation rows and one path conclusion. Input wraps a
 * spec with a roller or plate body, and Evaluate sends plate specs to Press and roller specs to
 * Spin, Install or Roll by process name. Each process builds reading functions of s and hands them
 * to Make, which samples them at event times into runs and a worst class. Context.Finish then
 * derives the conclusion and packs everything through Result. Context.Tool must run before
 * Context.Parts is read, because Tool is what sets Parts.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>关系评估。</summary>
public static class EmbossToolRelations
{
	/// <summary>
	/// Angular sampling step in degrees for rotation scans, also shown to the user as the basis
	/// step.
	/// </summary>
	private const double StepDeg = 0.5;
	/// <summary>
	/// Linear sampling step in millimetres for the install travel scans.
	/// </summary>
	private const double StepMm = 0.05;

	/// <summary>
	/// Chooses the roller or plate body from IsRoller and leaves the fixture slot null.
	/// </summary>
	public static EmbossToolRelationInput Input(EmbossToolSpec spec, EmbossToolModel model)
	{
		ArgumentNullException.ThrowIfNull(spec);
		ArgumentNullException.ThrowIfNull(model);
		return spec.IsRoller
			? new EmbossToolRelationInput(spec, EmbossToolRollerBody.From(model), null, null)
			: new EmbossToolRelationInput(spec, null, EmbossToolPlateBody.From(model), null);
	}

	public static EmbossToolRelationResult Evaluate(EmbossToolRelationInput input, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(input);
		var x = new Context(input, cancellationToken);
		var process = x.Spec.Motion.Process;
		// Any motion input error short-circuits: no rows, no segments and all sixteen position
		// fields NaN; Result then reports the single "rel.input" unknown because rows are empty.
		if (x.Spec.Motion.InputErrors.Count > 0)
			return x.Result(process, [], [], new EmbossToolRelationPosition(
				double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
				double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
				double.NaN, double.NaN, double.NaN, double.NaN), EmbossToolRelationClass.Unk, EmbossToolPathConclusion.Unknown);
		if (!x.Spec.IsRoller)
			return Press(x);
		// Any process name other than "spin" or "install" is evaluated as a roll.
		return process switch
		{
			"spin" => Spin(x), "install" => Install(x), _ => Roll(x)
		};
	}

	/// <summary>
	/// Plate press timeline: approach over 0 to 0.4, hold over 0.4 to 0.6, lift over 0.6 to 1; len
	/// is the travel d0 + pz, clamped at zero.
	/// </summary>
	private static EmbossToolRelationResult Press(Context x)
	{
		var body = x.Input.Plate ?? throw new ArgumentException("平板结构需要平板本体。", nameof(x));
		var spec = x.Spec;
		var pz = spec.Motion.P;
		var d0 = spec.Motion.D0;
		var amp = spec.Tool.A;
		var neg = spec.Neg;
		var len = Math.Max(0, d0 + pz);
		// Highest layer top, seeded with 0, so hMax is never negative.
		var hMax = body.Layers.Aggregate(0.0, (m, l) => Math.Max(m, l.Z1));
		var layers = UseLayers(body.Layers, hMax, x.Input.Fixture);
		// Distance of the plate above its pressed position at time v: falls linearly from len to 0
		// over approach, stays 0 in hold, rises back to len by v = 1. Example len = 2: v = 0.2 and
		// v = 0.8 both give 1.
		Double Of2(double v)
		{
			if (v < 0.4) return len * (1 - v / 0.4);
			if (v <= 0.6) return 0;
			return len * (v - 0.6) / 0.4;
		}
		// Inverse of Of2: the approach time and the lift time at which the distance equals d.
		// Example len = 2, d = 1 gives 0.2 and 0.8. Yields nothing when len is 0, since the plate
		// never moves.
		IEnumerable<double> Ts(double d) => len > 0 ? new[] { 0.4 * (1 - d / len), 0.6 + 0.4 * d / len } : [];
		var rows = new List<EmbossToolRelationRow>();
		EmbossToolCoverage? cov = null;
		if (x.MaterialRect is { } mat)
		{
			// A negative tool is checked with its mirrored top outline, otherwise with the texture
			// outline, against the material rectangle.
			var tex = neg ? EmbossToolPlateSolid.Mirror(body.Top) : body.Texture;
			var area = CookieCutterPlanar.Area(tex);
			var ov = EmbossToolPlateRelations.OverlapArea(mat, tex);
			// None when the texture has no area, Full when the overlap reaches the area within a
			// relative 1e-6, Partial for any other positive overlap, else Outside.
			var coverage = area <= 1e-6 ? EmbossToolCoverage.None
				: ov >= area - 1e-6 * Math.Max(1, area) ? EmbossToolCoverage.Full : ov > 1e-6 ? EmbossToolCoverage.Partial : EmbossToolCoverage.Outside;
			cov = coverage;
			EmbossToolReading MatAt(double v)
			{
				// Depth is negative once the plate is below the contact level. Example pz = 0.5
				// during hold: 0 - 0.5 = -0.5.
				var depth = Of2(v) - pz;
				if (coverage is EmbossToolCoverage.None or EmbossToolCoverage.Outside)
					return new EmbossToolReading(EmbossToolRelationClass.Out, null, null, depth);
				if (depth > -1e-7)
					return new EmbossToolReading(EmbossToolRelationClass.Free, null, null, depth);
				if (neg)
					return new EmbossToolReading(EmbossToolRelationClass.Press, null, null, depth);
				// How far the press goes past the texture amplitude: zero is Flush, positive
				// reaches the background (Bg), negative means only the texture presses. Example
				// depth -0.5, amp 0.3 gives b = 0.2, so Bg.
				var b = -depth - amp;
				return new EmbossToolReading(Math.Abs(b) <= 1e-7 ? EmbossToolRelationClass.Flush
					: b > 0 ? EmbossToolRelationClass.Bg : EmbossToolRelationClass.Press, null, null, depth);
			}
			// Events are the times where depth crosses 0 (Ts(pz)) and crosses -amp (Ts(pz - amp)),
			// plus the hold edges; these are the only places MatAt can change class.
			rows.Add(Make("mat", EmbossToolRelationText.T("rel.mat"), EmbossToolRowKind.Mat, EmbossToolRelationText.T("rel.basis.exact"),
				MatAt, [.. Ts(pz), .. Ts(pz - amp), 0.4, 0.6]));
		}
		else if (spec.Material.Scope == EmbossToolScope.Unknown)
			rows.Add(Unknown("mat", EmbossToolRelationText.T("rel.mat"), EmbossToolRowKind.Mat, EmbossToolParameterResolver.Phrase(spec.Material.UnknownReason ?? "ref.why.unk")));
		if (x.SupportRect is { } s)
		{
			// The support becomes a box with half height 25 centred 25 below Support.Z, so its top
			// sits at Support.Z; Ez is passed as the vertical error.
			var box = new EmbossToolBox((spec.Support.Cx), (spec.Support.Cy), spec.Support.Z - 25,
				spec.Support.W / 2 / 1, spec.Support.D / 2 / 1, 25, 0, 0, (spec.Support.Ez));
			// BoxRelation yields distance intervals per relation kind; BoxRow maps their ends to
			// times with Ts and reads each time's distance through Of2.
			rows.Add(BoxRow("sp", EmbossToolRelationText.T("rel.sp.plate"), EmbossToolRowKind.Support,
				EmbossToolPlateRelations.BoxRelation(layers, -pz, len, box, x.Token), Ts, Of2));
		}
		else if (spec.Support.Scope == EmbossToolScope.Unknown)
			rows.Add(Unknown("sp", EmbossToolRelationText.T("rel.sp.plate"), EmbossToolRowKind.Support, EmbossToolParameterResolver.Phrase(spec.Support.UnknownReason ?? "ref.why.unk")));
		if (x.Obstacle is { } ob)
			rows.Add(BoxRow("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle,
				EmbossToolPlateRelations.BoxRelation(layers, -pz, len, ob, x.Token), Ts, Of2));
		else if (spec.Obstacle.Scope == EmbossToolScope.Unknown)
			rows.Add(Unknown("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle, EmbossToolParameterResolver.Phrase(spec.Obstacle.UnknownReason ?? "ref.why.unk")));
		// Segments match the phases of Of2; only the first six position fields apply to a plate,
		// the roller fields stay NaN.
		return x.Finish("press", rows, new[] { new EmbossToolSegment("app", 0, .4), new EmbossToolSegment("hold", .4, .6), new EmbossToolSegment("lift", .6, 1) },
			new EmbossToolRelationPosition(pz, d0, amp, spec.Tool.T, hMax, len, double.NaN, double.NaN, double.NaN, double.NaN,
				double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN),
			depthOf: Of2, coverage: cov);
	}

	/// <summary>
	/// Converts layers into a frame measured down from the top h: each z range [z0, z1] becomes [h
	/// - z1, h - z0] and its region is mirrored, then layers are sorted by the new Z0. Example h =
	/// 5, layer 1 to 3 becomes 2 to 4.
	/// </summary>
	private static List<EmbossToolUseLayer> UseLayers(IReadOnlyList<EmbossToolPlateLayer> layers, double h, EmbossToolRelationFixture? fx)
	{
		var raw = new List<(string n, double z0, double z1, Paths64 xy)>();
		foreach (var l in layers)
		{
			// The split height must lie strictly inside the layer, with 1e-9 margin, so a split on
			// a boundary never creates a zero-thickness part.
			if (fx?.SplitZ is double c && c > l.Z0 + 1e-9 && c < l.Z1 - 1e-9)
			{
				raw.Add((EmbossToolRelationText.T("rel.layer.lower", l.Name), l.Z0, c, l.Region));
				// With DropUpper only the lower part of a split layer is kept.
				if (fx.DropUpper) continue;
				raw.Add((EmbossToolRelationText.T("rel.layer.upper", l.Name), c, l.Z1, l.Region));
				continue;
			}
			raw.Add((l.Name, l.Z0, l.Z1, l.Region));
		}
		return [.. raw.Select(l => new EmbossToolUseLayer(l.n, h - l.z1, h - l.z0,
			EmbossToolPlateSolid.Mirror(l.xy))).OrderBy(l => l.Z0)];
	}

	/// <summary>
	/// Builds a solid-basis row from box relation intervals: every interval end of every kind
	/// becomes event times through tOf, plus the hold edges.
	/// </summary>
	private static EmbossToolRelationRow BoxRow(
		string id, string name, EmbossToolRowKind kind, EmbossToolBoxRelation r,
		Func<double, IEnumerable<double>> tOf, Func<double, double> dOf)
	{
		var ds = new List<double>();
		foreach (var k in Enum.GetValues<EmbossToolRelationKind>())
			foreach (var iv in r.Of(k))
			{
				ds.AddRange(tOf(iv.Lo));
				ds.AddRange(tOf(iv.Hi));
			}
		ds.Add(0.4);
		ds.Add(0.6);
		return Make(id, name, kind, EmbossToolRelationText.T("rel.basis.solid"), s =>
		{
			var d = dOf(s);
			// Tests whether the distance at this time falls inside any interval of kind k; kinds
			// are checked in priority order Hit, Poss, Touch, PTouch, else Sep.
			bool In(EmbossToolRelationKind k) => CookieCutterIntervals.Any(r.Of(k), d);
			return new EmbossToolReading(
				In(EmbossToolRelationKind.Hit) ? EmbossToolRelationClass.Pen :
				In(EmbossToolRelationKind.Poss) ? EmbossToolRelationClass.Unconf :
				In(EmbossToolRelationKind.Touch) ? EmbossToolRelationClass.Touch :
				In(EmbossToolRelationKind.PTouch) ? EmbossToolRelationClass.PossTouch : EmbossToolRelationClass.Sep);
		}, ds, box: r);
	}

	/// <summary>
	/// One full turn of the roller over s from 0 to 1, at angle Turn(s); no translation is
	/// involved.
	/// </summary>
	private static EmbossToolRelationResult Spin(Context x)
	{
		var (body, a, ch) = x.Tool();
		var sb = EmbossToolSpin.Blocks(body);
		var rows = new List<EmbossToolRelationRow>();
		var events = new List<double>();
		// Block bounds are angles mapped to times by dividing by -2π, so angle -π gives s = 0.5.
		foreach (var b in sb.Hit.Concat(sb.Touch))
		{
			events.Add(-b.Item1 / (2 * Math.PI));
			events.Add(-b.Item2 / (2 * Math.PI));
		}
		// Raw hit bounds are shifted by 2πm for m from -2 to 2, and only shifts landing in [-2π,
		// 0] (with 1e-7 slack) become clamped times. Example t = π/2 with m = -1 gives -3π/2, so s
		// = 0.75.
		foreach (var b in sb.HitRaw)
			foreach (var t in new[] { b.Item1, b.Item2 })
				for (var m = -2; m <= 2; m++)
				{
					var u = t + 2 * Math.PI * m;
					if (u is >= -2 * Math.PI - 1e-7 and <= 1e-7)
						events.Add(Math.Clamp(-u / (2 * Math.PI), 0, 1));
				}
		rows.Add(Make("beam", EmbossToolRelationText.T("rel.beam"), EmbossToolRowKind.Beam, EmbossToolRelationText.T("rel.basis.exact"),
			s => new EmbossToolReading(EmbossToolSpin.ClassAt(sb, Turn(s))), events));
		// End fits do not change with rotation, so each becomes a constant row.
		foreach (var r in a.Rows.Where(r => r.Kind == EmbossToolFitKind.End))
			rows.Add(Const(r.Id, r.Name, EmbossToolRowKind.End, EmbossToolRelationText.T("rel.basis.exact"), r.Class, r.Note));
		// The bare shaft row carries the worst class of all radial fit rows.
		var worst = a.Rows.Where(r => r.Kind == EmbossToolFitKind.Radial).Select(r => r.Class);
		rows.Add(HwRow(a, "shaft", EmbossToolRelationText.T("rel.shaft.bare"), EmbossToolRowKind.Rad, EmbossToolAssembly.WorstOf(worst)));
		var ob = x.Obstacle;
		if (ob is not null)
		{
			// 旋转反解没有连续公式；用固定步长事件扫描。
			EmbossToolReading ObAt(double s)
			{
				// The obstacle is tested at a pose that only rotates the body, with hardware parts
				// and axial offset Ax.
				var hit = EmbossToolBoxRelations.Tool(body, ob, new EmbossToolPose(0, 0, Turn(s), 0, 0), x.Parts, a.Ax);
				return new EmbossToolReading(hit.Class, hit.Why, null, null, hit.Who);
			}
			rows.Add(Make("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle, EmbossToolRelationText.T("rel.basis.step", EmbossToolParameterResolver.G(StepDeg)),
				ObAt,
				EmbossToolTimeline.ScanEvents(s => ObAt(s).Class, 0, 1, 720, x.Token),
				StepDeg));
		}
		// Adds unknown obstacle rows when the obstacle scope or its hardware is not known.
		x.TailRows(rows, a);
		return x.Finish("spin", rows, [new EmbossToolSegment("turn", 0, 1)],
			Position(x, body, ch), s => new EmbossToolPose(0, 0, Turn(s), 0, 0),
			spin: sb, assembly: a, absent: x.Absent());
	}

	/// <summary>
	/// Maps time to angle; s = 0.25 gives -π/2, so the roller turns in the negative sense.
	/// </summary>
	private static double Turn(double s) => -2 * Math.PI * s;

	/// <summary>
	/// Fraction of the way from a0 to b0, clamped to [0, 1]. Example s = 0.25, a0 = 0.15, b0 = 0.35
	/// gives 0.5.
	/// </summary>
	private static double Ramp(double s, double a0, double b0) => Math.Max(0, Math.Min(1, (s - a0) / (b0 - a0)));

	/// <summary>
	/// Signed overlap length of span [s0, s1] shifted by v with [h0, h1]; negative is a gap.
	/// Example [0, 2] shifted by 1 against [2.5, 4]: min(3, 4) - max(1, 2.5) = 0.5.
	/// </summary>
	private static double Overlap(double s0, double s1, double h0, double h1, double v) => Math.Min(s1 + v, h1) - Math.Max(s0 + v, h0);

	/// <summary>
	/// Matches the lock, seat and unlock segments of the install timeline.
	/// </summary>
	private static bool InNutPhase(double s) => s >= .35 && s <= .65;

	/// <summary>
	/// Maps the roll phase 0.15 to 0.85 onto 0 to 1.
	/// </summary>
	private static double RollFraction(double s) => (s - .15) / .7;

	/// <summary>
	/// Install timeline: the roller moves in Y from y0 to 0 by 0.15, the shaft slides in along X by
	/// 0.35, the nut phase runs to 0.65, and the moves reverse. y0 starts the roller Yf + Rmax + 8
	/// away; l0 is hardware length plus 12 when known, else 60, on the side given by xs.
	/// </summary>
	private static EmbossToolRelationResult Install(Context x)
	{
		var (body, a, c) = x.Tool();
		var spec = x.Spec;
		var y0 = -(c.Yf + c.Rmax + 8);
		var l0 = a.Known ? spec.Hardware.L + 12 : 60;
		var xs = a.HeadFirst ? 1 : -1;
		// Needs at least one end fit row, because Min throws on an empty sequence.
		List<EmbossToolFitRow> ends = a.Rows.Where(r => r.Kind == EmbossToolFitKind.End).ToList();
		var axm = ends.Min(e => e.Lo);
		var axM = ends.Min(e => e.Hi);
		// "put" is Idle while the roller sits between 0.15 and 0.85 and otherwise takes the
		// end-fit class; "putb" classifies the single-point interval Ys(s). When Gr < 0 its events
		// add the approach and retreat times where Ys reaches zero.
		var rows = new List<EmbossToolRelationRow>
		{
			Make("put", EmbossToolRelationText.T("rel.put"), EmbossToolRowKind.End, EmbossToolRelationText.T("rel.basis.exact"),
				s => new EmbossToolReading(s is > .15 and < .85 ? EmbossToolRelationClass.Idle : EmbossToolRelationClasses.FromInterval(axm, axM)), [.15, .85]),
			Make("putb", EmbossToolRelationText.T("rel.putb"), EmbossToolRowKind.Beam, EmbossToolRelationText.T("rel.basis.exact"),
				s => new EmbossToolReading(EmbossToolRelationClasses.FromInterval(Ys(s), Ys(s))),
				(c.Gr < 0 ? new double?[] { .15 * (1 - (c.Yb - c.Rmax) / y0), .85 + .15 * (c.Yb - c.Rmax) / y0, .15, .85 } : new double?[] { .15, .85 }).Select(v => v!.Value))
		};
		// Clearance between Yb and the roller's leading edge Yof(s) + Rmax.
		double Ys(double s) => c.Yb - (Yof(s) + c.Rmax);
		// Y offset: ramps from y0 to 0 over [0, 0.15], holds 0, ramps back to y0 over [0.85, 1].
		Double Yof(double s)
		{
			if (s < .15) return y0 * (1 - Ramp(s, 0, .15));
			if (s > .85) return y0 * Ramp(s, .85, 1);
			return 0;
		}
		// Axial shaft offset: xs * l0 before 0.15, ramps to 0 by 0.35, holds 0 through 0.65, ramps
		// back out by 0.85. Example l0 = 60, xs = 1, s = 0.25 gives 30.
		double Xof(double s)
		{
			if (s < .15) return xs * l0;
			if (s < .35) return xs * l0 * (1 - Ramp(s, .15, .35));
			if (s <= .65) return 0;
			if (s < .85) return xs * l0 * Ramp(s, .65, .85);
			return xs * l0;
		}

		// Shaft flag covers 0.15 to 0.85, nut flag covers 0.4 to 0.6.
		EmbossToolPose PoseOf(double s)
			=> new(0, 0, 0, Yof(s), Xof(s), s is >= .15 and <= .85, s is >= .4 and <= .6);
		// With unknown hardware HwRow yields an Off or Unknown row, so the Sep passed in is not
		// used there.
		if (a.Known)
			ShaftRows(rows, a, c, spec, xs, l0, PoseOf);
		else
			rows.Add(HwRow(a, "shaft", EmbossToolRelationText.T("rel.shaft.bare"), EmbossToolRowKind.Rad, EmbossToolRelationClass.Sep));
		var ob = x.Obstacle;
		if (ob is not null)
		{
			// Step counts at StepMm over each travel: n1 for the Y move, n2 for the X move, or a
			// single step when there are no hardware parts. Example |y0| = 30 gives 600.
			var n1 = (int)Math.Ceiling(Math.Abs(y0) / StepMm);
			var n2 = x.Parts is null ? 1 : (int)Math.Ceiling(l0 / StepMm);
			EmbossToolReading ObAt(double s)
			{
				var hit = EmbossToolBoxRelations.Tool(body, ob, PoseOf(s), x.Parts, a.Ax);
				return new EmbossToolReading(hit.Class, hit.Why, null, null, hit.Who);
			}
			EmbossToolRelationClass ObClass(double s) => ObAt(s).Class;
			var ev = new List<double>();
			ev.AddRange(EmbossToolTimeline.ScanEvents(ObClass, 0, .15, n1, x.Token));
			ev.AddRange(EmbossToolTimeline.ScanEvents(ObClass, .15, .35, n2, x.Token));
			// The stationary nut phase uses a fixed 60 steps.
			ev.AddRange(EmbossToolTimeline.ScanEvents(ObClass, .35, .65, 60, x.Token));
			ev.AddRange(EmbossToolTimeline.ScanEvents(ObClass, .65, .85, n2, x.Token));
			ev.AddRange(EmbossToolTimeline.ScanEvents(ObClass, .85, 1, n1, x.Token));
			// Phase boundaries are always events, so runs split where the motion changes.
			ev.AddRange([.15, .35, .4, .6, .65, .85]);
			rows.Add(Make("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle, EmbossToolRelationText.T("rel.basis.travel"),
				ObAt, ev, StepMm));
		}
		x.TailRows(rows, a);
		return x.Finish("install", rows, [
			new EmbossToolSegment("put", 0, .15), new EmbossToolSegment("shaft", .15, .35), new EmbossToolSegment("lock", .35, .45),
			new EmbossToolSegment("seat", .45, .55), new EmbossToolSegment("unlock", .55, .65), new EmbossToolSegment("unshaft", .65, .85),
			new EmbossToolSegment("unput", .85, 1)], Position(x, body, c) with { Y0 = y0 },
			PoseOf, assembly: a, absent: x.Absent());
	}

	/// <summary>
	/// Models the shaft span chain.Xh to chain.Xe sliding by the pose offset Xo through the right
	/// fork, the bore shifted by Ax and the left fork. It expects radial rows with ids "forkR",
	/// "bore" and "forkL".
	/// </summary>
	private static void ShaftRows(List<EmbossToolRelationRow> rows, EmbossToolAssemblyResult a, EmbossToolChain c,
		EmbossToolSpec spec, double xs, double l0, Func<double, EmbossToolPose> poseOf)
	{
		var chain = a.Chain;
		var seat = a.Seat;
		var ff = a.Rows.Where(r => r.Kind == EmbossToolFitKind.Radial).ToList();
		var ax = a.Ax;
		var shaftHoles = new (double Lo, double Hi, EmbossToolFitRow Row)[]
		{
			(c.G / 2, c.S / 2, ff.Find(r => r.Id == "forkR")!),
			(-c.B / 2 + ax, c.B / 2 + ax, ff.Find(r => r.Id == "bore")!),
			(-c.S / 2, -c.G / 2, ff.Find(r => r.Id == "forkL")!)
		};
		var wash = ff.Find(r => r.Id == "wash");
		// Inverse of Xof: for an axial offset dv, gives the insert time and the withdraw time.
		// Example v = 0.5 gives 0.25 and 0.75; offsets outside the travel give none.
		IEnumerable<double> Zs(double dv)
		{
			var v = dv / (xs * l0);
			return v is >= -1e-12 and <= 1 + 1e-12 ? new[] { .15 + .2 * (1 - v), .65 + .2 * v } : [];
		}
		// Offsets where the span's start meets the hole's end and the span's end meets the hole's
		// start, which are where Overlap changes sign.
		IEnumerable<double> Bounds(double s0, double s1, double h0, double h1) => Zs(h1 - s0).Concat(Zs(h0 - s1));
		// Outside the shaft phase the row is Idle. Otherwise it takes the worst class of holes
		// overlapping by more than 1e-7, adding the washer during the nut flag, or Sep with an
		// axial note when nothing overlaps.
		EmbossToolReading ShaftAt(double s)
		{
			var q = poseOf(s);
			if (q.Shaft != true) return new EmbossToolReading(EmbossToolRelationClass.Idle);
			var v = shaftHoles
				.Where(h => Overlap(chain.Xh, chain.Xe, h.Lo, h.Hi, q.Xo) > 1e-7)
				.Select(h => h.Row.Class).ToList();
			if (q.Nut == true && wash is not null) v.Add(wash.Class);
			return v.Count == 0
				? new EmbossToolReading(EmbossToolRelationClass.Sep, EmbossToolRelationText.T("rel.axial.none"))
				: new EmbossToolReading(EmbossToolAssembly.WorstOf(v));
		}
		rows.Add(Make("shaft", EmbossToolRelationText.T("rel.shaft"), EmbossToolRowKind.Rad, EmbossToolRelationText.T("rel.basis.coax"), ShaftAt,
			[.. shaftHoles.SelectMany(h => Bounds(chain.Xh, chain.Xe, h.Lo, h.Hi)), .15, .4, .6, .85]));
		// Compares the head span with a head hole: overlap gives the hole's class, contact within
		// ±1e-7 gives Touch for zero margin or else Sep, and a gap gives Sep with its width.
		EmbossToolReading HoleAt(EmbossToolHeadHole hh, string tag, double s)
		{
			var q = poseOf(s);
			if (q.Shaft != true) return new EmbossToolReading(EmbossToolRelationClass.Idle);
			var b = Overlap(chain.Head.Lo, chain.Head.Hi, hh.X0, hh.X1, q.Xo);
			if (b > 1e-7) return new EmbossToolReading(hh.Class, tag);
			if (b >= -1e-7)
				return hh.Margin <= 1e-7
					? new EmbossToolReading(EmbossToolRelationClass.Touch, EmbossToolRelationText.T("rel.hole.touch", hh.HoleName))
					: new EmbossToolReading(EmbossToolRelationClass.Sep, tag);
			return new EmbossToolReading(EmbossToolRelationClass.Sep, EmbossToolRelationText.T("rel.axial.gap", EmbossToolParameterResolver.G(-b)));
		}
		// Head hole rows exist only when the head goes in first.
		if (a.HeadFirst)
		{
			var dh = EmbossToolParameterResolver.G(spec.Hardware.Dh);
			foreach (var hh in a.HeadHoles)
			{
				var tag = EmbossToolRelationText.T("rel.hole.gap", dh, hh.HoleName,
					EmbossToolParameterResolver.G(hh.Diameter), EmbossToolParameterResolver.G(hh.Margin));
				rows.Add(Make(hh.Id, hh.Name, EmbossToolRowKind.Hole, EmbossToolRelationText.T("rel.basis.coax"), s => HoleAt(hh, tag, s),
					[.. Bounds(chain.Head.Lo, chain.Head.Hi, hh.X0, hh.X1), .15, .85]));
			}
		}
		// Held needs non-negative rest and engagement of at least Nt, HeldPart any positive
		// engagement, else NoHold.
		var thread = chain.Rest >= -1e-7 && chain.Eng >= spec.Hardware.Nt - 1e-7 ? EmbossToolRelationClass.Held
			: chain.Eng > 1e-7 ? EmbossToolRelationClass.HeldPart : EmbossToolRelationClass.NoHold;
		// Starts at Held and keeps the higher-ranked of the thread class and the nut seat class.
		var chk = EmbossToolRelationClass.Held;
		foreach (var cl in new[] { thread, Part(seat.Nut) })
			if (EmbossToolRelationClasses.Rank(cl) > EmbossToolRelationClasses.Rank(chk)) chk = cl;
		// The thread note with the engaged length is appended only when the thread is not fully
		// held.
		var nutWhy = EmbossToolSeat.Text(seat.Nut, EmbossToolRelationText.T("rel.part.nut")) + (thread == EmbossToolRelationClass.Held ? "" : EmbossToolRelationText.T("rel.thread", EmbossToolParameterResolver.G(chain.Eng)));
		var headWhy = EmbossToolSeat.Text(seat.Head, EmbossToolRelationText.T("rel.part.head"));
		var headCls = Part(seat.Head);
		// Nut and head seat rows read only inside the nut phase; their only events are its edges.
		rows.Add(Make("nut", EmbossToolRelationText.T("rel.nut"), EmbossToolRowKind.Nut, EmbossToolRelationText.T("rel.basis.nut"), s => new EmbossToolReading(
			InNutPhase(s) ? chk : EmbossToolRelationClass.Idle,
			InNutPhase(s) ? nutWhy : null), [.35, .65]));
		rows.Add(Make("seatL", EmbossToolRelationText.T("rel.seatL"), EmbossToolRowKind.Nut, EmbossToolRelationText.T("rel.basis.seat"), s => new EmbossToolReading(
			InNutPhase(s) ? headCls : EmbossToolRelationClass.Idle,
			InNutPhase(s) ? headWhy : null), [.35, .65]));
		// Seat state Ok maps to Held, Corner to HeldPart, anything else to NoHold.
		EmbossToolRelationClass Part(EmbossToolSeatResult sd) => sd.State == EmbossToolSeatState.Ok ? EmbossToolRelationClass.Held
			: sd.State == EmbossToolSeatState.Corner ? EmbossToolRelationClass.HeldPart : EmbossToolRelationClass.NoHold;
	}

	/// <summary>
	/// Roll timeline: lower by lf over 0 to 0.15, roll a distance of 2π rk N along Y over 0.15 to
	/// 0.85, lift over 0.85 to 1. zc0 = rk - pz is the centre height while rolling.
	/// </summary>
	private static EmbossToolRelationResult Roll(Context x)
	{
		var (body, a, c) = x.Tool();
		var spec = x.Spec;
		var v = spec.Motion;
		var rk = EmbossToolMechanics.MotionRadius(v, c);
		var total = 2 * Math.PI * rk * v.N;
		// A non-finite start Y falls back to 0.
		var y0 = double.IsFinite(v.Y0) ? v.Y0 : 0;
		var pz = v.P;
		var zc0 = rk - pz;
		var lf = v.D0 + pz;
		var axO = a.Ax;
		var neg = spec.Neg;

		// Rotation steps at StepDeg, never below 200. Example N = 2 gives 1440.
		var steps = Math.Max(200, (int)Math.Ceiling(v.N * 360 / StepDeg));
		var stepTag = EmbossToolParameterResolver.G(StepDeg);
		// While rolling, Y advances by the rolled distance and the angle by minus that distance
		// over rk. Example rk = 10, N = 1, s = 0.5: Y = y0 + 31.42, angle -π.
		var poseOf = (double s) => s < .15
			? new EmbossToolPose(y0, zc0 + lf * (1 - s / .15), 0, 0, 0)
			: s <= .85
			? new EmbossToolPose(y0 + total * RollFraction(s), zc0, -total * RollFraction(s) / rk, 0, 0)
			: new EmbossToolPose(y0 + total, zc0 + lf * (s - .85) / .15, -total / rk, 0, 0);
		// Scans each vertical phase with 40 steps and the roll with the rotation step count, then
		// adds the phase edges.
		List<double> BodyEvents(Func<double, EmbossToolRelationClass> k1)
		{
			var e = EmbossToolTimeline.ScanEvents(k1, 0, .15, 40, x.Token);
			e.AddRange(EmbossToolTimeline.ScanEvents(k1, .15, .85, steps, x.Token));
			e.AddRange(EmbossToolTimeline.ScanEvents(k1, .85, 1, 40, x.Token));
			e.Add(.15);
			e.Add(.85);
			return e;
		}
		var rows = new List<EmbossToolRelationRow>();
		EmbossToolRect mt;
		if (x.MaterialRect is { } m0)
		{
			mt = m0;
			// Half chord of the Rt circle at centre height zc0, clamped to 0 when zc0 exceeds Rt.
			var h2 = Math.Sqrt(Math.Max(0, body.Rt * body.Rt - zc0 * zc0));
			// Full cover needs the material to span the width B around Ax and the whole rolled Y
			// range widened by h2 at both ends.
			var full = mt.X0 <= -c.B / 2 + axO + 1e-9 && mt.X1 >= c.B / 2 + axO - 1e-9 &&
				mt.Y0 <= y0 - h2 + 1e-9 && mt.Y1 >= y0 + total + h2 - 1e-9;
			// Free while the lowest point is above the material; Out when nothing in the rectangle
			// reaches below it; otherwise the base depth sets Flush, Bg or Press, and negative
			// tools always Press.
			EmbossToolReading MatAt(double s)
			{
				var p = poseOf(s);
				var t = p.Zc - EmbossToolLow.LowR(body, p.Al);
				if (t > -1e-7) return new EmbossToolReading(EmbossToolRelationClass.Free, null, null, t);
				var w = EmbossToolLow.In(body, p.Al, mt.X0 - axO, mt.X1 - axO, mt.Y0 - p.Y, mt.Y1 - p.Y);
				if (w is null || p.Zc + w.Z > -1e-7) return new EmbossToolReading(EmbossToolRelationClass.Out, null, null, t);
				// Without a base height d is +∞, which reads as Press.
				var d = w.ZBase is { } zb ? p.Zc + zb : double.PositiveInfinity;
				return new EmbossToolReading(neg ? EmbossToolRelationClass.Press : Math.Abs(d) <= 1e-7 ? EmbossToolRelationClass.Flush : d < 0 ? EmbossToolRelationClass.Bg : EmbossToolRelationClass.Press, null, null, p.Zc + w.Z);
			}
			rows.Add(Make("mat", EmbossToolRelationText.T("rel.mat"), EmbossToolRowKind.Mat, EmbossToolRelationText.T("rel.basis.mat", stepTag),
				MatAt, BodyEvents(s => MatAt(s).Class), StepDeg, full));
		}
		else if (spec.Material.Scope == EmbossToolScope.Unknown)
			rows.Add(Unknown("mat", EmbossToolRelationText.T("rel.mat"), EmbossToolRowKind.Mat, EmbossToolParameterResolver.Phrase(spec.Material.UnknownReason ?? "ref.why.unk")));
		// Support rows share SupportReading: gap is the low point's height above Support.Z,
		// classified by FromGap with tolerance Ez; no low point gives Out.
		if (x.SupportRect is { } sp)
		{
			var spR = sp;
			var z = spec.Support.Z;
			var ez = spec.Support.Ez;
			EmbossToolReading SupportReading(EmbossToolPose q, double? low, string? who, bool outside)
			{
				if (low is not { } lz) return new EmbossToolReading(EmbossToolRelationClass.Out);
				var gap = q.Zc + lz - z;
				return new EmbossToolReading(EmbossToolRelationClasses.FromGap(gap, ez), null, gap, null, who is null ? null : new[] { who }, outside);
			}
			EmbossToolReading SpAt(double s)
			{
				var q = poseOf(s);
				var low = EmbossToolLow.In(body, q.Al, spR.X0 - axO, spR.X1 - axO, spR.Y0 - q.Y, spR.Y1 - q.Y);
				var lowR = EmbossToolLow.LowR(body, q.Al);
				// Marks a reading as outside when a low point exists, the roller's lowest point is
				// within Ez of the support, and either the rectangle's low point sits above that
				// lowest point or the rectangle does not span the width B.
				var outside = low is not null && q.Zc - lowR - z <= ez + 1e-7 &&
					(low.Z > -lowR + 1e-7 || spR.X0 > -c.B / 2 + axO + 1e-9 || spR.X1 < c.B / 2 + axO - 1e-9);
				return SupportReading(q, low?.Z, low is null ? null : EmbossToolRelationText.T(low.Source == EmbossToolLowSource.Texture ? "rel.who.tex" : "rel.who.base"), outside);
			}
			// Same reading for the yoke's lowest point inside the support rectangle.
			EmbossToolReading YokeAt(double s)
			{
				var q = poseOf(s);
				var l = EmbossToolLow.YokeIn(c, spR.X0, spR.X1, spR.Y0 - q.Y, spR.Y1 - q.Y);
				return SupportReading(q, l?.Z, l?.Who, false);
			}
			// Runs where SpAt is outside over the percent grid become Out runs attached to the
			// support row.
			var outsideRuns = EmbossToolTimeline.Partition(EmbossToolTimeline.Percent, s => SpAt(s).Outside)
				.Where(r => r.Item3)
				.Select(r => new EmbossToolRun(r.Item1, r.Item2, EmbossToolRelationClass.Out, r.Item4))
				.ToArray();
			rows.Add(Make("sp", EmbossToolRelationText.T("rel.sp"), EmbossToolRowKind.Support, EmbossToolRelationText.T("rel.basis.sp", stepTag),
				SpAt, BodyEvents(s => SpAt(s).Class), StepDeg, null, outsideRuns));
			rows.Add(Make("ysp", EmbossToolRelationText.T("rel.ysp"), EmbossToolRowKind.Support, EmbossToolRelationText.T("rel.basis.ysp"),
				YokeAt, BodyEvents(s => YokeAt(s).Class)));
			var parts = x.Parts;
			if (parts is not null)
			{
				// Same reading for the lowest hardware part inside the support rectangle.
				EmbossToolReading HwAt(double s)
				{
					var q = poseOf(s);
					var l = EmbossToolLow.HwIn(parts, spR.X0, spR.X1, spR.Y0 - q.Y, spR.Y1 - q.Y);
					return SupportReading(q, l?.Z, l?.Who, false);
				}
				rows.Add(Make("hsp", EmbossToolRelationText.T("rel.hsp"), EmbossToolRowKind.Support, EmbossToolRelationText.T("rel.basis.hsp"),
					HwAt, BodyEvents(s => HwAt(s).Class)));
			}
			else if (a.Use)
				rows.Add(Unknown("hsp", EmbossToolRelationText.T("rel.hsp"), EmbossToolRowKind.Support, EmbossToolRelationText.T("rel.hw.prefix", a.Why)));
		}
		else if (spec.Support.Scope == EmbossToolScope.Unknown)
			rows.Add(Unknown("sp",  EmbossToolRelationText.T("rel.sp.plate"), EmbossToolRowKind.Support, EmbossToolParameterResolver.Phrase(spec.Support.UnknownReason ?? "ref.why.unk")));
		var ob = x.Obstacle;
		if (ob is not null)
		{
			// Tests the obstacle against body and hardware at the full roll pose.
			EmbossToolReading ObAt(double s)
			{
				var hit = EmbossToolBoxRelations.Tool(body, ob, poseOf(s), x.Parts, axO);
				return new EmbossToolReading(hit.Class, hit.Why, null, null, hit.Who);
			}
			rows.Add(Make("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle, EmbossToolRelationText.T("rel.basis.step", stepTag),
				ObAt, BodyEvents(s => ObAt(s).Class), StepDeg));
		}
		x.TailRows(rows, a);
		// Adds the roll distance, turn count, start Y and centre height to the common roller
		// position.
		return x.Finish("roll", rows, [new EmbossToolSegment("app", 0, .15), new EmbossToolSegment("roll", .15, .85), new EmbossToolSegment("lift", .85, 1)],
			Position(x, body, c) with { S = total, N = v.N, StartY = y0, Zc0 = zc0 },
			poseOf, assembly: a, coverage: null);
	}

	/// <summary>
	/// Common roller position: press inputs, motion radius and its circumference, C0, Rc and Rt;
	/// the plate-only and roll-only fields stay NaN.
	/// </summary>
	private static EmbossToolRelationPosition Position(Context x, EmbossToolRollerBody body, EmbossToolChain c)
	{
		var rk = EmbossToolMechanics.MotionRadius(x.Spec.Motion, c);
		return new EmbossToolRelationPosition(x.Spec.Motion.P, x.Spec.Motion.D0, x.Spec.Tool.A, double.NaN, double.NaN, double.NaN,
			rk, 2 * Math.PI * rk, c.C0, body.Rc, body.Rt,
			double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
	}

	/// <summary>
	/// Samples the reading at the event times into runs and takes their worst class. For support
	/// and obstacle rows it also gathers each distinct non-empty Who name read at the midpoint of
	/// every worst-class run.
	/// </summary>
	private static EmbossToolRelationRow Make(
		string id, string name, EmbossToolRowKind kind, string basis,
		Func<double, EmbossToolReading> at, IEnumerable<double> events, double? step = null,
		bool? inside = null, IReadOnlyList<EmbossToolRun>? outside = null, EmbossToolBoxRelation? box = null,
		bool unknown = false, bool off = false, string? why = null)
	{
		var runs = EmbossToolTimeline.RunsOf(events, s => at(s).Class);
		var worst = EmbossToolTimeline.WorstOf(runs);
		var who = new List<string>();
		if (kind is EmbossToolRowKind.Support or EmbossToolRowKind.Obstacle)
			foreach (var r in runs.Where(r => r.Class == worst))
				foreach (var v in at((r.T0 + r.T1) / 2).Who ?? [])
					if (v.Length > 0 && !who.Contains(v)) who.Add(v);
		return new EmbossToolRelationRow(id, name, kind, basis, at, runs, worst, who)
		{
			Step = step, Inside = inside, OutsideRuns = outside ?? [], Box = box, Unknown = unknown, Off = off, Why = why
		};
	}

	/// <summary>
	/// A reading fixed for all s with no events; Why is stored on the row only when it is unknown.
	/// </summary>
	private static EmbossToolRelationRow Const(string id, string name, EmbossToolRowKind kind, string basis, EmbossToolRelationClass cls, string? why = null, bool unknown = false, bool off = false)
		=> Make(id, name, kind, basis, _ => new EmbossToolReading(cls, why), [], unknown: unknown, off: off, why: unknown ? why : null);

	private static EmbossToolRelationRow Unknown(string id, string name, EmbossToolRowKind kind, string why)
		=> Const(id, name, kind, EmbossToolRelationText.T("rel.basis.unknown"), EmbossToolRelationClass.Unk, why, unknown: true);

	/// <summary>
	/// Off when hardware is not used, an exact constant when it is known, otherwise Unknown with
	/// the assembly reason.
	/// </summary>
	private static EmbossToolRelationRow HwRow(EmbossToolAssemblyResult a, string id, string name, EmbossToolRowKind kind, EmbossToolRelationClass cls)
	{
		if (!a.Use)
			return Const(id, name, kind, EmbossToolRelationText.T("rel.basis.off"), EmbossToolRelationClass.Off, EmbossToolRelationText.T("rel.hw.off"), off: true);
		return a.Known
			? Const(id, name, kind, EmbossToolRelationText.T("rel.basis.exact"), cls)
			: Unknown(id, name, kind, a.Why ?? "");
	}

	/// <summary>
	/// Per-evaluation state: input, cancellation token, rectangles and obstacle box built from the
	/// spec, and the hardware parts set by Tool.
	/// </summary>
	private sealed class Context
	{
		public Context(EmbossToolRelationInput input, CancellationToken token)
		{
			Input = input;
			Token = token;
			var s = input.Spec;
			// Rectangles come from centre and full size. Example Cx = 10, W = 4 gives X from 8 to
			// 12.
			if (s.Material.Scope == EmbossToolScope.Known) MaterialRect = new EmbossToolRect(s.Material.Cx - s.Material.W / 2, s.Material.Cx + s.Material.W / 2, s.Material.Cy - s.Material.D / 2, s.Material.Cy + s.Material.D / 2);
			if (s.Support.Scope == EmbossToolScope.Known) SupportRect = new EmbossToolRect(s.Support.Cx - s.Support.W / 2, s.Support.Cx + s.Support.W / 2, s.Support.Cy - s.Support.D / 2, s.Support.Cy + s.Support.D / 2);
			var o = s.Obstacle;
			if (o.Scope == EmbossToolScope.Known) Obstacle = new EmbossToolBox(o.X, o.Y, o.Z, o.W / 2, o.Depth / 2, o.Height / 2, o.ErrorX, o.ErrorY, o.ErrorZ);
		}
		public EmbossToolRelationInput Input { get; }
		public CancellationToken Token { get; }
		public EmbossToolSpec Spec => Input.Spec;
		public EmbossToolRect? MaterialRect { get; }
		public EmbossToolRect? SupportRect { get; }
		public EmbossToolBox? Obstacle { get; }
		public IReadOnlyList<EmbossToolHwPart>? Parts { get; private set; }
		/// <summary>
		/// Evaluates the assembly with the fixture's end radius; Parts is set only when hardware is
		/// used and known, else null.
		/// </summary>
		public (EmbossToolRollerBody body, EmbossToolAssemblyResult a, EmbossToolChain ch) Tool()
		{
			var body = Input.Roller ?? throw new ArgumentException("滚轮结构需要滚筒本体。");
			var a = EmbossToolAssembly.Evaluate(Spec, body.Chain, Input.Fixture?.EndRadius);
			Parts = a.Use && a.Known ? EmbossToolAssembly.Parts(Spec.Hardware, a.Chain) : null;
			return (body, a, body.Chain);
		}
		/// <summary>
		/// An Unknown obstacle scope gives an unknown "ob" row; a known obstacle with used but
		/// unknown hardware gives an "obh" row.
		/// </summary>
		public void TailRows(List<EmbossToolRelationRow> rows, EmbossToolAssemblyResult a)
		{
			if (Spec.Obstacle.Scope == EmbossToolScope.Unknown)
				rows.Add(EmbossToolRelations.Unknown("ob", EmbossToolRelationText.T("rel.ob"), EmbossToolRowKind.Obstacle, EmbossToolParameterResolver.Phrase(Spec.Obstacle.UnknownReason ?? "ref.why.unk")));
			else if (Obstacle is not null && a.Use && !a.Known)
				rows.Add(EmbossToolRelations.Unknown("obh", EmbossToolRelationText.T("rel.obh"), EmbossToolRowKind.Obstacle, EmbossToolRelationText.T("rel.hw.prefix", a.Why)));
		}
		/// <summary>
		/// Lists "mt" and "sp" for each of material and support whose scope is anything but Off.
		/// </summary>
		public List<string> Absent()
		{
			var list = new List<string>(2);
			if (Spec.Material.Scope != EmbossToolScope.Off) list.Add("mt");
			if (Spec.Support.Scope != EmbossToolScope.Off) list.Add("sp");
			return list;
		}
		public EmbossToolRelationResult Result(string process, List<EmbossToolRelationRow> rows,
			IReadOnlyList<EmbossToolSegment> segs, EmbossToolRelationPosition position, EmbossToolRelationClass worst,
			EmbossToolPathConclusion conclusion,
			Func<double, EmbossToolPose>? poseOf = null, Func<double, double>? depthOf = null,
			EmbossToolAssemblyResult? assembly = null, EmbossToolSpinBlocks? spin = null, EmbossToolCoverage? coverage = null, IReadOnlyList<string>? absent = null)
		{
			var r = new EmbossToolRelationResult
			{
				Process = process, Rows = rows, Segments = segs,
				MaterialScope = Spec.Material.Scope, SupportScope = Spec.Support.Scope, ObstacleScope = Spec.Obstacle.Scope,
				Position = position,
				InputBad = Spec.Motion.InputErrors,
				PoseOf = poseOf, DepthOf = depthOf, Assembly = assembly, Spin = spin,
				MaterialRect = MaterialRect, SupportRect = SupportRect,
				ObstacleBox = Obstacle, MaterialCoverage = coverage,
				Absent = absent ?? [],
			};
			// Unknown names are the rows flagged unknown, or the single input message when there
			// are no rows and input errors exist.
			r.Unknown = rows.Count == 0 && Spec.Motion.InputErrors.Count > 0
				? [EmbossToolRelationText.T("rel.input")]
				: (IReadOnlyList<string>)new List<string>([.. rows.Where(r => r.Unknown).Select(r => r.Name)]);
			r.Conclusion = conclusion;
			r.Worst = worst;
			return r;
		}
		public EmbossToolRelationResult Finish(string process, List<EmbossToolRelationRow> rows,
			IReadOnlyList<EmbossToolSegment> segs, EmbossToolRelationPosition position,
			Func<double, EmbossToolPose>? poseOf = null, Func<double, double>? depthOf = null,
			EmbossToolAssemblyResult? assembly = null, EmbossToolSpinBlocks? spin = null, EmbossToolCoverage? coverage = null, IReadOnlyList<string>? absent = null)
		{
			// With NoSweep, an obstacle row whose worst is Pen is replaced by one Unk run over the
			// whole path, keeping Who and Box and setting NoInterval.
			if (Input.Fixture?.NoSweep == true)
				for (var i = 0; i < rows.Count; i++)
					if (rows[i].Id == "ob" && rows[i].Worst == EmbossToolRelationClass.Pen)
					{
						var why = EmbossToolRelationText.T("rel.noIv");
						rows[i] = new EmbossToolRelationRow(rows[i].Id, rows[i].Name, rows[i].Kind,
							EmbossToolRelationText.T("rel.basis.noIv"),
							_ => new EmbossToolReading(EmbossToolRelationClass.Unk, why),
							new[] { new EmbossToolRun(0, 1, EmbossToolRelationClass.Unk) },
							EmbossToolRelationClass.Unk, rows[i].Who)
						{ NoInterval = true, Box = rows[i].Box };
					}
			// Only collision rows decide: Hit if any is bad, then Unknown, PossibleTouch, Off when
			// every row (of any kind) is off, Touch, else Ok; Worst is taken over the same
			// collision rows.
			var withunk = rows.Where(r => r.Collision).ToList();
			var conclusion = withunk.Any(r => r.Bad) ? EmbossToolPathConclusion.Hit
				: withunk.Any(r => r.Worst == EmbossToolRelationClass.Unconf || r.Unknown) ? EmbossToolPathConclusion.Unknown
				: withunk.Any(r => r.Worst is EmbossToolRelationClass.PossTouch or EmbossToolRelationClass.HeldPart) ? EmbossToolPathConclusion.PossibleTouch
				: !rows.Any(r => !r.Off) ? EmbossToolPathConclusion.Off
				: withunk.Any(r => r.Worst == EmbossToolRelationClass.Touch) ? EmbossToolPathConclusion.Touch : EmbossToolPathConclusion.Ok;
			return Result(process, rows, segs, position,
				EmbossToolAssembly.WorstOf(withunk.Select(r => r.Worst)), conclusion,
				poseOf, depthOf, assembly, spin, coverage, absent);
		}
	}
}
