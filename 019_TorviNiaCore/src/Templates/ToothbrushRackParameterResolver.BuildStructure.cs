/*
 * Builds the rack model's geometry from resolved parameter values and a precomputed context `c`.
 * It fixes the rounded outline and cuts a tail opening for each slot point. On the two-piece
 * variant it derives the drip tray and skirt, then places drain slots for the free-hole or cell
 * layout. Next it adds the solids and, on the one-piece variant, checks where drips land. Order
 * matters: the tray must exist before drain slots are clamped to its skirt, and every opening must
 * be collected before the base plate takes them as holes. The drip-out test runs only after all
 * openings exist. Problems go to the collector `w` as errors, warnings or infos, and blocking ones
 * also go to `m.Conflicts`.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// Mutates `m`: appends to Openings, DrainSlots, Conflicts and parts, and sets Outline, Tray,
    /// CleanOpen, LipTop and Drip. `m.Slots` must hold an entry for every point id in
    /// `c.Lay.Points`.
    /// </summary>
    private static void BuildStructure(IReadOnlyDictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel m, Collector w, Ctx c)
    {
        // `A` reads one numeric parameter by key through `N`. For UsableHalfDepth, `u` is how far
        // `|x|` lies past the corner arc's centre. With Hw=50, R=10, Hd=30 and x=45, u=5 and the
        // result is 30−10+√(100−25)≈28.66. Any `|x|`≤40 gives the full 30, and `|x|`≥50 gives 0.
        double A(string k) => N(values, k);
        // Half-depth of the rounded outline at |x|.
        double UsableHalfDepth(double x) { double u = Math.Abs(x) - (c.Hw - c.R); return u <= 0 ? c.Hd : u >= c.R ? 0 : c.Hd - c.R + Math.Sqrt(c.R * c.R - u * u); }
        // The centre comb uses slot diameter D and the hook comb uses Dtop. Both become hole sets
        // in the guide and guideTop plates further down.
        CadVector2[] CenterComb(ToothbrushRackPoint p) => ToothbrushRackPolygons.Circle(p.X, p.Y, m.Slots[p.Id].D / 2);
        CadVector2[] HookComb(ToothbrushRackPoint p) => ToothbrushRackPolygons.Circle(p.X, p.Y, m.Slots[p.Id].Dtop / 2);
        var hw = c.Hw; var hd = c.Hd; var r = c.R; var tw = c.Tw; var zBase = c.ZBase;
        var zT = zBase + c.Tb; var rack = c.Rack; var center = c.Lay.Points;
        // The outline spans ±hw by ±hd around the origin, as the end-band rectangles below assume.
        var outline = ToothbrushRackPolygons.RoundedRectangle(hw, hd, r);
        // Outline is fixed before anything is cut out of it — the openings below
        // are derived from exactly these points.
        m.Outline = outline;

        // Each point gets a "tail" opening of diameter Dt carrying its position id. The drip-out
        // check later looks up `m.Slots[o.Position]` for tail openings, so the id must be set
        // here.
        foreach (var p in center)
        {
            var s = m.Slots[p.Id];
            m.Openings.Add(new ToothbrushRackOpening("tail", p.Id,
                ToothbrushRackPolygons.Circle(p.X, p.Y, s.Dt / 2, EvaluationCacheCapacity),
                p.X, p.Y, s.Dt / 2, s.Dt));
        }

        // `tr` stays null on the one-piece rack, and every later use also checks `c.Two`.
        ToothbrushRackTray? tr = null;
        if (c.Two)
        {
            // One formula, shared with the spec.
            tr = new ToothbrushRackTray
            {
                Sx = A("tr.sx"),
                Sy = A("tr.sy"),
                Sd = A("tr.sd"),
                St = A("tr.st"),
                C = A("tr.c"),
                HT = A("tr.hT"),
                Wall = A("tr.tw"),
                Floor = A("tr.tf")
            };
            // The skirt is inset from the body by Sx and Sy. Its radius is kept just under both
            // half-extents and never below 0. For example, r=8, SkirtHw=40 and SkirtHd=5 give
            // min(8, 39.999999, 4.999999)=4.999999.
            tr.SkirtHw = hw - tr.Sx;
            tr.SkirtHd = hd - tr.Sy;
            tr.SkirtR = Math.Max(0, Math.Min(Math.Min(r, tr.SkirtHw - 1e-6), tr.SkirtHd - 1e-6));
            // The skirt's lower edge sits Sd below the tray top HT.
            tr.ZSkirt = tr.HT - tr.Sd;
            // The tray cavity grows the skirt by clearance C, and the outer shell grows it by a
            // further Wall. Radii grow by the same amounts, so the three outlines stay concentric
            // offsets. SkirtHw=40, C=0.3 and Wall=2 give InHw=40.3 and OutHw=42.3.
            tr.InHw = tr.SkirtHw + tr.C;
            tr.InHd = tr.SkirtHd + tr.C;
            tr.InR = tr.SkirtR + tr.C;
            tr.OutHw = tr.InHw + tr.Wall;
            tr.OutHd = tr.InHd + tr.Wall;
            tr.OutR = tr.InR + tr.Wall;
            // The opening the drips actually reach: must stay ≥ 2 (C-TBR-SKIRT-NEG).
            tr.SkirtInHw = tr.SkirtHw - tr.St;
            // SkirtInHw and SkirtInHd are not clamped and may go negative; only the radius is
            // floored at 0. The check below reports the small case.
            tr.SkirtInHd = tr.SkirtHd - tr.St;
            tr.SkirtInR = Math.Max(0, tr.SkirtR - tr.St);
            m.Tray = tr;

            // The message shows full skirt widths, twice the half-widths, and the issue points at
            // `tr.sx` with `tr.sy` attached.
            if (tr.SkirtHw - tr.St < 2 || tr.SkirtHd - tr.St < 2)
                w.Error("C-TBR-SKIRT-NEG", Phrase("C-TBR-SKIRT-NEG", R(2 * tr.SkirtHw, 1), R(2 * tr.SkirtHd, 1)),
                    field: "tr.sx",
                    context: new ToothbrushRackIssueContext(Also: ["tr.sy"]));
            // The 1e-9 tolerance lets exactly 1.6 pass. Wall and floor share one error code but
            // use different phrases.
            if (tr.St < 1.6 - 1e-9)
                w.Error("C-TBR-SKIRT-THIN", Phrase("C-TBR-SKIRT-THIN", R(tr.St, 2), R(1.6, 2)),
                    field: "tr.st");
            if (tr.Wall < 1.6 - 1e-9)
                w.Error("C-TBR-TRAY-THIN", Phrase("C-TBR-TRAY-THIN", R(tr.Wall, 2), R(1.6, 2)),
                    field: "tr.tw");
            if (tr.Floor < 1.6 - 1e-9)
                w.Error("C-TBR-TRAY-THIN", Phrase("C-TBR-TRAY-THIN.2", R(tr.Floor, 2), R(1.6, 2)),
                    field: "tr.tf");

            // Clearance between the two solids themselves: zero or less means the
            // printed parts touch or cross, so the drainer can never be inserted.
            if (tr.C <= 0.01 + 1e-9)
            {
                // Clearance ranges: up to 0.01 is an error plus a "skirt" conflict, below 0.15
                // warns tight, above 1.0 warns loose, and anything between is silent.
                m.Conflicts.Add(new ToothbrushRackConflict("skirt", null, null, null, false));
                w.Error("C-TBR-FIT-NONE", Phrase("C-TBR-FIT-NONE", R(tr.C, 2)),
                    field: "tr.c",
                    context: new ToothbrushRackIssueContext(
                        FixGen: "fitNone"));
            }
            else if (tr.C < 0.15 - 1e-9)
                w.Warn("N-TBR-FIT-TIGHT", Phrase("N-TBR-FIT-TIGHT", R(tr.C, 2), R(0.15, 2)), field: "tr.c");
            else if (tr.C > 1.0 + 1e-9)
                w.Warn("N-TBR-FIT-LOOSE", Phrase("N-TBR-FIT-LOOSE", R(tr.C, 2), R(1.0, 2)), field: "tr.c");

            // Seat band, measured on the tighter axis.
            tr.BandX = Math.Min(hw, tr.OutHw) - tr.InHw;
            // The seat band is how far the tray wall reaches under the body, with the outer edge
            // capped at the body's half-extent. For hw=45, InHw=40.3 and OutHw=42.3, BandX=2.0. If
            // hw=41 instead, BandX=0.7 and the check fails.
            tr.BandY = Math.Min(hd, tr.OutHd) - tr.InHd;
            tr.Band = Math.Min(tr.BandX, tr.BandY);
            if (tr.Band < 1.6 - 1e-9)
            {
                // fit_nowhere depends on the seat band, not on the tray height alone.
                m.Conflicts.Add(new ToothbrushRackConflict("trayWall", null, null, null, false));
                // The reported field is the axis with the smaller band; on a tie it is `tr.sy`.
                w.Error("C-TBR-SEAT-SHORT",
                    Phrase("C-TBR-SEAT-SHORT", R(tr.Band, 2), R(tr.BandX, 2),
                        R(tr.BandY, 2), R(1.6, 2)),
                    field: tr.BandX < tr.BandY ? "tr.sx" : "tr.sy",
                    context: new ToothbrushRackIssueContext(["tr.tw"],
                        "seatShort"));
            }
            // The gap between the skirt's lower edge and the tray floor must be at least 1. The
            // short-locator warning is only checked when that gap passes.
            if (tr.ZSkirt - tr.Floor < 1.0 - 1e-9)
            {
                // fit_nowhere depends on the floor-to-skirt clearance too.
                m.Conflicts.Add(new ToothbrushRackConflict("skirt", null, null, null, false));
                w.Error("C-TBR-SKIRT-FLOOR",
                    Phrase("C-TBR-SKIRT-FLOOR", R(tr.ZSkirt, 2), R(tr.Floor, 2),
                        R(tr.ZSkirt - tr.Floor, 2), R(1.0, 2)),
                    field: "tr.sd",
                    context: new ToothbrushRackIssueContext(["tr.hT"],
                        "skirtFloor"));
            }
            else if (tr.Sd < 2 - 1e-9)
                w.Warn("N-TBR-LOC-SHORT", Phrase("N-TBR-LOC-SHORT", R(tr.Sd, 2), R(2, 2)), field: "tr.sd");
        }

        // ---- per-hole drain SLOT / cell drip-out — floor · base · assembly (C-TBR-CELL-SEALED) ----
        var sw = c.Sw;
        // A positive slot width asks for drain slots. Otherwise the cells layout reports each cell
        // as sealed.
        if (sw > 0)
        {
            // "holes" is the free layout; any other value of F takes the per-cell branch.
            if (c.F == "holes")
            {
                // A free layout is allowed to leave uneven holes. The drainage reference is the
                // centreline of each actual clear span between neighbouring holes, never
                // a fixed gap+diameter cell pitch.
                var spanCentres = center.Select(q => Math.Round(q.X, 6)).Distinct()
                    .OrderBy(x => x).ToList();
                // Distinct column X values are rounded to 6 decimals and sorted, so points sharing
                // an X collapse to one column. One drain goes midway between each neighbouring
                // pair: columns at −30, 0 and 30 give drains at −15 and 15.
                var drainCentres = new List<double>();
                for (int i = 0; i + 1 < spanCentres.Count; i++)
                    drainCentres.Add((spanCentres[i] + spanCentres[i + 1]) / 2);
                // The guard keeps `spanCentres[^1]` valid when there are no points.
                if (spanCentres.Count > 0)
                {
                    // `last` is the outermost column pushed out by the largest MaxDiameter value
                    // over all slots.
                    double rMax = c.Slots.Max(MaxDiameter);
                    double last = spanCentres[^1] + rMax;
                    // Usable limit at each end: the wall or, on a one-piece rack, the 4 mm foot band.
                    double trailLimit = hw - Math.Max(tw, c.Two ? 0 : 4);
                    // An extra mirrored pair is added only if the end gap exceeds the slot width
                    // plus two 1.6 walls. With hw=60, tw=3 on a one-piece rack, trailLimit is 56.
                    // With last=45 and sw=5, the gap is 11 > 8.2, so drains go at ±50.5.
                    if (trailLimit - last > sw + 3.2)
                    {
                        double mid = (last + trailLimit) / 2;
                        drainCentres.Add(mid);
                        drainCentres.Add(-mid);
                    }
                }

                foreach (var xc in drainCentres)
                {
                    // Keep a 1.6 mm wall and a 1 mm margin inside the usable depth at the
                    // slot's outer edge; the tray skirt may cap it further.
                    double rMaxEnd = Math.Abs(xc) + sw / 2;
                    // Depth is taken at the slot's outer edge because the usable depth only
                    // shrinks outward. The full length is 2·min+sw, so the rounded ends reach
                    // min+sw/2. With a usable half-depth of 30 and sw=5, min=24.9 and yTop=54.8.
                    double min = UsableHalfDepth(rMaxEnd) - 1.6 - sw / 2 - 1.0;
                    if (c.Two && tr is not null) min = Math.Min(min, tr.SkirtInHd - 1.0 - sw / 2);
                    double yTop = 2 * min + sw;
                    // A slot shorter than sw+2 is dropped without any DrainSlot record, unlike a
                    // sealed one.
                    if (yTop < sw + 2) continue;
                    var poly = ToothbrushRackPolygons.Stadium(xc, 0, yTop, sw, false);
                    // A slot is sealed if it overlaps any ring grown by a 1.6 margin, comes within
                    // 1.6 of the end wall or foot band, or comes within 1 of the skirt opening.
                    // Sealed slots are recorded with zero length and the true flag but are not
                    // cut.
                    bool sealed_ = center.Any(p => Overlaps(poly, ToothbrushRackPolygons.Circle(p.X, p.Y, m.Slots[p.Id].Dt / 2 + c.Rw + 1.6)))
                        || Math.Abs(xc) + sw / 2 > hw - Math.Max(tw, c.Two ? 0 : 4) - 1.6 + Eps
                        || (c.Two && tr is not null && Math.Abs(xc) + sw / 2 > tr.SkirtInHw - 1.0 + Eps);
                    if (sealed_)
                        m.DrainSlots.Add(new ToothbrushRackDrainSlot(xc, 0, 0, sw, true, null));
                    else
                    {
                        m.Openings.Add(new ToothbrushRackOpening("slot", null, poly, xc, 0, yTop, sw));
                        m.DrainSlots.Add(new ToothbrushRackDrainSlot(xc, 0, yTop, sw, false, null));
                    }
                }
                // One info is raised for the whole set, however many slots were skipped.
                if (m.DrainSlots.Any(x => x.Skipped))
                    w.Info("N-TBR-SLOT-SKIP",
                        Phrase("N-TBR-SLOT-SKIP", R(1.6, 2)),
                        field: "d.sw");
            }
            else
            {
                // Hole cells: do NOT cut floor holes under the bristle section. A perimeter
                // opening lets dripping meet the wall at once; misaligned brushes drip onto
                // the plate/floor only and instead run to the centre connector or this drain.
                foreach (var q in center)
                {
                    var s = m.Slots[q.Id];
                    // `reach` is the ring's outer radius. Despite their names, x0 and x1 are Y
                    // values, running from the front wall's inner face to the ring's near edge.
                    // With hd=30, tw=2, q.Y=5, Dt=20 and Rw=2: reach=12, x0=−28, x1=−7, span=21.
                    double reach = (s.Dt + 2 * c.Rw) / 2;
                    double x0 = -hd + tw;
                    double x1 = q.Y - reach;
                    double span = x1 - x0;
                    // Cells of zero or negative width get neither a slot nor an error.
                    if (q.CellWidth > 0)
                    {
                        double wMax = q.CellWidth - 3.2;        // 2 × (0.5 jeu + 1.1 parois)
                        // The span must fit the slot plus two 1.6 walls, and the cell must leave
                        // at least sw+1 after subtracting 3.2.
                        if (span < sw + 3.2 - Eps || wMax < sw + 1)
                        {
                            m.Conflicts.Add(new ToothbrushRackConflict("base", q.Id, null, null, false));
                            w.Error("C-TBR-CELL-SEALED",
                                Phrase("C-TBR-CELL-SEALED", s.Label, R(span, 2)),
                                field: "D", context: new ToothbrushRackIssueContext(["d.sw"],
                                    "cellSealed", q.Id));
                        }
                        else
                        {
                            // The slot is centred midway along that Y span, at the cell's X.
                            double xc = (x0 + x1) / 2;
                            double wSpan = wMax;
                            // On the two-piece rack the slot length is capped to stay 1 inside the
                            // skirt opening. SkirtInHw=40 and q.X=30 give 2·(40−1−30)=18.
                            if (c.Two && tr is not null)
                                wSpan = Math.Min(wMax, 2 * (tr.SkirtInHw - 1.0 - Math.Abs(q.X)));
                            // This case reports `tr.sx` because the skirt, not the cell, is what
                            // makes the slot too short.
                            if (wSpan < sw + 1)
                            {
                                m.Conflicts.Add(new ToothbrushRackConflict("base", q.Id, null, null, false));
                                w.Error("C-TBR-CELL-SEALED",
                                    Phrase("C-TBR-CELL-SEALED.2", s.Label, R(q.X, 1)),
                                    field: "tr.sx", context: new ToothbrushRackIssueContext(
                                        FixGen: "dripOut", Position: q.Id));
                            }
                            else
                            {
                                var poly = ToothbrushRackPolygons.Stadium(q.X, xc, wSpan, sw, true);
                                m.Openings.Add(new ToothbrushRackOpening("slot", q.Id, poly,
                                    q.X, xc, wSpan, sw));
                                m.DrainSlots.Add(new ToothbrushRackDrainSlot(q.X, xc, wSpan, sw, false, q.Id));
                            }
                        }
                    }
                }
            }
        }
        else if (c.F == "cells")
        {
            // Without slot width every cell is sealed, so each point adds its own conflict and
            // error.
            foreach (var q in center)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("base", null, null, null, false));
                w.Error("C-TBR-CELL-SEALED",
                    Phrase("C-TBR-CELL-SEALED.3", m.Slots[q.Id].Label), field: "d.sw",
                    context: new ToothbrushRackIssueContext(
                        FixGen: "cellSealed", Position: q.Id));
            }
        }

        // ---- solids (derived from the outline and the slot table — never hand-drawn) ----
        AddPart(m, rack, "base", Phrase("part.base"), outline,
            new List<CadVector2[]>(m.Openings.Select(o => o.Poly)), zBase, zT, plate: true); // openings are product holes
        // The base plate just added took `m.Openings` as its holes, so openings added after it
        // would not be cut. Each point then gets two crossing bars of width Bc and length Dt+1.
        // Its ring starts 0.5 below the base top so the two solids overlap.
        foreach (var p in center)
        {
            var s = m.Slots[p.Id];
            double l = s.Dt / 2 + 0.5;
            double ch = c.Bc;
            // X-spanning bar, then the orthogonal one along Y.
            AddPart(m, rack, "bar", Phrase("part.bar", s.Label),
                Rect(p.X - l, p.X + l, p.Y - ch / 2, p.Y + ch / 2), null, zBase, zT, position: p.Id);
            AddPart(m, rack, "bar", Phrase("part.bar", s.Label),
                Rect(p.X - ch / 2, p.X + ch / 2, p.Y - l, p.Y + l), null, zBase, zT, position: p.Id, index: 1);
            AddAnnulus(m, rack, s, p, c.Rw, zT - 0.5, zT + c.Hl);
        }
        // The band overshoots the outline by 1 on three sides, so clipping leaves the outline's
        // rounded corners. A clip of fewer than 3 vertices is skipped.
        if (!c.Two)
            foreach (var side in new[] { -1, 1 })
            {
                // A 4 mm band at each end, clipped to the outline so its corners
                // follow the body's radius.
                var band = side > 0
                    ? Rect(hw - 4, hw + 1, -hd - 1, hd + 1)
                    : Rect(-hw - 1, -hw + 4, -hd - 1, hd + 1);
                var poly = ToothbrushRackPolygons.ClipConvex(band, outline);
                if (poly.Length < 3) continue;
                // Rises from the bed to half a millimetre into the body.
                AddPart(m, rack, "foot", Phrase(side > 0 ? "part.footR" : "part.footL"),
                    poly, null, 0, zBase + 0.5, index: side);
            }

        if (c.F == "holes")
        {
            // End walls of thickness tw run from 0.5 into the base to 0.5 above the guide bottom,
            // overlapping both.
            foreach (var side in new[] { -1, 1 })
            {
                var band = side > 0
                    ? Rect(hw - tw, hw + 1, -hd - 1, hd + 1)
                    : Rect(-hw - 1, -hw + tw, -hd - 1, hd + 1);
                var poly = ToothbrushRackPolygons.ClipConvex(band, outline);
                if (poly.Length >= 3)
                    AddPart(m, rack, "wall", Phrase(side > 0 ? "part.wallR" : "part.wallL"),
                        poly, null, zT - 0.5, c.L.ZGuideBottom + 0.5, index: side);
            }
            // `chBar` splits the guide's height. The lower plate uses the centre-comb holes, and
            // the top chBar, when above 1e-6, becomes a hook-comb plate overlapping the lower one
            // by 0.5.
            var chBar = N(values, "h.ch");
            var cc = center.Select(CenterComb).ToArray();
            var hc = center.Select(HookComb).ToArray();
            AddPart(m, rack, "guide", Phrase("part.guide"), outline, cc, c.L.ZGuideBottom, c.L.ZGuideTop - chBar,
                plate: true);
            if (chBar > 1e-6)
                AddPart(m, rack, "guideTop", Phrase("part.guideTop"), outline, hc, c.L.ZGuideTop - chBar - 0.5, c.L.ZGuideTop,
                    plate: true);
            // The warning is suppressed when C-TBR-GUIDE-LOW was already reported.
            m.CleanOpen = c.L.ZGuideBottom - (zT + c.Hl);   // final gap
            if (m.CleanOpen < 20 - 1e-9 && !w.Has("C-TBR-GUIDE-LOW"))
                w.Warn("N-TBR-CLEAN-TIGHT", Phrase("N-TBR-CLEAN-TIGHT", R(m.CleanOpen, 1), R(20, 2)),
                    field: "H");
        }
        else
        {
            // Wall inner face: radius max(r, tw) clears both the outline corner and
            // the lip's own corner, so the perimeter ring has constant width.
            double wallR = Math.Max(0, hw - Math.Max(r, tw) - 0.01);
            // Frame, lip and dividers start 0.5 below the base top so they fuse with it.
            double zB = zT - 0.5;
            // The lip rises c.lf above the brush rest.
            double lipTop = c.ZRest + A("c.lf");
            m.LipTop = lipTop;
            // The frame rises to the full height c.H. The lip lies along the front wall, spanning
            // ±(wallR+0.5) and tw deep.
            AddRing(m, rack, "frame", Phrase("part.frame"), hw, hd, r, tw, zB, c.H, wallR);
            AddPart(m, rack, "lip", Phrase("part.lip"),
                Rect(-wallR - 0.5, wallR + 0.5, -hd, -hd + tw), null, zB, lipTop);
            // Dividers sit at the layout's X positions with thickness Lay.Divider. They overlap
            // both long walls by 0.5, and their index is one-based.
            for (int i = 0; i < c.Lay.Dividers.Count; i++)
            {
                double dx = c.Lay.Dividers[i], dt = c.Lay.Divider;
                AddPart(m, rack, "divider", Phrase("part.divider", i + 1),
                    Rect(dx - dt / 2, dx + dt / 2, -hd + tw - 0.5, hd - tw + 0.5), null, zB, c.H, index: i + 1);
            }
            // Clean opening: the narrowest cell.
            m.CleanOpen = center.Count == 0 ? double.NaN : center.Min(q => q.CellWidth);
            if (A("c.lf") > 40 + 1e-9)
                w.Warn("N-TBR-CLEAN-DEEP",
                    Phrase("N-TBR-CLEAN-DEEP", R(A("c.lf"), 2), R(40, 2)), field: "c.lf");
            // With no points CleanOpen is NaN, so this comparison is false and nothing is warned.
            // In "each" mode the field uses the first id's "cw" key, otherwise "W".
            if (m.CleanOpen < 20 - 1e-9)
                w.Warn("N-TBR-CLEAN-TIGHT",
                    Phrase("N-TBR-CLEAN-TIGHT.2", R(m.CleanOpen, 1), R(20, 2)),
                    field: E(values, "c.by") == "each" ? BrushKey(values, m.Ids[0], "cw") : "W");
        }

        // Skirt and tray parts are built from the derived dimensions. The skirt runs from ZSkirt
        // to 0.5 above HT, the tray floor from 0 to Floor, and the tray wall from Floor−0.5 to HT.
        if (c.Two && tr is not null)
        {
            AddRing(m, "rack", "skirt", Phrase("part.skirt"), tr.SkirtHw, tr.SkirtHd, tr.SkirtR,
                            tr.St, tr.ZSkirt, tr.HT + 0.5);
            // Floor + wall close the overflow volume and overlap at z = Floor − ½.
            AddPart(m, "dripTray", "trayFloor", Phrase("part.trayFloor"),
                ToothbrushRackPolygons.RoundedRectangle(tr.OutHw, tr.OutHd, tr.OutR), null, 0, tr.Floor,
                plate: true);
            AddRing(m, "dripTray", "trayWall", Phrase("part.trayWall"), tr.OutHw, tr.OutHd, tr.OutR,
                tr.Wall, tr.Floor - 0.5, tr.HT);

            // UF-13: a product hole (core hole ∪ stadium slot) that does not lie
            // inside the skirt opening sits above the volume the skirt wedge can
            // catch — an aligned brush there drips on the desk (M56). 0.001 covers
            // the polygonal approximation at the boundary, which is exactly tangent.
            var dripOut = m.Openings.Where(o =>
                o.Poly.Any(v => v.X < -tr.SkirtInHw + 0.001 || v.X > tr.SkirtInHw - 0.001
                             || v.Y < -tr.SkirtInHd + 0.001 || v.Y > tr.SkirtInHd - 0.001)).ToList();
            // The test is an axis-aligned box that ignores the skirt's corner rounding. A single
            // vertex outside it flags the whole opening.
            tr.DripOut = dripOut;
            if (dripOut.Count > 0)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("skirt", null, null, null, false));
                // At most three openings are named; tail openings use their slot's label.
                string ids = string.Join("、", dripOut.Take(3).Select(o => o.Kind == "tail" ? Phrase("drip.tail", m.Slots[o.Position].Label) : Phrase("drip.slot")));
                w.Error("C-TBR-DRIP-OUT",
                    Phrase("C-TBR-DRIP-OUT", dripOut.Count, ids),
                    field: "tr.sx", context: new ToothbrushRackIssueContext(["tr.sy"],
                        "dripOut"));
            }

            // The recommended level is the lower of the overflow minus the `tr.top` margin and the
            // brush rest minus `tr.dry`. HT=30, top=5, ZRest=20 and dry=8 give min(25, 12)=12. It
            // must stay more than 0.5 above the floor.
            tr.ZFloor = tr.Floor;
            tr.ZOverflow = tr.HT;
            tr.ZRecommended = Math.Min(tr.ZOverflow - A("tr.top"), c.ZRest - A("tr.dry"));
            // AreaIn is the tray cavity's footprint.
            tr.AreaIn = ToothbrushRackPolygons.RoundedRectangleArea(tr.InHw, tr.InHd, tr.InR);
            // Wall-region area only: outer minus inner rounded rectangle of the skirt.
            tr.AreaSkirt = ToothbrushRackPolygons.RoundedRectangleArea(tr.SkirtHw, tr.SkirtHd, tr.SkirtR)
                         - ToothbrushRackPolygons.RoundedRectangleArea(tr.SkirtInHw, tr.SkirtInHd, tr.SkirtInR);
            if (tr.ZRecommended <= tr.ZFloor + 0.5 + Eps)
            {
                m.Conflicts.Add(new ToothbrushRackConflict("trayWall", null, null, null, false));
                w.Error("C-TBR-TRAY-SHALLOW",
                    Phrase("C-TBR-TRAY-SHALLOW", R(tr.ZRecommended, 2), R(tr.ZOverflow, 2),
                        R(c.ZRest, 2), R(tr.ZFloor, 2)),
                    field: "tr.hT",
                    context: new ToothbrushRackIssueContext(["tr.top", "tr.dry"],
                        "trayShallow"));
            }
            // Both volumes are computed even when the shallow-tray error fired.
            tr.VolumeRecommended = tr.Volume(tr.ZRecommended);
            tr.VolumeOverflow = tr.Volume(tr.ZOverflow);
            // The fill level is optional, and its volume is capped at the overflow height. At or
            // above the rest it warns about tails. Otherwise a level between recommended and
            // overflow warns separately from the overflow warning.
            if (Known(values, "tr.lv"))
            {
                double lv = A("tr.lv");
                tr.Level = lv;
                tr.VolumeLevel = tr.Volume(Math.Min(lv, tr.ZOverflow));
                if (lv > tr.ZOverflow + Eps)
                    w.Warn("N-TBR-LV-OVERFLOW",
                        Phrase("N-TBR-LV-OVERFLOW", R(lv, 2), R(tr.ZOverflow, 2)), field: "tr.lv");
                if (lv >= c.ZRest - Eps)
                    w.Warn("N-TBR-LV-TAIL", Phrase("N-TBR-LV-TAIL", R(lv, 2), R(c.ZRest, 2)), field: "tr.lv");
                else if (lv > tr.ZRecommended + Eps && lv <= tr.ZOverflow + Eps)
                    w.Warn("N-TBR-LV-OVER-REC",
                        Phrase("N-TBR-LV-OVER-REC", R(lv, 2), R(tr.ZRecommended, 2)), field: "tr.lv");
            }
            // This info is emitted on every two-piece build.
            w.Info("N-TBR-TRAY-USE", Phrase("N-TBR-TRAY-USE"), field: "tr.hT");
        }

        if (!c.Two)
        {
            // Only the one-piece rack checks where drips land. "catch" requires the model's W and
            // D to fit inside `dst.w` × `dst.d`.
            var dst = E(values, "dst.mode");
            if (dst == "catch")
            {
                bool ok = m.W <= A("dst.w") + Eps && m.D <= A("dst.d") + Eps;
                m.Drip = (dst, ok, A("dst.w"), A("dst.d"));
                if (!ok)
                {
                    w.Error("C-TBR-DRIP-MISS",
                        Phrase("C-TBR-DRIP-MISS", R(A("dst.w"), 2), R(A("dst.d"), 2), R(m.W, 1), R(m.D, 1)),
                        field: "dst.w", context: new ToothbrushRackIssueContext(["dst.d"]));
                    // The failing result is recorded in `m.Drip` before the return.
                    return;     // blocks export entirely (§1)
                }
            }
            else if (dst == "counter")
            {
                // Counter and unknown modes record no pass or fail value, only the dimensions.
                m.Drip = (dst, null, A("dst.w"), A("dst.d"));
                w.Warn("N-TBR-DRIP-COUNTER", Phrase("N-TBR-DRIP-COUNTER"), field: "dst.mode");
            }
            else
            {
                m.Drip = (dst, null, A("dst.w"), A("dst.d"));
                w.Info("N-TBR-DEST-UNKNOWN", Phrase("N-TBR-DEST-UNKNOWN"), field: "dst.mode");
            }
        }
    }

    // Ring around the hole, from radius Dt/2 to Dt/2 + rw, also emitted as one
    // vertical solid per segment.
    private static void AddAnnulus(ToothbrushRackModel m, string role, ToothbrushRackSlot s,
        ToothbrushRackPoint q, double rw, double z0, double z1)
    {
        // Heights under 1e-6 add nothing.
        if (z1 - z0 < 1e-6) return;
        const int seg = 24;
        double r0 = s.Dt / 2, r1 = r0 + rw;
        var outer = ToothbrushRackPolygons.Circle(q.X, q.Y, r1, seg);
        var inner = ToothbrushRackPolygons.Circle(q.X, q.Y, r0, seg);
        var cap = new List<ToothbrushRackSolid>(seg);
        for (int i = 0; i < seg; i++)
        {
            // Each piece is the quad between neighbouring outer and inner vertices, and `j` wraps
            // the last one back to 0. Pairing by index relies on both circles being built with the
            // same segment count.
            int j = (i + 1) % seg;
            var quad = new[] { outer[i], outer[j], inner[j], inner[i] };
            cap.Add(ToothbrushRackSolid.Vertical(
                ToothbrushRackPolygons.CounterClockwise(quad.ToList()), z0, z1));
        }
        // The part's outline uses the finer circles, with the inner one as its single hole. The 24
        // vertical quads ride along as its pieces.
        AddPart(m, role, "ring", Phrase("part.ring", s.Label),
            ToothbrushRackPolygons.Circle(q.X, q.Y, r1, EvaluationCacheCapacity),
            [ToothbrushRackPolygons.Circle(q.X, q.Y, r0, EvaluationCacheCapacity)],
            z0, z1, pieces: cap, ring: true, position: q.Id);
    }
}
