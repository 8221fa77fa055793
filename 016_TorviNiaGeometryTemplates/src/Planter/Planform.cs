using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// One layer of the planter: plan footprints that extrude over a vertical range.
/// </summary>
/// <remarks>
/// <para>
/// <c>Kind</c> tells the layers apart by the material they are drawn in.
/// </para>
/// <para>
/// <c>Region0</c> and <c>Region1</c> are the footprints at the inner and the outer
/// rims of the bands; <c>Bands</c> keeps those rims band by band.
/// </para>
/// <para>
/// <c>PrismRings</c> are the rings the solid body is built from.
/// </para>
/// </remarks>
public sealed record PlanterLayer(
    string Name,
    string Kind,
    double Z0,
    double Z1,
    Paths64 Region0,
    Paths64 Region1,
    IReadOnlyList<PlanterBand> Bands,
    Paths64 PrismRings)
{
    /// <summary>An unholed layer: the regions and the prism are one and the same footprint.</summary>
    public static PlanterLayer Prism(string name, string kind, double z0, double z1, Paths64 region)
    {
        // Union with NonZero merges overlapping or self-intersecting input rings into one set of
        // outlines. An empty region gives an empty layer.
        var u = Clipper.Union(region, FillRule.NonZero);
        // The one union result fills Region0, Region1 and PrismRings, so changing one of these
        // paths changes all three.
        return new(name, kind, z0, z1, u, u, [], u);
    }

    /// <summary>
    /// Build a layer from the bands the walls are made of, pierced by their plan holes.
    /// </summary>
    /// <param name="name">Layer name.</param>
    /// <param name="kind">The material the layer is drawn in.</param>
    /// <param name="z0">Bottom of the extrusion.</param>
    /// <param name="z1">Top of the extrusion.</param>
    /// <param name="bands">
    /// The wall cut into bands, each given by its inner and its outer rim.
    /// </param>
    /// <param name="holes">
    /// The cavity outlines cut out of both footprints. Defaults to none, and the layer
    /// then has no prism rings.
    /// </param>
    public static PlanterLayer Banded(
        string name, string kind, double z0, double z1,
        IReadOnlyList<(IReadOnlyList<(double X, double Y)> Inner, IReadOnlyList<(double X, double Y)> Outer)> bands,
        IEnumerable<IReadOnlyList<(double X, double Y)>>? holes = null)
    {
        // A null holes argument counts as no holes, so the prism below comes out empty.
        var pH = new Paths64((holes ?? []).Select(PlanterPlanar.Path));
        var u1 = pH.Count > 0 ? Clipper.Union(pH, FillRule.NonZero) : new();                       // cavity footprint
        // Inner rims of all bands are merged, so overlapping bands give a single footprint; the
        // same holds for the outer rims below.
        var u0 = Clipper.Union(new Paths64(bands.Select(b => PlanterPlanar.Path(b.Inner))), FillRule.NonZero);
        var uO = Clipper.Union(new Paths64(bands.Select(b => PlanterPlanar.Path(b.Outer))), FillRule.NonZero);
        // Cavities are cut from both rims' footprints, so each extruded region stays open where a
        // hole lies.
        if (u1.Count > 0) { u0 = Clipper.Difference(u0, u1, FillRule.NonZero); uO = Clipper.Difference(uO, u1, FillRule.NonZero); }
        // Only the cavity rings become prism rings; the band footprints never do.
        var prism = new Paths64(u1.Select(r =>
            // Rings of positive area are reversed, so every prism ring carries the same winding.
            Clipper.Area(r) > 0 ? new Path64((IEnumerable<Point64>)r.AsEnumerable().Reverse()) : r));
        // Bands keep the raw rim coordinates, unmerged and uncut by the holes, unlike Region0 and
        // Region1.
        return new(name, kind, z0, z1, u0, uO, [.. bands.Select(b => new PlanterBand(PlanterPlanar.Raw(b.Inner), PlanterPlanar.Raw(b.Outer)))], prism);
    }

    /// <summary>The same layer slid up or down by <paramref name="dz"/>.</summary>
    public PlanterLayer Shift(double dz) => this with { Z0 = Z0 + dz, Z1 = Z1 + dz };
}

/// <summary>
/// A quad wall face between an edge at the bottom and an edge at the top of a layer.
/// </summary>
public sealed record PlanterWall(
    Point64 A0, Point64 B0, Point64 A1, Point64 B1,
    double Z0, double Z1,
    string Layer)
{
    /// <summary>True when the top edge lies straight above the bottom edge.</summary>
    public bool Vertical => A0 == A1 && B0 == B1;
}

/// <summary>
/// A flat cap closing a region at one height, facing up or down as stated.
/// </summary>
public sealed record PlanterCap(
    double Z, bool Up, Paths64 Region, string Layer, string Kind);
