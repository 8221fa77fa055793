/*
 * Finds where two planter solids touch. Each pair of vertical walls that face opposite ways on the
 * same line yields a "wall" part, whose area is the length overlap times the height overlap. Each
 * pair of opposite-facing caps at the same Z yields a "cap" part, whose area is the intersection
 * of their regions. SeatArea and SideArea then sum a list from Between by whether the normal is
 * vertical or horizontal.
 */
using Clipper2Lib;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>接触片：法线、面积与类别。</summary>
public sealed record PlanterContactPart(CadVector3 Normal,
	double Area,	// 单位 cm² 两实体重叠量
	string Kind);	// "wall"|"cap"

/// <summary>
/// 两实体接触面积：同线反向竖墙的重叠面积，以及同高反向端面的相交面积。
/// </summary>
public static class PlanterContact
{
	private const double Eps = 1e-7;

	public static IReadOnlyList<PlanterContactPart> Between(PlanterSolid a, PlanterSolid b)
	{
		ArgumentNullException.ThrowIfNull(a);
		ArgumentNullException.ThrowIfNull(b);
		List<PlanterContactPart> parts = [];
		foreach (var wa in a.Walls.Where(w => w.Vertical))
		{
			double ax = PlanterPlanar.U(wa.A0.X), ay = PlanterPlanar.U(wa.A0.Y);
			double bx = PlanterPlanar.U(wa.B0.X), by = PlanterPlanar.U(wa.B0.Y);
			double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
			if (len <= 0) continue;
			// Rotating the wall direction (dx, dy) to (dy, -dx) gives the unit normal in the XY
			// plane.
			double ux = dy / len, uy = -dx / len;          // wall 法线
			foreach (var wb in b.Walls.Where(w => w.Vertical))
			{
				double cx = PlanterPlanar.U(wb.A0.X), cy = PlanterPlanar.U(wb.A0.Y);
				double ex = PlanterPlanar.U(wb.B0.X), ey = PlanterPlanar.U(wb.B0.Y);
				double ex2 = ex - cx, ey2 = ey - cy, len2 = Math.Sqrt(ex2 * ex2 + ey2 * ey2);
				if (len2 <= 0) continue;
				double vx = ey2 / len2, vy = -ex2 / len2;
				// A dot product near -1 keeps only walls whose normals point opposite ways.
				if (ux * vx + uy * vy > -0.999999999) continue;           // 仅反向=对墙
				// Both endpoints of wb must lie within Eps of wa's line, measured along wa's
				// normal.
				if (Math.Abs((cx - ax) * ux + (cy - ay) * uy) > Eps) continue;   // 与 wall 同线
				if (Math.Abs((ex - ax) * ux + (ey - ay) * uy) > Eps) continue;
				// amin and amax are the distances of wb's endpoints along wa, measured from A0.
				double amin = ((cx - ax) * dx + (cy - ay) * dy) / len, amax = ((ex - ax) * dx + (ey - ay) * dy) / len;
				// The overlap is clipped to wa's own span [0, len]. For example, with len 10 and
				// wb at 12 and 4, the overlap is min(10,12) − max(0,4) = 6.
				double overlap = Math.Min(len, Math.Max(amin, amax)) - Math.Max(0, Math.Min(amin, amax));
				double overlapZ = Math.Min(wa.Z1, wb.Z1) - Math.Max(wa.Z0, wb.Z0);
				if (overlap > 1e-12 && overlapZ > 1e-12)
					parts.Add(new PlanterContactPart(new(ux, uy, 0), overlap * overlapZ, "wall"));
			}
		}
		foreach (var ca in a.Caps)
			foreach (var cb in b.Caps)
			{
				// Caps that face the same way, or that sit at different heights, cannot touch.
				if (ca.Up == cb.Up || Math.Abs(ca.Z - cb.Z) > Eps) continue;
				double area = Math.Abs(Clipper.Area(Clipper.Intersect(ca.Region, cb.Region, FillRule.NonZero))) / 1152921504606846976.0;
				if (area > 1e-12) parts.Add(new PlanterContactPart(new(0, 0, ca.Up ? 1 : -1), area, "cap"));
			}
		return parts;
	}

	/// <summary>座面（水平）接触面积。</summary>
	public static double SeatArea(IReadOnlyList<PlanterContactPart> parts) =>
		parts.Where(p => Math.Abs(Math.Abs(p.Normal.Z) - 1) < 1e-9).Sum(p => p.Area);

	/// <summary>侧壁接触面积。</summary>
	public static double SideArea(IReadOnlyList<PlanterContactPart> parts) =>
		parts.Where(p => Math.Abs(p.Normal.Z) < 1e-9).Sum(p => p.Area);
}
