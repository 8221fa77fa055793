/*
 * Builds the cable-winder viewport overlay as a lazy stream of two-point reference segments, plus
 * the dashed joint edges for one end and an async gate that waits for a part-set compile.
 * CableWinderReferences reads a resolved model and chooses between a full view and a section view;
 * demo progress shifts where path-based drawing starts, and the parameter values unlock the seat
 * and end markers. Its local helpers feed one another: Sparse thins a polyline, Outline offsets it
 * sideways in XY, Envelope and Truncate select what to draw, and Item wraps each pair of points.
 */
using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    internal static IEnumerable<ViewportReference> CableWinderReferences(
        CableWinderModel model,
        Func<double, double, double, System.Numerics.Vector3> world,
        int? demoProgress,
        bool fullTails,
        bool section = false,
        IReadOnlyDictionary<string, TemplateParameterValue>? values = null)
    {
        // Each segment id is this instance id followed by ".cable." and a key, so keys must differ
        // within one instance to tell segments apart.
        var id = model.Instance;
        var palette = ViewportArtifactPalette.CableWinder;

        // Arrows get a heavier stroke and glow (1.8 and 0.5 against 1.2 and 0.22); both points
        // pass through the caller's world mapping.
        ViewportReference Item(
            string key, TorviNia.Core.Models.CadVector3 a, TorviNia.Core.Models.CadVector3 b, bool arrow)
        {
            return new ViewportReference
            {
                Id = id + ".cable." + key,
                Role = ViewportReferenceRole.Artifact,
                Stroke = palette.Frame,
                Points = new[] { world(a.X, a.Y, a.Z), world(b.X, b.Y, b.Z) },
                StrokeThickness = arrow ? 1.8 : 1.2,
                Glow = arrow ? 0.5 : 0.22,
            };
        }

        // The demo arrow runs from the first payout point to the path point that matches the
        // progress, clamped to the last index. With 101 path points and progress at half of
        // DemoLastProgress, it lands on index 50.
        if (demoProgress is not null && !section)
        {
            yield return Item("sphAwake", model.Payout[0].Position, model.Path[System.Math.Min(
                            (int)System.Math.Round(demoProgress.Value * (model.Path.Count - 1.0) / CableWinderTemplateDefinition.DemoLastProgress),
                            model.Path.Count - 1)].Position, true);
        }

        if (!section)
        {
        yield return Item("payout", model.Payout[0].Position, model.Payout[model.Payout.Count - 1].Position, true);
            yield return Item("spine", model.Spine[0], model.Spine[model.Spine.Count - 1], false);
        }
        // Without a demo, rest-to-path links start at 0. With a demo, they start at the
        // proportional index, which is at least 1. No clamp is needed because the loop bound stops
        // indexes past the end.
        var first = section ? 0 : demoProgress switch
        {
            null => 0,
            _ => Math.Max(1, (int)Math.Round(demoProgress.Value * (model.Path.Count - 1.0) / CableWinderTemplateDefinition.DemoLastProgress)),
        };
        // Without parameter values the pack style is assumed, so every path index is linked. Other
        // styles draw every sixth link.
        var style = values is null
            ? CableWinderTemplateDefinition.WindingStylePack
            : CableWinderTemplateDefinition.StyleKey(
                CableWinderParameterResolver.E(values, "style"));
        for (var i = first; i < model.Path.Count; i += style == CableWinderTemplateDefinition.WindingStylePack ? 1 : 6)
        {
            // Rest and Path are read with the same index, so this loop expects Rest to be at least
            // as long as Path.
            yield return Item("p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), model.Rest[i].Position, model.Path[i].Position, false);
        }

        if (section)
        {
            // The split writes lastSide by reference. The payout split gets its own variable, so
            // only the rest split decides whether the end markers below are drawn.
            var lastSide = 0;
            foreach (var part in CableWinderSectionSplit(model.Rest, ref lastSide).Parts)
            {
                yield return Item("restSplit" + part[0].X.ToString(CultureInfo.InvariantCulture), part[0], part[part.Count - 1], false);
            }

            var payoutSide = 0;
            foreach (var part in CableWinderSectionSplit(model.Payout, ref payoutSide).Parts)
            {
                yield return Item("payoutSplit" + part[0].X.ToString(CultureInfo.InvariantCulture), part[0], part[part.Count - 1], false);
            }

            if (lastSide != 0)
            {
                // Both end markers drop to x = 0 at half the gap between the outline's first Y and
                // the rest start, signed by lastSide, and keep their own Z.
                yield return Item("rmEnd", model.Rest[model.Rest.Count - 1].Position, new CadVector3(0d, lastSide * (model.Outline[0].Y - model.Rest[0].Position.Y) / 2d, model.Rest[model.Rest.Count - 1].Position.Z), false);
                yield return Item("pmEnd", model.Payout[model.Payout.Count - 1].Position, new CadVector3(0d, lastSide * (model.Outline[0].Y - model.Rest[0].Position.Y) / 2d, model.Payout[model.Payout.Count - 1].Position.Z), false);
            }
        }

        // Chord is the index span of each envelope piece: 2 in section, else at least 8. For
        // example, a length of 1.2 with a ChordMaxM of 0.1 gives 12, while 0.5 gives 5, which is
        // raised to 8.
        var chord = section ? 2 : Math.Max(8, (int)Math.Round(model.Length / model.ChordMaxM));
        // Keeps the first and last points, and any interior point where either segment is
        // degenerate, the turn from the last kept point is at least 3 degrees, or that incoming
        // span reaches 8. Collinear runs therefore shrink to one point per 8 units.
        static IReadOnlyList<CadVector3> Sparse(IReadOnlyList<CadVector3> points)
        {
            if (points.Count <= 2)
            {
                return points;
            }

            List<CadVector3> kept = [points[0]];
            var threshold = Math.Cos(3d * Math.PI / 180d);
            for (var i = 1; i < points.Count - 1; i++)
            {
                var previous = kept[kept.Count - 1];
                var current = points[i];
                var next = points[i + 1];
                var aX = current.X - previous.X;
                var aY = current.Y - previous.Y;
                var aZ = current.Z - previous.Z;
                var bX = next.X - current.X;
                var bY = next.Y - current.Y;
                var bZ = next.Z - current.Z;
                var aL = Math.Sqrt(aX * aX + aY * aY + aZ * aZ);
                var bL = Math.Sqrt(bX * bX + bY * bY + bZ * bZ);
                if (aL < 1e-9 || bL < 1e-9 ||
                    (aX * bX + aY * bY + aZ * bZ) / (aL * bL) <= threshold ||
                    aL >= 8)
                {
                    kept.Add(current);
                }
            }

            kept.Add(points[points.Count - 1]);
            return kept;
        }

        // For each point, the tangent comes from its neighbours (clamped at the ends) in XY only.
        // The normal is (-dy, dx)/len, or (1, 0) when the neighbours coincide. Each point is
        // offset by plus and minus sign along that normal, keeping Z. For (0,0),(1,0) with sign
        // 0.5, the two lines are y = 0.5 and y = -0.5.
        IEnumerable<CadVector3[]> Outline(IReadOnlyList<CadVector3> points, double sign)
        {
            var out1 = new CadVector3[points.Count];
            var out2 = new CadVector3[points.Count];
            for (var i = 0; i < points.Count; i++)
            {
                var prev = points[Math.Max(0, i - 1)];
                var next = points[Math.Min(points.Count - 1, i + 1)];
                var dx = next.X - prev.X;
                var dy = next.Y - prev.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                var nx = len < 1e-9 ? 1d : -dy / len;
                var ny = len < 1e-9 ? 0d : dx / len;
                var p = points[i];
                out1[i] = new CadVector3(p.X + nx * sign, p.Y + ny * sign, p.Z);
                out2[i] = new CadVector3(p.X - nx * sign, p.Y - ny * sign, p.Z);
            }

            yield return out1;
            yield return out2;
        }

        IEnumerable<ViewportReference> Envelope(IReadOnlyList<CadVector3> raw, double shell, int gap, string tag)
        {
            // Outside section view, the start index is proportional to demo progress; no progress
            // counts as the last progress. With 20 sparse points, chord 8 and no demo, the start
            // is 11, so only the final piece, 11 to 19, is drawn.
            var pts = section ? raw : Sparse(raw);
            for (var i = section ? 0 : Math.Max(1, (int)Math.Round(
                 (demoProgress ?? CableWinderTemplateDefinition.DemoLastProgress) * (pts.Count - 1 - chord) /
                 CableWinderTemplateDefinition.DemoLastProgress)); i + chord < pts.Count; i += gap)
            {
                foreach (var side in Outline([pts[i], pts[i + chord]], shell))
                {
                    // Each offset line is drawn from the chord start to the chord end in section
                    // view and reversed otherwise.
                    var s = section ? side[0] : side[1];
                    var t = section ? side[1] : side[0];
                    yield return Item(tag + "cStart" + i + "o" + shell, s, t, false);
                }
            }
        }

        // The shell is half the seat's submodel outer size, or 0.0225 when the model has no seat.
        foreach (var item in Envelope(model.Rest, model.Seat?.SubmodelOuterM / 2 ?? 0.0225, CableWinderTemplateDefinition.WindingEnvelopeOuterGap, "rest"))
        {
            yield return item;
        }

        foreach (var item in Envelope(model.Payout, model.Seat?.SubmodelOuterM / 2 ?? 0.0225, CableWinderTemplateDefinition.PayoutEnvelopeGap, "pay"))
        {
            yield return item;
        }

        if (!section && values is not null)
        {
            // The bill box is given by two corners: the origin, and the origin plus length and
            // width at the bill top height. A missing seat turns each term into 0.
            yield return new ViewportReference
            {
                Id = id + ".cable.seat.bill",
                Role = ViewportReferenceRole.Artifact,
                Stroke = palette.Aux,
                Fill = palette.Aux,
                Points = new[]
                {
                    world(model.Seat?.BillOrigin.X ?? 0, model.Seat?.BillOrigin.Y ?? 0, model.Seat?.BillOrigin.Z ?? 0),
                    world(
                        (model.Seat?.BillOrigin.X ?? 0) + (model.Seat?.BillLength ?? 0),
                        (model.Seat?.BillOrigin.Y ?? 0) + (model.Seat?.BillWidth ?? 0),
                        model.Seat?.BillTop ?? 0),
                },
                StrokeThickness = 1d,
                Opacity = 0.35,
            };
        }

        // In section view the whole rest and payout lines are offset by 1, and each side is drawn
        // only between its first two points.
        if (section)
        foreach (var side in Outline(model.Rest, 1))
        {
            yield return Item("outL" + side[0].X.ToString(CultureInfo.InvariantCulture), side[0], side[1], false);
        }

        if (section)
        foreach (var side in Outline(model.Payout, 1))
        {
            yield return Item("payoutL" + side[0].X.ToString(CultureInfo.InvariantCulture), side[0], side[1], false);
        }

        // Seat markers need both parameter values and a seat whose layout reports Ok.
        if (values is not null && model.Seat?.Layout.Ok == true)
        {
            // Walks the polyline until the given length is used up, ending on an interpolated
            // point. For (0,0,0),(1,0,0),(3,0,0) and length 2, it keeps the first two points and
            // then adds (2,0,0) at u = 0.5. A non-positive length keeps only the first point, and
            // a length beyond the total keeps the whole line.
            static IReadOnlyList<CadVector3> Truncate(IReadOnlyList<CadVector3> points, double length)
            {
                var kept = new List<CadVector3> { points[0] };
                var remain = Math.Max(0, length);
                for (var i = 1; i < points.Count && remain > 0; i++)
                {
                    var a = points[i - 1];
                    var b = points[i];
                    var step = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) +
                                         (b.Z - a.Z) * (b.Z - a.Z));
                    if (step <= remain)
                    {
                        kept.Add(b);
                        remain -= step;
                    }
                    else
                    {
                        var u = remain / step;
                        kept.Add(new CadVector3(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u,
                                                a.Z + (b.Z - a.Z) * u));
                        break;
                    }
                }

                return kept;
            }

            yield return Item("seatRotation", new CadVector3(0.07, 0d, 0d), new CadVector3(0.07, 0d, 0.0075), false);
            // Each kept rest point gets a tick down to the Z axis at its own height. The payout
            // below marks only its cut end.
            foreach (var cut in Truncate(model.Rest, model.Seat?.RestWindingStationLength ?? 0.4 * System.Math.PI))
            {
                yield return Item("rmStation" + cut.X.ToString(CultureInfo.InvariantCulture), cut, new CadVector3(0d, 0d, cut.Z),
                    false);
            }

            var pay = Truncate(model.Payout, model.Seat?.PayoutWindingStationLength ?? 0.45 * Math.PI);
            yield return Item("pmStation", pay[pay.Count - 1], new CadVector3(0d, 0d, pay[pay.Count - 1].Z), false);

            foreach (var end in CableWinderTemplateDefinition.Ends)
            {
                var on = CableWinderParameterResolver.B(values, $"{end}.on");
                // The power-cord tail is treated as one band with no pair. Other ends use the
                // seat's bands beneath them, or none. Ring offsets are passed only when there are
                // more than two bands.
                var pairs =
                    end == PowerCordTail ? [new SubmodelBand(null, end)] : model.Seat?.BandsBeneath(end) ?? [];
                foreach (var pair in pairs)
                {
                    var ring = CableWinderRing.Make(model, end, true, 0d, pairs.Length > 2 ? pair.OuterPos : null);
                    var sel = ring.Count - 1;
                    // Scans back from the ring's end for the last segment whose Y change exceeds
                    // 1e-6 times its squared length. If there is none, sel ends at 0.
                    for (; sel >= 1; sel--)
                    {
                        var a = ring[sel - 1];
                        var b = ring[sel];
                        var dx = b.X - a.X;
                        var dy = b.Y - a.Y;
                        var dz = b.Z - a.Z;
                        var len = dx * dx + dy * dy + dz * dz;
                        if (Math.Abs(dy) > 1e-6 * len)
                        {
                            break;
                        }
                    }

                    yield return Item(end + pair.End + "turn",
                        new CadVector3(0, 0, ring[sel].Z),
                        new CadVector3(0.02, 0d, ring[sel].Z), false);
                    yield return Item(end + pair.End + "ctrl",
                        new CadVector3(ring[sel].X - 0.04, 0d, ring[sel].Z),
                        new CadVector3(ring[sel].X - 0.02, 0d, ring[sel].Z), false);
                }
            }
        }

        // This uses the same span rule as the chord above. Opening pieces step every 12 path
        // indexes and read the seat's jaw size on every step.
        var opening = section ? 2 : Math.Max(8, (int)Math.Round(model.Length / model.ChordMaxM));
        for (var start = section ? 0 : Math.Max(
            1,
            (int)Math.Round(
                (demoProgress ?? CableWinderTemplateDefinition.DemoLastProgress) *
                (model.Path.Count - 1 - opening) /
                CableWinderTemplateDefinition.DemoLastProgress));
             start + opening < model.Path.Count;
             start += 12)
        {
            foreach (var item in Outline([model.Path[start], model.Path[start + opening]],
                                         model.Seat!.JawOuterM - 0.007))
            {
                yield return Item("open" + start + "o", item[0], item[1], false);
            }
        }

        // Collars outline the thinned rest at 0.03 and the thinned payout at 0.015, each side
        // drawn between its first two points.
        foreach (var item in Outline(Sparse(model.Rest), 0.03))
        {
            yield return Item("rmCollar" + item[0].X.ToString(CultureInfo.InvariantCulture), item[0], item[1], false);
        }

        foreach (var item in Outline(Sparse(model.Payout), 0.015))
        {
            yield return Item("pmCollar" + item[0].X.ToString(CultureInfo.InvariantCulture), item[0], item[1], false);
        }
    }

    /// <summary>
    /// Builds the rest ring, payout tail and jaw ring for one end from the cached model of these
    /// values. It yields two dashed edges from the tail's last point to the first point of the rest
    /// ring and of the jaw ring.
    /// </summary>
    internal static IEnumerable<(CadVector3[] Pts, bool Dash)> CableWinderJointEdges(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string end,
        CableWinderTail tail, CadVector3 offset)
    {
        var rest = CableWinderRing.Make(
            TorviNia.Core.Templates.CableWinderParameterResolver.TryCached(values)!,
            end, true, 0d, offset);
        var payout = CableWinderRing.Tail(
            TorviNia.Core.Templates.CableWinderParameterResolver.TryCached(values)!, end, tail.Seg,
            tail.Row, tail.Pos, offset);
        var jaw = CableWinderJaw.Ring(
            TorviNia.Core.Templates.CableWinderParameterResolver.TryCached(values)!, end, "B",
            tail.Row, tail.Pos, offset);

        yield return ([payout[^1], rest[0]], true);
        yield return ([payout[^1], jaw[0]], true);
    }

    /// <summary>
    /// Returns false if the compile move fails to start; the failure text is built from the action.
    /// Otherwise it polls every 20 ms and returns true only once the session stops reporting the
    /// instance's compile as pending.
    /// </summary>
    private async Task<bool> EnsureCableWinderReadyAsync(Guid instanceId, string action)
    {
        if (!await TryExecuteAsync(
                session => session.MoveCompile(instanceId, Brinelor.Desktop.Cad.CadDesignCompileIntent.CableWinder, action),
                this.Msg("CableWinder.Err.CompileStart", action), t => t))
        {
            return false;
        }

        while (_session.GetPartSetCompilePending(instanceId))
        {
            await Task.Delay(TimeSpan.FromMilliseconds(20));
        }

        return true;
    }
}
