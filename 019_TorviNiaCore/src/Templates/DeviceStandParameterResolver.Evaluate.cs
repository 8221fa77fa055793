/*
 * Turns the front end's control values into a complete device-stand model, or into issues and
 * notes when the values cannot produce one. Evaluate validates every control first and sorts each
 * failure into a blocking field issue or a dormant-field note. It also cross-checks the screen
 * pair and returns early while any issue exists. Otherwise it runs a fixed sequence of stages on
 * one shared Work object, and each stage reads fields that earlier stages wrote: for example,
 * ComputeHeights sets ZB, which BuildStructure uses to clip the strut. Envelopes runs last so it
 * measures the final, shifted parts. The small readers and formatters (E, N, B, F, R) are shared
 * by every stage.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Resolver of the device-stand assistant. <see cref="Evaluate"/> takes the validated parameter values
/// and returns the <i>complete</i> geometry: ordered solid programs, cut evidence, stability, outer
/// envelope and localized notes. Ordinary bad data is reported as issues.
/// </summary>
/// <remarks>
/// Every wording string is a resource key.
/// </remarks>
public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// Runs after Shift and all checks, so every box it records reflects final part coordinates,
    /// and the charging state sees every issue raised so far.
    /// </summary>
    private static void Envelopes(Work w)
    {
        var values = w.V;

        // Xp parts are extruded along X from W0 to W1, with polygon points giving Y and Z. Every
        // other part is extruded along Z from W0 to W1, with polygon points giving X and Y. An
        // empty part set leaves the ±1e9 seeds, giving an inverted box with min 1e9 and max −1e9.
        DeviceStandEnvelope Box(IEnumerable<PartWork> parts)
        {
            var minX = 1e9; var maxX = -1e9; var minY = 1e9; var maxY = -1e9; var minZ = 1e9; var maxZ = -1e9;
            foreach (var p in parts)
            {
                if (p.Kind == DeviceStandSolidKind.Xp)
                {
                    minX = Math.Min(minX, p.W0); maxX = Math.Max(maxX, p.W1);
                    foreach (var q in p.World) { minY = Math.Min(minY, q.X); maxY = Math.Max(maxY, q.X); minZ = Math.Min(minZ, q.Y); maxZ = Math.Max(maxZ, q.Y); }
                }
                else
                {
                    minZ = Math.Min(minZ, p.W0); maxZ = Math.Max(maxZ, p.W1);
                    foreach (var q in p.World) { minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y); }
                }
            }

            return new DeviceStandEnvelope(minX, maxX, minY, maxY, minZ, maxZ);
        }

        // The overall envelope reaches down to the desk when pads protrude below the base.
        var body = Box(w.Parts);
        // For example, a body box starting at Z0 = 3 with pads exposed 2 mm is reported from Z0 =
        // 0, because the pads rest on the desk.
        w.Envelope = body with { Z0 = w.PadUse && w.PadExp > 0 ? 0 : body.Z0 };

        // Per standing member: plate → its nominal dimensions; others → their own outer box.
        foreach (var role in DeviceStandTemplateDefinition.Members(w.S))
        {
            // A role listed by the structure's member list but owning no parts gets the inverted
            // empty box described on Box.
            var box = Box(w.Parts.Where(p => p.Role == role));
            w.MemberEnvelopes[role] = box;
            // The plate uses its nominal sizes instead of the measured box. This reads J with the
            // null-forgiving operator, so any structure whose member list includes "plate" needs
            // the joint to be set up.
            var dims = role == "plate"
                ? new[] { N(values, "Ws"), w.Ls + w.Tl + w.J!.Lins, w.G + w.Tlip + w.J.Tp }
                : box.Size;
            // Sorting descending makes the 90 mm comparison independent of orientation, and
            // consumers can read dims[0] as the longest side.
            w.MemberDims[role] = dims.OrderByDescending(x => x).ToArray();
        }

        // Device rectangular hull: W×(S·cosψ+T·sinψ)×(S·sinψ+T·cosψ).
        w.DeviceEnvelope = new[] { w.Dp.X, w.Dp.S * w.Ca + w.T * w.Sa, w.Dp.S * w.Sa + w.T * w.Ca };

        // The 1e-9 slack lets a computed 90.0000000005 pass. Both the whole envelope and every
        // member's sorted dimensions must fit within 90 mm.
        w.WithinDefault = w.Envelope!.Value.Size.All(x => x <= 90.0 + 1e-9)
            && w.MemberDims.Values.All(d => d.All(x => x <= 90.0 + 1e-9));
        if (!w.WithinDefault)
        {
            // The note is attached to the width control that ActiveKeys makes active for the
            // structure: "cc" for S02 and "Ws" for every other structure.
            w.Note(w.S == "S02" ? "cc" : "Ws", "N-STAND-DEF90",
                Phrase("N-STAND-DEF90", string.Join("×", w.Envelope!.Value.Size.Select(x => R(x, 1))), F(90)));
        }

        // Tablet footprint comparison.
        if (w.Usage == "tablet")
        {
            // A tablet counts as within the footprint only if all three limits hold; for example,
            // W 160 fails even with H 200 and T 10.
            var within = w.Dp.W <= 150 && w.Dp.H <= 215 && w.T <= 12;
            w.TabletWithin = within;
            var scope = Fragments[within ? "scope.within" : "scope.beyond"];
            var thick = N(values, "dM");
            // A positive dM selects the ".2" phrase that also quotes the thickness. Zero or a
            // negative value uses the plain phrase.
            w.Note("dW", "N-STAND-TABLET-UNVERIFIED", thick > 0
                ? Phrase("N-STAND-TABLET-UNVERIFIED.2", scope, F(thick))
                : Phrase("N-STAND-TABLET-UNVERIFIED", scope));
        }

        // A null Screen or Cam produces an "unchecked" note instead of an issue.
        if (w.Screen is null)
        {
            w.Note("scr.b", "N-STAND-SCREEN-UNCHECKED", Phrase("N-STAND-SCREEN-UNCHECKED"));
        }

        if (w.Cam is null)
        {
            w.Note("cam.x", "N-STAND-CAM-UNCHECKED", Phrase("N-STAND-CAM-UNCHECKED"));
        }

        // The flex note is always added when charging geometry exists. The bend note is added only
        // when the bend was not checked, attached to "chg.pos" with a boot or to "chg.bL" without
        // one.
        if (w.C is { } c)
        {
            w.Note("chg.s", "N-STAND-FLEX-UNVERIFIED",
                Phrase(c.BootOn ? "N-STAND-FLEX-UNVERIFIED.2" : "N-STAND-FLEX-UNVERIFIED", F(c.Travel)));
            if (!c.BendChecked)
            {
                w.Note(c.BootOn ? "chg.pos" : "chg.bL", "N-STAND-BEND-UNCHECKED",
                    c.BootOn
                        ? Phrase("N-STAND-BEND-UNCHECKED.2", Fragments["cur." + c.Port.Current])
                        : Phrase("N-STAND-BEND-UNCHECKED"));
            }

            // "conflict" wins over the other states: any issue whose code starts with
            // C-STAND-CHARGE (such as C-STAND-CHARGE-DESK from ComputeHeights) or equals
            // C-STAND-PORT-OFF or C-STAND-CONNECT sets it. Otherwise the state is "checked" or
            // "partial" depending on BendChecked.
            w.ChargingState = w.Issues.Any(i => i.Code.StartsWith("C-STAND-CHARGE", StringComparison.Ordinal)
                    || i.Code is "C-STAND-PORT-OFF" or "C-STAND-CONNECT")
                ? "conflict"
                : c.BendChecked ? "checked" : "partial";
        }
    }

    // Value readers. Numbers are accepted either as integer ladder steps or as millimeter values.
    /// <summary>Value of an enum/segmented control read as its stored id.</summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateEnumValue)values[id]).Value;

    /// <summary>Numeric control value; int ladder steps and mm numbers both read as double.</summary>
    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch
    {
        TemplateNumberValue n => n.Value,
        TemplateIntegerValue i => i.Value,
        _ => throw new InvalidCastException(id),
    };

    /// <summary>Strict Boolean controls (boot present, camera hole, insert, pads, charging, screen).</summary>
    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id)
        => ((TemplateBooleanValue)values[id]).Value;

    /// <summary>Wire/report number: invariant, up to 2 places unless more are needed.</summary>
    public static string F(double value)
    {
        // If the value differs from its two-place rounding by more than Epsilon, it is printed
        // with up to six places. Otherwise the two-place form is printed with trailing zeros
        // dropped, so 12.50 gives "12.5" and 7 gives "7".
        var r2 = Math.Round(value, 2);
        var s = Math.Abs(value - r2) > Epsilon ? value.ToString("0.######", CultureInfo.InvariantCulture) : r2.ToString("0.##", CultureInfo.InvariantCulture);
        // Maps a negative value that formats to "-0" onto "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>Rounded display number with at most <paramref name="digits"/> places; never "-0".</summary>
    public static string R(double value, int digits = 2)
    {
        // Math.Max(1, digits) keeps the format string valid when digits is 0; that case is then
        // replaced by the integer format on the next line. Example: R(12.25, 1) rounds away from
        // zero to 12.3.
        var s = Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', Math.Max(1, digits)), CultureInfo.InvariantCulture);
        if (digits == 0) { s = Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture); }
        // For example, R(-0.04, 1) rounds to negative zero and would print "-0"; this returns "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>Invariant full-precision id number (drawing ids).</summary>
    public static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Localization key of a control (notes interpolate it).</summary>
    public static string Label(string id)
        => DeviceStandTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>Parameters that affect this evaluation; all other fields are dormant.</summary>
    public static IReadOnlySet<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // These controls are active for every structure and toggle combination.
        var active = new HashSet<string>(StringComparer.Ordinal)
        {
            "dW", "dH", "dT", "ang", "dR", "dM", "gap", "tb", "Ls", "tl", "hl", "tlip", "mr", "mf", "rb",
        };

        var standing = E(values, "struct");
        if (B(values, "scr.on")) { active.UnionWith(["scr.b", "scr.t", "scr.s"]); }
        if (B(values, "cam.on")) { active.UnionWith(["cam.x", "cam.y", "cam.w", "cam.h", "cam.p"]); }
        // S02 activates the cross-beam and strut fields instead of "Ws". Every other structure
        // activates "Ws".
        if (standing == "S02") { active.UnionWith(["cc", "ws2", "ts", "tr", "ra", "tx"]); } else { active.Add("Ws"); }
        // S01 shares the strut fields (ts, tr, ra) with S02. S03 instead activates the joint,
        // insert and block fields.
        if (standing == "S01") { active.UnionWith(["ts", "tr", "ra"]); }
        if (standing == "S03")
        {
            active.UnionWith(["tp", "dj", "Lins", "eEnd", "wt", "ct", "dx", "wb", "bh"]);
        }

        // Db and lift matter only when their mode selector is "manual"; in automatic mode the
        // computed values are used.
        if (E(values, "DbMode") == "manual") { active.Add("Db"); }
        if (E(values, "liftMode") == "manual") { active.Add("lift"); }
        if (B(values, "pad.on")) { active.UnionWith(["pad.d", "pad.s", "pad.t", "pad.m"]); }
        if (B(values, "chg.on"))
        {
            active.UnionWith(["chg.pos", "chg.w", "chg.t", "chg.L", "chg.s", "chg.d", "chg.chc", "chg.desk"]);
            // Boot fields become active only inside the charging branch, so a set boot flag has no
            // effect while charging is off.
            if (B(values, "chg.bootOn"))
            {
                active.UnionWith(["chg.bL", "chg.bD", "chg.bR"]);
            }
        }

        return active;
    }

    /// <summary>Ordered active structural members of the selected structure.</summary>
    public static IReadOnlyList<string> Members(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => DeviceStandTemplateDefinition.Members(E(values, "struct"));

    /// <summary>
    /// Evaluate the whole model. <paramref name="values"/> maps control id → the same
    /// <see cref="TemplateParameterValue"/> the front end collects.
    /// </summary>
    public static DeviceStandModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null map throws at once. Missing individual keys are detected through validation
        // issues instead.
        ArgumentNullException.ThrowIfNull(values);
        var w = new Work(values);

        // 1. Control-by-control validation (same ladder/mm/Boolean rules as the generic tool). A failing
        //   control contributes no structural notes; a dormant millimeter control becomes a note.
        var active = ActiveKeys(values);
        // Collects controls that failed as real errors, so the cross-checks below skip checking
        // pairs built on bad inputs.
        var invalid = new HashSet<string>(StringComparer.Ordinal);
        foreach (var issue in TemplateParameterValidator.Validate(DeviceStandTemplateDefinition.Definition, values).Issues)
        {
            var d = DeviceStandTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == issue.ParameterId);
            // A range failure on a millimeter number within 0.0005 mm of its bound is dropped. For
            // example, 90.0004 against a maximum of 90 is accepted.
            if (issue.Code == "range" && d is not null && d.Unit == "mm"
                && values.GetValueOrDefault(issue.ParameterId) is TemplateNumberValue n
                && n.Value >= (d.Minimum ?? double.MinValue) - 0.0005
                && n.Value <= (d.Maximum ?? double.MaxValue) + 0.0005)
            {
                continue;
            }

            // Structural failure codes, failures on active controls, and failures on anything that
            // is not a millimeter number become blocking C-FIELD issues. Only an inactive
            // millimeter number is downgraded to a dormant-field note.
            if (issue.Code is "type" or "unknown" or "allowlist" or "required" || active.Contains(issue.ParameterId) || !(d?.Kind == TemplateParameterKind.Number && d.Unit == "mm"))
            {
                invalid.Add(issue.ParameterId);
                w.Issue(issue.ParameterId, "C-FIELD", "「" + Label(issue.ParameterId) + "」" + issue.Message);
            }
            else
            {
                w.Note(issue.ParameterId, "N-STAND-DORMANT-FIELD", Phrase("N-STAND-DORMANT-FIELD", Label(issue.ParameterId), issue.Message));
            }
        }

        // Stops before any further reading when a mode or structure selector failed, or when an
        // issue names an id absent from the map. Every later stage reads these through E, N and B,
        // which index the map directly.
        if (w.Issues.Count > 0 && w.Issues.Any(i => i.ParameterId is "usage" or "orient" or "struct" or "sizing" or "DbMode" or "angMode" or "liftMode" or "chg.edge" or "chg.exit" || !values.ContainsKey(i.ParameterId)))
        {
            return w.Result();
        }

        // Screen pair cross-checks: both screen dimensions must be positive.
        bool scrOn = B(values, "scr.on");
        // The derived screen width and height are computed even when the screen toggle is off,
        // because the dormant branch below still reports a non-positive result.
        var scrCombo = DeviceStandFrames.ScreenCombo(N(values, "dW"), N(values, "dH"), N(values, "scr.b"), N(values, "scr.t"), N(values, "scr.s"));
        var scrW = scrCombo.W;
        var scrH = scrCombo.H;
        // The error check runs only when the screen is on and none of its fields already failed
        // validation. Otherwise the same bad input would be reported twice.
        if (scrOn && !ScreenFields.Any(invalid.Contains))
        {
            // A derived size of 0.0005 mm or less counts as non-positive.
            if (scrW <= 0.0005)
            {
                w.Issue("scr.s", "C-STAND-SCREEN-WIDTH",
                    Phrase("C-STAND-SCREEN-WIDTH", F(N(values, "dW")), F(N(values, "scr.s")), R(scrW, 3)),
                    new DeviceStandIssueContext(new[] { "dW" }, scrW, 0, null));
            }

            if (scrH <= 0.0005)
            {
                w.Issue("scr.b", "C-STAND-SCREEN-HEIGHT",
                    Phrase("C-STAND-SCREEN-HEIGHT", F(N(values, "dH")), F(N(values, "scr.b")), F(N(values, "scr.t")), R(scrH, 3)),
                    new DeviceStandIssueContext(new[] { "scr.t", "dH" }, scrH, 0, null));
            }
        }
        else if (!scrOn)
        {
            // Dormant screen cross-check: N-STAND-DORMANT-SCREEN-* instead of the error.
            if (scrW <= 0.0005 && !invalid.Contains("scr.s") && w.Notes.All(n => n.Field != "scr.s"))
            {
                // A dormant note is skipped if the field already failed validation or already
                // carries a note, such as the dormant-field note from step 1.
                w.Note("scr.s", "N-STAND-DORMANT-SCREEN-WIDTH", Phrase("N-STAND-DORMANT-SCREEN-WIDTH", R(scrW, 3)));
            }

            if (scrH <= 0.0005 && !invalid.Contains("scr.b") && w.Notes.All(n => n.Field != "scr.b"))
            {
                w.Note("scr.b", "N-STAND-DORMANT-SCREEN-HEIGHT", Phrase("N-STAND-DORMANT-SCREEN-HEIGHT", R(scrH, 3)));
            }
        }

        // Any issue so far, including a screen cross-check, prevents geometry from being built.
        if (w.Issues.Count > 0)
        {
            return w.Result();
        }

        // The stage order matters: heights before structure, because the strut clip uses ZB;
        // cutting and pockets before Shift; contact, connectivity, insert and stability checks on
        // shifted parts; then Envelopes.
        w.Setup();
        if (w.S == "S03")
        {
            SetupJoint(w);
        }

        ComputeHeights(w);
        BuildStructure(w);
        if (w.C != null)
        {
            CutChannel(w);
        }

        if (w.PadOn)
        {
            PlacePockets(w);
        }

        w.Shift();
        CheckContacts(w);
        CheckConnectivity(w);
        if (w.J != null)
        {
            CheckInsertPath(w);
        }

        CheckStability(w);
        Envelopes(w);
        return w.Result();
    }

    /// <summary>Base heights: lowest base top, pad exposure and the lift needed for charging.</summary>
    private static void ComputeHeights(Work w)
    {
        if (w.S != "S03")
        {
            // Example: Tb 5, Tl 4 and Ts 3 with Sa 0.5 and Ca 0.866 give ZMin = 5 + 2 + 2.598 =
            // 9.598.
            w.ZMin = w.Tb + w.Tl * w.Sa + w.Ts * w.Ca;
        }
        else
        {
            // Fold bottom edge: parametric on the actual (possibly hooked) vertical fold.
            var j = w.J!;
            var b = w.Prel(-j.Tp, -w.Tl, 0);
            var d2 = j.D2;
            var n2 = j.N2;
            var sb = j.SBottom;
            // Takes the lower of the fold's two faces at SBottom along D2: the face at offset 0
            // and the face at Tp + Dj along N2.
            var frontBottom = Math.Min(b.Y + sb * d2.Y + 0 * n2.Y, b.Y + sb * d2.Y + (j.Tp + j.Dj) * n2.Y);
            // ZMin is the larger of the plate-only term and the height at which that lowest fold
            // point sits Bh above Tb.
            w.ZMin = Math.Max(w.Tb + w.Tl * w.Sa + j.Tp * w.Ca, w.Tb + j.Bh - frontBottom);
        }

        var values = w.V;
        w.PadOn = B(values, "pad.on");
        w.PadUse = w.PadOn && B(values, "pad.use");
        // Exposure can be zero or negative when the pad is no taller than its pocket. That case is
        // noted below instead of being treated as an error.
        w.PadExp = w.PadUse ? N(values, "pad.t") - N(values, "pad.s") : 0;

        if (w.PadOn)
        {
            // Pocket depth must leave at least 1 mm of base material.
            var ps = N(values, "pad.s");
            // Example: Tb 6 allows pockets up to 5 mm deep, so pad.s 5.5 raises C-STAND-PAD-CUT
            // with 0.5 mm of base left.
            if (ps > (w.Tb - 1.0) + Epsilon)
            {
                w.Issue("pad.s", "C-STAND-PAD-CUT",
                    Phrase("C-STAND-PAD-CUT", F(ps), R(w.Tb - ps), F(1.0)),
                    new DeviceStandIssueContext(null, w.Tb - ps, 1.0, "padCut"));
            }

            if (w.PadExp <= 0 && w.PadUse)
            {
                w.Note("pad.t", "N-STAND-PAD-FLUSH", Phrase("N-STAND-PAD-FLUSH", F(N(values, "pad.t")), F(ps)));
            }
        }

        // SetupCharging must run before LiftReq is computed, because it sets w.C.
        if (B(values, "chg.on")) { SetupCharging(w); }

        // Example: NeedZ 20, PadExp 2 and ZMin 10 require an 8 mm lift. Without charging, the
        // required lift is 0.
        w.LiftReq = w.C is { } c ? Math.Max(0, c.NeedZ - w.PadExp - w.ZMin) : 0;
        // Manual lift mode: a too-small value is an issue, never silent.
        var manualLift = E(values, "liftMode") == "manual";
        w.Lift = manualLift ? N(values, "lift") : w.LiftReq;
        // Only manual mode can fall short; automatic mode uses LiftReq exactly. The phrase
        // fragment depends on whether there is a boot and whether its bend was checked.
        if (w.C is { } && manualLift && w.Lift < w.LiftReq - 1e-6)
        {
            var fragment = !w.C.BootOn ? "desk.connector" : w.C.BendChecked ? "desk.bootBend" : "desk.boot";
            w.Issue("lift", "C-STAND-CHARGE-DESK",
                Phrase("C-STAND-CHARGE-DESK", Fragments[fragment], R(w.LiftReq), F(w.Lift)),
                new DeviceStandIssueContext(null, w.Lift, w.LiftReq, "chgDesk"));
        }

        // ZB is the raised base-top reference that later stages (such as the strut clip) rely on.
        w.ZB = w.ZMin + w.Lift;
    }

    /// <summary>Builds the solid parts of the selected structure and the base depth.</summary>
    private static void BuildStructure(Work w)
    {
        var values = w.V;
        var s = w.S;
        // S03 gives its ledge and lip the "plate" role; other structures put them in "body".
        var role = s == "S03" ? "plate" : "body";
        var ts = w.Ts; var tl = w.Tl; var g = w.G; var tlip = w.Tlip; var hl = w.Hl; var ls = w.Ls;

        foreach (var bd in w.Bands)
        {
            if (s != "S03")
            {
                // Non-S03 structures get a back part per band. S03 instead gets one full-width
                // plate back below.
                w.XpRect("body", "back", PartKey("back", bd.Label), -ts, 0, -tl, ls, bd.X0, bd.X1);
            }

            w.XpRect(role, "ledge", PartKey("ledge", bd.Label), 0, g + tlip, -tl, 0, bd.X0, bd.X1);
            w.XpRect(role, "lip", PartKey("lip", bd.Label), g, g + tlip, 0, hl, bd.X0, bd.X1);
        }

        if (s == "S03")
        {
            // Vertical plate with its insert tongues.
            var j = w.J!;
            w.XpRect("plate", "back", "part.plate", -ts, 0, -tl, ls, -w.Half, w.Half);
            // The first tongue is keyed L and every later one is keyed R.
            for (var i = 0; i < j.Tongues.Count; i++)
            {
                w.XpRect("plate", "tongue", i == 0 ? "part.tongue.L" : "part.tongue.R",
                    -ts, 0, -tl - j.Lins, -tl, j.Tongues[i].X0, j.Tongues[i].X1);
            }
        }

        // Pedestal under the back and ledge when they sit above the base top.
        if (s != "S03")
        {
            foreach (var bd in w.Bands)
            {
                var bedBack = w.P(-ts, -tl);
                var pedFront = w.P(g + tlip, -tl);
                // A pedestal is added only when the back's bed corner or the ledge front sits more
                // than 1e-6 above Tb. Its quad drops both points straight down to Tb.
                if (bedBack.Y > w.Tb + 1e-6 || pedFront.Y > w.Tb + 1e-6)
                {
                    w.Xp("body", "ped", PartKey("ped", bd.Label),
                        [bedBack, pedFront, new CadVector2(pedFront.X, w.Tb), new CadVector2(bedBack.X, w.Tb)],
                        bd.X0, bd.X1);
                }
            }
        }

        // Device center of mass and the front support edge.
        var com = w.P(w.T / 2, w.Dp.S / 2);
        w.ComLocal = new CadVector3(0, com.X, com.Y);
        // The support edge is the smallest first coordinate over all extruded-along-X polygons,
        // pulled forward by the front margin mf.
        var supportM = w.Parts.Where(p => p.Kind == DeviceStandSolidKind.Xp).SelectMany(p => p.Poly).Min(q => q.X) - N(values, "mf");
        double? contactManual = null;
        if (s == "S03")
        {
            contactManual = w.P(g + tlip, -tl).X;
            // For S03 the ledge front corner also limits the support edge, whichever is further
            // forward.
            supportM = Math.Min(supportM, contactManual.Value - N(values, "mf"));
        }

        var strutTopZ = 0.0;
        var strutP = default(CadVector2);
        if (s != "S03")
        {
            // Example: ls 100, ra 60 and tr 8 give min(60, 95.5) = 60, so the strut meets the back
            // 60 along it.
            strutTopZ = Math.Min(ls * N(values, "ra") / 100, ls - N(values, "tr") / 2 - 0.5);
            strutP = w.P(-ts, strutTopZ);
        }

        // Required base reach is the largest of: the mass centre plus mr, the strut top plus tr +
        // 2 (non-S03), or the block back plus 2 (S03). A −1e9 term disables the branch that does
        // not apply.
        var needY = Math.Max(
            w.ComLocal.Y + N(values, "mr"),
            Math.Max(
                s != "S03" ? strutP.X + N(values, "tr") + 2 : -1e9,
                s == "S03" ? w.P(-ts - w.J!.Wb, -tl).X + 2 : -1e9));
        var manual = E(values, "DbMode") == "manual";
        w.YF = supportM;
        var depthAuto = needY - supportM;
        w.DepthAuto = depthAuto;
        w.Depth = manual ? N(values, "Db") : depthAuto;
        w.YB = w.YF + w.Depth;
        // A manual depth must leave the base end at least 5 mm behind the device's centre of mass.
        if (manual && w.YB < w.ComLocal.Y + 5 - 1e-9)
        {
            w.Issue("Db", "C-STAND-BASE-SHORT",
                Phrase("C-STAND-BASE-SHORT", F(N(values, "Db")), R(w.YB - w.ComLocal.Y), F(5), R(depthAuto)),
                new DeviceStandIssueContext(null, w.YB - w.ComLocal.Y, 5, "baseShort"));
        }

        // Rear strut: a bar from the back down to the base top at 75°, clipped by the back plane
        // and the base top; its actual angle must stay at least 30°.
        if (s != "S03")
        {
            var z0 = w.Tb;
            var tr = N(values, "tr");
            // This is the foot position of a line falling at 75°. Example: 50 mm of drop with tan
            // 75° ≈ 3.732 gives a foot 13.4 mm behind strutP.
            var bixRaw = strutP.X + (strutP.Y - z0) / Math.Tan(75 * Rad);
            // Clamping the foot keeps it half a strut width plus 0.5 mm inside the base end, which
            // can make the strut steeper than 75°.
            var bix = Math.Min(bixRaw, w.YB - tr / 2 - 0.5);
            var dx = bix - strutP.X;
            var dz = z0 - strutP.Y;
            var len = Math.Sqrt(dx * dx + dz * dz);
            // The unit vector points from strut top to foot; (vx, vz) is its perpendicular and
            // offsets the two long edges by tr/2.
            var ux = dx / len;
            var uz = dz / len;
            var vx = -uz;
            var vz = ux;
            // Both ends are overlong by 20 mm; the two clips then trim them exactly to the back
            // plane (0.5 mm inset) and to the base top.
            const double extend = 20.0;
            var strut = new CadVector2[]
            {
                new(strutP.X - vx * (tr / 2) - ux * extend, strutP.Y - vz * (tr / 2) - uz * extend),
                new(strutP.X + vx * (tr / 2) - ux * extend, strutP.Y + vz * (tr / 2) - uz * extend),
                new(bix + vx * (tr / 2) + ux * extend, z0 + vz * (tr / 2) + uz * extend),
                new(bix - vx * (tr / 2) + ux * extend, z0 - vz * (tr / 2) + uz * extend),
            };
            strut = DeviceStandConvex.ClipHalfPlane(strut, w.Nn.X, w.Nn.Y, w.Nn.Y * w.ZB + (-ts + 0.5));
            strut = DeviceStandConvex.ClipHalfPlane(strut, 0, -1, -z0);
            // The angle is measured from the clamped foot, so clamping is what can push it toward
            // the 30° limit.
            var strutAng = Math.Atan2(strutP.Y - z0, Math.Abs(bix - strutP.X) + Epsilon) / Rad;
            // The S02 beam reads this tuple; it is set for every non-S03 structure, including S02.
            w.StrutWork = (strutTopZ, strutP, bix, strutAng, ux, uz);
            foreach (var bd in w.Bands)
            {
                w.Xp("body", "strut", PartKey("strut", bd.Label), strut, bd.X0, bd.X1);
            }

            if (strutAng < 30 - 1e-9)
            {
                w.Issue("ra", "C-STAND-STRUT-FLAT", Phrase("C-STAND-STRUT-FLAT", R(strutAng, 1), F(30)),
                    new DeviceStandIssueContext(null, strutAng, 30, "strutFlat"));
            }
        }

        if (s == "S02")
        {
            // Cross beam along the strut, raised above a back cable exit.
            var beamW = N(values, "tx");
            // With a back cable exit, the beam is raised by the cable size plus two clearances;
            // otherwise it starts at 0.
            var beamZ0 = w.C is { Exit: "back" } bc ? bc.Cable + 2 * bc.Clearance : 0;
            var beamCz = beamZ0 + beamW / 2;
            var (_, sp, bixW, _, hux, hbz) = w.StrutWork!.Value;
            // The beam centre is placed on the strut's top point line at the beam's mid-height,
            // stepping along the strut direction by hux/hbz per unit of height.
            var bcx = sp.X + (beamCz - sp.Y) * (hux / hbz);
            w.Xp("body", "beam", "part.beam",
                [
                    new CadVector2(bcx - beamW / 2, beamZ0), new CadVector2(bcx + beamW / 2, beamZ0),
                    new CadVector2(bcx + beamW / 2, beamZ0 + beamW), new CadVector2(bcx - beamW / 2, beamZ0 + beamW),
                ],
                -N(values, "cc") / 2, N(values, "cc") / 2);
            w.BeamWork = (beamZ0, bcx);
        }

        // Base blocks with rounded corners.
        var radius = N(values, "rb");
        // S02 gets one base per band, with the radius capped at half the band width minus 0.5.
        // Example: a 30 mm band with rb 20 uses 14.5.
        if (s == "S02")
        {
            foreach (var bd in w.Bands)
            {
                w.Zp("body", "base", PartKey("base", bd.Label),
                    DeviceStandConvex.RoundedRect(bd.X0, bd.X1, supportM, w.YB, Math.Min(radius, (bd.X1 - bd.X0) / 2 - 0.5)),
                    0, w.Tb);
                w.BaseRects.Add((Fragments[PartKey("base", bd.Label)], bd.X0, bd.X1, supportM, w.YB));
            }
        }
        else
        {
            // Other structures get one full-width base with the radius taken as given. It has the
            // "base" role for S03 and "body" otherwise.
            w.Zp(s == "S03" ? "base" : "body", "base", "part.base",
                DeviceStandConvex.RoundedRect(-w.Half, w.Half, supportM, w.YB, radius), 0, w.Tb);
            w.BaseRects.Add((Fragments["part.base"], -w.Half, w.Half, supportM, w.YB));
        }

        if (s == "S03")
        {
            // contactManual was set above for S03, so the forgiving operator holds on this path.
            BuildBlock(w, contactManual!.Value);
        }
    }
}
