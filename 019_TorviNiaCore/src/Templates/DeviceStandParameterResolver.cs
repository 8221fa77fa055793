/*
 * Models the charging plug of a device stand and carves a clearance channel for it out of the
 * stand's parts. SetupCharging reads the chg.* parameters and builds the port frame. It also
 * builds the plug, travel and boot boxes relative to the tilted plate, and works out the lift
 * NeedZ and the channel width, storing everything in w.C. CutChannel must run after it: it turns
 * those boxes plus an optional bent cable path into solids, splits or clips the parts that clash,
 * then records the remaining clashes and raises issues.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// Replaces a zero chord length in the bend segments, so the unit-axis division never divides
    /// by zero.
    /// </summary>
    private const double Epsilon = 1e-9;
    private const double Rad = Math.PI / 180.0;

    public const string ListSeparator = "、";
    /// <summary>
    /// Joins the per-hit items in the clash issue text.
    /// </summary>
    public const string ItemSeparator = "；";

    private static void SetupCharging(DeviceStandParameterResolver.Work w)
    {
        var v = w.V;
        var width = N(v, "chg.w");
        var port = DeviceStandFrames.Port(w.Dp, E(v, "chg.edge"),
            N(v, "chg.pos"), width);
        // Insertion axis: Dx stays on x, while the Ds component is rotated into the tilted plane
        // by Ca and Sa.
        var ax = new CadVector3(port.Dx, port.Ds * w.Ca, port.Ds * w.Sa);
        // When the axis runs mostly along the plate slope (|Ds| above 0.5), the plug's width lies
        // on x; otherwise it lies along the slope.
        var along = Math.Abs(port.Ds) > 0.5;
        var aAx = along ? new CadVector3(1, 0, 0) : new CadVector3(0, w.Ca, w.Sa);
        var nAx = new CadVector3(0, -w.Sa, w.Ca);
        // Port origin is S along the slope direction (0, Ca, Sa) plus half the thickness T along
        // the normal nAx.
        var p0 = new CadVector3(port.X, port.S * w.Ca - w.T / 2 * w.Sa, port.S * w.Sa + w.T / 2 * w.Ca);
        // Builds a box spanning t0..t1 along the axis from p0, centred at the midpoint; for
        // example t0 = 0 and t1 = 20 give centre p0 + 10·ax and half-length 10.
        DeviceStandBox Box(double t0, double t1, double width, double thick) =>
            new(new CadVector3(p0.X + (ax.X * (t0 + t1) / 2), p0.Y + (ax.Y * (t0 + t1) / 2), p0.Z + (ax.Z * (t0 + t1) / 2)),
                new CadVector3((t1 - t0) / 2, width / 2, thick / 2), ax, aAx, nAx);

        var thick = N(v, "chg.t");
        var length = N(v, "chg.L");
        var trav = N(v, "chg.s");
        var cable = N(v, "chg.d");
        var boot = B(v, "chg.bootOn");
        var bootLen = N(v, "chg.bL");
        var bootDia = N(v, "chg.bD");
        var bend = N(v, "chg.bR");
        var seated = Box(0, length, width, thick);
        var travel = Box(0, length + trav, width, thick);
        // The boot box exists only when the boot is on and has positive length; its sweep adds the
        // same travel as the plug.
        var bootBox = boot && bootLen > 0 ? Box(length, length + bootLen, bootDia, bootDia) : null;
        var bootSweep = bootBox is not null ? Box(length, length + bootLen + trav, bootDia, bootDia) : null;
        var c = new DeviceStandParameterResolver.ChargeWork { Port = port, Width = width, Thickness = thick,
            Length = length, Travel = trav, Cable = cable,
            Clearance = N(v, "chg.chc"), Desk = N(v, "chg.desk"),
            BootOn = boot, BootLength = bootLen, BootDiameter = bootDia, BendRadius = bend,
            Exit = E(v, "chg.exit") == "back" ? "back" : "front",
            Axis = ax, Along = along, PortRel = p0, SeatedRel = seated, TravelRel = travel, BootRel = bootBox, BootSweepRel = bootSweep };
        // Lift needed so the lowest box reaches the desk: with Desk 0 and the lowest MinZ at -12,
        // needZ is 12. Absent boot boxes count as +infinity, so they never win the minimum.
        var needZ = c.Desk - Math.Min(Math.Min(seated.MinZ(), travel.MinZ()),
            Math.Min(bootBox?.MinZ() ?? double.PositiveInfinity, bootSweep?.MinZ() ?? double.PositiveInfinity));
        // The cable bend is modelled only for a booted plug on a port whose Current is bottom.
        c.BendChecked = boot && port.Current == "bottom";
        if (c.BendChecked)
        {
            c.EndRel = new CadVector3(p0.X + (ax.X * (length + bootLen)), p0.Y + (ax.Y * (length + bootLen)), p0.Z + (ax.Z * (length + bootLen)));
            // Drop of the bend below the boot end, which depends on whether the cable turns to the
            // front or the back.
            c.BendDrop = c.Exit == "front" ? bend * (1 - w.Ca) : bend * (1 + w.Ca);
            needZ = Math.Max(needZ, cable / 2 + c.BendDrop - c.EndRel.Z);
        }

        c.NeedZ = needZ;
        // The channel width base is the widest of the plug, the boot (when on) and the cable.
        c.ChannelBase = Math.Max(width, Math.Max(boot ? bootDia : 0, cable));
        w.C = c;
    }

    private static void CutChannel(DeviceStandParameterResolver.Work w)
    {
        var c = w.C;
        // Boxes are relative to the plate; ToSolid places them using the thickness, the tilt and
        // the base height ZB.
        c.Env.Add(("rigid.seated", c.SeatedRel.ToSolid(w.T, w.Ca, w.Sa, w.ZB)));
        c.Env.Add(("rigid.travel", c.TravelRel.ToSolid(w.T, w.Ca, w.Sa, w.ZB)));
        if (c.BootRel is not null)
        {
            c.Env.Add(("rigid.boot", c.BootRel.ToSolid(w.T, w.Ca, w.Sa, w.ZB)));
            c.Env.Add(("rigid.bootSweep", c.BootSweepRel!.ToSolid(w.T, w.Ca, w.Sa, w.ZB)));
        }

        if (c.BendChecked)
        {
            var e = new CadVector3(c.EndRel!.X, c.EndRel.Y, c.EndRel.Z + w.ZB);
            // The bend centre lies one radius from the boot end, perpendicular to the axis in the
            // y–z plane, on the side given by the exit.
            var (ag, ah) = (c.Axis.Y, c.Axis.Z);
            var front = c.Exit == "front";
            var (kAx, kAz) = front ? (ah, -ag) : (-ah, ag);
            var cy = e.Y + (c.BendRadius * kAx);
            var cz = e.Z + (c.BendRadius * kAz);
            var start = Math.Atan2(e.Z - cz, e.Y - cy);
            // The sweep is chosen so that start + target = -π/2, which ends the arc at the
            // circle's lowest point, where the cable is horizontal. Front sweeps negative and back
            // positive: front with start π/4 gives target -3π/4, and front with start -π gives
            // π/2, which is shifted to -3π/2.
            var target = -Math.PI / 2 - start;
            if (front) { while (target > 0) { target -= 2 * Math.PI; } }
            else { while (target < 0) { target += 2 * Math.PI; } }
            // Thirteen points split the arc into twelve equal steps.
            for (var i = 0; i <= 12; i++)
            {
                var a = start + (target * i / 12);
                c.BendPoints.Add(new CadVector3(e.X, cy + (c.BendRadius * Math.Cos(a)), cz + (c.BendRadius * Math.Sin(a))));
            }

            c.BendLowZ = cz - c.BendRadius;
            c.CableYEnd = c.BendPoints[^1].Y;
            // Each chord between neighbouring points becomes a square box of cable diameter,
            // oriented along the chord.
            for (var i = 0; i < 12; i++)
            {
                var (p, q) = (c.BendPoints[i], c.BendPoints[i + 1]);
                var (dy, dz) = (q.Y - p.Y, q.Z - p.Z);
                var chord = Math.Sqrt((dy * dy) + (dz * dz));
                if (chord == 0) { chord = Epsilon; }
                var cAx = new CadVector3(0, dy / chord, dz / chord);
                c.Env.Add(("flex.bend", new DeviceStandBox(new CadVector3(p.X, (p.Y + q.Y) / 2, (p.Z + q.Z) / 2),
                    new CadVector3(chord / 2, c.Cable / 2, c.Cable / 2), cAx, new CadVector3(1, 0, 0), new CadVector3(0, -cAx.Z, cAx.Y))));
            }

            var ce = c.CableYEnd;
            // The straight cable runs from the arc end to 30 past the front limit YF or the back
            // limit YB, resting just above z = 0.
            var cy2 = front ? Math.Min(ce, w.YF) - 30 : Math.Max(ce, w.YB) + 30;
            c.Env.Add(("flex.cable", new DeviceStandBox(new CadVector3(e.X, (ce + cy2) / 2, c.Cable / 2 + 0.001),
                new CadVector3(Math.Abs(cy2 - ce) / 2, c.Cable / 2, c.Cable / 2), new CadVector3(0, front ? -1 : 1, 0),
                new CadVector3(1, 0, 0), new CadVector3(0, 0, 1))));
        }

        // Each envelope entry keeps its tag, its solid for penetration tests and its box for
        // WRange.
        var env = c.Env.Select(x => (x.Tag, Solid: DeviceStandSolid.FromBox(x.Box), x.Box)).ToList();
        bool Protect(string tag) => tag == "back" || tag == "tongue";
        var halfWidth = c.ChannelBase / 2 + c.Clearance;
        var xc = c.Port.X;
        var out_ = new List<DeviceStandParameterResolver.PartWork>();
        foreach (var part in w.Parts)
        {
            var ls = part.LocalSolid();
            // A part is kept whole if it penetrates nothing by more than 0.01. The exception is an
            // along axis with an Xp lip whose interval overlaps the channel strip by more than
            // 1e-6.
            if (!env.Any(s => DeviceStandConvex.Penetration(ls, s.Solid) > 0.01)
                && !(c.Along && part.Tag == "lip" && part.Kind == DeviceStandSolidKind.Xp && Math.Min(part.A1, xc + halfWidth) - Math.Max(part.A0, xc - halfWidth) > 1e-6))
            {
                out_.Add(part);
                continue;
            }

            // Parts tagged back or tongue, and every clashing part when the axis is not along, are
            // left whole; their clashes surface as hits below.
            if (!c.Along || Protect(part.Tag)) { out_.Add(part); continue; }
            // An Xp part is an interval A0..A1 on x. The stretches outside xc ± halfWidth are kept
            // as cut copies, and any stretch shorter than 1e-6 is dropped.
            if (part.Kind == DeviceStandSolidKind.Xp)
            {
                var cutA = xc - halfWidth;
                var cutB = xc + halfWidth;
                if (part.A0 < cutA && Math.Min(part.A1, cutA) - part.A0 >= 1e-6)
                {
                    var q = part.Copy(); q.A1 = Math.Min(part.A1, cutA); q.Cut = true; out_.Add(q);
                }

                if (part.A1 > cutB && part.A1 - Math.Max(part.A0, cutB) >= 1e-6)
                {
                    var q = part.Copy(); q.A0 = Math.Max(part.A0, cutB); q.Cut = true; out_.Add(q);
                }
                continue;
            }

            var hits = env.SelectMany(s => s.Box.WRange()).ToList();
            // For a back exit the channel runs through (1e9); otherwise it stops at the furthest
            // WRange value of the envelope plus the clearance.
            var stop = c.Exit == "back" ? 1e9 : hits.Count > 0 ? hits.Max() + c.Clearance : -1e9;
            // The clips split the polygon at the lines x = xc − halfWidth and x = xc + halfWidth,
            // and the middle piece is also bounded by the line at stop on the second axis.
            var left = DeviceStandConvex.ClipHalfPlane(part.Poly!, 1, 0, xc - halfWidth);
            var right = DeviceStandConvex.ClipHalfPlane(part.Poly!, -1, 0, -(xc + halfWidth));
            var main = DeviceStandConvex.ClipHalfPlane(
                DeviceStandConvex.ClipHalfPlane(part.Poly!, -1, 0, -(xc - halfWidth)), 1, 0, xc + halfWidth);
            main = DeviceStandConvex.ClipHalfPlane(main, 0, -1, -stop);
            foreach (var piece in new[] { left, right, main })
            {
                // Pieces with fewer than three vertices or near-zero area are discarded.
                if (piece.Length >= 3 && Math.Abs(DeviceStandConvex.Area(piece)) > 1e-6)
                {
                    var q = part.Copy(); q.Poly = DeviceStandConvex.Clean(piece); q.Cut = true; out_.Add(q);
                }
            }

            // BaseCut records the strip and the stop, with a null stop when the channel runs out
            // through the back.
            c.BaseCut = (xc - halfWidth, xc + halfWidth, c.Exit == "back" ? null : stop);
        }

        w.Parts = out_;
        // Clashes are re-checked on the resulting parts; only the first envelope tag above 0.01 is
        // recorded for each part key.
        foreach (var part in w.Parts)
        {
            var ls = part.LocalSolid();
            foreach (var (tag, s, _) in env)
            {
                var pen = DeviceStandConvex.Penetration(ls, s);
                if (pen > 0.01 && c.Hits.All(h => h.Part != part.Key))
                {
                    c.Hits.Add(new DeviceStandChargeHit(part.Key, tag, pen));
                }
            }
        }

        var v = w.V;
        if (c.Hits.Count > 0)
        {
            // The issue points at the clearance parameter when the channel was cut, otherwise at
            // the position, and carries the largest penetration.
            w.Issue(c.Along ? "chg.chc" : "chg.pos",
                "C-STAND-CHARGE-HIT",
                Phrase(c.Along ? "C-STAND-CHARGE-HIT.2" : "C-STAND-CHARGE-HIT",
                    string.Join(ItemSeparator, c.Hits.Select(h => Phrase("item.hit", Fragments[h.What], Fragments[h.Part], R(h.Penetration, 2))))),
                new DeviceStandIssueContext(null, Value: c.Hits.Max(h => h.Penetration), FixGen: "chgHit"));
        }

        // Raised when the port frame reports OnEdge false, quoting the position, half the plug
        // width and half the edge length.
        if (!c.Port.OnEdge)
        {
            w.Issue("chg.pos", "C-STAND-PORT-OFF",
                Phrase("C-STAND-PORT-OFF", F(N(v, "chg.pos")), R(c.Width / 2, 2), R(c.Port.EdgeLength / 2, 2)));
        }

        // A back exit raises its own issue only when S is S03.
        if (c.Exit == "back" && w.S == "S03")
        {
            w.Issue("chg.chc", "C-STAND-CHARGE-BACK",
                Phrase("C-STAND-CHARGE-BACK"),
                new DeviceStandIssueContext(null, FixGen: "chgBack"));
        }
    }
}
