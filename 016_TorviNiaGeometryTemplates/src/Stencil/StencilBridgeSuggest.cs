/*
 * Proposes straight bridges that tie unconnected stencil islands to other material, one island per
 * round. Each round rebuilds a StencilModel from a working copy of the spec, takes the first
 * island that is neither connected nor already failed, and asks BestFor for the lowest-scoring
 * bridge. That bridge is appended to the working spec so the next rebuild sees its effect. Islands
 * with no usable bridge are remembered as failed, and islands still open at the round cap are
 * reported with reason "rounds". The result carries the proposals, the final id counter and the
 * unresolved islands.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Globalization;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Deterministic bridge suggestion that connects floating stencil islands.
/// </summary>
public static class StencilBridgeSuggest {
    /// <summary>
    /// Rounds that record a failure also count, so at most 24 islands get a bridge or a failure
    /// before the rest are cut off.
    /// </summary>
    private const int MaxRounds = 24;
    /// <summary>
    /// Caps how many spaced nearest-point pairs BestFor turns into bridge rectangles per island.
    /// </summary>
    private const int MaxCandidates = 14;

    public static StencilBridgeSuggestion Suggest(StencilSpec spec, StencilTextInputs? text = null, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(spec);
        // A non-positive default width falls back to 2.0; eng is the depth a bridge end reaches
        // into a piece, for example w = 5 gives 2.5 and w = 1 gives 1.
        var w = spec.BridgeList.DefaultWidth > 0 ? spec.BridgeList.DefaultWidth : 2.0;
        var eng = Math.Max(1.0, w / 2.0);
        // Starting no lower than the item count keeps new numbers past the existing bridges.
        var counter = Math.Max(spec.BridgeList.Counter, spec.BridgeList.Items.Count);
        var ids = spec.BridgeList.Items.Select(b => b.Id).ToHashSet(StringComparer.Ordinal);
        var list = new List<StencilBridge>(spec.BridgeList.Items);
        var lines = new List<StencilBridgeProposal>();
        var cur = spec;
        var failed = new Dictionary<string, StencilBridgeUnresolved>(StringComparer.Ordinal);
        var deadline = new List<StencilBridgeUnresolved>();
        StencilModel? last = null;
        // The loop ends only through a break: no material, no open targets, or the round cap.
        for (var round = 0; ; round++) {
            token.ThrowIfCancellationRequested();
            var m = StencilModel.Build(cur, text, token);
            // Without material the loop stops and last keeps the previous model, or null on the
            // first round.
            if (!m.HasMaterial) {
                break;
            }

            last = m;
            var targets = m.Islands
                .Where(k => !k.Connected && !failed.ContainsKey(k.Key))
                .ToArray();
            if (targets.Length == 0) {
                break;
            }

            if (round >= MaxRounds) {
                deadline.AddRange(targets.Select(k => new StencilBridgeUnresolved(k.Key, k.Name, "rounds")));
                break;
            }

            // Only one island is bridged per round, because one new bridge may connect other
            // islands too and the model must be rebuilt before the next choice.
            var ik = targets[0];
            var best = BestFor(m, ik, w, eng, out var reason);
            if (best is null) {
                // The failed island is left out of later target lists; continue rebuilds from the
                // same spec.
                failed[ik.Key] = new StencilBridgeUnresolved(ik.Key, ik.Name, reason);
                continue;
            }

            // Increments until the id is unused, for example counter 3 with "b4" taken yields
            // "b5".
            do {
                counter++;
            } while (!ids.Add("b" + counter.ToString(CultureInfo.InvariantCulture)));
            var bid = "b" + counter.ToString(CultureInfo.InvariantCulture);
            // Falls back to the identity frame when no anchor frame is found.
            var frame = StencilMaterial.AnchorFrame(ik.Key, cur, m.Parts) ?? StencilFrame.Identity;
            var bridge = StencilBridge.Create(bid, best.Cx, best.Cy, best.Ang, best.Len, w, "suggest",
                new StencilAnchor(ik.Key, best.ToRoot ? "root" : "island", frame));
            var why = StencilParameterResolver.Phrase("suggest.why", ik.Name,
                StencilParameterResolver.Phrase(best.ToRoot ? "suggest.root" : "suggest.other"),
                StencilParameterResolver.R(best.Gap, 2),
                StencilParameterResolver.R(best.DepthIsland, 2),
                StencilParameterResolver.R(best.DepthTarget, 2),
                StencilParameterResolver.R(best.Width, 3));
            // Counts the entries StencilBridges.Occlusion returns for this placement against
            // m.GIn.
            var occ = StencilBridges.Occlusion(
                    new StencilBridgePlacement(best.Cx, best.Cy, best.Ang, best.Len, w), m.GIn).Length;
            lines.Add(new StencilBridgeProposal(bridge, ik.Key, ik.Name, best.ToRoot, best.Gap, best.DepthIsland,
                best.DepthTarget, best.Width, occ, why));
            list.Add(bridge);
            // The with-copy replaces the items and counter so the next StencilModel.Build includes
            // every bridge so far.
            cur = cur with {
                BridgeList = cur.BridgeList with {
                    Items = list.ToArray(),
                    Counter = counter,
                },
            };
        }

        var unresolved = new List<StencilBridgeUnresolved>();
        // A failed island is reported only if the last model still shows it unconnected (or none
        // was built), so a later bridge that connected it drops it.
        unresolved.AddRange(failed.Values.Where(u => last is null || last.Islands.Any(k => k.Key == u.Island && !k.Connected)));
        unresolved.AddRange(deadline);
        return new StencilBridgeSuggestion(lines.AsReadOnly(), counter, unresolved.ToArray());
    }

    /// <summary>
    /// Returns null with reason "noTarget" when no piece lies in another component, or "noFit" when
    /// no candidate survives the checks.
    /// </summary>
    private static Candidate? BestFor(StencilModel m, StencilIslandState ik, double w, double eng, out string reason) {
        reason = "noFit";
        // Targets are the other base pieces whose representative point falls in a different
        // MePieces component; a point inside none gives -1.
        var targets = Enumerable.Range(0, m.BasePieces.Count).Where(j => j != ik.Index)
            .Select(j => (Piece: m.BasePieces[j], C: SafeIdx(m, V(m, j)))).Where(t => t.C != ik.Component)
            .ToArray();
        if (targets.Length == 0) {
            reason = "noTarget";
            return null;
        }

        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> ik0 = CookieCutterPlanar.ToRings(ik.Region);
        var srcs = new List<CookieCutterPoint>();
        foreach (var ring in ik0) {
            // Thins long rings to about 160 vertices and adds each edge midpoint, for example 480
            // vertices give step 3 and 320 sample points.
            var step = Math.Max(1, ring.Count / 160);
            for (var i = 0; i < ring.Count; i += step) {
                srcs.Add(ring[i]);
                var b = ring[(i + 1) % ring.Count];
                srcs.Add(new CookieCutterPoint((ring[i].X + b.X) / 2.0, (ring[i].Y + b.Y) / 2.0));
            }
        }

        var tr = targets.Select(t => (t.Piece, t.C, Rings: CookieCutterPlanar.ToRings(t.Piece.Region))).ToArray();
        var near = new List<(CookieCutterPoint P, CookieCutterPoint Q, double D, CookieCutterPiece T, int Ci)>();
        foreach (var o in srcs) {
            var d = double.PositiveInfinity;
            var q = default(CookieCutterPoint);
            CookieCutterPiece? to = null;
            var ci = -1;
            foreach (var (piece, c, rings) in tr) {
                foreach (var r0 in rings) {
                    for (var i = 0; i < r0.Count; i++) {
                        var a = r0[i];
                        var bp = r0[(i + 1) % r0.Count];
                        var dx = bp.X - a.X;
                        var dy = bp.Y - a.Y;
                        var l2 = dx * dx + dy * dy;
                        // Projects the sample onto the segment, clamped to its ends; a near-zero
                        // segment uses its start point.
                        var tt = l2 < 1e-30 ? 0.0 : Math.Clamp(((o.X - a.X) * dx + (o.Y - a.Y) * dy) / l2, 0.0, 1.0);
                        var px = a.X + tt * dx;
                        var py = a.Y + tt * dy;
                        var dd = Math.Sqrt((px - o.X) * (px - o.X) + (py - o.Y) * (py - o.Y));
                        if (dd < d) {
                            d = dd;
                            q = new CookieCutterPoint(px, py);
                            to = piece;
                            ci = c;
                        }
                    }
                }
            }

            // Samples already touching another piece (gap 1e-6 or less) produce no candidate.
            if (to is not null && d > 1e-6) {
                near.Add((o, q, d, to, ci));
            }
        }

        var uniq = new List<(CookieCutterPoint P, CookieCutterPoint Q, double D, CookieCutterPiece T, int Ci)>();
        // Nearest pairs come first, and a pair is skipped when its island point lies within one
        // bridge width of a kept one.
        foreach (var c in near.OrderBy(c => c.D)) {
            if (uniq.Count >= MaxCandidates) {
                break;
            }

            if (!uniq.Any(o => Dist(o.P, c.P) < w)) {
                uniq.Add(c);
            }
        }

        Candidate? best = null;
        foreach (var ch in uniq) {
            // u points from the island toward the target and n is its left normal, used for
            // lateral probes.
            var (ux, uy) = ((ch.Q.X - ch.P.X) / ch.D, (ch.Q.Y - ch.P.Y) / ch.D);
            var (nx, ny) = (-uy, ux);

            // Tries shrinking depths and returns the first whose six probes (half and full depth,
            // at -0.4w, 0 and 0.4w sideways) all lie in the piece, otherwise 0.
            double Ext(CookieCutterPiece piece, CookieCutterPoint o, int dir) {
                foreach (var eu in new[] { eng, 0.8 * eng, 0.6 * eng, 0.4 * eng, 0.25 }) {
                    if (eu > eng + 1e-12) {
                        continue;
                    }

                    var ok = true;
                    foreach (var s in new[] { 0.5, 1.0 }) {
                        foreach (var f in new[] { -0.4, 0.0, 0.4 }) {
                            ok &= CookieCutterPlanar.Contains(piece.Region, new CookieCutterPoint(o.X + dir * s * eu * ux + f * w * nx, o.Y + dir * s * eu * uy + f * w * ny));
                        }
                    }

                    if (ok) {
                        return eu;
                    }
                }

                return 0.0;
            }

            // The island end extends backward along u and the target end forward, so both ends sit
            // inside material.
            var di = Ext(m.BasePieces[ik.Index], ch.P, -1);
            var dt = Ext(ch.T, ch.Q, 1);
            if (di <= 0 || dt <= 0) {
                continue;
            }

            // Length is gap plus both depths, for example gap 3, di 1 and dt 0.8 give 4.8.
            var from = new CookieCutterPoint(ch.P.X - di * ux, ch.P.Y - di * uy);
            var to = new CookieCutterPoint(ch.Q.X + dt * ux, ch.Q.Y + dt * uy);
            // Centre, angle in degrees and length are rounded to four decimals before testing.
            var cxm = Fixed((from.X + to.X) / 2.0);
            var cym = Fixed((from.Y + to.Y) / 2.0);
            var az = Fixed(Math.Atan2(uy, ux) * 180.0 / Math.PI);
            var le = Fixed(Dist(from, to));
            var place = new StencilBridgePlacement(cxm, cym, az, le, w);
            var rect = StencilBridges.Rect(place, 0);
            if (rect is null) {
                continue;
            }

            var rp = CookieCutterPlanar.Region([rect], FillRule.NonZero);
            // The rectangle must stay inside m.O and, when m.H is not empty, must not overlap it.
            if (CookieCutterPlanar.Area(CookieCutterPlanar.Difference(rp, m.O)) > 1e-6) {
                continue;
            }

            if (m.H.Count > 0 && CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(rp, m.H)) > 1e-6) {
                continue;
            }

            var width = StencilBridges.EffectiveWidth(place, CookieCutterPlanar.Union(m.M, rp));
            var root = ch.Ci == m.FinalRoot;
            // Falling short of the full width adds 1000 and missing the final root adds 500, so a
            // full-width non-root bridge with gap 2 (502) beats a narrow root bridge with gap 0.5
            // (1000.5); ties keep the earlier, nearer pair.
            var score = (width.Width >= w - 1e-6 ? 0 : 1000) + (root ? 0 : 500) + ch.D;
            if (best is null || score < best.Score) {
                best = new Candidate(cxm, cym, az, le, root, ch.D, di, dt, width.Width, score);
            }
        }

        return best;
    }

    private static double Dist(CookieCutterPoint a, CookieCutterPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double Fixed(double v) {
        // Rounds through an invariant "F4" string; the zero test turns a negative zero into 0.
        var r = double.Parse(v.ToString("F4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return r == 0 ? 0 : r;
    }

    private sealed record Candidate(double Cx, double Cy, double Ang, double Len, bool ToRoot, double Gap, double DepthIsland, double DepthTarget, double Width, double Score);

    /// <summary>
    /// Returns the index of the first MePieces region containing p, or -1 if none does.
    /// </summary>
    private static int SafeIdx(StencilModel m, CookieCutterPoint p) {
        for (var j = 0; j < m.MePieces.Count; j++) {
            if (CookieCutterPlanar.Contains(m.MePieces[j].Region, p)) {
                return j;
            }
        }

        return -1;
    }

    /// <summary>
    /// The base root uses the centre of its largest inscribed circle, other pieces use their
    /// island's At point, and both fall back to the outer ring's centroid.
    /// </summary>
    private static CookieCutterPoint V(StencilModel m, int j) {
        var pc = m.BasePieces[j];
        if (j == m.BaseRoot) {
            var c = CookieCutterPlanar.MaxInscribedCircle(pc.Region, 0.2, 400000);
            return c?.Center ?? CookieCutterPlanar.Centroid(pc.Outer);
        }

        return m.Islands.FirstOrDefault(x => x.Index == j)?.At ?? CookieCutterPlanar.Centroid(pc.Outer);
    }
}
