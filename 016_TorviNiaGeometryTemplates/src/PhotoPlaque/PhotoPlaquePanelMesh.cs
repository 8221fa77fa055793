/*
 * Builds a closed triangle mesh for a relief plaque from a sampled signal grid, then cuts
 * cross-section profiles from the saved heights. Build turns each grid sample into a height
 * through the model and emits the relief, the rim strips down to the slab plane, slab-top fans and
 * corner caps, the outer walls along the model contour, and a bottom fan. Vertices are shared
 * through three caches: one by grid node, one by grid node at slab height, and one by string key,
 * so neighbouring triangles reuse indices. Profile relies on the Z, Nx and Ny that Build stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Relief panel mesh: the signal sets the relief thickness on the inner grid, which is
/// surrounded by a flat slab at the base thickness. The slab is closed by the outer side
/// walls and a flat z = 0 bottom. Triangles carry a material tag
/// (0 front relief, 1 slab top, 2 relief rim, 3 outer wall, 4 bottom).
/// </summary>
public sealed class PhotoPlaquePanelMesh
{
    private PhotoPlaquePanelMesh(PhotoPlaqueMesh mesh, double[] z, int nx, int ny)
    {
        Mesh = mesh;
        Z = z;
        Nx = nx;
        Ny = ny;
    }

    public PhotoPlaqueMesh Mesh { get; }

    public double[] Z { get; }

    public int Nx { get; }

    public int Ny { get; }

    public static PhotoPlaquePanelMesh Build(PhotoPlaqueModel m, PhotoPlaqueSignalField field)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(field);
        var b = new PhotoPlaqueMeshBuilder();
        int nx = field.Nx, ny = field.Ny;
        // cx counts grid columns including both edges, and node (i, j) lives at index j*cx+i; with
        // nx = 4, cx = 5, so node (2, 1) is index 7.
        int cx = nx + 1;
        double hx = m.Wi / nx, hy = m.Hi / ny;
        double tm = m.Tm;
        // There is one height per grid node, (nx+1)(ny+1) in all, so field.Data must hold at least
        // that many samples.
        var z = new double[cx * (ny + 1)];
        for (var i = 0; i < z.Length; i++)
        {
            z[i] = m.Thickness(m.Signal(field.Data[i]));
        }

        // Holds the mesh index of each relief vertex, with -1 meaning the vertex has not been
        // added yet.
        var gi = new int[cx * (ny + 1)];
        Array.Fill(gi, -1);
        var bi = new Dictionary<int, int>();
        // Adds a relief vertex on first use at its sampled height, and returns the cached index on
        // every later call.
        int Gu(int i, int j)
        {
            int k = j * cx + i;
            if (gi[k] < 0)
            {
                gi[k] = b.Add(GridX(i), GridY(j), z[k]);
            }

            return gi[k];
        }

        // Returns the slab-height vertex under a grid node. If the node's height is within 1e-12
        // of tm, it reuses the relief vertex, and the rim triangles there collapse to zero area.
        // Otherwise a separate vertex at tm is added once and cached in bi.
        int Tu(int i, int j)
        {
            int k = j * cx + i;
            if (Math.Abs(z[k] - tm) <= 1e-12)
            {
                return Gu(i, j);
            }

            if (!bi.TryGetValue(k, out int v))
            {
                v = b.Add(GridX(i), GridY(j), tm);
                bi[k] = v;
            }

            return v;
        }

        // The last column and row are set to Ix1 and Iy1 rather than computed, so the grid edge
        // lands exactly on the inner bound despite rounding.
        double GridX(int i) => i == nx ? m.Ix1 : m.Ix0 + (i * hx);
        double GridY(int j) => j == ny ? m.Iy1 : m.Iy0 + (j * hy);

        var keyed = new Dictionary<string, int>(StringComparer.Ordinal);
        int KeyV(string key, double x, double y, double zz)
        {
            if (!keyed.TryGetValue(key, out int v))
            {
                v = b.Add(x, y, zz);
                keyed[key] = v;
            }

            return v;
        }

        // Rounding coordinates to 12 decimals lets points reached by different arithmetic share
        // one vertex; Slab and Base add "t" or "b" to keep the top and bottom copies apart.
        static string K(PhotoPlaqueVec2 q) => "o" + Fixed(q.X) + "," + Fixed(q.Y);
        int Slab(PhotoPlaqueVec2 q) => KeyV(K(q) + "t", q.X, q.Y, tm);
        int Base(PhotoPlaqueVec2 q) => KeyV(K(q) + "b", q.X, q.Y, 0);
        int Tn(double x, double y) => Slab(new PhotoPlaqueVec2(x, y));

        // Fans a corner region of the slab top out from the corner node's slab vertex, joining
        // each consecutive pair of the cleaned points.
        void Cap(int ic, PhotoPlaqueVec2[] list)
        {
            var pts = PhotoPlaqueModel.Clean(list, false, false);
            for (var j = 0; j + 1 < pts.Count; j++)
            {
                b.Tri(ic, Tn(pts[j].X, pts[j].Y), Tn(pts[j + 1].X, pts[j + 1].Y), 0, 0, 1, 1);
            }
        }

        // Adding every relief vertex first, row by row, gives them mesh indices in grid order
        // before any rim or slab vertex is added.
        for (var j = 0; j <= ny; j++)
        {
            for (var i = 0; i <= nx; i++)
            {
                Gu(i, j);
            }
        }

        // Front relief.
        for (var j = 0; j < ny; j++)
        {
            for (var i = 0; i < nx; i++)
            {
                int a = Gu(i, j), cc = Gu(i + 1, j), d = Gu(i + 1, j + 1), e = Gu(i, j + 1);
                // Each cell splits along its a–d diagonal; each Tri call takes three indices, then
                // a direction vector, then the material tag.
                b.Tri(a, cc, d, 0, 0, 1, 0);
                b.Tri(a, d, e, 0, 0, 1, 0);
            }
        }

        // Rim between the relief edge and the slab top.
        for (var i = 0; i < nx; i++)
        {
            // Rim strips along the j = 0 and j = ny edges join slab-height vertices to relief
            // vertices, with directions (0, 1) and (0, -1); the next loop does the same for the i
            // = 0 and i = nx columns.
            int ta = Tu(i, 0), tbb = Tu(i + 1, 0), tcc = Gu(i + 1, 0), xx = Gu(i, 0);
            b.Tri(ta, tbb, tcc, 0, 1, 0, 2); b.Tri(ta, tcc, xx, 0, 1, 0, 2);
            ta = Tu(i, ny); tbb = Tu(i + 1, ny); tcc = Gu(i + 1, ny); xx = Gu(i, ny);
            b.Tri(ta, tbb, tcc, 0, -1, 0, 2); b.Tri(ta, tcc, xx, 0, -1, 0, 2);
        }
        for (var j = 0; j < ny; j++)
        {
            int wa = Tu(0, j), ww = Tu(0, j + 1), wz = Gu(0, j + 1), wx = Gu(0, j);
            b.Tri(wa, ww, wz, 1, 0, 0, 2); b.Tri(wa, wz, wx, 1, 0, 0, 2);
            wa = Tu(nx, j); ww = Tu(nx, j + 1); wz = Gu(nx, j + 1); wx = Gu(nx, j);
            b.Tri(wa, ww, wz, -1, 0, 0, 2); b.Tri(wa, wz, wx, -1, 0, 0, 2);
        }

        var outer = m.OuterContour();
        double phw = m.Wi / 2, hw = m.Wp / 2, iy0 = m.Iy0, iy1 = m.Iy1, hp = m.Hp;

        // Slab top fans along the four sides of the relief.
        int bl = Tn(-phw, 0);
        b.Tri(bl, Tn(phw, 0), Tu(nx, 0), 0, 0, 1, 1);
        for (var i = nx; i > 0; i--)
        {
            b.Tri(bl, Tu(i, 0), Tu(i - 1, 0), 0, 0, 1, 1);
        }

        int ot = Tn(-phw, hp);
        for (var i = 0; i < nx; i++)
        {
            b.Tri(ot, Tu(i, ny), Tu(i + 1, ny), 0, 0, 1, 1);
        }

        b.Tri(ot, Tu(nx, ny), Tn(phw, hp), 0, 0, 1, 1);
        int lt = Tn(-hw, iy0);
        for (var j = 0; j < ny; j++)
        {
            b.Tri(lt, Tu(0, j), Tu(0, j + 1), 0, 0, 1, 1);
        }

        b.Tri(lt, Tu(0, ny), Tn(-hw, iy1), 0, 0, 1, 1);
        int rt = Tn(hw, iy0);
        b.Tri(rt, Tn(hw, iy1), Tu(nx, ny), 0, 0, 1, 1);
        for (var j = ny; j > 0; j--)
        {
            b.Tri(rt, Tu(nx, j), Tu(nx, j - 1), 0, 0, 1, 1);
        }

        // Corner caps of the slab top.
        Cap(Tu(0, 0), [new PhotoPlaqueVec2(-hw, iy0), new PhotoPlaqueVec2(-hw, m.CBL),
            new PhotoPlaqueVec2(-hw + m.CBL, 0), new PhotoPlaqueVec2(-phw, 0)]);
        Cap(Tu(nx, 0), [new PhotoPlaqueVec2(phw, 0), new PhotoPlaqueVec2(hw - m.CBR, 0),
            new PhotoPlaqueVec2(hw, m.CBR), new PhotoPlaqueVec2(hw, iy0)]);
        Cap(Tu(nx, ny), [new PhotoPlaqueVec2(hw, iy1), new PhotoPlaqueVec2(hw, hp - m.CTR),
            new PhotoPlaqueVec2(hw - m.CTR, hp), new PhotoPlaqueVec2(phw, hp)]);
        Cap(Tu(0, ny), [new PhotoPlaqueVec2(-phw, hp), new PhotoPlaqueVec2(-hw + m.CTL, hp),
            new PhotoPlaqueVec2(-hw, hp - m.CTL), new PhotoPlaqueVec2(-hw, iy1)]);

        // (tx, ty) = (dy, -dx) is perpendicular to the edge p1→p2; for example, (0,0)→(1,0) gives
        // (0,-1). The modulo closes the contour from the last point back to the first.
        for (var j0 = 0; j0 < outer.Count; j0++)
        {
            var p1 = outer[j0];
            var p2 = outer[(j0 + 1) % outer.Count];
            double tx = p2.Y - p1.Y, ty = -(p2.X - p1.X);
            int b1 = Base(p1), b2 = Base(p2), t2 = Slab(p2), t1 = Slab(p1);
            b.Tri(b1, b2, t2, tx, ty, 0, 3);
            b.Tri(b1, t2, t1, tx, ty, 0, 3);
        }

        // The key "cen" cannot collide with the coordinate keys, which start with "o". The fan
        // runs in reverse order with direction (0, 0, -1) so the bottom faces down.
        int cen = KeyV("cen", 0, hp / 2, 0);
        for (var j = 0; j < outer.Count; j++)
        {
            b.Tri(cen, Base(outer[(j + 1) % outer.Count]), Base(outer[j]), 0, 0, -1, 4);
        }

        return new PhotoPlaquePanelMesh(b.Done(), z, nx, ny);
    }

    /// <summary>
    /// Adding 0 turns -0.0 into +0.0, so a negative zero gives the same key as zero.
    /// </summary>
    private static string Fixed(double v) => (v + 0).ToString("F12", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for any axis but "y", for c outside [0, Hp], or when the contour has no span at
    /// c. Outside the inner band, the section is a plain slab rectangle from lo to hi at height Tm.
    /// </summary>
    public PhotoPlaqueProfile? Profile(PhotoPlaqueModel m, string axis, double c)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (axis != "y")
        {
            return null;
        }

        int cx = Nx + 1, rows = Ny + 1;
        double hx = m.Wi / Nx, hy = m.Hi / Ny;
        double At = c;
        if (At < 0 || At > m.Hp)
        {
            return null;
        }

        bool inner = At >= m.Iy0 - 1e-12 && At <= m.Iy1 + 1e-12;
        if (m.OuterContourXAt(At) is not { } span)
        {
            return null;
        }

        (double lo, double hi) = span;
        if (!inner)
        {
            return new PhotoPlaqueProfile(axis, c,
                [new PhotoPlaqueVec2[]
                {
                    new(lo, 0), new(lo, m.Tm), new(hi, m.Tm), new(hi, 0)
                }], true, null);
        }

        // Fractional row position, clamped to [0, Ny); for example, Iy0 = 10, hy = 2 and c = 13
        // give v = 1.5, so j = 1, t = 0.5, and each height lies halfway between rows 1 and 2.
        double v = Math.Min(Ny - 1e-12, Math.Max(0, (At - m.Iy0) / hy));
        int j = (int)Math.Floor(v);
        double t = v - j;
        // The outline rises at lo to Tm, runs along the slab to Ix0, follows the interpolated
        // relief across all columns, then returns at Tm to hi and down to 0.
        var poly = new List<PhotoPlaqueVec2> { new(lo, 0), new(lo, m.Tm), new(m.Ix0, m.Tm) };
        for (var i = 0; i < cx; i++)
        {
            double a = Z[(j * cx) + i];
            double bb = Z[(Math.Min(rows - 1, j + 1) * cx) + i];
            poly.Add(new PhotoPlaqueVec2(m.Ix0 + (i * hx), a + ((bb - a) * t)));
        }

        poly.Add(new PhotoPlaqueVec2(m.Ix1, m.Tm));
        poly.Add(new PhotoPlaqueVec2(hi, m.Tm));
        poly.Add(new PhotoPlaqueVec2(hi, 0));
        // Heights come from linear interpolation between two grid rows, so the result is flagged
        // false and carries the "profile.approx" phrase.
        return new PhotoPlaqueProfile(axis, c, [poly], false, PhotoPlaqueParameterResolver.Phrase("profile.approx"));
    }
}
/// <summary>Shrink and cover interval certificates with the keys used.</summary>
public sealed record PhotoPlaqueCertificate(
    System.Collections.Generic.IReadOnlyList<PhotoPlaqueInterval> Shrink,
    System.Collections.Generic.IReadOnlyList<PhotoPlaqueInterval> Cover,
    System.Collections.Generic.IReadOnlyList<string> Used,
    string? ShrinkDegenerate);

/// <summary>Intervals where the nominal path hits or touches.</summary>
public sealed record PhotoPlaqueNominalPath(
    System.Collections.Generic.IReadOnlyList<PhotoPlaqueInterval> Hit,
    System.Collections.Generic.IReadOnlyList<PhotoPlaqueInterval> Touch);
