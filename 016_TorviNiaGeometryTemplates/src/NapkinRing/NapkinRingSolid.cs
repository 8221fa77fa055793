/*
 * Plans and builds a napkin-ring solid from an elliptical band, an optional plaque outline and
 * optional content that is either raised as relief or engraved into the plaque. Plan gathers
 * distinct Z planes from the bore slices and the body heights, then makes one layer for each span
 * between body heights, holding the union of the regions present at that span's midpoint. Build
 * turns the plan into physical slices for either one fused group or separate ring and plaque
 * groups, meshes each group, repairs T-junctions and then slivers, and checks it. When there is
 * more than one group, their meshes are concatenated into one result. The repair passes work on
 * triangles held as position tuples and emit an unindexed mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// Slices the tapered band into layers, welds the layer meshes and validates the resulting mesh.
/// </summary>
public static class NapkinRingSolid
{
    /// <summary>
    /// Used both as the tolerance for compacting content and as the height-to-longest-edge ratio
    /// below which Sliver flags a triangle.
    /// </summary>
    private const double MinTriangleHeight = 1e-5;
    /// <summary>
    /// Largest perpendicular offset, in integer path units, that a reversing vertex may have and
    /// still count as a spike in WithoutSpikes.
    /// </summary>
    private const long TJunctionUnits = 16L;
    /// <summary>
    /// Heights closer than this share one plane; the first height added is the one that is kept.
    /// </summary>
    private const double PlaneMerge = 1e-7;

    public static NapkinRingSolidPlan Plan(NapkinRingSolidInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Plaque and Content must both be non-null even when empty.
        ArgumentNullException.ThrowIfNull(input.Plaque);
        ArgumentNullException.ThrowIfNull(input.Content);
        double a = input.A, b = input.B, wall = input.Wall, length = input.Length;
        // A zero, negative or NaN fillet is treated as no fillet.
        double fillet = input.Fillet > 0d ? input.Fillet : 0d;
        // The negated comparisons also reject NaN; summing the values catches an infinite term.
        if (!(a > 0d) || !(b > 0d) || !(wall > 0d) || !(length > 0d)
            || !double.IsFinite(a + b + wall + length + fillet))
            throw new ArgumentOutOfRangeException(nameof(input));

        // An explicit PointCount overrides the count derived from the ellipse and the thickness of
        // wall plus fillet.
        int pointCount = input.PointCount ?? NapkinRingEllipse.PointCount(a, b, wall + fillet);
        Paths64 ring = NapkinRingPlanar.EllipseRegion(a, b, wall, pointCount);
        double plaqueThickness = input.PlaqueThickness;
        // A plaque needs both an outline and a positive thickness; without one, content is dropped
        // entirely.
        bool hasPlaque = input.Plaque.Count > 0 && plaqueThickness > 0d;
        Paths64 content = hasPlaque && input.Content.Count > 0
            ? NapkinRingPlanar.Compact(input.Content, MinTriangleHeight) : new Paths64();
        bool hasContent = content.Count > 0;
        // The Engraved flag makes relief and engraving mutually exclusive.
        bool relief = !input.Engraved && hasContent && input.ReliefHeight > 0d;
        bool engraved = input.Engraved && hasContent && input.EngraveDepth > 0d;
        // Depth is clipped to the plaque; for example, depth 3 on a 2-thick plaque gives 2, and
        // then no floor height is added because 2 < 2 fails.
        double cavityDepth = engraved ? Math.Min(input.EngraveDepth, plaqueThickness) : 0d;
        double reliefHeight = input.ReliefHeight;
        var bands = NapkinRingBore.Slices(fillet, length);
        var planes = new List<double>();
        void Plane(double z)
        {
            foreach (double p in planes)
                if (Math.Abs(p - z) <= PlaneMerge) return;
            planes.Add(z);
        }
        // Bore slice heights only subdivide spans; they are not layer boundaries.
        foreach (var band in bands) Plane(band.Rho);
        // These heights become layer boundaries once snapped to the kept planes.
        var bodyCover = new List<double> { 0d, length };
        if (hasPlaque) bodyCover.Add(plaqueThickness);
        if (relief) bodyCover.Add(plaqueThickness + reliefHeight);
        if (engraved && cavityDepth < plaqueThickness) bodyCover.Add(plaqueThickness - cavityDepth);
        foreach (double z in bodyCover) Plane(z);
        planes.Sort();
        // Each body height is snapped to the nearest kept plane so that layer bounds equal plane
        // values exactly; Distinct then removes heights that merged.
        var sorted = bodyCover.Select(z => planes.OrderBy(p => Math.Abs(p - z)).First())
            .Distinct().OrderBy(z => z).ToList();
        // The top, plaque, relief and cavity heights are snapped the same way so that midpoint
        // comparisons use matching values.
        double bodyTop = planes.OrderBy(p => Math.Abs(p - length)).First();
        double plaqueTop = hasPlaque ? planes.OrderBy(p => Math.Abs(p - plaqueThickness)).First() : 0d;
        double reliefTop = relief
            ? planes.OrderBy(p => Math.Abs(p - (plaqueThickness + reliefHeight))).First() : 0d;
        double cavityStart = engraved
            ? planes.OrderBy(p => Math.Abs(p - (plaqueThickness - cavityDepth))).First() : 0d;
        Paths64 plaqueRegion = input.Plaque;
        // When engraved, the plaque below the cavity floor stays solid, while above it the content
        // is cut out and spikes are removed.
        Paths64 plaqueBody = engraved
            ? WithoutSpikes(CookieCutterPlanar.Difference(plaqueRegion, content)) : plaqueRegion;

        var layers = new List<NapkinRingSolidLayer>();
        // Parts are decided by each span's midpoint. For example, with plaque 3 and depth 1, the
        // heights are 0, 2, 3 and length, and the span from 2 to 3 (midpoint 2.5 > 2) is a cavity.
        for (int s = 0; s + 1 < sorted.Count; s++)
        {
            double z0 = sorted[s], z1 = sorted[s + 1], mid = (z0 + z1) / 2d;
            NapkinRingLayerParts parts = NapkinRingLayerParts.None;
            var pieces = new List<Paths64>();
            var names = new List<string>();
            if (mid < bodyTop) { parts |= NapkinRingLayerParts.Ring; pieces.Add(ring); names.Add(Phrase("layer.ring")); }
            if (hasPlaque && mid < plaqueTop)
            {
                bool cavity = engraved && mid > cavityStart;
                parts |= cavity ? NapkinRingLayerParts.Cavity : NapkinRingLayerParts.Plaque;
                pieces.Add(cavity ? plaqueBody : plaqueRegion);
                names.Add(Phrase(cavity ? "layer.cavity" : "layer.plaque"));
            }
            if (relief && mid > plaqueTop && mid < reliefTop)
            {
                parts |= NapkinRingLayerParts.Relief;
                pieces.Add(content);
                names.Add(Phrase("layer.relief"));
            }
            // Several parts are unioned; a single part is used as is.
            Paths64 region = pieces.Count > 1 ? CookieCutterPlanar.Union(pieces)
                : pieces.Count == 1 ? pieces[0] : new Paths64();
            // A span with no part present produces no layer.
            if (region.Count == 0) continue;
            // Joins the part labels with a full-width plus sign and appends the span label with
            // both heights filled in.
            string name = string.Join("＋", names)
                + Phrase("layer.span").Replace("{0}", Fmt(z0), StringComparison.Ordinal)
                    .Replace("{1}", Fmt(z1), StringComparison.Ordinal);
            layers.Add(new NapkinRingSolidLayer(z0, z1, parts, region, name));
        }
        // True without a plaque; otherwise the plaque must overlap the ring by more than 1e-6
        // area.
        bool contained = !hasPlaque
            || CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(plaqueRegion, ring)) > 1e-6;
        // Uses the unclipped EngraveDepth rather than cavityDepth.
        double measured = !hasPlaque ? 0d : engraved ? plaqueThickness - input.EngraveDepth : plaqueThickness;
        return new NapkinRingSolidPlan(input, pointCount, ring, bands, layers, planes, contained, measured);
    }

    public static NapkinRingSolidResult Build(NapkinRingSolidInput input, CancellationToken token = default)
        => Build(Plan(input), token);

    /// <summary>
    /// Plans made elsewhere can be built directly; PhysicalLayers reads the plan's planes, layers
    /// and bore functions.
    /// </summary>
    public static NapkinRingSolidResult Build(NapkinRingSolidPlan plan, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Fused meshes everything as one solid; otherwise the ring and the plaque side become
        // separate meshes.
        var groups = plan.Fused
            ? new[] { NapkinRingLayerParts.Ring | NapkinRingLayerParts.Plaque | NapkinRingLayerParts.Cavity | NapkinRingLayerParts.Relief }
            : new[] { NapkinRingLayerParts.Ring, NapkinRingLayerParts.Plaque | NapkinRingLayerParts.Cavity | NapkinRingLayerParts.Relief };
        var parts = new List<HandStampSolidResult>();
        int slices = 0;
        foreach (var group in groups)
        {
            var layers = PhysicalLayers(plan, group, token);
            if (layers.Count == 0) continue;
            slices += layers.Count;
            var solid = PlanterSolid.Build(layers, true, token);
            // T-junctions are closed first, because WithoutSlivers leaves any mesh that still has
            // open edges unchanged.
            solid = WithoutSlivers(WithoutTJunctions(solid));
            var sourceProblems = new List<string>(solid.Problems);
            // An invalid mesh without a message gets one fallback key, chosen in the order open,
            // duplicate, volume.
            if (!solid.Valid && sourceProblems.Count == 0)
                sourceProblems.Add(solid.OpenEdges > 0 ? "mesh.open" : solid.DuplicateEdges > 0 ? "mesh.duplicate" : "mesh.volume");
            parts.Add(HandStampSolid.Check(solid.Mesh, sourceProblems, token));
        }
        // A single group passes through with only the slice count added.
        if (parts.Count == 1)
        {
            var r = parts[0];
            return new NapkinRingSolidResult(plan, r.Mesh, r.Valid, r.Components, r.Volume,
                r.Box, r.Signature, r.Problems) { Faults = r.Faults, SliceCount = slices };
        }
        // Meshes are concatenated, and each index is shifted by the number of vertices added
        // before it.
        var ownedMesh = new List<CadMeshVertex>();
        var ownedTriangles = new List<int>();
        foreach (var r in parts)
        {
            int offset = ownedMesh.Count;
            ownedMesh.AddRange(r.Mesh.Vertices);
            ownedTriangles.AddRange(r.Mesh.TriangleIndices.Select(i => i + offset));
        }
        var combined = new CadMeshData(ownedMesh.ToArray(), ownedTriangles.ToArray());
        // An empty combined mesh gets a zero box instead of computed bounds.
        var (min, max) = ownedMesh.Count == 0 ? (CadVector3.Zero, CadVector3.Zero) : PlanterGeometry.Bounds(combined);
        // The result is valid only when every part is valid; problems and faults are merged
        // without ordinal duplicates.
        return new NapkinRingSolidResult(plan, combined, parts.All(r => r.Valid),
            parts.Sum(r => r.Components), PlanterGeometry.Volume(combined),
            new HandStampBox3(min.X, max.X, min.Y, max.Y, min.Z, max.Z),
            PlanterGeometry.LocalFingerprint(combined),
            (parts.SelectMany(r => r.Problems).Distinct(StringComparer.Ordinal).ToList()))
        {
            Faults = parts.SelectMany(r => r.Faults).Distinct(StringComparer.Ordinal).ToList(),
            SliceCount = slices,
        };
    }

    /// <summary>
    /// Physical slices for the given parts, sorted bottom to top. Each region gains the vertices of
    /// the other layers' regions so that touching contours match.
    /// </summary>
    public static IReadOnlyList<PlanterLayer> PhysicalLayers(
        NapkinRingSolidPlan plan, NapkinRingLayerParts group, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var i = plan.Input;
        // Cavity and content regions are rebuilt from the input rather than taken from the plan's
        // layers.
        Paths64 cavity = i.Engraved ? CookieCutterPlanar.Difference(i.Plaque, NapkinRingPlanar.Compact(i.Content, MinTriangleHeight)) : i.Plaque;
        Paths64 content = NapkinRingPlanar.Compact(i.Content, MinTriangleHeight);
        Paths64[] full = new Paths64[plan.Layers.Count];
        for (int k = 0; k < plan.Layers.Count; k++)
        {
            var p = plan.Layers[k].Parts;
            // A layer whose parts all fall in the group reuses the plan's region; otherwise only
            // the group's parts are unioned, so it may be empty.
            if ((p & ~group) == 0) { full[k] = plan.Layers[k].Region; continue; }
            var pieces = new List<Paths64>();
            if ((p & group & NapkinRingLayerParts.Ring) != 0) pieces.Add(plan.Disk);
            if ((p & group & NapkinRingLayerParts.Plaque) != 0) pieces.Add(i.Plaque);
            if ((p & group & NapkinRingLayerParts.Cavity) != 0) pieces.Add(cavity);
            if ((p & group & NapkinRingLayerParts.Relief) != 0) pieces.Add(content);
            full[k] = pieces.Count == 0 ? new Paths64() : pieces.Count == 1 ? pieces[0] : CookieCutterPlanar.Union(pieces);
        }
        // Each region is conformed to the vertices of all other layers so that touching contours
        // share vertices; this is quadratic in the layer count.
        var complete = new Paths64[full.Length];
        for (int k = 0; k < full.Length; k++)
        {
            var frontiers = new List<Point64>();
            for (int j = 0; j < full.Length; j++)
                if (j != k) frontiers.AddRange(full[j].SelectMany(p => (IEnumerable<Point64>)p));
            complete[k] = NapkinRingPlanar.Conform(full[k], frontiers);
        }

        var result = new List<PlanterLayer>();
        double outer = i.Length;
        // Iterates planes rather than layers, so one layer can yield several physical slices split
        // at bore heights.
        for (int s = 0; s + 1 < plan.Planes.Count; s++)
        {
            token.ThrowIfCancellationRequested();
            double z0 = plan.Planes[s], z1 = plan.Planes[s + 1], mid = (z0 + z1) / 2d;
            int owner = -1;
            for (int k = 0; k < plan.Layers.Count; k++)
                if (mid > plan.Layers[k].Z0 && mid < plan.Layers[k].Z1) { owner = k; break; }
            if (owner < 0 || complete[owner].Count == 0) continue;
            var layer = plan.Layers[owner];
            var region = complete[owner];
            string kind = Kind(layer.Parts & group);
            // Slices without ring in this group, or at or above the ring length, are straight
            // prisms with no bore.
            if ((layer.Parts & group & NapkinRingLayerParts.Ring) == 0 || mid >= outer)
            {
                result.Add(PlanterLayer.Prism(layer.Name, kind, z0, z1, region));
                continue;
            }
            var ob = plan.BoreAt(z0);
            var oe = plan.BoreAt(z1);
            // A zero delta at both ends is treated as a constant bore, so the bore outline is
            // subtracted from a prism.
            if (plan.DeltaAt(z0) == 0d && plan.DeltaAt(z1) == 0d)
            {
                result.Add(PlanterLayer.Prism(layer.Name, kind, z0, z1,
                    Clipper.Difference(region, new Paths64 { ob }, FillRule.NonZero)));
                continue;
            }
            // Otherwise a banded slab is built: region contours are identical at both ends while
            // the bore loop runs from its start outline to its end outline.
            var loops = new List<(IReadOnlyList<(double X, double Y)> Outer, IReadOnlyList<(double X, double Y)> Inner)>();
            foreach (var p in region)
            {
                var loop = NapkinRingPlanar.Ring(p);
                loops.Add((loop, loop));
            }
            var inner = NapkinRingPlanar.Ring(ob);
            var innerEnd = NapkinRingPlanar.Ring(oe);
            // The bore loops are reversed so they run opposite to the region contours.
            Array.Reverse(inner);
            Array.Reverse(innerEnd);
            loops.Add((inner, innerEnd));
            result.Add(PlanterLayer.Banded(layer.Name, kind, z0, z1, loops, null));
        }
        return result;
    }

    /// <summary>
    /// Priority is ring, then relief, then cavity; an empty set yields plaque.
    /// </summary>
    private static string Kind(NapkinRingLayerParts parts)
        => (parts & NapkinRingLayerParts.Ring) != 0 ? "ring"
            : (parts & NapkinRingLayerParts.Relief) != 0 ? "relief" : (parts & NapkinRingLayerParts.Cavity) != 0 ? "cavity" : "plaque";

    /// <summary>
    /// Maps layer keys to display labels; an unknown key is returned unchanged.
    /// </summary>
    public static string Phrase(string key) => key switch
    {
        "layer.ring" => "环",
        "layer.plaque" => "牌头",
        "layer.cavity" => "牌头（字腔层）",
        "layer.relief" => "凸字",
        "layer.span" => "（计算切片 Z {0}…{1}）",
        _ => key,
    };
    private static string Fmt(double v)
    {
        // Rounds to three decimals with halves away from zero; 2.0005 becomes 2.001.
        double r = Math.Round(v, 3, MidpointRounding.AwayFromZero);
        // Turns negative zero into zero so that -0.0004 prints as "0" rather than "-0".
        if (r == 0d) r = 0d;
        // The "0.###" format drops trailing zeros, so 2.5 prints as "2.5".
        return r.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes near-collinear back-and-forth spurs from a region's contours.
    /// </summary>
    private static Paths64 WithoutSpikes(Paths64 region)
    {
        // A spike is a vertex where the path reverses (negative dot product) and |cross|/longer
        // leg ≤ 16. For example, (0,0), (100,0), (0,5) gives a cross of 500 ≤ 16·100.1, so the
        // vertex is a spike.
        bool Spike(Point64 i, Point64 j, Point64 k)
        {
            double ax = j.X - i.X, ay = j.Y - i.Y, bx = k.X - j.X, by = k.Y - j.Y;
            if (ax * bx + ay * by >= 0d) return false;
            double length = Math.Max(Math.Sqrt(ax * ax + ay * ay), Math.Sqrt(bx * bx + by * by));
            return length > 0d && Math.Abs(ax * by - ay * bx) <= TJunctionUnits * length;
        }
        Paths64? result = null;
        for (int n = 0; n < region.Count; n++)
        {
            var work = new List<Point64>(region[n]);
            bool changed = false;
            // Contours with fewer than three points are not scanned.
            for (int i = 0; work.Count >= 3 && i < work.Count; )
            {
                if (Spike(work[(i + work.Count - 1) % work.Count], work[i], work[(i + 1) % work.Count]))
                {
                    work.RemoveAt(i);
                    changed = true;
                    // Steps back after a removal so the previous vertex is retested against its
                    // new neighbour.
                    i = Math.Max(0, i - 1);
                }
                else i++;
            }
            // Unchanged contours are copied only once some earlier contour has changed.
            if (!changed) { result?.Add(region[n]); continue; }
            // Lazily copies the contours before the first changed one.
            result ??= new Paths64(region.Take(n));
            // Contours that shrink below three points are dropped.
            if (work.Count >= 3) result.Add(new Path64(work));
        }
        // Returns the same instance when nothing changed; otherwise unions the edited contours to
        // resolve any overlaps.
        return result is null ? region : Clipper.Union(result, FillRule.NonZero);
    }

    /// <summary>
    /// Splits a triangle along an open edge where another open edge ends on it, closing T-junctions
    /// between welded layers. Only vertices already in the mesh are used for the split.
    /// </summary>
    private static PlanterSolid WithoutTJunctions(PlanterSolid solid)
    {
        // A mesh with no open edges is returned untouched.
        if (solid.OpenEdges == 0) return solid;
        var mesh = solid.Mesh;
        int n = mesh.TriangleIndices.Length / 3;
        // Triangles are keyed by exact positions; each takes the normal of its first vertex.
        var tri = new List<(CadVector3 A, CadVector3 B, CadVector3 C, CadVector3 Normal)>(n + 16);
        for (int t = 0; t < n; t++)
        {
            var m = mesh.Vertices[mesh.TriangleIndices[t * 3]];
            tri.Add((m.Position, mesh.Vertices[mesh.TriangleIndices[t * 3 + 1]].Position,
                mesh.Vertices[mesh.TriangleIndices[t * 3 + 2]].Position, m.Normal));
        }

        // counts tracks uses of each directed edge, and owner holds the last triangle that added
        // it.
        var counts = new Dictionary<(CadVector3 A, CadVector3 B), int>(n * 3);
        var owner = new Dictionary<(CadVector3 A, CadVector3 B), int>(n * 3);
        void Link(int i, int delta)
        {
            var (a, b, c, _) = tri[i];
            foreach (var e in new[] { (a, b), (b, c), (c, a) })
            {
                int next = counts.GetValueOrDefault(e) + delta;
                if (next == 0) counts.Remove(e); else counts[e] = next;
                if (delta > 0) owner[e] = i;
                else if (owner.TryGetValue(e, out int old) && old == i) owner.Remove(e);
            }
        }
        for (int i = 0; i < n; i++) Link(i, 1);

        // True when w projects strictly inside u–v and lies within tol of that line.
        static bool OnSegment(CadVector3 w, CadVector3 u, CadVector3 v, double tol)
        {
            var d = v - u; var q = w - u;
            double l2 = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
            if (!(l2 > 0d)) return false;
            double t = (q.X * d.X + q.Y * d.Y + q.Z * d.Z) / l2;
            if (!(t > 0d) || !(t < 1d)) return false;
            var c = new CadVector3(q.Y * d.Z - q.Z * d.Y, q.Z * d.X - q.X * d.Z, q.X * d.Y - q.Y * d.X);
            return Math.Sqrt((c.X * c.X + c.Y * c.Y + c.Z * c.Z) / l2) <= tol;
        }
        // An edge is open when it is used once and its reverse is never used.
        bool Open((CadVector3 A, CadVector3 B) e) => counts.GetValueOrDefault(e) == 1 && !counts.ContainsKey((e.B, e.A));
        bool Unbalanced((CadVector3 A, CadVector3 B) e) => counts[e] != counts.GetValueOrDefault((e.B, e.A));
        // Maps each open edge's start to its ends for neighbour lookup.
        var starts = new Dictionary<CadVector3, List<CadVector3>>();
        foreach (var e in counts.Keys.Where(Open))
        {
            if (!starts.TryGetValue(e.A, out var ends)) starts[e.A] = ends = new List<CadVector3>();
            ends.Add(e.B);
        }
        var stack = new Stack<(CadVector3 A, CadVector3 B)>(counts.Keys.Where(Open));
        double eps = 1.4901161193847656e-8;
        // Caps the work so that repeated splitting ends.
        int budget = 4 * n + 16;
        while (stack.TryPop(out var e) && budget-- > 0)
        {
            var (u, v) = e;
            // The loop seeks an open edge v→w running back along u→v, with w strictly inside it; w
            // marks a T-junction where the neighbouring boundary ends on this edge.
            if (!Open(e) || !owner.TryGetValue(e, out int i) || !starts.TryGetValue(v, out var ends)) continue;
            CadVector3? m = null;

            foreach (var w in ends)
            {
                if (w != u && Open((v, w)) && OnSegment(w, u, v, eps)) { m = w; break; }
            }
            if (m is null) continue;
            var oldTriangle = tri[i];
            var (a, b, c, _) = oldTriangle;
            // The apex is the corner that is not on the split edge.
            var apex = a != u && a != v ? a : b != u && b != v ? b : c;
            Link(i, -1);
            // Splitting at m keeps the winding: (u, m, apex) and (m, v, apex) replace (u, v,
            // apex).
            tri[i] = (u, m.Value, apex, oldTriangle.Normal);
            tri.Add((m.Value, v, apex, oldTriangle.Normal));
            Link(i, 1); Link(tri.Count - 1, 1);
            // The new edge u→m becomes a lookup start, and both halves are pushed for further
            // junctions.
            if (!starts.TryGetValue(u, out var fromU)) starts[u] = fromU = new List<CadVector3>();
            fromU.Add(m.Value);
            stack.Push((u, m.Value)); stack.Push((m.Value, v));
        }

        // The split mesh is kept only if it has fewer unbalanced directed edges than the input had
        // open edges.
        int open = counts.Keys.Count(Unbalanced);
        if (open >= solid.OpenEdges) return solid;
        int duplicates = counts.Values.Count(static c => c > 1);
        var meshVertices = new CadMeshVertex[tri.Count * 3];
        var indices = new int[tri.Count * 3];
        double volumeSix = 0d;
        for (int i = 0; i < tri.Count; i++)
        {
            var (a, b, c, normal) = tri[i];
            meshVertices[i * 3] = new CadMeshVertex(a, normal, default);
            meshVertices[i * 3 + 1] = new CadMeshVertex(b, normal, default);
            meshVertices[i * 3 + 2] = new CadMeshVertex(c, normal, default);
            indices[i * 3] = i * 3; indices[i * 3 + 1] = i * 3 + 1; indices[i * 3 + 2] = i * 3 + 2;
            // Adds the triple product a·(b×c); the sum divided by 6 is the signed volume.
            volumeSix += a.X * (b.Y * c.Z - b.Z * c.Y)
                - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }
        return new PlanterSolid { Layers = solid.Layers, Walls = solid.Walls, Caps = solid.Caps,
            Mesh = new CadMeshData(meshVertices, indices), OpenEdges = open,
            DuplicateEdges = duplicates, Components = solid.Components, Volume = volumeSix / 6d,
            Problems = solid.Problems };
    }

    /// <summary>
    /// Flips the longest edge of degenerate or sliver triangles with the neighbouring triangle across
    /// it. Only closed, edge-manifold meshes are edited; when a flip is impossible or the budget runs
    /// out, the input is returned unchanged.
    /// </summary>
    private static PlanterSolid WithoutSlivers(PlanterSolid solid)
    {
        var mesh = solid.Mesh;
        int n = mesh.TriangleIndices.Length / 3;
        var tri = new (CadVector3 A, CadVector3 B, CadVector3 C, CadVector3 Normal)[n];
        var work = new Stack<int>();
        for (int t = 0; t < n; t++)
        {
            var m = mesh.Vertices[mesh.TriangleIndices[t * 3]];
            tri[t] = (m.Position, mesh.Vertices[mesh.TriangleIndices[t * 3 + 1]].Position,
                mesh.Vertices[mesh.TriangleIndices[t * 3 + 2]].Position, m.Normal);
            if (Sliver(tri[t].A, tri[t].B, tri[t].C)) work.Push(t);
        }
        // Returns the input when nothing is a sliver, or when the mesh is open or has duplicate
        // edges.
        if (work.Count == 0 || solid.OpenEdges != 0 || solid.DuplicateEdges != 0) return solid;

        // In a closed edge-manifold mesh each directed edge has exactly one owner.
        var owner = new Dictionary<(CadVector3 A, CadVector3 B), int>(n * 3);
        void Link(int i, bool add)
        {
            var (a, b, c, _) = tri[i];
            foreach (var e in new[] { (a, b), (b, c), (c, a) })
                if (add) owner[e] = i; else owner.Remove(e);
        }
        for (int i = 0; i < n; i++) Link(i, true);
        int budget = 2 * n + 8;
        while (work.TryPop(out int k))
        {
            // When the budget runs out, every flip so far is discarded and the input is returned.
            if (budget-- == 0) return solid;
            var (p, q, r, _) = tri[k];
            if (!Sliver(p, q, r)) continue;
            var v = LongestFirst(p, q, r);
            var a = v.A; var b = v.B; var e = v.C;
            // The neighbour across longest edge a→b is the owner of b→a.
            if (!owner.TryGetValue((b, a), out int other) || other == k) return solid;
            var oldO = tri[other];
            // s is the neighbour's vertex opposite the shared edge.
            var s = oldO.A != b && oldO.A != a ? oldO.A : oldO.B != b && oldO.B != a ? oldO.B : oldO.C;
            // Aborts when the flipped diagonal e–s already exists, because flipping would
            // duplicate an edge.
            if (s == e || owner.ContainsKey((e, s)) || owner.ContainsKey((s, e))) return solid;
            Link(k, false); Link(other, false);
            // The diagonal e–s replaces a–b with the winding kept; both triangles take the
            // neighbour's normal.
            tri[k] = (b, e, s, oldO.Normal); tri[other] = (e, a, s, oldO.Normal);
            // Both new triangles are re-queued in case either is still a sliver.
            Link(k, true); Link(other, true); work.Push(k); work.Push(other);
        }

        var outVertices = new CadMeshVertex[n * 3];
        var outIndices = new int[n * 3];
        double volumeSix = 0d;
        for (int t = 0; t < n; t++)
        {
            var (a, b, c, normal) = tri[t];
            outVertices[t * 3] = new CadMeshVertex(a, normal, default);
            outVertices[t * 3 + 1] = new CadMeshVertex(b, normal, default);
            outVertices[t * 3 + 2] = new CadMeshVertex(c, normal, default);
            outIndices[t * 3] = t * 3; outIndices[t * 3 + 1] = t * 3 + 1; outIndices[t * 3 + 2] = t * 3 + 2;
            volumeSix += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }
        return new PlanterSolid { Layers = solid.Layers, Walls = solid.Walls, Caps = solid.Caps,
            Mesh = new CadMeshData(outVertices, outIndices), OpenEdges = 0, DuplicateEdges = 0,
            Components = solid.Components, Volume = volumeSix / 6d, Problems = solid.Problems };
    }

    /// <summary>
    /// Height over longest edge is |l×h|/|l|, so the test is |l×h| &lt; MinTriangleHeight·|l|. For
    /// example, an edge of 10 with height 1e-6 gives 1e-5 &lt; 1e-4, which is a sliver.
    /// </summary>
    private static bool Sliver(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        if (CadTriangleGeometry.IsDegenerate(a, b, c)) return true;
        var v = LongestFirst(a, b, c);
        var p = v.A; var q = v.B; var r = v.C;
        var l = q - p; var h = r - p;
        var cross = new CadVector3(l.Y * h.Z - l.Z * h.Y, l.Z * h.X - l.X * h.Z, l.X * h.Y - l.Y * h.X);
        return Math.Sqrt(cross.X * cross.X + cross.Y * cross.Y + cross.Z * cross.Z)
            < MinTriangleHeight * Math.Sqrt(l.X * l.X + l.Y * l.Y + l.Z * l.Z);
    }
    /// <summary>
    /// Rotates the corners so the longest edge comes first without changing winding; ties favour
    /// ab, then bc.
    /// </summary>
    private static (CadVector3 A, CadVector3 B, CadVector3 C) LongestFirst(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        static double Length2(CadVector3 u, CadVector3 v)
            => (u.X - v.X) * (u.X - v.X) + (u.Y - v.Y) * (u.Y - v.Y) + (u.Z - v.Z) * (u.Z - v.Z);
        double ab = Length2(a, b), bc = Length2(b, c), ca = Length2(c, a);
        return ab >= bc && ab >= ca ? (a, b, c) : bc >= ca ? (b, c, a) : (c, a, b);
    }
}
