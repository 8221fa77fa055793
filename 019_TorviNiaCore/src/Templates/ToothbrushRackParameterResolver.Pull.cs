using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>Handle sections and head of a brush standing at p, as path parts: What is "tail",
    /// "handle", "handleExt" (beyond the measured range) or "head".</summary>
    private static List<PathPart> BrushParts(Ctx c, ToothbrushRackSlot s, ToothbrushRackPoint p, ToothbrushRackHeadState? head)
    {
        var parts = HandleSections(s, HandleTop(s, c.ZRest) - c.ZRest)
            .Select(sc => new PathPart(ShapePolygon(sc.Shape, p.X, p.Y), c.ZRest + sc.Z0, c.ZRest + sc.Z1, sc.IsEnvelope,
                sc.Extrapolated ? "extrap" : sc.IsEnvelope ? "rot" : null, 2 * sc.Shape.Radius,
                sc.Segment.IsTail ? "tail" : sc.Extrapolated ? "handleExt" : "handle"))
            .ToList();
        if (head?.Poly is { } hp)
            parts.Add(new PathPart(hp, head.Z0, head.Z1, false, null, double.NaN, "head"));
        return parts;
    }

    /// <summary>
    /// Samples the pull path of slot s at one rise over PullProgresses, against the rack's plate,
    /// frame, lip and dividers (unless plateSkip), every ring and the other placed brushes. Returns
    /// the first definite hit, the first overlap that rests on an envelope (sink), the closest pass
    /// under 2 (miss), the number of samples taken and the rise.
    /// </summary>
    private static (ToothbrushRackPathHit? Hit, ToothbrushRackPathHit? Sink, ToothbrushRackPathHit? Miss, int D, double A) RaiseResult(
        ToothbrushRackModel m, Ctx c, ToothbrushRackSlot s, ToothbrushRackPoint p, ToothbrushRackHeadState? head, bool plateSkip,
        double rise, CancellationToken token)
    {
        var movers = BrushParts(c, s, p, head);
        var others = c.Slots.Where(o => o.Use && o != s && c.Pt(o.Id) is not null)
            .SelectMany(o => BrushParts(c, o, c.Pt(o.Id)!, m.Heads.GetValueOrDefault(o.Id)).Select(q => (o.Id, Part: q)))
            .ToList();
        var rings = c.Slots.Where(o => c.Pt(o.Id) is not null)
            .Select(o => new PathRing(o.Id, c.Pt(o.Id)!.X, c.Pt(o.Id)!.Y, o.Dt / 2, o.Dt / 2 + c.Rw, c.ZRest - 0.5, c.ZRest + c.Hl))
            .ToList();
        var rack = plateSkip ? [] : m.Parts.Where(q => q.Role == c.Rack && q.Tag is "guide" or "guideTop" or "frame" or "lip" or "divider").ToList();
        ToothbrushRackPathHit? hit = null, sink = null, miss = null;
        int samples = 0;
        foreach (var progress in ToothbrushRackModel.PullProgresses)
        {
            token.ThrowIfCancellationRequested();
            samples++;
            var move = m.PullPose(s.Id, progress, rise).Move;
            foreach (var mv in movers)
            {
                var poly = mv.Poly.Select(v => new CadVector2(v.X + move.X, v.Y + move.Y)).ToArray();
                double z0 = mv.Z0 + move.Z, z1 = mv.Z1 + move.Z;
                void Found(string obstacle, string? other, double amount, double overlap, PathPart? envelope, int index = 0)
                {
                    var env = mv.Envelope ? mv : envelope;
                    var h = new ToothbrushRackPathHit(progress, mv.What == "handleExt" ? "handle" : mv.What, obstacle, other, amount, overlap,
                        env is not null, env?.EnvelopeWhy, env?.EnvelopeDiameter ?? double.NaN, index);
                    if (env is null) hit ??= h;
                    else sink ??= h;
                }
                foreach (var q in rack)
                {
                    double overlap = Math.Min(z1, q.Z1) - Math.Max(z0, q.Z0);
                    if (overlap <= Eps) continue;
                    IReadOnlyList<IReadOnlyList<CadVector2>> holes = q.Holes;
                    // Depth of the deepest interior sample in material, to the nearest boundary.
                    double depth = InteriorSamples(poly).Where(v => ToothbrushRackPolygons.InMaterial(v, q.Outer, holes))
                        .Select(v => holes.Select(h => ToothbrushRackPolygons.Distance(v, h)).Append(ToothbrushRackPolygons.Distance(v, q.Outer)).Min())
                        .DefaultIfEmpty(0).Max();
                    if (depth > 0.01)
                        Found(q.Tag is "guide" or "guideTop" ? "plate" : q.Tag, null, depth, overlap, null, q.Index);
                }
                foreach (var rg in rings)
                {
                    double pen = RingPenetration(poly, z0, z1, rg);
                    if (pen > 0.01) Found("ring", rg.Id, pen, Math.Min(z1, rg.Z1) - Math.Max(z0, rg.Z0), null);
                }
                foreach (var (id, o) in others)
                {
                    if (OverlapGap(z0, z1, poly, o.Z0, o.Z1, o.Poly) is not { } g) continue;
                    string obstacle = o.What == "head" ? "brushHead" : o.What == "handleExt" ? "brushHandleExt" : "brushHandle";
                    if (g.Gap < -0.01) Found(obstacle, id, -g.Gap, g.Overlap, o.Envelope ? o : null);
                    else if (g.Gap < 2 - Eps && (miss is null || g.Gap < miss.Amount))
                        miss = new ToothbrushRackPathHit(progress, mv.What == "handleExt" ? "handle" : mv.What, obstacle, id, g.Gap, g.Overlap);
                }
            }
            // The earliest definite hit ends the path.
            if (hit is not null) break;
        }
        return (hit, sink, hit is null ? miss : null, samples, rise);
    }
}
