/*
 * Checks how the stand's joint plate travels into its base slot, places pad pockets on the base
 * plates, and builds the previews and option sets for switching structure, orientation, usage and
 * sizing. InsertPose and PosePoint describe a pose along the insert path. CheckInsertPath samples
 * that path with its own fixed step counts, records the first plate–base overlap on the joint,
 * reports it and stores the seat-fit values and fingerprint. PlacePockets fills the Work pocket
 * lists and then checks edge and pocket-to-pocket clearance. Each Switch method copies the value
 * map, edits the copy and returns lines describing the change with the choices the user may
 * confirm.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// The smallest tilt (at most 0.3 rad) at which the slot rise clears tp + dj, found by bisection.
    /// </summary>
    public static double SolveSlotTilt(double lins, double tp, double dj)
    {
        // Bisection on [0, 0.3]: rise(0) is tp, so if dj is 0 or less every step lowers hi and the
        // result tends to 0; if the rise never reaches tp + dj below 0.3 the result tends to 0.3.
        // Sixty halvings shrink the bracket far below double resolution.
        double lo = 0;
        double hi = 0.3;
        for (int i = 0; i < 60; i++)
        {
            double mid = (lo + hi) / 2;
            // Rise still short of tp + dj means the tilt is too small, so the lower bound moves
            // up. Example: lins 20, tp 3, dj 1 needs 20·sin θ + 3·cos θ ≥ 4, which settles at
            // about 0.050 rad.
            if (lins * Math.Sin(mid) + tp * Math.Cos(mid) < tp + dj)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // Midpoint of the final bracket; both ends are equal to double precision by now.
        return (lo + hi) / 2;
    }

    /// <summary>The body angle and the slot offsets for an insert path progress (below 0 exploded, up to 100).</summary>
    public static (double Theta, double C, double T, string Phase) InsertPose(DeviceStandJoint joint, double progress)
    {
        ArgumentNullException.ThrowIfNull(joint);
        if (progress < 0)
        {
            // Exploded pose: full tilt, slot offset c of half dj, and t of Lins + 28, which is 4
            // beyond where the descend phase starts.
            return (joint.DAlpha, joint.Dj / 2, joint.Lins + 28.0, "explode");
        }

        if (progress < 70)
        {
            // t falls linearly from Lins + 24 at progress 0 to 0 at 70; with Lins 20 and progress
            // 35, t = 44 · 0.5 = 22.
            return (joint.DAlpha, joint.Dj / 2, (joint.Lins + 24.0) * (1 - progress / 70), "descend");
        }

        if (progress < 80)
        {
            // Between 70 and 80, c shrinks from dj/2 to 0; progress 75 gives dj/4.
            return (joint.DAlpha, joint.Dj / 2 * (1 - (progress - 70) / 10), 0, "seat");
        }

        // Between 80 and 100 the tilt falls from DAlpha to 0; progress above 100 is clamped, so
        // the pose stays upright.
        return (joint.DAlpha * (1 - (Math.Min(progress, 100) - 80) / 20), 0, 0, "lean");
    }

    /// <summary>One point of a joint body rotated about the pivot by theta and shifted by c along N2 and t along D2.</summary>
    public static CadVector2 PosePoint(DeviceStandJoint joint, CadVector2 point, double theta, double c, double t)
    {
        ArgumentNullException.ThrowIfNull(joint);
        double ct = Math.Cos(theta);
        double st = Math.Sin(theta);
        // Rotates counter-clockwise about the pivot first, then shifts along N2 and D2, so the
        // shift directions are not rotated with the body.
        double dx = point.X - joint.Pivot.X;
        double dy = point.Y - joint.Pivot.Y;
        double px = joint.Pivot.X + dx * ct - dy * st;
        double py = joint.Pivot.Y + dx * st + dy * ct;
        return new CadVector2(px + joint.N2.X * c + joint.D2.X * t, py + joint.N2.Y * c + joint.D2.Y * t);
    }

    private static void CheckInsertPath(Work w)
    {
        var j = w.J;
        var plate = w.Parts.Where(p => p.Role == "plate").ToList();
        var bases = w.Parts.Where(p => p.Role == "base").ToList();
        // The pivot must be set before the probe copies it; the probe holds only the fields that
        // PosePoint and the sweep read.
        j.Pivot = w.Pw(-j.Tp, -w.Tl);
        var probe = new DeviceStandJoint
        {
            DAlpha = j.DAlpha, Dj = j.Dj, Lins = j.Lins, D2 = j.D2, N2 = j.N2, Pivot = j.Pivot,
        };
        // Base solids and their X spans are computed once for the whole sweep. Xp bases take their
        // span from W0/W1, and the rest from their world ring's X extent.
        var baseSolids = bases.Select(b => (Part: b, Solid: b.WorldSolid(), Span: b.Kind == DeviceStandSolidKind.Xp
            ? (W0: b.W0, W1: b.W1)
            : (W0: b.World.Min(q => q.X), W1: b.World.Max(q => q.X)))).ToList();
        // Round-trip, invariant-culture formatting keeps the fit values and their hash independent
        // of the machine's culture.
        static string I(double x) => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Descend is sampled from t = Lins + 6 down to 0 in 25 samples; with Lins 18 each step is
        // 1.
        double steps = j.Lins + 6;
        for (int i = 0; i <= 24; i++)
        {
            Check("descend", j.DAlpha, j.Dj / 2, steps * (1 - (double)i / 24));
        }

        // Seat and lean loops start at i = 1 because i = 0 would repeat the previous phase's final
        // pose.
        for (int i = 1; i <= 4; i++)
        {
            Check("seat", j.DAlpha, j.Dj / 2 * (1 - (double)i / 4), 0);
        }

        for (int i = 1; i <= 12; i++)
        {
            Check("lean", j.DAlpha * (1 - (double)i / 12), 0, 0);
        }

        var v = w.V;
        if (j.FirstHit is { } hit)
        {
            // Part 0 is the plate key and part 1 the base key, in the order Check joins them.
            var pair = hit.Pair.Split('|');
            // Seat hits report the slot offset c to 3 decimals, lean hits the tilt in degrees, and
            // descend hits the depth t.
            var key = hit.Phase switch { "seat" => "C-STAND-JOINT-PATH.2", "lean" => "C-STAND-JOINT-PATH.3", _ => "C-STAND-JOINT-PATH" };
            var o = hit.Phase switch { "seat" => R(hit.C, 3), "lean" => R(hit.ThetaDeg, 2), _ => R(hit.T, 2) };
            w.Issue("dj", "C-STAND-JOINT-PATH", Phrase(key, o, Fragments[pair[0]], Fragments[pair[1]], R(hit.Penetration, 3), F(0.01)), new DeviceStandIssueContext(null, hit.Penetration, 0.01, "jointPath"));
        }

        j.LeanBack = w.Com.Y > j.Pivot.X + Epsilon;
        // Example: G + Tlip + Tp of 10 at DAlpha 0.1 rad gives a front gap of about 0.998.
        j.FrontGap = (w.G + w.Tlip + j.Tp) * Math.Sin(j.DAlpha);
        double ang = N(v, "ang");
        // Dividing by Rad gives degrees, the same conversion Check uses for ThetaDeg.
        double asked = j.DAlpha / Rad;
        if (!j.LeanBack)
        {
            w.Note("ang", "N-STAND-JOINT-LEAN", Phrase("N-STAND-JOINT-LEAN", R(ang + asked, 2), F(ang)));
        }

        // Final-pose check on the unposed plates: unlike the sweep, every plate–base pair deeper
        // than 0.01 is collected, not just the first.
        foreach (var p in plate)
        {
            var ps = p.WorldSolid();
            foreach (var b in baseSolids)
            {
                double pen = DeviceStandConvex.Penetration(ps, b.Solid);
                if (pen > 0.01)
                {
                    j.Final.Add(Phrase("item.final", Fragments[p.Key], Fragments[b.Part.Key], R(pen, 2)));
                }
            }
        }

        if (j.Final.Count > 0)
        {
            // All final overlaps go into one issue, joined with a full-width semicolon.
            w.Issue("dj", "C-STAND-JOINT-FINAL", Phrase("C-STAND-JOINT-FINAL", string.Join("；", j.Final)), null);
        }

        // A requested tilt above 2 degrees adds a wobble note on Lins.
        if (asked > 2.0)
        {
            w.Note("Lins", "N-STAND-JOINT-WOBBLE", Phrase("N-STAND-JOINT-WOBBLE", R(asked, 2), F(2.0)));
        }

        // These keys must match the map built by the values overload of FitFingerprint: shoulder
        // comes from Tl there "tl", and ledgeDepth is G + Tlip there dT + gap + tlip, rounded to 6
        // places.
        j.FitValues["tp"] = I(j.Tp);
        j.FitValues["dj"] = I(j.Dj);
        j.FitValues["Lins"] = I(j.Lins);
        j.FitValues["eEnd"] = I(j.EEnd);
        j.FitValues["wt"] = I(j.Wt);
        j.FitValues["ct"] = I(j.Ct);
        j.FitValues["dx"] = I(j.Dx);
        j.FitValues["shoulder"] = I(w.Tl);
        j.FitValues["ledgeDepth"] = I(Math.Round(w.G + w.Tlip, 6));
        j.FitValues["geo"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture);
        j.FitFingerprint = FitFingerprint(j.FitValues);

        // Poses each plate ring, rebuilds a prism of the same kind and W0/W1, and measures
        // penetration against every base; 0.01 is the tolerance throughout.
        void Check(string phase, double theta, double c, double t)
        {
            foreach (var p in plate)
            {
                var ring = p.World.Select(q => PosePoint(probe, q, theta, c, t)).ToArray();
                var solid = p.Kind == DeviceStandSolidKind.Xp ? DeviceStandSolid.XPrism(ring, p.W0, p.W1) : DeviceStandSolid.ZPrism(ring, p.W0, p.W1);
                foreach (var b in baseSolids)
                {
                    double depth = DeviceStandConvex.Penetration(solid, b.Solid);
                    if (depth <= 0.01)
                    {
                        continue;
                    }

                    // Inside means the posed ring's X extent lies within the base span, widened by
                    // 0.01 on each side.
                    bool inside = depth > 0.01 && b.Span.W0 - 0.01 <= ring.Min(q => q.X) && ring.Max(q => q.X) <= b.Span.W1 + 0.01;
                    // Because of ??=, the first overlap in sweep order is kept whether or not it
                    // is inside; the inside test only decides whether to stop checking further
                    // bases for this plate.
                    if (inside || j.FirstHit == null)
                    {
                        j.FirstHit ??= new DeviceStandInsertStep(phase, t, c, theta / Rad, depth, p.Key + "|" + b.Part.Key);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The seat-fit fingerprint: lowercase SHA-256 hex of "F09-FIT|" followed by the fit values as
    /// key=value, joined by ';' in ordinal key order, encoded as UTF-8.
    /// </summary>
    public static string FitFingerprint(IReadOnlyDictionary<string, string> fit)
    {
        ArgumentNullException.ThrowIfNull(fit);
        // Ordinal order makes the string independent of dictionary order and puts uppercase first:
        // "Lins" sorts before "ct", "dj", "dx", "eEnd", "geo" and so on.
        string canon = string.Join(";", fit.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        // Gives 64 lowercase hex characters.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("F09-FIT|" + canon)));
    }

    /// <summary>The fit fingerprint of a parameter value map, null unless the structure is S03.</summary>
    public static string? FitFingerprint(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Only S03 has a seat fit, so other structures have no fingerprint.
        if (E(values, "struct") != "S03")
        {
            return null;
        }

        static string I(double x) => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Rebuilds the map CheckInsertPath stores from raw values, so the stored fingerprint and
        // this one agree when their inputs agree.
        return FitFingerprint(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tp"] = I(N(values, "tp")),
            ["dj"] = I(N(values, "dj")),
            ["Lins"] = I(N(values, "Lins")),
            ["eEnd"] = I(N(values, "eEnd")),
            ["wt"] = I(N(values, "wt")),
            ["ct"] = I(N(values, "ct")),
            ["dx"] = I(N(values, "dx")),
            ["shoulder"] = I(N(values, "tl")),
            ["ledgeDepth"] = I(Math.Round(N(values, "dT") + N(values, "gap") + N(values, "tlip"), 6)),
            ["geo"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
    }

    /// <summary>Enable pockets: one or two rows and columns of circles per base rectangle, placed on the base plates.</summary>
    private static void PlacePockets(Work w)
    {
        var v = w.V;
        double d = N(v, "pad.d");
        double r = d / 2;
        double s = N(v, "pad.s");
        double m = N(v, "pad.m");
        // Minimum clearance kept between a pocket and its plate edge and between neighbouring
        // pockets.
        const double wall = 1;
        // Only Zp plates tagged base can host a pocket.
        var plates = w.Parts.Where(p => p.Kind == DeviceStandSolidKind.Zp && p.Tag == "base").ToList();
        foreach (var (key, x0, x1, y0, y1) in w.BaseRects)
        {
            double width = x1 - x0;
            double depth = y1 - y0;
            // Two columns sit at x0 + m and x1 - m when their distance leaves d + wall. Example:
            // width 40, m 8, d 10 gives 24 ≥ 11, so two columns; width 20 gives 4, so one column
            // in the middle.
            var centers = width - 2 * m >= d + wall - Epsilon
                ? new[] { x0 + m, x1 - m }
                : new[] { (x0 + x1) / 2 };
            var rows = depth - 2 * m >= d + wall - Epsilon
                ? new[] { y0 + m, y1 - m }
                : new[] { (y0 + y1) / 2 };
            foreach (double cx in centers)
            {
                foreach (double cy in rows)
                {
                    // The host is the first base plate containing the centre; edge is the centre's
                    // distance to that plate's boundary, or -1 with no host.
                    var host = plates.FirstOrDefault(q => DeviceStandConvex.Contains(q.Poly, new CadVector2(cx, cy)));
                    double edge = host == null ? -1 : DeviceStandConvex.DistanceToBoundary(new CadVector2(cx, cy), host.Poly);
                    var pocket = new DeviceStandPocket(cx, cy, r, s, host?.Name, key, edge);
                    w.Pockets.Add(pocket);
                    // The pocket is listed on the Work and, if hosted, on its plate too.
                    host?.Pockets.Add(pocket);
                }
            }
        }

        // Clearance beyond the radius; unhosted pockets get -1e9 so they rank as worst.
        static double Margin(DeviceStandPocket k) => k.Host == null ? -1e9 : k.Edge - k.R;
        var outside = w.Pockets.Where(k => k.Host == null || k.Edge < k.R + wall - Epsilon).ToList();
        if (outside.Count > 0)
        {
            // Keeps the smallest margin; on ties the earlier pocket stays.
            var worst = outside.Aggregate((a, b) => Margin(b) < Margin(a) ? b : a);
            // The largest diameter keeping wall clearance for each hosted failing pocket, capped
            // at the current d and floored at 0. Example: edge 5.5, wall 1, d 10 gives 9.
            double fit = Math.Max(0, outside.Where(k => k.Host != null).Select(k => 2 * (k.Edge - wall)).Append(d).Min());
            // Under S02 the message variants also cite ws2.
            bool autoS03 = w.S == "S02";
            string host = worst.Host ?? worst.Rect;
            string message = worst.Host != null
                ? (autoS03 ? Phrase("C-STAND-PAD-OUT.2", F(d), host, R(worst.Edge - worst.R, 2), F(wall), F(N(v, "ws2"))) : Phrase("C-STAND-PAD-OUT", F(d), host, R(worst.Edge - worst.R, 2), F(wall)))
                : (autoS03 ? Phrase("C-STAND-PAD-OUT.4", F(d), host, F(N(v, "ws2"))) : Phrase("C-STAND-PAD-OUT.3", F(d), host));
            // An unhosted worst pocket reports a margin of negative infinity.
            w.Issue("pad.d", "C-STAND-PAD-OUT", message, new DeviceStandIssueContext(null, worst.Host == null ? double.NegativeInfinity : worst.Edge - worst.R, wall, "padOut")
            {
                FitDiameter = fit,
            });
        }

        // Only pockets on the same host are compared; the first pair closer than wall edge to edge
        // raises one issue and ends the method.
        for (int a = 0; a < w.Pockets.Count; a++)
        {
            for (int b = a + 1; b < w.Pockets.Count; b++)
            {
                var p = w.Pockets[a];
                var q = w.Pockets[b];
                double gap = Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
                if (p.Host != null && p.Host == q.Host && gap < 2 * r + wall - Epsilon)
                {
                    w.Issue("pad.m", "C-STAND-PAD-OVERLAP", Phrase("C-STAND-PAD-OVERLAP", R(gap - 2 * r, 2), F(wall)), new DeviceStandIssueContext(null, gap - 2 * r, wall, null));
                    return;
                }
            }
        }
    }

    /// <summary>The pocket grid layout, 1 or 2 rows/columns.</summary>
    public static (int Cols, int Rows) PocketLayout(double width, double depth, double diameter, double margin) =>
        (width - 2 * margin >= diameter + 1 - Epsilon ? 2 : 1,
         depth - 2 * margin >= diameter + 1 - Epsilon ? 2 : 1);

    /// <summary>The circle outline of a pocket.</summary>
    public static CadVector2[] PocketRing(DeviceStandPocket pocket)
    {
        ArgumentNullException.ThrowIfNull(pocket);
        // The ring starts at (X + R, Y), runs counter-clockwise and does not repeat the first
        // point.
        int n = DeviceStandTemplateDefinition.CircleSegments(pocket.R);
        var ring = new CadVector2[n];
        for (int i = 0; i < n; i++)
        {
            double a = 2 * Math.PI * i / n;
            ring[i] = new CadVector2(pocket.X + pocket.R * Math.Cos(a), pocket.Y + pocket.R * Math.Sin(a));
        }

        return ring;
    }

    /// <summary>
    /// Ordinal copy, so the switch methods edit a new map and leave the caller's map unchanged.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Copy(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    /// <summary>The structure switch command.</summary>
    public static DeviceStandSwitch SwitchStructure(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var final = Copy(values);
        string from = E(values, "struct");
        final["struct"] = new TemplateEnumValue(to);
        var wasParts = DeviceStandTemplateDefinition.Members(from);
        var becomes = DeviceStandTemplateDefinition.Members(to);
        var lines = new List<DeviceStandSwitchLine>();
        lines.Add(new DeviceStandSwitchLine("struct", from, to, string.Join("|", wasParts), string.Join("|", becomes)));
        // The member diff line, removed then added, appears only when member counts differ.
        if (wasParts.Count != becomes.Count)
        {
            lines.Add(new DeviceStandSwitchLine("struct-members", string.Join("|", wasParts.Where(m => !becomes.Contains(m))), string.Join("|", becomes.Where(m => !wasParts.Contains(m)))));
        }

        if (to == "S02")
        {
            lines.Add(new DeviceStandSwitchLine("struct-s02-on", F(N(values, "cc")), F(N(values, "ws2")), F(N(values, "Ws"))));
        }

        if (from == "S02")
        {
            lines.Add(new DeviceStandSwitchLine("struct-s02-off", F(N(values, "Ws"))));
        }

        if (to == "S03")
        {
            lines.Add(new DeviceStandSwitchLine("struct-s03-on", F(N(values, "tp")), F(N(values, "dj")), F(N(values, "Lins"))));
        }

        if (from == "S03")
        {
            lines.Add(new DeviceStandSwitchLine("struct-s03-off"));
        }

        // The back-exit line is added only when switching to S03 with the charger on and set to
        // exit at the back.
        if (B(values, "chg.on") && E(values, "chg.exit") == "back" && to == "S03")
        {
            lines.Add(new DeviceStandSwitchLine("struct-back"));
        }

        // A single confirm option carries the edited map.
        return new DeviceStandSwitch(lines, new[] { new DeviceStandSwitchOption("confirm", Array.Empty<string>(), final) }, null);
    }

    /// <summary>The orientation switch command.</summary>
    public static DeviceStandSwitch SwitchOrientation(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var final = Copy(values);
        final["orient"] = new TemplateEnumValue(to);
        // Device frames before and after, from the same size values.
        var was = DeviceStandFrames.Pose(N(values, "dW"), N(values, "dH"), N(values, "dT"), E(values, "orient"));
        var now = DeviceStandFrames.Pose(N(values, "dW"), N(values, "dH"), N(values, "dT"), to);
        var lines = new List<DeviceStandSwitchLine> { new DeviceStandSwitchLine("orient-size", F(was.W), F(was.H), F(was.T), F(was.X), F(was.S), F(now.X), F(now.S)) };
        if (to == "landscape")
        {
            lines.Add(new DeviceStandSwitchLine("orient-landscape"));
        }

        var options = new List<DeviceStandSwitchOption>();
        if (B(values, "chg.on"))
        {
            string edge = E(values, "chg.edge");
            double width = N(values, "chg.w");
            double pos = N(values, "chg.pos");
            // The charge port is placed in both frames to show which edge it lands on after the
            // switch.
            var f = DeviceStandFrames.Port(was, edge, pos, width);
            var t = DeviceStandFrames.Port(now, edge, pos, width);
            lines.Add(new DeviceStandSwitchLine(t.Current == "bottom" ? "orient-port" : "orient-port-side", edge, f.Current, t.Current));
            // With the charger on there is no plain confirm: port-follow keeps the edge, and
            // port-reassign is offered only when the edge differs from left (landscape) or bottom
            // (otherwise).
            options.Add(new DeviceStandSwitchOption("port-follow", new[] { edge }, final));
            string target = to == "landscape" ? "left" : "bottom";
            if (edge != target)
            {
                var re = Copy(final);
                re["chg.edge"] = new TemplateEnumValue(target);
                options.Add(new DeviceStandSwitchOption("port-reassign", new[] { target, to }, re));
            }
        }
        else
        {
            options.Add(new DeviceStandSwitchOption("confirm", Array.Empty<string>(), final));
        }

        if (B(values, "scr.on"))
        {
            lines.Add(new DeviceStandSwitchLine("orient-screen", to));
        }

        return new DeviceStandSwitch(lines, options, null);
    }

    /// <summary>The usage switch command; for a tablet it also offers the tablet preset.</summary>
    public static DeviceStandSwitch SwitchUsage(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var final = Copy(values);
        final["usage"] = new TemplateEnumValue(to);
        // Any target other than tablet gets the phone line and one confirm option.
        if (to != "tablet")
        {
            return new DeviceStandSwitch(new[] { new DeviceStandSwitchLine("usage-phone") }, new[] { new DeviceStandSwitchOption("confirm", Array.Empty<string>(), final) }, null);
        }

        var lines = new List<DeviceStandSwitchLine>();
        lines.Add(new DeviceStandSwitchLine("usage-tablet", F(N(values, "dW")), F(N(values, "dH")), F(N(values, "dT"))));
        var card = DeviceStandTemplateDefinition.CreatePreset("F09-CT");
        string from = E(values, "struct");
        string preset = E(card, "struct");
        // A structure line is added when the preset's structure differs from the current one.
        if (DeviceStandTemplateDefinition.Members(from).Count != DeviceStandTemplateDefinition.Members(preset).Count || from != preset)
        {
            lines.Add(new DeviceStandSwitchLine("usage-preset-struct", from, preset, string.Join("|", DeviceStandTemplateDefinition.Members(from)), string.Join("|", DeviceStandTemplateDefinition.Members(preset))));
        }

        // usage-preset hands back the whole preset map, replacing every value, not only usage.
        return new DeviceStandSwitch(lines, new[]
        {
            new DeviceStandSwitchOption("usage-only", Array.Empty<string>(), final),
            new DeviceStandSwitchOption("usage-preset", new[] { "F09-CT" }, card),
        }, null);
    }

    /// <summary>The sizing table switch: writes the table values and clears the manual flags; manually
    /// set fields whose value changes are reported back.</summary>
    public static DeviceStandSwitch SwitchSizing(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        var final = Copy(values);
        var table = DeviceStandTemplateDefinition.SizingValues(to);
        var lines = new List<DeviceStandSwitchLine>();
        var changed = new List<string>();
        foreach (string key in DeviceStandTemplateDefinition.SizingKeys)
        {
            double was = N(values, key);
            // A line is added only for values differing by more than Epsilon; only those that were
            // also set manually are reported back.
            if (Math.Abs(was - table[key]) > Epsilon)
            {
                lines.Add(new DeviceStandSwitchLine("sizing-field", key, F(was), F(table[key])));
                if (B(values, DeviceStandTemplateDefinition.ManualId(key)))
                {
                    changed.Add(key);
                }
            }

            // Every sizing key is overwritten and its manual flag cleared, even when the value is
            // unchanged.
            final[key] = new TemplateNumberValue(table[key]);
            final[DeviceStandTemplateDefinition.ManualId(key)] = new TemplateBooleanValue(false);
        }

        final["sizing"] = new TemplateEnumValue(to);
        // With no differing value, a single sizing-same line is shown.
        if (lines.Count == 0)
        {
            lines.Add(new DeviceStandSwitchLine("sizing-same"));
        }

        return new DeviceStandSwitch(lines, new[] { new DeviceStandSwitchOption("confirm", Array.Empty<string>(), final) }, changed);
    }
}
