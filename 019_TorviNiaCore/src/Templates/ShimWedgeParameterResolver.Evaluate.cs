/*
 * Turns a dictionary of template parameter values into a ShimWedgeModel, and reports bad input as
 * issues on the model rather than as exceptions. Evaluate runs the stages in a fixed order: schema
 * validation, per-field range checks, height derivation in Derive, geometry checks in CheckShape,
 * mesh building in BuildBody, then contact, ground, path and record checks. All stages write into
 * the same model through one Collector. A stage that reports a blocking error ends the run early,
 * and the partly filled model is returned. Drawable is set to true only when every stage has run,
 * and the token is checked between the heavier stages.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>パラメータ値から形状モデル・点群・診断を作る（純粋。UI 非依存）。</summary>
public static partial class ShimWedgeParameterResolver
{
    /// <summary>
    /// A null dictionary throws ArgumentNullException. Cancellation through the token surfaces as
    /// OperationCanceledException at the checkpoints below. Validation failures always come back as
    /// a returned model whose Issues describe the problem.
    /// </summary>
    public static ShimWedgeModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // When "f.src" is absent, the values are copied into a new ordinal dictionary before
        // FillMissingSources adds to it, so the caller's dictionary is never changed.
        if (!values.ContainsKey("f.src"))
        {
            var filled = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            ShimWedgeTemplateDefinition.FillMissingSources(filled);
            values = filled;
        }

        // This validation result is used twice: here for structural problems, and again further
        // down for "length" issues.
        var issues = TemplateParameterValidator.Validate(ShimWedgeTemplateDefinition.Definition, values).Issues;
        var unknown = issues.Where(i => i.Code == "unknown").ToArray();
        // This catches any defined parameter that has no entry at all, whether or not the
        // validator reported it.
        var missing = ShimWedgeTemplateDefinition.Definition.Parameters.FirstOrDefault(p => !values.ContainsKey(p.Id));
        var typeIssue = issues.FirstOrDefault(i => i.Code is "type" or "allowlist" or "required" or "finite");
        // On a structural failure the model carries only a style, falling back to "S01" unless a
        // known style was given, plus one C-SHW-TEMPLATE issue. Unknown keys take priority; their
        // message gives the count of unknown keys and the first unknown id.
        if (unknown.Length > 0 || missing is not null || typeIssue is not null)
        {
            var bad = new ShimWedgeModel
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue style && ShimWedgeTemplateDefinition.Styles.Contains(style.Value) ? style.Value : "S01",
            };
            if (unknown.Length > 0)
            {
                bad.Issues.Add(new TemplateValidationIssue(unknown[0].ParameterId, "C-SHW-TEMPLATE", Phrase("C-SHW-TEMPLATE", unknown.Length, unknown[0].ParameterId)));
            }
            else
            {
                bad.Issues.Add(new TemplateValidationIssue(missing?.Id ?? typeIssue!.ParameterId, "C-SHW-TEMPLATE", Phrase("C-SHW-TEMPLATE.2")));
            }

            bad.Contexts.Add(new ShimWedgeIssueContext(null, null, null, "shape", "main"));
            return bad;
        }

        var style2 = E(values, "style");
        var model = new ShimWedgeModel { Style = style2, GrooveBase = E(values, "g.base"), Grooved = IsGrooved(values) };
        var collector = new Collector(model);
        // A range error on an active field is a hard error and blocks geometry.
        var active = ActiveKeys(values);
        foreach (var (path, message) in FieldErrors(values, active))
        {
            collector.Error("C-SHW-RANGE", $"「{Label(path)}」{message}", path);
        }

        // A range error on a number field that is not active goes into Dormant and is reported as
        // info only, so it never blocks evaluation.
        var activeSet = active.ToHashSet(StringComparer.Ordinal);
        foreach (var (path, message) in FieldErrors(values, ShimWedgeTemplateDefinition.NumberKeys.Where(k => !activeSet.Contains(k))))
        {
            model.Dormant.Add(new TemplateValidationIssue(path, "C-SHW-RANGE", $"「{Label(path)}」{message}"));
            collector.Info("N-SHW-DORMANT-FIELD", Phrase("N-SHW-DORMANT-FIELD", Label(path), message), path);
        }

        foreach (var issue in issues.Where(i => i.Code == "length"))
        {
            // The fallback of 500 is used only in the message, for parameters that declare no
            // MaxLength.
            var max = ShimWedgeTemplateDefinition.Definition.Parameters.First(p => p.Id == issue.ParameterId).MaxLength ?? 500;
            collector.Error("C-SHW-RANGE", $"「{Label(issue.ParameterId)}」{Phrase("field.length", max)}", issue.ParameterId);
        }

        // Any range or length error stops the run here, before Foot, the heights or the body are
        // set.
        if (collector.Any)
        {
            return model;
        }

        token.ThrowIfCancellationRequested();
        model.Foot = ReadFoot(values);
        model.Basis = E(values, "k.by");
        model.L = N(values, "k.L");
        model.W = N(values, "k.W");
        model.Pose = E(values, "o.pose");
        if (!Derive(values, model, collector))
        {
            return model;
        }

        CheckShape(values, model, collector);
        // CheckShape does not return early, so this test on StopCodes decides whether its errors
        // end the run.
        if (model.Issues.Any(i => StopCodes.Contains(i.Code)))
        {
            return model;
        }

        token.ThrowIfCancellationRequested();
        if (!BuildBody(model, collector))
        {
            return model;
        }

        token.ThrowIfCancellationRequested();
        CheckContact(values, model, collector);
        CheckGround(values, model, collector);
        CheckPath(values, model, collector);
        CheckRecords(values, model, collector);
        Finish(values, model, collector);
        model.Drawable = true;
        return model;
    }

    /// <summary>
    /// Fills H0 and H1 in one of three ways. With basis "tgt" they come from the foot target.
    /// Otherwise a wedge reads "k.h0" and "k.h1", and a flat part reads "k.h" for both. Returns
    /// false after reporting exactly one error, and leaves the heights unset in that case.
    /// </summary>
    private static bool Derive(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, Collector w)
    {
        var foot = m.Foot;
        var wedge = m.Wedge;
        double h0;
        double h1;
        if (m.Basis == "tgt")
        {
            var missing = new List<string>();
            if (!foot.Use)
            {
                missing.Add(Phrase("need.off"));
            }
            else
            {
                if (!foot.H.HasValue)
                {
                    missing.Add(Phrase("need.H"));
                }

                if (wedge)
                {
                    if (!foot.X.HasValue)
                    {
                        missing.Add(Phrase("need.x"));
                    }
                }
            }

            if (missing.Count > 0)
            {
                // The context names "f.H" (and "f.x" for a wedge) only when the foot is in use.
                // The issue itself is anchored to the main height field.
                w.Error("C-SHW-TGT-NEED", Phrase("C-SHW-TGT-NEED", string.Join("、", missing)), wedge ? "k.h0" : "k.h", new(foot.Use ? wedge ? ["f.H", "f.x"] : ["f.H"] : [], "tgtNeed", null, "shape", "main"));
                return false;
            }

            if (!wedge)
            {
                h0 = h1 = foot.H!.Value;
                m.HeightSource = "hsrc.flat";
                // For a flat part the target height must fall inside the "k.h" field range,
                // widened by Eps at each end.
                var (min, max) = ShimWedgeTemplateDefinition.FieldRange("k.h");
                if (h0 < min - Eps || h0 > max + Eps)
                {
                    w.Error("C-SHW-TGT-RANGE", Phrase("C-SHW-TGT-RANGE", R(h0, 3), R(min, 3), R(max, 3)), "f.H", new(["k.h"], null, null, "support", "foot"));
                    return false;
                }
            }
            else
            {
                h0 = N(values, "k.h0");
                var x1 = foot.X!.Value;
                // An x1 of zero would divide by zero in the extrapolation below.
                if (Math.Abs(x1) <= Eps)
                {
                    w.Error("C-SHW-TGT-X0", Phrase("C-SHW-TGT-X0"), "f.x", new(["k.h0", "f.H"], "tgtX0", null, "support", "foot"));
                    return false;
                }

                if (x1 < 0 || x1 > m.L + Eps)
                {
                    w.Error("C-SHW-TGT-X-RANGE", Phrase("C-SHW-TGT-X-RANGE", R(x1, 2), R(m.L, 2)), "f.x", new(["k.L"], null, null, "support", "foot"));
                    return false;
                }

                // The top surface is a straight line through h0 at x=0 and the target H at x1,
                // extended out to L. For example, h0=1, H=2, x1=50 and L=100 give h1 = 1 +
                // 1·100/50 = 3.
                h1 = h0 + ((foot.H!.Value - h0) * m.L / x1);
                m.HeightSource = "hsrc.wedge";
                // A target below h0 would give a downward slope, which is rejected here with a
                // tolerance of Eps.
                if (h1 < h0 - Eps)
                {
                    w.Error("C-SHW-TGT-LOW", Phrase("C-SHW-TGT-LOW", R(foot.H.Value, 3), R(h0, 3), R(h1, 3)), "f.H", new(["k.h0"], null, null, "support", "foot"));
                    return false;
                }

                if (h1 > ShimWedgeTemplateDefinition.FieldRange("k.h1").Max + Eps)
                {
                    w.Error("C-SHW-TGT-RANGE", Phrase("C-SHW-TGT-RANGE.2", R(h1, 3), R(ShimWedgeTemplateDefinition.FieldRange("k.h1").Max, 2)), "f.H", new(["f.x", "k.L"], null, null, "support", "foot"));
                    return false;
                }
            }
        }
        else if (wedge)
        {
            h0 = N(values, "k.h0");
            h1 = N(values, "k.h1");
        }
        else
        {
            h0 = h1 = N(values, "k.h");
        }

        // The reverse check applies only to "dir" input and uses a tolerance of 1e-12, not Eps.
        // For "tgt" input the same case has already been caught above.
        if (wedge && m.Basis == "dir" && h1 < h0 - 1e-12)
        {
            w.Error("C-SHW-WEDGE-REVERSE", Phrase("C-SHW-WEDGE-REVERSE", R(h1, 3), R(h0, 3)), "k.h1", new(["k.h0"], "wedgeReverse", null, "shape", "main"));
            return false;
        }

        m.H0 = h0;
        m.H1 = h1;
        if (wedge && Math.Abs(h1 - h0) <= Eps)
        {
            w.Warn("N-SHW-WEDGE-FLAT", Phrase("N-SHW-WEDGE-FLAT", R(h0, 3)), "k.h1");
        }

        // Both shapes warn when the thinner end is under 0.6, but with different message variants.
        if (Math.Min(h0, h1) < 0.6 - Eps)
        {
            w.Warn("N-SHW-THIN", Phrase(wedge ? "N-SHW-THIN" : "N-SHW-THIN.2", R(Math.Min(h0, h1), 3)), wedge ? "k.h0" : "k.h");
        }

        return true;
    }

    /// <summary>
    /// Errors found here build up in the collector rather than returning. Whether they stop the run
    /// is decided by the caller through StopCodes.
    /// </summary>
    private static void CheckShape(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, Collector w)
    {
        var wedge = m.Wedge;
        var l = m.L;
        var width = m.W;
        var h0 = m.H0;
        var h1 = m.H1;
        var c = N(values, "e.c");
        var side = E(values, "e.side");
        m.C = c;
        m.EdgeSide = side;
        var heightKey = wedge ? "k.h0" : "k.h";
        // Edge checks apply only when c is positive. The thinner end minus c must keep at least
        // 0.4: for example, h0=1 with c=0.7 leaves 0.3 and fails.
        if (c > 1e-12)
        {
            var top = Math.Min(h0, h1) - c;
            if (top < 0.4 - Eps)
            {
                w.Error("C-SHW-EDGE-OVER", Phrase(wedge ? "C-SHW-EDGE-OVER" : "C-SHW-EDGE-OVER.2", R(c, 2), R(top, 3)), "e.c", new([heightKey], "edgeOver", null, "shape", "detail"));
            }
            else if (width - (2 * c) < 1 - Eps || (side == "all" && l - (2 * c) < 1 - Eps))
            {
                // The message reports the smaller remaining extent. Length counts only for side
                // "all"; otherwise infinity keeps it out of the Min.
                w.Error("C-SHW-EDGE-OVER", Phrase("C-SHW-EDGE-OVER.3", R(c, 2), R(Math.Min(width - (2 * c), side == "all" ? l - (2 * c) : double.PositiveInfinity), 3)), "e.c", new(["k.W"], "edgeOver", null, "shape", "detail"));
            }
        }

        if (m.Grooved)
        {
            var grooveInput = (width: N(values, "g.w"), pitch: N(values, "g.p"), depth: N(values, "g.g"), endMargin: N(values, "g.e"), lenMargin: N(values, "g.b"));
            m.GrooveInput = grooveInput;
            // The pitch must exceed the slot width so that a rib is left between slots. Length
            // minus both end margins must fit one slot, and width minus both side margins must
            // stay positive.
            if (grooveInput.pitch <= grooveInput.width + Eps)
            {
                w.Error("C-SHW-GROOVE-PITCH", Phrase("C-SHW-GROOVE-PITCH", R(grooveInput.pitch, 2), R(grooveInput.width, 2)), "g.p", new(["g.w"], "groovePitch", null, "groove", "groove"));
            }

            if (l - (2 * grooveInput.endMargin) < grooveInput.width - Eps)
            {
                w.Error("C-SHW-GROOVE-NOFIT", Phrase("C-SHW-GROOVE-NOFIT", R(l - (2 * grooveInput.endMargin), 2), R(grooveInput.width, 2)), "g.e", new(["k.L", "g.w"], "grooveNoFit", null, "groove", "groove"));
            }

            if (width - (2 * grooveInput.lenMargin) <= Eps)
            {
                w.Error("C-SHW-GROOVE-LEN", Phrase("C-SHW-GROOVE-LEN", R(width - (2 * grooveInput.lenMargin), 2)), "g.b", new(["k.W"], "grooveLen", null, "groove", "groove"));
            }

            // Layout runs only when the collector holds no error yet, including the edge errors
            // above.
            if (!w.Any)
            {
                var layout = ShimWedgeBodyBuilder.Layout(l, width, grooveInput.width, grooveInput.pitch, grooveInput.endMargin, grooveInput.lenMargin);
                // The end margin has to clear the edge only when the edge runs on all sides. The
                // side margin has to clear c whenever c is positive. Both comparisons use a
                // tolerance of 0.0005.
                var rest = c > 1e-12 && side == "all" ? c : 0D;
                var edgeOver = layout.EndMargin <= rest + 0.0005;
                if (edgeOver || grooveInput.lenMargin <= (c > 1e-12 ? c : 0D) + 0.0005)
                {
                    // Picks the message variant: an end-margin clash uses ".2" when the edge
                    // affects the ends, otherwise the base variant. A side-margin clash uses ".4"
                    // when c is positive, otherwise ".3".
                    var id = edgeOver ? rest > 0 ? "C-SHW-GROOVE-EDGE.2" : "C-SHW-GROOVE-EDGE" : c > 1e-12 ? "C-SHW-GROOVE-EDGE.4" : "C-SHW-GROOVE-EDGE.3";
                    w.Error("C-SHW-GROOVE-EDGE", Phrase(id, edgeOver ? R(layout.EndMargin, 3) : R(grooveInput.lenMargin, 2)), edgeOver ? "g.e" : "g.b", new(["e.c"], "grooveEdge", null, "groove", "groove"));
                }

                if (grooveInput.pitch - grooveInput.width < 0.8 - 1e-9)
                {
                    w.Warn("N-SHW-GROOVE-RIB", Phrase("N-SHW-GROOVE-RIB", R(grooveInput.pitch - grooveInput.width, 2)), "g.p");
                }

                if (grooveInput.width < 0.6 - 1e-9)
                {
                    w.Warn("N-SHW-GROOVE-NARROW", Phrase("N-SHW-GROOVE-NARROW", R(grooveInput.width, 2)), "g.w");
                }

                // The residual for each slot is the height at its X1 minus the groove depth, and
                // the smallest residual picks the worst slot. For example, a height of 1.2 with
                // depth 1.0 gives 0.2, which is below 0.6 and so raises a warning. Below −0.0005
                // the groove cuts through; up to 0.0005 it reaches the bottom.
                var deltas = layout.Slots.Select(slot => m.HeightAt(slot.X1) - grooveInput.depth).ToArray();
                var residual = deltas.Min();
                var worst = Array.IndexOf(deltas, residual);
                var slot2 = layout.Slots[worst];
                if (residual < -0.0005)
                {
                    w.Error("C-SHW-GROOVE-THROUGH", Phrase("C-SHW-GROOVE-THROUGH", worst + 1, R(slot2.Center, 2), R(grooveInput.depth, 2), R(m.HeightAt(slot2.X1), 3), R(-residual, 3)), "g.g", new([heightKey], "grooveDeep", null, "groove", "groove"));
                }
                else if (residual <= 0.0005)
                {
                    w.Error("C-SHW-GROOVE-BOTTOM", Phrase("C-SHW-GROOVE-BOTTOM", worst + 1, R(slot2.Center, 2)), "g.g", new([heightKey], "grooveDeep", null, "groove", "groove"));
                }
                else if (residual < 0.6 - 1e-9)
                {
                    w.Warn("N-SHW-GROOVE-RESID", Phrase(wedge ? "N-SHW-GROOVE-RESID" : "N-SHW-GROOVE-RESID.2", R(residual, 3), worst + 1), "g.g");
                }
            }
        }

        if (B(values, "ob.use") && N(values, "ob.x1") <= N(values, "ob.x0") + Eps)
        {
            w.Error("C-SHW-OB-RANGE", Phrase("C-SHW-OB-RANGE", R(N(values, "ob.x1"), 2), R(N(values, "ob.x0"), 2)), "ob.x1", new(["ob.x0"], null, null, "support", "path"));
        }

        // The obstacle is stored whenever it is enabled, even if its range was just reported as an
        // error.
        if (B(values, "ob.use"))
        {
            m.Obstacle = (N(values, "ob.x0"), N(values, "ob.x1"), N(values, "ob.h"));
        }
    }

    /// <summary>
    /// Builds the mesh from the derived dimensions. An open mesh fails, and so do non-finite
    /// dimensions. After success the model holds Body, the 90-unit size flag and the areas.
    /// </summary>
    private static bool BuildBody(ShimWedgeModel m, Collector w)
    {
        var body = ShimWedgeBodyBuilder.Build(new(m.L, m.W, m.H0, m.H1, m.C, m.EdgeSide, m.GrooveInput));
        if (!body.Closed)
        {
            w.Error("C-SHW-MESH-OPEN", Phrase("C-SHW-MESH-OPEN", body.OpenEdges), "k.L");
            return false;
        }

        m.Body = body;
        m.HasGeometry = true;
        var size = body.Size;
        // Default90 is set only when every extent of the body is at most 90, within 1e-9.
        m.Default90 = size.All(v => v <= 90.0 + 1e-9);
        var dims = string.Join("×", size.Select(v => R(v, 2)));
        w.Info("N-SHW-DEF90", Phrase(m.Default90 ? "N-SHW-DEF90" : "N-SHW-DEF90.2", dims), "k.L");
        if (m.C > 1e-12 && m.EdgeSide == "all" && m.Wedge)
        {
            w.Info("N-SHW-EDGE-TOP", Phrase("N-SHW-EDGE-TOP", R(m.HeightAt(m.L - m.C), 3), R(m.H1, 3)), "e.c");
        }

        // On non-finite values Body stays assigned, but HasGeometry is reset to false.
        if (!new[] { m.L, m.W, m.H0, m.H1 }.Concat(size).All(double.IsFinite))
        {
            w.Error("C-SHW-CALC", Phrase("C-SHW-CALC"), "k.L");
            m.HasGeometry = false;
            return false;
        }

        // The removed area is slot count × slot width × slot length, where Item1 is the groove
        // width from CheckShape. For example, 5 slots × 0.8 × 20 gives 80.
        var removed = body.Layout is { } layout && m.GrooveInput is { } grooveInput
            ? layout.Count * grooveInput.Item1 * layout.Length
            : 0D;
        // In order: gross plan area, net area after grooves, removed area, and the summed absolute
        // area of the "top" cells. The plan area is then repeated twice more.
        m.Areas = new(
            m.L * m.W,
            (m.L * m.W) - removed,
            removed,
            body.Cells.Where(x => x.Kind == "top").Sum(x => Math.Abs(ShimWedgePlanar.Area(x.Polygon))),
            m.L * m.W,
            m.L * m.W);
        return true;
    }

    /// <summary>
    /// Builds the location text for an issue. Groove numbers are shown 1-based, coordinates are
    /// rounded to 2 places, and any kind other than "groove" or "edge" falls back to the "loc.top"
    /// wording.
    /// </summary>
    private static string LocationText(string kind, int groove, CadVector2 at)
        => kind switch
        {
            "groove" => Phrase("loc.groove", groove + 1, R(at.X, 2), R(at.Y, 2)),
            "edge" => Phrase("loc.edge", R(at.X, 2), R(at.Y, 2)),
            _ => Phrase("loc.top", R(at.X, 2), R(at.Y, 2)),
        };
}
