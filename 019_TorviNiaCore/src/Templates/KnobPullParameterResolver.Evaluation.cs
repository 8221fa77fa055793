/*
 * Evaluates a knob-pull template's parameter values into a KnobPullModel. Evaluate first rejects
 * structurally incomplete input. It then range-checks fields, and stops if the collector has
 * anything. Otherwise it runs a fixed chain of build and check steps that all read and write the
 * same model and Collector. ToolStatic works out, for each position, whether the fastening tool
 * stack fits axially and sideways. CheckTool turns the "bad" verdicts into errors. The remaining
 * helpers read typed values, format numbers, list the keys in play, hash the geometry and decide
 * which evidence keys apply.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class KnobPullParameterResolver
{
    /// <summary>
    /// Builds one KnobPullTool per position without touching m.Tools. CheckTool appends the result.
    /// The stack runs along the axis as washer, head, bit, then chuck.
    /// </summary>
    public static List<KnobPullTool> ToolStatic(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var screw = m.Screw;
        // With no washer the thickness is 0. A null here means a washer exists but its thickness W
        // is not known, and several branches below key off that null.
        double? washerW = m.Washer == null ? 0 : m.Washer.W;
        var (D1, L1, D2, L2) = m.ToolInput;
        var Ax = m.Environment;
        var result = new List<KnobPullTool>();
        foreach (var p in m.Positions)
        {
            string xKey = ObstacleKey(m, p.Id);
            double? Xo = m.Obstacles.TryGetValue(xKey, out double oValue) ? oValue : null;
            // The lower bound counts an unknown washer as 0 thick. The exact need is only set when
            // the thickness is known.
            double needLowerBound = screw.K + L1 + L2 + (washerW ?? 0);
            double? need = washerW == null ? null : (double)washerW + screw.K + L1 + L2;
            // If Sb is missing the result is "unk". If the exact need is known, it is "bad" only
            // when it beats Sb by more than 0.0005. With only the lower bound, exceeding Sb is
            // already "bad", but fitting stays "unk", because the washer could still tip it over.
            // Example: K=3, L1=20, L2=10, W=1 gives a need of 34, so Sb=33.9 is "bad".
            var axial = Ax.Sb is not double sourceAx ? "unk"
                : need is double ndAx ? (ndAx > sourceAx + 0.0005 ? "bad" : "ok")
                : (needLowerBound > sourceAx + 0.0005 ? "bad" : "unk");
            var t = new KnobPullTool
            {
                Id = p.Id,
                Name = p.Name,
                XKey = xKey,
                Xo = Xo,
                Need = need,
                NeedLow = needLowerBound,
                W = washerW,
                K = screw.K,
                L1 = L1,
                L2 = L2,
                D1 = D1,
                D2 = D2,
                Axial = axial,
                AxialGap = need is double nd && Ax.Sb is double sb ? sb - nd : null
            };
            // Segments are laid end to end from axial 0, and idx is where the head starts.
            // Example: W=1, K=3, L1=20, L2=10 gives head [1,4], bit [4,24] and chuck [24,34].
            double idx = washerW ?? 0;
            var sides = new List<(string What, double? R, bool Outer, double S, double E)>();
            if (m.Washer != null)
            {
                sides.Add(("washer", m.Washer.Wo is double wo ? wo / 2 : null, true, 0, idx));
            }
            sides.Add(("head", screw.Dk / 2, true, idx, idx + screw.K));
            sides.Add(("bit", D1 / 2, true, idx + screw.K, idx + screw.K + L1));
            sides.Add(("chuck", D2 / 2, true, idx + screw.K + L1, idx + screw.K + L1 + L2));
            foreach (var (what, R, Outer, S, E) in sides)
            {
                // Zero-length segments are skipped. The exception is a washer of unknown
                // thickness, whose span [0,0] is only a placeholder and must still be judged.
                if (E - S < Eps && !(what == "washer" && washerW == null)) { continue; }
                if (Xo is not double xo) { t.Side.Add(new KnobPullToolSide(what, R, null, null, "unk", Phrase("why.sideUnknown"))); continue; }
                if (R is not double r) { t.Side.Add(new KnobPullToolSide(what, null, xo, null, "unk", Phrase("why.washerOuter"))); continue; }
                // g is the radial room between the obstacle distance and the segment radius. A
                // small negative tolerance still counts as "ok".
                var g = xo - r;
                if (g >= -0.005)
                {
                    t.Side.Add(new KnobPullToolSide(what, R, xo, g, "ok", ""));
                    continue;
                }
                // Once a segment is too wide, only the part of its axial span below Limit can
                // collide, so an unknown Limit leaves it "unk".
                if (Ax.Limit is not double limit) { t.Side.Add(new KnobPullToolSide(what, R, xo, g, "unk", Phrase("why.depthUnknown"))); continue; }
                // With washer thickness unknown, each later segment truly starts at S or further
                // out. It is "clear" only if S already reaches Limit. The washer itself starts at
                // 0, so it is "bad" whenever Limit is positive.
                if (washerW == null)
                {
                    if (what == "washer")
                    {
                        t.Side.Add(new KnobPullToolSide(what, R, xo, g, limit > 0.005 ? "bad" : "clear", ""));
                    }
                    else
                    {
                        t.Side.Add(S >= limit - 0.005
                            ? new KnobPullToolSide(what, R, xo, g, "clear", Phrase("why.wClear"))
                            : new KnobPullToolSide(what, R, xo, g, "unk", Phrase("why.wUnknown")));
                    }
                    continue;
                }
                // overlap is the length of the segment lying below Limit. Example: chuck [24,34]
                // with Limit 26 gives overlap 2, which is "bad". Limit 24 gives 0, which is
                // "clear".
                double overlap = Math.Min(E, limit) - S;
                t.Side.Add(new KnobPullToolSide(what, R, xo, g, overlap > 0.005 ? "bad" : "clear",
                    overlap > 0.005 ? "" : Phrase("why.outside")));
            }
            result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Builds the phrase key for a segment name, which CheckTool uses to word its side errors.
    /// </summary>
    public static string ToolPartKey(string what) => "tool." + what;

    /// <summary>
    /// Does nothing unless hardware is in use. Each "bad" axial or side verdict gets a FinalKeys
    /// entry and an error that points at the field to change.
    /// </summary>
    private static void CheckTool(IReadOnlyDictionary<string, TemplateParameterValue> values, KnobPullModel m, Collector w)
    {
        if (!m.HardwareUse) { return; }
        m.Tools.AddRange(ToolStatic(m));
        foreach (var t in m.Tools)
        {
            // Knob models pass an empty position name, so the messages do not name a side.
            string pos = m.Knob ? "" : t.Name;
            if (t.Axial == "bad")
            {
                m.FinalKeys.Add("toolAx:" + t.Id);
                // Sb is non-null here because an axial "bad" is only assigned when Sb has a value.
                double have = m.Environment.Sb!.Value;
                // When the washer thickness is known, the message quotes the exact need including
                // W. Otherwise it quotes the lower bound without W.
                w.Error("C-KNP-TOOL-AXIAL",
                    t.W is double ww
                        ? PosPhrase(pos, "C-KNP-TOOL-AXIAL.2", "C-KNP-TOOL-AXIAL.4", R(have, 1), R(t.Need!.Value, 1), R(ww, 1), R(t.K, 1), R(t.L1, 1), R(t.L2, 1))
                        : PosPhrase(pos, "C-KNP-TOOL-AXIAL", "C-KNP-TOOL-AXIAL.3", R(have, 1), R(t.NeedLow, 1), R(t.K, 1), R(t.L1, 1), R(t.L2, 1)),
                    "e.Sb", new KnobPullIssueContext(["t.l2"], Position: t.Id, PathKey: "toolAx:" + t.Id));
            }
            // R and Xo are non-null for "bad" sides, since that state is only reached after both
            // were checked.
            foreach (var s in t.Side.Where(x => x.State == "bad"))
            {
                string which = Phrase(ToolPartKey(s.What));
                string key = "toolSide:" + t.Id + ":" + s.What;
                m.FinalKeys.Add(key);
                // The wording includes the depth only when the environment knows it. The chuck
                // blames t.d2, and every other segment blames t.d1.
                w.Error("C-KNP-TOOL-SIDE",
                    m.Environment.Depth is double dd
                        ? PosPhrase(pos, "C-KNP-TOOL-SIDE", "C-KNP-TOOL-SIDE.3", which, R(2 * s.R!.Value, 1), R(s.Xo!.Value, 1), R(s.R!.Value, 2), R(dd, 1))
                        : PosPhrase(pos, "C-KNP-TOOL-SIDE.2", "C-KNP-TOOL-SIDE.4", which, R(2 * s.R!.Value, 1), R(s.Xo!.Value, 1), R(s.R!.Value, 2)),
                    t.XKey, new KnobPullIssueContext([s.What == "chuck" ? "t.d2" : "t.d1"], Position: t.Id, PathKey: key));
            }
        }
    }

    /// <summary>
    /// E, N, B and T cast the stored value to the expected kind. A missing id throws from the
    /// indexer and a wrong kind throws a cast exception. N accepts either a number or an integer.
    /// </summary>
    public static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;

    public static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch { TemplateNumberValue v => v.Value, TemplateIntegerValue v => v.Value, _ => throw new InvalidCastException(id) };

    public static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;

    public static string T(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateTextValue)values[id]).Value;

    /// <summary>
    /// Non-optional keys always count as known. An optional key counts only when its companion
    /// flag, named by SetId, is a true boolean.
    /// </summary>
    public static bool Known(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
        => !KnobPullTemplateDefinition.IsOptional(key) || values.GetValueOrDefault(KnobPullTemplateDefinition.SetId(key)) is TemplateBooleanValue flag && flag.Value;

    private static double? Opt(IReadOnlyDictionary<string, TemplateParameterValue> values, string key) => Known(values, key) ? N(values, key) : null;

    /// <summary>
    /// Rounds half away from zero and trims trailing zeros. Non-finite values print as a dash.
    /// Example: R(2.345) gives "2.35", and R(-0.004) rounds to "-0", which is printed as "0".
    /// </summary>
    public static string R(double value, int digits = 2)
    {
        if (!double.IsFinite(value)) { return "—"; }
        string s = digits == 0
            ? Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            : Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    public static string Label(string id) => KnobPullTemplateDefinition.FieldLabel(id);

    /// <summary>
    /// Lists the numeric keys that matter for the chosen style and switches. Style S03 uses the u.*
    /// keys and two x keys, and the other styles use one x key. Washer keys count only when both
    /// h.use and h.wu are set.
    /// </summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        string style = E(values, "style");
        if (style == "S01") { keys.AddRange(["k.D", "k.th", "k.dn", "k.hb", "k.re", "k.rf"]); }
        if (style == "S02") { keys.AddRange(["k.Dm", "k.Dv", "k.n", "k.th", "k.dn", "k.hb", "k.re", "k.rf"]); }
        if (style == "S03")
        {
            if (E(values, "u.by") == "free") { keys.Add("u.P"); }
            keys.AddRange(["u.fx", "u.fz", "u.yu", "u.bz", "u.bt", "u.ri", "u.fr"]);
        }
        keys.AddRange(E(values, "n.by") == "size" ? ["n.W", "n.H"] : ["n.gf", "n.ga"]);
        keys.AddRange(["n.dw", "n.s", "n.dc", "n.b"]);
        if (B(values, "h.use")) { keys.AddRange(["h.d", "h.L", "h.Dk", "h.k", "h.u1", "h.u2", "h.sf", "h.m", "h.e", "h.nb", "h.v1"]); if (B(values, "h.wu")) { keys.AddRange(["h.w", "h.wo", "h.wi"]); } }
        if (B(values, "b.use")) { keys.AddRange(["b.T", "b.Dh"]); if (style == "S03") { keys.Add("b.P0"); } }
        keys.AddRange(["t.d1", "t.l1", "t.d2", "t.l2", "e.Sb", "e.do"]);
        if (style == "S03") { keys.AddRange(["e.xl", "e.xr"]); } else { keys.Add("e.xo"); }
        if (B(values, "f.use")) { keys.AddRange(["f.t", "f.w", "f.d"]); }
        return keys;
    }

    /// <summary>
    /// Optional keys that are not set are skipped. Each key yields at most one error, checked in
    /// this order: non-finite, not an integer, then out of range. Eps widens both integer and range
    /// checks.
    /// </summary>
    private static List<(string Id, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys)
    {
        var errors = new List<(string, string)>();
        foreach (string key in keys)
        {
            if (!Known(values, key)) { continue; }
            double value = N(values, key);
            var (min, max) = KnobPullTemplateDefinition.FieldRange(key);
            if (!double.IsFinite(value)) { errors.Add((key, Phrase("field.nan"))); continue; }
            if (KnobPullTemplateDefinition.IsInteger(key) && Math.Abs(value - Math.Round(value)) > Eps) { errors.Add((key, Phrase("field.int"))); continue; }
            if (value < min - Eps || value > max + Eps) { errors.Add((key, Phrase("field.range", R(min, 3), R(max, 3), KnobPullTemplateDefinition.FieldUnit(key)))); }
        }
        return errors;
    }

    public static KnobPullModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Input lacking either source key gets the missing values filled into an ordinal-keyed
        // copy, leaving the caller's dictionary as it was.
        if (!values.ContainsKey("h.src") || !values.ContainsKey("b.src"))
        {
            var legacy = values.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);
            KnobPullTemplateDefinition.FillMissingSources(legacy);
            values = legacy;
        }
        var validation = TemplateParameterValidator.Validate(KnobPullTemplateDefinition.Definition, values);
        var unknown = validation.Issues.Where(static i => i.Code == "unknown").ToArray();
        var missing = KnobPullTemplateDefinition.Definition.Parameters.FirstOrDefault(p => !values.ContainsKey(p.Id));
        var malformed = validation.Issues.FirstOrDefault(static i => i.Code is "type" or "allowlist" or "required" or "finite");
        // Unknown, missing or malformed parameters make any further reading unreliable. A bare
        // model is returned with a valid style, defaulting to S01, and one issue. Unknown
        // parameters are reported ahead of missing or malformed ones.
        if (unknown.Length > 0 || missing is not null || malformed is not null)
        {
            var incomplete = new KnobPullModel { Style = values.GetValueOrDefault("style") is TemplateEnumValue v && KnobPullTemplateDefinition.Styles.Contains(v.Value) ? v.Value : "S01" };
            incomplete.Issues.Add(unknown.Length > 0
                ? new(unknown[0].ParameterId, "C-KNP-TPL-UNKNOWN", Phrase("C-KNP-TPL-UNKNOWN", unknown.Length, unknown[0].ParameterId))
                : new(missing?.Id ?? malformed!.ParameterId, "C-KNP-INCOMPLETE", Phrase("C-KNP-INCOMPLETE")));
            incomplete.Contexts.Add(new(null, null, null, null, double.NaN, null, false));
            return incomplete;
        }
        string style = E(values, "style");
        var m = new KnobPullModel { Style = style };
        var w = new Collector(m);
        var active = ActiveKeys(values);
        // Problems in active fields are errors. Range problems in inactive, non-derived numeric
        // fields are only noted as dormant info.
        foreach ((string id, string message) in FieldErrors(values, active)) { w.Error("C-FIELD", "「" + Label(id) + "」" + message, id); }
        var activeSet = active.ToHashSet(StringComparer.Ordinal);
        foreach ((string id, string message) in FieldErrors(values, KnobPullTemplateDefinition.NumberKeys.Where(k => !activeSet.Contains(k) && !KnobPullTemplateDefinition.DerivedKeys.Contains(k))))
        {
            m.Dormant.Add(new TemplateValidationIssue(id, "C-FIELD", "「" + Label(id) + "」" + message));
            w.Info("N-KNP-DORMANT-FIELD", Phrase("N-KNP-DORMANT-FIELD", Label(id), message), id);
        }
        foreach (var issue in validation.Issues.Where(static i => i.Code == "length"))
        {
            // Length issues quote the parameter's MaxLength, or 500 when it defines none.
            int max = KnobPullTemplateDefinition.Definition.Parameters.First(p => p.Id == issue.ParameterId).MaxLength ?? 500;
            w.Error("C-FIELD", "「" + Label(issue.ParameterId) + "」" + Phrase("field.length", max), issue.ParameterId);
        }
        // If the collector's Any flag is set at this point, evaluation stops before any geometry
        // is read or built.
        if (w.Any) { return m; }
        token.ThrowIfCancellationRequested();
        // The order matters. Later checks read what earlier steps stored in m. A failed pocket or
        // shape build returns with HasGeometry still false. CheckFinite can clear HasGeometry
        // again.
        ReadInputs(values, m);
        BuildHardware(values, m, w);
        if (!BuildPocket(values, m, w)) { return m; }
        if (!BuildShape(values, m, w)) { return m; }
        m.HasGeometry = true;
        CheckSteps(m, w);
        BuildHoles(values, m);
        CheckPositions(values, m, w);
        CheckFit(values, m, w);
        CheckChain(values, m, w);
        CheckBoardFlush(m, w);
        CheckGrip(values, m, w);
        CheckTool(values, m, w);
        token.ThrowIfCancellationRequested();
        CheckPath(values, m, w, token);
        if (!CheckFinite(m, w)) { m.HasGeometry = false; return m; }
        CheckConnected(m, w);
        Finish(values, m, w);
        return m;
    }

    /// <summary>
    /// Samples 720 directions, half a degree apart, around each position's outer outline. The error
    /// fires when no sample has the void reaching inside the cell while some sample has the Dc/2
    /// circle inside it. The loop ends early once a void hit and a chuck touch are both found,
    /// because the error can no longer fire. It reports at most once.
    /// </summary>
    private static void CheckConnected(KnobPullModel m, Collector w)
    {
        var pk = m.Pocket;
        // A pocket depth at or below Eps skips the check entirely.
        if (pk.S <= Eps) { return; }
        foreach (var p in m.Positions)
        {
            bool voidFree = true;
            bool chuckTouch = false;
            for (int k = 0; k < 720 && (voidFree || !chuckTouch); k++)
            {
                double sampled = k * 2 * Math.PI / 720;
                double cell = p.Outer.Ray(sampled);
                if (VoidRadius(pk, p.Phi, sampled) < cell - Eps) { voidFree = false; }
                if (pk.Dc / 2 < cell - Eps) { chuckTouch = true; }
            }
            if (voidFree && chuckTouch)
            {
                w.Error("C-KNP-DISCONNECTED",
                    Phrase("C-KNP-DISCONNECTED", Phrase(m.Knob ? "part.stepKnob" : p.Id == "L" ? "part.stepL" : "part.stepR")),
                    m.Knob ? "k.dn" : "u.bz");
                return;
            }
        }
    }

    /// <summary>
    /// Any non-finite pocket size, top, known chain value or envelope size becomes one calculation
    /// error. A false return makes Evaluate drop the geometry.
    /// </summary>
    private static bool CheckFinite(KnobPullModel m, Collector w)
    {
        var pk = m.Pocket;
        var values = new List<double> { pk.Wp, pk.Hp, pk.We, m.Top };
        if (m.Chain.Known) { values.AddRange([m.Chain.YTip, m.Chain.Clearance]); }
        if (m.Envelope is KnobPullEnvelope e) { values.AddRange(e.Size); }
        if (values.All(double.IsFinite)) { return true; }
        w.Error("C-KNP-CALC-NAN", Phrase("C-KNP-CALC-NAN"), "n.s");
        return false;
    }

    /// <summary>
    /// Rounds to thousandths and normalizes negative zero, so tiny float noise does not change a
    /// signature. Example: 1.23456 gives "1.235", and -0.0001 gives "0".
    /// </summary>
    private static string Quantize(double v)
    {
        if (!double.IsFinite(v)) { return "nan"; }
        double q = Math.Round(v * 1000, MidpointRounding.AwayFromZero) / 1000;
        string s = q.ToString("0.###", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// Returns the first 16 lowercase hex digits of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Digest(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];

    /// <summary>
    /// Returns an empty string without geometry. Otherwise it hashes the style, the shape
    /// parameters for knob or S03 models, and the pocket sizes. Inputs that quantize to the same
    /// thousandths give the same signature.
    /// </summary>
    public static string GeometrySignature(KnobPullModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        if (!m.HasGeometry || m.Pocket is null) { return ""; }
        var sb = new StringBuilder("F18geo|").Append(1).Append('|').Append(m.Style);
        void Add(string k, double v) => sb.Append('|').Append(k).Append('=').Append(Quantize(v));
        if (m.Knob)
        {
            sb.Append("|dir=").Append(m.Direction);
            if (m.Style == "S01") { Add("D", m.D); } else { Add("Dm", m.Dm); Add("Dv", m.Dv); Add("n", m.N); }
            Add("th", m.Th); Add("dn", m.Dn); Add("hb", m.Hb); Add("re", m.Re); Add("rf", m.Rf);
        }
        else
        {
            Add("P", m.P); Add("fx", m.Fx); Add("fz", m.Fz); Add("yu", m.Yu); Add("bz", m.Bz); Add("bt", m.Bt); Add("ri", m.Ri); Add("fr", m.Fr);
        }
        Add("Wp", m.Pocket.Wp); Add("Hp", m.Pocket.Hp); Add("We", m.Pocket.We); Add("s", m.Pocket.S); Add("dc", m.Pocket.Dc); Add("b", m.Pocket.B);
        // 32 hex digits, the length saved evidence snapshots hold for "geo".
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..32];
    }

    /// <summary>
    /// Decides whether an evidence key is relevant under the current style and hardware switches.
    /// The checks run in order, so washer keys and b.P0 are tested before their general prefixes.
    /// Any key not matched applies.
    /// </summary>
    public static bool EvidenceApplies(IReadOnlyDictionary<string, TemplateParameterValue> values, string key)
    {
        ArgumentNullException.ThrowIfNull(values);
        string style = E(values, "style");
        bool h = B(values, "h.use"), b = B(values, "b.use");
        if (key == "k.dir") { return style != "S03"; }
        if (key is "h.use" or "b.use" or "style" or "geo" || key.StartsWith("ev.", StringComparison.Ordinal)) { return true; }
        if (key == "h.same") { return style == "S03"; }
        if (key is "h.w" or "h.wo" or "h.wi") { return h && B(values, "h.wu"); }
        if (key.StartsWith("h.", StringComparison.Ordinal)) { return h; }
        if (key == "b.P0") { return b && style == "S03"; }
        if (key.StartsWith("b.", StringComparison.Ordinal)) { return b; }
        return true;
    }

}
