/*
 * Evaluates a parametric cable organizer, a body with a row of round cable holes on a base, from a
 * dictionary of template parameter values, and returns a CableOrganizerModel with layout,
 * per-route sections, insertion paths, threading results, mount or pad checks, envelope, a
 * geometry hash, issues and notes. Evaluate first validates the values, then Work.Setup reads
 * them, and then Layout, Sections, Paths, Threads, Solids, Screws or Adhesive, EntryNotes and
 * Envelope run in that order, each reading fields that earlier stages wrote into the shared Work
 * object. Resolve wraps Evaluate: it marks which fields are active, raises some minimums and
 * attaches one suggested action per field. Fixes builds "set:" actions through FixCandidates and
 * keeps only those that Verify, by re-evaluating the output of Correct, shows to clear the issue.
 * The Switch methods build alternative value dictionaries for changing diameter mode, entry, mount
 * or layout basis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static class CableOrganizerParameterResolver
{
    /// <summary>
    /// Slack for every limit comparison, so a value within half a thousandth of a limit still
    /// passes. For example, a real gap of 1.9996 against a minimum of 2 raises no issue, because
    /// the test is gap &lt; 2 − 0.0005.
    /// </summary>
    private const double Tol = 0.0005;
    /// <summary>
    /// Separators for joining lists inside messages: ListSeparator joins names, such as the cables
    /// hit by a head or tool, and ItemSeparator joins the findings listed in C-CLIP-MOUNT-HEAD.
    /// </summary>
    public const string ListSeparator = "、";
    public const string ItemSeparator = "；";
    /// <summary>
    /// Short label used by FixCandidates when equal-diameter mode applies one value to every route.
    /// </summary>
    public const string AllRoutesShort = "全部路线";

    /// <summary>
    /// Signed distance from a point to the outline of a rectangle with rounded corners, positive
    /// inside. If the point lies in the straight band of either axis, the result is its nearest
    /// edge distance; otherwise it is in a corner zone and the result is r minus its distance to
    /// that corner's circle centre. Example: x −10..10, y −5..5, r 2, point (9,4) is in no band, so
    /// the centre is (8,3), the distance is √2 and the result is 0.586. The point (0,4) is in the x
    /// band and gets min(10,10,9,1) = 1.
    /// </summary>
    public static double RoundedRectInside(double px, double py, double x0, double x1, double y0, double y1, double r)
    {
        // Limits r to half the shorter side, so x0 + r ≤ x1 − r and the corner centres stay
        // ordered; a negative r becomes 0.
        r = Math.Max(0.0, Math.Min(r, Math.Min((x1 - x0) / 2.0, (y1 - y0) / 2.0)));
        double cx = Math.Min(Math.Max(px, x0 + r), x1 - r);
        double cy = Math.Min(Math.Max(py, y0 + r), y1 - r);
        // && binds tighter than ||, so this is true when either coordinate lies between its two
        // corner centres.
        bool straight = px >= x0 + r && px <= x1 - r || py >= y0 + r && py <= y1 - r;
        double edge = Math.Min(Math.Min(px - x0, x1 - px), Math.Min(py - y0, y1 - py));
        return straight ? edge : r - Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
    }

    /// <summary>
    /// Smallest distance between the right-facing part of the left polyline and the left-facing
    /// part of the right one. Left segments lying wholly left of leftX are skipped, as are right
    /// segments lying wholly right of rightX, so only the sides facing each other are compared. The
    /// distance between two segments is taken as the least of four point-to-segment distances,
    /// which is exact when they do not cross. The result stays +∞ when a list has fewer than two
    /// points or when every segment is skipped.
    /// </summary>
    public static double PolylineGap(IReadOnlyList<CadVector2> left, double leftX, IReadOnlyList<CadVector2> right, double rightX)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < left.Count - 1; i++)
        {
            CadVector2 a = left[i], b = left[i + 1];
            if (Math.Max(a.X, b.X) < leftX - 1e-9) continue;
            for (int j = 0; j < right.Count - 1; j++)
            {
                CadVector2 c = right[j], d = right[j + 1];
                if (Math.Min(c.X, d.X) > rightX + 1e-9) continue;
                best = Math.Min(best, Math.Min(Math.Min(Seg(a, c, d), Seg(b, c, d)), Math.Min(Seg(c, a, b), Seg(d, a, b))));
            }
        }
        return best;
    }

    /// <summary>
    /// Distance from p to segment ab. The projection parameter t is clamped to [0,1], so points
    /// beyond an end measure to that end, and a zero-length segment measures to a. Example: p
    /// (1,1), a (0,0), b (2,0) gives t = 0.5, nearest point (1,0) and distance 1.
    /// </summary>
    private static double Seg(CadVector2 p, CadVector2 a, CadVector2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length = dx * dx + dy * dy;
        double t = length > 0.0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0.0, 1.0) : 0.0;
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Measures the real solid between the notch outlines of neighbouring routes and at both ends
    /// of the block, works out how far the base corner radius reaches into the block, and reports
    /// shortfalls. It needs Layout to have set X and BlockHalf and Sections to have built each
    /// Notch, and it assumes at least one route. RealGaps[i] belongs to routes i and i+1, which the
    /// issue loop relies on when it labels each gap.
    /// </summary>
    private static void Solids(Work w)
    {
        List<RouteWork> routes = w.Routes;
        int count = routes.Count;
        for (int i = 1; i < count; i++)
            w.RealGaps.Add(PolylineGap(routes[i - 1].Section.Notch, routes[i - 1].X, routes[i].Section.Notch, routes[i].X));
        // EndL is the distance from the block's left end at −BlockHalf to the leftmost notch
        // point. EndR mirrors it from +BlockHalf to the rightmost notch point of the last route.
        w.EndL = routes[0].Section.Notch.Min(q => q.X) + w.BlockHalf;
        w.EndR = w.BlockHalf - routes[count - 1].Section.Notch.Max(q => q.X);
        double end = Math.Min(w.EndL, w.EndR);
        // With screws, the base runs W/2 − BlockHalf beyond each block end (the ear), so only the
        // part of Rb that exceeds that length reaches the block: Rb 5, W/2 30 and BlockHalf 27
        // give 2. Without screws the block ends are the base ends, so the whole Rb counts.
        w.CapInset = w.Screw ? Math.Max(0.0, w.Rb - (w.W / 2.0 - w.BlockHalf)) : Math.Max(0.0, w.Rb);
        // CapWidth keeps the inset only when it is positive and no larger than the thinner end
        // solid; otherwise it is 0. It is one of the inputs to GeometryKey.
        w.CapWidth = w.CapInset > 1e-9 && w.CapInset <= end + 1e-9 ? w.CapInset : 0.0;
        // The gap, end and corner checks run only on a feasible layout. An infeasible layout has
        // already been reported by Layout and uses fallback positions, so measuring those would
        // add noise.
        if (w.LayoutResult?.Feasible != true) return;
        for (int i = 0; i < w.RealGaps.Count; i++)
            if (w.RealGaps[i] < w.Bmin - Tol)
                w.Issue("b", "C-CLIP-GAP-LOW", Phrase("C-CLIP-GAP-LOW", routes[i].Label, routes[i + 1].Label, R(w.RealGaps[i], 3), F(w.Bmin)),
                    new CableOrganizerIssueContext(null, null, "gapLow", 0, 0));
        // Checks the thinner of the two ends against the minimum end solid Emin, within Tol.
        if (end < w.Emin - Tol)
            w.Issue("e", "C-CLIP-END-LOW", Phrase("C-CLIP-END-LOW", R(end, 3), F(w.Emin)), new CableOrganizerIssueContext(null, null, "endLow", 0, 0));
        // The adhesive case compares the corner radius itself with the end solid; the screw case
        // below compares only the inset that passes the ear.
        if (!w.Screw && w.Rb > end + Tol)
            w.Issue("rb", "C-CLIP-ROUND-CUT", Phrase("C-CLIP-ROUND-CUT", F(w.Rb), R(end, 2)), new CableOrganizerIssueContext(null, null, "roundCut", 0, w.CapInset));
        if (w.Screw && w.CapInset > end + Tol)
            w.Issue("rb", "C-CLIP-ROUND-CUT", Phrase("C-CLIP-ROUND-CUT.2", F(w.Rb), R(w.CapInset, 2), R(w.W / 2.0 - w.BlockHalf, 2), R(end, 2)),
                new CableOrganizerIssueContext(null, null, "roundCut", 0, w.CapInset));
    }

    /// <summary>
    /// Checks the screw mount: ear thickness, the hole against the base outline and the block, the
    /// head footprint and seat, and the vertical tool path above the head. It needs Xm from Layout,
    /// which every screw branch of Layout sets. Only the hole at +Xm is measured; the model
    /// describes the pair by the spacing 2×Xm. Cables are modelled as rectangles X ± D/2 wide,
    /// resting on the hole floor from Tb up to Tb + D.
    /// </summary>
    private static void Screws(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        double te = N(v, "te"), mh = N(v, "mh"), me = N(v, "me"), hd = N(v, "hd"), hh = N(v, "hh"), td = N(v, "td");
        double xm = w.Xm!.Value, halfW = w.W / 2.0, blockHalf = w.BlockHalf;
        // When the hole spacing is fixed, hole-placement issues go to the "ms" field; otherwise
        // they go to "mi" or "mo".
        bool fixedHoles = E(v, "mpos") == "fixed";
        // The ear must stay at least 1 below the body height H, or the head would not bear on the
        // ear.
        if (te > w.H - 1.0 - Tol)
            w.Issue("te", "C-CLIP-EAR-HIGH", Phrase("C-CLIP-EAR-HIGH", F(te), F(w.H)), new CableOrganizerIssueContext(null, null, "earHigh", 0, 0));
        // Inside distance of the hole centre (xm, 0) to the rounded base outline, including the
        // corners.
        double inside = RoundedRectInside(xm, 0.0, -halfW, halfW, -w.Dp / 2.0, w.Dp / 2.0, w.Rb);
        double edge = inside - mh / 2.0;
        w.MountEdge = edge;
        // Gap between the hole's inner rim and the block end; a negative value is how far the hole
        // cuts into the block. Example: xm 30, mh 4 and BlockHalf 27 give 1.
        w.HoleToBlock = xm - mh / 2.0 - blockHalf;
        if (w.HoleToBlock < -Tol)
            w.Issue(fixedHoles ? "ms" : "mi", "C-CLIP-MOUNT-IN-BLOCK", Phrase("C-CLIP-MOUNT-IN-BLOCK", F(mh), R(xm, 2), R(-w.HoleToBlock.Value, 2)),
                new CableOrganizerIssueContext(null, null, "mHead", 0, 0));
        if (edge < me - Tol)
        {
            if (fixedHoles)
                w.Issue("W", "C-CLIP-MOUNT-EDGE", Phrase("C-CLIP-MOUNT-EDGE", R(edge, 3), F(me), R(2.0 * xm, 2)), new CableOrganizerIssueContext(null, null, "mEdge", 0, 0));
            else
                w.Issue("mo", "C-CLIP-MOUNT-EDGE", Phrase("C-CLIP-MOUNT-EDGE.2", R(edge, 3), F(me)), new CableOrganizerIssueContext(null, null, "mEdge", 0, 0));
        }
        (string Label, double X0, double X1, double Z0, double Z1)[] cables = w.Routes
            .Select(r => (r.Label, r.X - r.D / 2.0, r.X + r.D / 2.0, w.Tb, w.Tb + r.D)).ToArray();
        // Head checks run only when a head diameter is given; otherwise a note records that the
        // seat was not checked.
        if (hd > 0.0)
        {
            double rh = hd / 2.0;
            // outer is the margin from the head rim to the outline, gap is the head rim to the
            // block end (needs 0.3), and seat is the ring of head outside the hole (needs 0.5).
            // The 0.4995 and 0.2995 thresholds are those limits minus Tol.
            double outer = inside - rh;
            double gap = xm - rh - blockHalf;
            double seat = rh - mh / 2.0;
            // A cable is hit when its rectangle overlaps the head footprint in X and the head's
            // height band from te to te + hh in Z. Overlap must be strictly positive, so touching
            // edges do not count.
            string[] hits = cables.Where(c => Overlap(xm - rh, xm + rh, c.X0, c.X1) > 0.0 && Overlap(te, te + hh, c.Z0, c.Z1) > 0.0)
                .Select(c => c.Label).ToArray();
            bool seated = seat >= 0.4995;
            w.Head = new CableOrganizerHead(rh, outer, gap, hits, seat, seated);
            // A head no wider than the hole (seat ≤ Tol) gets the wording without a ring width.
            // The context lists "hd" in Also, so Resolve copies the issue onto the head diameter
            // field as well.
            if (!seated)
                w.Issue("mh", "C-CLIP-MOUNT-HEAD-SEAT", seat <= Tol
                        ? Phrase("C-CLIP-MOUNT-HEAD-SEAT", F(hd), F(mh), F(0.5))
                        : Phrase("C-CLIP-MOUNT-HEAD-SEAT.2", F(hd), F(mh), R(seat, 2), F(0.5)),
                    new CableOrganizerIssueContext(["hd"], null, "mHeadNoSeat", 0, 0));
            // The negated form !(outer >= −Tol) is also true when outer is NaN, because every
            // comparison with NaN is false.
            if (!(outer >= -Tol) || !(gap >= 0.2995) || hits.Length != 0)
            {
                List<string> items = new();
                if (outer < -Tol) items.Add(Phrase("item.headOut", R(-outer, 2)));
                // A negative gap means the head overlaps the block wall, and the message switches
                // to overlap wording and reports the overlap as a positive number.
                if (gap < 0.2995) items.Add(gap < 0.0 ? Phrase("item.headOverlap", R(-gap, 2), F(0.3)) : Phrase("item.headGap", R(gap, 2), F(0.3)));
                if (hits.Length != 0) items.Add(Phrase("item.headCable", string.Join(ListSeparator, hits)));
                w.Issue(fixedHoles ? "ms" : "mi", "C-CLIP-MOUNT-HEAD", Phrase("C-CLIP-MOUNT-HEAD", F(hd), string.Join(ItemSeparator, items)),
                    new CableOrganizerIssueContext(null, null, "mHead", 0, 0));
            }
        }
        else w.Note("hd", "N-CLIP-MOUNT-HEAD-UNKNOWN", Phrases["N-CLIP-MOUNT-HEAD-UNKNOWN"]);
        // The tool is a vertical cylinder of diameter td rising from the head top z0 = te + hh. It
        // is blocked only when it overlaps the block end and z0 is below H, so that block material
        // stands above the head. Cables crossing the tool path give just a note when the tool is
        // not blocked.
        if (td > 0.0)
        {
            double rt = td / 2.0;
            double z0 = te + hh;
            double clearance = xm - rt - blockHalf;
            bool blocked = clearance < -Tol && z0 < w.H;
            // A crossed cable overlaps the tool in X and has its top above z0, so it would stand
            // in the tool's way.
            string[] crossed = cables.Where(c => Overlap(xm - rt, xm + rt, c.X0, c.X1) > 0.0 && c.Z1 > z0).Select(c => c.Label).ToArray();
            w.Tool = new CableOrganizerTool(rt, z0, clearance, blocked, crossed);
            if (blocked)
                w.Issue(fixedHoles ? "ms" : "mi", "C-CLIP-MOUNT-TOOL", crossed.Length != 0
                        ? Phrase("C-CLIP-MOUNT-TOOL", F(td), R(z0, 1), R(-clearance, 2), string.Join(ListSeparator, crossed))
                        : Phrase("C-CLIP-MOUNT-TOOL.2", F(td), R(z0, 1), R(-clearance, 2)),
                    new CableOrganizerIssueContext(null, null, "mTool", 0, 0));
            else if (crossed.Length != 0)
                w.Note("td", "N-CLIP-TOOL-CABLE", Phrase("N-CLIP-TOOL-CABLE", string.Join(ListSeparator, crossed)));
        }
        else w.Note("td", "N-CLIP-MOUNT-TOOL-UNKNOWN", Phrases["N-CLIP-MOUNT-TOOL-UNKNOWN"]);
    }

    /// <summary>
    /// Checks that an adhesive pad, centred on the base, stays on the rounded base face. When the
    /// pad is off, only a note is added. The margin is the smallest inside distance among the four
    /// pad corners. Example: a 40×20 base with rb 3 and a 38×18 pad puts corner (19,9) in the
    /// corner zone around (17,7), so the margin is 3 − 2.83 = 0.17 and nothing is reported.
    /// </summary>
    private static void Adhesive(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        if (!B(v, "pad.on"))
        {
            w.Note("pad.w", "N-CLIP-PAD-UNKNOWN", Phrases["N-CLIP-PAD-UNKNOWN"]);
            return;
        }
        double padW = N(v, "pad.w"), padL = N(v, "pad.l"), halfW = w.W / 2.0;
        double margin = new[] { (-padW / 2.0, -padL / 2.0), (padW / 2.0, -padL / 2.0), (padW / 2.0, padL / 2.0), (-padW / 2.0, padL / 2.0) }
            .Min(c => RoundedRectInside(c.Item1, c.Item2, -halfW, halfW, -w.Dp / 2.0, w.Dp / 2.0, w.Rb));
        w.PadMargin = margin;
        if (margin < -Tol)
            w.Issue("pad.w", "C-CLIP-PAD-OUT", Phrase("C-CLIP-PAD-OUT", F(padW), F(padL), R(w.W, 1), F(w.Dp), F(w.Rb), R(-margin, 2)),
                new CableOrganizerIssueContext(null, null, "padOut", 0, 0));
    }

    /// <summary>
    /// Adds informational notes about entry style. In narrow mode it lists the routes whose entry
    /// is narrower than the cable, with how much must give way; notes lips thinner than 1 (a
    /// negative lip is already an issue from Sections); notes routes that would fit an open slot;
    /// and notes missing connector data. In open mode a single note goes to the first route's "wo"
    /// field, or to "eq.wo" in equal mode. The round-cable note is always added.
    /// </summary>
    private static void EntryNotes(Work w)
    {
        if (w.Narrow)
        {
            RouteWork[] blocked = w.Routes.Where(r => r.Entry < r.D).ToArray();
            // In equal mode the note goes to the shared "eq.wn" field; otherwise it goes to the
            // first route's slot field.
            string field = w.Equal ? "eq.wn" : CableOrganizerTemplateDefinition.SlotId(w.Routes[0].Slot, "wn");
            w.Note(field, "N-CLIP-NARROW-UNVERIFIED", blocked.Length != 0
                ? Phrase("N-CLIP-NARROW-UNVERIFIED", string.Join(ListSeparator, blocked.Select(r => Phrase("item.need", r.Label, R(r.D - r.Entry, 2)))),
                    R(w.Routes[0].Hole - w.Routes[0].D, 2))
                : Phrases["N-CLIP-NARROW-UNVERIFIED.2"]);
            foreach (RouteWork route in w.Routes)
                if (route.Section.Lip < 1.0 && route.Section.Lip >= -Tol)
                    w.Note("H", "N-CLIP-LIP-THIN", Phrase("N-CLIP-LIP-THIN", route.Label, R(route.Section.Lip, 2), F(1.0)), route.Id);
            foreach (RouteWork route in w.Routes)
                if (route.Entry >= route.D - Tol)
                    w.Note(w.Equal ? "eq.wn" : CableOrganizerTemplateDefinition.SlotId(route.Slot, "wn"), "N-CLIP-NARROW-OPEN",
                        Phrase("N-CLIP-NARROW-OPEN", route.Label, F(route.Entry), F(route.D)), route.Id);
            if (!w.Routes.Any(r => r.Connector.Item1))
                w.Note("n", "N-CLIP-THREAD-UNKNOWN", Phrases["N-CLIP-THREAD-UNKNOWN"]);
        }
        else w.Note(w.Equal ? "eq.wo" : CableOrganizerTemplateDefinition.SlotId(w.Routes[0].Slot, "wo"), "N-CLIP-OPEN-NOTE", Phrases["N-CLIP-OPEN-NOTE"]);
        w.Note("n", "N-CLIP-ROUND-ONLY", Phrases["N-CLIP-ROUND-ONLY"]);
    }

    /// <summary>
    /// Records the bare envelope W × Dp × H and the installed envelope. For adhesive mounting with
    /// the pad on, the pad thickness adds to the height. With screws and known head data, the
    /// height becomes max(H, te + hh) and the kind says whether the head sits above or below H. It
    /// sets Key last, after every field that GeometryKey reads has its final value.
    /// </summary>
    private static void Envelope(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        w.Env = new[] { w.W, w.Dp, w.H };
        w.PadT = !w.Screw && B(v, "pad.on") ? N(v, "pad.t") : 0.0;
        double height = w.H + w.PadT;
        w.InstalledKind = w.PadT > 0.0 ? "pad" : "plain";
        if (w.Screw)
        {
            double hd = N(v, "hd"), hh = N(v, "hh"), te = N(v, "te");
            if (hd > 0.0 && hh > 0.0)
            {
                double top = te + hh;
                w.HeadTop = top;
                height = Math.Max(w.H, top);
                w.InstalledKind = top > w.H + Tol ? "head-above" : "head-below";
            }
            else w.InstalledKind = "head-unknown";
        }
        w.Installed = new[] { w.W, w.Dp, height };
        // Each bare dimension must be at most 90; the 1e-9 slack keeps a value of exactly 90 that
        // carries a rounding error from tripping the note.
        w.WithinDefault = w.Env.All(x => x <= 90.000000001);
        if (!w.WithinDefault)
            w.Note("W", "N-CLIP-DEF90", Phrase("N-CLIP-DEF90", string.Join("×", w.Env.Select(x => R(x, 1))), F(90.0)));
        w.Key = GeometryKey(w);
    }

    /// <summary>
    /// Hashes the resolved geometry so that two value sets yielding the same shape share a key;
    /// SwitchBasis compares these keys. Each number is scaled by 1e6 and rounded to an integer, so
    /// 12.3456789 becomes "12345679" and values equal to six decimals give the same text. The
    /// string holds base sizes, then each route's X, hole, entry and Re, then the mount position
    /// for screws. Its SHA-256 is returned as lower-case hex.
    /// </summary>
    private static string GeometryKey(Work w)
    {
        static string K(double x)
        {
            string text = Math.Round(x * 1e6).ToString("0", CultureInfo.InvariantCulture);
            // Rounding a tiny negative value gives −0, which formats as "-0"; mapping it to "0"
            // keeps ±0 from producing different keys.
            return text == "-0" ? "0" : text;
        }
        StringBuilder key = new();
        key.Append("F10|").Append(1).Append('|').Append(K(w.W)).Append(',').Append(K(w.Dp)).Append(',').Append(K(w.H)).Append(',')
            .Append(K(w.Rb)).Append(',').Append(K(w.Tb)).Append(',').Append(K(w.BlockHalf)).Append(',').Append(K(w.CapWidth));
        foreach (RouteWork route in w.Routes)
            key.Append("|r:").Append(K(route.X)).Append(',').Append(K(route.Hole)).Append(',').Append(K(route.Entry)).Append(',').Append(K(route.Section.Re));
        if (w.Screw)
            key.Append("|m:").Append(K(w.Xm.GetValueOrDefault())).Append(',').Append(K(N(w.V, "mh"))).Append(',').Append(K(N(w.V, "te")));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString())));
    }

    /// <summary>
    /// The typed readers E, N and B throw KeyNotFoundException for a missing id and
    /// InvalidCastException for a wrong value type. Evaluate catches exactly these two around
    /// ActiveKeys. N accepts both number and integer values.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    {
        TemplateNumberValue number => number.Value,
        TemplateIntegerValue integer => integer.Value,
        _ => throw new InvalidCastException(id)
    };

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>
    /// Shows at most two decimals when the value is within 1e-9 of its two-decimal rounding, and up
    /// to six otherwise, so an input is echoed without hiding digits. Examples: 1.2 gives "1.2",
    /// 0.3333333 gives "0.333333", and −0.0 gives "0".
    /// </summary>
    public static string F(double value)
    {
        double rounded = Math.Round(value, 2);
        string text = Math.Abs(value - rounded) > 1e-9
            ? value.ToString("0.######", CultureInfo.InvariantCulture)
            : rounded.ToString("0.##", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Formats to a fixed number of decimals with midpoint rounding away from zero, and turns
    /// infinities and NaN into a dash. R(2.5, 0) gives "3". R(−0.004) rounds to −0, whose "-0" text
    /// is mapped to "0".
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) return "—";
        string text = digits == 0
            ? Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Round-trip format, so an action written by Set parses back in Correct to the same double.
    /// </summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The descriptor's label key, or the id itself when no parameter has that id.
    /// </summary>
    public static string Label(string id) => CableOrganizerTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>
    /// Screw mounting with fixed hole spacing wins over the length mode: the hole spacing then sets
    /// the block even when lenMode is "derived", which only widens the base.
    /// </summary>
    public static string LayoutKind(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => E(values, "mount") == "screw" && E(values, "mpos") == "fixed" ? "mountFixed"
            : E(values, "lenMode") == "derived" ? "derived" : "fixedW";

    public static string EntryKey(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "entry") == "narrow" ? "wn" : "wo";

    /// <summary>
    /// The parameter ids that shape the current geometry. Evaluate uses the set to decide whether a
    /// validation issue blocks generation or is only a dormant-field note. The base fields are
    /// always present; the others depend on entry, length, layout kind, mount, pad and diameter
    /// modes. Per-slot diameter and entry fields apply only in mixed mode, and connector sizes only
    /// for slots whose "conn.on" is true. It throws the same exceptions as E, N and B when a mode
    /// field is missing or has the wrong type.
    /// </summary>
    public static IReadOnlySet<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        HashSet<string> keys = new(StringComparer.Ordinal) { "n", "re", "Dp", "H", "rb", "tb", "b", "e" };
        string kind = LayoutKind(values);
        int count = CableOrganizerRoutes.Count(values);
        if (E(values, "entry") == "open") keys.Add("ci");
        if (E(values, "lenMode") == "fixed") keys.Add("W");
        if (kind == "derived") keys.Add("bs");
        // An end-solid input matters when the layout is derived, or in fixed layouts with more
        // than one route, where Layout takes es as the end.
        if (kind == "derived" || count > 1) keys.Add("es");
        if (E(values, "mount") == "screw")
        {
            keys.UnionWith(["mh", "mi", "te", "me", "hd", "hh", "td"]);
            if (E(values, "mpos") == "fixed")
            {
                keys.Add("ms");
                if (E(values, "lenMode") == "derived") keys.Add("mo");
            }
            else keys.Add("mo");
        }
        else if (B(values, "pad.on")) keys.UnionWith(["pad.w", "pad.l", "pad.t"]);
        string entry = EntryKey(values);
        if (E(values, "dmode") == "equal") keys.UnionWith(["eq.d", "eq.D", "eq." + entry]);
        else
            for (int slot = 1; slot <= count; slot++)
                keys.UnionWith([CableOrganizerTemplateDefinition.SlotId(slot, "d"), CableOrganizerTemplateDefinition.SlotId(slot, "D"), CableOrganizerTemplateDefinition.SlotId(slot, entry)]);
        for (int slot = 1; slot <= count; slot++)
            if (B(values, CableOrganizerTemplateDefinition.SlotId(slot, "conn.on")))
                keys.UnionWith([CableOrganizerTemplateDefinition.SlotId(slot, "conn.w"), CableOrganizerTemplateDefinition.SlotId(slot, "conn.h"), CableOrganizerTemplateDefinition.SlotId(slot, "conn.bd")]);
        return keys;
    }

    /// <summary>
    /// Returns (cable diameter, hole diameter, entry width) for a slot. In equal mode every slot
    /// reads the shared "eq." fields. The entry field is "wo" or "wn" according to the entry mode.
    /// </summary>
    public static (double, double, double) RouteValues(IReadOnlyDictionary<string, TemplateParameterValue> values, int slot)
    {
        string key = EntryKey(values);
        return E(values, "dmode") == "equal"
            ? (N(values, "eq.d"), N(values, "eq.D"), N(values, "eq." + key))
            : (N(values, CableOrganizerTemplateDefinition.SlotId(slot, "d")), N(values, CableOrganizerTemplateDefinition.SlotId(slot, "D")), N(values, CableOrganizerTemplateDefinition.SlotId(slot, key)));
    }

    /// <summary>
    /// The "is … or …" pattern applies to field alone, so the shared "eq." id is used only in equal
    /// mode and only for the four size fields; every other field, such as the connector fields,
    /// always maps to the slot.
    /// </summary>
    public static string RouteField(IReadOnlyDictionary<string, TemplateParameterValue> values, int slot, string field)
        => E(values, "dmode") == "equal" && field is "d" or "D" or "wo" or "wn" ? "eq." + field : CableOrganizerTemplateDefinition.SlotId(slot, field);

    /// <summary>
    /// Slot number from an id of the form r&lt;digit&gt;.…, for digits 1 to 8: "r3.d" gives 3,
    /// while "r9.d" and "eq.d" give 0.
    /// </summary>
    public static int SlotOf(string id) => id.Length > 2 && id[0] == 'r' && id[1] is >= '1' and <= '8' && id[2] == '.' ? id[1] - '0' : 0;

    /// <summary>
    /// Full evaluation. Validation issues and missing mode fields are turned into model issues
    /// first, and geometry is computed only when no issue remains. Stages then run in a fixed order
    /// because each reads what the earlier ones stored in Work: Layout needs the occupancies from
    /// Setup, Sections needs X, Paths and Threads need Section, and Solids needs notches and
    /// BlockHalf.
    /// </summary>
    public static CableOrganizerModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        Work work = new(values);
        IReadOnlySet<string> active;
        IEnumerable<TemplateValidationIssue> missing = [];
        // When a mode field is missing or mistyped the active set cannot be derived, so every
        // field is treated as active and validation reports the problem.
        try { active = ActiveKeys(values); }
        catch (Exception error) when (error is KeyNotFoundException or InvalidCastException)
        {
            active = new HashSet<string>(CableOrganizerTemplateDefinition.Definition.Parameters.Select(p => p.Id), StringComparer.Ordinal);
            // Mode and count fields are not marked required, so the validator does not report them
            // missing; they are reported here like a required field and stop evaluation below.
            missing = new[] { "n", "dmode", "entry", "mount", "expr", "mpos", "lenMode" }
                .Where(id => !values.ContainsKey(id)).Select(id => new TemplateValidationIssue(id, "required", "参数不能为空。"));
        }
        foreach (TemplateValidationIssue issue in TemplateParameterValidator.Validate(CableOrganizerTemplateDefinition.Definition, values).Issues.Concat(missing))
        {
            TemplateParameterDescriptor? descriptor = CableOrganizerTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == issue.ParameterId);
            // A range issue on a millimetre number that lies within Tol of its limit is dropped,
            // so 1.19996 against a minimum of 1.2 passes, which matches the tolerance used
            // everywhere else.
            if (issue.Code == "range" && descriptor is not null && descriptor.Unit == "mm" &&
                values.GetValueOrDefault(issue.ParameterId) is TemplateNumberValue number &&
                number.Value >= (descriptor.Minimum ?? double.MinValue) - Tol &&
                number.Value <= (descriptor.Maximum ?? double.MaxValue) + Tol)
                continue;
            // Type, unknown, allowlist, required and finite issues always block. Other issues
            // block when the field is active, or when it is not a Number or Text parameter
            // (including ids with no descriptor). Anything else becomes a dormant-field note and
            // does not stop generation.
            bool blocking = issue.Code is "type" or "unknown" or "allowlist" or "required" or "finite" ||
                active.Contains(issue.ParameterId) ||
                descriptor?.Kind is not (TemplateParameterKind.Number or TemplateParameterKind.Text);
            if (!blocking)
                work.Note(issue.ParameterId, "N-CLIP-DORMANT-FIELD", Phrase("N-CLIP-DORMANT-FIELD", Label(issue.ParameterId), issue.Message));
            else if (issue.ParameterId == "n" && issue.Code == "range")
                work.Issue("n", "C-CLIP-ROUTE-COUNT", Phrase("C-CLIP-ROUTE-COUNT", F(N(values, "n")), 8.ToString(CultureInfo.InvariantCulture)));
            else
                work.Issue(issue.ParameterId, "C-FIELD", "「" + Label(issue.ParameterId) + "」" + issue.Message);
        }
        // An issue on a missing key or on a mode or count field stops evaluation here, because
        // CableOrganizerRoutes.Count, Read and Setup all read those fields. Issues on other fields
        // go on to the id check and stop evaluation at the next return.
        if (work.Issues.Count > 0 && work.Issues.Any(i => !values.ContainsKey(i.ParameterId) ||
                i.ParameterId is "n" or "dmode" or "entry" or "mount" or "expr" or "mpos" or "lenMode"))
            return work.Result();
        int count = CableOrganizerRoutes.Count(values);
        HashSet<string> ids = new(StringComparer.Ordinal);
        for (int slot = 1; slot <= count; slot++)
        {
            string id = CableOrganizerRoutes.Read(values, slot).Id;
            // An empty id, or one already seen in an earlier slot, is an issue on that slot's "id"
            // field.
            if (id.Length == 0 || !ids.Add(id))
                work.Issue(CableOrganizerTemplateDefinition.SlotId(slot, "id"), "C-CLIP-ROUTE-ID",
                    Phrase("C-CLIP-ROUTE-ID", "C" + slot.ToString(CultureInfo.InvariantCulture)));
        }
        // Any issue so far returns a model without geometry, because Ready is still false and
        // Result leaves out every geometric field.
        if (work.Issues.Count > 0) return work.Result();
        work.Setup();
        Layout(work);
        Sections(work);
        Paths(work);
        Threads(work);
        Solids(work);
        if (work.Screw) Screws(work);
        else Adhesive(work);
        EntryNotes(work);
        Envelope(work);
        return work.Result();
    }

    /// <summary>
    /// Places the routes along the base and works out width, gap between occupancy extents, end
    /// solid, mount position and block half length for the layout kind. Example (adhesive, fixedW):
    /// W 60, two routes of occupancy 10 and es 5 give usable 50 and gap 30, so centres are at ±20
    /// and BlockHalf is 30. Derived: three routes of 8 with bs 3 and es 4 give width 24 + 6 + 8 =
    /// 38. An infeasible layout is reported and positions fall back to Bmin spacing.
    /// </summary>
    private static void Layout(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        int n = w.Routes.Count;
        double sumO = w.Routes.Sum(r => r.O);
        double sumHole = w.Routes.Sum(r => r.Hole);
        double es = N(v, "es");
        // With one route there is no es input in fixed layouts, so the minimum end Emin serves as
        // the end.
        double end = n > 1 ? es : w.Emin;
        double? gap = null;
        double endUse, half;
        double width = w.W0;
        double? xm = null;
        double? usable = null;
        bool feasible = true;
        // Gap that spreads the routes across a usable length u: (u − sumO)/(n − 1). A single route
        // has no gap, so null is returned.
        double? GapFor(double u) => n <= 1 ? null : (u - sumO) / (n - 1);
        if (w.Screw)
        {
            double mi = N(v, "mi"), mo = N(v, "mo"), blockHalf;
            if (w.Kind == "mountFixed")
            {
                // Fixed spacing puts the holes at ±ms/2 and the block ends mi inside them. A
                // derived length widens the base to 2(xm + mo); a fixed length keeps W0.
                xm = N(v, "ms") / 2.0;
                blockHalf = xm.Value - mi;
                if (E(v, "lenMode") == "derived") width = 2.0 * (xm.Value + mo);
            }
            else if (w.Kind == "fixedW")
            {
                // Fixed width with auto holes places each hole mo inside the base end.
                xm = width / 2.0 - mo;
                blockHalf = xm.Value - mi;
            }
            else
            {
                // Derived screw layout builds outward from the holes: sumO 20, two routes, bs 3
                // and es 4 give BlockHalf 15.5; mi 3 puts xm at 18.5; mo 5 makes W 47.
                blockHalf = (sumO + (n - 1) * N(v, "bs")) / 2.0 + es;
                xm = blockHalf + mi;
                width = 2.0 * (xm.Value + mo);
            }
            if (w.Kind != "derived")
            {
                double u = 2.0 * blockHalf - 2.0 * end;
                usable = u;
                gap = GapFor(u);
                // A single route is centred, so its end is whatever remains of the block half
                // after half its occupancy.
                endUse = n > 1 ? end : blockHalf - w.Routes[0].O / 2.0;
                // A single route only has to fit its occupancy inside u; several routes need the
                // spread gap to reach Bmin. The gap is not null here because n > 1.
                if (n <= 1 ? u < sumO - Tol : gap < w.Bmin - Tol) feasible = false;
            }
            else
            {
                gap = n <= 1 ? null : N(v, "bs");
                endUse = es;
            }
            half = blockHalf;
        }
        else
        {
            if (w.Kind == "fixedW")
            {
                double u = width - 2.0 * end;
                usable = u;
                gap = GapFor(u);
                endUse = n > 1 ? end : (width - w.Routes[0].O) / 2.0;
                if (n <= 1 ? u < sumO - Tol : gap < w.Bmin - Tol) feasible = false;
            }
            else
            {
                gap = n <= 1 ? null : N(v, "bs");
                endUse = es;
                width = sumO + (n - 1) * gap.GetValueOrDefault() + 2.0 * endUse;
            }
            half = width / 2.0;
        }
        // The needed length uses Emin for derived layouts, where es is the user's choice rather
        // than a requirement, and the end actually used otherwise.
        double endForNeed = w.Kind == "derived" ? w.Emin : end;
        double need = sumO + (n - 1) * w.Bmin + 2.0 * endForNeed;
        // Falling back to Bmin gaps and Emin ends still yields positions and sections for display
        // when the layout does not fit.
        if (!feasible)
        {
            gap = n <= 1 ? null : w.Bmin;
            endUse = w.Emin;
        }
        // gap is set whenever n > 1, so the null-forgiving read is reached only when it has a
        // value.
        double span = sumO + (n > 1 ? (n - 1) * gap!.Value : 0.0);
        double cursor = -span / 2.0;
        foreach (RouteWork route in w.Routes)
        {
            double center = cursor + route.O / 2.0;
            // Snaps centres within 1e-9 of zero to exactly 0, so a middle route does not carry
            // rounding residue into keys and messages.
            route.X = Math.Abs(center) < 1e-9 ? 0.0 : center;
            cursor += route.O + gap.GetValueOrDefault();
        }
        w.W = width;
        w.Gap = gap;
        w.EndUse = endUse;
        w.Span = span;
        w.Xm = xm;
        // The block is never shorter than the route span. When infeasible it also grows by Emin on
        // each side, so the fallback layout keeps minimum ends; a span of 50 with Emin 3 gives at
        // least 28.
        w.BlockHalf = Math.Max(half, span / 2.0 + (feasible ? 0.0 : w.Emin));
        w.LayoutResult = new CableOrganizerLayout
        {
            Kind = w.Kind, SumOccupancy = sumO, SumHole = sumHole, Projection = sumHole + (n - 1) * w.Bmin,
            EndUsedForNeed = endForNeed, Need = need, Available = 2.0 * half, Usable = usable, Feasible = feasible,
            CenterDistances = [.. w.Routes.Skip(1).Select((r, i) => r.X - w.Routes[i].X)]
        };
        if (!feasible)
        {
            if (w.Screw)
            {
                bool fixedHoles = E(v, "mpos") == "fixed";
                string field = fixedHoles ? "ms" : "W";
                if (fixedHoles)
                    w.Issue(field, "C-CLIP-MOUNT-BLOCK", Phrase("C-CLIP-MOUNT-BLOCK", R(need, 2), R(2.0 * half, 2), F(N(v, "ms")), F(N(v, "mi"))),
                        new CableOrganizerIssueContext(null, null, "mBlock", need, 0));
                else
                    w.Issue(field, "C-CLIP-MOUNT-BLOCK", Phrase("C-CLIP-MOUNT-BLOCK.2", R(need, 2), R(2.0 * half, 2), F(N(v, "mi"))),
                        new CableOrganizerIssueContext(null, null, "mBlock", need, 0));
            }
            else if (n > 1)
                w.Issue("W", "C-CLIP-BASE-SHORT", Phrase("C-CLIP-BASE-SHORT", F(w.W), R(need, 2), R(sumO, 2),
                        (n - 1).ToString(CultureInfo.InvariantCulture), F(w.Bmin), F(endForNeed)),
                    new CableOrganizerIssueContext(null, null, "baseShort", need, 0));
            else
                w.Issue("W", "C-CLIP-BASE-SHORT", Phrase("C-CLIP-BASE-SHORT.2", F(w.W), R(need, 2), R(sumO, 2), F(endForNeed)),
                    new CableOrganizerIssueContext(null, null, "baseShort", need, 0));
        }
        // Input checks on bs and es run even when the layout is feasible, because derived layouts
        // take these values as given.
        if (w.Kind == "derived" && n > 1 && N(v, "bs") < w.Bmin - Tol)
            w.Issue("bs", "C-CLIP-SPACING-LOW", Phrase("C-CLIP-SPACING-LOW", F(N(v, "bs")), F(w.Bmin)), new CableOrganizerIssueContext(null, null, "bsLow", 0, 0));
        if ((w.Kind == "derived" || n > 1) && es < w.Emin - Tol)
            w.Issue("es", "C-CLIP-END-LOW-INPUT", Phrase("C-CLIP-END-LOW-INPUT", F(es), F(w.Emin)), new CableOrganizerIssueContext(null, null, "esLow", 0, 0));
    }

    /// <summary>
    /// Builds each route's cross-section and checks its sizes. In equal mode every route shares the
    /// same sizes, so only the first route's checks are reported, under the all-routes label. The
    /// clearance issue lists the diameter field in Also, so Resolve copies it onto that field too.
    /// </summary>
    private static void Sections(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        bool equal = w.Equal;
        foreach (RouteWork route in w.Routes)
        {
            route.Section = CableOrganizerSection.Build(route.X, route.Hole, route.Entry, w.H, w.Tb, w.Re);
            if (equal && route.Index > 0) continue;
            CableOrganizerSection section = route.Section;
            string who = equal ? Fragments["label.all"] : route.Label;
            string holeField = RouteField(v, route.Slot, "D");
            string diameterField = RouteField(v, route.Slot, "d");
            string entryField = RouteField(v, route.Slot, EntryKey(v));
            if (route.Hole - route.D < -Tol)
                w.Issue(holeField, "C-CLIP-CLEARANCE-NEGATIVE", Phrase("C-CLIP-CLEARANCE-NEGATIVE", who, F(route.Hole), F(route.D), R(route.Hole - route.D, 3)),
                    new CableOrganizerIssueContext([diameterField], route.Id, "negClear", 0, 0));
            if (route.Entry > route.Hole + Tol)
                w.Issue(entryField, "C-CLIP-ENTRY-WIDER", Phrase("C-CLIP-ENTRY-WIDER", who, F(route.Entry), F(route.Hole)),
                    new CableOrganizerIssueContext(null, route.Id, "wGtD", 0, 0));
            // A negative lip means the entry pinch point plus the top rounding reaches above H;
            // the context passes ZUp + Re as the height needed, which the entryTop candidate uses.
            if (section.Lip < -Tol)
                w.Issue("H", "C-CLIP-ENTRY-TOP", Phrase("C-CLIP-ENTRY-TOP", who, F(w.H), R(section.ZUp, 2), F(w.Re)),
                    new CableOrganizerIssueContext(null, route.Id, "entryTop", section.ZUp + w.Re, 0));
            // An open slot whose entry is at least the cable diameter but less than diameter plus
            // the insertion allowance Ci is tight. Entries narrower than the cable fall outside
            // this check.
            if (!w.Narrow && route.Entry < route.D + w.Ci - Tol && route.Entry >= route.D - Tol)
                w.Issue(entryField, "C-CLIP-OPEN-TIGHT", Phrase("C-CLIP-OPEN-TIGHT", who, F(route.Entry), F(route.D), R(route.Entry - route.D, 3), F(w.Ci)),
                    new CableOrganizerIssueContext(null, route.Id, "openTight", 0, 0));
        }
        // The threshold is a residual thickness of 1.2 minus Tol.
        if (w.Tb < 1.1995)
            w.Issue("tb", "C-CLIP-RESIDUAL-LOW", Phrase("C-CLIP-RESIDUAL-LOW", F(w.Tb), F(1.2)), new CableOrganizerIssueContext(null, null, "residLow", 0, 0));
    }

    /// <summary>
    /// Outline that a dropping cable is tested against. It has three chains: a run on the top line
    /// from X + A + Re + radius + 6 to the first notch point, the notch itself, and a run from the
    /// last notch point to the mirrored point. The extra length past radius keeps the cable
    /// circle's nearest point on the top line inside the run.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<CadVector2>> PathBoundary(CableOrganizerSection section, double radius)
    {
        ArgumentNullException.ThrowIfNull(section);
        IReadOnlyList<CadVector2> notch = section.Notch;
        double top = section.Top;
        return
        [
            [new CadVector2(section.X + section.A + section.Re + radius + 6.0, top), notch[0]],
            notch,
            [notch[notch.Count - 1], new CadVector2(section.X - section.A - section.Re - radius - 6.0, top)]
        ];
    }

    /// <summary>
    /// Returns how far a cable circle of the given radius, centred on the section's X at height z,
    /// cuts into the outline (positive means overlap), and the height of the nearest outline point.
    /// Segments more than radius + 1 above or below z are skipped. If every segment is skipped, the
    /// result is (−∞, z).
    /// </summary>
    public static (double, double) PenetrationAt(CableOrganizerSection section, double radius, double z)
    {
        ArgumentNullException.ThrowIfNull(section);
        double best = double.PositiveInfinity, bestZ = z, cx = section.X;
        foreach (IReadOnlyList<CadVector2> chain in PathBoundary(section, radius))
        {
            for (int i = 0; i < chain.Count - 1; i++)
            {
                CadVector2 p = chain[i], q = chain[i + 1];
                if (Math.Min(p.Y, q.Y) > z + radius + 1.0 || Math.Max(p.Y, q.Y) < z - radius - 1.0) continue;
                double dx = q.X - p.X, dy = q.Y - p.Y;
                double length = dx * dx + dy * dy;
                double t = length > 0.0 ? Math.Clamp(((cx - p.X) * dx + (z - p.Y) * dy) / length, 0.0, 1.0) : 0.0;
                double px = p.X + t * dx, py = p.Y + t * dy;
                double distance = Math.Sqrt((cx - px) * (cx - px) + (z - py) * (z - py));
                if (distance < best)
                {
                    best = distance;
                    bestZ = py;
                }
            }
        }
        return (radius - best, bestZ);
    }

    /// <summary>
    /// Simulates lowering a rigid round cable straight down the route's centre line, from 2 above
    /// where its bottom clears the top down to its seat, and records the deepest penetration and
    /// the first level where it exceeds 0.01. Results are cached by (d, hole, entry), so routes
    /// with equal sizes share one path. In open mode, a path that is blocked while the hole itself
    /// is wide enough is reported.
    /// </summary>
    private static void Paths(Work w)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> v = w.V;
        Dictionary<(double, double, double), CableOrganizerPath> cache = new();
        foreach (RouteWork route in w.Routes)
        {
            CableOrganizerSection section = route.Section;
            double radius = route.D / 2.0;
            (double, double, double) key = (route.D, route.Hole, route.Entry);
            if (!cache.TryGetValue(key, out CableOrganizerPath? path))
            {
                // Example: H 10, radius 2 and Tb 1.5 give zTop 14 and zSeat 3.5, so the 0.05 steps
                // yield about 210 levels before the loop stops at the seat.
                double zTop = w.H + radius + 2.0, zSeat = w.Tb + radius;
                List<double> levels = new();
                for (int i = 0; ; i++)
                {
                    double level = zTop - i * 0.05;
                    if (level <= zSeat + 1e-9) break;
                    levels.Add(level);
                }
                // Adds exact levels where the contact part changes: the cable bottom at the top
                // face, the bottom at the start of the flare, the bottom and the centre at the
                // entry pinch height ZUp, and the seat. Fixed steps alone could step over these.
                foreach (double z in new[] { w.H + radius, w.H - section.Re + radius, section.ZUp + radius, section.ZUp, zSeat })
                    if (z <= zTop && z >= zSeat - 1e-9) levels.Add(z);
                levels.Add(zSeat);
                // Sorts the levels from high to low, so the first level with penetration is the
                // first contact on the way down.
                levels.Sort((a, b) => b.CompareTo(a));
                double worst = 0.0, firstDrop = 0.0;
                double? worstZ = null;
                CableOrganizerPathStep? first = null;
                foreach (double z in levels)
                {
                    (double penetration, double contactZ) = PenetrationAt(section, radius, z);
                    if (penetration > worst)
                    {
                        worst = penetration;
                        worstZ = z;
                    }
                    if (first is null && penetration > 0.01)
                    {
                        first = new CableOrganizerPathStep(z, penetration, Part(contactZ, w.H, section));
                        firstDrop = z - zSeat;
                    }
                }
                path = new CableOrganizerPath
                {
                    Steps = levels.Count, Worst = worst, WorstZ = worstZ, First = first, FirstDrop = firstDrop, ZTop = zTop, ZSeat = zSeat,
                    Need = Math.Max(0.0, route.D - Math.Min(route.Entry, route.Hole))
                };
                cache[key] = path;
            }
            route.Path = path;
            // A blocked drop is an issue only in open mode and only when the hole is at least as
            // wide as the cable, since a too-small hole is already reported by Sections. In equal
            // mode it is reported once.
            if (!w.Narrow && path.First is { } hit && route.Hole >= route.D - Tol && (!w.Equal || route.Index <= 0))
                w.Issue(RouteField(v, route.Slot, "wo"), "C-CLIP-OPEN-PATH", Phrase("C-CLIP-OPEN-PATH", w.Equal ? Fragments["label.all"] : route.Label,
                        Fragments["part." + hit.Part], R(hit.Penetration, 3), R(path.FirstDrop, 2), F(route.Entry), F(route.D), R(path.Need, 2)),
                    new CableOrganizerIssueContext(null, route.Id, "openTight", 0, 0));
        }
    }

    /// <summary>
    /// Names the part the cable meets from the contact height: at or above H it is the top face,
    /// within Re below H the flare, above ZUp the entry wall, and otherwise the bore. With H 10, Re
    /// 1 and ZUp 7, heights 9.5, 8 and 6 give flare, wall and bore.
    /// </summary>
    private static string Part(double z, double h, CableOrganizerSection s)
        => z >= h - 1e-9 ? "top" : z > h - s.Re + 1e-9 ? "flare" : z > s.ZUp + 1e-9 ? "wall" : "bore";

    /// <summary>
    /// Checks whether a route's connector body (a width × height rectangle) and its boot (a circle
    /// of the given diameter) can pass up through the section opening. Each candidate position is
    /// slid upward from the bore bottom Zc − R in 0.05 steps, and HalfWidthAt is compared at
    /// sampled heights. The body may pass upright or turned 90°; Turned is set only when just the
    /// turned position fits. Routes without connector data get "unknown" in narrow mode and
    /// "radial" in open mode.
    /// </summary>
    private static void Threads(Work w)
    {
        foreach (RouteWork route in w.Routes)
        {
            double boot;
            CableOrganizerSection s = route.Section;
            double? FitRect(double width, double height)
            {
                // Returns the lowest bottom height at which the rectangle fits, or null if it
                // never fits below H.
                for (double bottom = s.Zc - s.R; bottom + height <= w.H + 1e-9; bottom += 0.05)
                {
                    bool fits = true;
                    // The step is at most 0.05 and at most a quarter of the rectangle's height, so
                    // a short rectangle is still sampled about five times.
                    for (double z = bottom; z <= bottom + height + 1e-9; z += Math.Min(0.05, height / 4.0))
                    {
                        if (s.HalfWidthAt(z) < width / 2.0 - 1e-9)
                        {
                            fits = false;
                            break;
                        }
                    }
                    if (fits) return bottom;
                }
                return null;
            }
            bool FitBoot()
            {
                // A boot diameter of zero or less counts as fitting.
                if (boot <= 0.0) return true;
                for (double center = s.Zc - s.R + boot / 2.0; center + boot / 2.0 <= w.H + 1e-9; center += 0.05)
                {
                    bool fits = true;
                    for (int k = -8; k <= 8; k++)
                    {
                        double z = center + boot / 2.0 * k / 8.0;
                        // Half-chord of the boot circle at height z; with boot 4 and z one unit
                        // above the centre it is √3 ≈ 1.73. The circle is sampled at 17 heights.
                        double halfWidth = Math.Sqrt(Math.Max(0.0, boot * boot / 4.0 - (z - center) * (z - center)));
                        if (s.HalfWidthAt(z) < halfWidth - 1e-9)
                        {
                            fits = false;
                            break;
                        }
                    }
                    if (fits) return true;
                }
                return false;
            }
            if (!route.Connector.Item1)
            {
                route.Thread = new CableOrganizerThread(w.Narrow ? "unknown" : "radial", false, false, false);
                continue;
            }
            double connectorW = route.Connector.Item2, connectorH = route.Connector.Item3;
            boot = route.Connector.Item4;
            double? upright = FitRect(connectorW, connectorH);
            double? turned = FitRect(connectorH, connectorW);
            bool bootFits = FitBoot();
            bool bodyFits = upright.HasValue || turned.HasValue;
            route.Thread = new CableOrganizerThread(bodyFits && bootFits ? "ok" : "blocked", bodyFits, bootFits, !upright.HasValue && turned.HasValue);
            // A blocked connector gives a note only in narrow mode, where end threading is the way
            // the cable is installed.
            if (route.Thread.State == "blocked" && w.Narrow)
                w.Note(CableOrganizerTemplateDefinition.SlotId(route.Slot, "conn.w"), "N-CLIP-THREAD-BLOCKED", boot > 0.0
                    ? Phrase("N-CLIP-THREAD-BLOCKED", route.Label, F(connectorW), F(connectorH), F(boot))
                    : Phrase("N-CLIP-THREAD-BLOCKED.2", route.Label, F(connectorW), F(connectorH)), route.Id);
        }
    }

    /// <summary>
    /// 从同一份参数解析孔列、截面与导向路径。它是确定性工作副本式解析：
    /// 分析不改调用方；桥只能用 <see cref="Correct(IReadOnlyDictionary{string,TemplateParameterValue},string)"/> 执行显式 set: 建议。
    /// </summary>
    public static TemplateParameterResolution Resolve(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        int currentSlot = 1)
    {
        ArgumentNullException.ThrowIfNull(values);
        ParametricTemplateDefinition definition = CableOrganizerTemplateDefinition.Definition;
        // Works on an ordinal copy, so the caller's dictionary is never changed.
        Dictionary<string, TemplateParameterValue> copy = values.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Every parameter starts inactive, with its descriptor's bounds, and the steps below
        // switch fields on.
        Dictionary<string, TemplateResolvedField> fields = definition.Parameters.ToDictionary(
            p => p.Id, p => new TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
        IReadOnlyList<TemplateValidationIssue> incoming = TemplateParameterValidator.Validate(definition, copy).Issues;
        // If any parameter is missing or has a type-level issue, the E, N and B reads below would
        // throw, so the raw validation issues are returned with no activity changes or actions.
        if (definition.Parameters.Any(p => !copy.ContainsKey(p.Id)) ||
            incoming.Any(i => i.Code is "type" or "finite" or "allowlist" or "unknown"))
            return new TemplateParameterResolution(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
                new ReadOnlyDictionary<string, TemplateResolvedField>(fields), incoming.ToArray(), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()));

        int slots = CableOrganizerRoutes.Count(copy);
        // Slot fields are activated only for the current slot; an out-of-range slot falls back to
        // 1.
        int app = currentSlot >= 1 && currentSlot <= Math.Max(1, slots) ? currentSlot : 1;
        // Active skips ids that have no descriptor, so a slot id beyond the definition is ignored.
        void Active(bool enabled, params string[] ids) { if (enabled) foreach (string id in ids) if (fields.TryGetValue(id, out TemplateResolvedField field)) fields[id] = field with { IsActive = true }; }
        // Raises a minimum only when the descriptor has one and the new value is larger, capped at
        // the maximum. tb's minimum becomes 1.2, and bs's and es's become b and e.
        void SetMin(string id, double value) { TemplateResolvedField field = fields[id]; if (field.Minimum is { } minimum && value > minimum) fields[id] = field with { Minimum = Math.Min(value, field.Maximum ?? value) }; }
        Active(true, "dmode", "expr", "entry", "mount", "lenMode", "n", "re", "Dp", "H", "rb", "tb", "b", "e", "es", "bs");
        Active(E(copy, "entry") == "open", "ci");
        Active(E(copy, "lenMode") == "fixed", "W");
        // Replaces the unconditional activation of bs and es above with the result of ActiveKeys.
        foreach (string id in new[] { "bs", "es" }) fields[id] = fields[id] with { IsActive = ActiveKeys(copy).Contains(id) };
        bool screw = E(copy, "mount") == "screw";
        Active(screw, "mpos", "mh", "mi", "te", "me", "hd", "hh", "td");
        Active(screw && E(copy, "mpos") == "fixed", "ms");
        Active(screw && (E(copy, "mpos") == "auto" || E(copy, "lenMode") == "derived"), "mo");
        Active(!screw, "pad.on");
        Active(!screw && B(copy, "pad.on"), "pad.w", "pad.l", "pad.t");
        string key = EntryKey(copy);
        if (E(copy, "dmode") == "equal") Active(true, "eq.d", "eq.D", "eq." + key);
        else Active(true, CableOrganizerTemplateDefinition.SlotId(app, "d"), CableOrganizerTemplateDefinition.SlotId(app, "D"), CableOrganizerTemplateDefinition.SlotId(app, key));
        Active(true, CableOrganizerTemplateDefinition.SlotId(app, "conn.on"));
        Active(B(copy, CableOrganizerTemplateDefinition.SlotId(app, "conn.on")), CableOrganizerTemplateDefinition.SlotId(app, "conn.w"), CableOrganizerTemplateDefinition.SlotId(app, "conn.h"), CableOrganizerTemplateDefinition.SlotId(app, "conn.bd"));
        SetMin("tb", 1.2); SetMin("bs", N(copy, "b")); SetMin("es", N(copy, "e"));

        CableOrganizerModel model = Evaluate(copy);
        Dictionary<string, string> actions = new(StringComparer.Ordinal);
        // TryAdd keeps the first suggested action for each field, so the action from an earlier
        // issue wins.
        foreach (CableOrganizerFix fix in Fixes(copy, model)) actions.TryAdd(fix.Field, fix.Action);
        List<TemplateValidationIssue> issues = new(model.Issues);
        // Copies each issue onto the fields listed in its context's Also, once per field and code,
        // so the dialog can flag every field the issue involves.
        for (int index = 0; index < model.Issues.Count && index < model.Contexts.Count; index++)
            foreach (string also in model.Contexts[index].Also ?? Array.Empty<string>())
                if (fields.ContainsKey(also) && !issues.Any(i => i.ParameterId == also && i.Code == model.Issues[index].Code))
                    issues.Add(model.Issues[index] with { ParameterId = also });
        return new TemplateParameterResolution(new ReadOnlyDictionary<string, TemplateParameterValue>(copy),
            new ReadOnlyDictionary<string, TemplateResolvedField>(fields), issues, new ReadOnlyDictionary<string, string>(actions));
    }

    /// <summary>
    /// Round up or down to a tenth. The 1e-6 nudge keeps values already on a tenth where they are:
    /// Up(12.31) is 12.4, while Up(12.3) stays 12.3.
    /// </summary>
    private static double Up(double v) => Math.Ceiling(v * 10.0 - .000001) / 10.0;
    private static double Dn(double v) => Math.Floor(v * 10.0 + .000001) / 10.0;

    /// <summary>
    /// Suggests verified parameter changes for each issue of an invalid model that has geometry. An
    /// issue whose code and field already got suggestions is skipped. Up to three candidates that
    /// pass Verify are kept per issue, each with the issue count remaining after applying it.
    /// Passing an already evaluated model avoids a second Evaluate.
    /// </summary>
    public static IReadOnlyList<CableOrganizerFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, CableOrganizerModel? evaluated = null)
    {
        CableOrganizerModel model = evaluated ?? Evaluate(values);
        List<CableOrganizerFix> result = new();
        if (model.IsValid || !model.HasGeometry) return result;
        for (int index = 0; index < model.Issues.Count; index++)
        {
            TemplateValidationIssue issue = model.Issues[index];
            CableOrganizerIssueContext context = index < model.Contexts.Count ? model.Contexts[index] : new CableOrganizerIssueContext(null, null, null, 0, 0);
            if (result.Any(f => f.IssueCode == issue.Code && f.Field == issue.ParameterId)) continue;
            int tried = 0;
            foreach ((string code, IReadOnlyList<string> args, string label, string action) in FixCandidates(values, model, issue, context))
            {
                // tried counts accepted candidates only, so rejected ones do not use up the limit
                // of three.
                if (tried >= 3) break;
                if (Verify(values, action, issue, context) is { } after) { result.Add(new CableOrganizerFix(issue.Code, issue.ParameterId, code, args, label, action, after)); tried++; }
            }
        }
        return result;
    }

    /// <summary>
    /// 与 <see cref="Fixes(IReadOnlyDictionary{string,TemplateParameterValue},CableOrganizerModel)"/> 使用同一候选表，
    /// 但返回未经后验检查的候选（代码、参数、说明、动作）。
    /// </summary>
    public static IReadOnlyList<(string Code, IReadOnlyList<string> Arguments, string Label, string Action)> FixCandidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableOrganizerModel model,
        TemplateValidationIssue issue,
        CableOrganizerIssueContext context)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(issue);
        ArgumentNullException.ThrowIfNull(context);
        List<(string, IReadOnlyList<string>, string, string)> list = new();
        // Candidates are stored with a "set:" prefix; args are the numbers the label shows.
        void Add(string code, string label, string action, params string[] args) => list.Add((code, args, label, "set:" + action));
        // 面向读者的说明不出现内部字段名：等径共享时写「全部路线」，否则写路线名。
        CableOrganizerRoute? route = context.Route is { } rid ? model.Routes.FirstOrDefault(r => r.Id == rid) : null;
        // who is empty when the issue names no route, and the short all-routes label in equal
        // mode.
        string who = route is null ? "" : E(values, "dmode") == "equal" ? AllRoutesShort : route.Label;
        int n = model.Count; bool screw = model.IsScrew;
        bool fixedOneHole = E(values, "mpos") == "fixed";
        bool fixedLength = E(values, "lenMode") == "fixed";
        // end is the thinner of the two measured end solids.
        double end = Math.Min(model.EndLeft, model.EndRight);
        // Maps a per-route field to the id that really holds its value, which is the shared "eq."
        // field in equal mode.
        string RootCreatingField(string f) => route is null ? f : RouteField(values, route.Slot, f);
        switch (context.FixGen)
        {
            case "baseShort":
            {
                // Offers the needed length rounded up, a minimal es when es is above e, and a
                // switch to a derived length with bs = b and es = e. The W candidate is offered
                // only up to 220.
                double need = Up(context.Need);
                if (need <= 220.0) Add("W", "底座长改为 " + F(need), Set("W", need), F(need));
                if (n > 1 && N(values, "es") > N(values, "e") + Tol) Add("es-min", "端部实体（实际）改为最小值 " + F(N(values, "e")), Set("es", N(values, "e")), F(N(values, "e")));
                Add("derive", "改为按孔列推导长度（派生约 " + R(context.Need, 1) + "）", "lenMode=derived;" + Set("bs", N(values, "b")) + ";" + Set("es", N(values, "e")), R(context.Need, 1));
                break;
            }
            case "mBlock":
            {
                if (fixedOneHole)
                {
                    // With fixed spacing, the spacing must hold the needed block plus mi on each
                    // side. Need 40.03 and mi 3 give Up(46.03) = 46.1. The base length is raised
                    // too when a fixed W would be too short for the holes plus mo.
                    double ms = Up(context.Need + 2.0 * N(values, "mi"));
                    if (ms <= 260.0)
                    {
                        double w = Up(ms + 2.0 * N(values, "mo"));
                        if (fixedLength && w > N(values, "W"))
                            Add("ms-w", "安装孔心距改为 " + F(ms) + "（你主动改孔距），同时底座长改为 " + F(w), Set("ms", ms) + ";" + Set("W", w), F(ms), F(w));
                        else Add("ms", "安装孔心距改为 " + F(ms) + "（你主动改孔距）", Set("ms", ms), F(ms));
                    }
                }
                else
                {
                    // With auto holes, the base must hold the block plus mi and mo on each side.
                    double w = Up(context.Need + 2.0 * (N(values, "mi") + N(values, "mo")));
                    if (w <= 220.0) Add("W", "底座长改为 " + F(w), Set("W", w), F(w));
                    Add("derive", "改为按孔列推导长度", "lenMode=derived;" + Set("bs", N(values, "b")) + ";" + Set("es", N(values, "e")), R(context.Need, 1));
                }
                break;
            }
            case "bsLow": Add("bs", "推导孔间实体改为 " + F(N(values, "b")), Set("bs", N(values, "b")), F(N(values, "b"))); break;
            case "esLow": Add("es", "端部实体（实际）改为 " + F(N(values, "e")), Set("es", N(values, "e")), F(N(values, "e"))); break;
            case "negClear":
            {
                if (route is null) break;                   // 无明确路线：不猜测该改谁
                // Sets the hole to the cable diameter plus 0.7, rounded to three decimals; a cable
                // of 5.2 gives 5.9.
                double Dr = Math.Round(route.Diameter + .7, 3);
                Add("D-plus", who + " 孔净径改为 " + F(Dr) + "（d＋0.7）", Set(RootCreatingField("D"), Dr), who, F(Dr));
                break;
            }
            case "wGtD":
                if (route is null) break;
                // Narrows the entry to equal the hole, so the entry is no longer the wider of the
                // two.
                Add("w-hole", who + " 最窄入口改为 " + F(route.Hole) + "（＝孔净径）", Set(RootCreatingField(EntryKey(values)), route.Hole), who, F(route.Hole));
                break;
            case "openTight":
            {
                if (route is null) break;
                // The entry becomes diameter plus the allowance Ci. When that is wider than the
                // hole, the hole is set 0.2 wider than the new entry as well.
                double wo = Math.Round(route.Diameter + N(values, "ci"), 3);
                if (wo <= route.Hole + 1e-9) Add("wo-ci", who + " 最窄入口改为 " + F(wo) + "（d＋装入余量）", Set(RootCreatingField("wo"), wo), who, F(wo));
                else { double Dw = Math.Round(wo + .2, 3); Add("D-wo", $"{who} 同时改两项：孔净径 {F(Dw)}、最窄入口 {F(wo)}", Set(RootCreatingField("D"), Dw) + ";" + Set(RootCreatingField("wo"), wo), who, F(Dw), F(wo)); }
                break;
            }
            case "entryTop":
            {
                // The needed height from the context is ZUp + Re; H is raised to that plus 0.5,
                // rounded up and capped at 60. Lowering re to H − ZUp is also offered.
                double H = Up(context.Need + .5);
                if (H <= 60.0) Add("H", "主体高改为 " + F(H), Set("H", H), F(H));
                if (route is not null) { double re = Dn(Math.Max(0.0, N(values, "H") - route.Section.ZUp)); if (re < N(values, "re")) Add("re", "入口边缘圆润改为 " + F(re), Set("re", re), F(re)); }
                break;
            }
            case "residLow": Add("tb", "孔下残厚改为 " + F(1.2), Set("tb", 1.2), F(1.2)); break;
            case "roundCut":
            {
                // Without screws, the corner radius is cut to the end solid, rounded down.
                if (!screw) { Add("rb", "底座圆角改为 " + F(Dn(end)), Set("rb", Dn(end)), F(Dn(end))); break; }
                // With screws, inset is how far the corner passes the end solid. The radius can
                // shrink to ear length plus end, or mo, mi or es can grow by inset.
                double inset = context.Inset - end;
                double w = model.W / 2.0 - model.BlockHalf;
                Add("rb", "底座圆角改为 " + F(Dn(w + end)), Set("rb", Dn(w + end)), F(Dn(w + end)));
                if (!fixedOneHole || !fixedLength) Add("mo", "孔心到底座端改为 " + F(Up(N(values, "mo") + inset)), Set("mo", Up(N(values, "mo") + inset)), F(Up(N(values, "mo") + inset)));
                Add("mi", "孔心到主体端改为 " + F(Up(N(values, "mi") + inset)), Set("mi", Up(N(values, "mi") + inset)), F(Up(N(values, "mi") + inset)));
                if (model.Layout?.Kind == "derived" || n > 1) Add("es", "端部实体（实际）改为 " + F(Up(N(values, "es") + inset)), Set("es", Up(N(values, "es") + inset)), F(Up(N(values, "es") + inset)));
                break;
            }
            case "gapLow":
                // In derived layouts, bs grows by the shortfall b − smallest real gap: bs 3, b 2
                // and a smallest gap of 1.6 give 3.4. Removing the entry rounding is always
                // offered.
                if (model.Layout?.Kind == "derived" && model.RealGaps.Count > 0) { double bs = Up(N(values, "bs") + N(values, "b") - model.RealGaps.Min()); Add("bs", "推导孔间实体改为 " + F(bs), Set("bs", bs), F(bs)); }
                Add("re", "入口边缘圆润改为 0", Set("re", 0), "0");
                break;
            case "endLow":
                if (model.Layout?.Kind == "derived") Add("es", "推导端部实体改为 " + F(N(values, "e")), Set("es", N(values, "e")), F(N(values, "e")));
                break;
            case "mEdge":
            {
                // same is the hole radius plus minimum edge solid plus 0.05. With fixed spacing
                // and fixed length, the base length becomes spacing + 2×same + 0.1; otherwise mo
                // becomes same, rounded up.
                double same = N(values, "mh") / 2.0 + N(values, "me") + .05;
                if (fixedOneHole)
                {
                    double minW = Up(model.Spacing.GetValueOrDefault() + 2.0 * same + .1);
                    if (fixedLength && minW <= 220.0) Add("W-keep", $"底座长改为 {F(minW)}（孔距保持 {R(model.Spacing.GetValueOrDefault(), 2)}）", Set("W", minW), F(minW), R(model.Spacing.GetValueOrDefault(), 2));
                    else Add("mo", "孔心到底座端改为 " + F(Up(same)), Set("mo", Up(same)), F(Up(same)));
                }
                else Add("mo", "孔心到底座端改为 " + F(Up(same)), Set("mo", Up(same)), F(Up(same)));
                break;
            }
            case "mHead":
            {
                CableOrganizerHead? head = model.Head;
                // Moves the hole away from the block by the head radius plus the 0.3 wall gap and
                // 0.05. A head sticking past the outline moves mo, or the base length when both
                // spacing and length are fixed.
                double pushIn = Up((head?.Radius ?? 0.0) + .3 + .05);
                if (!fixedOneHole && pushIn <= 40.0) Add("mi", "孔心到主体端改为 " + F(pushIn), Set("mi", pushIn), F(pushIn));
                if (head is { Outer: < 0 })
                {
                    double shove = Up(head.Radius + .1);
                    if (fixedOneHole && fixedLength) { double wneed = Up(model.Spacing.GetValueOrDefault() + 2.0 * (head.Radius + .1)); Add("W", "底座长改为 " + F(wneed), Set("W", wneed), F(wneed)); }
                    else Add("mo", "孔心到底座端改为 " + F(shove), Set("mo", shove), F(shove));
                }
                if (fixedOneHole) Add("mpos-auto", "改为随底座分配（两孔会移动）", "mpos=auto");
                break;
            }
            case "mHeadNoSeat":
            {
                // 只缩小安装孔径，不改动头径。
                double suggested = Dn(N(values, "hd") - 1.0);
                if (suggested >= 2.0 && suggested < N(values, "mh"))
                    Add("mh-seat", $"安装孔径改为 {F(suggested)}（≤ 头径 {F(N(values, "hd"))} − 2×{F(0.5)}；螺钉杆须仍能穿过，请按实际螺钉核对）",
                        Set("mh", suggested), F(suggested), F(N(values, "hd")), F(0.5));
                break;
            }
            case "mTool":
            {
                // Moves the hole so the tool radius plus 0.05 clears the block end; with fixed
                // spacing it offers auto placement instead.
                double pushIn = Up((model.Tool?.Radius ?? 0.0) + .05);
                if (!fixedOneHole && pushIn <= 40.0) Add("mi", "孔心到主体端改为 " + F(pushIn), Set("mi", pushIn), F(pushIn));
                if (fixedOneHole) Add("mpos-auto", "改为随底座分配（两孔会移动）", "mpos=auto");
                break;
            }
            // The ear becomes H − 2, rounded down, which passes the H − 1 limit.
            case "earHigh": Add("te", "安装耳厚改为 " + F(Dn(N(values, "H") - 2)), Set("te", Dn(N(values, "H") - 2)), F(Dn(N(values, "H") - 2))); break;
            case "padOut":
            {
                // The largest pad sizes offered are base width and depth less twice the corner
                // radius and 0.2, rounded down; only the dimensions currently too large are
                // changed.
                double w = Dn(model.W - 2.0 * model.Rb - .2), l = Dn(model.Dp - 2.0 * model.Rb - .2);
                bool bw = N(values, "pad.w") > w, bl = N(values, "pad.l") > l;
                if (bw) Add("pad.w", "胶贴宽改为 " + F(w), Set("pad.w", w), F(w));
                if (bl) Add("pad.l", "胶贴长改为 " + F(l), Set("pad.l", l), F(l));
                if (bw && bl) Add("pad-both", $"胶贴改为 {F(w)}×{F(l)}（两项）", Set("pad.w", w) + ";" + Set("pad.l", l), F(w), F(l));
                break;
            }
        }
        return list;
    }

    /// <summary>
    /// Applies an action and evaluates the result. It returns null when the action cannot be
    /// parsed, when the result has field, count or id errors, or when the same issue code remains
    /// (for a route issue, only on that same route). Otherwise it returns how many issues remain.
    /// </summary>
    private static int? Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, string action, TemplateValidationIssue issue, CableOrganizerIssueContext context)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> candidate;
        try { candidate = Correct(values, action); }
        catch (Exception error) when (error is NotSupportedException or FormatException) { return null; }
        CableOrganizerModel after = Evaluate(candidate);
        if (after.Issues.Any(i => i.Code is "C-FIELD" or "C-CLIP-ROUTE-COUNT" or "C-CLIP-ROUTE-ID")) return null;
        for (int index = 0; index < after.Issues.Count; index++)
            if (after.Issues[index].Code == issue.Code && (context.Route is null || (index < after.Contexts.Count && after.Contexts[index].Route == context.Route))) return null;
        return after.Issues.Count;
    }

    /// <summary>
    /// 执行修正动作。动作格式为 set:参数=值（多项以分号分隔）。
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateParameterValue> Correct(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        // Only "set:" actions exist; anything else throws NotSupportedException, which Verify
        // treats as a rejected candidate.
        if (!action.StartsWith("set:", StringComparison.Ordinal)) throw new NotSupportedException("未注册修正动作。");
        Dictionary<string, TemplateParameterValue> result = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Parts after "set:" are split on semicolons, and empty parts are dropped.
        foreach (string part in action[4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = part.IndexOf('=');
            // An '=' at position 0 or no '=' at all makes the part invalid.
            if (split <= 0) throw new NotSupportedException("修正动作格式无效。");
            string id = part[..split];
            if (!result.TryGetValue(id, out TemplateParameterValue? previous)) throw new NotSupportedException("修正动作引用了未知参数。");
            string text = part[(split + 1)..];
            // The new value keeps the type of the old one and is parsed with invariant culture, so
            // decimals use a point. Enum text is not checked against its allowed values here;
            // Evaluate reports it later. A bad number throws FormatException.
            result[id] = previous switch
            {
                TemplateNumberValue => new TemplateNumberValue(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)),
                TemplateIntegerValue => new TemplateIntegerValue(int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)),
                TemplateEnumValue => new TemplateEnumValue(text),
                TemplateBooleanValue => new TemplateBooleanValue(bool.Parse(text)),
                _ => throw new NotSupportedException("修正动作不支持该参数类型。")
            };
        }
        return result;
    }

    private static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>
    /// Any field other than d, D and wo reads the narrow entry Wn.
    /// </summary>
    private static double SlotValue(CableOrganizerSlot s, string field) => field switch { "d" => s.D, "D" => s.Hole, "wo" => s.Wo, _ => s.Wn };

    private static readonly string[] ValueFields = { "d", "D", "wo", "wn" };

    /// <summary>
    /// Builds options for switching the diameter mode. Switching to mixed, the "expand" option
    /// copies the shared values into every slot. "restore" is added when some slot owned values
    /// that differ from the shared ones, and keeps those values; the changed list records what
    /// expand would overwrite. Any other target is treated as equal: one value group merges from
    /// the first slot, and several groups give one "adopt" option per group, each listing what the
    /// other slots would lose.
    /// </summary>
    public static CableOrganizerDModeSwitch SwitchDiameterMode(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        int count = CableOrganizerRoutes.Count(values);
        IReadOnlyList<CableOrganizerSlot> current = CableOrganizerRoutes.ReadAll(values);
        if (to == "mixed")
        {
            double eqD = N(values, "eq.d"), eqH = N(values, "eq.D"), eqWo = N(values, "eq.wo"), eqWn = N(values, "eq.wn");
            Dictionary<string, TemplateParameterValue> expanded = Copy(values);
            expanded["dmode"] = new TemplateEnumValue("mixed");
            for (int slot = 1; slot <= count; slot++)
                CableOrganizerRoutes.Write(expanded, slot, current[slot - 1] with { D = eqD, Hole = eqH, Wo = eqWo, Wn = eqWn, Own = true });
            (int, IReadOnlyList<CableOrganizerValueChange>)[] changed = current.Select((r, i) => (
                i, !r.Own
                    ? Array.Empty<CableOrganizerValueChange>()
                    : (IReadOnlyList<CableOrganizerValueChange>)ValueFields.Where(f => Math.Abs(SlotValue(r, f) - (f switch { "d" => eqD, "D" => eqH, "wo" => eqWo, _ => eqWn })) > 1e-9)
                        .Select(f => new CableOrganizerValueChange(f, f switch { "d" => eqD, "D" => eqH, "wo" => eqWo, _ => eqWn }, SlotValue(r, f))).ToList())).Where(x => x.Item2.Count > 0).ToArray();
            List<CableOrganizerDModeOption> options = new() { new("expand", expanded, Array.Empty<int>(), null, Array.Empty<(int, IReadOnlyList<CableOrganizerValueChange>)>()) };
            if (changed.Length > 0)
            {
                Dictionary<string, TemplateParameterValue> merge = Copy(values);
                merge["dmode"] = new TemplateEnumValue("mixed");
                for (int slot = 1; slot <= count; slot++)
                {
                    CableOrganizerSlot r = current[slot - 1];
                    CableOrganizerRoutes.Write(merge, slot, r.Own ? r with { Own = true } : r with { D = eqD, Hole = eqH, Wo = eqWo, Wn = eqWn, Own = true });
                }
                options.Add(new CableOrganizerDModeOption("restore", merge, Array.Empty<int>(), null, changed));
            }
            return new CableOrganizerDModeSwitch("mixed", options, changed);
        }
        IReadOnlyList<CableOrganizerValueGroup> groups = CableOrganizerRoutes.ValueGroups(values);
        string wk = EntryKey(values);
        if (groups.Count <= 1)
        {
            Dictionary<string, TemplateParameterValue> merged = Copy(values);
            CableOrganizerSlot kept = current[0];
            merged["dmode"] = new TemplateEnumValue("equal");
            merged["eq.d"] = new TemplateNumberValue(kept.D); merged["eq.D"] = new TemplateNumberValue(kept.Hole);
            merged["eq.wo"] = new TemplateNumberValue(kept.Wo); merged["eq.wn"] = new TemplateNumberValue(kept.Wn);
            return new CableOrganizerDModeSwitch("equal", [new CableOrganizerDModeOption("merge", merged, [.. Enumerable.Range(0, count)], kept, Array.Empty<(int, IReadOnlyList<CableOrganizerValueChange>)>())], Array.Empty<(int, IReadOnlyList<CableOrganizerValueChange>)>());
        }
        var adopt = new List<CableOrganizerDModeOption>();
        foreach (CableOrganizerValueGroup g in groups)
        {
            Dictionary<string, TemplateParameterValue> merged = Copy(values);
            merged["dmode"] = new TemplateEnumValue("equal");
            merged["eq.d"] = new TemplateNumberValue(g.Source.D); merged["eq.D"] = new TemplateNumberValue(g.Source.Hole);
            merged["eq.wo"] = new TemplateNumberValue(g.Source.Wo); merged["eq.wn"] = new TemplateNumberValue(g.Source.Wn);
            (int, IReadOnlyList<CableOrganizerValueChange>)[] changes = current.Select((r, i) => (r, i))
                .Where(x => !g.Indices.Contains(x.i))
                .Select(x => (x.i, (IReadOnlyList<CableOrganizerValueChange>)new List<CableOrganizerValueChange>(new[] { "d", "D", wk }.Where(f => Math.Abs(SlotValue(x.r, f) - SlotValue(g.Source, f)) > 1e-9)
                    .Select(f => new CableOrganizerValueChange(f, SlotValue(x.r, f), SlotValue(g.Source, f))))))
                .ToArray();
            adopt.Add(new CableOrganizerDModeOption("adopt", merged, g.Indices, g.Source, changes));
        }
        return new CableOrganizerDModeSwitch("equal", adopt, Array.Empty<(int, IReadOnlyList<CableOrganizerValueChange>)>());
    }

    /// <summary>
    /// Sets the entry mode and lists the widths that will apply after the switch: one unnamed
    /// shared value in equal mode, or one per slot labelled C1, C2 and so on.
    /// </summary>
    public static CableOrganizerEntrySwitch SwitchEntry(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        Dictionary<string, TemplateParameterValue> v = Copy(values);
        v["entry"] = new TemplateEnumValue(to);
        string key = to == "narrow" ? "wn" : "wo";
        List<(string, double)> currents = E(values, "dmode") == "equal"
            ? new List<(string, double)> { ("", N(values, "eq." + key)) }
            : CableOrganizerRoutes.ReadAll(values).Select((r, i) => ("C" + (i + 1), SlotValue(r, key))).ToList();
        return new CableOrganizerEntrySwitch(to, currents, v);
    }

    /// <summary>
    /// Evaluates before and after changing the mount. For each route it lists the label, old X and
    /// new X (NaN when the new model has fewer routes), together with the new block length
    /// 2×BlockHalf and whether the result is valid.
    /// </summary>
    public static CableOrganizerMountSwitch SwitchMount(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        Dictionary<string, TemplateParameterValue> v = Copy(values);
        v["mount"] = new TemplateEnumValue(to);
        CableOrganizerModel current = Evaluate(values), after = Evaluate(v);
        var routes = current.HasGeometry && after.HasGeometry
            ? current.Routes.Select((r, i) => (r.Label, r.X, i < after.Routes.Count ? after.Routes[i].X : double.NaN)).ToList()
            : new List<(string, double, double)>();
        return new CableOrganizerMountSwitch(to, routes, after.HasGeometry ? 2 * after.BlockHalf : 0, after.IsValid, v);
    }

    /// <summary>
    /// Switches lenMode or mpos without moving anything: values pinning the current layout under
    /// the new basis are computed and checked against the current W, route centres, mount position
    /// and geometry key. When the exact values do not reproduce it, values rounded to nine decimals
    /// are tried. An invalid draft returns only DraftInvalid.
    /// </summary>
    public static CableOrganizerBasisSwitch SwitchBasis(IReadOnlyDictionary<string, TemplateParameterValue> values, string field, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (field is not ("lenMode" or "mpos")) throw new ArgumentException("只支持长度依据与孔位依据。", nameof(field));
        string from = E(values, field);
        CableOrganizerModel current = Evaluate(values);
        if (!current.IsValid || !current.HasGeometry)
            return new CableOrganizerBasisSwitch { Field = field, From = from, To = to, DraftInvalid = true };
        int n = current.Count; bool screw = current.IsScrew;
        double[] xs0 = current.Routes.Select(r => r.X).ToArray();

        Dictionary<string, double> Set(Func<double, double> round)
        {
            Dictionary<string, double> set = new(StringComparer.Ordinal);
            if (field == "lenMode")
            {
                if (to == "derived")
                {
                    // A derived length pins bs to the current gap, or es to the current end for a
                    // single route. With fixed spacing the width is 2(xm + mo), so mo is pinned to
                    // W/2 − xm.
                    if (n > 1) set["bs"] = round(current.Gap!.Value); else set["es"] = round(current.EndUse);
                    if (screw && E(values, "mpos") == "fixed")
                        set["mo"] = round(current.W / 2.0 - current.MountX!.Value);
                }
                else set["W"] = round(current.W);
            }
            else // mpos
            {
                // Switching to fixed holes pins the spacing. Switching to auto holes with a fixed
                // length pins mo so that xm = W/2 − mo stays put; with a derived length it pins bs
                // or es as above.
                if (to == "fixed") set["ms"] = round(2.0 * current.MountX!.Value);
                else if (E(values, "lenMode") == "fixed") set["mo"] = round(current.W / 2.0 - current.MountX!.Value);
                else if (n > 1) set["bs"] = round(current.Gap!.Value);
                else set["es"] = round(current.EndUse);
            }
            return set;
        }
        Dictionary<string, TemplateParameterValue> Values(IReadOnlyDictionary<string, double> set)
        {
            Dictionary<string, TemplateParameterValue> v = Copy(values);
            v[field] = new TemplateEnumValue(to);
            foreach ((string key, double value) in set) v[key] = new TemplateNumberValue(value);
            return v;
        }
        (bool, CableOrganizerModel) Verify(Dictionary<string, TemplateParameterValue> draft)
        {
            CableOrganizerModel after = Evaluate(draft);
            bool same = after.IsValid && Math.Abs(after.W - current.W) < 1e-6 && after.Routes.Count == xs0.Length &&
                after.Routes.Select((r, i) => Math.Abs(r.X - xs0[i])).All(dx => dx < 1e-6) &&
                (current.MountX is not { } oldX || (after.MountX is { } newX && Math.Abs(newX - oldX) < 1e-6)) &&
                after.GeometryKey == current.GeometryKey;
            return (same, after);
        }

        Dictionary<string, double> set = Set(v => v);
        Dictionary<string, TemplateParameterValue> draft = Values(set);
        var (same, after) = Verify(draft);
        if (!same)
        {
            Dictionary<string, double> rounded = Set(v => Math.Round(v, 9));
            Dictionary<string, TemplateParameterValue> roundedValues = Values(rounded);
            var (sameRounded, afterRounded) = Verify(roundedValues);
            if (sameRounded) { set = rounded; draft = roundedValues; same = true; after = afterRounded; }
        }
        // BlockKind is "differs" when the draft is valid but moves geometry and "invalid" when it
        // fails; only in the second case are up to three of its issues returned.
        return new CableOrganizerBasisSwitch { Field = field, From = from, To = to, Same = same,
            BlockKind = same ? null : after.IsValid ? "differs" : "invalid", Set = set, Values = same ? draft : null,
            W = current.W, Xs = xs0, Xm = current.MountX, EndActual = current.EndActual, Count = n,
            Reasons = same || after.IsValid ? Array.Empty<TemplateValidationIssue>() : after.Issues.Take(3).ToList() };
    }

    /// <summary>
    /// Message templates keyed by issue or note code, filled by Phrase; keys ending in ".2" are
    /// alternate wordings chosen by the code.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Phrases { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["N-CLIP-DORMANT-FIELD"] = "「{0}」{1}（休眠，不阻止当前生成）",
            ["C-CLIP-ROUTE-COUNT"] = "路线数 {0} 不在 1–{1} 之间。",
            ["C-CLIP-ROUTE-ID"] = "{0} 的路线编号缺失或重复。",
            ["C-CLIP-BASE-SHORT"] = "固定底座长 {0} 放不下孔列：需要 {1} mm（实际占宽合计 {2} ＋ 孔间最小实体 {3}×{4} ＋ 两端实际端部实体 2×{5}）——不暗中放大底座。",
            ["C-CLIP-BASE-SHORT.2"] = "固定底座长 {0} 放不下孔列：需要 {1} mm（实际占宽 {2} ＋ 两端最小实体 2×{3}）——不暗中放大底座。",
            ["C-CLIP-MOUNT-BLOCK"] = "线孔区放不下：孔列＋端部实体需要 {0} mm，两侧安装区之间只有 {1} mm（固定孔距 {2}，孔心到主体端 {3}）——不自动挪动安装孔、不放大底座。",
            ["C-CLIP-MOUNT-BLOCK.2"] = "线孔区放不下：孔列＋端部实体需要 {0} mm，两侧安装区之间只有 {1} mm（孔心到主体端 {2}）——不自动挪动安装孔、不放大底座。",
            ["C-CLIP-SPACING-LOW"] = "推导排布的孔间实体 {0} 小于最小值 {1}。",
            ["C-CLIP-END-LOW-INPUT"] = "端部实体（实际）{0} 小于端部最小实体 {1}（最小值只做检查，不改排布）。",
            ["C-CLIP-CLEARANCE-NEGATIVE"] = "{0}：孔净径 {1} 小于实测线径 {2}，直径总余量 δ＝{3}：当前正余量设计不成立（不截成 0、不按压瘪护套处理）。",
            ["C-CLIP-ENTRY-WIDER"] = "{0}：最窄入口 {1} 大于孔净径 {2}：入口不是最窄处、孔不再围住线缆。",
            ["C-CLIP-ENTRY-TOP"] = "{0}：主体高 {1} 不足以形成入口：孔口交点高 {2}＋顶缘圆润 {3} 超出顶面（最窄处将不是 w）。",
            ["C-CLIP-OPEN-TIGHT"] = "{0}：开放槽最窄入口 {1} − 线径 {2} ＝ {3}，小于装入余量 {4}：不能保证无强制变形放入。",
            ["C-CLIP-OPEN-PATH"] = "{0}：开放槽刚性入线受阻：线缆在{1}处穿入 {2} mm（离落座 {3} mm；最窄入口 {4} < 线径 {5}，需让开 {6} mm）——开放槽不得依赖变形。",
            ["C-CLIP-RESIDUAL-LOW"] = "孔下残厚 {0} 小于结构下限 {1}：孔底会过薄或切穿底部。",
            ["C-CLIP-GAP-LOW"] = "{0}–{1} 之间真实最短实体 {2} mm（含入口与圆润外扩）小于孔间最小实体 {3}。",
            ["C-CLIP-END-LOW"] = "最外侧孔口到主体端只有 {0} mm，小于端部最小实体 {1}。",
            ["C-CLIP-ROUND-CUT"] = "底座圆角 {0} 大于端部实体 {1}：圆角会切入端部线孔。",
            ["C-CLIP-ROUND-CUT.2"] = "底座圆角 {0} 伸入孔列主体 {1} mm（超出安装区长 {2}），超过端部实体 {3} mm：圆角会切入端部线孔。",
            ["C-CLIP-EAR-HIGH"] = "安装耳厚 {0} 不低于主体高 {1} − 1：螺钉头落座面不在耳上。",
            ["C-CLIP-MOUNT-IN-BLOCK"] = "安装孔（Ø{0}，孔心 ±{1}）切进孔列主体 {2} mm：通孔应只在安装耳上（不做沉孔或穿主体长孔）。",
            ["C-CLIP-MOUNT-EDGE"] = "安装孔孔缘到实际外轮廓（含圆角）只有 {0} mm，小于孔边最小实体 {1}（孔距已锁定 {2}，不自动移动）。",
            ["C-CLIP-MOUNT-EDGE.2"] = "安装孔孔缘到实际外轮廓（含圆角）只有 {0} mm，小于孔边最小实体 {1}。",
            ["C-CLIP-MOUNT-HEAD-SEAT"] = "螺钉头（参考 Ø{0}）在安装孔 Ø{1} 上没有足够承托：头径不大于孔径，头部整个落在孔口内（孔外承托为 0），需 ≥ {2} mm（本轮候选，不是紧固件标准）——保留输入，不自动缩孔、换螺钉或加垫圈。",
            ["C-CLIP-MOUNT-HEAD-SEAT.2"] = "螺钉头（参考 Ø{0}）在安装孔 Ø{1} 上没有足够承托：孔口外承托环只有 {2} mm，需 ≥ {3} mm（本轮候选，不是紧固件标准）——保留输入，不自动缩孔、换螺钉或加垫圈。",
            ["C-CLIP-MOUNT-HEAD"] = "螺钉头（参考 Ø{0}）不能完整落座：{1}——按完整头部足迹检查，不只看孔心。",
            ["item.headOut"] = "伸出安装耳外缘 {0} mm",
            ["item.headOverlap"] = "与孔列主体端壁重叠 {0} mm（需 ≥ {1}）",
            ["item.headGap"] = "与孔列主体端壁只余 {0} mm（需 ≥ {1}）",
            ["item.headCable"] = "与{0}线缆参考相碰",
            ["C-CLIP-MOUNT-TOOL"] = "工具进退包络（Ø{0}，从头顶 z＝{1} 起竖直向上）被孔列主体挡住 {2} mm，并穿过{3}线缆参考：当前结构不可操作（不是隐藏线缆就能通过）。",
            ["C-CLIP-MOUNT-TOOL.2"] = "工具进退包络（Ø{0}，从头顶 z＝{1} 起竖直向上）被孔列主体挡住 {2} mm：当前结构不可操作（不是隐藏线缆就能通过）。",
            ["C-CLIP-PAD-OUT"] = "胶贴 {0}×{1} 超出有效安装面 {2}×{3}（圆角 {4}）{5} mm：会覆盖没有承托的区域。",
            ["N-CLIP-MOUNT-HEAD-UNKNOWN"] = "未输入螺钉头参考直径：头部落座未检查（孔能穿过螺杆 ≠ 头部能落座）。",
            ["N-CLIP-MOUNT-TOOL-UNKNOWN"] = "未输入工具进退包络：螺丝刀能否到达未检查。",
            ["N-CLIP-TOOL-CABLE"] = "工具通路只与已放入的{0}线缆参考相交：先安装夹体再放线即可避开（开放入口可从中段放线）。",
            ["N-CLIP-PAD-UNKNOWN"] = "未输入胶贴尺寸：只保证底面为完整连续的平整安装面；不推断胶型号、粘贴面积、保持力或墙面适用年限。",
            ["N-CLIP-THREAD-BLOCKED"] = "{0} 接头 {1}×{2}、护套 Ø{3} 穿不过孔与入口围成的通道（刚性截面）：端头穿线不可行，径向入线又依赖变形（未验证）——这一路没有已验证的装线方式。",
            ["N-CLIP-THREAD-BLOCKED.2"] = "{0} 接头 {1}×{2} 穿不过孔与入口围成的通道（刚性截面）：端头穿线不可行，径向入线又依赖变形（未验证）——这一路没有已验证的装线方式。",
            ["N-CLIP-NARROW-UNVERIFIED"] = "受控窄口候选：{0}（刚性路径不通过；孔内余量 {1} 不能抵消入口障碍）；入线依赖夹体张开或护套压缩（假定变形，待验证）；材料未选择/未验证；夹持与反复拆装未实测。",
            ["N-CLIP-NARROW-UNVERIFIED.2"] = "受控窄口候选：入线依赖夹体张开或护套压缩（假定变形，待验证）；材料未选择/未验证；夹持与反复拆装未实测。",
            ["item.need"] = "{0} 需让开 {1} mm",
            ["N-CLIP-LIP-THIN"] = "{0} 唇边（入口壁竖直段）只有 {1} mm（< {2}）：窄口边缘易折断。",
            ["N-CLIP-NARROW-OPEN"] = "{0} 窄口入口 {1} 不小于线径 {2}：这一路其实不需要变形（可改用开放槽）。",
            ["N-CLIP-THREAD-UNKNOWN"] = "未输入接头数据：端头穿线方式未验证（不假称所有成品数据线都能穿入）。",
            ["N-CLIP-OPEN-NOTE"] = "开放导线槽：线缆从中段放入、不需要接头穿孔；不承诺夹紧、防拔或倒置防脱。",
            ["N-CLIP-ROUND-ONLY"] = "本轮只覆盖圆截面独立线缆；扁线、双并线、编织不规则外形或多根成束不自动当圆线适配。",
            ["N-CLIP-DEF90"] = "理线件 {0} 超出默认推荐 {1}：仍可生成、保存与普通导出；能否打印按设备另判。",
        };

    /// <summary>
    /// Labels for the all-routes case and the contact parts; the part keys match the names Part
    /// returns.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["label.all"] = "全部路线（等径）",
            ["part.top"] = "顶面",
            ["part.flare"] = "入口圆润",
            ["part.wall"] = "入口壁",
            ["part.bore"] = "孔壁",
        };

    /// <summary>
    /// Formats with invariant culture; an unknown key throws KeyNotFoundException.
    /// </summary>
    public static string Phrase(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    /// <summary>
    /// Length of overlap of two intervals: positive when they overlap, zero when they touch and
    /// negative when apart; (0,4) and (3,6) give 1.
    /// </summary>
    internal static double Overlap(double a0, double a1, double b0, double b1) => Math.Min(a1, b1) - Math.Max(a0, b0);

    /// <summary>
    /// Mutable state for one route while evaluating. Slot is 1-based and Index 0-based. X is set by
    /// Layout, Section by Sections, Path by Paths and Thread by Threads.
    /// </summary>
    private sealed class RouteWork
    {
        public required int Slot;
        public required int Index;
        public string Label => "C" + (Index + 1).ToString(CultureInfo.InvariantCulture);
        public required string Id;
        /// <summary>
        /// O is the occupancy along the base, the larger of the hole and the entry widened by the
        /// rounding on both sides: hole 6, entry 4 and Re 1.5 give 7.
        /// </summary>
        public required double D, Hole, Entry, O;
        public required bool Own;
        public double X;
        public CableOrganizerSection Section = null!;
        public CableOrganizerPath Path = new();
        public CableOrganizerThread Thread = new("unknown", false, false, false);
        /// <summary>
        /// Connector data as (present, width, height, boot diameter).
        /// </summary>
        public required (bool, double, double, double) Connector;
    }

    /// <summary>
    /// Shared state for one evaluation, filled stage by stage and turned into the model by Result.
    /// </summary>
    private sealed class Work
    {
        /// <summary>
        /// Ready is set only at the end of Setup; Result adds geometry only when it is true.
        /// </summary>
        public bool Ready;
        public bool Screw, Equal, Narrow;
        public string Kind;
        public double W0, W, Dp, H, Rb, Tb, Bmin, Emin, Re, Ci;
        public double EndUse, Span, BlockHalf, EndL, EndR, CapInset, CapWidth, PadT;
        public double? Gap, Xm, MountEdge, HoleToBlock, PadMargin, HeadTop;
        public CableOrganizerLayout? LayoutResult;
        public CableOrganizerHead? Head;
        public CableOrganizerTool? Tool;
        public double[] Env;
        public double[] Installed;
        public string InstalledKind;
        public bool WithinDefault;
        public string Key;

        public Work(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            V = values;
            Issues = new List<TemplateValidationIssue>();
            Contexts = new List<CableOrganizerIssueContext>();
            Notes = new List<CableOrganizerNote>();
            Routes = new List<RouteWork>();
            Kind = "fixedW";
            RealGaps = new List<double>();
            Env = Array.Empty<double>();
            Installed = Array.Empty<double>();
            InstalledKind = "plain";
            Key = "";
        }

        public IReadOnlyDictionary<string, TemplateParameterValue> V { get; }
        public List<TemplateValidationIssue> Issues { get; }
        public List<CableOrganizerIssueContext> Contexts { get; }
        public List<CableOrganizerNote> Notes { get; }
        public List<RouteWork> Routes { get; }
        public List<double> RealGaps { get; }

        /// <summary>
        /// Issues and Contexts always grow together, so an issue and its context share an index;
        /// Resolve, Fixes and Verify rely on that pairing.
        /// </summary>
        public void Issue(string field, string code, string message, CableOrganizerIssueContext? context = null)
        {
            Issues.Add(new TemplateValidationIssue(field, code, message));
            Contexts.Add(context ?? new CableOrganizerIssueContext(null, null, null, 0, 0));
        }

        public void Note(string field, string code, string message, string? route = null) => Notes.Add(new CableOrganizerNote(field, code, message, route));

        /// <summary>
        /// Tolerant read of a mode field, "" when it is missing or not an enum, because Result also
        /// runs for inputs that failed validation.
        /// </summary>
        private string Mode(string id) => V.TryGetValue(id, out TemplateParameterValue? value) && value is TemplateEnumValue mode ? mode.Value : "";

        /// <summary>
        /// Reads the validated values into fields and builds one RouteWork per slot from
        /// CableOrganizerRoutes and RouteValues. It must run before any geometry stage.
        /// </summary>
        public void Setup()
        {
            Screw = E(V, "mount") == "screw";
            Equal = E(V, "dmode") == "equal";
            Narrow = E(V, "entry") == "narrow";
            Kind = LayoutKind(V);
            W0 = N(V, "W");
            Dp = N(V, "Dp");
            H = N(V, "H");
            Rb = N(V, "rb");
            Tb = N(V, "tb");
            Bmin = N(V, "b");
            Emin = N(V, "e");
            Re = N(V, "re");
            Ci = N(V, "ci");
            for (int count = CableOrganizerRoutes.Count(V), slot = 1; slot <= count; slot++)
            {
                CableOrganizerSlot s = CableOrganizerRoutes.Read(V, slot);
                (double d, double hole, double entry) = RouteValues(V, slot);
                Routes.Add(new RouteWork
                {
                    Slot = slot, Index = slot - 1, Id = s.Id, D = d, Hole = hole, Entry = entry,
                    O = Math.Max(hole, entry + 2.0 * Re), Own = s.Own,
                    Connector = (s.ConnOn, s.ConnW, s.ConnH, s.ConnBoot)
                });
            }
            Ready = true;
        }

        /// <summary>
        /// The mode fields, count, issues and notes are always filled; geometry is added only after
        /// Setup. EndActual is the es input. MountX and Spacing stay null without screws, and
        /// Spacing is 2×Xm.
        /// </summary>
        public CableOrganizerModel Result()
        {
            CableOrganizerModel m = new()
            {
                DiameterMode = Mode("dmode"),
                EntryMode = Mode("entry"),
                Mount = Mode("mount"),
                LengthMode = Mode("lenMode"),
                MountPosition = Mode("mpos"),
                Count = CableOrganizerRoutes.Count(V),
                Issues = Issues, Contexts = Contexts, Notes = Notes,
            };
            if (!Ready) return m;
            m = m with
            {
                HasGeometry = true, W = W, Dp = Dp, H = H, Rb = Rb, Tb = Tb, B = Bmin, E = Emin, Re = Re, Ci = Ci, EndActual = N(V, "es"),
                Routes = Routes.Select(r => new CableOrganizerRoute
                {
                    Slot = r.Slot, Index = r.Index, Id = r.Id,
                    Diameter = r.D, Hole = r.Hole, Entry = r.Entry, Occupancy = r.O, X = r.X,
                    Section = r.Section, Path = r.Path, Thread = r.Thread, Connector = r.Connector,
                    Own = r.Own
                }).ToArray()
            };
            m = m with
            {
                Layout = LayoutResult,
                RealGaps = RealGaps,
                Gap = Gap,
                EndUse = EndUse,
                Span = Span,
                BlockHalf = BlockHalf,
                EndLeft = EndL,
                EndRight = EndR,
                MountX = Screw ? Xm : null,
                Spacing = Screw && Xm is { } mountX ? 2.0 * mountX : null,
                MountHole = N(V, "mh"),
                EarThickness = Screw ? N(V, "te") : 0,
                MountEdge = MountEdge,
                MountHoleToBlock = HoleToBlock,
                Head = Head,
                Tool = Tool,
                PadMargin = PadMargin,
                PadThickness = PadT,
                CapInset = CapInset,
                CapWidth = CapWidth,
                Envelope = Env,
                Installed = Installed,
                InstalledKind = InstalledKind,
                HeadTop = HeadTop,
                WithinDefault = WithinDefault,
                GeometryKey = Key
            };
            return m;
        }
    }

    /// <summary>
    /// Builds one "id=value" part of an action, written with round-trip formatting so Correct
    /// parses back the same number.
    /// </summary>
    private static string Set(string id, double value) => id + "=" + Invariant(value);
}
