/*
 * Models a single-start thread pair with a fixed pitch of 2 and tooth depth of 0.6. Layout derives
 * the profile sizes and helix end heights from a radial and a flank clearance, then grades them
 * with Check, which compares the trapezoidal profiles from ExternalRadius and InternalRadius over
 * one pitch. Band sweeps a six-point Section along a helix around the axis, tapering it through
 * Amplitude. It caps both ends and passes the mesh through Oriented so its winding encloses
 * positive volume. External, Internal and MemberBand choose each side's helix range and placement.
 */
namespace TorviNia.Geometry.Templates.HandStamp;

using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

/// <summary>
/// Result of Check: smallest sampled gap, the axial offset where it was found, segment count, sag,
/// margin left after sag, and a status string.
/// </summary>
public sealed record HandStampThreadGap(
	double Minimum,
	double At,
	int Segments,
	double Sag,
	double Margin,
	string Status
)
{
	/// <summary>
	/// True for both "pass" and "unverified"; Ok below accepts only "pass".
	/// </summary>
	public bool GeometryOk => Status is not "fail";

	public bool Ok => Status == "pass";
}

public sealed record HandStampThreadLayout
{
	public double P { get; init; }

	public double Hd { get; init; }

	public double Cr { get; init; }

	public double Cf { get; init; }

	public double Flat { get; init; }

	public double Be { get; init; }

	public double Bi { get; init; }

	public double RootRadius { get; init; }

	public double CrestRadius { get; init; }

	public double HoleRadius { get; init; }

	public double InnerCrestRadius { get; init; }

	public double Ze0 { get; init; }

	public double Ze1 { get; init; }

	public double Zi0 { get; init; }

	public double Zi1 { get; init; }

	public double Engagement { get; init; }

	public double Turns => Engagement / P;

	/// <summary>
	/// Angle the helix turns while its centre climbs from Ze0 to Ze1, since Band raises the centre
	/// by P per 2π.
	/// </summary>
	public double ExternalPhi1 =>
		2.0 * Math.PI * (Ze1 - Ze0) / P;

	/// <summary>
	/// Band sets internal centres half a pitch higher, so that half pitch is subtracted here to
	/// make the internal band start at Zi0 and end at Zi1.
	/// </summary>
	public double InternalPhi0 =>
		2.0 * Math.PI * (Zi0 - Ze0 - 0.5 * P) / P;

	public double InternalPhi1 =>
		2.0 * Math.PI * (Zi1 - Ze0 - 0.5 * P) / P;

	public int ExternalSegments { get; init; } = 72;

	public required HandStampThreadGap Gap { get; init; }
}

public static class HandStampThread
{
	public static HandStampThreadLayout Layout(
		double radialClearance,
		double? flankClearance = null,
		int? segments = null
	)
	{
		var p = 2.0;
		var hd = 0.6;
		var cr = radialClearance;
		var cf = flankClearance ?? 0.2;
		// With p = 2 and hd = 0.6, flat = 0.4 and be = 0.8. A radial clearance of 0.3 with the
		// default flank 0.2 gives bi = 0.9, root 4.4, crest 5.0, hole 5.3 and inner crest 4.7.
		var flat = (p - 2 * hd) / 2;
		var be = flat / 2 + hd;
		var bi = be + cr - cf;
		var externalRoot = 5 - hd;
		var holeOpening = 5 + cr;
		// Ze0 puts the first external section's upper edge at -0.1 and Ze1 puts the last one's at
		// 4.95. Zi0 and Zi1 place the internal band's lower edge at 0.55 and upper edge at 5.2, as
		// long as its half-height equals bi.
		var layout = new HandStampThreadLayout
		{
			P = p,
			Hd = hd,
			Cr = cr,
			Cf = cf,
			Flat = flat,
			Be = be,
			Bi = bi,
			RootRadius = externalRoot,
			CrestRadius = externalRoot + hd,
			HoleRadius = holeOpening,
			InnerCrestRadius = holeOpening - hd,
			Ze0 = -be - 0.1,
			Ze1 = 5 - be - 0.05,
			Zi0 = 0.5 + bi + 0.05,
			Zi1 = 5.2 - bi,
			Engagement = HandStampTemplateDefinition.Thread.Engagement,
			ExternalSegments = HandStampTemplateDefinition.Thread.Segments(
				externalRoot + hd,
				cf,
				cf
			),
			Gap = new HandStampThreadGap(0, 0, 72, 0, 0, "pass"),
		};
		// The placeholder gap only lets the record be built so Check can read it; the graded
		// result replaces it in a with-copy.
		return layout with { Gap = Check(layout, segments) };
	}

	public static HandStampThreadLayout Of(HandStampBodySpec body)
	{
		ArgumentNullException.ThrowIfNull(body);
		return Layout(body.ThreadClearance);
	}

	/// <summary>
	/// External thread radius at axial offset u, with the crest depth scaled by a.
	/// </summary>
	public static double ExternalRadius(
		HandStampThreadLayout t,
		double u,
		double a = 1
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		var pitch = t.P;
		// Wraps u into (-P/2, P/2] with the crest centre at 0; the double modulo makes negative u
		// positive first.
		u = ((u % pitch) + pitch) % pitch;
		if (u > pitch / 2)
		{
			u -= pitch;
		}

		var baseR = t.RootRadius;
		var depth = t.Hd * a;
		var distance = Math.Abs(u);
		// Lower amplitude widens the flat top by the lost depth, so the flank still meets it: Be -
		// topHalf = depth. With the default layout and a = 1, u = 0.5 lies on the flank and
		// returns 4.4 + 0.3 = 4.7.
		var topHalf = t.Flat / 2 + (t.Hd - depth);
		if (distance <= topHalf)
		{
			return baseR + depth;
		}

		if (distance >= t.Be)
		{
			return baseR;
		}

		return baseR + (t.Be - distance);
	}

	public static double InternalRadius(
		HandStampThreadLayout t,
		double u,
		double a = 1
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		var pitch = t.P;
		// The half-pitch shift centres internal crests between external crests.
		var shifted = u - pitch / 2;
		shifted = ((shifted % pitch) + pitch) % pitch;
		if (shifted > pitch / 2)
		{
			shifted -= pitch;
		}

		var baseR = t.HoleRadius;
		var depth = t.Hd * a;
		var distance = Math.Abs(shifted);
		// The flank again meets the crest, since Bi - crestHalf = depth. At u = 0.5 in the default
		// layout, distance 0.5 gives 5.3 - 0.4 = 4.9, a gap of 0.2 to the external 4.7, equal to
		// the flank clearance.
		var crestHalf = t.Flat / 2 + t.Cr - t.Cf + (t.Hd - depth);
		if (distance <= crestHalf)
		{
			return baseR - depth;
		}

		if (distance >= t.Bi)
		{
			return baseR;
		}

		return baseR - (t.Bi - distance);
	}

	/// <summary>
	/// Samples one pitch at several amplitude combinations and grades the smallest
	/// radial gap between the internal and external profiles.
	/// </summary>
	public static HandStampThreadGap Check(
		HandStampThreadLayout t,
		int? segments = null
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		var minimum = double.PositiveInfinity;
		// Holds an axial offset, not an angle.
		double? arg = 0;
		double[] factors = [1.0, 0.5, 0.05];
		// 601 samples include both ends of the pitch. In the default layout at full amplitude the
		// crest gap is 0.3 and the flank gap 0.2, so 0.2 is the minimum.
		for (var k = 0; k <= 600; k++)
		{
			var phi = k / 600.0 * t.P;
			foreach (var a0 in factors)
			{
				foreach (var ai in factors)
				{
					var gap = InternalRadius(t, phi, ai) - ExternalRadius(t, phi, a0);
					if (gap < minimum)
					{
						minimum = gap;
						arg = phi;
					}
				}
			}
		}

		var n =
			segments
			?? HandStampTemplateDefinition.Thread.Segments(t.HoleRadius, t.Cr, t.Cf);
		var sag = HandStampTemplateDefinition.Thread.Sag(t.HoleRadius, n);
		// "fail" means the profiles touch or overlap; "pass" needs roughly 0.05 left after the sag
		// for n segments; anything between is "unverified".
		var margin = minimum - sag;
		var status =
			minimum <= 1e-9 ? "fail"
			: margin >= 0.049999999999000004 ? "pass"
			: "unverified";
		return new HandStampThreadGap(minimum, arg ?? 0, n, sag, margin, status);
	}

	/// <summary>
	/// Taper multiplier over half a turn next to a tapered end, clamped to 0.05 to 1.
	/// </summary>
	public static double Amplitude(
		double phi,
		double phi0,
		double phi1,
		bool taper0,
		bool taper1
	)
	{
		var factor = 1.0;
		var half = Math.PI;
		if (taper0)
		{
			// Ramps from 0 at phi0 to 1 half a turn later, e.g. phi - phi0 = π/2 gives 0.5. The
			// 0.05 floor keeps end crests from reaching zero depth.
			factor = Math.Min(factor, (phi - phi0) / half);
		}

		if (taper1)
		{
			factor = Math.Min(factor, (phi1 - phi) / half);
		}

		return Math.Max(0.05, Math.Min(1, factor));
	}

	public static CadMeshData External(
		HandStampThreadLayout t,
		int? segments = null
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		// Starts at phi 0 and tapers only at its upper end.
		return Band(
			t,
			true,
			0,
			t.ExternalPhi1,
			false,
			true,
			segments ?? t.ExternalSegments,
			0,
			0,
			0
		);
	}

	public static CadMeshData Internal(
		HandStampThreadLayout t,
		int? segments = null,
		double cx = 0,
		double cy = 0,
		double z0 = 0
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		// Untapered; the segment count defaults to the one Check used for its sag.
		return Band(
			t,
			false,
			t.InternalPhi0,
			t.InternalPhi1,
			false,
			false,
			segments ?? t.Gap.Segments,
			cx,
			cy,
			z0
		);
	}

	public static CadMeshData? MemberBand(HandStampEvaluation result, string role)
	{
		ArgumentNullException.ThrowIfNull(result);
		// Returns null unless joined with a part for the role. "handle" gets the external band at
		// the origin; any other role gets the internal band at the mirrored centre and first hole
		// height.
		if (!result.Joined || result.Part(role) is null)
		{
			return null;
		}

		var body = result.Spec.Body;
		var thread = result.Model?.Thread ?? Of(body);
		return role == "handle"
			? External(thread)
			: Internal(
				thread,
				null,
				body.MirroredCenter.X,
				body.MirroredCenter.Y,
				body.HoleZ.Item1
			);
	}

	/// <summary>
	/// Six-point profile section: two anchor points inside the wall, two flank bases
	/// and two crest points whose depth follows the amplitude.
	/// </summary>
	private static (double R, double Z)[] Section(
		HandStampThreadLayout t,
		bool external,
		double zc,
		double amplitude
	)
	{
		var depth = t.Hd;
		var amp = depth * amplitude;
		// Flank half-height is capped just below half a pitch so neighbouring turns' sections
		// don't meet, and the crest stays 0.001 inside it. Anchors sit 0.3 past the root or hole
		// radius, inside the wall.
		var capHeight = t.P / 2 - 0.05;
		if (external)
		{
			var root = t.RootRadius;
			var top = t.Flat / 2 + (depth - amp);
			var rTop = Math.Min(t.Be, capHeight);
			var rBase = root + (t.Be - rTop);
			top = Math.Min(top, rTop - 0.001);
			return
			[
				(root - 0.3, zc - rTop),
				(rBase, zc - rTop),
				(root + amp, zc - top),
				(root + amp, zc + top),
				(rBase, zc + rTop),
				(root - 0.3, zc + rTop),
			];
		}

		var hole = t.HoleRadius;
		var crest = t.Flat / 2 + t.Cr - t.Cf + (depth - amp);
		// When Bi exceeds the cap, e.g. clearance 0.5 with flank 0.2 gives Bi = 1.1 and hBot =
		// 0.95, the base moves 0.15 inward along the flank.
		var hBot = Math.Min(t.Bi, capHeight);
		var rInner = hole - (t.Bi - hBot);
		crest = Math.Min(crest, hBot - 0.001);
		return
		[
			(hole + 0.3, zc - hBot),
			(rInner, zc - hBot),
			(hole - amp, zc - crest),
			(hole - amp, zc + crest),
			(rInner, zc + hBot),
			(hole + 0.3, zc + hBot),
		];
	}

	public static CadMeshData Band(
		HandStampThreadLayout t,
		bool external,
		double phi0,
		double phi1,
		bool taper0,
		bool taper1,
		int segments,
		double cx,
		double cy,
		double z0
	)
	{
		ArgumentNullException.ThrowIfNull(t);
		// Steps follow turned angle times segments per turn, with at least 8; the 1e-9 stops
		// rounding error from adding a step when the product is whole.
		var steps = Math.Max(
			8,
			(int)Math.Ceiling(Math.Abs(phi1 - phi0) / (2 * Math.PI) * segments - 1e-9)
		);
		var vertices = new CadMeshVertex[(steps + 1) * 6];
		for (var k = 0; k <= steps; k++)
		{
			var phi = phi0 + (phi1 - phi0) * k / steps;
			var centerZ = z0 + t.Ze0 + (t.P * phi / (2 * Math.PI)) + (external ? 0 : t.P / 2);
			var amp = Amplitude(phi, phi0, phi1, taper0, taper1);
			var c = Math.Cos(phi);
			var s = Math.Sin(phi);
			var section = Section(t, external, centerZ, amp);
			for (var v = 0; v < 6; v++)
			{
				var (r, z) = section[v];
				// Every vertex takes the radial direction as normal, whatever its place in the
				// section.
				vertices[(k * 6) + v] = new CadMeshVertex(
					new CadVector3(cx + r * c, cy + r * s, z),
					new CadVector3(c, s, 0),
					default
				);
			}
		}

		var indices = new List<int>(steps * 6 * 6 + 24);
		for (var k = 0; k < steps; k++)
		{
			for (var v = 0; v < 6; v++)
			{
				// w wraps 5 to 0 so the section closes into a tube; each edge becomes two
				// triangles between ring k and ring k + 1.
				var w = (v + 1) % 6;
				var a = (k * 6) + v;
				var b = (k * 6) + w;
				var cc = ((k + 1) * 6) + w;
				var d = ((k + 1) * 6) + v;
				indices.AddRange([a, b, cc, a, cc, d]);
			}
		}

		// Start and end caps for this band's two end sections.
		var offset = steps * 6;
		// Each cap is a fan of four triangles from its ring's first vertex, 24 indices in all as
		// reserved; the end fan's reversed order makes it face the opposite way.
		for (var v = 1; v < (6 - 1); v++)
		{
			indices.AddRange([0, v + 1, v]);
			indices.AddRange([offset, offset + v, offset + v + 1]);
		}

		return Oriented(new CadMeshData(vertices, indices.ToArray()));
	}

	/// <summary>
	/// Flips the winding of every triangle when the total signed volume of the mesh
	/// is negative.
	/// </summary>
	private static CadMeshData Oriented(CadMeshData mesh)
	{
		double signedVolume = 0;
		var indices = mesh.TriangleIndices;
		var vertices = mesh.Vertices;
		// Sums the triple product a·(b×c), six times the signed volume for a closed mesh; only its
		// sign is used.
		for (var k = 0; k + 2 < indices.Length; k += 3)
		{
			var a = vertices[indices[k]].Position;
			var b = vertices[indices[k + 1]].Position;
			var c = vertices[indices[k + 2]].Position;
			signedVolume +=
				(a.X * ((b.Y * c.Z) - (b.Z * c.Y)))
				- (a.Y * ((b.X * c.Z) - (b.Z * c.X)))
				+ (a.Z * ((b.X * c.Y) - (b.Y * c.X)));
		}

		if (signedVolume >= 0)
		{
			return mesh;
		}

		// Swapping the second and third index reverses each triangle; vertices and normals are
		// reused unchanged.
		var flipped = (int[])indices.Clone();
		for (var k = 0; k + 2 < flipped.Length; k += 3)
		{
			(flipped[k + 1], flipped[k + 2]) = (flipped[k + 2], flipped[k + 1]);
		}

		return new CadMeshData(vertices, flipped);
	}
}
