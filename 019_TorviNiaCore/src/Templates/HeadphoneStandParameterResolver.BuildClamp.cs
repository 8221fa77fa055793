/*
 * Builds the clamp section of the stand from the clamp, pad, screw and knob parameters. It derives
 * the vertical stack of upper jaw, gap and lower jaw and the y extents of the jaws, and adds the
 * jaw, nut-seat, arm and pad parts plus desk, obstacle, rod, knob and nut solids to c.Model. It
 * then checks the dimensions through c.W. All geometry is computed before the checks, so every
 * error and warning reads the same derived values that end up in m.Clamp. Finally it simulates
 * assembly in order (nut into seat, clamp onto desk, pad entry, screw turn-down), gathers
 * interferences into m.Install and checks the cancellation token between these stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates
{
    public static partial class HeadphoneStandParameterResolver
    {
        private static void BuildClamp(Build c, CancellationToken token)
        {
            var m = c.Model;
            var e = c.W;
            var v = c.Values;

            var T = c.V("k.T");
            // The soft pad thicknesses count only when their toggles are on and are zero
            // otherwise; that zero also skips the softU and softL reference solids further down.
            var pu = B(v, "k.pUon") ? c.V("k.pU") : 0.0;
            var pl = B(v, "k.pLon") ? c.V("k.pL") : 0.0;
            var tp = c.V("k.tP");
            var dp = c.V("k.dP");
            var dr = c.V("k.dr");
            var hr = c.V("k.hr");

            var W = c.V("c.W");
            var ws = c.V("c.ws");
            var tu = c.V("c.tu");
            var dt = c.V("c.Dt");
            var G = c.V("c.G");
            var ge = c.V("c.gE");
            var ys = c.V("c.ys");
            var wt = c.V("c.wT");
            var wb = c.V("c.wB");
            var dy = c.V("c.Dy");
            var wa = c.V("c.wa");
            var ta = c.V("c.ta");

            var ds = c.V("k.dS");
            var dh = c.V("k.dh");
            var s = c.V("k.s");
            var mth = c.V("k.m");
            var cn = c.V("k.cn");
            var cm = c.V("k.cm");
            var ls = c.V("k.Ls");
            var dk = c.V("k.dK");
            var hk = c.V("k.hK");

            // Height of the lower jaw: bearing layer wb, nut seat mth + cm and top wall wt,
            // stacked from zLb upward so the last layer ends exactly at zLi.
            var lg = wt + mth + cm + wb;
            // The z origin is the desk top, since the desk solid spans z -T..0. The upper jaw's
            // inner face sits on the upper soft pad, and the lower jaw's inner face lies G below
            // it.
            var zUi = pu;
            var zUt = zUi + tu;
            var zLi = zUi - G;
            var zLb = zLi - lg;
            // The jaws run in y from ys0 to ytip, while the spine occupies only ys0..ys1, so each
            // jaw reaches dt past the spine face at -ge.
            var ys0 = -ge - ws;
            var ys1 = -ge;
            var ytip = -ge + dt;
            // F is the slot width across flats (nut size s plus clearance cn); dividing by cos 30°
            // gives the across-corners width, e.g. s = 8 gives eNut ≈ 9.24.
            var F = s + cn;
            var eNut = s / Math.Cos(Math.PI / 6);
            var eSeat = F / Math.Cos(Math.PI / 6);
            // Any k.side value other than "L" gives +1; side picks which x edge the nut slot opens
            // to and the direction the nut is slid in from.
            var side = E(v, "k.side") == "L" ? -1 : 1;

            // Q is the slack left once desk, both soft pads and the pad are stacked in the gap;
            // e.g. G = 30, pu = pl = 1, T = 25, tp = 3 gives Q = 0, which fails the 0.5 insertion
            // check below.
            var Q = G - pu - T - pl - tp;
            var padBottom = -T - pl - tp;
            // The screw tip sits hr above the pad bottom, inside the pad recess. pNeed is how far
            // the rod must reach past the lower jaw's inner face, and reserve is what rod length
            // ls leaves after also passing through the jaw stack lg.
            var tipFinal = padBottom + hr;
            var pNeed = tipFinal - zLi;
            var pMax = ls - lg;
            var reserve = pMax - pNeed;
            // Admissible desk thickness range: solving reserve >= 2 for T gives the lower bound
            // and Q >= 0.5 gives the upper bound, so any T inside passes both the stroke and
            // pad-insert checks; the lower bound is clamped to 0.
            var deskRange = (Math.Max(0, G - pu - pl - tp - (pMax - 2 - hr)), G - pu - pl - tp - 0.5);

            m.Ys0 = -dy;
            // The saddle is first built with zero offset only to measure its bottom at half the
            // arm width. Zs is then chosen so that point lands on the arm top, and the profile is
            // rebuilt with that offset, so these calls must stay in this order.
            var saddle = HeadphoneStandSaddleProfile.Create(
                c.Form, c.Sc, c.SR, c.St, c.Sre, 0.0);
            var topZ = zLb + ta;
            m.Zs = topZ - saddle.BottomAt(wa / 2.0);
            m.Saddle = HeadphoneStandSaddleProfile.Create(
                c.Form, c.Sc, c.SR, c.St, c.Sre, m.Zs);
            m.SupportTop = topZ;
            m.SupportHalf = wa / 2.0;

            // yStop is offset from Ys0 by half of c.Sw plus c.Slt; the arm part below spans from
            // there to the middle of the spine at ys0 + ws/2.
            var yStop = m.Ys0 - c.Sw / 2 - c.Slt;

            // Full-width rectangle between two y values, used as the outline of each jaw and spine
            // layer.
            CadVector2[] Band(double ya, double yb) => new[] {
                new CadVector2(-W / 2, ya), new CadVector2(W / 2, ya), new CadVector2(W / 2, yb), new CadVector2(-W / 2, yb) };

            AddPart(m, "body", "jawU", "上钳口", 'z', Band(ys0, ytip), Array.Empty<CadVector2[]>(),
                zUi, zUt, null, null, false, false, false, false, null);
            // The spine runs from the lower jaw bottom to the upper jaw top, tying both jaws
            // together over y ys0..ys1.
            AddPart(m, "body", "spine", "夹体脊", 'z', Band(ys0, ys1), Array.Empty<CadVector2[]>(),
                zLb, zUt, null, null, false, false, false, false, null);
            // Screw clearance hole of diameter dh at (0, ys), passed as a hole outline to the
            // bearing layer and the top wall, whose solid pieces are given as plain boxes.
            var spine = HeadphoneStandPlanar.Circle(0, ys, dh / 2, 28);
            AddPart(m, "body", "jawLb", "下钳口承压层", 'z', Band(ys0, ytip), new[] { spine },
                zLb, zLb + wb, new[] { HeadphoneStandSolid.AxisBox(-W / 2, W / 2, ys0, ytip, zLb, zLb + wb) }, "jawL",
                true, false, false, false, null);

            // zLn..zLt is the nut seat layer, holding the nut plus clearance cm; because lg
            // includes wt, the top wall from zLt to zLi is exactly wt thick.
            var zLn = zLb + wb;
            var zLt = zLn + mth + cm;
            // For a regular hexagon with across-flats F, hexR is the corner radius and hexH is
            // half a side; e.g. F = 8.3 gives hexR ≈ 4.79 and hexH ≈ 2.40.
            var hexR = F / Math.Sqrt(3);
            var hexH = F / (2 * Math.Sqrt(3));

            // Seat outline: a slot of width F runs in from the x = side·W/2 edge and ends in the
            // far half of the hexagon, so the nut slides in sideways and seats on the hex flats.
            // The vertex order is mirrored for side < 0.
            var plate = side > 0
                ? new[] {
                    new CadVector2(-W / 2, ys0), new CadVector2(W / 2, ys0),
                    new CadVector2(W / 2, ys - F / 2), new CadVector2(-hexH, ys - F / 2),
                    new CadVector2(-hexR, ys), new CadVector2(-hexH, ys + F / 2),
                    new CadVector2(W / 2, ys + F / 2), new CadVector2(W / 2, ytip), new CadVector2(-W / 2, ytip),
                }
                : new[] {
                    new CadVector2(-W / 2, ys0), new CadVector2(W / 2, ys0), new CadVector2(W / 2, ytip),
                    new CadVector2(-W / 2, ytip), new CadVector2(-W / 2, ys + F / 2),
                    new CadVector2(hexH, ys + F / 2), new CadVector2(hexR, ys),
                    new CadVector2(hexH, ys - F / 2), new CadVector2(-W / 2, ys - F / 2),
                };
            // The seat solid is split into pieces: a box on each side of the slot in y, plus two
            // prisms filling the space between the hexagon's far half and the closed x edge. The
            // nut insertion sweep measures penetration against each piece.
            var laminations = new List<HeadphoneStandSolid> {
                HeadphoneStandSolid.AxisBox(-W / 2, W / 2, ys0, ys - F / 2, zLn, zLt),
                HeadphoneStandSolid.AxisBox(-W / 2, W / 2, ys + F / 2, ytip, zLn, zLt),
            };
            if (side > 0)
            {
                laminations.Add(HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                    new[] { new CadVector2(-W / 2, ys - F / 2), new CadVector2(-hexH, ys - F / 2),
                        new CadVector2(-hexR, ys), new CadVector2(-W / 2, ys) }, zLn, zLt));
                laminations.Add(HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                    new[] { new CadVector2(-W / 2, ys), new CadVector2(-hexR, ys),
                        new CadVector2(-hexH, ys + F / 2), new CadVector2(-W / 2, ys + F / 2) }, zLn, zLt));
            }
            else
            {
                laminations.Add(HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                    new[] { new CadVector2(hexH, ys - F / 2), new CadVector2(W / 2, ys - F / 2),
                        new CadVector2(W / 2, ys), new CadVector2(hexR, ys) }, zLn, zLt));
                laminations.Add(HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                    new[] { new CadVector2(hexR, ys), new CadVector2(W / 2, ys),
                        new CadVector2(W / 2, ys + F / 2), new CadVector2(hexH, ys + F / 2) }, zLn, zLt));
            }

            // The returned part is kept for the nut insertion sweep, which tests the nut against
            // seat.Pieces.
            var seat = AddPart(m, "body", "jawLn", "螺母座层", 'z', plate, Array.Empty<CadVector2[]>(),
                zLn, zLt, laminations, "jawL", false, true, false, false, null);
            AddPart(m, "body", "jawLt", "下钳口上壁", 'z', Band(ys0, ytip), new[] { spine },
                zLt, zLi, new[] { HeadphoneStandSolid.AxisBox(-W / 2, W / 2, ys0, ytip, zLt, zLi) }, "jawL",
                true, false, false, false, null);

            // The arm rises from the lower jaw bottom to topZ, the height the saddle was aligned
            // to above.
            AddPart(m, "body", "arm", "承托臂", 'z', Rect(-wa / 2, wa / 2, yStop, ys0 + ws / 2), Array.Empty<CadVector2[]>(),
                zLb, topZ, null, null, false, false, false, false, null);

            var padR = dp / 2;
            // The pad's solid piece uses a 16-sided circle while its outline uses 40; the recess
            // of diameter dr and depth hr receives the screw tip.
            var seg = HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                HeadphoneStandPlanar.Circle(0, ys, padR, 16),
                padBottom, padBottom + tp);
            var pad = AddPart(m, "pressurePad", "pad", "压脚", 'z', HeadphoneStandPlanar.Circle(0, ys, padR, 40),
                Array.Empty<CadVector2[]>(), padBottom, padBottom + tp, new[] { seg },
                null, false, false, false, false,
                new HeadphoneStandRecess(0, ys, dr / 2, hr));

            // A negative Q means the stack itself does not fit. The pad-insert check is an
            // else-branch, so at most one of the two gap errors is raised; this message reports
            // the total stack T + pu + pl + tp against G.
            if (Q < -1e-9)
            {
                e.Error("C-HPH-CLAMP-TIGHT", Phrase("C-HPH-CLAMP-TIGHT",
                    new object[] { R(T, 2), R(pu, 2), R(pl, 2), R(tp, 2), R(T + pu + pl + tp, 2), R(G, 2), R(Q, 2) }),
                    "k.T",
                    new HeadphoneStandIssueContext(
                        new[] { "c.G" }, "clampTight", double.NaN, null));
            }
            else if (Q < 0.5 - 1e-9)
            {
                // The message gives Q + tp (the room the pad has to enter) next to tp, Q and the
                // 0.5 minimum slack.
                e.Error("C-HPH-PAD-INSERT", Phrase("C-HPH-PAD-INSERT",
                    new object[] { R(Q + tp, 2), R(tp, 2), R(Q, 2), R(0.5, 2) }),
                    "k.T",
                    new HeadphoneStandIssueContext(
                        new[] { "c.G" }, "clampTight", double.NaN, null));
            }
            // This check is skipped when the stack is already too tight. The suggested value pNeed
            // + lg + 2 is the rod length that makes reserve exactly 2.
            if (Q >= -1e-9 && reserve < 2.0 - 1e-9)
            {
                e.Error("C-HPH-STROKE", Phrase("C-HPH-STROKE",
                    new object[] { R(pNeed, 2), R(Q, 2), R(hr, 2), R(ls, 2), R(lg, 2), R(pMax, 2), R(reserve, 2), R(2, 2), R(pNeed + lg + 2, 1) }),
                    "k.Ls",
                    new HeadphoneStandIssueContext(
                        new[] { "c.G" }, "stroke", pNeed + lg + 2, null));
            }
            // The nut's corners must exceed the slot width by 0.2 so it cannot spin; eNut - F is
            // about 0.155·s - cn, e.g. s = 8 and cn = 0.3 leave 0.94.
            if (eNut - F < 0.2 - 1e-9)
            {
                e.Error("C-HPH-NUT-TURN", Phrase("C-HPH-NUT-TURN",
                    new object[] { R(F, 2), R(eNut, 2), R(eNut - F, 2), R(0.2, 2) }),
                    "k.cn", null);
            }
            // The hole must lie between ds + 0.2 and s - 0.6. The two limits are checked
            // independently, so both errors can appear together.
            if (dh < ds + 0.2 - Eps)
            {
                e.Error("C-HPH-HOLE-SMALL", Phrase("C-HPH-HOLE-SMALL",
                    new object[] { R(dh, 2), R(ds, 2) }),
                    "k.dh",
                    new HeadphoneStandIssueContext(
                        new[] { "k.dS" }, null, double.NaN, null));
            }
            if (dh > s - 0.6 + Eps)
            {
                e.Error("C-HPH-HOLE-BIG", Phrase("C-HPH-HOLE-BIG",
                    new object[] { R(dh, 2), R(s, 2) }),
                    "k.dh",
                    new HeadphoneStandIssueContext(new[] { "k.s" }, null, double.NaN, null));
            }
            // Minimum wall thicknesses: 1.6 above the nut and 2.4 for the bearing layer under it.
            if (wt < 1.6 - 1e-9)
            {
                e.Error("C-HPH-NUT-TOP", Phrase("C-HPH-NUT-TOP",
                    new object[] { R(wt, 2), R(1.6, 2) }),
                    "c.wT", null);
            }
            if (wb < 2.4 - 1e-9)
            {
                e.Error("C-HPH-NUT-BEAR", Phrase("C-HPH-NUT-BEAR",
                    new object[] { R(wb, 2), R(2.4, 2) }),
                    "c.wB", new HeadphoneStandIssueContext(
                        null, "nutBear", double.NaN, null));
            }
            // Remaining walls around the seat: at the closed x edge beyond the hex corner, toward
            // the jaw tip past the slot, and toward the spine face before the slot. Each must be
            // at least 1.6.
            var nutSide = W / 2 - hexR;
            var nutTip = ytip - (ys + F / 2);
            var spineRoot = ys - F / 2 - ys1;
            if (nutSide < 1.6 - 1e-9)
            {
                e.Error("C-HPH-NUT-SIDE", Phrase("C-HPH-NUT-SIDE",
                    new object[] { R(nutSide, 2), R(1.6, 2) }),
                    "c.W", null);
            }
            if (nutTip < 1.6 - 1e-9)
            {
                e.Error("C-HPH-NUT-TIP", Phrase("C-HPH-NUT-TIP",
                    new object[] { R(nutTip, 2) }),
                    "c.ys",
                    new HeadphoneStandIssueContext(
                        new[] { "c.Dt" }, "nutTip", double.NaN, null));
            }
            if (spineRoot < 1.6 - 1e-9)
            {
                e.Error("C-HPH-NUT-ROOT", Phrase("C-HPH-NUT-ROOT",
                    new object[] { R(spineRoot, 2) }),
                    "c.ys", null);
            }
            // The recess must leave at least 1.2 of pad under it, be at least 0.4 wider than the
            // screw, and keep 1.6 of wall per side (dp - 3.2).
            if (hr > tp - 1.2 + Eps)
            {
                e.Error("C-HPH-RECESS-DEEP", Phrase("C-HPH-RECESS-DEEP",
                    new object[] { R(hr, 2), R(tp - hr, 2), R(1.2, 2) }),
                    "k.hr",
                    new HeadphoneStandIssueContext(new[] { "k.tP" }, null, double.NaN, null));
            }
            if (dr < ds + 0.4 - Eps)
            {
                e.Error("C-HPH-RECESS-NARROW", Phrase("C-HPH-RECESS-NARROW",
                    new object[] { R(dr, 2), R(ds, 2) }),
                    "k.dr",
                    new HeadphoneStandIssueContext(
                        new[] { "k.dS" }, null, double.NaN, null));
            }
            if (dr > dp - 3.2 + Eps)
            {
                e.Error("C-HPH-RECESS-WIDE", Phrase("C-HPH-RECESS-WIDE",
                    new object[] { R(dr, 2), R(dp, 2) }),
                    "k.dr", null);
            }
            // The pad must stay 0.5 clear of the spine face at ys1. Otherwise, when the pad rim
            // only reaches behind y = 0, where the desk solid begins, a warning reports how far it
            // overhangs.
            if (ys - padR < ys1 + 0.5 - Eps)
            {
                e.Error("C-HPH-PAD-SPINE", Phrase("C-HPH-PAD-SPINE",
                    new object[] { R(ys, 2), R(padR, 2) }),
                    "c.ys",
                    new HeadphoneStandIssueContext(
                        new[] { "k.dP" }, null, double.NaN, null));
            }
            else if (ys - padR < 0)
            {
                e.Warn("N-HPH-PAD-EDGE", Phrase("N-HPH-PAD-EDGE",
                    new object[] { R(-(ys - padR), 2) }),
                    "c.ys");
            }
            // Any edge type other than flat only warns; the solids below always model a
            // rectangular desk slab.
            if (E(v, "k.edge") != "flat")
            {
                e.Warn("N-HPH-EDGE-OTHER", Phrase("N-HPH-EDGE-OTHER"), "k.T");
            }

            // needDepth is the deepest y reached by the jaw tip or the pad rim; it is compared
            // with the desk depth only when k.Df is present.
            var needDepth = Math.Max(ytip, ys + padR);
            if (c.K("k.Df") && c.V("k.Df") < needDepth - Eps)
            {
                e.Error("C-HPH-DESK-DEPTH", Phrase("C-HPH-DESK-DEPTH", new object[]
                {
                    R(c.V("k.Df"), 2), R(needDepth, 2), R(ytip, 2), R(ys + padR, 2)
                }), "k.Df", new HeadphoneStandIssueContext(
                    new[] { "c.Dt" }, null, double.NaN, null));
            }

            // The desk occupies z -T..0 and y >= 0, spanning ±160 in x. The optional under-desk
            // obstacle starts at y = k.yo and hangs k.zo below the desk.
            var deskSolid = HeadphoneStandSolid.AxisBox(-160, 160, 0, 160, -T, 0);
            m.Obstacles.Add(new HeadphoneStandReference("桌板", "desk", deskSolid, false));
            var obstOn = B(v, "k.ob");
            (double Y, double H)? obstacle = null;
            HeadphoneStandSolid? obstacleSolid = null;
            if (obstOn)
            {
                obstacle = (c.V("k.yo"), c.V("k.zo"));
                obstacleSolid = HeadphoneStandSolid.AxisBox(-160, 160, obstacle.Value.Y, 160, -T - obstacle.Value.H, -T);
                m.Obstacles.Add(new HeadphoneStandReference("桌底障碍", "obst", obstacleSolid, false));
            }
            // The upper soft pad reference is inset 1 in x and 0.5 in y under the upper jaw. The
            // lower one is a circle 0.5 smaller in radius than the pad, stacked on the pad's top
            // face.
            if (pu > 0)
            {
                m.References.Add(new HeadphoneStandReference("上软垫", "softU",
                    HeadphoneStandSolid.AxisBox(-W / 2 + 1, W / 2 - 1, 0.5, ytip - 0.5, 0, pu), false));
            }
            if (pl > 0)
            {
                m.References.Add(new HeadphoneStandReference("下软垫", "softL",
                    HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                        HeadphoneStandPlanar.Circle(0, ys, padR - 0.5, 28),
                        padBottom + tp, padBottom + tp + pl), false));
            }
            // The rod ends at tipFinal and extends ls downward, the knob hangs directly below it,
            // and the nut sits at the bottom of the seat layer.
            var rodSolid = HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                HeadphoneStandPlanar.Circle(0, ys, ds / 2, 16), tipFinal - ls, tipFinal);
            var knobSolid = HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                HeadphoneStandPlanar.Circle(0, ys, dk / 2, 28), tipFinal - ls - hk, tipFinal - ls);
            var nutSolid = HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                Hexagon(0, ys, s), zLn, zLn + mth);
            m.References.Add(new HeadphoneStandReference("螺杆", "rod", rodSolid, false));
            m.References.Add(new HeadphoneStandReference("手柄", "knob", knobSolid, false));
            m.References.Add(new HeadphoneStandReference("螺母", "nut", nutSolid, false));
            // Rod and knob are also registered as obstacles, alongside the desk and the optional
            // under-desk obstacle.
            m.Obstacles.Add(new HeadphoneStandReference("手柄", "knob", knobSolid, false));
            m.Obstacles.Add(new HeadphoneStandReference("螺杆", "rod", rodSolid, false));

            // Hand ring: the knob envelope widened by 12 in radius, used only for the reachability
            // warning below.
            var handRing = HeadphoneStandSolid.Prism(HeadphoneStandSolidKind.Zp,
                HeadphoneStandPlanar.Circle(0, ys, dk / 2 + 12, EvaluationCacheCapacity), tipFinal - ls - hk, tipFinal - ls);
            // Snapshot of the inputs and derived values; Obstacle stays null when the obstacle
            // toggle is off.
            m.Clamp = new HeadphoneStandClamp
            {
                T = T,
                PU = pu,
                PL = pl,
                TP = tp,
                DP = dp,
                Dr = dr,
                Hr = hr,
                W = W,
                Ws = ws,
                Tu = tu,
                Dt = dt,
                G = G,
                GE = ge,
                Ys = ys,
                WT = wt,
                WB = wb,
                Tl = lg,
                ZUi = zUi,
                ZUt = zUt,
                ZLi = zLi,
                ZLb = zLb,
                YS0 = ys0,
                YS1 = ys1,
                YTip = ytip,
                F = F,
                ENut = eNut,
                ESeat = eSeat,
                Side = side,
                Q = Q,
                PadBottom = padBottom,
                TipFinal = tipFinal,
                PNeed = pNeed,
                PMax = pMax,
                Reserve = reserve,
                DS = ds,
                Dh = dh,
                S = s,
                M = mth,
                Cn = cn,
                Cm = cm,
                Ls = ls,
                DK = dk,
                HK = hk,
                Dy = dy,
                Wa = wa,
                Ta = ta,
                DeskRange = deskRange,
                NeedDepth = needDepth,
                Obstacle = obstacle,
                Rod = rodSolid,
                Knob = knobSolid,
                Nut = nutSolid,
                HandRing = handRing,
            };

            // A ring hitting the under-desk obstacle only warns; 12 is the same radial allowance
            // used to build handRing.
            if (obstacleSolid != null && HeadphoneStandSolid.Hit(handRing, obstacleSolid) > Ct)
            {
                e.Warn("N-HPH-KNOB-ACCESS", Phrase("N-HPH-KNOB-ACCESS", new object[] { R(12, 2) }),
                    "k.yo");
            }

            // This is called only inside the obstacleSolid != null branch below, which is what the
            // null-forgiving operator relies on.
            bool HitsObstacle(HeadphoneStandPart p) =>
                p.Pieces.Any(pc => HeadphoneStandSolid.Penetration(pc, obstacleSolid!) > Ct);

            if (obstacleSolid != null)
            {
                // Collects each model part that penetrates the obstacle, then the rod and knob;
                // Distinct drops repeated names from the message.
                var hits = m.Parts.Where(HitsObstacle).Select(p => p.Name).ToList();
                if (HeadphoneStandSolid.Penetration(rodSolid, obstacleSolid) > Ct) { hits.Add("螺杆"); }
                if (HeadphoneStandSolid.Penetration(knobSolid, obstacleSolid) > Ct) { hits.Add("手柄"); }
                if (hits.Count > 0)
                {
                    e.Error("C-HPH-OBST-HIT", Phrase("C-HPH-OBST-HIT",
                        new object[] { R(obstacle!.Value.Y, 2), R(obstacle.Value.H, 2), string.Join("、", hits.Distinct()) }),
                        "k.yo", null);
                }
            }

            // Assembly simulation: each step samples progress t from 0 (fully outside) to 1 (final
            // position) and records interferences above Ct.
            token.ThrowIfCancellationRequested();
            var installHits = new List<HeadphoneStandInstallHit>();
            var snapBody = m.MemberParts("body").ToList();
            var obstacles = new List<(string Id, HeadphoneStandSolid Solid)> { ("桌板", deskSolid) };
            if (obstacleSolid != null)
            {
                obstacles.Add(("桌底障碍", obstacleSolid));
            }

            // Nut insertion: the nut starts W/2 + 14 beyond the open slot edge and moves to its
            // seat in 11 steps, e.g. W = 20 gives offsets 24, 21.6, … 0. Per step only the deepest
            // penetration into any seat piece is kept.
            for (var k = 0; k <= 10; k++)
            {
                var t = k / 10.0;
                var shift = side * (W / 2 + 14) * (1 - t);
                var moved = nutSolid.Move(shift, 0, 0);
                var depth = seat.Pieces.Max(pc => HeadphoneStandSolid.Penetration(moved, pc));
                if (depth > Ct)
                {
                    installHits.Add(new HeadphoneStandInstallHit(
                        "nut", null, t, InstallProgress("nut", t), "螺母", "螺母座层", depth));
                }
            }

            // retract moves the rod so its tip ends 0.5 below the lower jaw's inner face, keeping
            // it out of the gap while the clamp slides on; the knob moves with it.
            var retract = zLi - 0.5 - tipFinal;
            var rodRetracted = rodSolid.Move(0, 0, retract);
            var knobRetracted = knobSolid.Move(0, 0, retract);
            var softU = m.References.FirstOrDefault(r => r.Kind == "softU");
            // Everything that travels with the clamp while sliding: each body piece, the retracted
            // rod and knob, the seated nut and the upper soft pad when present.
            var sliders = snapBody
                .SelectMany(p => p.Pieces.Select(pc => (p.Name, pc)))
                .Concat(new (string, HeadphoneStandSolid)[] { ("螺杆（缩回）", rodRetracted), ("手柄", knobRetracted), ("螺母", nutSolid) })
                .ToList();
            if (softU != null)
            {
                sliders.Add(("上软垫", softU.Solid));
            }

            // Slide-on: the assembly starts dt + 14 toward -y and moves to final in 11 steps. Per
            // step only the single worst mover/obstacle pair against the desk or under-desk
            // obstacle is kept.
            for (var k = 0; k <= 10; k++)
            {
                var t = k / 10.0;
                var shift = -(dt + 14) * (1 - t);
                (string Mover, string Obstacle, double Depth)? worst = null;
                foreach (var (mid, mSol) in sliders)
                {
                    var moved = mSol.Move(0, shift, 0);
                    foreach (var (oid, oSol) in obstacles)
                    {
                        var interference = HeadphoneStandSolid.Hit(moved, oSol);
                        if (interference > Ct && (!worst.HasValue || interference > worst.Value.Depth))
                        {
                            worst = (mid, oid, interference);
                        }
                    }
                }
                if (worst.HasValue)
                {
                    installHits.Add(new HeadphoneStandInstallHit(
                        "slide", null, t, InstallProgress("slide", t),
                        worst.Value.Mover, worst.Value.Obstacle, worst.Value.Depth));
                }
            }

            token.ThrowIfCancellationRequested();
            // The pad and lower soft pad are raised so the pad bottom sits 0.05 above the lower
            // jaw's inner face, the position the turn-down step later lowers them from.
            var lift = zLi + 0.05 - padBottom;
            var padLifted = pad.Pieces[0].Move(0, 0, lift);
            var softLLifted = m.References.FirstOrDefault(r => r.Kind == "softL")?.Solid.Move(0, 0, lift);
            // The pad is checked against the desk, the obstacle, every body piece and the
            // retracted rod, but not against the nut or knob.
            var padObstacles = obstacles
                .Concat(snapBody.SelectMany(p => p.Pieces.Select(pc => (p.Name, pc))))
                .Append(("螺杆（缩回）", rodRetracted))
                .ToList();
            var movers = new List<(string Id, HeadphoneStandSolid Solid)> { ("压脚", padLifted) };
            if (softLLifted != null)
            {
                movers.Add(("下软垫", softLLifted));
            }

            (string Mover, string Obstacle, double Depth)? PadHit(double x, double y, double z)
            {
                (string Mover, string Obstacle, double Depth)? worst = null;
                // PadHit offsets each mover and returns the deepest interference above Ct over all
                // pad obstacles, or null when nothing interferes.
                foreach (var (mid, mSol) in movers)
                {
                    var moved = mSol.Move(x, y, z);
                    foreach (var (oid, oSol) in padObstacles)
                    {
                        var interference = HeadphoneStandSolid.Hit(moved, oSol);
                        if (interference > Ct && (!worst.HasValue || interference > worst.Value.Depth))
                        {
                            worst = (mid, oid, interference);
                        }
                    }
                }
                return worst;
            }

            // Entry candidates start 14 beyond contact: from +y the pad's rear edge clears the jaw
            // tip by 14, and from ±x its far edge clears the jaw side by 14.
            var reachIn = ytip - ys + padR + 14;
            var reachSide = W / 2 + padR + 14;
            var directions = new List<HeadphoneStandPadDirection>();
            var candidates = new (string Id, CadVector3 Vector)[]
            {
                ("in", new CadVector3(0, reachIn, 0)),
                ("R", new CadVector3(reachSide, 0, 0)),
                ("L", new CadVector3(-reachSide, 0, 0)),
            };
            foreach (var (id, vector) in candidates)
            {
                var hits = new List<HeadphoneStandInstallHit>();
                // Each direction is sampled in 21 steps toward zero offset, with progress mapped
                // to 60..80; a direction is Ok only if no step interferes.
                for (var k = 0; k <= 20; k++)
                {
                    var t = k / 20.0;
                    var hit = PadHit(vector.X * (1 - t), vector.Y * (1 - t), vector.Z * (1 - t));
                    if (hit.HasValue)
                    {
                        hits.Add(new HeadphoneStandInstallHit(
                            "pad", id, t, 60 + 20 * t, hit.Value.Mover, hit.Value.Obstacle, hit.Value.Depth));
                    }
                }
                directions.Add(new HeadphoneStandPadDirection(id, vector, hits.Count == 0, hits.FirstOrDefault(), hits));
            }

            // An explicit k.padIn picks that direction even when it is blocked. "auto" takes the
            // first Ok direction in the order in, R, L, and falls back to in.
            var want = E(v, "k.padIn");
            var chosen = want != "auto"
                ? directions.First(d => d.Id == want)
                : directions.FirstOrDefault(d => d.Ok) ?? directions[0];
            installHits.AddRange(chosen.Hits);
            token.ThrowIfCancellationRequested();

            // Turn-down: the pad is lowered from its lifted position to final, with hits at t = 1
            // ignored. Rod and knob drop from the retracted position to final and are checked
            // against every obstacle except the desk.
            for (var k = 0; k <= 10; k++)
            {
                var t = k / 10.0;
                var hit = PadHit(0, 0, -lift * t);
                if (hit.HasValue && t < 1 - 1e-9)
                {
                    installHits.Add(new HeadphoneStandInstallHit(
                        "turn", null, t, InstallProgress("turn", t), hit.Value.Mover, hit.Value.Obstacle, hit.Value.Depth));
                }
                var drop = retract * (1 - t);
                var turners = new (string Id, HeadphoneStandSolid Solid)[] { ("螺杆", rodSolid), ("手柄", knobSolid) };
                foreach (var (mid, mSol) in turners)
                {
                    foreach (var (oid, oSol) in obstacles)
                    {
                        if (oid == "桌板")
                        {
                            continue;
                        }
                        var interference = HeadphoneStandSolid.Hit(mSol.Move(0, 0, drop), oSol);
                        if (interference > Ct)
                        {
                            installHits.Add(new HeadphoneStandInstallHit(
                                "turn", null, t, InstallProgress("turn", t), mid, oid, interference));
                        }
                    }
                }
            }

            m.Install = new HeadphoneStandInstall(installHits, want, chosen.Id, chosen.Vector, directions);

            // This error is suppressed when a gap error is already raised. It reports the first
            // recorded hit, which comes from the earliest failing stage because hits are appended
            // in the order nut, slide, pad, turn.
            if (installHits.Count > 0 && !e.Has("C-HPH-CLAMP-TIGHT") && !e.Has("C-HPH-PAD-INSERT"))
            {
                var first = installHits[0];
                var alternatives = directions.Where(d => d.Ok && d.Id != chosen.Id).ToList();
                var padStep = first.Step == "pad" || first.Step == "turn";
                var args = new object[]
                {
                    StepName(first), R(first.Progress, 0), first.Mover + "/" + first.Obstacle, R(first.Penetration, 2), R(Ct, 2)
                };
                string message;
                // With auto or no other Ok direction, each direction's status is listed only when
                // the first hit is a pad or turn step and no alternative exists. An explicit
                // choice that has free alternatives names those alternatives instead.
                if (want == "auto" || alternatives.Count <= 0)
                {
                    message = alternatives.Count == 0 && padStep
                        ? Phrase("C-HPH-INSTALL-PATH.3", [.. args, string.Join("，", directions.Select(d => d.First == null
                            ? Phrase("install.ok", DirectionName(d.Id))
                            : Phrase("install.blocked", DirectionName(d.Id), d.First.Obstacle)))])
                        : Phrase("C-HPH-INSTALL-PATH", args);
                }
                else
                {
                    message = Phrase("C-HPH-INSTALL-PATH.2",
                        [.. args, string.Join("、", alternatives.Select(d => DirectionName(d.Id)))]);
                }
                // Pad and turn hits point to k.padIn and the rest to k.yo; the padIn context is
                // attached only when another direction would work.
                e.Error("C-HPH-INSTALL-PATH", message, padStep ? "k.padIn" : "k.yo",
                    new HeadphoneStandIssueContext(null, padStep && alternatives.Count > 0 ? "padIn" : null, double.NaN, null));
            }
        }
    }
}
