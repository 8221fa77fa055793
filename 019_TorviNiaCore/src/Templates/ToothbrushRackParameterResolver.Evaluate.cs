/*
 * Turns toothbrush-rack parameter values into a model that carries geometry, issues, notes and a
 * status. Validation against the template definition runs first. A missing parameter, a mechanical
 * issue or an unparsable slot order returns a bare model with one incomplete error. Otherwise
 * range issues block active fields and are only noted on dormant ones. Frame, BuildStructure and
 * the connection, pull and lift checks then run in that order on the same model and Collector.
 * Envelopes, the brush top and fixed notes follow, and the status is derived from the collected
 * issue codes.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// Builds the model from the parameters: field ranges, frame and layout checks, the solids,
    /// connection, pull path and lift checks, then the envelope, the notes and the status.
    /// </summary>
    public static ToothbrushRackModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = ToothbrushRackTemplateDefinition.Definition;
        var local = TemplateParameterValidator.Validate(definition, values).Issues;
        // Only the first missing parameter, in definition order, is reported.
        var missing = definition.Parameters.FirstOrDefault(p => !values.ContainsKey(p.Id));
        // "range" issues are not among these codes; they are sorted into active and dormant below.
        var mechanical = local.FirstOrDefault(i => i.Code is "type" or "finite" or "allowlist" or "unknown");
        // An incomplete set, a malformed value or an order that is not a permutation of the slot
        // ids gives a model with the single incomplete issue and no geometry.
        if (missing is not null || mechanical is not null || ParseOrder((values.GetValueOrDefault(ToothbrushRackTemplateDefinition.OrderId) as TemplateTextValue)?.Value) is null)
        {
            // The style falls back to "S01" when it is absent or not in Styles, so even the bare
            // model names a known style.
            var broken = new ToothbrushRackModel
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue e && ToothbrushRackTemplateDefinition.Styles.Contains(e.Value) ? e.Value : "S01",
            };
            // The error is attached to the missing id, otherwise to the mechanical issue's
            // parameter, otherwise to OrderId when only the order failed.
            new Collector(broken).Error("C-TBR-INCOMPLETE", Phrase("C-TBR-INCOMPLETE"), missing?.Id ?? mechanical?.ParameterId ?? ToothbrushRackTemplateDefinition.OrderId);
            return broken;
        }

        // These direct reads rely on the checks above having found every parameter present and
        // well typed.
        var m = new ToothbrushRackModel { Style = E(values, "style"), Form = Form(values), Per = E(values, "per"), Order = OrderOf(values) };
        var w = new Collector(m);
        // Out-of-range active fields block; out-of-range dormant fields are only noted.
        var active = new HashSet<string>(ActiveKeys(values), StringComparer.Ordinal);
        foreach (var issue in local.Where(i => i.Code == "range"))
        {
            // Descriptors is indexed directly, so every parameter that can raise a range issue
            // needs a descriptor entry. A missing bound prints as NaN through R.
            var d = Descriptors[issue.ParameterId];
            string text = Phrase("field.range", R(d.Minimum ?? double.NaN, 2), R(d.Maximum ?? double.NaN, 2), d.Unit ?? "");
            if (active.Contains(issue.ParameterId))
                w.Error("C-FIELD", "「" + Label(issue.ParameterId) + "」" + text, issue.ParameterId);
            else
            {
                m.Dormant.Add(issue);
                w.Info("N-TBR-DORMANT-FIELD", Phrase("N-TBR-DORMANT-FIELD", Label(issue.ParameterId), text), issue.ParameterId);
            }
        }
        if (w.Any) return m;

        // A null frame stops evaluation. The model then keeps only what was collected so far and
        // has no solids.
        var c = Frame(values, m, w);
        if (c is null) return m;
        // Cancellation is checked once before the solids are built; CheckPull also receives the
        // token.
        token.ThrowIfCancellationRequested();
        BuildStructure(values, m, w, c);
        CheckConnected(m, w);
        CheckPull(values, m, w, c, token);
        CheckLift(m, w);

        // Envelopes are set only when some part has pieces. Otherwise Envelope, member sizes, the
        // below-base check and the DEF90 note are all skipped.
        var pieces = m.Parts.SelectMany(p => p.Pieces).ToList();
        if (pieces.Count > 0)
        {
            m.Envelope = ToothbrushRackEnvelope.Of(ToothbrushRackSolid.BoundsOf(pieces));
            m.EnvelopeSize = m.Envelope.Size;
            foreach (var role in m.Members)
            {
                var own = m.MemberParts(role).SelectMany(p => p.Pieces).ToList();
                // Members without pieces get no entry in MemberEnvelopes or MemberSizes, so those
                // maps can hold fewer roles than Members.
                if (own.Count == 0) continue;
                m.MemberEnvelopes[role] = ToothbrushRackEnvelope.Of(ToothbrushRackSolid.BoundsOf(own));
                m.MemberSizes[role] = m.MemberEnvelopes[role].Size;
            }
            // Geometry reaching below z = 0 by more than Eps is an error reported on field "H".
            if (m.Envelope.Z0 < -Eps)
                w.Error("C-TBR-BELOW-BASE", Phrase("C-TBR-BELOW-BASE", R(m.Envelope.Z0, 2)), "H");
            const double limit = ToothbrushRackTemplateDefinition.DefaultEnvelopeMaximum;
            // Default90 needs every extent of the whole envelope and of each member to stay within
            // limit + Eps. The note then picks one of four phrases by Default90 and Two.
            m.Default90 = m.EnvelopeSize.All(v => v <= limit + Eps) && m.MemberSizes.Values.All(s => s.All(v => v <= limit + Eps));
            string size = string.Join("×", m.EnvelopeSize.Select(v => R(v, 1)));
            w.Info("N-TBR-DEF90", Phrase(m.Default90 ? (m.Two ? "N-TBR-DEF90" : "N-TBR-DEF90.2") : (m.Two ? "N-TBR-DEF90.3" : "N-TBR-DEF90.4"), size, R(limit, 0)), "H");
        }
        // Each used slot with a finite length tops out at ZRest plus its length. For example,
        // ZRest 20 with lengths 150 and 170 gives a brush top of 190.
        var tops = c.Slots.Where(s => s.Use && double.IsFinite(s.Length)).Select(s => c.ZRest + s.Length).ToList();
        if (tops.Count > 0)
        {
            m.BrushTop = tops.Max();
            w.Info("N-TBR-BRUSH-TOP", Phrase("N-TBR-BRUSH-TOP", R(m.BrushTop.Value, 1)), "H");
        }
        w.Info("N-TBR-STABILITY-NOTE", Phrase("N-TBR-STABILITY-NOTE"), "H");
        w.Info("N-TBR-REAL-UNVERIFIED", Phrase("N-TBR-REAL-UNVERIFIED"), "H");

        // Structure is bad for any issue outside the pass, head, water and fit groups; the model
        // stays drawable when all of those are structure conflicts that can still be shown.
        var grouped = PassCodes.Concat(HeadCodes).Concat(WaterCodes).Concat(FitCodes).ToHashSet(StringComparer.Ordinal);
        var structure = m.Issues.Where(i => !grouped.Contains(i.Code)).ToList();
        // Drawable needs geometry, and every structure issue must be in DrawableStructure. An
        // empty structure list counts as drawable.
        m.Drawable = m.HasGeometry && structure.All(i => DrawableStructure.Contains(i.Code));
        // Why returns the distinct codes of one group in the order they were first collected.
        // State reads "bad" for any code and "ok" for none.
        IReadOnlyList<string> Why(IReadOnlyList<string> codes) => m.Issues.Select(i => i.Code).Where(codes.Contains).Distinct().ToList();
        string State(IReadOnlyList<string> why) => why.Count > 0 ? "bad" : "ok";
        var passWhy = Why(PassCodes);
        var headsWhy = Why(HeadCodes);
        var waterWhy = Why(WaterCodes);
        // Pass reads "unverified" when no slot is used, and heads when no used slot has a head.
        // Water is always judged, and fit is "none" unless Two.
        m.Status = new ToothbrushRackStatus(structure.Count > 0 ? "bad" : "ok",
            c.Slots.Any(s => s.Use) ? State(passWhy) : "unverified", passWhy,
            c.Slots.Any(s => s.Use && s.Head is not null) ? State(headsWhy) : "unverified", headsWhy,
            State(waterWhy), waterWhy,
            m.Two ? State(Why(FitCodes)) : "none");
        return m;
    }
}
