/*
 * Turns one named check result for a sponge rack template into a list of candidate parameter
 * changes, then hands them to Verify. FixesFor reads the current values and the resolved geometry
 * g and branches on the gen key. Each branch derives replacement values from the same inputs and
 * queues them through the local Add, together with a code and display arguments. Three mode flags
 * read once up front decide between alternatives in many branches: net dimensioning, derived hole
 * spacing and fixed hook gap. The queued list keeps insertion order and goes to Verify with the
 * original code and field; Verify's result is returned.
 */
namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    private static IReadOnlyList<SpongeRackFix> FixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values, SpongeRackModel g, string code, string field, string gen, CancellationToken token)
    {
        double Ncm(string k) => N(values, k);
        // Each entry holds a candidate code, its display arguments and the parameter changes it
        // proposes; Add appends here and Verify receives the whole list.
        var pend = new List<(string, string[], Dictionary<string, TemplateParameterValue>)>();
        var pose = SpongePose(values); var sx = pose.SizeX; var sz = pose.SizeZ;
        var ws = Ncm("tw");
        var net = E(values, "dimBy") == "net";
        var man = E(values, "w.hb") == "derive";
        var fix = E(values, "k.gm") == "fixed";
        // Model dimensions of zero or less fall back to ResolveDims, so later width and depth
        // formulas never start from an unset size.
        var wsz = g.W > 0 ? g.W : ResolveDims(values).W;
        var dsz = g.D > 0 ? g.D : ResolveDims(values).D;
        switch (gen)
        {
            case "spongeBig":
                if (net)
                {
                    Add("Fix.C-SPR-SPONGE-BIG.3", Set(("dL", 4.0), ("dT", 4.0)), R(4), R(4));
                }
                else
                {
                    // The outer width must clear the sponge plus a wall on each side plus 1; for
                    // example sx=60 and tw=2 give 65, which replaces a W of 62 before Up.
                    var w = Up(Math.Max(Ncm("W"), sx + 2 * ws + 1));
                    var d = Up(Math.Max(Ncm("D"), sz + 2 * ws + 1));
                    Add("Fix.C-SPR-SPONGE-BIG", Set(("W", w), ("D", d)), R(w), R(d));
                    // This second candidate switches to net dimensioning instead of enlarging the
                    // outer size, and sets the same clearances as the net-mode branch.
                    Add("Fix.C-SPR-SPONGE-BIG.2", Set(("dimBy", "net"), ("dL", 4.0), ("dT", 4.0)), R(4), R(4));
                }
                break;
            case "entryNarrow":
                // The lip is cut back so the opening exceeds the sponge by 0.5, clamped at zero;
                // Yn=40 and sz=38 give 1.5.
                var lipX = Dn(Math.Max(0, g.Yn - sz - 0.5));
                Add("Fix.C-SPR-ENTRY-NARROW", Set(("b.lip", lipX)), R(lipX));
                // In net mode the depth follows from the clearances, so no outer-depth candidate
                // is added.
                if (net) break;
                var dX = Up(sz + Ncm("b.lip") + 2 * ws + 0.5);
                Add("Fix.C-SPR-ENTRY-NARROW.2", Set(("D", dX)), R(dX));
                break;
            case "spongeCorner":
                if (net)
                {
                    var sb = DimensionBasisSwitch(values, "outer");
                    // A corner candidate is offered only when the switch to outer dimensions
                    // succeeds; its changes are copied and the sponge option is turned off in the
                    // same set.
                    if (sb is not null && sb.Ok)
                    {
                        var ch4 = sb.Changes.ToDictionary(p => p.Key, p => (TemplateParameterValue)p.Value, StringComparer.Ordinal);
                        ch4["s.use"] = new TemplateBooleanValue(false);
                        Add("Fix.C-SPR-SPONGE-CORNER.2", ch4);
                    }
                }
                else
                {
                    Add("Fix.C-SPR-SPONGE-CORNER", Set(("s.use", false)));
                }
                break;
            case "spongeFall":
                var longIsW = E(values, "s.or") == "W";
                // The orientation flips: a current "W" becomes "L", anything else becomes "W", and
                // the code suffix follows that choice.
                Add(longIsW ? "Fix.C-SPR-SPONGE-FALL" : "Fix.C-SPR-SPONGE-FALL.2", Set(("s.or", longIsW ? "L" : "W")));
                if (!net)
                {
                    // Needs 4 beyond the sponge and both walls, and at least the allowed minimum
                    // width.
                    var wN = Up(Math.Max(Min("W"), sx + 2 * ws + 4));
                    Add("Fix.C-SPR-SPONGE-FALL.3", Set(("W", wN)), R(wN));
                }
                else
                {
                    Add("Fix.C-SPR-SPONGE-FALL.4", Set(("dL", 4.0)), R(4));
                }
                Add("Fix.C-SPR-SPONGE-FALL.5", Set(("g.ws", 4.0), ("g.bw", 3.0)), R(4), R(3));
                // Two candidates raise the slot count by 2 and by 4 from its rounded current
                // value.
                foreach (var add in new[] { 2, 4 })
                {
                    var nV = (int)Math.Round(Ncm("g.n")) + add;
                    Add("Fix.C-SPR-SPONGE-FALL.6", Set(("g.n", nV)), I(nV));
                }
                break;
            case "slotsOver":
            {
                // Largest count n with n slots plus n+1 bars fitting the space, with Eps absorbing
                // rounding; space 50, bar 3 and slot 4 give floor(47/7)=6, and 6*4+7*3=45 fits.
                var nMax = (int)Math.Floor((g.SlotAvailable - Ncm("g.bw")) / (Ncm("g.ws") + Ncm("g.bw")) + Eps);
                if (nMax >= 1) Add("Fix.C-SPR-SLOTS-OVER", Set(("g.n", nMax)), I(nMax));
                var nC = Math.Round(Ncm("g.n"));
                // Keeps the current count and shrinks the slot width to fit; with n=8, space 50
                // and bar 3, (50-27)/8=2.875, offered only when at least 1.5.
                var wsC = Dn((g.SlotAvailable - (nC + 1) * Ncm("g.bw")) / nC);
                if (wsC >= 1.5) Add("Fix.C-SPR-SLOTS-OVER.2", Set(("g.ws", wsC)), R(wsC));
                break;
            }
            case "slotShort":
            {
                // Splits what is left of Yn after one slot and 1 into two equal end margins; Yn=10
                // and slot 4 give 2.5.
                var meC = Dn((g.Yn - Ncm("g.ws") - 1) / 2);
                if (meC >= 0.5) Add("Fix.C-SPR-SLOT-SHORT", Set(("g.me", meC)), R(meC));
                break;
            }
            case "slotCut":
                // Seven candidates, each raising both margins by the same step, from 0.5 up to 6.
                foreach (var e in new[] { 0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 6.0 })
                {
                    var meV = F1(Ncm("g.me") + e);
                    var mV = F1(Ncm("g.m") + e);
                    Add("Fix.C-SPR-SLOT-CUT", Set(("g.me", meV), ("g.m", mV)), R(meV), R(mV));
                }
                break;
            case "winCut":
                Add("Fix.C-SPR-WIN-CUT", Set(("b.fr", 1.6)), R(1.6));
                Add("Fix.C-SPR-WIN-CUT.2", Set(("b.win", false)));
                break;
            case "rBig":
            {
                // The corner radius stays just under half the shorter side; W=80 and D=60 give
                // 29.9 before Dn.
                var rV = Dn(Math.Min(wsz, dsz) / 2.0 - 0.1);
                Add("Fix.C-SPR-R-BIG", Set(("r", rV)), R(rV));
                break;
            }
            case "railHigh":
            {
                var hZ = g.ZSupport;
                // When the failing field is hB, only hB is lowered to the gap left above the
                // support; otherwise hF is lowered to that gap or H is raised to cover it.
                if (field == "hB")
                {
                    var hBN = Dn(Ncm("H") - hZ);
                    Add("Fix.C-SPR-RAIL-HIGH", Set(("hB", hBN)), R(hBN));
                }
                else
                {
                    var hiN = Dn(Ncm("H") - hZ);
                    var hN = Up(hZ + Ncm("hF"));
                    Add("Fix.C-SPR-RAIL-HIGH.2", Set(("hF", hiN)), R(hiN));
                    Add("Fix.C-SPR-RAIL-HIGH.3", Set(("H", hN)), R(hN));
                }
                break;
            }
            case "spoutThin":
            {
                var sl = SlopeOf(values);
                // A positive sill height from the geometry takes precedence over the tb parameter.
                var tb = g.ZSill > 0 ? g.ZSill : Ncm("tb");
                var ls = Ncm("dr.ls");
                if (sl.Tan > Eps)
                {
                    // Longest spout whose drop along the slope leaves 1.6 of floor; tb=3 and
                    // tan=0.035 give 40.
                    var lsX = Dn((tb - 1.6) / sl.Tan);
                    if (lsX >= 0) Add("Fix.C-SPR-SPOUT-THIN", Set(("dr.ls", lsX)), R(lsX));
                }
                if (ls > 0)
                {
                    // Steepest angle keeping 1.6 under the spout tip over length ls; dividing by
                    // Rad gives the same unit the code later multiplies by Rad before Math.Tan.
                    var maxAng = Math.Atan((tb - 1.6) / ls) / Rad;
                    if (maxAng > 0)
                    {
                        // Rise mode converts that angle to a height over the slope length, while
                        // angle mode sets the angle directly.
                        if (E(values, "dr.by") == "rise")
                        {
                            var dh = Dn(sl.Length * Math.Tan(maxAng * Rad));
                            Add("Fix.C-SPR-SPOUT-THIN.2", Set(("dr.dh", dh)), R(dh));
                        }
                        else
                        {
                            var aV = Dn(maxAng);
                            Add("Fix.C-SPR-SPOUT-THIN.3", Set(("dr.a", aV)), R(aV));
                        }
                    }
                }
                // Without a modeled spout the tip height is estimated as tb minus the drop over
                // ls.
                var zTip = g.Spout?.ZTip ?? (tb - ls * sl.Tan);
                // Raises tb by exactly the shortfall of the tip below 1.6, and is kept only within
                // the maximum allowed for tb.
                var tbN = Up(Ncm("tb") + (1.6 - zTip));
                if (tbN <= Max("tb")) Add("Fix.C-SPR-SPOUT-THIN.4", Set(("tb", tbN)), R(tbN));
                break;
            }
            case "retention":
                Add("Fix.C-SPR-RETENTION", Set(("dr.hs", 0.0)));
                Add("Fix.C-SPR-RETENTION.2", Set(("dr.keep", true)));
                break;
            case "sillHigh":
                Add("Fix.C-SPR-SILL-HIGH", Set(("dr.hs", 0.0)));
                break;
            case "gapLow":
                // Only the preset gaps larger than the current one are offered.
                foreach (var e in new[] { 2.0, 5.0, 7.0 })
                    if (e > Ncm("a.gap"))
                        Add("Fix.C-SPR-GAP-LOW", Set(("a.gap", e)), R(e));
                break;
            case "slopeZero":
                if (E(values, "dr.by") == "rise")
                {
                    // Height that gives a 2-unit slope over the slope length, matching the 2.0 set
                    // directly in angle mode.
                    var dh = Dn(SlopeOf(values).Length * Math.Tan(2.0 * Rad));
                    Add("Fix.C-SPR-SLOPE-ZERO", Set(("dr.dh", dh)), R(dh));
                }
                else
                {
                    Add("Fix.C-SPR-SLOPE-ZERO.2", Set(("dr.a", 2.0)));
                }
                break;
            case "outletCorner":
            {
                // Half width minus radius, minus 2 when a spout exists, minus half the outlet
                // width; W=80, r=5 with a spout and wo=10 give 28.
                var uv = wsz / 2.0 - Ncm("r") - (Ncm("dr.ls") > 0 ? 2 : 0) - Ncm("dr.wo") / 2.0;
                if (uv >= 0)
                {
                    // The new offset keeps the sign of the current one, so the outlet stays on the
                    // same side.
                    var uN = Ncm("dr.uo") < 0 ? -Dn(uv) : Dn(uv);
                    Add("Fix.C-SPR-OUTLET-CORNER", Set(("dr.uo", uN)), R(uN));
                }
                break;
            }
            case "envHit":
            {
                var x = Ncm("env.x"); var et = Ncm("env.t");
                // An envelope closer than its own thickness is moved out past it and the spout
                // removed; otherwise the spout shortens to end 0.5 short, so x=20 and t=5 give
                // 14.5.
                if (x < et)
                {
                    var xN = Up(et + 0.5);
                    Add("Fix.C-SPR-ENV-HIT", Set(("env.x", xN), ("dr.ls", 0.0)), R(xN));
                }
                else
                {
                    var lsV = Dn(x - et - 0.5);
                    Add("Fix.C-SPR-ENV-HIT.2", Set(("dr.ls", lsV)), R(lsV));
                }
                break;
            }
            case "envCounter":
                // Candidates are produced only when env.h is zero or negative.
                if (Ncm("env.h") <= 0)
                {
                    var xN = Up(Ncm("env.x") + 3);
                    var lsV = Dn(Math.Max(0, Ncm("dr.ls") - 3));
                    Add("Fix.C-SPR-ENV-COUNTER", Set(("dr.ls", xN)), R(xN));
                    Add("Fix.C-SPR-ENV-COUNTER.2", Set(("env.x", lsV)), R(lsV));
                }
                break;
            case "edgeNeedT":
            {
                var gN = Ncm("k.G");
                // Switching to fixed gap mode shows the current k.G as its argument.
                Add("Fix.C-SPR-EDGE-NEED-T", Set(("k.gm", "fixed")), R(gN));
                break;
            }
            case "hookTight":
                if (fix)
                {
                    // In fixed mode the gap becomes thickness plus 0.8; otherwise the offset is
                    // set to 0.8 directly.
                    var gN0 = Up(Ncm("k.T") + 0.8);
                    Add("Fix.C-SPR-HOOK-TIGHT", Set(("k.G", gN0)), R(gN0));
                }
                else
                {
                    Add("Fix.C-SPR-HOOK-TIGHT.2", Set(("k.dh", 0.8)));
                }
                break;
            case "hookEntry":
            {
                var lw = Ncm("k.lw"); var T = Ncm("k.T");
                if (fix)
                {
                    var gN1 = Up(lw + 0.8);
                    // Fixed mode sets the gap to lip width plus 0.8 and also reports the resulting
                    // offset over T; lw=3 and T=2 give 3.8 and 1.8, the same value the other mode
                    // sets as dh.
                    Add("Fix.C-SPR-HOOK-ENTRY", Set(("k.G", gN1)), R(gN1), R(F1(gN1 - T)));
                }
                else
                {
                    var dhN = Up(lw - T + 0.8);
                    Add("Fix.C-SPR-HOOK-ENTRY.2", Set(("k.dh", dhN)), R(dhN));
                }
                break;
            }
            case "earsMerge":
            {
                var eN = Ncm("k.ew");
                var halfFree = wsz / 2.0 - Math.Max(0, Ncm("r"));
                // Candidates 48, ew+4 and W-ew-2 are deduplicated and kept only if wider than ew
                // by 1 and half of the ear and half of the width fit in the free half; W=80, r=5
                // and ew=8 keep 48 and 12 but drop 70, since 39 exceeds 35.
                foreach (var e in new[] { 48.0, Up(eN + 4), Up(wsz - eN - 2) }.Distinct())
                    if (e >= eN + 1 && e / 2.0 + eN / 2.0 <= halfFree + Eps)
                        Add("Fix.C-SPR-EARS-MERGE", Set(("k.e", e)), R(e));
                break;
            }
            case "earOut":
            {
                // Width left after both radii and one ear width; negative radii count as zero.
                var eN = Dn(wsz - 2 * Math.Max(0, Ncm("r")) - Ncm("k.ew"));
                Add("Fix.C-SPR-EAR-OUT", Set(("k.e", eN)), R(eN));
                break;
            }
            case "hookShort":
                Add("Fix.C-SPR-HOOK-SHORT", Set(("k.hr", 5.0)), R(5));
                break;
            case "earThin":
            {
                // Each ear measure is raised to its floor of 6, 1.6 and 1.6 and never lowered.
                var aN = Math.Max(Ncm("k.ew"), 6.0);
                var wa = Math.Max(Ncm("k.ta"), 1.6);
                var we = Math.Max(Ncm("k.tbr"), 1.6);
                Add("Fix.C-SPR-EAR-THIN", Set(("k.ew", aN), ("k.ta", wa), ("k.tbr", we)), R(aN), R(wa), R(we));
                break;
            }
            case "installPath":
            {
                var obs = g.Edge?.Obstacle;
                // A distant obstacle drives the candidates; otherwise a lip edge is handled as in
                // hookEntry.
                if (obs is not null && !obs.Near)
                {
                    // The hook reach is cut to just inside the obstacle only if that leaves at
                    // least 5.
                    if (obs.Depth - 1 >= 5)
                    {
                        var hrV = Dn(obs.Depth - 1);
                        Add("Fix.C-SPR-INSTALL-PATH", Set(("k.hr", hrV)), R(hrV));
                    }
                    var T = Ncm("k.T");
                    if (fix)
                    {
                        // Fixed mode includes the thickness in the gap, while the offset mode
                        // needs only the projection plus 0.5.
                        var needed = Up(T + obs.Projection + 0.5);
                        Add("Fix.C-SPR-INSTALL-PATH.2", Set(("k.G", needed)), R(needed));
                    }
                    else
                    {
                        var needed = Up(obs.Projection + 0.5);
                        Add("Fix.C-SPR-INSTALL-PATH.3", Set(("k.dh", needed)), R(needed));
                    }
                }
                else if (g.Edge?.Shape == "lip")
                {
                    var lw = Ncm("k.lw");
                    if (fix)
                    {
                        var gN = Up(lw + 0.8);
                        Add("Fix.C-SPR-INSTALL-PATH.2", Set(("k.G", gN)), R(gN));
                    }
                    else
                    {
                        var dhN = Up(lw - Ncm("k.T") + 0.8);
                        Add("Fix.C-SPR-INSTALL-PATH.3", Set(("k.dh", dhN)), R(dhN));
                    }
                }
                break;
            }
            case "holeWeb":
            {
                var d = Ncm("w.d");
                // Minimum spacing starts at the hole diameter plus 1.6 and grows when a head
                // diameter is known.
                var sMin = Up(d + 1.6);
                if (Known(values, "w.dk"))
                {
                    var dk = Ncm("w.dk");
                    var tl = Known(values, "w.tool");
                    var toolOut = Math.Max(dk, tl ? Ncm("w.tool") : 0) / 2.0 + 1;
                    // With a known tool the need is the larger of the head and the tool reach plus
                    // half a head, plus 0.5; dk=8 and tool 12 give toolOut 7 and need 11.5, and
                    // without a tool it is dk plus 0.5.
                    var need = Math.Max(dk, tl ? toolOut + dk / 2.0 : 0) + 0.5;
                    sMin = Math.Max(sMin, Up(need));
                }
                if (man)
                {
                    // In derived mode the edge distance is set so the two holes sit sMin apart and
                    // centered on the width.
                    var a2 = Dn((wsz - sMin) / 2.0);
                    Add("Fix.C-SPR-HOLE-WEB.2", Set(("w.e", a2)), R(a2), R(sMin));
                }
                else
                {
                    Add("Fix.C-SPR-HOLE-WEB", Set(("w.s", sMin)), R(sMin), R(d));
                }
                break;
            }
            case "toolHead":
            case "headsOverlap":
                {
                    var dk = Ncm("w.dk");
                    // With no known tool toolOut is dk/2+1, so need is always above dk and never
                    // less than dk+1.5 before Up.
                    var toolOut = Math.Max(dk, Known(values, "w.tool") ? Ncm("w.tool") : 0) / 2.0 + 1;
                    var need = Up(Math.Max(dk, toolOut + dk / 2.0) + 0.5);
                    // Both generators share one derivation; only the code differs, with a ".2"
                    // suffix in derived mode.
                    var fx = gen == "toolHead" ? "Fix.C-SPR-TOOL-HEAD" : "Fix.C-SPR-HEADS-OVERLAP";
                    if (man)
                    {
                        var eN = Dn((wsz - need) / 2.0);
                        Add(fx + ".2", Set(("w.e", eN)), R(eN));
                    }
                    else
                    {
                        Add(fx, Set(("w.s", need)), R(need));
                    }
                    break;
                }
            case "holeEdge":
            {
                var hw = Ncm("H");
                // The modeled effective radius is preferred over half the nominal diameter.
                var r = g.Holes?.EffectiveRadius ?? (Ncm("w.d") / 2.0);
                // Highest hole center that keeps the radius plus 1 below the rail position rp from
                // the top.
                var zhMax = Dn(hw - Ncm("w.rp") - r - 1);
                if (Ncm("w.zh") > zhMax)
                    Add("Fix.C-SPR-HOLE-EDGE", Set(("w.zh", zhMax)), R(zhMax));
                // Largest spacing keeping each hole 1 clear of the sides, reduced further by any
                // overlap of rp with the hole height.
                var sMax = Dn(wsz - 2 * (r + 1) - 2 * Math.Max(0, Ncm("w.rp") - (hw - Ncm("w.zh"))));
                if (man)
                {
                    var a2 = Up(r + 1 + 1);
                    Add("Fix.C-SPR-HOLE-EDGE.2", Set(("w.e", a2)), R(a2));
                }
                else
                {
                    if (sMax > 0)
                        Add("Fix.C-SPR-HOLE-EDGE.3", Set(("w.s", sMax)), R(sMax));
                }
                break;
            }
            case "holeRail":
            {
                var r = g.Holes?.EffectiveRadius ?? (Ncm("w.d") / 2.0);
                // Lifts the hole so its edge clears the back rail by 0.5, or lowers hB so the rail
                // sits below the hole with the same 0.5.
                var zhN = Up(g.ZBackRail + r + 0.5);
                var hBN = Dn(Ncm("w.zh") - r - 0.5 - g.ZSupport);
                Add("Fix.C-SPR-HOLE-RAIL", Set(("w.zh", zhN)), R(zhN));
                Add("Fix.C-SPR-HOLE-RAIL.2", Set(("hB", hBN)), R(hBN));
                break;
            }
            case "toolPath":
                // Three candidates raise the hole height by 5, 10 and 15.
                foreach (var e in new[] { 5.0, 10.0, 15.0 })
                {
                    var zhN = F1(Ncm("w.zh") + e);
                    Add("Fix.C-SPR-TOOL-PATH", Set(("w.zh", zhN)), R(zhN));
                }
                break;
            case "pathHit":
                if (field == "w.zh")
                {
                    // Extra side room needed: the hook depth beyond the wall, less the existing
                    // half-gap between Yn and the sponge, plus 0.5; the depth or net clearance
                    // grows by twice this.
                    var needed = Math.Max(0.0, Ncm("w.hk") - ws) - (g.Yn - sz) / 2.0 + 0.5;
                    if (!net) { var d = Up(Ncm("D") + 2 * needed); Add("Fix.C-SPR-PATH-HIT", Set(("D", d)), R(d)); }
                    else { var d = Up(Ncm("dT") + 2 * needed); Add("Fix.C-SPR-PATH-HIT.2", Set(("dT", d)), R(d)); }
                    var reqZ = Ncm("w.dk");
                    // Spacing clears the sponge width plus a head plus 2, and the width must hold
                    // that spacing plus another head and 4; only offered in neither derived nor
                    // net mode.
                    var ccache = Up(sx + reqZ + 2);
                    var wNeed = Up(Math.Max(Ncm("W"), ccache + reqZ + 2 + 2));
                    if (!man && !net) Add("Fix.C-SPR-PATH-HIT.3", Set(("w.s", ccache), ("W", wNeed)), R(ccache), R(wNeed));
                }
                else if (Ncm("b.lip") > 0)
                {
                    Add("Fix.C-SPR-PATH-HIT.4", Set(("b.lip", 0.0)));
                }
                break;
        }
        // An unknown gen leaves the list empty, and Verify is still called with it.
        return Verify(values, code, field, pend, token);
        void Add(string c, Dictionary<string, TemplateParameterValue> ch, params string[] args)
            => pend.Add((c, args, ch));
    }
}
