/*
 * Builds a snapshot of four references (plant axis, stake axis, strap and obstacle) from template
 * parameter values and a set of keys that carry field errors, and provides helpers that classify
 * and format z intervals. From reads each group by its key prefix ("r.", "k.", "t.", "ob."). A
 * value counts as usable only when the resolver reports it known and no field error names its key.
 * Ranges that are empty or inverted are dropped to null and flagged rather than thrown. The
 * remaining static methods turn intervals, segments and specs into text through resolver phrases
 * and rounding.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

using TorviNia.Core.Templates;

public sealed record PlantClipReferences(
    PlantClipAxisReference Plant,
    PlantClipAxisReference Stake,
    PlantClipStrap Strap,
    PlantClipObstacle Obstacle)
{
    /// <summary>
    /// All five keys must be usable before any strap dimension is read; if even one fails, every
    /// dimension is set to 0.0.
    /// </summary>
    private static readonly string[] StrapKeys =
        ["t.B", "t.T", "t.hw", "t.hh", "t.hl"];

    /// <summary>
    /// Throws ArgumentNullException when values or fieldErrors is null; raw is optional and is
    /// consulted only for the raw Dg text.
    /// </summary>
    public static PlantClipReferences From(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlySet<string> fieldErrors,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(fieldErrors);
        // Sane joins two checks, resolver knowledge and the absence of a field error, and most
        // fields below go through it.
        bool Sane(string k) =>
            PlantClipParameterResolver.Known(values, k) && !fieldErrors.Contains(k);
        double Num(string k) => PlantClipParameterResolver.N(values, k);
        string Src(string bi) => Raw(values, bi);
        // Matching the prefix plus a dot means "r" flags "r.dx" but not a key such as "rx".
        bool AnyErr(string prefix) =>
            fieldErrors.Any(k => k.StartsWith(prefix + ".", StringComparison.Ordinal));

        bool p = PlantClipParameterResolver.B(values, "r.use");
        string ps = Src("r.src");

        // The diameter counts as known only when the plant is in use, its source is neither "unk"
        // nor "unrec", and r.Ds is usable; Raw yields "unrec" for a missing or non-enum entry.
        bool pK = p && ps is not ("unk" or "unrec") && Sane("r.Ds");
        (double z0, double z1)? pC = p && fieldErrors.Contains("r.dx") is false && fieldErrors.Contains("r.dy") is false
            && PlantClipParameterResolver.Known(values, "r.dx")
            && PlantClipParameterResolver.Known(values, "r.dy")
            ? (Num("r.dx"), Num("r.dy")) : null;
        (double z0, double z1)? pZZ = Sane("r.z0") && Sane("r.z1") ? (Num("r.z0"), Num("r.z1")) : null;
        // An empty or inverted range, for example z0 = 5 and z1 = 5, sets ZBad and drops Z, so
        // later code sees no range at all.
        bool pZb = pZZ is (var z0, var z1) && z1 <= z0;
        if (pZb)
        {
            pZZ = null;
        }

        string pnr = PlantClipParameterResolver.E(values, "r.nn");
        // Any node mode other than "known" or "unk" collapses to "none".
        string pNn = pnr is "known" or "unk" ? PlantClipParameterResolver.E(values, "r.nn") : "none";
        double? pDn = null;
        (double z0, double z1)? pSpZ = null;
        bool pSpB = false;
        if (pNn == "known")
        {
            // A known node needs all three values usable and a strictly increasing zs range;
            // otherwise SpecBad is set and SpecD and SpecZ stay null.
            if (Sane("r.Dn") && Sane("r.zs0") && Sane("r.zs1")
                && Num("r.zs1") > Num("r.zs0"))
            {
                pDn = Num("r.Dn");
                pSpZ = (Num("r.zs0"), Num("r.zs1"));
            }
            else
            {
                pSpB = true;
            }
        }

        // The state is "empty" when r.Dg is not filled, "held" when it is usable, and "invalid"
        // when it is filled but unusable.
        string pGs = !PlantClipParameterResolver.Filled(values, "r.Dg") ? "empty"
            : Sane("r.Dg") ? "held" : "invalid";
        // The caller's raw text wins; otherwise the number is rounded through R to 4 places, or an
        // empty string is used when r.Dg is not filled.
        string pGr = raw is not null && raw.TryGetValue("r.Dg", out string? rw) ? rw
            : PlantClipParameterResolver.Filled(values, "r.Dg") ? PlantClipParameterResolver.R(Num("r.Dg"), 4) : "";
        var plant = new PlantClipAxisReference
        {
            Kind = "plant",
            Use = p,
            Source = ps,
            Bad = AnyErr("r"),
            Known = pK,
            C = pC,
            D = pK ? Num("r.Ds") : 0.0,
            Z = pZZ,
            ZBad = pZb,
            SpecMode = pNn,
            SpecD = pDn,
            SpecZ = pSpZ,
            SpecBad = pSpB,
            Dg = Sane("r.Dg") ? Num("r.Dg") : null,
            DgState = pGs,
            DgRaw = pGr,
        };

        bool k = PlantClipParameterResolver.B(values, "k.use");
        string ks = Src("k.src");

        // Mirrors the plant logic with stake keys; the centre pair is read from k.P0 and k.dy.
        bool kK = k && ks is not ("unk" or "unrec") && Sane("k.Dr");
        (double z0, double z1)? kC = k && fieldErrors.Contains("k.P0") is false && fieldErrors.Contains("k.dy") is false
            && PlantClipParameterResolver.Known(values, "k.P0")
            && PlantClipParameterResolver.Known(values, "k.dy")
            ? (Num("k.P0"), Num("k.dy")) : null;
        (double z0, double z1)? kZZ = Sane("k.z0") && Sane("k.z1") ? (Num("k.z0"), Num("k.z1")) : null;
        bool kZb = kZZ is (var kz0, var kz1) && kz1 <= kz0;
        if (kZb)
        {
            kZZ = null;
        }

        string knH = PlantClipParameterResolver.E(values, "k.cap");
        string kCap = knH is "known" or "unk" ? PlantClipParameterResolver.E(values, "k.cap") : "none";
        double? kDc = null;
        (double z0, double z1)? kSpZ = null;
        bool kSpB = false;
        if (kCap == "known")
        {
            // The cap range runs from zc to zc plus hc, so zc = 10 and hc = 3 give (10, 13).
            if (Sane("k.Dc") && Sane("k.zc") && Sane("k.hc"))
            {
                kDc = Num("k.Dc");
                kSpZ = (Num("k.zc"), Num("k.zc") + Num("k.hc"));
            }
            else
            {
                kSpB = true;
            }
        }

        // The stake sets no Dg fields.
        var stake = new PlantClipAxisReference
        {
            Kind = "stake",
            Use = k,
            Source = ks,
            Bad = AnyErr("k"),
            Known = kK,
            C = kC,
            D = kK ? Num("k.Dr") : 0.0,
            Z = kZZ,
            ZBad = kZb,
            SpecMode = kCap,
            SpecD = kDc,
            SpecZ = kSpZ,
            SpecBad = kSpB,
        };

        bool st = PlantClipParameterResolver.B(values, "t.use");
        string stS = Src("t.src");

        // All(Sane) stops at the first unusable key.
        bool sK = st && stS is not ("unk" or "unrec") && StrapKeys.All(Sane);
        // The order falls back to "tail" and the placement to "loose" for any value other than
        // "head" or "contact"; the last argument is true when t.La is not filled.
        var band = new PlantClipStrap(st, stS, AnyErr("t"), sK,
            sK ? Num("t.B") : 0.0, sK ? Num("t.T") : 0.0,
            sK ? Num("t.hw") : 0.0, sK ? Num("t.hh") : 0.0,
            sK ? Num("t.hl") : 0.0,
            PlantClipParameterResolver.E(values, "t.ord") == "head" ? "head" : "tail",
            PlantClipParameterResolver.E(values, "t.pm") == "contact" ? "contact" : "loose",
            Sane("t.Lb") ? Num("t.Lb") : null,
            Sane("t.Lt") ? Num("t.Lt") : null,
            Sane("t.La") ? Num("t.La") : null,
            !PlantClipParameterResolver.Filled(values, "t.La"));

        bool ob = PlantClipParameterResolver.B(values, "ob.use");
        (double x0, double x1, double y0, double y1, double z0, double z1)? obb = null;
        bool obErr = false;
        if (ob)
        {
            string[] keys = ["ob.x0", "ob.x1", "ob.y0", "ob.y1", "ob.z0", "ob.z1"];
            // The box needs six usable coordinates and a strictly positive extent on every axis;
            // otherwise obErr is set and the box stays null. When ob.use is false, neither
            // happens.
            if (keys.All(Sane)
                && Num("ob.x1") > Num("ob.x0")
                && Num("ob.y1") > Num("ob.y0")
                && Num("ob.z1") > Num("ob.z0"))
            {
                obb = (Num("ob.x0"), Num("ob.x1"), Num("ob.y0"), Num("ob.y1"), Num("ob.z0"), Num("ob.z1"));
            }
            else
            {
                obErr = true;
            }
        }
        return new PlantClipReferences(plant, stake,
            band,
            new PlantClipObstacle(ob, obErr, obb));
    }

    /// <summary>
    /// Returns the enum's Value, or "unrec" when the key is missing or holds a value that is not an
    /// enum.
    /// </summary>
    internal static string Raw(
        IReadOnlyDictionary<string, TemplateParameterValue> v, string k)
    {
        if (!v.TryGetValue(k, out TemplateParameterValue? x) || x is not TemplateEnumValue e)
        {
            return "unrec";
        }
        return e.Value;
    }

    /// <summary>
    /// Classifies an interval against [0, b] with a 1e-9 tolerance. Null gives "none", and covering
    /// both ends gives "full". An overlap length of at most 1e-9 gives "out", and anything else
    /// gives "part". With b = 10, the interval (2, 12) overlaps by 10 − 2 = 8, so it is "part"; the
    /// interval (11, 12) gives 10 − 11 = −1, so it is "out".
    /// </summary>
    public static string CoverOf((double z0, double z1)? z, double b) =>
        z is null ? "none"
        : z.Value.z0 <= 1e-9
          && z.Value.z1 >= b - 1e-9 ? "full"
        : Math.Min(z.Value.z1, b) - Math.Max(z.Value.z0, 0.0)
          <= 1e-9 ? "out" : "part";

    /// <summary>
    /// Touching endpoints do not count, so (0, 5) against [5, 8] overlaps by 0 and returns false.
    /// </summary>
    public static bool Overlaps((double z0, double z1)? z, double a, double b) =>
        z is not null && Math.Min(z.Value.z1, b) - Math.Max(z.Value.z0, a) > 1e-9;

    /// <summary>
    /// Both ends are rounded to 2 places before they are placed in the "z.range" phrase.
    /// </summary>
    public static string ZText(double z0, double z1) =>
        PlantClipParameterResolver.Phrase("z.range",
            PlantClipParameterResolver.R(z0, 2), PlantClipParameterResolver.R(z1, 2));

    public static string IntervalsText(IEnumerable<(double z0, double z1)> list)
    {
        // The list is joined with the ideographic comma, and an empty list yields the "z.none"
        // phrase.
        var a = list.Select(z => ZText(z.z0, z.z1)).ToList();
        return a.Count == 0
            ? PlantClipParameterResolver.Phrase("z.none")
            : string.Join("、", a);
    }

    /// <summary>
    /// The name phrase comes from the segment's NameKey for the kind, and the diameter is rounded
    /// to 3 places.
    /// </summary>
    public static string SegmentText(PlantClipSegment q, string kind) =>
        PlantClipParameterResolver.Phrase("seg.text",
            PlantClipParameterResolver.Phrase(q.NameKey(kind)),
            PlantClipParameterResolver.R(q.D, 3), ZText(q.Z0, q.Z1));

    /// <summary>
    /// With no segments, this returns the "seg.none" phrase instead of an empty join.
    /// </summary>
    public static string KnownText(PlantClipCoverage c, string kind) =>
        c.Segments.Count == 0
            ? PlantClipParameterResolver.Phrase("seg.none")
            : string.Join("、", c.Segments.Select(q => SegmentText(q, kind)));

    /// <summary>
    /// Any Why other than "unk" maps to "spec.bad".
    /// </summary>
    public static string SpecWhy(PlantClipUnknownSpec spec) =>
        PlantClipParameterResolver.Phrase(spec.Why == "unk" ? "spec.unk" : "spec.bad");

    /// <summary>
    /// Any Part other than "node" maps to "part.cap".
    /// </summary>
    public static string SpecName(PlantClipUnknownSpec spec) =>
        PlantClipParameterResolver.Phrase(spec.Part == "node" ? "part.node" : "part.cap");

    public static int MemberCount(string style) => PlantClipTemplateDefinition.Members(style).Count;
}
