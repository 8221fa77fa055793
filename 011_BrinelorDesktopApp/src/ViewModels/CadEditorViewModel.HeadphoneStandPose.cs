/*
 * Builds the wireframe for the headphone stand view as a lazy sequence of edge tuples. It draws
 * one reference surface first (clamp wall boxes, a wall plane or a padded base rectangle), then
 * each reference solid moved by the install pose, then the headphone band and parts at the pick,
 * install or rest pose. Only the first edge of each object carries a label from
 * HeadphoneStandArgumentText, and the last flag marks reference parts the install sweep has hit or
 * headphone parts that collide.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using TorviNia.Importing.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Avalonia;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>헤드폰 스탠드 화면 현재 자세. argument 표시와 충돌 대상을 같은 자세로 그린다.</summary>
    private static IEnumerable<(CadVector3[] Pts, bool Tri, string? Cap, bool Bad)> HeadphoneStandPose(
        HeadphoneStandModel model, string viewMode, int pickProgress, int installProgress)
    {
        // Print mode yields nothing at all, not even the reference surface.
        if (viewMode == "print")
            yield break;
        var installPose = viewMode == "install" ? model.InstallPose(installProgress) : null;
        // Collects the movers of sweep hits reached so far; the 0.0001 tolerance keeps a hit
        // recorded exactly at the current progress from being lost to rounding.
        var sweepHits = installPose != null && model.Install != null
            ? model.Install.Hits.Where(h => h.Progress <= installProgress + 0.0001).Select(h => h.Mover).ToHashSet()
            : new HashSet<string>();
        var clamp = model.Clamp;
        if (clamp != null)
        {
            // Clip limits for the wall boxes: the deeper of NeedDepth and YTip plus 25, and half
            // the clamp width plus 25, so W = 60 gives ±55.
            var halfClampDepth = Math.Max(clamp.NeedDepth, clamp.YTip) + 25;
            var clampWidth = clamp.W / 2 + 25;
            foreach (var obstacle in model.Obstacles.Where(o => o.Kind == "wallA"))
            {
                var b = obstacle.Solid.Bounds;
                var first = true;
                // Each wallA box is cut to ±clampWidth on the first axis and to -2 through
                // halfClampDepth on the second, keeping its own third-axis bounds.
                foreach (var (pts, tri) in HphBoxEdges(
                             Math.Max(b[0], -clampWidth),
                             Math.Min(b[1], clampWidth),
                             Math.Max(b[2], -2),
                             Math.Min(b[3], halfClampDepth),
                             b[4],
                             b[5]))
                {
                    // The label goes on the first edge only, so each obstacle is captioned once.
                    yield return (pts, tri, first ? HeadphoneStandArgumentText(obstacle.Who) : null, false);
                    first = false;
                }
            }
        }
        else if (model.Wall != null)
        {
            // The wall quad lies in the y = 0 plane with 20 added on each side and 15 above and
            // below; Wp = 100 and Hp = 200 give x = ±70 and z from -15 to 215.
            var halfWidth = model.Wall.Wp / 2 + 20;
            yield return ([
                new(-halfWidth, 0, -15),
                new(halfWidth, 0, -15),
                new(halfWidth, 0, model.Wall.Hp + 15),
                new(-halfWidth, 0, model.Wall.Hp + 15)
            ], true, HeadphoneStandArgumentText(HeadphoneStandParameterResolver.Fragment("ref.wall")), false);
        }
        else if (model.BaseOutline is { } outline)
        {
            // The base outline's planar bounds are padded by 20 on every side at z = 0.
            var (minX, maxX, minY, maxY) = HeadphoneStandPlanar.Bounds(outline);
            yield return ([
                new(minX - 20, minY - 20, 0),
                new(maxX + 20, minY - 20, 0),
                new(maxX + 20, maxY + 20, 0),
                new(minX - 20, maxY + 20, 0)
            ], true, HeadphoneStandArgumentText(HeadphoneStandParameterResolver.Fragment("ref.top")), false);
        }

        foreach (var reference in model.References)
        {
            // Placeholder references are not drawn.
            if (reference.Placeholder)
                continue;
            var offset = new CadVector3(0, 0, 0);
            if (installPose != null)
            {
                // Style S02 moves each part by its kind, and unknown kinds stay put; other styles
                // move only head and shank, back along y by ScrewDy.
                if (model.Style == "S02")
                {
                    offset = reference.Kind switch
                    {
                        "softU" => new CadVector3(0, installPose.BodyDy, 0),
                        "nut" => new CadVector3(installPose.NutDx, installPose.BodyDy, 0),
                        "rod" or "knob" =>
                            new CadVector3(0, installPose.BodyDy, installPose.TipDz),
                        "softL" =>
                            new CadVector3(installPose.PadDx, installPose.PadDy, installPose.PadDz),
                        _ => new CadVector3()
                    };
                }
                else if (reference.Kind is "head" or "shank")
                {
                    offset = new CadVector3(0, -installPose.ScrewDy, 0);
                }
            }

            // Flags this reference if the sweep so far has hit its mover.
            var changed = sweepHits.Contains(reference.Who);
            var first = true;
            foreach (var (pts, tri) in HphSolidEdges(reference.Solid.Move(offset)))
            {
                yield return (pts, tri, first ? HeadphoneStandArgumentText(reference.Who) : null, changed);
                first = false;
            }
        }

        (double, double)? state = viewMode == "pick"
            ? model.PickPose(pickProgress)
            : viewMode == "install"
                ? installPose?.HeadphoneDy is { } headphoneDy
                    ? (headphoneDy, installPose.HeadphoneDz.GetValueOrDefault())
                    : ((double, double)?)null
                : (0.0, 0.0);
        // State is null in install mode when the pose has no HeadphoneDy, which ends the sequence
        // just as HeadphoneState "none" does; modes other than pick and install use the rest pose
        // (0, 0).
        if (state is not { } pose || model.HeadphoneState == "none")
            yield break;
        var headphone = model.HeadphoneModel(pose.Item1, pose.Item2, 0);
        // Pick and install test the moving headphone along "path"; the rest view reuses the stored
        // RestHits.
        var hits = viewMode is "pick" or "install"
            ? model.Collide(headphone, "path").Select(h => h.Part).ToHashSet()
            : model.RestHits.Select(h => h.Part).ToHashSet();
        var bandLine = headphone.BandLine;
        // A band line needs at least two points to form an edge.
        if (bandLine != null && bandLine.Count > 1)
        {
            var changed = hits.Contains(HeadphoneStandParameterResolver.Fragment("hp.band"));
            // Three parallel copies of the band are shifted along x by 0 and ±half BandWidth (30
            // gives 0, -15 and 15), with the centre copy alone labelled.
            foreach (var off in new[] { 0, -headphone.BandWidth / 2, headphone.BandWidth / 2 })
            {
                yield return (bandLine.Select(p => new CadVector3(p.X + off, 0, p.Y)).ToArray(), false,
                    off == 0 ? HeadphoneStandArgumentText(HeadphoneStandParameterResolver.Fragment("hp.band")) : null, changed);
            }
        }

        // Parts without a solid are skipped.
        foreach (var part in headphone.Parts.Where(p => p.Solid != null))
        {
            var first = true;
            foreach (var (pts, tri) in HphSolidEdges(part.Solid!))
            {
                yield return (pts, tri, first ? HeadphoneStandArgumentText(part.Who) : null,
                    hits.Contains(part.Who));
                first = false;
            }
        }
    }
}
