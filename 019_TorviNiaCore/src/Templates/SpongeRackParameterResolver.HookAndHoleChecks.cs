/*
 * Runs the geometry checks for the sponge rack's hung edge, screw holes, water destination and
 * part connectivity. Each check writes derived geometry into the SpongeRackModel and reports
 * findings through the Collector as errors, warnings or info under fixed codes. Raw values are
 * read through the E, N and B accessors, and Known decides whether an optional value was entered;
 * when it wasn't, the check adds a reason to MountWhy and stops or skips the dependent work.
 * CheckDestination reuses the edge that CheckHook stored for the S02 style when one is present.
 * The helpers at the end derive body width, depth and slope from either outer or net sizing.
 */
namespace TorviNia.Core.Templates
{
    using TorviNia.Core.Models;

    /// <summary>スポンジラックのパラメータ解決と幾何チェック (縁への掛かり・ねじ穴・工具・水の落下先・部品の接続)。</summary>
    public static partial class SpongeRackParameterResolver
    {
        /// <summary>
        /// Builds the hung edge as prism solids and checks its shape against the hook gap c.Gk. It
        /// then steps the body along the hang path and reports the first collision. An unsupported
        /// shape or an unknown thickness returns early, leaving m.Edge with only Shape and
        /// Thickness set and no hang check.
        /// </summary>
        static void CheckHook(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w, Ctx c, CancellationToken token)
        {
            string edgeShape = E(values, "k.shape");
            bool edgeSupported = SpongeRackTemplateDefinition.SupportedEdgeShapes.Contains(edgeShape);
            double? kT = Known(values, "k.T") ? N(values, "k.T") : null;
            var edge = new SpongeRackEdge { Shape = edgeShape, Thickness = kT };
            m.Edge = edge;

            // Errors point at the field the user actually controls: k.G when the gap is entered as
            // fixed, otherwise the allowance k.dh it is derived from.
            string thicknessPath = E(values, "k.gm") == "fixed" ? "k.G" : "k.dh";
            var ears = m.Ears;
            double gk = c.Gk;

            // The shape test runs before the thickness test, so a refused shape never also gets
            // the unknown-thickness info.
            if (!edgeSupported) { w.Error("C-SPR-EDGE-UNSUPPORTED", Phrase("C-SPR-EDGE-UNSUPPORTED", Fragment("shape." + edgeShape)), "k.T"); return; }
            if (kT is null) { m.MountWhy.Add("edgeUnknown"); w.Info("N-SPR-EDGE-UNKNOWN", Phrase("N-SPR-EDGE-UNKNOWN", R(gk)), "k.T"); return; }
            double t = kT.Value;
            double bulges = 0;

            double rr = N(values, "k.rr");
            bool lipTableKnown = true;
            // A rounded top cannot have a radius over half the thickness; for example, T = 8
            // allows rr up to 4.
            if (edgeShape == "round" && rr > t / 2 + Eps) { w.Error("C-SPR-EDGE-SHAPE", Phrase("C-SPR-EDGE-SHAPE", R(rr), R(t / 2)), "k.rr"); }
            if (edgeShape == "lip")
            {
                // Lip geometry needs both width and height. If either optional value is unset, the
                // lip is treated as unknown and only the plain slab of thickness t is modelled,
                // with no bulge.
                if (!Known(values, "k.lw") || !Known(values, "k.lh"))
                {
                    lipTableKnown = false;
                    m.MountWhy.Add("lipUnknown");
                    w.Info("N-SPR-LIP-UNKNOWN", Phrase("N-SPR-LIP-UNKNOWN"), "k.lw");
                }
                else if (N(values, "k.lw") < t - Eps) { w.Error("C-SPR-EDGE-SHAPE", Phrase("C-SPR-EDGE-SHAPE.2", R(N(values, "k.lw")), R(t)), "k.lw"); }
                else { bulges = (N(values, "k.lw") - t) / 2; }
            }

            // bulges is how far a known lip sticks out past each face. For example, lw 10 and T 8
            // give 1 per side, which moves the slab's near face from c.Hd to c.Hd + 1.
            double yNear = c.Hd + bulges;

            var zTop = ears.ZE;
            // These are the two extrusion limits passed to every edge prism, each 40 beyond the
            // half-width c.Hw.
            double xEdge = -c.Hw - 40, yFar = c.Hw + 40;
            edge.Bulge = bulges;
            edge.YNear = yNear;
            edge.ZTop = zTop;

            bool hookLipExact = edgeShape == "lip" && lipTableKnown;
            // The straight slab stops where the pieces added below take over: below the corner
            // radius for round, below the lip for a known lip, and at the top otherwise.
            double zHookUpper = edgeShape == "round" ? zTop - rr : hookLipExact ? zTop - N(values, "k.lh") : zTop;
            var edgeSolids = new System.Collections.Generic.List<SpongeRackEdgeSolid>
            {
                new(SpongeRackSolid.Prism(SpongeRackSolidKind.Xp, Rect(yNear, yNear + t, zTop - 140, zHookUpper), xEdge, yFar), Fragment("edge.solid"), false),
            };
            if (edgeShape == "round" && rr > 1e-6)
            {
                // The outline starts 0.6 below the arcs so that it overlaps the slab beneath and
                // leaves no gap between the two solids.
                var hookOutline = new System.Collections.Generic.List<CadVector2> { new(yNear, zTop - rr - 0.6), new(yNear + t, zTop - rr - 0.6) };
                // This is the far corner, a quarter arc centred at (yNear + t − rr, zTop − rr)
                // from 0° to 90°, sampled at 9 points.
                for (int i = 0; i <= 8; i++) { double a = i / 8.0 * (Math.PI / 2); hookOutline.Add(new(yNear + t - rr + rr * Math.Cos(a), zTop - rr + rr * Math.Sin(a))); }
                // This is the near corner, centred at (yNear + rr, zTop − rr) from 90° to 180°.
                // Together with the two bottom points it closes the profile.
                for (int i = 0; i <= 8; i++) { double a = Math.PI / 2 + i / 8.0 * (Math.PI / 2); hookOutline.Add(new(yNear + rr + rr * Math.Cos(a), zTop - rr + rr * Math.Sin(a))); }
                edgeSolids.Add(new(SpongeRackSolid.Prism(SpongeRackSolidKind.Xp, SpongeRackPolygons.CounterClockwise(SpongeRackPolygons.Clean(hookOutline)), xEdge, yFar), Fragment("edge.round"), false));
            }
            if (hookLipExact)
            {
                // The lip block is lw wide, from c.Hd to c.Hd + lw, because yNear already includes
                // one bulge. For example, lw 10 spans c.Hd to c.Hd + 10.
                edgeSolids.Add(new(SpongeRackSolid.Prism(SpongeRackSolidKind.Xp, Rect(yNear - bulges, yNear + t + bulges, zTop - N(values, "k.lh"), zTop), xEdge, yFar), Fragment("edge.lip"), false));
            }
            // The obstacle hangs k.oz below the top and is k.oh tall. It projects toward the body
            // on the near side or away from it on the far side. Defaults oz 10 and oh 3 give z
            // from zTop − 13 to zTop − 10. It is the only edge solid flagged as an obstacle.
            if (B(values, "k.ob"))
            {
                double len = N(values, "k.oz"), projection = N(values, "k.op"), height = N(values, "k.oh");
                bool near = E(values, "k.os") != "far";
                double by0 = near ? yNear - projection : yNear + t;
                double by1 = near ? yNear : yNear + t + projection;
                var obstacle = new SpongeRackObstacle(near, len, projection, height, by0, by1, zTop - len - height, zTop - len);
                edge.Obstacle = obstacle;
                edgeSolids.Add(new(SpongeRackSolid.Prism(SpongeRackSolidKind.Xp, Rect(by0, by1, obstacle.Z0, obstacle.Z1), xEdge, yFar), Fragment(near ? "edge.near" : "edge.far"), true));
            }
            edge.Solids = edgeSolids;

            // The hook mouth must pass the widest part of the edge, which is the lip width for a
            // known lip and otherwise t. For example, a gap of 8.8 over T 8 leaves a loose value
            // of 0.8.
            double entryWidth = hookLipExact ? N(values, "k.lw") : t, loose = gk - entryWidth;
            edge.EntryWidth = entryWidth;
            edge.Loose = loose;
            // The entry test only runs when the slab itself fits, so a single cause gives a single
            // error.
            if (gk < t - Eps) w.Error("C-SPR-HOOK-TIGHT", Phrase("C-SPR-HOOK-TIGHT", R(gk), R(t)), thicknessPath, new(new[] { "k.T" }, "hookTight", double.NaN));
            else if (hookLipExact && gk < entryWidth - Eps) w.Error("C-SPR-HOOK-ENTRY", Phrase("C-SPR-HOOK-ENTRY", R(entryWidth), R(gk)), thicknessPath, new(new[] { "k.lw" }, "hookEntry", double.NaN));
            // More than 2 of play is a warning, not an error.
            if (loose > 2 + 1e-9) { m.MountWhy.Add("hookLoose"); w.Warn("N-SPR-HOOK-LOOSE", Phrase("N-SPR-HOOK-LOOSE", R(loose), R(2)), thicknessPath); }
            if (zTop < 10 - 1e-9) { m.MountWhy.Add("locateShort"); w.Warn("N-SPR-LOCATE-SHORT", Phrase("N-SPR-LOCATE-SHORT", R(zTop, 1)), "H"); }

            // The sweep is skipped whenever the collector already holds any of these shape errors,
            // since the edge solids are not trusted then.
            if (!w.Has("C-SPR-HOOK-TIGHT") && !w.Has("C-SPR-EDGE-SHAPE") && !w.Has("C-SPR-HOOK-ENTRY"))
            {
                m.Hang = new SpongeRackHangPlan(ears.Depth + 3, -(gk + ears.ArmThickness + 6));
                var pieces = BodyPieces(m);
                SpongeRackHangHit? hit = null;
                int steps = 0;
                // Each pose moves every body piece and tests it against every edge solid. The
                // first overlap deeper than 0.01 breaks all three loops, so hit is the earliest
                // collision in sweep order, and steps counts the poses tried, including the
                // colliding one.
                foreach (double p in SpongeRackModel.HangProgresses)
                {
                    token.ThrowIfCancellationRequested(); steps++;
                    var d = m.HangPose(p).Move;
                    foreach (var (s, name, tag) in pieces)
                    {
                        var ms = s.Move(d);
                        foreach (var part in edgeSolids)
                        {
                            double depth = SpongeRackSolid.Hit(ms, part.Solid);
                            if (depth > 0.01) { hit = new SpongeRackHangHit(p, name, tag, part.Name, part.IsObstacle, depth); break; }
                        }
                        if (hit is not null) break;
                    }
                    if (hit is not null) break;
                }
                bool obstacleNeverFree = false;
                // Blocking is only consulted for a collision before full progress.
                if (hit is not null && hit.Progress < 100) obstacleNeverFree = pieces.Any(q => Blocking(q, m));
                // The third value is true when the collision happens at or past full progress, or
                // when the obstacle never frees the path.
                m.HangCheck = new SpongeRackHangCheck(hit, steps, obstacleNeverFree || (hit is not null && hit.Progress >= 100));
                if (hit is not null)
                {
                    m.Conflicts.Add(new SpongeRackConflict(hit.Tag, hit.Part));
                    // roof selects the message variant for a path that stays blocked; the field
                    // reported is k.op for obstacle hits and the gap field otherwise.
                    bool roof = hit.Progress >= 100 || obstacleNeverFree;
                    w.Error("C-SPR-INSTALL-PATH", Phrase(roof ? "C-SPR-INSTALL-PATH" : "C-SPR-INSTALL-PATH.2", hit.Part, R(hit.Progress, 0), HangLabel(m, hit.Progress), hit.Obstacle, R(hit.Penetration)),
                        hit.IsObstacle ? "k.op" : thicknessPath, new(new[] { "k.hr" }, "installPath", hit.Progress));
                }
            }
            var obstacleNear = edge.Obstacle;
            // A near obstacle whose top is at or below zero height and whose inner end lies within
            // half of c.Sl produces a drip warning.
            if (obstacleNear is not null && obstacleNear.Near && obstacleNear.Z1 <= 1e-6 && obstacleNear.Y0 < c.Sl / 2 - Eps) w.Warn("N-SPR-DRIP-LEDGE", Phrase("N-SPR-DRIP-LEDGE", R(obstacleNear.Projection)), "k.op");
            // bulges is only positive for a known lip. Tilt is in degrees, with a floor of 1 on
            // the vertical leg; for example, bulges 1, zTop 30 and lh 3 give atan2(1, 27).
            if (bulges > 0) edge.Tilt = Math.Atan2(bulges, Math.Max(1, zTop - N(values, "k.lh"))) / Rad;
        }

        /// <summary>
        /// Checks the two screw holes: their margin to the plate sides, their clearance above the
        /// rail, the head seat, head overlap and a tool cylinder driven along Y against the body.
        /// When the head diameter is unknown, the hole radius stands in wherever a head radius is
        /// needed.
        /// </summary>
        static void CheckHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w, Ctx c)
        {
            var holes = m.Holes;
            // Errors point at w.e when the holes are derived from the side distance, and at w.s
            // otherwise.
            string holePath = E(values, "w.hb") == "derive" ? "w.e" : "w.s";
            bool headKnown = Known(values, "w.dk"), headLengthKnown = Known(values, "w.hk"), toolKnown = Known(values, "w.tool");
            double? dk = headKnown ? N(values, "w.dk") : null, hk = headLengthKnown ? N(values, "w.hk") : null, tool = toolKnown ? N(values, "w.tool") : null;

            double d = holes.Diameter, dist = holes.Distance;
            double zh = holes.Z;
            double r = dk is not null ? dk.Value / 2 : d / 2;
            holes.EffectiveRadius = r;
            holes.HeadDiameter = dk;
            holes.HeadHeight = hk;
            holes.Tool = tool;
            // For each hole x, this takes the distance from the hole edge to the nearer side of
            // the −Hw..Hw plate, keeps the smallest, and subtracts r. For example, Hw 43, x 27, d
            // 3.5 and r 3.5 give min(68.25, 14.25) − 3.5 = 10.75.
            double margin = holes.Xs.Min(x => Math.Min(x - d / 2 + c.Hw, c.Hw - (x + d / 2))) - r;
            holes.EdgeMargin = margin;
            // The head-overlap and tool-head checks below only apply when holes.Web is at least
            // 1.6.
            bool headsKnown = holes.Web >= 1.6 - Eps;

            if (margin < 1 - 1e-9) { m.Conflicts.Add(new SpongeRackConflict("plate", null)); w.Error("C-SPR-HOLE-EDGE", Phrase(dk is null ? "C-SPR-HOLE-EDGE.2" : "C-SPR-HOLE-EDGE", R(margin), R(1.0)), holePath, new(new[] { "w.zh" }, "holeEdge", double.NaN)); }
            // The lowest point of the head or hole must clear c.ZBr by 0.5.
            if (zh - r < c.ZBr + 0.5 - Eps) w.Error("C-SPR-HOLE-RAIL", Phrase(dk is null ? "C-SPR-HOLE-RAIL.2" : "C-SPR-HOLE-RAIL", R(zh - r), R(c.ZBr)), "w.zh", new(new[] { "hB" }, "holeRail", double.NaN));

            if (dk is { } hd)
            {
                // This is the seat ring per side. For example, dk 7 over d 3.5 gives 1.75, which
                // passes the 0.8 minimum.
                double bearing = (hd - d) / 2;
                holes.Bearing = bearing;
                if (bearing < 0.8 - 1e-9) { m.Conflicts.Add(new SpongeRackConflict("screw", null)); w.Error("C-SPR-HEAD-SEAT", Phrase("C-SPR-HEAD-SEAT", R(hd), R(d), R(bearing), R(0.8)), "w.d", new(new[] { "w.dk" }, null, double.NaN)); }
                if (headsKnown && dist < hd - Eps) { m.Conflicts.Add(new SpongeRackConflict("screw", null)); w.Error("C-SPR-HEADS-OVERLAP", Phrase("C-SPR-HEADS-OVERLAP", R(hd), R(dist), R(hd - dist)), holePath, new(new[] { "w.dk" }, "headsOverlap", double.NaN)); }
            }
            else { m.MountWhy.Add("headUnknown"); w.Info("N-SPR-HEAD-UNKNOWN", Phrase("N-SPR-HEAD-UNKNOWN", R(1.0)), "w.dk"); }
            // A missing head height is only recorded as a reason when the diameter is known;
            // otherwise head-unknown already covers it.
            if (headKnown && !headLengthKnown) m.MountWhy.Add("headHeightUnknown");

            if (tool is { } tl)
            {
                // The keep-out radius is half the larger of head and tool diameter, plus 1. For
                // example, dk 7 and tool 6 give 4.5.
                double keepOut = Math.Max(dk ?? 0, tl) / 2 + 1;
                holes.ToolRadius = keepOut;
                holes.OnHead = dk is not null && dist < keepOut + dk.Value / 2 - Eps;
                // This reports only the band where the heads themselves don't overlap (that case
                // is reported above) but the tool around one head still reaches the other. With
                // keepOut 4.5 and dk 7, that band is 7 ≤ dist < 8.
                if (headsKnown && dk is { } hd2 && dist >= hd2 - Eps && dist < keepOut + hd2 / 2 - Eps)
                {
                    m.Conflicts.Add(new SpongeRackConflict("screw", null));
                    w.Error("C-SPR-TOOL-HEAD", Phrase("C-SPR-TOOL-HEAD", R(keepOut), R(dist), R(keepOut + hd2 / 2)), holePath, new(new[] { "w.tool" }, "toolHead", double.NaN));
                }
                // The plate and fuse pieces are excluded because the screw passes through them.
                var blockers = BodyPieces(m).Where(p => p.Tag != "plate" && p.Tag != "fuse").ToList();
                SpongeRackToolHit? toolHit = null;
                // Holes are tested in index order and the loop stops at the first hit, so at most
                // one tool collision is reported.
                for (int i = 0; i < 2 && toolHit is null; i++)
                {
                    // A 16-sided cylinder of radius keepOut runs along Y from 80 beyond −c.Hd up
                    // to c.Hd less the head height and 0.02, so it stops short of the plate face.
                    var cyl = SpongeRackSolid.Prism(SpongeRackSolidKind.Yp, SpongeRackPolygons.Circle(holes.Xs[i], zh, keepOut, 16), -c.Hd - 80, c.Hd - (hk ?? 0) - 0.02);
                    foreach (var (s, name, tag) in blockers)
                    { double depth = SpongeRackSolid.Hit(cyl, s); if (depth > 0.01) { toolHit = new SpongeRackToolHit(i, name, tag, depth); break; } }
                }
                holes.ToolHit = toolHit;
                // The hole number is shown 1-based and the diameter is shown as 2·keepOut.
                if (toolHit is not null) { m.Conflicts.Add(new SpongeRackConflict(toolHit.Tag, toolHit.Name)); w.Error("C-SPR-TOOL-PATH", Phrase("C-SPR-TOOL-PATH", (toolHit.Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), R(2 * keepOut, 1), toolHit.Name, R(toolHit.Penetration)), "w.zh", new(new[] { "w.s" }, "toolPath", double.NaN)); return; }
            }
            else m.MountWhy.Add("toolUnknown");
        }

        /// <summary>
        /// For S01, this checks where the outlet spout ends relative to a basin edge. For the other
        /// styles, it checks whether the downward drip band lands inside a catch zone.
        /// </summary>
        static void CheckDestination(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel m, Collector w, Ctx c)
        {
            if (m.Style == "S01")
            {
                // When no edge is described, m.Site stays unset and the outlet check ends with
                // info only.
                if (E(values, "env.mode") != "edge") { w.Info("N-SPR-DEST-UNKNOWN", Phrase("N-SPR-DEST-UNKNOWN"), "env.x"); return; }
                double envX = N(values, "env.x"), envH = N(values, "env.h"), envT = N(values, "env.t"), spoutLength = m.SpoutLength;
                // backY is the basin edge measured env.x in front of c.YF0, and yF0 is the spout
                // tip. For example, env.x 4 and dr.ls 5 give a tip 1 past the edge, which takes
                // the basin branch.
                double backY = c.YF0 - envX, yF0 = c.YF0 - spoutLength;
                m.Site = new SpongeRackSite(backY, envH, envT, yF0);
                // The branches run in order: body against the ledge, spout ending before the
                // ledge's far face, tip over the basin, and otherwise tip over the counter. The
                // ledge tests only apply when env.h is positive.
                if (envH > 0 && envX < envT - Eps) w.Error("C-SPR-ENV-HIT", Phrase("C-SPR-ENV-HIT", R(envX), R(envT)), "env.x", new(new[] { "env.t" }, "envHit", double.NaN));
                else if (envH > 0 && spoutLength > 0 && yF0 < backY + envT - Eps) w.Error("C-SPR-ENV-HIT", Phrase("C-SPR-ENV-HIT.2", R(spoutLength), R(envH), R(envX - envT)), "dr.ls", new(new[] { "env.x" }, "envHit", double.NaN));
                else if (yF0 < backY - Eps) w.Info("N-SPR-ENV-BASIN", Phrase("N-SPR-ENV-BASIN", R(backY - yF0, 1)), "env.x");
                else w.Error("C-SPR-ENV-COUNTER", Phrase(envH > 0 ? "C-SPR-ENV-COUNTER" : "C-SPR-ENV-COUNTER.2", R(yF0 - backY, 1)), "env.x", new(new[] { "dr.ls" }, "envCounter", double.NaN));
                // Returns so that S01 never records a drip band.
                return;
            }
            // S02 drips from the edge's near face when CheckHook stored a finite one, and falls
            // back to c.Hd otherwise. The other styles drip in front of the plate. The band
            // extends c.Sl/2 either side of this base.
            double dripBase = m.Style == "S02"
                ? (m.Edge is not null && double.IsFinite(m.Edge.YNear) ? m.Edge.YNear : c.Hd)
                : c.Hd + m.PlateThickness;
            double dripNear = dripBase - c.Sl / 2, dripFar = dripBase + c.Sl / 2;
            string dripMode = E(values, "dst.mode");
            // Catch bounds are only stored for the sink mode and stay null otherwise.
            m.Drip = new SpongeRackDrip(dripBase, dripNear, dripFar, dripMode) { CatchNear = dripMode == "sink" ? N(values, "dst.n") : null, CatchFar = dripMode == "sink" ? N(values, "dst.d") : null };
            // The dry mode is always an error.
            if (dripMode == "dry") w.Error("C-SPR-DRIP-MISS", Phrase("C-SPR-DRIP-MISS", R(dripNear, 1), R(dripFar, 1)), "dst.n");
            else if (dripMode == "sink")
            {
                double n = N(values, "dst.n"), df = N(values, "dst.d");
                // An empty or inverted catch zone is reported before the fit test. The field named
                // is the side the band overflows.
                if (df < n + Eps) w.Error("C-SPR-DRIP-MISS", Phrase("C-SPR-DRIP-MISS.3", R(df), R(n)), "dst.d");
                else if (dripNear < n - Eps || dripFar > df + Eps) w.Error("C-SPR-DRIP-MISS", Phrase("C-SPR-DRIP-MISS.2", R(dripNear, 1), R(dripFar, 1), R(n), R(df)), dripFar > df ? "dst.d" : "dst.n");
            }
            else w.Info("N-SPR-DEST-UNKNOWN", Phrase("N-SPR-DEST-UNKNOWN.2"), "dst.n");
        }

        /// <summary>部品どうしの接続を検算する。壁はまとめて一つの節点として扱う。</summary>
        static void CheckConnected(SpongeRackModel m, Collector w)
        {
            // All wall pieces are merged into node 0, which is where the search starts, so every
            // other part must reach the walls.
            var nodes = new List<(string Name, IReadOnlyList<SpongeRackSolid> Pieces)>();
            nodes.Add((Fragment("part.ring"), new List<SpongeRackSolid>(m.Parts.Where(q => q.Tag == "wall").SelectMany(q => q.Pieces))));
            nodes.AddRange(m.Parts.Where(q => q.Tag != "wall").Select(q => (q.Name, q.Pieces)));
            var seen = new HashSet<int> { 0 };
            bool grew = true;
            // Each pass adds any unreached node with a piece overlapping a reached node's piece by
            // at least 0.5. Passes repeat until one adds nothing, so chains of parts are found in
            // any order.
            while (grew)
            {
                grew = false;
                for (int i = 0; i < nodes.Count; i++) if (!seen.Contains(i) && seen.Any(j => nodes[i].Pieces.Any(a => nodes[j].Pieces.Any(b => SpongeRackSolid.Hit(a, b) >= 0.5 - 1e-6))))
                    { seen.Add(i); grew = true; }
            }
            // When an outlet-corner error already exists, stranded spouts are left out so they are
            // not reported twice.
            bool outletCorner = w.Has("C-SPR-OUTLET-CORNER");
            // Names are de-duplicated and capped at four for the message.
            var stranded = nodes.Where((_, i) => !seen.Contains(i)).Select(q => q.Name).Where(n => !outletCorner || !n.StartsWith(Fragment("part.spout"), StringComparison.Ordinal)).Distinct().Take(4).ToList();
            if (stranded.Count > 0) w.Error("C-SPR-DISCONNECTED", Phrase("C-SPR-DISCONNECTED", string.Join("、", stranded)), "tw");
        }

        /// <summary>
        /// The casts throw when the id is missing or holds another kind of value.
        /// </summary>
        public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
        /// <summary>
        /// Whole-number values are widened, so g.n reads the same as any number.
        /// </summary>
        public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch { TemplateNumberValue number => number.Value, TemplateIntegerValue integer => integer.Value, _ => throw new InvalidCastException(id) };
        public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

        /// <summary>対の bool が false なら値は参照されない。これが「未選択」の定義。</summary>
        public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
            => !SpongeRackTemplateDefinition.OptionalKeys.Contains(key) || values.GetValueOrDefault(SpongeRackTemplateDefinition.SetId(key)) is TemplateBooleanValue b && b.Value;

        /// <summary>数値の表示。非有限は「—」、-0 は 0 にする。</summary>
        public static string R(double value, int digits = 2)
            => !double.IsFinite(value) ? "—"
               : (digits == 0 ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
               : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), System.Globalization.CultureInfo.InvariantCulture))
              switch { "-0" => "0", var s => s };

        /// <summary>
        /// Falls back to the raw id when no descriptor matches.
        /// </summary>
        public static string Label(string id) => SpongeRackTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

        /// <summary>
        /// Thickness always lies along y. The W orientation puts width along x and length along z;
        /// the other orientation swaps them.
        /// </summary>
        public static (double SizeX, double SizeY, double SizeZ) SpongePose(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            double l = N(values, "s.L"), w = N(values, "s.W"), th = N(values, "s.T");
            return E(values, "s.or") == "W" ? (w, th, l) : (l, th, w);
        }

        /// <summary>net はスポンジの寸法から、他は外形から出す。</summary>
        public static (double W, double D) ResolveDims(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // For example, L orientation, 75 × 20, dL 6.6, dT 9.4 and tw 2.2 give W 75 + 6.6 + 4.4
            // = 86 and D 20 + 9.4 + 4.4 = 33.8.
            if (E(values, "dimBy") != "net") return (N(values, "W"), N(values, "D"));
            var (x, y, _) = SpongePose(values);
            double tw = N(values, "tw");
            return (x + N(values, "dL") + 2 * tw, y + N(values, "dT") + 2 * tw);
        }

        /// <summary>
        /// For example, D 33.8, a.cl 10 and tw 2.2 give 41.6.
        /// </summary>
        public static double SlopeLength(IReadOnlyDictionary<string, TemplateParameterValue> values)
            => ResolveDims(values).D + N(values, "a.cl") - N(values, "tw");

        /// <summary>傾斜の長さ・角度・高低差・勾配を出す。高低差指定と角度指定のどちらにも対応する。</summary>
        public static SpongeRackSlope SlopeOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            double length = SlopeLength(values);
            // Rise mode derives the angle in degrees with atan2 and the gradient as rise/length.
            if (E(values, "dr.by") == "rise") { double rise = N(values, "dr.dh"); return new SpongeRackSlope(length, Math.Atan2(rise, length) / Rad, rise, rise / length); }
            // Angle mode derives the rise as length · tan(angle). For example, 41.6 · tan 4° ≈
            // 2.91.
            double angle = N(values, "dr.a"), sinA = Math.Tan(angle * Rad);
            return new SpongeRackSlope(length, angle, length * sinA, sinA);
        }
    }
}
