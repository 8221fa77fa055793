/*
 * Builds a closed, triangulated solid of revolution from a bushing chain's profile, then inspects
 * the finished mesh and returns a result that carries it along with its checks and volumes. Build
 * turns each profile point into a ring of n vertices, joins neighbouring rings with two triangles
 * per segment, and flips the winding if the signed volume comes out negative. Emit then gives each
 * profile band its own vertices with a flat normal. Check runs Topology over the indexed mesh and
 * the STL structural validator, and the public Check overload makes export run the same test.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.Bushing;

public static class BushingSolid
{
    public static BushingSolidResult Build(BushingChain chain, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // An unsupported profile returns at once: empty mesh, NaN volumes and box, and the
        // "mesh.unsupported" fault, with the profile's own problem text.
        var profile = BushingProfile.Of(chain);
        if (!profile.Supported)
            return new BushingSolidResult("bushing", new CadMeshData([], []), false, 0, 0, double.NaN,
                new HandStampBox3(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN), string.Empty, profile.Problems)
            { Faults = ["mesh.unsupported"], Supported = false, Profile = profile };
        token.ThrowIfCancellationRequested();

        // The segment count depends on the largest radius, so every ring in the solid shares the
        // same n and the same angles.
        int n = BushingMechanics.RingSegments(profile.MaxRadius);
        // k = 1/cos(π/n) scales a radius so that the flats of the n-gon, not its corners, lie at
        // R. For n = 8, cos(22.5°) ≈ 0.9239, so k ≈ 1.0824.
        double k = 1.0 / Math.Cos(Math.PI / n);
        var pts = profile.Points;
        int m = pts.Count;
        var cos = new double[n]; var sin = new double[n];
        for (int s = 0; s < n; s++)
        {
            double a = 2.0 * Math.PI * s / n;
            cos[s] = Math.Cos(a); sin[s] = Math.Sin(a);
        }
        // Snap the ring onto axis-aligned rails
        for (int s = 0; s < n; s += n / 4)
        {
            // For n = 8, s takes 0, 2, 4, 6, giving sign 0..3: the cosine and sine become exactly
            // (1,0), (0,1), (-1,0), (0,-1) instead of carrying round-off.
            int sign = (s / (n / 4)) % 4;
            cos[s] = sign == 0 ? 1 : sign == 2 ? -1 : 0;
            sin[s] = sign == 1 ? 1 : sign == 3 ? -1 : 0;
        }
        // The outer R is the guaranteed print wall; the inner ring is the polygon inflated by k
        var ring = new CadVector3[m * n];
        for (int r = 0; r < m; r++)
        {
            // Only points marked Inner are inflated. Outer corners sit on R, so the outer polygon
            // stays inside the circle, while the inner hole's flats touch R.
            double rr = pts[r].Inner ? pts[r].R * k : pts[r].R;
            for (int s = 0; s < n; s++)
                ring[r * n + s] = new CadVector3(rr * cos[s], rr * sin[s], pts[r].Z);
        }
        // Every side quad is split along the diagonal ring(r, s), ring(r+1, s+1)
        var tris = new int[m * n * 6];
        int t = 0;
        for (int r = 0; r < m; r++)
        {
            // The profile is treated as closed: the last point joins back to the first, so there
            // are m bands, not m-1, and no caps are needed.
            int rn = (r + 1) % m;
            for (int s = 0; s < n; s++)
            {
                int sn = (s + 1) % n;
                // a0..a3 are the corners (r,s), (r+1,s), (r+1,s+1), (r,s+1) of one side quad. s +
                // 1 wraps to 0, which closes each ring.
                int a0 = r * n + s, a1 = rn * n + s, a2 = rn * n + sn, a3 = r * n + sn;
                tris[t++] = a0; tris[t++] = a2; tris[t++] = a1;
                tris[t++] = a0; tris[t++] = a3; tris[t++] = a2;
            }
        }
        // Make the faces point out, whatever order the profile was drawn in
        bool flip = SignedVolume(ring, tris) < 0;
        if (flip)
            for (int i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
        token.ThrowIfCancellationRequested();

        // Emit gets the flip flag as well, so its normals agree with the winding chosen here.
        CadMeshData mesh = Emit(pts, ring, tris, n, k, cos, sin, flip);
        BushingMeshCheck chk = Check(mesh, out BushingIndexedMesh indexed);
        var topo = chk.Topology;
        bool orientOK = chk.Valid;
        return new BushingSolidResult("bushing", mesh, orientOK, topo.Components, topo.Volume,
            BushingMechanics.VolumeAnalytic(chain), topo.Box,
            orientOK ? PlanterGeometry.LocalFingerprint(mesh) : string.Empty, chk.Problems)
        { Faults = chk.Faults, Segments = n, InnerScale = k,
          PolygonVolume = BushingMechanics.VolumePolygon(chain, n), Profile = profile, Check = chk, Indexed = indexed };
    }

    /// <summary>
    /// Checks a ready mesh. The export gate runs this same check, so the report and the file cannot
    /// disagree.
    /// </summary>
    public static BushingMeshCheck Check(CadMeshData mesh) => Check(mesh, out _);

    /// <summary>The mesh inspection on its own, over an indexed mesh.</summary>
    public static BushingMeshTopology Topology(BushingIndexedMesh m)
    {
        ArgumentNullException.ThrowIfNull(m);
        // Positions hold three coordinates per vertex, and Triangles holds three vertex indices
        // per triangle.
        IReadOnlyList<double> positions = m.Positions; IReadOnlyList<int> tris = m.Triangles;
        int verts = m.VertexCount, ntris = m.TriangleCount;
        bool finite = false;
        for (int i = 0; i < positions.Count; i++)
            if (!double.IsFinite(positions[i])) { finite = true; break; }

        // Each vertex pair used by a triangle counts once per triangle: a watertight pair is used
        // by exactly 2, from its two different sides
        var pairs = new Dictionary<long, int>(ntris * 3);
        for (int t = 0; t < ntris; t++)
            for (int e = 0; e < 3; e++)
            {
                int u = tris[t * 3 + e], w = tris[t * 3 + (e + 1) % 3];
                // The key is directed, u then w. The same ordered pair used twice means two
                // triangles run the edge in the same direction.
                long key = (long)u * verts + w;
                pairs[key] = pairs.GetValueOrDefault(key) + 1;
            }
        int open = 0, nonManifold = 0;
        foreach (var (key, count) in pairs)
        {
            long u = key / verts, w = key % verts;
            if (count > 1) nonManifold++;
            // An edge with no reverse partner borders only one side, so each such directed pair
            // counts as open.
            if (!pairs.ContainsKey(w * verts + u)) open++;
        }

        var seen = new HashSet<(int Lo, int Mid, int Hi)>();
        int duplicates = 0;
        for (int t = 0; t < ntris; t++)
        {
            int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
            int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c));
            // The triple is sorted: the middle value is the sum minus the smallest and largest. A
            // triangle repeated with any rotation or winding therefore counts as a duplicate.
            if (!seen.Add((lo, a + b + c - lo - hi, hi))) duplicates++;
        }

        double volume = 0;
        for (int t = 0; t < ntris; t++)
        {
            int ia = tris[t * 3] * 3, ib = tris[t * 3 + 1] * 3, ic = tris[t * 3 + 2] * 3;
            double ax = positions[ia], ay = positions[ia + 1], az = positions[ia + 2];
            double bx = positions[ib], by = positions[ib + 1], bz = positions[ib + 2];
            double cx = positions[ic], cy = positions[ic + 1], cz = positions[ic + 2];
            // Each triangle adds the signed volume of its tetrahedron with the origin. For a
            // closed outward surface the total is the enclosed volume.
            volume += (ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx)) / 6.0;
        }

        // Union-find over triangles: two triangles share a component through a common edge
        var parent = new int[ntris];
        for (int i = 0; i < ntris; i++) parent[i] = i;
        // Find uses path halving, pointing each visited node at its grandparent to keep the trees
        // shallow.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        var firstOf = new Dictionary<long, int>(ntris * 2);
        for (int t = 0; t < ntris; t++)
            for (int e = 0; e < 3; e++)
            {
                int u = tris[t * 3 + e], w = tris[t * 3 + (e + 1) % 3];
                // Here the key is undirected, smaller index first, so two triangles join whenever
                // they share an edge, whichever way it runs.
                long key = (long)Math.Min(u, w) * verts + Math.Max(u, w);
                if (firstOf.TryGetValue(key, out int other)) { int x = Find(other), y = Find(t); if (x != y) parent[x] = y; }
                else firstOf.Add(key, t);
            }
        // The component count is the number of distinct roots. An empty mesh gives 0 components
        // and a box of infinities.
        var roots = new HashSet<int>();
        for (int i = 0; i < ntris; i++) roots.Add(Find(i));

        double minX = double.PositiveInfinity, minY = minX, minZ = minX;
        double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
        for (int i = 0; i < verts; i++)
        {
            double x = positions[i * 3], y = positions[i * 3 + 1], z = positions[i * 3 + 2];
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        return new BushingMeshTopology(verts, ntris, finite, open, nonManifold, duplicates, volume,
            roots.Count, new HandStampBox3(minX, maxX, minY, maxY, minZ, maxZ));
    }

    static BushingMeshCheck Check(CadMeshData mesh, out BushingIndexedMesh indexed)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        indexed = BushingIndexedMesh.FromMesh(mesh);
        BushingMeshTopology topo = Topology(indexed);

        // The same structural gate the STL writer applies at export
        string problems = string.Empty;
        bool stlOk = true;
        // Only InvalidDataException is caught; its message becomes the problem text and stlOk is
        // set false. Any other exception goes on to the caller.
        try { StlMeshValidator.Validate(mesh); }
        catch (System.IO.InvalidDataException e) { stlOk = false; problems = e.Message; }

        return new BushingMeshCheck(topo, stlOk, problems);
    }

    static double SignedVolume(CadVector3[] p, int[] tris)
    {
        double v = 0;
        for (int t = 0; t < tris.Length; t += 3)
        {
            var a = p[tris[t]]; var b = p[tris[t + 1]]; var c = p[tris[t + 2]];
            v += (a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X)) / 6.0;
        }
        return v;
    }

    static CadMeshData Emit(IReadOnlyList<BushingProfilePoint> pts, CadVector3[] ring, int[] tris, int n, double k, double[] cos, double[] sin, bool flip)
    {
        int m = pts.Count;
        // Each band r gets 2n vertices of its own, row r followed by row r+1. Bands therefore
        // share no vertices, and each can carry a flat normal without smoothing at profile
        // corners.
        var verts = new CadMeshVertex[m * 2 * n];
        var mt = new int[tris.Length];
        for (int r = 0; r < m; r++)
        {
            int rn = (r + 1) % m;
            double rr = pts[r].Inner ? pts[r].R * k : pts[r].R;
            double rn2 = pts[rn].Inner ? pts[rn].R * k : pts[rn].R;
            double dr = rn2 - rr, dz = pts[rn].Z - pts[r].Z;
            double len = Math.Sqrt(dr * dr + dz * dz);
            // The normal is the profile segment direction (dr, dz) turned a quarter turn in the
            // r–z plane, then rotated to each ring angle. A zero-length segment gets a zero
            // normal.
            double nr = len > 0 ? dz / len : 0, nz = len > 0 ? -dr / len : 0;
            if (flip) { nr = -nr; nz = -nz; }
            int baseIndex = r * 2 * n;
            for (int s = 0; s < n; s++)
            {
                var normal = new CadVector3(nr * cos[s], nr * sin[s], nz);
                verts[baseIndex + s] = new CadMeshVertex(ring[r * n + s], normal, default);
                verts[baseIndex + n + s] = new CadMeshVertex(ring[rn * n + s], normal, default);
            }
            // Build wrote the triangles band by band, n*6 indices per band, so this slice is
            // exactly band r's triangles.
            for (int t = r * n * 6; t < (r + 1) * n * 6; t++)
            {
                // v / n gives the ring row the index came from. It is either r or the next row,
                // and is mapped to the band's first or second block of n.
                int v = tris[t], rr0 = v / n, s = v % n;
                mt[t] = baseIndex + (rr0 == r ? 0 : n) + s;
            }
        }
        return new CadMeshData(verts, mt);
    }
}
