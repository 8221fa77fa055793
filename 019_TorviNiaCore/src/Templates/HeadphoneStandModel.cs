/*
 * Holds the computed geometry and validation state of one headphone-stand style, with setters left
 * internal so another component fills it in. Its methods read that state: MemberSignature hashes
 * each member's parts in a member-local frame, InstallPose and PickPose turn a 0–100 progress
 * value into motion offsets, HeadphoneModel builds simple headphone solids from Inputs and Saddle,
 * and Collide tests those solids against AllObstacles. Inputs, Saddle, Clamp, Install and PickPath
 * must be set before these methods return anything but empty, zero or null results. HeadphoneModel
 * also sets HeadphoneNonFinite as a side effect.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed class HeadphoneStandModel
{
    public required string Style { get; init; } = null!;
    /// <summary>
    /// Member roles come from the template definition for the current Style.
    /// </summary>
    public IReadOnlyList<string> Members => HeadphoneStandTemplateDefinition.Members(Style);
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Geometry counts as present only when a saddle profile exists and at least one part has been
    /// added.
    /// </summary>
    public bool HasGeometry => Saddle is not null && Parts.Count > 0;
    public HeadphoneStandSaddleProfile? Saddle { get; internal set; }
    public double Ys0 { get; internal set; }
    public double Zs { get; internal set; }
    public double Zr { get; internal set; }
    public double SupportTop { get; internal set; }
    public double SupportHalf { get; internal set; }
    public double YA { get; internal set; }
    public double YB { get; internal set; }
    public double LipTop { get; internal set; }
    public double EffectiveLip { get; internal set; }
    public double Z0 { get; internal set; }
    public double H { get; internal set; }
    public double Hp { get; internal set; }
    public CadVector2[]? BaseOutline { get; internal set; }
    public List<CadVector2>? Feet { get; internal set; }
    public List<CadVector2>? Foot { get; internal set; }
    public string? FootBasis { get; internal set; }
    public HeadphoneStandLowClearance? LowClearance { get; internal set; }
    public HeadphoneStandStability? Stability { get; internal set; }
    public HeadphoneStandClamp? Clamp { get; internal set; }
    public HeadphoneStandInstall? Install { get; internal set; }
    public HeadphoneStandWall? Wall { get; internal set; }
    public bool BandKnown { get; internal set; }
    public double? BandClearance { get; internal set; }
    public HeadphoneStandBandRest? Rest { get; internal set; }
    public bool BandArchBad { get; internal set; }
    public bool HeadphoneConflict { get; internal set; }
    public bool HeadphoneNonFinite { get; internal set; }
    public double ShiftMax { get; internal set; }
    public (double Cz, double L, double Rb, double d)? Cups { get; internal set; }
    public HeadphoneStandPickPath? PickPath { get; internal set; }
    public double? BandLow { get; internal set; }
    public HeadphoneStandPathHit? PathHit { get; internal set; }
    public HeadphoneStandSolid? HandBox { get; internal set; }
    public HeadphoneStandEnvelope? Envelope { get; internal set; }
    public HeadphoneStandEnvelope? InstalledEnvelope { get; internal set; }
    public HeadphoneStandEnvelope? HeadphoneEnvelope { get; internal set; }
    public List<TemplateValidationIssue> Issues { get; } = [];
    public List<HeadphoneStandIssueContext> Contexts { get; } = [];
    public List<HeadphoneStandNote> Notes { get; } = [];
    public bool Default90 { get; internal set; }
    public List<TemplateValidationIssue> Dormant { get; } = [];
    public List<HeadphoneStandPart> Parts { get; } = [];
    public List<HeadphoneStandReference> References { get; } = [];
    public List<HeadphoneStandReference> Obstacles { get; } = [];
    public List<HeadphoneStandReference> AllObstacles { get; } = [];
    internal HeadphoneStandModelInputs? Inputs { get; set; }
    public HeadphoneStandStatus Status { get; internal set; } = null!;
    public string HeadphoneState { get; internal set; } = "none";
    /// <summary>
    /// Starts as NaN, so any arithmetic on it stays NaN until it is assigned.
    /// </summary>
    public double L { get; internal set; } = double.NaN;
    /// <summary>
    /// Centres the envelope in X and Y and puts its bottom at Z=0: with X0=-10, X1=30 and Z0=5 the
    /// shift is (-10, …, -5). If any of the five bounds is NaN or infinite, the sum is not finite
    /// and no shift is applied.
    /// </summary>
    public CadVector3 PlacementShift => Envelope is { } e && double.IsFinite(e.X0 + e.X1 + e.Y0 + e.Y1 + e.Z0)
        ? new(-(e.X0 + e.X1) / 2, -(e.Y0 + e.Y1) / 2, -e.Z0)
        : CadVector3.Zero;

    public List<HeadphoneStandHit> RestHits { get; } = [];
    public List<HeadphoneStandClearance> Clearances { get; } = [];
    public List<string> HandHits { get; } = [];
    public Dictionary<string, HeadphoneStandEnvelope> MemberEnvelopes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Role match is an exact, case-sensitive string comparison.
    /// </summary>
    public IEnumerable<HeadphoneStandPart> MemberParts(string role) => Parts.Where(p => p.Role == role);

    /// <summary>
    /// S01 drops parts by Z0. S02 with a clamp moves the body by YS1 and ZUi and every other role
    /// by Ys and PadTop. Any other style, or S02 without a clamp, gets no shift.
    /// </summary>
    public CadVector3 LocalShift(string role) => Style switch
    {
        "S01" => new(0, 0, -Z0),
        "S02" when Clamp is { } c => role == "body" ? new(0, -c.YS1, -c.ZUi) : new(0, -c.Ys, -c.PadTop),
        _ => CadVector3.Zero
    };
    /// <summary>
    /// Gives a 16-hex-character (64-bit) digest of a member's shifted geometry. Sorting the keys
    /// makes the result independent of part order, so equal shapes at different placements give
    /// equal signatures.
    /// </summary>
    public string MemberSignature(string role)
    {
        var shift = LocalShift(role);
        // Each key holds tag, axis, the extrusion range, and the outline. Hole outlines are
        // appended only when holes exist, and recess data only when a recess exists. The recess
        // moves by the X and Y shift whatever the axis, while its radius and depth stay unshifted.
        var keys = MemberParts(role).Select(p => p.Tag + ":" + p.Axis + ":" + Q(Move(p.Axis, p.A0)) + "," + Q(Move(p.Axis, p.A1)) + ":" + Poly(p.Axis, p.Outer) + (p.Holes.Count == 0 ? "" : "|孔:" + string.Join("/", p.Holes.Select(h => Poly(p.Axis, h)))) + (p.Recess is null ? "" : "|凹座:" + Q(p.Recess.X + shift.X) + "," + Q(p.Recess.Y + shift.Y) + "," + Q(p.Recess.R) + "," + Q(p.Recess.Depth))).ToList();
        keys.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|", keys)))).Substring(0, 16).ToLowerInvariant();
        // Maps profile coordinates to world axes before shifting. For axis x, profile X is world Y
        // and profile Y is world Z. For axis y they are world X and Z. Any other axis uses world X
        // and Y.
        string Poly(char axis, CadVector2[] p) => string.Join(";", p.Select(q => Q(axis switch { 'x' => q.X + shift.Y, 'y' => q.X + shift.X, _ => q.X + shift.X }) + "," + Q(axis switch { 'x' => q.Y + shift.Z, 'y' => q.Y + shift.Z, _ => q.Y + shift.Y })));
        // The extrusion range moves by the shift component on its axis. Any axis other than x or y
        // takes the Z component.
        double Move(char axis, double a) => a + (axis == 'y' ? shift.Y : axis == 'x' ? shift.X : shift.Z);
        // Quantises to thousandths, with midpoints rounded away from zero, so small float noise
        // does not change the hash: 12.3456 becomes 12346.
        static long Q(double v) => (long)Math.Round(v * 1000, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Below 50, moves along segment 1 with t = progress/50. From 50 on, moves along segment 0 with
    /// t = (progress-50)/50, so 75 gives the midpoint of segment 0. Progress is not clamped, and at
    /// least two segments are needed.
    /// </summary>
    public (double, double) PickPose(double progress)
    {
        if (PickPath is not { } path) return (0, 0);
        var s = path.Segments;
        return progress >= 50 ? (s[0].From.X + (s[0].To.X - s[0].From.X) * ((progress - 50) / 50), s[0].From.Y + (s[0].To.Y - s[0].From.Y) * ((progress - 50) / 50)) : (s[1].From.X + (s[1].To.X - s[1].From.X) * (progress / 50), s[1].From.Y + (s[1].To.Y - s[1].From.Y) * (progress / 50));
    }
    /// <summary>
    /// The first half of the pick is called "drop" for S01 and "in" otherwise, and the second half
    /// "down".
    /// </summary>
    public string PickPhase(double progress)
    {
        return progress < 50 ? (Style == "S01" ? "drop" : "in") : "down";
    }
    public HeadphoneStandInstallPose? InstallPose(double progress)
    {
        // Linear 0–1 ramp between progress a and j, clamped: U(20,40) at 30 is 0.5.
        double U(double a, double j) => Math.Max(0, Math.Min(1, (progress - a) / (j - a)));
        if (Style == "S02" && Clamp is { } c)
        {
            // Phase index advances every 20 progress points, from 0 to 4.
            int ph = progress < 20 ? 0 : progress < 40 ? 1 : progress < 60 ? 2 : progress < 80 ? 3 : 4;
            // Side offset starts at W/2+14 on the clamp's side and reaches zero at progress 20.
            double dx = c.Side * (c.W / 2 + 14) * (1 - U(0, 20));
            double ztl = c.ZLi - 0.5;
            // The tip stays 30 below ztl until 20, rises to ztl by 40, holds until 80, then moves
            // to TipFinal by 100.
            double ztip = progress < 20 ? ztl - 30 : progress < 40 ? ztl - 30 + 30 * U(20, 40) : progress < 80 ? ztl : ztl + (c.TipFinal - ztl) * U(80, 100);
            // Held at -(Dt+14) until 40, then eased to zero by 60.
            double dy = progress < 40 ? -(c.Dt + 14) : progress < 60 ? -(c.Dt + 14) * (1 - U(40, 60)) : 0;
            var pad = Install?.PadVector ?? new(0, c.YTip - c.Ys + c.PadRadius + 14, 0);
            // Pad offset stays full until 60, shrinks to nothing by 80, and stays zero after.
            double padK = progress < 60 ? 1 : progress < 80 ? 1 - U(60, 80) : 0;
            double padBottom = progress < 80 ? c.ZLi + 0.05 : Math.Max(c.ZLi + 0.05, ztip - c.Hr);
            // Z values are relative to their final positions, so at progress 100 the tip offset is
            // zero.
            return new(ph, dx, ztip - c.TipFinal, dy, pad.X * padK, pad.Y * padK, padBottom - c.PadBottom, 0, null, null);
        }
        if (Style == "S03")
        {
            // Slides in from Y=-40 over the first 60 points.
            double dyA = progress < 60 ? -40 * (1 - U(0, 60)) : 0;
            if (progress < 60) return new(0, 0, 0, 0, 0, 0, 0, dyA, null, null);
            // Progress 60–100 is rescaled to the 0–100 pick range, so 80 becomes 50, the start of
            // segment 0.
            var pose = PickPose((progress - 60) / 40 * 100);
            return new(1, 0, 0, 0, 0, 0, 0, dyA, pose.Item1, pose.Item2);
        }
        // Other styles, and S02 without a clamp, have no install motion.
        return null;
    }
    /// <summary>
    /// Moves the first piece of the first pressurePad part by the pad offsets. Returns null without
    /// a pose or a pressurePad part.
    /// </summary>
    public HeadphoneStandSolid? PadSolidAt(double progress)
    {
        if (InstallPose(progress) is not { } pose) return null;
        var p = MemberParts("pressurePad").FirstOrDefault()?.Pieces[0];
        return p?.Move(pose.PadDx, pose.PadDy, pose.PadDz);
    }
    public HeadphoneStandHeadphoneModel HeadphoneModel(double dy, double dz, double shift)
    {
        // Missing inputs or saddle give an empty model with zero position and size.
        if (Inputs is not { } inputs || Saddle is not { } s) return new([], null, 0, 0, 0);
        var parts = new List<HeadphoneStandHeadphonePart>();
        // All solids share Y position ys, and zCenter is the band's top height.
        double ys = Ys0 + shift + dy, zCenter = Zr + dz;
        List<CadVector2>? archPolyline = null;
        if (inputs.BK && inputs.TK && !BandArchBad)
        {
            var pts = new List<CadVector2>();
            if (inputs.CupsK && !HeadphoneConflict)
            {
                // xs is the X of each cup centre, and top is the height of the cups' upper faces.
                double xs = inputs.Sx / 2 - inputs.Cx / 2, top = zCenter - inputs.L + inputs.Cz;
                if (inputs.RbK)
                {
                    double zc = zCenter - inputs.Rb;
                    // Samples 45 points on a circle of radius Rb whose top touches zCenter. If xs
                    // exceeds Rb, the square root gives NaN, which the finite check at the end
                    // catches.
                    for (int i = -22; i <= 22; i++) { double x = xs * i / 22; pts.Add(new CadVector2(x, zc + Math.Sqrt(inputs.Rb * inputs.Rb - x * x))); }
                    // Adds end points at cup-top height so the arch reaches down to the cups.
                    pts.Insert(0, new(-xs, top)); pts.Add(new(xs, top));
                }
                else
                {
                    double rr = zCenter - top;
                    // Half-ellipse with horizontal semi-axis xs and vertical semi-axis rr: angle 0
                    // gives (0, zCenter), and ±90° gives (±xs, top).
                    for (int i = -22; i <= 22; i++) { double ang = i / 22.0 * Math.PI / 2; pts.Add(new CadVector2(xs * Math.Sin(ang), top + rr * Math.Cos(ang))); }
                }
            }
            else
            {
                // Without cups the band spans a fixed half-width: with Rb=100 and Xmax=60 that is
                // min(98.48, 66) = 66.
                double xr = inputs.RbK ? Math.Min(inputs.Rb * Math.Sin(80.0 * Math.PI / 180), s.Xmax + 6) : s.Xmax + 6;
                if (inputs.RbK)
                {
                    // 过渡圆弧，圆心低于顶端 Rb
                    double zc = zCenter - inputs.Rb;
                    for (int i = -8; i <= 8; i++) { double x = xr * i / 8; pts.Add(new CadVector2(x, zc + Math.Sqrt(inputs.Rb * inputs.Rb - x * x))); }
                }
                else { pts.Add(new(-xr, zCenter)); pts.Add(new(xr, zCenter)); }
            }
            archPolyline = pts;
            // Each polyline segment becomes a box of chord length, width B and thickness Tb.
            // Segments shorter than 1e-6 are skipped.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                double dx = b.X - a.X, dh = b.Y - a.Y, len = double.Hypot(dx, dh);
                if (len < 1e-6) continue;
                var tangent = new CadVector3(dx / len, 0, dh / len);
                // The tangent rotated 90° in the XZ plane: a segment running along +X gives +Z, so
                // the box sits on that side of the polyline.
                var inward = new CadVector3(-tangent.Z, 0, tangent.X);
                var segmentCenter = new CadVector3((a.X + b.X) / 2, ys, (a.Y + b.Y) / 2);
                var boxCenter = new CadVector3(segmentCenter.X + inward.X * inputs.Tb / 2, segmentCenter.Y, segmentCenter.Z + inward.Z * inputs.Tb / 2);
                // The last flag is true when the segment's centre lies within Xmax+2 of the centre
                // line.
                parts.Add(new("头梁", "band", HeadphoneStandSolid.OrientedBox(boxCenter, new(len / 2, inputs.B / 2, inputs.Tb / 2), tangent, new(0, 1, 0), inward), 0, Math.Abs(segmentCenter.X) <= s.Xmax + 2));
            }
        }
        if (inputs.CupsK && !HeadphoneConflict && !BandArchBad)
        {
            // cz is the cups' bottom height. The cups are mirrored about X=0 and tagged -1 for
            // left and 1 for right.
            double cz = zCenter - inputs.L;
            parts.Add(new("左耳罩", "cup", HeadphoneStandSolid.AxisBox(-inputs.Sx / 2, -inputs.Sx / 2 + inputs.Cx, ys - inputs.Cy / 2, ys + inputs.Cy / 2, cz, cz + inputs.Cz), -1, false));
            parts.Add(new("右耳罩", "cup", HeadphoneStandSolid.AxisBox(inputs.Sx / 2 - inputs.Cx, inputs.Sx / 2, ys - inputs.Cy / 2, ys + inputs.Cy / 2, cz, cz + inputs.Cz), 1, false));
            if (inputs.AccOn)
            {
                // The accessory is centred on the right cup when AccSide is "R", and on the left
                // cup otherwise.
                double cux = (inputs.AccSide == "R" ? 1 : -1) * (inputs.Sx / 2 - inputs.Cx / 2);
                double len = inputs.AccL, dia = inputs.AccD;
                // "down" extends below the cup bottom and "front" toward -Y. Any other value
                // extends toward +Y. Each overlaps the cup by 0.5, and the side-mounted forms sit
                // at 30% of cup height.
                var acc = inputs.AccDir switch
                {
                    "down" => HeadphoneStandSolid.AxisBox(cux - dia / 2, cux + dia / 2, ys - dia / 2, ys + dia / 2, cz - len, cz + 0.5),
                    "front" => HeadphoneStandSolid.AxisBox(cux - dia / 2, cux + dia / 2, ys - inputs.Cy / 2 - len, ys - inputs.Cy / 2 + 0.5, cz + inputs.Cz * 0.3 - dia / 2, cz + inputs.Cz * 0.3 + dia / 2),
                    _ => HeadphoneStandSolid.AxisBox(cux - dia / 2, cux + dia / 2, ys + inputs.Cy / 2 - 0.5, ys + inputs.Cy / 2 + len, cz + inputs.Cz * 0.3 - dia / 2, cz + inputs.Cz * 0.3 + dia / 2)
                };
                parts.Add(new("硬附件", "acc", acc, 0, false));
            }
        }
        // Solids with non-finite coordinates are dropped and flagged instead of being returned.
        var finite = parts.Where(h => h.Solid.IsFinite).ToList();
        if (finite.Count != parts.Count) HeadphoneNonFinite = true;
        // A single non-finite point discards the whole arch polyline.
        if (archPolyline is not null && !archPolyline.All(q => double.IsFinite(q.X) && double.IsFinite(q.Y))) { HeadphoneNonFinite = true; archPolyline = null; }
        return new(finite, archPolyline, ys, inputs.B, inputs.Tb);
    }

    /// <summary>
    /// Tests every headphone part against every obstacle. The band skips saddle obstacles always
    /// and lip obstacles in the "rest" phase. Only Hit values above 0.01 are recorded, and a null
    /// model throws.
    /// </summary>
    public List<HeadphoneStandHit> Collide(HeadphoneStandHeadphoneModel headphone, string phase)
    {
        ArgumentNullException.ThrowIfNull(headphone);
        var hits = new List<HeadphoneStandHit>();
        foreach (var h in headphone.Parts)
        {
            foreach (var o in AllObstacles)
            {
                if (h.Kind == "band" && (o.Kind == "saddle" || (o.Kind == "lip" && phase == "rest"))) continue;
                double v = HeadphoneStandSolid.Hit(h.Solid, o.Solid);
                if (v > 0.01) hits.Add(new(h.Who, o.Who, o.Kind, v, 0));
            }
        }
        return hits;
    }
}
