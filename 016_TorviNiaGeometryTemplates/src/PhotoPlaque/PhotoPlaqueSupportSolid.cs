/*
 * Turns a plaque model's mount settings into support boxes, then merges axis-aligned boxes into
 * one solid. Boxes picks the parts for mount "B" or "U" and returns positive boxes, negative boxes
 * and named parts, or null. Build slices space on every bound of its positive and negative boxes
 * into a grid. It marks a cell filled when the cell's center lies in some positive box and in no
 * negative box. From that grid it derives the surface mesh, the filled cells, the connected
 * components and the bottom-layer foot rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Immutable result of Build; the constructor is private, so Build is the only way to get one.
/// </summary>
public sealed class PhotoPlaqueSupportSolid
{
    private PhotoPlaqueSupportSolid(
        PhotoPlaqueMesh mesh,
        IReadOnlyList<PhotoPlaqueBox> cells,
        IReadOnlyList<PhotoPlaqueSolidComponent> comps,
        IReadOnlyList<PhotoPlaqueFootRect> foot,
        double footY)
    {
        Mesh = mesh;
        Cells = cells;
        Components = comps;
        Foot = foot;
        FootY = footY;
    }
    public PhotoPlaqueMesh Mesh { get;}
    public IReadOnlyList<PhotoPlaqueBox> Cells { get;}
    public IReadOnlyList<PhotoPlaqueSolidComponent> Components { get;}
    public IReadOnlyList<PhotoPlaqueFootRect> Foot { get;}
    /// <summary>
    /// Lowest Y grid coordinate, where the Foot rectangles lie; NaN when Build got no boxes at all.
    /// </summary>
    public double FootY { get;}
    /// <summary>
    /// Returns null unless the mount is "B" with a Base set or "U" with a Holder set.
    /// </summary>
    public static PhotoPlaqueSupportBoxes? Boxes(PhotoPlaqueModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (m.Mount == "B" && m.Base is { } b)
        {
            double gw = b.BW;
            // One positive box spans ±BW/2, and there is a single negative box. The five parts
            // tile the same outer box around it: floor below its Y range, endL and endR outside
            // ±SL/2, back and front outside its Z span from -Ct to Tm + Ct.
            return new("base",
                [new(-gw / 2, gw / 2, 0, b.Bh, b.Z0, b.Z1)],
                [new(-b.SL / 2, b.SL / 2, b.Bh - b.Sd, b.Bh + 1, -b.Ct, m.Tm + b.Ct)],
                [BasePart("floor", new(-b.SL / 2, b.SL / 2, 0, b.Bh - b.Sd, -b.Ct, m.Tm + b.Ct)),
                 BasePart("endL", new(-gw / 2, -b.SL / 2, 0, b.Bh, b.Z0, b.Z1)),
                 BasePart("endR", new(b.SL / 2, gw / 2, 0, b.Bh, b.Z0, b.Z1)),
                 BasePart("back", new(-b.SL / 2, b.SL / 2, 0, b.Bh, b.Z0, -b.Ct)),
                 BasePart("front", new(-b.SL / 2, b.SL / 2, 0, b.Bh, m.Tm + b.Ct, b.Z1))]);
        }
        if (m.Mount == "U" && m.Holder is { } H)
        {
            // gw, ow and fw are half widths, so every box is centered on X = 0; ri = gw - Li puts
            // each lip between ±ri and ±gw.
            double gw = H.GW / 2, ow = H.OW / 2, ri = gw - H.Li;
            double fw = H.FW / 2, t = m.Tm;
            var parts = new List<PhotoPlaqueSupportPart>
            {
                HolderPart("foot", new(-fw, fw, 0, H.Fh, H.Fz0, H.Fz1)),
                HolderPart("stop", new(-ow, ow, H.Fh, H.Ys, H.Zf0, H.Zf1)),
                HolderPart("railL", new(-ow, -gw, H.Fh, H.Yr, H.Zf0, H.Zf1)),
                HolderPart("railR", new(gw, ow, H.Fh, H.Yr, H.Zf0, H.Zf1)),
                HolderPart("lipBL", new(-gw, -ri, H.Fh, H.Yr, H.Zf0, -H.Ct)),
                HolderPart("lipFL", new(-gw, -ri, H.Fh, H.Yr, t + H.Ct, H.Zf1)),
                HolderPart("lipBR", new( ri, gw, H.Fh, H.Yr, H.Zf0, -H.Ct)),
                HolderPart("lipFR", new( ri, gw, H.Fh, H.Yr, t + H.Ct, H.Zf1))
            };
            // The two extra lips are added only when Bl exceeds 1e-12; smaller values count as
            // zero.
            if (H.Bl > 1e-12)
            {
                parts.Add(HolderPart("lipBB", new(-gw, gw, H.Ys, H.Ys + H.Bl, H.Zf0, -H.Ct)));
                parts.Add(HolderPart("lipBF", new(-gw, gw, H.Ys, H.Ys + H.Bl, t + H.Ct, H.Zf1)));
            }
            // Only parts thicker than 1e-9 on all three axes become positive boxes, so a
            // zero-width part, such as a lip when Li is 0, drops out of the solid but stays in the
            // parts list.
            var vo = parts.Select(q => q.Box)
                .Where(q => q.X1 - q.X0 > 1e-9 && q.Y1 - q.Y0 > 1e-9 && q.Z1 - q.Z0 > 1e-9)
                .ToList();
            // The holder case has no negative boxes.
            return new("holder",
                vo,
                [],
                parts);
        }
        return null;
    }
    // ======================================================================
    // 3D-ОБЪЕДИНЕНИЕ (вокселизация)
    // ======================================================================
    public static PhotoPlaqueSupportSolid Build(
        IReadOnlyList<PhotoPlaqueBox> pos,
        IReadOnlyList<PhotoPlaqueBox> neg)
    {
        // Sorts the values and drops any within 1e-9 of its sorted predecessor, so {0, 5e-10, 2}
        // gives [0, 2] and near-equal bounds make no sliver cells.
        static double[] srt(HashSet<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            var result = new List<double>();
            for (int n = 0; n < sorted.Count; n++)
                if (n == 0 || sorted[n] - sorted[n - 1] > 1e-9) result.Add(sorted[n]);
            return result.ToArray();
        }
        ArgumentNullException.ThrowIfNull(pos);
        ArgumentNullException.ThrowIfNull(neg);
        var xs = new HashSet<double>();
        var ys = new HashSet<double>(); var zs = new HashSet<double>();
        // Negative boxes add grid lines too, so their faces also fall on cell boundaries.
        foreach (var q in pos.Concat(neg))
        {
            xs.Add(q.X0); xs.Add(q.X1);
            ys.Add(q.Y0); ys.Add(q.Y1);
            zs.Add(q.Z0); zs.Add(q.Z1);
        }
        double[] X = srt(xs), Y = srt(ys), Z = srt(zs);
        // An axis with fewer than two distinct values has zero cells, so empty input yields no
        // cells, no faces and a FootY of NaN.
        int nx = Math.Max(0, X.Length - 1), ny = Math.Max(0, Y.Length - 1), nz = Math.Max(0, Z.Length - 1);
        var occ = new byte[nx * ny * nz];
        for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    double cx = (X[i] + X[i + 1]) / 2, cy = (Y[j] + Y[j + 1]) / 2, cz = (Z[k] + Z[k + 1]) / 2;
                    if (pos.Any(b => Inside(b, cx, cy, cz)) && !neg.Any(b => Inside(b, cx, cy, cz))) occ[(k * ny + j) * nx + i] = 1;
                }
        var mb = new PhotoPlaqueMeshBuilder();
        var keys = new Dictionary<long, int>();
        // Creates a grid corner's mesh vertex on first use, so faces of neighbouring cells share
        // vertices; the key indexes the (nx+1)(ny+1)(nz+1) corner lattice in long to avoid int
        // overflow.
        int Node(int i, int j, int k)
        {
            long key = ((long)k * (ny + 1) + j) * (nx + 1) + i;
            if (!keys.TryGetValue(key, out int id)) keys[key] = id = mb.Add(X[i], Y[j], Z[k]);
            return id;
        }
        // Out-of-range indices count as empty, so filled cells on the grid border get faces there.
        bool Occ(int i, int j, int k) => i >= 0 && j >= 0 && k >= 0 && i < nx && j < ny && k < nz && occ[(k * ny + j) * nx + i] == 1;
        // Splits corner quad a-b-c-d into triangles a-b-c and a-c-d, both carrying the given unit
        // normal.
        void Quad(int a, int b, int c, int d, double qx, double qy, double qz) { mb.Tri(a, b, c, qx, qy, qz, 5); mb.Tri(a, c, d, qx, qy, qz, 5); }
        // A face is emitted only where a filled cell borders an empty or out-of-grid cell, so
        // faces between two filled cells never appear and the mesh is the surface of the union.
        for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (!Occ(i, j, k)) continue;
                    if (!Occ(i - 1, j, k)) Quad(Node(i, j, k), Node(i, j + 1, k), Node(i, j + 1, k + 1), Node(i, j, k + 1), -1, 0, 0);
                    if (!Occ(i + 1, j, k)) Quad(Node(i + 1, j, k), Node(i + 1, j + 1, k), Node(i + 1, j + 1, k + 1), Node(i + 1, j, k + 1), 1, 0, 0);
                    if (!Occ(i, j - 1, k)) Quad(Node(i, j, k), Node(i + 1, j, k), Node(i + 1, j, k + 1), Node(i, j, k + 1), 0, -1, 0);
                    if (!Occ(i, j + 1, k)) Quad(Node(i, j + 1, k), Node(i + 1, j + 1, k), Node(i + 1, j + 1, k + 1), Node(i, j + 1, k + 1), 0, 1, 0);
                    if (!Occ(i, j, k - 1)) Quad(Node(i, j, k), Node(i + 1, j, k), Node(i + 1, j + 1, k), Node(i, j + 1, k), 0, 0, -1);
                    if (!Occ(i, j, k + 1)) Quad(Node(i, j, k + 1), Node(i + 1, j, k + 1), Node(i + 1, j + 1, k + 1), Node(i, j + 1, k + 1), 0, 0, 1);
                }
        // Union-find over cell indices; Find halves the path as it walks.
        int[] par = new int[occ.Length]; for (int i = 0; i < par.Length; i++) par[i] = i;
        int Find(int i) { while (par[i] != i) { par[i] = par[par[i]]; i = par[i]; } return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) par[a] = b; }
        var cells = new List<PhotoPlaqueBox>();
        for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (!Occ(i, j, k)) continue;
                    cells.Add(new(X[i], X[i + 1], Y[j], Y[j + 1], Z[k], Z[k + 1]));
                    // Linking only to the +X, +Y and +Z neighbours covers each face-sharing pair
                    // once; cells touching only along an edge or at a corner stay in separate
                    // components.
                    if (Occ(i + 1, j, k)) Union((k * ny + j) * nx + i, (k * ny + j) * nx + i + 1);
                    if (Occ(i, j + 1, k)) Union((k * ny + j) * nx + i, (k * ny + (j + 1)) * nx + i);
                    if (Occ(i, j, k + 1)) Union((k * ny + j) * nx + i, ((k + 1) * ny + j) * nx + i);
                }
        // Sums cell volumes per root and keeps the center of the first cell met in scan order as
        // the component's point; order records roots as first met.
        var roots = new Dictionary<int, (double V, double Px, double Py, double Pz)>();
        var order = new List<int>();
        for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    if (!Occ(i, j, k)) continue;
                    int r = Find((k * ny + j) * nx + i);
                    double v = (X[i + 1] - X[i]) * (Y[j + 1] - Y[j]) * (Z[k + 1] - Z[k]);
                    if (roots.TryGetValue(r, out var e)) roots[r] = (e.V + v, e.Px, e.Py, e.Pz);
                    else { roots[r] = (v, (X[i] + X[i + 1]) / 2.0, (Y[j] + Y[j + 1]) / 2.0, (Z[k] + Z[k + 1]) / 2.0); order.Add(r); }
                }
        // OrderByDescending is stable, so components of equal volume keep their first-met order.
        var comps = order.Select(r => roots[r])
            .Select(e => new PhotoPlaqueSolidComponent(e.V, e.Px, e.Py, e.Pz))
            .OrderByDescending(c => c.Volume).ToList();
        var foot = new List<PhotoPlaqueFootRect>();
        // Foot gets the X-Z extent of each filled cell in the lowest Y layer, j = 0.
        if (ny > 0)
            for (int k = 0; k < nz; k++)
                for (int i = 0; i < nx; i++)
                    if (Occ(i, 0, k)) foot.Add(new(X[i], X[i + 1], Z[k], Z[k + 1]));
        return new PhotoPlaqueSupportSolid(mb.Done(), cells, comps, foot, Y.Length > 0 ? Y[0] : double.NaN);
    }
    /// <summary>
    /// Ids get a "base." or "holder." prefix, and the display text comes from Phrase with "obj."
    /// prepended to that id.
    /// </summary>
    internal static PhotoPlaqueSupportPart BasePart(string id, PhotoPlaqueBox box) => new(
    	"base." + id,
        TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrase("obj.base." + id),
        box);
    internal static PhotoPlaqueSupportPart HolderPart(string id, PhotoPlaqueBox box) => new(
    	"holder." + id,
        TorviNia.Core.Templates.PhotoPlaqueParameterResolver.Phrase("obj.holder." + id),
        box);
    /// <summary>
    /// Comparisons are strict, so a point on a face, edge or corner is not inside.
    /// </summary>
    internal static bool Inside(PhotoPlaqueBox b, double px, double py, double pz) =>
        px > b.X0 && px < b.X1 && py > b.Y0 && py < b.Y1 && pz > b.Z0 && pz < b.Z1;
}
