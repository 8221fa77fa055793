/*
 * Proposes changes that align the photo fields ph.w/ph.h/ph.t with the pm reference and deepen s.d
 * so the stack fits. It evaluates the current values, compares them with the reference, then
 * re-evaluates the changed values to report window, s and outer size changes and any remaining
 * errors. Ok is true only when at least one change is proposed.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

public static partial class PictureFrameFixes
{
    public static PictureFrameSuggestion Suggest(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PictureFrameDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var empty = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        PictureFrameModel m0 = PictureFrameEvaluator.EvaluateCached(values, device, null, token);
        PictureFrameRefGroup pm0 = m0.References.Pm;
        // Without an in-use, ok pm reference that has w, h and t, the result is not Ok, with no
        // changes and no after-values.
        if (!pm0.Use || !pm0.Ok || pm0["w"] is not double pw0 || pm0["h"] is not double ph0
            || pm0["t"] is not double pt0)
        { return new PictureFrameSuggestion(false, empty, [PictureFrameParameterResolver.Phrase("sug.none")], null); }
        var ch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        var lines = new List<string>();
        (string Key, double Ref, string Label)[] pairs =
        [
            ("ph.w", pw0, "sug.w"), ("ph.h", ph0, "sug.h"), ("ph.t", pt0, "sug.t")
        ];
        foreach ((string key, double refValue, string labelKey) in pairs)
        {
            double old = PictureFrameParameterResolver.N(values, key);
            // Values within 1e-9 of the reference produce no change and no line.
            if (Math.Abs(old - refValue) > 1e-9)
            {
                ch[key] = Num(refValue);
                lines.Add(PictureFrameParameterResolver.Phrase(labelKey,
                    PictureFrameParameterResolver.R(old, 3), PictureFrameParameterResolver.R(refValue, 3)));
            }
        }
        double oldD = PictureFrameParameterResolver.N(values, "s.d");
        // Needed depth is the pm thickness, plus sv.t when sv.use is on and sv.t is known, plus
        // .3. For example, 1.5 + 1 + .3 = 2.8.
        double needD = pt0 + (PictureFrameParameterResolver.On(values, "sv.use")
            && PictureFrameParameterResolver.Known(values, "sv.t")
            ? PictureFrameParameterResolver.N(values, "sv.t") : 0) + .3;
        // Only deepens s.d, never reduces it; a non-finite current depth is left alone.
        if (double.IsFinite(oldD) && oldD < needD - 1e-9)
        {
            // Rounds up to the next hundredth, so 2.834 becomes 2.84. The 1e-9 shift keeps a need
            // just above a hundredth from float error from gaining an extra 0.01.
            double rd = Math.Ceiling((needD - 1e-9) * 100) / 100;
            ch["s.d"] = Num(rd);
            lines.Add(PictureFrameParameterResolver.Phrase("sug.depth",
                PictureFrameParameterResolver.R(oldD, 3), PictureFrameParameterResolver.R(rd, 2)));
        }
        if (lines.Count == 0)
        { lines.Add(PictureFrameParameterResolver.Phrase("sug.same")); }
        // The after-values are built and evaluated even when nothing changed.
        Dictionary<string, TemplateParameterValue> after
            = PictureFrameParameterResolver.Apply(values, ch);
        PictureFrameModel m1 = PictureFrameEvaluator.EvaluateCached(after, device, null, token);
        if (m0.Dims is not null && m1.Dims is not null)
        {
            lines.Add(PictureFrameParameterResolver.Phrase(
                PictureFrameParameterResolver.IsWall(values) ? "sug.derived.2" : "sug.derived",
                PictureFrameParameterResolver.R(m0.Dims.Win.W, 2) + "×" + PictureFrameParameterResolver.R(m0.Dims.Win.H, 2),
                PictureFrameParameterResolver.R(m1.Dims.Win.W, 2) + "×" + PictureFrameParameterResolver.R(m1.Dims.Win.H, 2),
                PictureFrameParameterResolver.R(m0.Dims.Sw, 2) + "×" + PictureFrameParameterResolver.R(m0.Dims.Sh, 2),
                PictureFrameParameterResolver.R(m1.Dims.Sw, 2) + "×" + PictureFrameParameterResolver.R(m1.Dims.Sh, 2),
                PictureFrameParameterResolver.R(m0.Dims.Wo, 2) + "×" + PictureFrameParameterResolver.R(m0.Dims.Ho, 2),
                PictureFrameParameterResolver.R(m1.Dims.Wo, 2) + "×" + PictureFrameParameterResolver.R(m1.Dims.Ho, 2)));
        }
        List<PictureFrameIssue> es = m1.Errors.ToList();
        // Lists the heads of at most the first two remaining errors, or an ok line when none are
        // left.
        lines.Add(es.Count > 0
            ? PictureFrameParameterResolver.Phrase("sug.todo",
            string.Join("；", es.Take(2).Select(i => i.Head)))
            : PictureFrameParameterResolver.Phrase("sug.ok"));
        return new PictureFrameSuggestion(ch.Count > 0, ch, lines, after);
    }
}
