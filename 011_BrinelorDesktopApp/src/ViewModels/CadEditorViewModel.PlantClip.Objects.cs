/*
 * Builds plant-clip reference geometry as point lists, each with a closed-loop flag, an optional
 * label and an optional "danger" state. Plant and stake references become clipped vertical
 * profiles, built strap loops become hull rings with head boxes, and an enabled obstacle becomes a
 * box. Given a progress value, ids the path pose reports at that step mark their objects as
 * danger.
 */
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public static IEnumerable<(CadVector3[] Points, bool Loop, string? Label, string? State)> PlantClipObjects(PlantClipModel model,
        int? progress = null)
    {
        var shape = model.Shape;
        var refs = model.References;
        if (shape is null || refs is null)
            yield break;

        // Without progress no id counts as hit, so danger then comes only from status and model
        // results.
        IReadOnlyList<string> hitIds = progress is null ? Array.Empty<string>() : model.PathPose(progress.Value).Ids;

        bool Hit(string id) => hitIds.Contains(id);

        // Profiles are clipped to a band from -1.5 B to 2.5 B; with B = 10 that is -15 to 25.
        var upper = 2.5 * shape.B;
        var lower = -1.5 * shape.B;
        foreach (var a in new[] { refs.Plant, refs.Stake })
        {
            if (!a.Use || a.C is not (var cx, var cy))
                continue;
            var kind = a.Kind;
            var state = model.Status[kind].State == "bad" || Hit(kind) ? "danger" : null;
            foreach (var (type, y0, y1, dx, span, _) in a.Profile())
            {
                var lo = Math.Max(y0, lower);
                var hi = Math.Min(y1, upper);
                // Segments whose clipped height is within the tolerance are skipped, avoiding
                // degenerate outlines.
                if (hi - lo <= SplitCollarAxisRotationTolerance)
                    continue;
                var tag = type is "node" or "cap"
                    ? $"PlantClip.Ref.Spec.{kind}"
                    : $"PlantClip.Ref.Axis.{kind}";
                // The labelled circle sits at height B when the clipped span overlaps 0..B, else
                // at its top: with B = 10, span 2..8 gives 8 and span 12..20 gives 20.
                var bExtent = Math.Max(lo, 0) <= Math.Min(hi, shape.B)
                    ? Math.Clamp(shape.B, lo, hi)
                    : hi;
                yield return (PlantClipXYPt(cx, cy, dx, bExtent),
                    true, UiTexts.Format(tag, PcMm3(span)), state);
                // The unlabelled circle sits at the span height nearest 0, and two vertical lines
                // at x offsets ±dx complete the outline.
                yield return (PlantClipXYPt(cx, cy, dx, Math.Clamp(0, lo, hi)), true, null, state);
                yield return (new[] { new CadVector3(cx - dx, cy, lo), new CadVector3(cx - dx, cy, hi) },
                    false, null, state);
                yield return (new[] { new CadVector3(cx + dx, cy, lo), new CadVector3(cx + dx, cy, hi) },
                    false, null, state);
            }

            if (kind == "plant" && a.Dg is { } dg &&
                a.DgState is "held" or "ok")
            {
                // Circle of diameter dg at half height B; danger when the goal state is ok yet the
                // goal is below -1e-7.
                yield return (PlantClipXYPt(cx, cy, dg / 2, shape.B / 2), true,
                    UiTexts.Format("PlantClip.Ref.GoalAxis", PcMm3(dg)),
                    (model.Plant.GoalState is ("ok", _) && model.Plant.Goal is (< -1e-7, _)) ? "danger" : null);
            }
        }

        if (model.Strap.Use && refs.Strap.Known)
        {
            foreach (var loop in model.Loops)
            {
                // Skipping here also drops the loop's head box.
                if (!loop.Built)
                    continue;
                {
                    var zMid = (loop.Zb.Item1 + loop.Zb.Item2) / 2;
                    var hull = PlantClipHullRing(loop.Hull, refs.Strap.T / 2);
                    var ring = hull.Select(p => new CadVector3(p.X, p.Y, zMid)).ToArray();
                    yield return (ring, true,
                        UiTexts.Format("PlantClip.Ref.Strap", UiTexts[PlantClipArgKey("loopShort." + loop.Id)]),
                        loop.HeadHits.Count > 0 ? "danger" : null);
                }
                if (loop.Head is { } head)
                {
                    var (x, y, w, d) = head.Rect;
                    foreach (var obj in PlantClipBox(x, y, w, d, head.Z.Item1, head.Z.Item2,
                                 UiTexts["PlantClip.Ref.Head"],
                                 loop.HeadHits.Count > 0 ? "danger" : null))
                        yield return obj;
                }
            }
        }

        if (refs.Obstacle is { Use: true, Box: (var ox, var oy, var ow, var od, var oz0, var oz1) })
        {
            foreach (var obj in PlantClipBox(ox, oy, ow, od, oz0, oz1,
                         UiTexts["PlantClip.Ref.Obstacle"],
                         Hit("ob") ? "danger" : null))
                yield return obj;
        }
    }

    /// <summary>
    /// 64 points on a circle of radius dy around (cx, cy) at height z, starting at angle π, the
    /// point at cx - dy.
    /// </summary>
    private static CadVector3[] PlantClipXYPt(double cx, double cy, double dy, double z) =>
        Enumerable.Range(0, 64)
            .Select(i => Math.PI + 2 * Math.PI * i / 64)
            .Select(t => new CadVector3(cx + dy * Math.Cos(t), cy + dy * Math.Sin(t), z))
            .ToArray();
}
