using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        private static IEnumerable<ViewportReference> CableWinderReferences(
            CableWinderModel model,
            Func<double, double, double, Vector3> world,
            int? demoProgress,
            bool section,
            bool fullTails,
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            var pieces = model.Path?.Pieces;
            if (pieces == null || pieces.Count <= 0)
            {
                yield break;
            }

            var r = model.D / 2d;
            // Without a demo value the model is drawn as finished, at progress 100.
            var progress = demoProgress.GetValueOrDefault(100);
            var clashes = model.Path.Clash?.Hits.Select(hit => hit.Point).ToArray() ?? Array.Empty<CadVector3>();
            var total = pieces.Sum(piece => piece.Length);
            // Demo progress runs 0–100: 0–5 inserts end A, 5–95 reveals the cable by length, and
            // 95–100 inserts end B. For example, with total 900 and progress 50, shownLength is
            // 900 * 45 / 90 = 450. At 95 or above the whole path shows.
            var shownLength = progress >= 95
                ? double.PositiveInfinity
                : progress >= 5 ? total * (progress - 5) / 90d : 0d;
            var turns = pieces.Where(piece => piece.Kind == "turn").ToList();
            // Thins drawn turns to about 80. For example, 200 turns give stride 3, so every third
            // turn is drawn plus the last one.
            var stride = Math.Max(1, (int)Math.Ceiling(turns.Count / 80d));
            var drawnTurns = new HashSet<CableWinderPiece>(turns.Where((_, index) => index % stride == 0 || index == turns.Count - 1));
            // Before 5 the A clip is offset by its partial insertion, scaled 0–1 from progress /
            // 5. From then on the offset is zero.
            var insertA = progress >= 5 ? default(CadVector3) : model.InsertOffset("A", progress / 5d).Item1;
            // The B clip only moves between 95 and 100. At exactly 95 and at 100 it sits at zero
            // offset.
            var insertB = progress <= 95 || progress >= 100 ? default(CadVector3) : model.InsertOffset("B", (progress - 95) / 5d).Item1;
            var travelled = 0d;
            var cableLabel = UiTexts["CableWinder.Dim.Cable"];
            var sectionPoints = new List<CadVector3>();
            var sectionIndex = 0;

            foreach (var piece in pieces)
            {
                var length = piece.Length;
                // Clip A is always shown, while clip B only appears from 95. Every other piece
                // shows once the demo passes 5, as long as its start lies before the revealed
                // length.
                var visible = piece.Kind switch
                {
                    "clipA" => true,
                    "clipB" => progress >= 95,
                    _ => progress >= 5 && travelled < shownLength,
                };
                // A hidden or skipped piece resets the section index, so a cut state never carries
                // across a gap in the drawn line.
                if (!visible || piece.Kind == "turn" && !drawnTurns.Contains(piece))
                {
                    sectionIndex = 0;
                }
                else
                {
                    IReadOnlyList<CadVector3> points = piece.Points;
                    var isClip = piece.Kind == "clipA" || piece.Kind == "clipB";
                    // Only the piece that straddles the revealed length is cut short. Clips are
                    // always drawn whole.
                    if (!isClip && travelled + length > shownLength)
                    {
                        points = CableWinderTruncate(points, shownLength - travelled);
                    }
                    var offset = piece.Kind == "clipA"
                        ? insertA
                        : piece.Kind == "clipB" ? insertB : default(CadVector3);
                    IReadOnlyList<CadVector3> moved = [.. points.Select(point => new CadVector3(point.X + offset.X, point.Y + offset.Y, point.Z + offset.Z))];
                    IReadOnlyList<IReadOnlyList<CadVector3>> runs = [moved];
                    if (section)
                    {
                        // The section split returns the runs that stay visible and the centres
                        // where the cut crosses the cable. The crossing centres get rings later.
                        var split = CableWinderSectionSplit(moved, ref sectionIndex);
                        runs = split.Item1;
                        foreach (var point in split.Item2)
                        {
                            sectionPoints.Add(point);
                        }
                    }

                    foreach (var run in runs)
                    {
                        var shown = CableWinderSparse(run).ToArray();
                        // Thinning can leave fewer than two points, and a single point cannot form
                        // a line.
                        if (shown.Length < 2)
                        {
                            continue;
                        }
                        // A run counts as clashing when any drawn point lies within one cable
                        // radius of a clash hit. Squared distances are compared, so no root is
                        // taken.
                        var clashing = clashes.Any(hit => shown.Any(point =>
                            (point.X - hit.X) * (point.X - hit.X)
                            + (point.Y - hit.Y) * (point.Y - hit.Y)
                            + (point.Z - hit.Z) * (point.Z - hit.Z) <= r * r));
                        var tone = clashing ? "danger" : null;
                        yield return new ViewportReference(shown.Select(point => world(point.X, point.Y, point.Z)).ToArray(), false, cableLabel)
                        {
                            Tone = tone,
                        };
                        // The cable label goes only on the first drawn run.
                        cableLabel = null;

                        foreach (var outline in CableWinderOutline(shown, r))
                        {
                            // Each outline starts its own section index, so its split does not
                            // depend on the cable run's state.
                            var outlineIndex = 0;
                            IReadOnlyList<IReadOnlyList<CadVector3>> parts;
                            if (!section)
                            {
                                parts = [outline];
                            }
                            else
                            {
                                parts = CableWinderSectionSplit(outline, ref outlineIndex).Item1;
                            }
                            foreach (var part in parts)
                            {
                                yield return new ViewportReference(part.Select(point => world(point.X, point.Y, point.Z)).ToArray(), false, null)
                                {
                                    Tone = tone,
                                };
                            }
                        }
                    }
                }
                travelled += length;
            }

            foreach (var end in CableWinderTemplateDefinition.Ends)
            {
                // The B tail stays hidden until the demo reaches 95, matching clip B.
                if (end == "B" && progress < 95)
                {
                    continue;
                }
                var tail = model.Tail(end, fullTails);
                if (tail == null)
                {
                    continue;
                }
                var tailPoints = tail.Points;
                if (tailPoints == null || tailPoints.Count < 2)
                {
                    continue;
                }
                // Tails follow their clip's insertion offset, so they stay attached during the
                // demo.
                var offset = end == "A" ? insertA : insertB;
                IReadOnlyList<CadVector3> moved = [.. tail.Points.Select(point => new CadVector3(point.X + offset.X, point.Y + offset.Y, point.Z + offset.Z))];
                IReadOnlyList<IReadOnlyList<CadVector3>> runs = [moved];
                var tailIndex = 0;
                if (section)
                {
                    var split = CableWinderSectionSplit(moved, ref tailIndex);
                    runs = split.Item1;
                    foreach (var point in split.Item2)
                    {
                        sectionPoints.Add(point);
                    }
                }
                var label = fullTails
                    ? UiTexts.Format(
                        tail.Partial ? "CableWinder.Dim.TailPartial" : "CableWinder.Dim.Tail",
                        end,
                        CableWinderParameterResolver.F(Math.Round(tail.Length, 1)))
                    : null;
                foreach (var run in runs.Where(run => run.Count >= 2))
                {
                    yield return new ViewportReference(run.Select(point => world(point.X, point.Y, point.Z)).ToArray(), false, label);
                    // Only the first run of a tail carries the length label.
                    label = null;
                }

                // Joint edges are skipped in section view and are drawn only for full tails or
                // during a demo.
                if ((fullTails || demoProgress.HasValue)
                    && !section
                    && values != null
                    && CableWinderParameterResolver.B(values, "j" + end + ".on"))
                {
                    foreach (var (edge, closed) in CableWinderJointEdges(values, end, tail, offset))
                    {
                        yield return new ViewportReference(edge.Select(point => world(point.X, point.Y, point.Z)).ToArray(), closed, null);
                    }
                }
            }

            // Rings are emitted last, after all cable and tail lines, and use the same radius test
            // as the cable runs.
            foreach (var centre in sectionPoints)
            {
                var clashing = clashes.Any(hit =>
                    (centre.X - hit.X) * (centre.X - hit.X)
                    + (centre.Y - hit.Y) * (centre.Y - hit.Y)
                    + (centre.Z - hit.Z) * (centre.Z - hit.Z) <= r * r);
                // This is a 24-segment ring in the X–Z plane around the cut centre, at constant Y.
                var ring = Enumerable.Range(0, 24)
                    .Select(i =>
                    {
                        var angle = i * Math.PI * 2d / 24d;
                        return world(centre.X + r * Math.Cos(angle), centre.Y, centre.Z + r * Math.Sin(angle));
                    })
                    .ToArray();
                yield return new ViewportReference(ring, true, null)
                {
                    Tone = clashing ? "danger" : null,
                };
            }
        }
    }
}
