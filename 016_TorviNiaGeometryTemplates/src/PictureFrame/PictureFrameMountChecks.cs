using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.PictureFrameParameterResolver;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Desk and wall mount checks of the picture frame: the desk slot, tilt, contact and centre of
/// gravity; the wall keyholes against the wall screws (entry, narrow slot, head retention, head
/// pocket, end position) and the frame's back against the wall.
/// </summary>
public static class PictureFrameMountChecks
{
    private const double E = 1e-7;

    /// <summary>Keyhole at x = ox: entry circle (centre C, radius R), narrow slot of half width Rw
    /// up to the top centre U, and the two points X where the entry circle meets the slot sides.</summary>
    public static PictureFrameKeyGeo KeyGeo(PictureFrameDims m, double ox)
    {
        ArgumentNullException.ThrowIfNull(m);
        double r = m.De / 2, rw = m.Ws / 2;
        double h = r > rw ? Math.Sqrt(r * r - rw * rw) : 0;
        return new PictureFrameKeyGeo(r, rw, (ox, m.Ky), (ox, m.Ky + m.Lk),
            new[] { (ox - rw, m.Ky + h), (ox + rw, m.Ky + h) });
    }

    /// <summary>Signed distance of p to the keyhole outline (entry circle ∪ narrow slot), positive
    /// inside. Inside the union the larger of the two distances is used (a lower bound).</summary>
    public static double KeyUnionSd(PictureFrameDims m, double ox, (double X, double Y) p, PictureFrameKeyGeo k)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(k);
        double circle = k.R - Math.Sqrt(Sq(p.X - k.C.X) + Sq(p.Y - k.C.Y));
        double slot = k.Rw - PictureFrameShapes.SegmentDistance(p.X, p.Y, ox, m.Ky, ox, m.Ky + m.Lk);
        return Math.Max(circle, slot);
    }

    /// <summary>Signed distance of p to the head pocket (a slot of width Wp over Ky..Ky+Lk), positive inside.</summary>
    public static double PocketSd(PictureFrameDims m, double ox, (double X, double Y) p)
    {
        ArgumentNullException.ThrowIfNull(m);
        return m.Wp / 2 - PictureFrameShapes.SegmentDistance(p.X, p.Y, ox, m.Ky, ox, m.Ky + m.Lk);
    }

    /// <summary>The wall screws against the right keyhole (the left one mirrors it): offsets, the end
    /// position after sliding down and what stops it there.</summary>
    public static PictureFrameWallScrew WallScrew(PictureFrameModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var m = model.Dims;
        var ws = model.References?.Ws;
        if (m == null || ws == null || m.Desk) return new PictureFrameWallScrew("off", Phrase("wall.off"));
        if (!ws.Use) return new PictureFrameWallScrew("off", Phrase("wall.off"));
        if (!ws.Ok) return new PictureFrameWallScrew("unknown", Phrase("wall.src", Phrase("src." + ws.Source)));
        if (ws.Missing.Count > 0 || ws.Values.Values.Any(v => v == null))
        {
            var miss = ws.Values.Where(v => v.Value == null).Select(v => Label("ws." + v.Key));
            return new PictureFrameWallScrew("unknown", Phrase("wall.part", string.Join("、", miss)));
        }
        double rs = ws["sd"]!.Value / 2, rh = ws["hD"]!.Value / 2, hh = ws["hH"]!.Value, lu = ws["Lu"]!.Value, sx = ws["sx"]!.Value;
        double dOff = (sx - m.Ksx) / 2, ad = Math.Abs(dOff);
        var k = KeyGeo(m, m.Kx);
        double cx = m.Kx + dOff;
        bool ok = Dec(m.Ws / 2 - rs - ad) >= -E;

        // Highest shaft centre on x = cx: the narrow slot (top semicircle) or the entry circle,
        // whichever reaches higher; a shaft wider than the slot stops on the slot corners.
        double ySlot = k.Rw - rs >= ad ? k.U.Y + Math.Sqrt(Math.Max(0, Sq(k.Rw - rs) - ad * ad)) : double.NegativeInfinity;
        double yEntry = k.R - rs >= ad ? m.Ky + Math.Sqrt(Math.Max(0, Sq(k.R - rs) - ad * ad)) : double.NegativeInfinity;
        string piece;
        double ys;
        if (!ok)
        {
            var xc = k.X[1];
            double dx = Math.Abs(cx - xc.X);
            ys = dx < rs ? xc.Y - Math.Sqrt(rs * rs - dx * dx) : yEntry;
            piece = dx < rs ? "corner" : "other";
        }
        else if (ySlot >= yEntry - E) { ys = ySlot; piece = "slot"; }
        else { ys = yEntry; piece = "entry"; }
        if (!double.IsFinite(ys))
            return new PictureFrameWallScrew("ok", "", dOff, ad, rs, rh, hh, lu, ws.Dev, m.Ky, m.Ky, m.Ky, "none", 0, 0, "bad", k, ok);

        // Highest head centre in the head pocket; a head wider than the pocket does not limit the
        // slide (its side hit is reported apart).
        double yh = m.Wp / 2 - rh >= ad ? m.Ky + m.Lk + Math.Sqrt(Math.Max(0, Sq(m.Wp / 2 - rh) - ad * ad)) : double.PositiveInfinity;
        double yf = Math.Min(ys, yh);
        double endS = Dec(KeyUnionSd(m, m.Kx, (cx, yf), k) - rs);
        double endH = Dec(PocketSd(m, m.Kx, (cx, yf)) - rh);
        if (!ok) endS = Math.Min(endS, Dec(Math.Sqrt(Sq(cx - k.X[1].X) + Sq(yf - k.X[1].Y)) - rs));
        string first = endS < -E || endH < -E ? "bad" : Math.Abs(ys - yh) <= E ? "both" : ys < yh ? "shaft" : "head";
        return new PictureFrameWallScrew("ok", "", dOff, ad, rs, rh, hh, lu, ws.Dev, yf, ys, yh, piece, endS, endH, first, k, ok);
    }

    /// <summary>The end-position sentence of the wall screws.</summary>
    public static string WallEndText(PictureFrameWallScrew w)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (w.First == "bad") return Phrase("wall.endBad", G(w.EndS), G(w.EndH));
        string what = w.First switch
        {
            "both" => Phrase("wall.endBoth", Phrase("piece." + w.Piece)),
            "shaft" => Phrase("wall.endShaft", Phrase("piece." + w.Piece), G(w.EndH)),
            _ => Phrase("wall.endHead", G(w.EndS))
        };
        return Phrase("wall.end", R(w.Yf, 3), what, G(w.EndS), G(w.EndH));
    }

    internal static PictureFrameMount Wall(PictureFrameEvaluator.Ctx c, PictureFrameDims m)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(m);
        var model = c.Model;
        var mt = new PictureFrameMount();
        var w = WallScrew(model);
        mt.Screw = w;
        bool bad = false, part = false;
        if (w.State != "ok")
        {
            mt.State = w.State;
            mt.Why = w.Why;
            if (w.State == "unknown") c.Add("info", "wsUnknown", "ws.src", "mount", "wsref", "", new object[] { w.Why });
        }
        else
        {
            double e = w.E;
            void Check(string k, string name, double g, string proto, string field, object[] args, bool shortUnk = false)
            {
                string st = PictureFrameEvaluator.St3e(g, e);
                mt.Items.Add(new PictureFrameItem { K = k, Name = name, G = g, State = st, Src = "ws" });
                if (st == "hit") { bad = true; c.Add("error", proto, field, "mount", "wall", "", args); }
                else if (st == "unk") { part = true; c.Add("info", proto + (shortUnk ? "unk" : "Unk"), "ws.e", "mount", "wsref", "", new object[] { name }); }
                else if (st == "touch") { part = true; c.Add("warn", proto + "Touch", field, "mount", "wall", "", new object[] { name }); }
            }
            string spacing = Phrase("wall.spacing", R(w.D * 2 + m.Ksx), R(m.Ksx), G(w.D));
            Check("spacing", spacing, m.Ws / 2 - w.Rs - w.Ad, "wSpacing", "ws.sx", new object[] { spacing });
            string entry = Phrase("wall.entry", R(w.Rh * 2), R(m.De));
            Check("entry", entry, m.De / 2 - w.Ad - w.Rh, "wEntry", "w.De", new object[] { entry });
            string under = Phrase("wall.under", R(w.Lu), R(m.Tl));
            Check("under", under, w.Lu - m.Tl, "wUnder", "ws.Lu", new object[] { under });
            string depth = Phrase("wall.depth", R(w.Lu + w.HH), R(m.Tl + m.Hp));
            Check("depth", depth, m.Tl + m.Hp - w.Lu - w.HH, "wPocket", "w.hp", new object[] { depth });
            string pocketW = Phrase("wall.pocketW", R(m.Wp));
            Check("pocketW", pocketW, m.Wp / 2 - w.Ad - w.Rh, "wPocketW", "w.wp", new object[] { pocketW }, true);
            // Head cover beyond the narrow slot, on the smaller and the larger side.
            double coverA = w.Rh - (m.Ws / 2 + w.Ad), coverB = w.Rh - (m.Ws / 2 - w.Ad);
            mt.Cover = (coverA, coverB);
            string retainSt = coverA <= E ? "hit" : "ok";
            mt.Items.Add(new PictureFrameItem { K = "retain", Name = Phrase("wall.retain"), G = coverA, State = retainSt, Src = "ws" });
            if (retainSt == "hit") { bad = true; c.Add("error", "wRetain", "ws.hD", "mount", "wall", "", new object[] { R(w.Rh * 2), R(m.Ws), G(coverA) }); }
            mt.State = bad ? "bad" : part ? "partial" : "ok";
        }

        // The back against the wall: the push rib may stand out past the rails' back face.
        if (!(model.References?.Wall ?? false))
        {
            mt.WallState = "off";
            mt.WallWhy = Phrase("wall.wallOff");
        }
        else if (model.RibOut > m.Rd + E)
        {
            mt.WallState = "bad";
            mt.WallWhy = Phrase("C-PFR-WALL-HIT", G(model.RibOut));
            c.Add("error", "wallHit", "b.gd", "mount", "wall", "", new object[] { G(model.RibOut) });
            if (mt.State == "ok" || mt.State == "partial") mt.State = "bad";
        }
        return mt;
    }

    internal static PictureFrameMount Desk(PictureFrameEvaluator.Ctx c, PictureFrameDims m)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(m);
        var model = c.Model;
        var rf = model.References!;
        var mt = new PictureFrameMount();
        bool bad = false, part = false;

        // Slot depth on the front wall and on the rear wall, measured from the slot floor.
        mt.Depth = (m.L, m.YTopR - m.YS0);
        // The inserted section (front face to the rails' back face, or the push rib if it stands
        // further out) against the slot thickness.
        double tIns = Math.Max(m.ZW, m.D + Math.Max(0, model.RibOut));
        double gap = (m.ZSr - m.ZSf - tIns) / 2;
        mt.Play = gap;
        // The play lets the frame rock in the slot until it bears on the front top edge and the
        // rear bottom edge.
        double rock = m.L > E ? Math.Atan2(Math.Max(0, 2 * gap), m.L) * 180 / Math.PI : 0;
        mt.Tilt = (m.Th - rock, m.Th + rock);
        string slotName = Phrase("desk.slot", R(tIns), R(m.ZSr - m.ZSf));
        string slotSt = PictureFrameEvaluator.St3(gap);
        mt.Items.Add(new PictureFrameItem { K = "slot", Name = slotName, G = gap, State = slotSt });
        if (slotSt == "hit") { bad = true; c.Add("error", "deskSlot", "d.c", "mount", "desk", "", new object[] { G(gap) }); }
        else if (slotSt == "touch") { part = true; c.Add("warn", "deskSlotTouch", "d.c", "mount", "desk", ""); }
        if (model.RibOut > E && model.RibOut <= m.Rd + E)
            mt.Items.Add(new PictureFrameItem { K = "rib", Name = Phrase("desk.rib"), G = m.Rd - model.RibOut, State = "ok" });
        double endGap = (m.Ls - m.Wo) / 2;
        string endSt = PictureFrameEvaluator.St3(endGap);
        mt.Items.Add(new PictureFrameItem { K = "end", Name = Phrase("desk.end", R(m.Wo), R(m.Ls)), G = endGap, State = endSt });
        if (endSt == "hit") { bad = true; c.Add("error", "deskEnd", "d.ce", "mount", "desk", "", new object[] { G(endGap) }); }

        // Contact with the desk: whole base, two feet, or a line when the feet have no width.
        var span = (m.Yf, m.Yr);
        PictureFrameContact contact;
        if (m.Foot == "two")
            contact = m.Fw <= E
                ? new PictureFrameContact("line", 0, span, new[] { (m.Yf, m.Yf), (m.Yr, m.Yr) }, Why: Phrase("desk.line"))
                : new PictureFrameContact("feet", 2 * m.Fw * m.Lb, span, new[] { (m.Yf, m.Yf + m.Fw), (m.Yr - m.Fw, m.Yr) });
        else
            contact = new PictureFrameContact("full", (m.Yr - m.Yf) * m.Lb, span, new[] { (m.Yf, m.Yr) });
        var bump = rf.Desk;
        if (bump.Use && !bump.Ok)
        {
            part = true;
            c.Add("info", "deskBumpUnk", "dk.use", "mount", "desk", "");
            contact = contact with { Unknown = Phrase("N-PFR-DESK-BUMP-UNK") };
        }
        else if (bump.Ok)
        {
            // The bump range is relative to the base's front edge Yf.
            double b0 = m.Yf + bump.Y0!.Value, b1 = m.Yf + bump.Y1!.Value, h = bump.H!.Value;
            if (b1 <= m.Yf + E || b0 >= m.Yr - E || h <= E)
                contact = contact with { Bump = Phrase("desk.bumpOut") };
            else
            {
                // The base tips about the bump edge nearer the middle; the far bottom edge stays down.
                bool frontLifted = (b0 + b1) / 2 < (m.Yf + m.Yr) / 2;
                double pivot = frontLifted ? Math.Max(b1, m.Yf) : Math.Min(b0, m.Yr);
                double arm = frontLifted ? m.Yr - pivot : pivot - m.Yf;
                double alpha = Math.Atan2(h, Math.Max(arm, E)) * 180 / Math.PI;
                part = true;
                c.Add("info", "deskLift", "dk.h", "mount", "desk", frontLifted ? "" : ".2", new object[] { R(h), R(alpha, 1) });
                contact = new PictureFrameContact("lifted", 0, frontLifted ? (pivot, m.Yr) : (m.Yf, pivot), Array.Empty<(double, double)>(),
                    frontLifted ? (pivot, m.Yr) : (m.Yf, pivot), alpha, pivot, !frontLifted,
                    Bump: Phrase(frontLifted ? "N-PFR-DESK-LIFT" : "N-PFR-DESK-LIFT.2", R(h), R(alpha, 1)));
            }
        }
        mt.Contact = contact;
        mt.ContactArea = contact.Area;

        // Centre of gravity: its horizontal projection against the support span.
        var ce = rf.Centre;
        var sp = contact.Kind == "lifted" ? contact.Lines!.Value : span;
        if (!ce.Use) mt.Centre = new PictureFrameCentreCheck("unknown", Phrase("cg.unknown"), 0, 0, (sp.Item1, sp.Item2));
        else if (!ce.Ok) { part = true; mt.Centre = new PictureFrameCentreCheck("unknown", Phrase("cg.part"), 0, 0, (sp.Item1, sp.Item2)); }
        else
        {
            mt.CentreKnown = true;
            double wy = m.ToW(ce.Y, ce.Z).Y;
            double margin = Dec(Math.Min(wy - sp.Item1, sp.Item2 - wy));
            if (margin < -E)
            {
                bad = true;
                mt.Centre = new PictureFrameCentreCheck("out", Phrase("cg.out", G(-margin)), margin, wy, (sp.Item1, sp.Item2));
                c.Add("error", "cgOut", "cg.y", "mount", "desk", "", new object[] { G(-margin) });
            }
            else if (margin <= E)
            {
                part = true;
                mt.Centre = new PictureFrameCentreCheck("edge", Phrase("cg.edge"), margin, wy, (sp.Item1, sp.Item2));
                c.Add("warn", "cgEdge", "cg.y", "mount", "desk", "");
            }
            else mt.Centre = new PictureFrameCentreCheck("ok", Phrase("cg.ok", G(margin)), margin, wy, (sp.Item1, sp.Item2));
        }
        mt.State = bad ? "bad" : part ? "partial" : "ok";
        return mt;
    }

    private static double Sq(double v) => v * v;
}
