using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.LiddedBox;

/// <summary>Helical thread generation from LiddedBoxThreadLayout: the external thread and the matching
/// internal thread are swept as closed bands, with both ends capped.</summary>
public static class LiddedBoxThread
{
	public static CadMeshData External(LiddedBoxThreadLayout t, int? segments = null, double zShift = 0.0, double? phiEnd = null)
	{
		var lastTurn = phiEnd ?? t.ExternalTurnsAngle;
		return Band(t, external: true, phi0: 0.0, phi1: lastTurn, taper0: true, taper1: true,
			segments: segments ?? t.Gap.Segments, zRef: t.Ze0 + zShift);
	}

	public static CadMeshData Internal(LiddedBoxThreadLayout t, int? segments = null, double zShift = 0.0,
		double? phi0 = null, double? phi1 = null, bool taperEnd = false)
	{
		var firstTurn = phi0 ?? t.InternalPhi0;
		var lastTurn  = phi1 ?? t.InternalPhi1;
		return Band(t, external: false, phi0: firstTurn, phi1: lastTurn, taper0: true, taper1: taperEnd,
			segments: segments ?? t.Gap.Segments, zRef: t.Ze0 + zShift);
	}

	/// <summary>Six-point cross-section (radius, z) at one helix position, with the thread depth scaled
	/// by the taper amplitude.</summary>
	private static (double R, double Z)[] Section(LiddedBoxThreadLayout t, bool external, double zc, double amplitude)
	{
		var hd = t.Hd;
		var outward = hd * amplitude;

		if (external)
		{
			var root = t.Dr / 2;
			// As the taper amplitude falls, the flank narrows by the same amount the tooth loses
			// in depth.
			var crest = t.Flat / 2 + (hd - outward);
			return new (double, double)[]
			{
				(root - 0.30, zc - t.Be),
				(root, zc - t.Be),
				(root + outward, zc - crest),
				(root + outward, zc + crest),
				(root, zc + t.Be),
				(root - 0.30, zc + t.Be),
			};
		}
		else
		{
			var root = t.Dma / 2;
			// The internal crest is widened by the clearance terms Cr and Cf so the mating threads
			// fit together.
			var crest = t.Flat / 2 + t.Cr - t.Cf + (hd - outward);
			return new (double, double)[]
			{
				(root + 0.30, zc - t.Bi),
				(root, zc - t.Bi),
				(root - outward, zc - crest),
				(root - outward, zc + crest),
				(root, zc + t.Bi),
				(root + 0.30, zc + t.Bi),
			};
		}
	}

	/// <summary>Sweeps the cross-section along the helix from phi0 to phi1 and closes both ends of the
	/// band with triangle-fan caps.</summary>
	public static CadMeshData Band(LiddedBoxThreadLayout t, bool external, double phi0, double phi1,
		bool taper0, bool taper1, int segments, double zRef)
	{
		// Segment count scales with the swept angle, e.g. 1.5 turns at 64 segments per turn gives
		// 96 steps; the small epsilon keeps an exact multiple from rounding up, and at least 8
		// steps are always used.
		var n = Math.Max(8, (int)Math.Ceiling(Math.Abs(phi1 - phi0) / (Math.PI * 2) * segments - 1e-9));
		var vertices = new CadMeshVertex[(n + 1) * 6];
		for (var i = 0; i <= n; i++)
		{
			var phi = phi0 + (phi1 - phi0) * i / n;
			// The internal band sits half a pitch above the external one at the same angle, so the
			// two threads interleave.
			var zc = zRef + t.P * phi / (Math.PI * 2) + (external ? 0 : t.P / 2); // negative φ continues below start
			var a = LiddedBoxThreadProfile.Amplitude(phi, phi0, phi1, taper0, taper1);
			var cos = Math.Cos(phi);
			var sin = Math.Sin(phi);
			var section = Section(t, external, zc, a);
			for (var k = 0; k < 6; k++)
				vertices[i * 6 + k] = new CadMeshVertex(new CadVector3(section[k].R * cos, section[k].R * sin, section[k].Z),
					new CadVector3(cos, sin, 0), default);
		}

		var indices = new List<int>(n * 6 * 6 + 24);
		for (var i = 0; i < n; i++)
			for (var k = 0; k < 6; k++)
			{
				var k2 = (k + 1) % 6;
				// Each side of the section joins to the same side at the next step, wrapping from
				// point 5 back to 0, so the band is closed around its profile.
				var a0 = i * 6 + k; var a1 = i * 6 + k2; var b0 = (i + 1) * 6 + k2; var b1 = (i + 1) * 6 + k;
				indices.AddRange([a0, a1, b0, a0, b0, b1]);
			}

		var last = n * 6;
		// Both caps are fans from point 0 of the first and last sections, wound in opposite
		// directions so each faces away from the band.
		for (var k = 1; k + 1 < 6; k++)
		{
			indices.AddRange([0, k + 1, k]);            // start cap
			indices.AddRange([last, last + k, last + k + 1]); // end cap
		}

		return Oriented(new CadMeshData(vertices, indices.ToArray()));
	}

	// Sums the signed volume of all triangles; when it is negative the mesh faces inward, so the winding
	// of every triangle is reversed. Positions and normals are untouched.
	internal static CadMeshData Oriented(CadMeshData mesh)
	{
		double signedVolume = 0.0;
		var indices = mesh.TriangleIndices;
		var verts = mesh.Vertices;
		for (var tri = 0; tri + 2 < indices.Length; tri += 3)
		{
			var a = verts[indices[tri]].Position;
			var b = verts[indices[tri + 1]].Position;
			var c = verts[indices[tri + 2]].Position;
			// This triple product equals six times the signed volume of the tetrahedron the
			// triangle forms with the origin; only the sign of the total is used.
			signedVolume += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
		}

		if (signedVolume >= 0)
			return mesh; // already outward-facing (positive signed volume) — leave the generated winding unchanged

		var reversed = (int[])indices.Clone();
		for (var tri = 0; tri + 2 < reversed.Length; tri += 3)
			(reversed[tri + 1], reversed[tri + 2]) = (reversed[tri + 2], reversed[tri + 1]);
		return new CadMeshData(verts, reversed);
	}
}
