/*
 * Holds the water capacity of a tray that may hold a pot. Compute builds it in one step, and Tag
 * and Text then read it. Compute always fills the rim volume, and fills the bowl cavity when a pot
 * profile is given. When a target height h is given, it also fills the volume up to min(h, Ht). It
 * then tries to subtract what the pot occupies within that height, from the pot's feet and body,
 * or else from a reference pot's footprint. Every volume keeps an analytic value and a mesh value
 * side by side. When no subtraction can be made, Outside stays null and Notes holds the reason.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// 容量体素（如何计水）。
/// 区分：口内体素（Rim，托盘内面积×托盘高 Ht）/ 碗腔体素（Cavity）/
/// 口内·所填高度体素（ToH，托盘内面积×有效高度）。
/// 有效高度取 <c>min(h, Ht)</c>；净容量 Outside ＝ ToH − 盆体（地脚/环足、盆身）在该高度内的占据。
/// 无盆体时可用参考盆的占据面积计算。
/// </summary>
public sealed class PlanterCapacity
{
	/// <summary>
	/// Both members are areas: Compute multiplies the first into Analytic volumes and the second
	/// into Mesh volumes.
	/// </summary>
	public required (double L, double W) TrayArea { get; init; }

	public required PlanterVolume Rim { get; init; }

	public PlanterVolume? Cavity { get; init; }

	public bool WaterBad { get; init; }

	/// <summary>
	/// The requested fill height. When it is null, Tag is null and Text reports an unknown
	/// capacity.
	/// </summary>
	public double? H { get; init; }

	/// <summary>
	/// min(H, Ht); this stays 0 when H is null.
	/// </summary>
	public double Effective { get; init; }

	public double Ht { get; init; }

	/// <summary>
	/// True when H exceeds Ht by more than 1e-7.
	/// </summary>
	public bool Over { get; init; }

	/// <summary>
	/// True when H is within 1e-7 of Ht and not over it.
	/// </summary>
	public bool AtRim { get; init; }

	public PlanterVolume? ToH { get; init; }

	/// <summary>
	/// ToH minus the occupancy; this is null when no occupancy could be subtracted.
	/// </summary>
	public PlanterVolume? Outside { get; init; }

	public IReadOnlyList<string> Notes { get; init; } = [];

	/// <summary>
	/// The fill span (0, Effective), the pot mouth height, and the foot and body spans, all in tray
	/// heights; only the pot path sets this.
	/// </summary>
	public ((double Start, double End) Range, double MouthY, (double, double)? FootRange,
		(double, double)? BodyRange)? Range { get; init; }

	/// <summary>
	/// The total occupied volume in analytic and mesh form, with one text entry per occupying part.
	/// </summary>
	public (double Analytic, double Mesh, IReadOnlyList<string> Parts)? Occupancy { get; init; }

	/// <summary>
	/// 容量标签：由输入高度、有效高度与 Over/AtRim 生成。<see cref="Text"/> 用此，不自算。
	/// </summary>
	public PlanterCapacityTag? Tag => H is double Ht0
		? new PlanterCapacityTag(Ht0, Effective, Ht, Over, AtRim,
			Over ? PlanterParameterResolver.Phrase("cap.tag.over", PlanterParameterResolver.R(Effective, 3))
			: PlanterParameterResolver.Phrase(AtRim ? "cap.tag.rim" : "cap.tag.h", PlanterParameterResolver.R(Ht0, 3)),
			Over ? PlanterParameterResolver.Phrase("cap.overTxt", PlanterParameterResolver.R(Ht0, 3), PlanterParameterResolver.R(Ht, 3), PlanterParameterResolver.R(Ht0 - Ht, 3)) : "")
		: null;

	/// <summary>容量文案；brief 为短文案。</summary>
	public string Text(bool brief)
	{
		if (H == null && WaterBad || H == null)   // 无值(null)且降级(true)，或根本没值 → 不确切
			return brief ? PlanterParameterResolver.Phrase("cap.short.unk") : PlanterParameterResolver.Phrase("cap.text.unk", string.Join("；", Notes));
		// From here on H has a value, so Tag is not null.
		var k = Tag!;   // H.HasValue → Tag 非 null
		if (k.Over)
			return brief ? (Outside is { } so ? PlanterParameterResolver.Phrase("cap.short.over", PlanterParameterResolver.R(k.Effective, 3), PlanterParameterResolver.R(so.AnalyticMl, 2)) : PlanterParameterResolver.Phrase("cap.short.overUnk")) :
				PlanterParameterResolver.Phrase("cap.text.over", PlanterParameterResolver.R(k.Target, 3), PlanterParameterResolver.R(k.Effective, 3), Outside is { } o ? PlanterParameterResolver.Phrase("cap.text.overVal", PlanterParameterResolver.R(o.AnalyticMl, 5), PlanterParameterResolver.R(o.MeshMl, 5)) : PlanterParameterResolver.Phrase("cap.text.overUnk", string.Join("；", Notes)));
		// The fill height is within the rim, but a known Outside is still needed to report a
		// number.
		if (Outside is { } oc)
			return brief ? PlanterParameterResolver.Phrase("cap.short.ok", PlanterParameterResolver.R(k.Target, 3), k.AtRim ? PlanterParameterResolver.Phrase("cap.short.rim") : "", PlanterParameterResolver.R(oc.AnalyticMl, 2)) : PlanterParameterResolver.Phrase(
				"cap.text.ok", PlanterParameterResolver.R(k.Target, 3), k.AtRim ? PlanterParameterResolver.Phrase("cap.text.rim") : "", PlanterParameterResolver.R(oc.AnalyticMl, 5), PlanterParameterResolver.R(oc.MeshMl, 5));
		return brief ? PlanterParameterResolver.Phrase("cap.short.unk") : PlanterParameterResolver.Phrase("cap.text.unk", string.Join("；", Notes));
	}

	/// <summary>
	/// 计算容量：口内 = 托盘内面积×Ht；碗腔（圆锥台或矩圆角）；所填 = 托盘内面积×有效高度。
	/// 有盆体且座面、配合合格时，扣除地脚（环足或带倒角方脚）与盆身在所填高度内的占据；
	/// 无盆体时按参考盆的占据面积扣除。
	/// </summary>
	public static PlanterCapacity Compute(PlanterPotProfile? m, PlanterTrayProfile t, double? h, bool waterBad, bool seatOk,
		bool fitBad, double dz, PlanterReferenceForCapacity? reference)
	{
		ArgumentNullException.ThrowIfNull(t);
		var area = t.InnerArea;
		// The rim volume is the inner area times the full tray height Ht.
		PlanterVolume rim = new(area.Item1 * t.Ht, area.Item2 * t.Ht);
		PlanterVolume? cavity = null;
		if (m != null)
		{
			if (m.Round)
			{
				// This is a frustum: π·depth/3·(r0² + r0·r1 + r1²). With r0 = r1 = 1 and depth 3,
				// that is 3π. The mesh value uses the area of a unit 96-gon in place of π.
				double r0 = m.Chain.InnerRadiusAt(m.Bottom), r1 = m.Chain.InnerRadiusAt(m.Top);
				double sum = r0 * r0 + r0 * r1 + r1 * r1;
				cavity = new PlanterVolume(Math.PI * m.Depth / 3.0 * sum, PlanterPlanar.RegularPolygonArea(96, 1.0) * m.Depth / 3.0 * sum);
			}
			else
			{
				// The analytic value uses a rounded rectangle, and the mesh value uses the polygon
				// area of InnerAt(0.0), each times the depth.
				cavity = new PlanterVolume(PlanterPlanar.RoundRectArea(m.L / 2.0, m.W / 2.0, m.R) * m.Depth,
					Math.Abs(PlanterPlanar.Area(m.InnerAt(0.0))) * m.Depth);
			}
		}
		List<string> notes = [];
		// With no height, the result leaves ToH, Outside and Range unset.
		if (h is not double target)
		{
			if (waterBad)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.waterBad"));
			return new PlanterCapacity { TrayArea = area, Rim = rim, Cavity = cavity, WaterBad = waterBad, Ht = t.Ht, Notes = notes };
		}
		// For example, target 12 and Ht 10 give effective 10, over true and atRim false.
		double effective = Math.Min(target, t.Ht);
		bool over = target > t.Ht + 1e-7;
		bool atRim = !over && Math.Abs(target - t.Ht) <= 1e-7;
		PlanterVolume toH = new(area.Item1 * effective, area.Item2 * effective);
		PlanterVolume? outside = null;
		(double Analytic, double Mesh, IReadOnlyList<string> Parts)? occupancy = null;
		((double Start, double End) Range, double MouthY, (double, double)? FootRange, (double, double)? BodyRange)? range = null;
		if (m != null)
		{
			if (!seatOk)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.seatBad"));
			else if (fitBad)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.fitBad"));
			else
			{
				double e = m.E;
				// lo and hi are the tray heights 0 and effective, expressed in the pot's own y.
				// YOf maps a pot y back to a tray height. Feet span the pot's y from -e to 0, and
				// the body spans 0 to Top.
				double YOf(double y) => y + e + dz;
				double lo = -e - dz, hi = effective - e - dz;
				double occA = 0.0, occM = 0.0;
				List<string> parts = [];
				(double, double)? footRange = null, bodyRange = null;
				if (m.FootOn)
				{
					// The foot span is clipped to the part of the fill range it shares.
					double f0 = Math.Max(-e, lo), f1 = Math.Min(0.0, hi);
					if (f1 > f0)
					{
						footRange = (YOf(f0), YOf(f1));
						if (m.Ring is { } ring)
						{
							// The ring's area is an annulus, and the mesh value subtracts two
							// 96-gons.
							double ringA = Math.PI * (ring.Outer * ring.Outer - ring.Inner * ring.Inner);
							double ringM = PlanterPlanar.RegularPolygonArea(96, ring.Outer) - PlanterPlanar.RegularPolygonArea(96, ring.Inner);
							occA += ringA * (f1 - f0);
							occM += ringM * (f1 - f0);
							parts.Add(PlanterParameterResolver.Phrase("occ.ring", PlanterParameterResolver.R(ringA, 3), PlanterParameterResolver.R(f1 - f0, 3)));
						}
						else
						{
							double c = m.Fc;
							// a and b are the foot's sides without both chamfers. I(y) integrates
							// the cross-section (a+2y)(b+2y) from 0 up to min(y, c), so the
							// section grows to Fa×Fb at height c.
							double a = m.Fa - 2.0 * c, b = m.Fb - 2.0 * c;
							// 带倒角方脚自底向上 y 高度内的体积
							double I(double y)
							{
								y = Math.Max(0.0, Math.Min(y, c));
								return a * b * y + (a + b) * y * y + 4.0 * y * y * y / 3.0;
							}
							int count = m.Feet.Count;
							// Shifts the span so that 0 is the bottom of a foot.
							double y0 = f0 + e, y1 = f1 + e;
							// The chamfered part comes from I, and the part above c has the full
							// Fa·Fb section. With c = 0, this is just Fa·Fb·(y1 − y0).
							double perFoot = I(y1) - I(y0) + m.Fa * m.Fb * (Math.Max(y1, c) - Math.Max(y0, c));
							occA += perFoot * count;
							occM += perFoot * count;
							parts.Add(PlanterParameterResolver.Phrase("occ.feet", count, PlanterParameterResolver.R(perFoot * count, 3),
								PlanterParameterResolver.R(m.Fa * m.Fb * count, 3), c > 0.0 ? PlanterParameterResolver.Phrase("occ.chamfer") : "",
								PlanterParameterResolver.R(YOf(f0), 3), PlanterParameterResolver.R(YOf(f1), 3)));
						}
					}
				}
				// The body occupies the pot's y from 0 to Top, clipped to the fill range.
				double b0 = Math.Max(0.0, lo), b1 = Math.Min(m.Top, hi);
				if (b1 > b0)
				{
					bodyRange = (YOf(b0), YOf(b1));
					double bodyA, bodyM;
					if (m.Round)
					{
						double slope = m.K;
						double r0 = m.OuterRadiusAt(b0), r1 = m.OuterRadiusAt(b1);
						// This integrates πr² when the radius changes by K per unit y. When the
						// slope is near zero, it falls back to a cylinder of radius r0.
						bodyA = slope > 1e-12 ? Math.PI * (Math.Pow(r1, 3.0) - Math.Pow(r0, 3.0)) / (3.0 * slope) : Math.PI * r0 * r0 * (b1 - b0);
						// The mesh value swaps π for the area of a unit 96-gon.
						bodyM = bodyA / Math.PI * PlanterPlanar.RegularPolygonArea(96, 1.0);
					}
					else
					{
						bodyA = PlanterPlanar.RoundRectArea(m.Lo / 2.0, m.Wo / 2.0, m.Ro) * (b1 - b0);
						bodyM = Math.Abs(PlanterPlanar.Area(m.OuterAt(0.0))) * (b1 - b0);
					}
					occA += bodyA;
					occM += bodyM;
					parts.Add(PlanterParameterResolver.Phrase("occ.body", PlanterParameterResolver.R(bodyA, 3), PlanterParameterResolver.R(YOf(b0), 3), PlanterParameterResolver.R(YOf(b1), 3)));
				}
				// The fill rises above the pot's top, and nothing above the mouth is counted as
				// occupied.
				if (hi > m.Top + 1e-7)
				{
					parts.Add(PlanterParameterResolver.Phrase("occ.above", PlanterParameterResolver.R(YOf(m.Top), 3), PlanterParameterResolver.R(effective, 3)));
					notes.Add(PlanterParameterResolver.Phrase("cap.note.mouth", PlanterParameterResolver.R(YOf(m.Top), 3)));
				}
				occupancy = (occA, occM, parts);
				outside = new PlanterVolume(toH.Analytic - occA, toH.Mesh - occM);
				range = ((0.0, effective), YOf(m.Top), footRange, bodyRange);
			}
		}
		else if (reference is { Used: true })
		{
			// Each failed check adds one note and leaves outside null. A subtraction needs a known
			// fit, a reference height hz of at least effective, and an area.
			if (reference.Fits is not bool fits)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.refUnk", reference.Unknown ?? ""));
			else if (!fits)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.refFit"));
			else if (reference.Hz is not double hz)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.refHz",
					PlanterParameterResolver.Phrase(reference.HzBad ? "cap.note.hzBad" : "cap.note.hzNone")));
			else if (hz < effective - 1e-7)
				notes.Add(PlanterParameterResolver.Phrase("cap.note.refLow", PlanterParameterResolver.R(hz, 2), PlanterParameterResolver.R(effective, 2)));
			else if (reference.Area is { } refArea)
			{
				IReadOnlyList<string> refParts = [PlanterParameterResolver.Phrase("occ.ref", PlanterParameterResolver.R(refArea.Item1, 3), PlanterParameterResolver.R(effective, 3))];
				// The reference footprint is taken as a prism of the fill height.
				occupancy = (refArea.Item1 * effective, refArea.Item2 * effective, refParts);
				outside = new PlanterVolume(toH.Analytic - refArea.Item1 * effective, toH.Mesh - refArea.Item2 * effective);
			}
		}
		else
			notes.Add(PlanterParameterResolver.Phrase("cap.note.refOff"));
		return new PlanterCapacity
		{
			TrayArea = area,
			Rim = rim,
			Cavity = cavity,
			H = target,
			Effective = effective,
			Ht = t.Ht,
			Over = over,
			AtRim = atRim,
			ToH = toH,
			Outside = outside,
			Occupancy = occupancy,
			Range = range,
			Notes = notes
		};
	}
}
