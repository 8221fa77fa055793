/*
 * Turns a bearing-housing dimension chain into check rows for the F (fit and stops), G (geometry)
 * and P (fasteners) layers. Analytic builds one Ctx and calls the check builders in a fixed order.
 * Each builder calls Ctx.Add with an id, a layer, its dependency keys and a lambda that yields
 * drafts. Ctx.Add replaces the lambda with one Unknown row when any dependency is invalid, turns
 * argument, invalid-operation and arithmetic exceptions into an Unknown row, and otherwise appends
 * the non-null drafts to the shared row list. The structure variant (S01, S02, S03) and RetainerOn
 * decide which checks are registered. Fmt and ToFixed format numbers for messages, and the polygon
 * helpers support the flange edge checks.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>軸受ハウジングの寸法鎖から検査行を作る解析層クエリです。</summary>
public static class BearingHousingChecks
{
    /// <summary>数値許容です。</summary>
    public const double NumEps = 1e-7;

    /// <summary>近接の参考閾値です。</summary>
    public const double NearTol = 0.02;

    /// <summary>角丸の円弧近似許容です。</summary>
    public const double ArcTol = 0.01;

    /// <summary>外壁の最低値です。</summary>
    public const double WallMin = 3;

    /// <summary>外壁の一般的な目安です。</summary>
    public const double WallTarget = 4;

    /// <summary>孔から外縁までの最低肉厚です。</summary>
    public const double EdgeMin = 3;

    /// <summary>肩の最低厚です。</summary>
    public const double ShoulderTMin = 1.2;

    /// <summary>リテーナの最低稼働厚です。</summary>
    public const double RetTMin = 1.5;

    /// <summary>面圧の最低重なりです。</summary>
    public const double OverlapMin = 0.5;

    /// <summary>ナットポケットの底厚などの最低肉厚です。</summary>
    public const double FloorMin = 1.2;

    /// <summary>ナット高さに対する最低かかり比です。</summary>
    public const double EngageMin = 0.8;

    /// <summary>リテーナの最小ボルト突出です。</summary>
    public const double ProtrudeMin = 0.5;

    /// <summary>圧入量の解析範囲です。</summary>
    public const double PressDomainMin = -0.1;

    /// <summary>ナット落下の余裕です。</summary>
    public const double NutDropClearance = 0.5;

    /// <summary>
    /// Slack used when comparing against the minimum constants, so a value exactly at a minimum
    /// passes; NumEps is used instead for sign and zero tests.
    /// </summary>
    const double Eps9 = 1e-9;

    /// <summary>
    /// Bearing outer-diameter and width keys, shared as dependencies by most checks that read
    /// bearing data.
    /// </summary>
    static readonly string[] Bd = ["brg.D", "brg.B"];
    /// <summary>
    /// Fit-delta key, spliced into dependency lists together with Bd.
    /// </summary>
    static readonly string[] Fd2 = ["fit.dD"];

    /// <summary>式ベースの検査行を返します。入力検査が通った鎖を要求します。</summary>
    public static IReadOnlyList<BearingHousingCheckRow> Analytic(BearingHousingCheckInput input)
    {
        // Ctx reads Structure and Bearing from Chain in its constructor, so both input and Chain
        // must be non-null before it is built.
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Chain);
        // Every builder appends to this one Ctx, so the returned rows follow the call order below,
        // grouped by check id.
        Ctx x = new(input);
        // The bearing spec row comes first; later builders that need bearing data return no rows
        // when BOk is false instead of stopping the run.
        BearingSpec(x);
        FitDiameter(x);
        Axial(x);
        RearStop(x);
        FrontStop(x);
        Tolerance(x);
        Wall(x);
        EntryChamfer(x);
        BaseChecks(x);
        FlangeChecks(x);
        RetainerGeometry(x);
        SplitEars(x);
        MountScrew(x);
        RetainerScrew(x);
        CapScrew(x);
        Shaft(x);
        // The Ctx list itself is returned through a read-only view.
        return x.Rows;
    }

    /// <summary>軸受外周の取付けが範囲外のときの印字行です。</summary>
    public static IReadOnlyList<BearingHousingCheckRow> ScopeRows(BearingHousingCheckInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Any input not marked out of scope gives an empty result.
        if (!input.MountScope.Out) return Array.Empty<BearingHousingCheckRow>();
        // A null or whitespace-only reason counts as missing, which gives a gating Fail row tied
        // to env.mountWhy; otherwise an Info row carries the trimmed reason.
        string why = (input.MountScope.Why ?? string.Empty).Trim();
        return why.Length == 0
            ? new[] { new BearingHousingCheckRow{ Id="s.scope",
                Layer=BearingHousingCheckLayer.S, State=BearingHousingCheckState.Fail,
                Code="mntWhyMissing", Message=BearingHousingGeometryText.T("bhk.scope.noWhy"), Field="env.mountWhy", Gate=true }}
            : new[] { new BearingHousingCheckRow{ Id="s.scope",
                Layer=BearingHousingCheckLayer.S, State=BearingHousingCheckState.Info,
                Code="mntOut", Message=BearingHousingGeometryText.T("bhk.scope.out", why) }};
    }

    /// <summary>内部略称を N-BRH- の印字コードへ上げます（大文字、« axialOk »→« N-BRH-AXIAL-OK »）。</summary>
    public static string NativeCodeOf(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The builder capacity allows for the prefix plus a few inserted hyphens.
        var sb=new System.Text.StringBuilder("N-BRH-",code.Length+12);
        for(int i=0;i<code.Length;i++)
        {
            char c=code[i];
            // A hyphen goes only before a capital that follows a lowercase letter or a digit, so
            // runs of capitals stay joined: "specUnres" becomes "N-BRH-SPEC-UNRES" and "tolD"
            // becomes "N-BRH-TOL-D".
            if(i>0&&char.IsUpper(c)&&(char.IsLower(code[i-1])||char.IsDigit(code[i-1]))) sb.Append('-');
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>小数の表示です。末尾の 0 は落とします。</summary>
    public static string Fmt(double? v, int digits = 2)
    {
        // Null, NaN and either infinity all print as an em dash.
        if (v is not { } x || !double.IsFinite(x)) return "—";
        string s = ToFixed(x, digits);
        // Zeros are trimmed only after a decimal point, so "100" stays intact while "1.50" becomes
        // "1.5" and "2.00" becomes "2".
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        // Small negatives that round to zero, such as -0.001 at two digits ("-0.00" trimmed to
        // "-0"), print as "0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Formats |x| with exactly `digits` decimals by exact integer arithmetic on the binary value,
    /// rounding half up, so the result does not depend on culture or on double.ToString rounding.
    /// </summary>
    static string ToFixed(double x, int digits)
    {
        // The digit count is clamped to 0…100 before it is used as a power of ten.
        int d = Math.Clamp(digits, 0, 100);
        double abs = Math.Abs(x);
        // Magnitudes of 1e21 and above skip fixed formatting and use the invariant default string.
        if (abs >= 1e21) return x.ToString(CultureInfo.InvariantCulture);
        // decompose: abs = m * 2^exp, scale
        long bits = BitConverter.DoubleToInt64Bits(abs);
        // The 11-bit biased exponent sits above the 52 fraction bits.
        int biased = (int)((bits >> 52) & 0x7FF);
        long frac = bits & 0xFFFFFFFFFFFFF;
        int exp;
        // A biased exponent of zero marks a subnormal (or zero), which has no implicit leading bit
        // and a fixed exponent of -1074; normal values add the implicit 2^52 bit and use biased −
        // 1075.
        if (biased == 0) { exp = -1074; }
        else { frac |= 0x10000000000000L; exp = biased - 1075; }
        // Scaling by 10^d before dividing keeps the wanted decimals as an exact integer.
        var scaled = (BigInteger)frac * BigInteger.Pow(10, d);
        BigInteger q;
        // With a non-negative exponent the value is already an integer and only needs shifting.
        if (exp >= 0) q = scaled << exp;
        else {
            // (2·scaled + den) / (2·den) is floor(scaled/den + ½), which rounds half up. Example:
            // 0.125 at d = 2 has frac 2^52 and exp −55, so q = floor(12.5 + 0.5) = 13, printed as
            // "0.13".
            var den = BigInteger.One << -exp;
            // round half up
            q = (2 * scaled + den) / (2 * den);
        }
        string s = q.ToString(CultureInfo.InvariantCulture);
        if (d > 0) {
            // Left padding guarantees at least one digit before the point, so 13 with d = 2
            // becomes "013" and then "0.13".
            s = s.PadLeft(d + 1, '0');
            s = s[..^d] + "." + s[^d..];
        }
        // The sign comes from x, so negative zero gets no minus sign, while values like −0.001
        // give "-0.00", which Fmt then maps to "0".
        return x < 0 ? "-" + s : s;
    }

    /// <summary>
    /// Shortest invariant-culture text with no trimming, used for the threshold constants quoted in
    /// messages.
    /// </summary>
    static string Js(double v) =>
        v.ToString(CultureInfo.InvariantCulture);

    static void BearingSpec(Ctx x)
    {
        var b = x.C.Bearing;
        // Nothing is emitted for a resolved bearing. Otherwise one gating Fail is added: an
        // unresolved spec carries its reason and no field, and an unknown bearing points at brg.D.
        if (b.Ok) return;
        x.Rows.Add(new BearingHousingCheckRow{ Id="f.spec",
            Layer=BearingHousingCheckLayer.F,
            State=BearingHousingCheckState.Fail,
            Code = b.Unresolved ? "specUnres" : "brgUnk",
            Message = b.Unresolved
                ? BearingHousingGeometryText.T("bhk.brg.unresolved", b.Why)
                : BearingHousingGeometryText.T("bhk.brg.unknown"),
            Field = b.Unresolved ? null : "brg.D", Gate = true });
    }

    /// <summary>
    /// Draft factories; only Fail and Warn take a field to highlight, and Ok and Info rows carry
    /// none.
    /// </summary>
    static Draft Ok(string code, string msg) =>
        new(BearingHousingCheckState.Ok, code, msg);

    static Draft Fail(string code, string msg, string? field) =>
        new(BearingHousingCheckState.Fail, code, msg) { Field = field };

    static Draft Warn(string code, string msg, string? field) =>
        new(BearingHousingCheckState.Warn, code, msg) { Field = field };

    static Draft Info(string code, string msg) =>
        new(BearingHousingCheckState.Info, code, msg);

    /// <summary>
    /// Wraps an optional draft so a lambda can return "no row" as an empty sequence.
    /// </summary>
    static IEnumerable<Draft> One(Draft? d) => d is null ? Array.Empty<Draft>() : [d];

    /// <summary>
    /// Joins several key arrays into one dependency list in order, letting optional groups be
    /// passed as empty arrays.
    /// </summary>
    static string[] Keys(params string[][] parts) => [.. parts.SelectMany(p => p)];

    /// <summary>
    /// Returns the largest radius that band segments reach inside [y0, y1]. Each overlapping
    /// segment is sampled at its two clipped ends. Segments overlapping by less than 1e-12 are
    /// ignored, and 0 is returned when none overlap. g.flb uses it as the bore radius a flange hole
    /// must clear.
    /// </summary>
    static double nle(double y0, double y1, IReadOnlyList<BearingHousingBoreSegment> band)
    {
        double m = 0;
        foreach(var s in band)
        {
            double a=Math.Max(s.Y0,y0), b=Math.Min(s.Y1,y1);
            if(b>a+1e-12) { double ra=s.RadiusAt(a),rb=s.RadiusAt(b);
                if(ra>m) m=ra; if(rb>m) m=rb; }
        }
        return m;
    }

    static void MountScrew(Ctx x)
    {
        var c = x.C;
        // S02 bolts through the flange and the other structures bolt through the base, which
        // changes both the thickness read and the dependency key.
        bool s02 = x.S == BearingHousingStructure.S02;
        x.Add("h.mnt", BearingHousingCheckLayer.P, Keys(["mnt.L","mnt.cbH"], s02 ? ["fl.t"] : ["base.T"]),
            () =>
            {
                // The thickness the mount screw passes through is the plate thickness less the
                // counterbore depth; whatever screw length remains beyond it is reported as free
                // length.
                double incoming = s02 ? c.FlangeT : c.BaseT;
                double engaged = incoming - c.MountCbH;
                double free = c.MountScrewL - engaged;
                // This check never yields Ok: a positive free length only warns that engagement is
                // unknown. Example: T 8, counterbore 3, L 12 gives engaged 5 and free 7 (Warn);
                // free at or below zero fails as mntShort.
                if (free > NumEps)
                    return One(Warn("mntEngageUnk", BearingHousingGeometryText.T(
                        "bhk.mntEngageUnk", Fmt(free)), "mnt.L") with { Value = free });
                return One(Fail("mntShort", BearingHousingGeometryText.T(
                    "bhk.mntShort", Fmt(c.MountScrewL, 1), Fmt(engaged)), "mnt.L") with { Value = free });
            });
    }

    static void RetainerScrew(Ctx x)
    {
        var c = x.C;
        // No retainer means no retainer screw rows at all.
        if (!c.RetainerOn) return;
        bool s02 = x.S == BearingHousingStructure.S02;
        x.Add("h.ret", BearingHousingCheckLayer.P, Keys(["ret.L","ret.t","ret.gF","seat.L","sh.t"], s02 ? ["ret.pk"] : Array.Empty<string>()),
            () =>
            {
                double nutH = c.Hardware.NutH;
                // Screw end coordinate: the retainer's far face RetY1 minus the screw length.
                double screwNutBottom = c.RetY1 - c.RetScrewL;
                if (x.S == BearingHousingStructure.S01)
                {
                    // For S01 the nut sits below Y0, and the room is measured from the nut face to
                    // the screw end. Example: Y0 0, nut 2.4, RetY1 10, L 16 gives end −6 and
                    // engage 3.6, which passes the 0.5 clearance.
                    double engage = c.Y0 - nutH - screwNutBottom;
                    return One(!(engage < NutDropClearance - Eps9)
                        ? Ok("retLen", BearingHousingGeometryText.T("bhk.retLen", Fmt(engage))) with { Value = engage }
                        : Fail("retShort", BearingHousingGeometryText.T("bhk.retShort",
                            Fmt(c.RetScrewL, 1), Fmt(engage), Js(NutDropClearance), Fmt(c.RetT), Fmt(c.L - c.Y0), Js(nutH)), "ret.L") with { Value = engage });
                }
                // Every structure other than S01 uses a nut pocket whose top is RetPocket above
                // Y0; the nut spans [pocketTop − nutH, pocketTop].
                double pocketTop = c.Y0 + c.RetPocket;
                // Grip is the overlap of the screw span [end, RetY1] with the nut span, and is
                // negative when they do not meet.
                double grip = Math.Min(pocketTop, c.RetY1) - Math.Max(pocketTop - nutH, screwNutBottom);
                // A screw end below Y0 fails before grip is judged, with a negative value giving
                // the overshoot.
                if (screwNutBottom < c.Y0 - NumEps)
                    return One(Fail("retOut", BearingHousingGeometryText.T("bhk.retOut",
                        Fmt(screwNutBottom, 3), Fmt(c.Y0)), "ret.L") with { Value = screwNutBottom - c.Y0 });
                // The grip must cover EngageMin of the nut height, for example 0.8 × 2.4 = 1.92.
                // The message clamps a negative grip to 0, but Value keeps the raw number.
                if (grip < EngageMin * nutH - Eps9)
                    return One(Fail("retEngage", BearingHousingGeometryText.T("bhk.retEngage",
                        Fmt(Math.Max(0, grip), 3), Fmt(EngageMin * nutH)), "ret.L") with { Value = grip });
                return One(Ok("retLen", BearingHousingGeometryText.T("bhk.retLen.2", Fmt(grip, 3), Js(nutH))) with { Value = grip });
            });
    }

    static void CapScrew(Ctx x)
    {
        var c = x.C;
        // Only S03, the split housing, has cap screws.
        if (x.S != BearingHousingStructure.S03) return;
        x.Add("h.cap", BearingHousingCheckLayer.P, ["sp.L","sp.h","sp.g","base.Hc","base.T"],
            () =>
            {
                double nutH = c.Hardware.NutH;
                // Screw end coordinate: the top of the cap (Hc + gap + ear height) minus the screw
                // length.
                double screwNutBottom = c.Hc + c.SplitGap + c.SplitEarH - c.SplitScrewL;
                // Room below the nut, which sits under the base-side ear, down to the screw end.
                // Example: Hc 30, ear 8, gap 0, L 30 gives end 8 and engage 30 − 8 − 2.4 − 8 =
                // 11.6.
                double engage = c.Hc - c.SplitEarH - nutH - screwNutBottom;
                // Too short is tested before too long, so a screw can fail only one of the two.
                if (engage < NutDropClearance - Eps9)
                    return One(Fail("capShort", BearingHousingGeometryText.T("bhk.capShort",
                        Fmt(c.SplitScrewL, 1), Fmt(engage), Js(NutDropClearance)), "sp.L") with { Value = engage });
                // The screw end must stay above the base plate top at BaseT. In the example above
                // 8 ≥ 5 gives Ok with margin 3.
                if (screwNutBottom < c.BaseT - NumEps)
                    return One(Fail("capLong", BearingHousingGeometryText.T("bhk.capLong",
                        Fmt(screwNutBottom, 3), Fmt(c.BaseT)), "sp.L") with { Value = screwNutBottom - c.BaseT });
                return One(Ok("capLen", BearingHousingGeometryText.T("bhk.capLen", Fmt(engage), Fmt(screwNutBottom - c.BaseT))) with { Value = engage });
            });
    }

    static void FitDiameter(Ctx x)
    {
        var c = x.C;
        x.Add("f.dD", BearingHousingCheckLayer.F, [..Bd, ..Fd2],
            () =>
            {
                // Without a resolved bearing nothing is reported here; f.spec already gates it.
                if (!x.BOk) return One(null);
                // The negated comparisons also fail on NaN, since any comparison with NaN is
                // false.
                if (!(c.D > c.InnerD))
                    return One(Fail("brgDim", BearingHousingGeometryText.T("bhk.brgDim", Fmt(c.D,3), Fmt(c.InnerD,3)), "brg.D"));
                if (!(c.Ds > 0))
                    return One(Fail("dsNeg", BearingHousingGeometryText.T("bhk.dsNeg", Fmt(c.Ds,3)), "fit.dD"));
                string mode = x.Input.FitMode;
                double del = c.DeltaD;
                bool zero = Math.Abs(del) <= NumEps;
                // A valid diameter always yields the dia Ok row first, carrying Ds; fit-mode
                // verdicts follow it.
                List<Draft> rows =
                [
                    Ok("dia", BearingHousingGeometryText.T("bhk.dia",
                        Fmt(c.D,3), Fmt(del,3), Fmt(c.Ds,3), Fmt(c.Cd,3), Fmt(c.Cr,3))) with { Value = c.Ds },
                ];
                // "clear" mode fails only on a zero delta; a negative delta in this mode is caught
                // by the general check at the end.
                if (mode == "clear" && Math.Abs(del) <= NumEps)
                    rows.Add(Fail("fitMode", BearingHousingGeometryText.T("bhk.fitMode", Fmt(del,3)), "fit.dD"));
                // In "zero" mode a negative delta fails here and again at the final check, giving
                // two fitMode rows.
                if (mode == "zero" && !zero)
                    rows.Add(Fail("fitMode", BearingHousingGeometryText.T("bhk.fitMode.2", Fmt(del,3)), "fit.dD"));
                else if (mode == "zero" && zero)
                    rows.Add(Info("fitZero", BearingHousingGeometryText.T("bhk.fitZero")));
                // "press" needs real interference of at most 0.1. Example: −0.05 warns as a
                // candidate with Value 0.05, −0.2 fails as pressOut, and 0 fails as fitMode.
                if (mode == "press")
                {
                    if (!(del < -NumEps))
                        rows.Add(Fail("fitMode", BearingHousingGeometryText.T("bhk.fitMode.3", Fmt(del,3)), "fit.dD"));
                    else if (del < PressDomainMin - NumEps)
                        rows.Add(Fail("pressOut", BearingHousingGeometryText.T("bhk.pressOut", Fmt(del,3), Js(PressDomainMin)), "fit.dD"));
                    else
                        rows.Add(Warn("pressCand", BearingHousingGeometryText.T("bhk.pressCand",
                            Fmt(del,3), Fmt(-del,3)), "fit.dD") with { Value = -del });
                }
                // Interference outside press mode always fails, including for mode strings not
                // listed above.
                if (mode != "press" && del < -NumEps)
                    rows.Add(Fail("fitMode", BearingHousingGeometryText.T("bhk.fitMode.4", Fmt(del,3)), "fit.dD"));
                return rows;
            });
    }

    static void Axial(Ctx x)
    {
        var c = x.C;
        // S03 has its own axial check and returns early, so the room and retainer checks below
        // never apply to it.
        if (x.S == BearingHousingStructure.S03)
        {
            x.Add("f.ax", BearingHousingCheckLayer.F, Keys(Bd, ["seat.L"]), () =>
            {
                if (!x.BOk) return One(null);
                // A missing gap becomes NaN, which fails neither comparison below.
                double g = c.GAxial.GetValueOrDefault(Double.NaN);
                // A negative gap means the stop length cannot hold the bearing width. Zero is
                // reported as Info and a positive gap as Ok, both carrying the gap.
                if (g < -NumEps)
                    return One(Fail("axialConflict", BearingHousingGeometryText.T(
                        "bhk.axialConflict", Fmt(c.Lstop, 3), Fmt(c.B, 3), Fmt(g, 3)), "brg.B") with { Value = g });
                return One((Math.Abs(g) <= NumEps
                    ? Info("axialZero", BearingHousingGeometryText.T("bhk.axialZero"))
                    : Ok("axialOk", BearingHousingGeometryText.T("bhk.axialOk", Fmt(c.Lstop, 3), Fmt(g, 3)))) with { Value = g });
            });
            return;
        }
        // Without a retainer the front is open, so only the seat room is judged: negative room
        // fails with the shortfall, anything else is Info.
        if (!c.RetainerOn)
        {
            x.Add("f.room", BearingHousingCheckLayer.F, Keys(Bd, ["seat.L"]), () =>
            {
                if (!x.BOk) return One(null);
                double room = c.Room.GetValueOrDefault(Double.NaN);
                if (room < -NumEps)
                    return One(Fail("seatShort", BearingHousingGeometryText.T("bhk.seatShort",
                        Fmt(c.B, 3), Fmt(c.L, 3), Fmt(-room, 3)), "seat.L") with { Value = room });
                return One(Info("frontOpen", BearingHousingGeometryText.T("bhk.frontOpen", Fmt(room, 3))) with { Value = room });
            });
            return;
        }
        // With a retainer, four checks are added: the axial gap, the face contact, the nose and
        // the retainer thickness.
        x.Add("f.ax", BearingHousingCheckLayer.F, Keys(Bd, ["seat.L", "ret.gF", "ret.pN"]), () =>
        {
            if (!x.BOk) return One(null);
            double g = c.GAxial.GetValueOrDefault(Double.NaN);
            if (g < -NumEps)
                return One(Fail("axialConflict", BearingHousingGeometryText.T("bhk.axialConflict.2",
                    Fmt(c.L, 3), Fmt(c.RetGFace, 3), Fmt(c.RetNose, 3), Fmt(c.Lstop, 3), Fmt(c.B, 3), Fmt(g, 3)), "brg.B") with { Value = g });
            return One((Math.Abs(g) <= NumEps
                ? Info("axialZero", BearingHousingGeometryText.T("bhk.axialZero.2"))
                : Ok("axialOk", BearingHousingGeometryText.T("bhk.axialOk.2", Fmt(c.Lstop, 3), Fmt(g, 3)))) with { Value = g });
        });
        x.Add("f.face", BearingHousingCheckLayer.F, ["ret.gF"], () =>
        {
            // The face gap must be zero within NumEps; overlap and an open gap both fail under
            // different codes.
            double gf = c.RetGFace;
            if (gf < -NumEps)
                return One(Fail("faceOverlap", BearingHousingGeometryText.T("bhk.faceOverlap",
                    Fmt(gf, 3), Fmt(-gf, 3)), "ret.gF") with { Value = gf });
            if (gf > NumEps)
                return One(Fail("gFaceUndef", BearingHousingGeometryText.T("bhk.gFaceUndef", Fmt(gf, 3)), "ret.gF") with { Value = gf });
            return One(Ok("faceOk", BearingHousingGeometryText.T("bhk.faceOk")) with { Value = gf });
        });
        x.Add("f.nose", BearingHousingCheckLayer.F,
            ["ret.pN","ret.dN","ret.dO","fit.dD","brg.D","seat.L","seat.cA","seat.cR","ret.gF"],
            () => One(Nose(c)));
        // The retainer thickness gives a row only when it is below RetTMin.
        x.Add("f.retT", BearingHousingCheckLayer.F, ["ret.t"], () =>
            One(c.RetT < RetTMin - Eps9
                ? Fail("retThin", BearingHousingGeometryText.T("bhk.retThin", Fmt(c.RetT), Js(RetTMin)), "ret.t") with { Value = c.RetT }
                : null));
    }

    /// <summary>
    /// Judges whether the retainer nose fits inside the housing bore over the axial span it
    /// occupies, returning null when there is no nose.
    /// </summary>
    static Draft? Nose(BearingHousingChain c)
    {
        if (!(c.RetNose > Eps9)) return null;
        // A nose no wider than the retainer opening is reported thin before any bore check.
        if (!(c.RetNoseR > c.RetR + Eps9))
            return Fail("noseThin", BearingHousingGeometryText.T("bhk.noseThin",
                Fmt(2 * c.RetNoseR), Fmt(2 * c.RetR)), "ret.dN");
        // The nose span runs from Lstop (clamped at 0) to the smaller of L and RetY0.
        double noseLo = Math.Max(0, c.Lstop ?? Double.NaN);
        double noseHi = Math.Min(c.L, c.RetY0);
        // An empty span means the nose does not reach the bore, which is Ok.
        if (noseHi <= noseLo + 1e-12)
            return Ok("noseOut", BearingHousingGeometryText.T("bhk.noseOut", Fmt(c.RetInsertion, 3))) with { Value = c.RetInsertion };
        // Smallest bore radius over the span, taken at the clipped ends of each overlapping
        // profile segment.
        double minR = double.PositiveInfinity;
        foreach (var s in BearingHousingProfile.Of(c).Segments)
        {
            double a = Math.Max(s.Y0, noseLo), b = Math.Min(s.Y1, noseHi);
            if (b > a + 1e-12)
            {
                minR = Math.Min(minR, Math.Min(s.RadiusAt(a), s.RadiusAt(b)));
            }
        }
        // A nose radius below that minimum by more than NumEps passes with the clearance as Value,
        // for example minR 11 and nose 10.9 give 0.1; anything else is noseHit.
        if (!(c.RetNoseR >= minR - NumEps))
            return Ok("noseOk", BearingHousingGeometryText.T("bhk.noseOk", Fmt(c.RetInsertion, 3), Fmt(minR - c.RetNoseR, 3))) with { Value = minR - c.RetNoseR };
        return Fail("noseHit", BearingHousingGeometryText.T("bhk.noseHit",
            Fmt(2 * c.RetNoseR, 3), Fmt(2 * minR, 3), Fmt(c.RetInsertion, 3)), "ret.dN") with { Value = minR - c.RetNoseR };
    }

    static void RearStop(Ctx x)
    {
        var c = x.C;
        // The rear stop is the shoulder: its opening radius and chamfer, face radius Rs and the
        // bearing's rear contact band.
        Stop(x, "f.rear", BearingHousingGeometryText.T("bhk.side.rear"), c.ShoulderR, c.ShoulderChamfer,
            c.Rs, c.Bearing.Rear, Keys(Bd, Fd2, ["sh.dO", "sh.ch", "brg.cr.ri", "brg.cr.ro"]), "sh.dO");
        // Thickness and chamfer are checked independently, so both failures can appear together.
        x.Add("f.shT", BearingHousingCheckLayer.F, ["sh.t", "sh.ch"], () =>
        {
            List<Draft> r = [];
            if (c.ShoulderT < ShoulderTMin - Eps9)
                r.Add(Fail("shThin", BearingHousingGeometryText.T("bhk.shThin", Fmt(c.ShoulderT), Js(ShoulderTMin)), "sh.t") with { Value = c.ShoulderT });
            if (c.ShoulderChamfer >= c.ShoulderT - Eps9)
                r.Add(Fail("chOver", BearingHousingGeometryText.T("bhk.chOver", Fmt(c.ShoulderChamfer), Fmt(c.ShoulderT)), "sh.ch") with { Value = c.ShoulderChamfer });
            return r;
        });
    }

    static void FrontStop(Ctx x)
    {
        var c = x.C;
        if (c.RetainerOn)
        {
            // With a nose, the front stop face is the nose (the chamfer is capped by the nose
            // length, face radius RetNoseR); without one, the chamfer is capped by the retainer
            // thickness and 1e9 is passed as the face radius.
            bool n = c.RetNose > Eps9;
            Stop(x, "f.front", BearingHousingGeometryText.T("bhk.side.ret"), c.RetR, Math.Min(c.RetChamfer, n ? c.RetNose : c.RetT),
                n ? c.RetNoseR : 1e9, c.Bearing.Front, Keys(Bd, ["ret.dO", "ret.ch", "brg.cf.ri", "brg.cf.ro"]), "ret.dO");
        }
        // S03 also checks its front shoulder under the same id f.front, so a retainer on S03 can
        // give two f.front groups.
        if (x.S == BearingHousingStructure.S03)
        {
            Stop(x, "f.front", BearingHousingGeometryText.T("bhk.side.front"), c.FrontShoulderR, c.FrontShoulderChamfer,
                c.Rs, c.Bearing.Front, Keys(Bd, Fd2, ["fs.dO", "fs.ch", "brg.cf.ri", "brg.cf.ro"]), "fs.dO");
            x.Add("f.fsT", BearingHousingCheckLayer.F, ["fs.t", "fs.ch"], () =>
            {
                List<Draft> r = [];
                if (c.FrontShoulderT < ShoulderTMin - Eps9)
                    r.Add(Fail("shThin", BearingHousingGeometryText.T("bhk.shThin.2", Fmt(c.FrontShoulderT), Js(ShoulderTMin)), "fs.t") with { Value = c.FrontShoulderT });
                if (c.FrontShoulderChamfer >= c.FrontShoulderT - Eps9)
                    r.Add(Fail("chOver", BearingHousingGeometryText.T("bhk.chOver.2"), "fs.ch") with { Value = c.FrontShoulderChamfer });
                return r;
            });
        }
        if (c.RetainerOn)
        {
            x.Add("f.retch", BearingHousingCheckLayer.F, ["ret.ch", "ret.t", "ret.pN"], () =>
            {
                // The retainer chamfer must be shorter than the nose length, or the retainer
                // thickness when there is no nose.
                return One(c.RetChamfer >= (c.RetNose > Eps9 ? c.RetNose : c.RetT) - Eps9
                    ? Fail("chOver", BearingHousingGeometryText.T("bhk.chOver.3"), "ret.ch") with { Value = c.RetChamfer }
                    : null);
            });
        }
    }

    /// <summary>
    /// Shared stop-face check. The bearing face band must touch the housing face between the
    /// chamfer end and rFace with at least OverlapMin of allowed contact, and no contact may fall
    /// outside the band.
    /// </summary>
    static void Stop(Ctx x, string id, string side, double rOpen, double ch, double rFace,
        BearingHousingFaceData band, IReadOnlyList<string> keys, string field)
    {
        var c = x.C;
        x.Add(id, BearingHousingCheckLayer.F, keys, () =>
        {
            if (!x.BOk) return One(null);
            // Radius where the face chamfer ends and flat contact can begin.
            double zSc = rOpen + ch;
            // The bearing key prefix follows the first character of the side label: the front
            // prefix when it starts with 前, the rear prefix otherwise.
            string brgEnd = "brg." + (side.StartsWith('前') ? "cf" : "cr");
            // An opening that is not smaller than the bearing outer radius leaves no face to stop
            // on.
            if (!(rOpen < c.R - NumEps))
                return One(Fail("noStop", BearingHousingGeometryText.T("bhk.noStop", side, Fmt(rOpen, 3), Fmt(c.R, 3)), field) with { Subject = side });
            // An unknown contact source is a gating failure, since the zones cannot be judged.
            if (!band.SourceKnown)
                return One(Fail("contactUnk", BearingHousingGeometryText.T("bhk.contactUnk", side),
                    brgEnd + ".ri") with { Gate = true, Subject = side });
            // The band must satisfy InnerR ≤ Ri < Ro ≤ R. The blamed key is the inner limit when
            // Ri is too small, otherwise the outer one.
            if (!(band.Ri < band.Ro && band.Ro <= c.R + Eps9 && band.Ri >= c.InnerR - Eps9))
                return One(Fail("bandBad", BearingHousingGeometryText.T("bhk.bandBad",
                    side, Fmt(band.Ri, 3), Fmt(band.Ro, 3), Fmt(c.InnerR, 3), Fmt(c.R, 3)),
                    (band.Ri < c.InnerR - Eps9 ? brgEnd + ".ri" : brgEnd + ".ro")) with { Subject = side });
            // The S03 split gap is passed into the zone calculation; other structures pass 0.
            var z = BearingHousingContact.StopZones(c, zSc, rFace, band.Ri, band.Ro,
                x.S == BearingHousingStructure.S03 ? c.SplitGap : 0);
            // No touch at all fails with Value 0.
            if (!z.Touch)
                return One(Fail("noStop", BearingHousingGeometryText.T("bhk.noStop.2", side, Fmt(z.Ci, 3), Fmt(z.Co, 3)), field)
                    with { Subject = side, Zones = z, Value = 0 });
            // Shared message head: contact range, total area, band range, and either the allowed
            // range with its area or a "none" text.
            string head = BearingHousingGeometryText.T("bhk.stop.head", side, nlc(z.Ci, z.Co),
                Fmt(z.AreaTotal, 3), nlc(band.Ri, band.Ro),
                z.Overlap > 0 ? nlc(z.Ai, z.Ao) + "（" + Fmt(z.AreaAllowed, 3) + " mm²）" : BearingHousingGeometryText.T("bhk.stop.none"));
            var rows = new List<Draft>();
            // Contact outside the band fails. When the outside rule is known the row is plain;
            // when it is unknown the row gates. The field is the opening when any outside zone
            // lies inside the band's inner radius, otherwise the bearing's outer key.
            if (z.Outside.Count > 0)
            {
                bool known = band.Outside != BearingHousingOutsideBand.Unknown;
                var names = string.Join("、", z.Outside.Select(o =>
                    BearingHousingGeometryText.T(o.Ro <= band.Ri + Eps9 ? "bhk.stop.inner" : "bhk.stop.outer", nlc(o.Ri, o.Ro))));
                rows.Add(known
                    ? Fail("contactForbidden", BearingHousingGeometryText.T("bhk.contactForbidden",
                        head, names, Fmt(z.AreaOutside, 3)), z.Outside.Any(o => o.Ro <= band.Ri + Eps9) ? field : (brgEnd + ".ro"))
                        with { Subject = side, Zones = z, Value = z.AreaOutside }
                    : Fail("contactOutUnk", BearingHousingGeometryText.T("bhk.contactOutUnk",
                        head, names, Fmt(z.AreaOutside, 3)), brgEnd + ".out")
                        with { Gate = true, Subject = side, Zones = z, Value = z.AreaOutside });
            }
            // Low overlap fails. Ok is emitted only when the overlap is sufficient and no contact
            // lies outside, so a stop gives an Ok row or one or two Fail rows.
            if (z.Overlap < OverlapMin - Eps9)
                rows.Add(Fail("overlapLow", BearingHousingGeometryText.T("bhk.overlapLow",
                    side, Fmt(Math.Max(0, z.Overlap), 3), Js(OverlapMin)), field) with { Subject = side, Zones = z, Value = z.Overlap });
            else if (z.Outside.Count == 0)
                rows.Add(Ok("stopOk", BearingHousingGeometryText.T("bhk.stopOk",
                    side, nlc(z.Ci, z.Co), nlc(band.Ri, band.Ro), Fmt(z.Overlap, 3), Fmt(z.AreaTotal, 3))) with { Subject = side, Zones = z, Value = z.AreaTotal });
            return rows;
        });
    }

    /// <summary>
    /// Radial range text; nld is the same with a Y prefix for axial ranges.
    /// </summary>
    static string nlc(double a, double b) => Fmt(a, 3) + "…" + Fmt(b, 3);
    static string nld(double a, double b) => "Y " + Fmt(a, 3) + "…" + Fmt(b, 3);

    static void Tolerance(Ctx x)
    {
        var c = x.C;
        x.Add("f.tol", BearingHousingCheckLayer.F, [..Bd, ..Fd2, "brg.eD", "brg.eB"], () =>
        {
            if (!x.BOk) return One(null);
            var rows = new List<Draft>();
            // Each known tolerance is reported separately, and a note lists whichever are missing.
            double? ed = c.Bearing.ErrorD, eb = c.Bearing.ErrorB;
            if (ed is { } e)
                rows.Add(Info("tolD", BearingHousingGeometryText.T("bhk.tolD",
                    Fmt(e, 3), Fmt(c.Cd - e, 3), Fmt(c.Cd + e, 3))));
            // The width tolerance is judged only when Lstop is known, so a known eB with an
            // unknown Lstop gives no B row.
            if (eb is { } e2 && c.Lstop is { } lstop)
            {
                // rem is the room left for the widest bearing and worst the room for the
                // narrowest. Example: Lstop 8, B 8, eB 0.05 gives rem −0.05 and worst 0.05.
                double rem = lstop - (c.B + e2), worst = lstop - (c.B - e2);
                // The warning fires only when the nominal gap is fine but the widest bearing would
                // conflict; a NaN nominal gap falls to Info.
                if (rem < -NumEps && (c.GAxial ?? Double.NaN) >= -NumEps)
                    rows.Add(Warn("axialMaybe", BearingHousingGeometryText.T("bhk.axialMaybe", Fmt(e2, 3), Fmt(rem, 3), Fmt(worst, 3)), "brg.eB") with { Value = rem });
                else
                    rows.Add(Info("tolB", BearingHousingGeometryText.T("bhk.tolB", Fmt(e2, 3), Fmt(rem, 3), Fmt(worst, 3))) with { Value = rem });
            }
            if (ed is null || eb is null)
                rows.Add(Info("tolUnk", BearingHousingGeometryText.T("bhk.tolUnk",
                    BearingHousingGeometryText.T(ed is null && eb is null ? "bhk.tolUnk.DB"
                        : ed is null ? "bhk.tolUnk.D" : "bhk.tolUnk.B"))));
            return rows;
        });
    }

    static void Shaft(Ctx x)
    {
        var c = x.C;
        // The dependency list grows with the retainer and S03 front-shoulder keys, because their
        // surfaces become shaft segments.
        string[] deps = Keys(["env.shaft.d", "env.shaft.L", "env.shaft.y0", "sh.dO", "sh.ch", "sh.t"],
            c.RetainerOn ? ["ret.dO", "ret.ch", "ret.t", "ret.gF", "ret.pN"] : Array.Empty<string>(),
            x.S == BearingHousingStructure.S03 ? ["fs.dO", "fs.ch", "fs.t"] : Array.Empty<string>());
        x.Add("f.shaft", BearingHousingCheckLayer.F, deps, () =>
        {
            var sh=x.Input.Shaft;
            // With no shaft only one Info row is emitted.
            if(!sh.Use) return One(Info("shaftOff", BearingHousingGeometryText.T("bhk.shaftOff")));
            double R=sh.D/2;
            double a0=sh.Y0, b0=sh.Y0+sh.L;
            var segs=new List<ShaftSeg>();
            // Housing bore segments count as material the shaft must clear; they are added only
            // when the bearing resolved.
            if(x.BOk) foreach(var s in BearingHousingProfile.Of(c).Segments)
                segs.Add(new ShaftSeg(ZoneName(s.Zone),s.Y0,s.Y1,s.R0,s.R1,true,false));
            if(c.RetainerOn)
            {
                // The retainer adds a chamfer cone starting at RetY0 − RetNose, running from
                // radius RetR + ch down to RetR, then its plain opening up to RetY1. The chamfer
                // is clamped to [0, nose length or thickness].
                double rw=c.RetY0-c.RetNose, ch=Math.Max(0,Math.Min(c.RetChamfer,c.RetNose>Eps9?c.RetNose:c.RetT));
                segs.Add(new ShaftSeg(BearingHousingGeometryText.T("bhk.seg.retChamfer"), rw, rw+ch, c.RetR+ch, c.RetR, true, false));
                segs.Add(new ShaftSeg(BearingHousingGeometryText.T("bhk.seg.retOpen"), rw+ch, c.RetY1, c.RetR, c.RetR, true, false));
            }
            // The bearing bore over 0…B is flagged Bearing rather than Material, so it gets its
            // own rules below.
            if(x.BOk) segs.Add(new ShaftSeg(BearingHousingGeometryText.T("bhk.seg.bearingBore"), 0, c.B, c.InnerR, c.InnerR, false, true));

            // minBrg is the smallest gap over material segments, n counts segments the shaft
            // overlaps, and levels collects shaft-end notes.
            var rows=new List<Draft>(); double minBrg=Double.PositiveInfinity; int n=0;
            var levels=new List<string>();
            // Segments shorter than Eps9 are dropped, which also keeps RadiusAt from dividing by
            // zero.
            foreach(var q in segs.Where(q=>q.Y1-q.Y0>Eps9))
            {
                // Each segment is clipped to the shaft span [a0, b0].
                double y0=Math.Max(q.Y0,a0), y1=Math.Min(q.Y1,b0);
                if(y1-y0>Eps9)
                {
                    n++;
                    // worst = smaller remaining (radial) gap = tighter.
                    double worst=Math.Min(q.RadiusAt(y0),q.RadiusAt(y1));
                    double gap=worst-R;
                    if(q.Bearing)
                    {
                        // In the bearing bore only a shaft larger than the bore fails; a flush fit
                        // or a gap is Info, so it never blocks shaftOk.
                        rows.Add(gap<-NumEps
                            ? Fail("shaftHit",BearingHousingGeometryText.T("bhk.shaftHit",
                                Fmt(2*R,3),Fmt(2*c.InnerR,3),nld(y0,y1)),"env.shaft.d")
                                with{Value=gap,Subject=q.Name}
                            : Info("shaftBrg", BearingHousingGeometryText.T("bhk.shaftBrg",
                                nld(y0,y1),
                                gap<=NumEps ? BearingHousingGeometryText.T("bhk.shaftBrg.flush")
                                    : BearingHousingGeometryText.T("bhk.shaftBrg.gap", Fmt(gap,3))))
                                with{Value=gap,Subject=q.Name});
                    }
                    else
                    {
                        // Material needs a positive gap: flush fails, and gaps up to NearTol warn.
                        // Example: shaft R 5 and bore radius 5.015 give gap 0.015, which warns as
                        // shaftNear.
                        minBrg=Math.Min(minBrg,gap);
                        if(gap<NumEps) rows.Add(Fail("shaftHit",BearingHousingGeometryText.T("bhk.shaftHit.2",
                            q.Name,nld(y0,y1),Fmt(worst,3),Fmt(R,3)),"env.shaft.d")
                            with{Value=gap,Subject=q.Name});
                        else if(gap<=NearTol) rows.Add(Warn("shaftNear",BearingHousingGeometryText.T("bhk.shaftNear",
                            q.Name,Fmt(gap,3),Js(NearTol),nld(y0,y1)),"env.shaft.d")
                            with{Value=gap,Subject=q.Name});
                    }
                }
                else if(q.Material&&Math.Abs(y1-y0)<=Eps9)
                {
                    // The clip has collapsed to a point, meaning a shaft end lies at a segment
                    // end. The point is noted only if the shaft is wider than the segment there
                    // and it ends where the segment starts or starts where it ends.
                    double t=y0;
                    double r=Math.Min(q.RadiusAt(Math.Min(Math.Max(t,q.Y0),q.Y1)),Double.PositiveInfinity);
                    if(R>r+NumEps && ((t==q.Y0 && Math.Abs(b0-t)<=Eps9)||(t==q.Y1 && Math.Abs(a0-t)<=Eps9)))
                        levels.Add(BearingHousingGeometryText.T("bhk.shaftEnd.at",q.Name,Fmt(t,3)));
                }
            }
            // Shaft-end notes are added after all segment rows.
            foreach(var l in levels) rows.Add(Info("shaftEnd",BearingHousingGeometryText.T("bhk.shaftEnd",l)));
            // With no overlap at all the shaft is clear; otherwise shaftOk is added only when no
            // Fail or Warn row exists, with minBrg attached when any material segment was met.
            if(n==0) rows.Add(Ok("shaftClear",BearingHousingGeometryText.T("bhk.shaftClear",nld(a0,b0))));
            else if(!rows.Any(d=>d.State is BearingHousingCheckState.Fail or BearingHousingCheckState.Warn))
                rows.Add(Ok("shaftOk",BearingHousingGeometryText.T("bhk.shaftOk",Fmt(2*R),nld(a0,b0),
                    Double.IsFinite(minBrg)?BearingHousingGeometryText.T("bhk.shaftOk.min",Fmt(minBrg,3)):string.Empty))
                    with{Value=Double.IsFinite(minBrg)?minBrg:null});
            return rows;
        });
    }

    /// <summary>
    /// Zone label lookup; any value not listed, including FrontShoulderChamfer, falls to the last
    /// label.
    /// </summary>
    static string ZoneName(BearingHousingBoreZone z) => z switch
    {
        BearingHousingBoreZone.Shoulder           => BearingHousingGeometryText.T("bhk.zone.Shoulder"),
        BearingHousingBoreZone.ShoulderChamfer    => BearingHousingGeometryText.T("bhk.zone.ShoulderChamfer"),
        BearingHousingBoreZone.Seat               => BearingHousingGeometryText.T("bhk.zone.Seat"),
        BearingHousingBoreZone.Lip                => BearingHousingGeometryText.T("bhk.zone.Lip"),
        BearingHousingBoreZone.Entry              => BearingHousingGeometryText.T("bhk.zone.Entry"),
        BearingHousingBoreZone.FrontShoulder      => BearingHousingGeometryText.T("bhk.zone.FrontShoulder"),
        _ => BearingHousingGeometryText.T("bhk.zone.FrontShoulderChamfer"),
    };

    static void Wall(Ctx x)
    {
        var c = x.C;
        // Below WallMin fails, below WallTarget is Info, and anything else gives no row. Example:
        // 3.5 gives wallLow.
        x.Add("g.wall", BearingHousingCheckLayer.G, ["seat.w"], () =>
            One(c.Wall < WallMin - Eps9
                ? Fail("wallThin", BearingHousingGeometryText.T("bhk.wallThin", Fmt(c.Wall), Js(WallMin), Js(WallTarget)), "seat.w") with { Value = c.Wall }
                : c.Wall < WallTarget - Eps9
                    ? Info("wallLow", BearingHousingGeometryText.T("bhk.wallLow", Fmt(c.Wall))) with { Value = c.Wall }
                    : null));
    }

    static void EntryChamfer(Ctx x)
    {
        var c = x.C;
        // S03 has no entry-chamfer check.
        if (x.S == BearingHousingStructure.S03) return;
        x.Add("g.ch", BearingHousingCheckLayer.G,
            Keys(["seat.L", "seat.cA", "seat.cR", "seat.w"], c.LipOn ? ["seat.lip.L", "seat.lip.h"] : Array.Empty<string>()),
            () =>
        {
            // The collection may hold nulls; Ctx.Add skips them, so each condition gives at most
            // one row. Axial chamfer plus lip length must stay below L, and the radial chamfer
            // below the wall.
            return
            [
                c.ChamferA+c.LipL>=c.L-Eps9
                    ? Fail("chOver", BearingHousingGeometryText.T("bhk.chOver.entry", c.LipOn ? BearingHousingGeometryText.T("bhk.chOver.lip") : string.Empty), "seat.cA") with { Value = c.ChamferA+c.LipL }
                    : null,
                c.ChamferR>=c.Wall-Eps9
                    ? Fail("chOver", BearingHousingGeometryText.T("bhk.chOver.entryR", Fmt(c.ChamferR), Fmt(c.Wall)), "seat.cR") with { Value = c.ChamferR }
                    : null,
            ];
        });
    }

    static void BaseChecks(Ctx x)
    {
        var c = x.C;
        // S02 is the flange variant and has no base, so none of the base checks apply.
        if (x.S == BearingHousingStructure.S02) return;
        x.Add("g.hc", BearingHousingCheckLayer.G, ["base.Hc", "base.T", "fit.dD", "brg.D", "seat.w"],
            () =>
        {
            if (!x.BOk) return One(null);
            // Hc − Rs is the height of the bore bottom; below BaseT the bore would cut into the
            // plate, which is a hard failure. Example: Hc 20, Rs 11, T 5 gives 4, so it passes.
            double shaft=c.Hc-c.Rs-c.BaseT;
            if(shaft<-NumEps)
                return One(Fail("hcLow",BearingHousingGeometryText.T("bhk.hcLow",Fmt(c.Hc),Fmt(c.Hc-c.Rs,3),Fmt(c.BaseT)),"base.Hc")
                    with {Hard=true,Value=shaft});
            // Only when the bore clears the plate is the material below the bore held to EdgeMin.
            return One(c.Hc-c.Rs<EdgeMin-Eps9
                ? Fail("wallThin",BearingHousingGeometryText.T("bhk.wallThin.2",Fmt(c.Hc-c.Rs,3),Js(EdgeMin)),"base.Hc")
                    with { Value = c.Hc - c.Rs }
                : null);
        });
        x.Add("g.foot", BearingHousingCheckLayer.G, Keys(["base.W", "base.D", "base.yc", "base.web", "base.rf", "sh.t", "seat.L"], x.S==BearingHousingStructure.S03?["fs.t"]:Array.Empty<string>()),
            () =>
        {
            var rows=new List<Draft>();
            // Half the web plus the root fillet must fit within half the base width; the field
            // blames the fillet when one exists.
            double rmax=c.BaseWeb/2+c.BaseRootFillet;
            if(rmax>c.BaseW/2+Eps9)
                rows.Add(Fail("filletOver",BearingHousingGeometryText.T("bhk.filletOver",Fmt(rmax),Fmt(c.BaseW/2)),
                    c.BaseRootFillet>0?"base.rf":"base.web") with {Value=rmax});
            // 支柱は基礎の外周の内側（外周突出を出さない）
            double baseY0=c.BaseYc-c.BaseD/2, baseY1=c.BaseYc+c.BaseD/2;
            // The housing's axial extent [Y0, Y1] must lie inside the base depth centred on
            // BaseYc, for example −10…10 for D 20 and Yc 0.
            if(c.Y0<baseY0-Eps9||c.Y1>baseY1+Eps9)
                rows.Add(Fail("footShort",BearingHousingGeometryText.T("bhk.footShort",Fmt(baseY0),Fmt(baseY1),Fmt(c.Y0),Fmt(c.Y1)),"base.D"));
            return rows;
        });
        x.Add("g.mnt", BearingHousingCheckLayer.G, Keys(["base.W", "base.D", "base.yc", "mnt.px", "mnt.py", "mnt.hd", "mnt.cbH", "base.web", "base.rf", "sh.t", "seat.L", "base.T"], c.MountCbH>Eps9?["mnt.cbD"]:Array.Empty<string>()),
            () =>
        {
            var rows=new List<Draft>();
            var mounts=BearingHousingMechanics.MountPoints(c);
            // A hole's clearance radius is the larger of the through hole and any counterbore.
            double clr=Math.Max(c.MountHoleD/2,c.MountCbH>Eps9?c.MountCbD/2:0);
            // A counterbore as deep as the plate fails.
            if(c.MountCbH>=c.BaseT-Eps9)
                rows.Add(Fail("cbOver",BearingHousingGeometryText.T("bhk.cbOver",Fmt(c.MountCbH),Fmt(c.BaseT)),"mnt.cbH") with {Value=c.MountCbH});
            foreach(var p in mounts)
            {
                // Edge margin is taken separately across the width and along the depth, and the
                // smaller governs. The message variant changes when it is negative, and the field
                // names the direction that governs.
                double me=c.BaseW/2-Math.Abs(p.X)-clr;
                double mem=c.BaseD/2-Math.Abs(p.V-c.BaseYc)-clr;
                double m=Math.Min(me,mem);
                if(m<EdgeMin-Eps9)
                    rows.Add(Fail("edgeThin",BearingHousingGeometryText.T(m<0?"bhk.edgeThin.out":"bhk.edgeThin",p.Key,Fmt(m,3),Js(EdgeMin)),me<mem?"mnt.px":"mnt.py")
                        with { Value = m, Subject = p.Key });
                double minWeb=c.BaseWeb/2+c.BaseRootFillet;
                // A hole whose axial span overlaps the housing must sit outside the web and
                // fillet; Value is how far it intrudes.
                if(p.V+clr>c.Y0 && p.V-clr<c.Y1 && Math.Abs(p.X)-clr<minWeb-Eps9)
                    rows.Add(Fail("holeUnderWeb",BearingHousingGeometryText.T("bhk.holeUnderWeb",p.Key,Fmt(Math.Abs(p.X)-clr,3),Fmt(minWeb,3)),"mnt.px")
                        with { Value = Math.Abs(p.X)-clr-minWeb, Subject = p.Key });
            }
            // Each pair of holes is checked once; the ligament is the centre distance minus two
            // clearance radii, for example 30 − 2 × 3.3 = 23.4.
            for(int i=0;i<mounts.Count;i++) for(int j=i+1;j<mounts.Count;j++)
            {
                var m=Hypot(mounts[i].X-mounts[j].X,mounts[i].V-mounts[j].V)-2*clr;
                if(m<EdgeMin-Eps9)
                    rows.Add(Fail("holeHole",BearingHousingGeometryText.T("bhk.holeHole",mounts[i].Key,mounts[j].Key,Fmt(m,3),Js(EdgeMin)),"mnt.py")
                        with { Value = m, Subject = mounts[i].Key + "／" + mounts[j].Key });
            }
            return rows;
        });
    }

    static void FlangeChecks(Ctx x)
    {
        var c = x.C;
        // Only S02 has a flange.
        if (x.S != BearingHousingStructure.S02) return;
        x.Add("g.fl", BearingHousingCheckLayer.G, ["fl.W", "fl.H", "fl.rc", "fl.t", "sh.t", "seat.L", "seat.w", "fit.dD", "brg.D"], () =>
        {
            if (!x.BOk) return One(null);
            var rows = new List<Draft>();
            // The corner radius can be at most half the shorter side; exceeding it is a hard
            // failure.
            double rMax = Math.Min(c.FlangeW, c.FlangeH) / 2;
            if (c.FlangeRc > rMax + Eps9)
                rows.Add(Fail("flRcOver", BearingHousingGeometryText.T("bhk.flRcOver", Fmt(c.FlangeRc), Fmt(rMax)),
                    "fl.rc") with { Hard = true, Value = c.FlangeRc });
            // The flange must reach Rb on its shorter side, and that side's key is blamed.
            if (rMax < c.Rb - Eps9)
                rows.Add(Fail("flSmall", BearingHousingGeometryText.T("bhk.flSmall",
                    Fmt(rMax), Fmt(c.Rb, 3)), c.FlangeW < c.FlangeH ? "fl.W" : "fl.H") with { Value = rMax - c.Rb });
            // The flange may not be thinner than the shoulder, and its far face FlangeY1 may not
            // pass L.
            if (c.FlangeT < c.ShoulderT - Eps9)
                rows.Add(Fail("flThin", BearingHousingGeometryText.T("bhk.flThin",
                    Fmt(c.FlangeT), Fmt(c.ShoulderT)), "fl.t") with { Value = c.FlangeT });
            if (c.FlangeY1 > c.L + Eps9)
                rows.Add(Fail("flLong", BearingHousingGeometryText.T("bhk.flLong",
                    Fmt(c.FlangeY1), Fmt(c.L)), "fl.t") with { Value = c.FlangeY1 - c.L });
            return rows;
        });
        // twoHoles is the negation of FlangeTwoHoles, and only when it is true does fl.pz join the
        // dependencies.
        bool twoHoles=!c.FlangeTwoHoles;
        bool hasCb=c.MountCbH>Eps9;
        x.Add("g.fle", BearingHousingCheckLayer.G, Keys(["fl.W", "fl.H", "fl.rc", "fl.px", "mnt.hd", "mnt.cbH"], twoHoles ? ["fl.pz"] : Array.Empty<string>(), hasCb ? ["mnt.cbD"] : Array.Empty<string>()),
            () =>
        {
            var rows=new List<Draft>();
            double rMax=Math.Min(c.FlangeW,c.FlangeH)/2;
            // An invalid corner radius is already a hard failure in g.fl, and RoundedRect would
            // throw on it, so this check gives no rows then.
            if(c.FlangeRc>rMax+Eps9) return One(null);
            double clr=c.MountHoleD/2, cbclr=hasCb?c.MountCbD/2:clr;
            var o=RoundedRect(c.FlangeW,c.FlangeH,c.FlangeRc,ArcTol);
            foreach(var p in BearingHousingMechanics.MountPoints(c))
            {
                double d=DistToPoly(p.X,p.V,o);
                // Distance to the outline is made signed, positive inside, then the larger of the
                // hole and counterbore radii is subtracted to give the edge margin.
                double m=(InPolygon(p.X,p.V,o)?d:-d)-Math.Max(clr,cbclr);
                if(m<EdgeMin-Eps9)
                    rows.Add(Fail("edgeThin",BearingHousingGeometryText.T("bhk.edgeThin.2",p.Key,Fmt(m,3),Js(EdgeMin)),"fl.px")
                        with { Value = m, Subject = p.Key });
            }
            return rows;
        });
        x.Add("g.flb", BearingHousingCheckLayer.G, Keys(["fl.px"], twoHoles ? ["fl.pz"] : Array.Empty<string>(), ["mnt.hd", "mnt.cbH", "fl.t", "sh.t", "sh.dO", "sh.ch", "fit.dD", "brg.D"], hasCb ? ["mnt.cbD"] : Array.Empty<string>()),
            () =>
        {
            if (!x.BOk) return One(null);
            var rows=new List<Draft>();
            double clr=c.MountHoleD/2, cbclr=hasCb?c.MountCbD/2:clr;
            var band=BearingHousingProfile.Of(c).Segments;
            // A counterbore as deep as the flange fails.
            if(c.MountCbH>=c.FlangeT-Eps9)
                rows.Add(Fail("cbOver",BearingHousingGeometryText.T("bhk.cbOver.2"),"mnt.cbH") with {Value=c.MountCbH});
            foreach(var p in BearingHousingMechanics.MountPoints(c))
            {
                double rad=Hypot(p.X,p.V);
                // The through hole runs from Y0 up to the counterbore floor, and the counterbore
                // from there to the flange face. Each part is tested against the largest bore
                // radius over its own span.
                double yUnder = c.FlangeY1 - (hasCb ? c.MountCbH : 0);
                double needCap=nle(c.Y0, yUnder, band);
                double needCb=hasCb?nle(c.FlangeY1-c.MountCbH, c.FlangeY1, band):0;
                // Wall between hole and bore for each part; the counterbore part counts only when
                // one exists. Example: rad 20, clr 1.7, bore 12 gives 6.3.
                double drop=rad-clr-needCap;
                double cbdrop=hasCb?rad-cbclr-needCb:Double.PositiveInfinity;
                double m=Math.Min(drop,cbdrop);
                // The diagnostic record keeps the radius, bore radius and axial span of whichever
                // part governs, the through hole on a tie.
                var hInfo=new BearingHousingParallelHole(rad, m==drop?clr:cbclr, m==drop?needCap:needCb,
                    m, m==drop?c.Y0:c.FlangeY1-c.MountCbH, m==drop?yUnder:c.FlangeY1);
                // A negative margin means the hole breaks into the bore; below EdgeMin the wall is
                // thin; both are diagnostic fails, and a passing hole still gets an Ok row.
                if(m<-NumEps)
                    rows.Add(Fail("holeBreak",BearingHousingGeometryText.T("bhk.holeBreak",
                        p.Key,Fmt(-m,3),Fmt(rad,3),Fmt(m==drop?clr:cbclr,3),Fmt(m==drop?needCap:needCb,3)),"fl.px")
                        with { Diag = true, Value = m, Subject = p.Key, ParallelHole = hInfo });
                else if(m<EdgeMin-Eps9)
                    rows.Add(Fail("holeWall",BearingHousingGeometryText.T("bhk.holeWall",p.Key,Fmt(m,3),Js(EdgeMin),Fmt(rad,3)),"fl.px")
                        with { Diag = true, Value = m, Subject = p.Key, ParallelHole = hInfo });
                else
                    rows.Add(
                        Ok("holeBore",BearingHousingGeometryText.T("bhk.holeBore",p.Key,Fmt(m,3),Fmt(rad,3))) with
                            { Value = m, Subject = p.Key, ParallelHole = hInfo }
                    );
            }
            return rows;
        });
    }

    static void RetainerGeometry(Ctx x)
    {
        var c = x.C;
        // Retainer hole checks run only with a retainer; S02 adds pocket and flange dependencies.
        if (!c.RetainerOn) return;
        bool s02 = x.S == BearingHousingStructure.S02;
        x.Add("g.ret", BearingHousingCheckLayer.G, Keys(["ret.x", "ret.r", "ret.hd", "fit.dD", "brg.D", "seat.w", "seat.cR"],
                s02 ? ["ret.pk", "ret.pc", "fl.t", "fl.W", "fl.H", "fl.px", "fl.pz", "mnt.hd", "sh.dO", "sh.ch"] : Array.Empty<string>()),
            () =>
        {
            if (!x.BOk) return One(null);
            List<Draft> rows = [];
            var hw=c.Hardware;
            double hr=c.RetHoleD/2;
            // Material from the retainer hole to the ear edge must reach EdgeMin.
            if(c.RetEarR-hr<EdgeMin-Eps9)
                rows.Add(Fail("edgeThin",BearingHousingGeometryText.T("bhk.edgeThin.3",Fmt(c.RetEarR-hr,3),Js(EdgeMin)),"ret.r") with {Value=c.RetEarR-hr});
            // The hole must be larger than the screw diameter, and Value is the clearance.
            if (c.RetHoleD <= hw.ScrewD + Eps9)
                rows.Add(Fail("shankHole", BearingHousingGeometryText.T("bhk.shankHole",
                    Fmt(c.RetHoleD), Js(hw.ScrewD)), "ret.hd") with { Value = c.RetHoleD - hw.ScrewD });
            if (x.S == BearingHousingStructure.S01)
            {
                // For S01 the wall runs from the hole to the outer edge of the entry chamfer at Rs
                // + ChamferR; a negative value is a break, a small one a thin wall.
                double stop=c.Rs+c.ChamferR;
                double lip=c.RetX-hr-stop;
                if(lip<EdgeMin-Eps9)
                    rows.Add(Fail(lip<0?"holeBreak":"holeWall",BearingHousingGeometryText.T("bhk.retBore",Fmt(lip,3),Js(EdgeMin)),"ret.x")
                        with { Diag = true, Value = lip });
            }
            if (s02)
            {
                // For S02 the screw shank must stay clear of Rb by at least NearTol.
                double boss = c.RetX - hw.ScrewD/2 - c.Rb;
                if (boss < NearTol)
                    rows.Add(Fail("retShankBoss", BearingHousingGeometryText.T("bhk.retShankBoss",
                        Fmt(boss, 3), Fmt(hw.ScrewD/2), Fmt(c.Rb, 3)), "ret.x") with { Value = boss });
                // The corner radius is clamped to the feasible range before building the outline,
                // so RoundedRect does not throw here.
                double rc=Math.Min(c.FlangeRc,Math.Min(c.FlangeW,c.FlangeH)/2);
                var o=RoundedRect(c.FlangeW,c.FlangeH,rc>Eps9?rc:0,ArcTol);
                // The nut pocket width is the nut's across-flats size plus clearance.
                double pocketW=hw.NutAf+c.RetPocketClear;
                double edge=DistToPoly(c.RetX,0,o)-hr;
                // The pocket edge margin is measured only along X, from the pocket side to the
                // flange's side edge.
                double pocketEdge=c.FlangeW/2-c.RetX-pocketW/2;
                if(edge<EdgeMin-Eps9)
                    rows.Add(Fail("edgeThin",BearingHousingGeometryText.T("bhk.edgeThin.4",Fmt(edge,3),Js(EdgeMin)),"ret.x") with {Value=edge});
                if(pocketEdge<FloorMin-Eps9)
                    rows.Add(Fail("pocketEdge",BearingHousingGeometryText.T("bhk.pocketEdge",Fmt(pocketEdge,3),Js(FloorMin)),"ret.x") with {Value=pocketEdge});
                // The pocket must leave FloorMin of flange below it and be at least as deep as the
                // nut is tall.
                double floor=c.FlangeT-c.RetPocket;
                if(floor<FloorMin-Eps9)
                    rows.Add(Fail("pocketFloor",BearingHousingGeometryText.T("bhk.pocketFloor",Fmt(floor,3),Js(FloorMin)),"ret.pk") with {Value=floor});
                if(c.RetPocket<hw.NutH-Eps9)
                    rows.Add(Fail("pocketShallow",BearingHousingGeometryText.T("bhk.pocketShallow",Fmt(c.RetPocket),Js(hw.NutH)),"ret.pk") with {Value=c.RetPocket});
                // Material from the pocket's inner side to the shoulder opening and chamfer must
                // reach FloorMin.
                double stop=c.RetX-pocketW/2-(c.ShoulderR+c.ShoulderChamfer);
                if(stop<FloorMin-Eps9)
                    rows.Add(Fail("pocketBore",BearingHousingGeometryText.T("bhk.pocketBore",
                        Fmt(stop,3),Js(FloorMin)),"ret.x") with {Value=stop});
                // pocketW / √3 is the corner radius of a regular hexagon with that across-flats
                // width; the larger of it and the mount hole radius is used.
                double pclr=Math.Max(c.MountHoleD/2,pocketW/Math.Sqrt(3));
                foreach(var p in BearingHousingMechanics.MountPoints(c))
                {
                    // Retainer holes sit at (±RetX, 0); each mount point is checked against the
                    // nearer one.
                    double dP = Hypot(p.X - c.RetX, p.V) - hr - pclr;
                    double dP2 = Hypot(p.X + c.RetX, p.V) - hr - pclr;
                    double mP = Math.Min(dP, dP2);
                    if(mP < EdgeMin - Eps9)
                        rows.Add(Fail("holeHole", BearingHousingGeometryText.T("bhk.holeHole.2",
                            p.Key, Fmt(mP, 3), Js(EdgeMin)), "ret.x") with { Value = mP, Subject = p.Key });
                }
            }
            return rows;
        });
    }

    static void SplitEars(Ctx x)
    {
        var c = x.C;
        // Only S03 has split ears.
        if (x.S != BearingHousingStructure.S03) return;
        x.Add("g.ear", BearingHousingCheckLayer.G, ["sp.xo", "sp.xh", "sp.hd", "sp.h", "sp.g", "base.Hc", "base.T",
            "fit.dD", "brg.D", "seat.w", "sh.t", "seat.L", "fs.t"], () =>
        {
            if (!x.BOk) return One(null);
            List<Draft> rows = [];
            var hw=c.Hardware;
            double hr=c.SplitHoleD/2;
            // a is the ear material outside the hole, bb the material between the hole and Rb, and
            // t half the housing length less the hole radius.
            double a=c.SplitXo-c.SplitXh-hr;
            double bb=c.SplitXh-hr-c.Rb;
            double t=(c.Y1-c.Y0)/2-hr;
            // An ear that does not reach past Rb is a hard failure.
            if (c.SplitXo <= c.Rb + Eps9)
                rows.Add(Fail("earNone", BearingHousingGeometryText.T("bhk.earNone", Fmt(c.SplitXo), Fmt(c.Rb, 3)), "sp.xo") with { Hard = true, Value = c.SplitXo - c.Rb });
            // A hole reaching inside Rb is a hard failure. Otherwise the smallest of a, bb and t
            // must reach EdgeMin, with the field set by comparing only a and bb.
            if (bb<-NumEps)
                rows.Add(Fail("earHoleIn",BearingHousingGeometryText.T("bhk.earHoleIn",Fmt(c.SplitXh-hr,3),Fmt(c.Rb,3)),"sp.xh")
                    with{Hard=true,Value=bb});
            else
            {
                double m=Math.Min(a,Math.Min(bb,t));
                if(m<EdgeMin-Eps9)
                    rows.Add(Fail("edgeThin",BearingHousingGeometryText.T("bhk.edgeThin.5",Fmt(m,3),Js(EdgeMin),Fmt(a),Fmt(bb),Fmt(t)),a<bb?"sp.xo":"sp.xh")
                        with { Value = m });
            }
            if (c.SplitHoleD <= hw.ScrewD + Eps9)
                rows.Add(Fail("shankHole", BearingHousingGeometryText.T("bhk.shankHole.2", Fmt(c.SplitHoleD), Js(hw.ScrewD)), "sp.hd") with { Value = c.SplitHoleD - hw.ScrewD });
            // A negative split gap is a hard overlap, a positive gap warns, and zero is Info; each
            // case gives exactly one row.
            double g = c.SplitGap;
            if(g<-NumEps) rows.Add(Fail("splitOverlap",BearingHousingGeometryText.T("bhk.splitOverlap",Fmt(g,3)),"sp.g")
                with{Hard=true,Value=g});
            else if(g>NumEps) rows.Add(Warn("splitGap",BearingHousingGeometryText.T("bhk.splitGap",Fmt(g,3),Fmt(c.Ds,3),Fmt(g,3)),"sp.g")
                with{Value=g});
            else rows.Add(Info("splitZero",BearingHousingGeometryText.T("bhk.splitZero")) with { Value = g });
            // Height between the base plate and the base-side ear must fit the nut plus
            // NutDropClearance. Example: Hc 30, ear 8, T 5 gives 17 against 2.4 + 0.5.
            double engage=c.Hc-c.SplitEarH-c.BaseT;
            if(engage<hw.NutH+NutDropClearance-Eps9)
                rows.Add(Fail("nutRoom",BearingHousingGeometryText.T("bhk.nutRoom",Fmt(engage,3),Js(hw.NutH),Js(NutDropClearance)),"sp.h")
                    with{Value=engage});
            return rows;
        });
    }

    /// <summary>原点を中心とした角丸矩形を反時計回りの頂点列で返します。角丸外周の幾何層内部検査に使います。</summary>
    public static IReadOnlyList<(double X,double Y)> RoundedRect(double w, double h, double rc, double tol)
    {
        // Non-finite or non-positive sizes throw, as does a corner radius outside 0…min(w,h)/2
        // plus Eps9.
        if (!double.IsFinite(w) || !double.IsFinite(h) || !(w > 0) || !(h > 0))
            throw new ArgumentOutOfRangeException(nameof(w),
                "法兰轮廓尺寸必须为正的有限数（W " + Fmt(w, 3) + "、H " + Fmt(h, 3) + "）");
        if (!double.IsFinite(rc) || rc < 0 || rc > Math.Min(w, h) / 2 + Eps9)
            throw new ArgumentOutOfRangeException(nameof(rc), "法兰圆角 "
                + Fmt(rc, 3) + " 超出可行域 0…" + Fmt(Math.Min(w, h) / 2, 3) + "（不截小）");
        // A negligible radius gives the four plain corners, counter-clockwise from bottom-left.
        if (!(rc > Eps9))
            return new (double, double)[] { (-w / 2, -h / 2), (w / 2, -h / 2), (w / 2, h / 2), (-w / 2, h / 2) };
        // Each quarter arc gets at least two steps, a quarter of the full-circle segment count for
        // this radius and tolerance.
        int per = Math.Max(2, (int)Math.Ceiling(BearingHousingMechanics.CircleSegments(rc, tol) / 4.0));
        (double Cx, double Cy, int Base)[] centers =
        {
            (w / 2 - rc,  h / 2 - rc, 0),
            (-w / 2 + rc,  h / 2 - rc, 1),
            (-w / 2 + rc, -h / 2 + rc, 2),
            (w / 2 - rc, -h / 2 + rc, 3),
        };
        var pts = new List<(double X,double Y)>();
        // Arc centres run quadrant I, II, III, IV with base angles 0, π/2, π and 3π/2, so the
        // points go counter-clockwise.
        foreach (var (cx, cy, b0) in centers)
            for (int i = 0; i <= per; i++)
            {
                double a = (b0 + (double)i / per) * Math.PI / 2;
                var p = (cx + rc * Math.Cos(a), cy + rc * Math.Sin(a));
                // Both arc ends are generated, so a point within Eps9 of the last kept one is
                // dropped. Example: w 40, h 30, rc 15 makes the end of arc II and the start of arc
                // III both (−20, 0).
                if (pts.Count == 0 || Hypot(p.Item1 - pts[^1].Item1, p.Item2 - pts[^1].Item2) > Eps9) pts.Add(p);
            }
        // The closing point is removed when it repeats the first one.
        if (pts.Count > 2 && Hypot(pts[0].Item1 - pts[^1].Item1, pts[0].Item2 - pts[^1].Item2) < Eps9) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>
    /// Even-odd ray test toward +x: each edge that straddles py and crosses right of px flips the
    /// result. The straddle test keeps yj − yi non-zero in the division.
    /// </summary>
    static bool InPolygon(double px, double py, IReadOnlyList<(double X, double Y)> poly)
    {
        bool ins = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) ins = !ins;
        }
        return ins;
    }

    /// <summary>
    /// Unsigned shortest distance to the closed outline, including the edge from the last vertex
    /// back to the first; the projection is clamped to each segment and a zero-length edge is
    /// treated as a point.
    /// </summary>
    static double DistToPoly(double px, double py, IReadOnlyList<(double X, double Y)> poly)
    {
        double d = Double.PositiveInfinity;
        for (int i = 0; i < poly.Count; i++)
        {
            double ax = poly[i].X, ay = poly[i].Y, bx = poly[(i + 1) % poly.Count].X, by = poly[(i + 1) % poly.Count].Y;
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            double t = len2 < 1e-30 ? 0 : ((px - ax) * dx + (py - ay) * dy) / len2;
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            double dd = Math.Sqrt(ex * ex + ey * ey);
            if (dd < d) d = dd;
        }
        return d;
    }

    static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

    /// <summary>
    /// Intermediate verdict returned by check lambdas; with-expressions attach the optional row
    /// fields, which Ctx.Add copies into a row.
    /// </summary>
    sealed record Draft(BearingHousingCheckState State, string Code, string Message)
    {
        public string? Field { get; init; }
        public bool Gate { get; init; }
        public bool Hard { get; init; }
        public bool Diag { get; init; }
        public double? Value { get; init; }
        public string? Subject { get; init; }
        public BearingHousingParallelHole? ParallelHole { get; init; }
        public BearingHousingStopZones? Zones { get; init; }
    }

    /// <summary>
    /// Shared state for one Analytic run: the input, the chain, its structure, a cached
    /// bearing-resolved flag and the growing row list.
    /// </summary>
    sealed class Ctx
    {
        public List<BearingHousingCheckRow> Rows { get; } = [];
        public BearingHousingCheckInput Input { get; }
        public BearingHousingChain C { get; }
        public BearingHousingStructure S { get; }
        public bool BOk { get; }
        public Ctx(BearingHousingCheckInput input)
        {
            Input = input; C = input.Chain; S = input.Chain.Structure; BOk = input.Chain.Bearing.Ok;
        }
        /// <summary>
        /// Registers one check: validates its dependencies, runs the lambda and appends the
        /// resulting rows under the given id and layer.
        /// </summary>
        public void Add(string id, BearingHousingCheckLayer layer, IReadOnlyList<string> deps,
            Func<IEnumerable<Draft>> fn)
        {
            // Any dependency listed in InvalidKeys replaces the whole check with one Unknown row
            // naming every bad key, with the first as the field; the lambda is not run.
            var bad = deps.Where(Input.InvalidKeys.Contains).ToList();
            if (bad.Count > 0)
            {
                Rows.Add(new BearingHousingCheckRow { Id=id, Layer=layer,
                    State=BearingHousingCheckState.Unknown, Code="depBad",
                    Message=BearingHousingGeometryText.T("bhk.depBad",
                        string.Join("、", bad.Select(Input.LabelOf))), Field=bad[0] });
                return;
            }
            List<Draft> ds;
            // The drafts are materialised inside the try, so exceptions raised during lazy
            // enumeration are caught too. Only the three listed exception families become an
            // Unknown internal row; others propagate.
            try { ds = [.. fn()]; }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or ArithmeticException)
            {
                Rows.Add(new BearingHousingCheckRow { Id=id, Layer=layer,
                    State=BearingHousingCheckState.Unknown, Code="internal",
                    Message=BearingHousingGeometryText.T("bhk.internal", e.Message) });
                return;
            }
            // Null drafts are skipped, and Diag maps to the row's Diagnostic flag.
            foreach (var d in ds)
                if (d is not null)
                    Rows.Add(new BearingHousingCheckRow { Id=id, Layer=layer,
                        State=d.State, Code=d.Code, Message=d.Message, Field=d.Field,
                        Gate=d.Gate, Hard=d.Hard, Diagnostic=d.Diag, Value=d.Value,
                        Subject=d.Subject, ParallelHole=d.ParallelHole, Zones=d.Zones });
        }
    }

    sealed record ShaftSeg(string Name, double Y0, double Y1, double R0, double R1, bool Material, bool Bearing)
    {
        /// <summary>
        /// Linear interpolation from R0 at Y0 to R1 at Y1; Shaft filters out zero-length segments
        /// before calling it.
        /// </summary>
        public double RadiusAt(double y) => R0 + (R1 - R0) * (y - Y0) / (Y1 - Y0);
    }
}
