namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
    /// <summary>Rounds to 10 decimals so float noise does not reach a stored value.</summary>
    private static double Q10(double v) => Math.Round(v, 10, MidpointRounding.AwayFromZero);

    /// <summary>Returns a copy of values with changes laid over it; the inputs are not modified.</summary>
    public static Dictionary<string, TemplateParameterValue> Apply(
        IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changes);
        var output = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
        foreach (var (key, value) in changes) output[key] = value;
        return output;
    }

    private static TubeCapBasisChange Reject(string code, params string[] args) => new(false, new Dictionary<string, TemplateParameterValue>(), code, args);

    private static TubeCapBasisChange Same() => new(true, new Dictionary<string, TemplateParameterValue>(), string.Empty, []);

    private static readonly string[] StructureCodes = ["C-TCAP-WALL-THIN", "C-TCAP-END-THIN", "C-TCAP-LEAD-THIN", "C-TCAP-JOIN-NONE", "C-TCAP-JOIN-THIN"];

    /// <summary>
    /// Samples the insert-and-withdraw path: records the series of phases, the first interfering
    /// depth of the plan as a hit (C-TCAP-PATH-HIT), and stages that cannot be checked.
    /// </summary>
    private static void CheckPath(TubeCapModel m, Collector w)
    {
        var plan = BuildPathPlan(m);
        m.PathPlan = plan;
        var samples = PathSamples(m);
        var breaks = PathBreaks(m);
        var series = samples.Select(p => (p, PathPose(m, p).Phase)).ToList();
        var hits = new List<TubeCapPathHit>();
        var maybes = new List<TubeCapPathMaybe>();
        var unknown = new List<string>();
        var part = Phrase(m.Cap ? "part.skirt" : "part.insert");
        var tubeSide = Phrase(m.Cap ? "tube.out" : "tube.in");
        var field = m.FitBasis == "der" ? "k.c" : "k.w";
        if (!m.Tube.Use) unknown.Add("why.path.tubeOff");
        else if (m.Clearance is null)
        {
            var t = plan.ProgressIn(0);
            maybes.Add(new TubeCapPathMaybe("enter", t, PathPose(m, t).Phase, Phrase("maybe.enter"), Phrase("with.profile", tubeSide), field));
        }
        var uncheckedBefore = maybes.Count > 0 || m.Notes.Any(n => n.Code is "N-TCAP-DEPTH-UNKNOWN" or "N-TCAP-SEC-UNCONF");
        if (m.Tube.Use && plan.QHit is { } q && m.Clearance is { } clearance)
        {
            var t = plan.ProgressIn(q);
            var message = Phrase(m.Lead.On && q < plan.Lead - Eps ? "path.fitLead" : "path.fit",
                part, tubeSide, Phrase(AtKey(clearance.At)), R(-clearance.Value, 3), R(Math.Max(0, q), 2));
            var hit = new TubeCapPathHit("fit", t, PathPose(m, t).Phase, message, part, field);
            hits.Add(hit);
            w.Error("C-TCAP-PATH-HIT", Phrase(uncheckedBefore ? "C-TCAP-PATH-HIT" : "C-TCAP-PATH-HIT.2", R(t, 0), hit.Phase, message),
                field, new TubeCapIssueContext(null, "fitInterf", "fit", "shape", "main"));
        }
        foreach (var maybe in maybes)
            w.Info("N-TCAP-PATH-MAYBE", Phrase("N-TCAP-PATH-MAYBE", R(maybe.Progress, 0), maybe.Phase, maybe.Message, maybe.With), maybe.Field);
        m.Path = new TubeCapPath(samples.Count, hits, maybes, unknown, series, breaks, samples);
    }

    /// <summary>
    /// The path's state at a progress percent: the way out mirrors the way in (a depth reached at
    /// t on the way in is left at 100 - t), so a hit or maybe at t covers t..100 - t; "hit" wins
    /// over "maybe", anything else is "miss".
    /// </summary>
    public static string PathStateAt(TubeCapPath path, int percent)
    {
        ArgumentNullException.ThrowIfNull(path);
        static bool Covers(double t, int p) => t <= p && p <= 100 - t;
        return path.Hits.Any(h => Covers(h.Progress, percent)) ? "hit"
            : path.Maybes.Any(m => Covers(m.Progress, percent)) ? "maybe"
            : "miss";
    }

    /// <summary>
    /// Last step of Evaluate: the real-world note and the status lines (structure, fit, seat, path)
    /// read from the codes and notes raised so far.
    /// </summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel m, Collector w)
    {
        w.Info("N-TCAP-REAL-UNVERIFIED", Phrase("N-TCAP-REAL-UNVERIFIED"), "k.L", "trial");
        var codes = m.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);

        var structureWhy = StructureCodes.Where(codes.Contains).Select(c => "why.struct." + c).ToList();
        var structure = structureWhy.Count > 0 ? "blocked" : "ok";

        List<string> fitWhy;
        string fit;
        if (FitCodes.Any(codes.Contains)) { fit = "blocked"; fitWhy = []; }
        else if (!m.Tube.Use) { fit = "unverified"; fitWhy = ["why.tubeOff"]; }
        else if (m.Clearance is null) { fit = "unverified"; fitWhy = ["why.unentered"]; }
        else { fit = "ok"; fitWhy = []; }

        var seatWhy = SeatCodes.Where(codes.Contains).Select(c => "why.seat." + c).ToList();
        string seat;
        if (seatWhy.Count > 0) seat = "blocked";
        else if (!m.Tube.Use) { seat = "unverified"; seatWhy.Add("why.tubeOff"); }
        else if (m.Notes.Any(n => n.Code == "N-TCAP-DEPTH-UNKNOWN")) { seat = "unverified"; seatWhy.Add("why.seat.depthUnknown"); }
        else if (m.Notes.Any(n => n.Code == "N-TCAP-DEPTH-BEYOND")) { seat = "unverified"; seatWhy.Add("why.seat.depthBeyond"); }
        else if (m.Notes.Any(n => n.Code == "N-TCAP-SEC-UNCONF")) { seat = "unverified"; seatWhy.Add("why.seat.sec"); }
        else seat = "ok";

        var pathWhy = new List<string>();
        string path;
        if (PathCodes.Any(codes.Contains)) path = "blocked";
        else if (m.Path is { Unknown.Count: > 0 } p) { path = "unverified"; pathWhy.AddRange(p.Unknown); }
        else if (m.Path is { Maybes.Count: > 0 }) path = "unverified";
        else path = "ok";

        m.Status = new TubeCapStatus(structure, structureWhy, fit, fitWhy, seat, seatWhy, path, pathWhy, "unverified");
    }
}
