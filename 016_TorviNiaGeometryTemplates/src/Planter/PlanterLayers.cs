/*
 * Turns pot and tray profiles into ordered lists of banded layers, each spanning a height range
 * and built from bottom/top polygon pairs from PlanterPlanar. Outer outlines are made
 * counter-clockwise and inner outlines clockwise, so inner ones act as cutouts. RayCheck then
 * tests each drainage hole centre against the pot's caps near the base and sorts the holes by
 * whether a foot cap is hit.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// Construcción por capas y verificación ray-casting (§13): las capas por bandas de
/// cada sólido se forman con los polígonos de <see cref="PlanterPlanar"/>.
/// </summary>
public static class PlanterLayers
{
    public static List<PlanterLayer> Pot(PlanterPotProfile m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var layers = new List<PlanterLayer>();
        // Under AlturaTotal, every foot band is lowered by 0.2, leaving that gap below the bottom
        // layer, which starts at z=0.
        var rz = m.Rule == PlanterRule.AlturaTotal ? 0.2 : 0.0;
        if (m.FootOn)
        {
            if (m.Ring is { } ring)
            {
                var ro = PlanterPlanar.Circle(0, 0, ring.Outer, 96);
                var ri = PlanterPlanar.Cw(PlanterPlanar.Circle(0, 0, ring.Inner, 96));
                // Identical bottom and top polygons make a straight prism. The clockwise inner
                // circle makes the foot a ring.
                layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.ring"), "foot", -m.E - rz, -rz, [(ro, ro), (ri, ri)]));
            }
            else
            {
                // The chamfer band is added only when Fc is positive. It tapers from each foot's
                // Bottom outline to its Top outline over height Fc.
                if (m.Fc > 1e-12)
                {
                    layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.chamfer"), "foot", -m.E - rz, -m.E + m.Fc - rz,
                        [.. m.Feet.Select(f => (PlanterPlanar.Ccw(f.Bottom), PlanterPlanar.Ccw(f.Top)))]));
                }
                layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.feet"), "foot", -m.E + m.Fc - rz, -rz,
                    [.. m.Feet.Select(f => (PlanterPlanar.Ccw(f.Top), PlanterPlanar.Ccw(f.Top)))]));
            }
        }
        var holes = m.Holes.Select(h => h.Polygon).ToList();
        // This is the only layer that receives the drainage hole polygons.
        layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.bottom"), "bottom", 0, m.Bottom,
            [(PlanterPlanar.Ccw(m.OuterAt(0)), PlanterPlanar.Ccw(m.OuterAt(m.Bottom)))], holes));
        layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.wall"), "wall", m.Bottom, m.Top,
            [( PlanterPlanar.Ccw(m.OuterAt(m.Bottom)), PlanterPlanar.Ccw(m.OuterAt(m.Top))),
             (PlanterPlanar.Cw(m.InnerAt(m.Bottom)), PlanterPlanar.Cw(m.InnerAt(m.Top)))]));
        return layers;
    }

    public static List<PlanterLayer> Tray(PlanterTrayProfile t)
    {
        ArgumentNullException.ThrowIfNull(t);
        var outer = PlanterPlanar.Ccw(t.Outer);
        // The base plate spans 0 to Bottom. A wall band from Bottom to H follows only when an
        // inner outline exists.
        var layers = new List<PlanterLayer> { PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.trayBottom"), "tray", 0, t.Bottom, [(outer, outer)]) };
        if (t.Inner is { } inner)
        {
            var ip = PlanterPlanar.Cw(inner);
            layers.Add(PlanterLayer.Banded(PlanterParameterResolver.Phrase("layer.trayWall"), "tray", t.Bottom, t.H, [(outer, outer), (ip, ip)]));
        }
        return layers;
    }

    /// <summary>
    /// Concordancia ray-casting §13: por cada agujero de drenaje, las tapas del pot cuya
    /// región contiene su centro; sus capas quedan registradas en el agujero.
    /// Devuelve los agujeros que tocan tapas sin pie y los que tocan el pie.
    /// </summary>
    public static (IReadOnlyList<string> Orphan, IReadOnlyList<string> Model) RayCheck(PlanterSolid pot, PlanterPotProfile m)
    {
        ArgumentNullException.ThrowIfNull(pot);
        ArgumentNullException.ThrowIfNull(m);
        var orphan = new List<string>();
        var model = new List<string>();
        foreach (var h in m.Holes)
        {
            // Quantizes the centre with the same PlanterPlanar.Q used for region tests.
            var pt = new Point64(PlanterPlanar.Q(h.Center.Item1), PlanterPlanar.Q(h.Center.Item2));
            // Keeps caps whose height lies strictly between −E−1 and Bottom+1e-7, and whose region
            // contains the centre.
            var hit = pot.Caps.Where(c => c.Z > -m.E - 1.0 && c.Z < m.Bottom + 1e-7 && PlanterPlanar.RegionContains(c.Region, pt)).ToList();
            // Mutates the hole and overwrites any earlier Ray list.
            h.Ray = [.. hit.Select(c => c.Layer)];
            // A foot hit wins, so each hole lands in at most one list. Holes with no hits appear
            // in neither list.
            if (hit.Any(c => c.Kind == "foot"))
            {
                model.Add(h.Name);
            }
            else if (hit.Count > 0)
            {
                orphan.Add(h.Name);
            }
        }
        return (orphan, model);
    }
}
