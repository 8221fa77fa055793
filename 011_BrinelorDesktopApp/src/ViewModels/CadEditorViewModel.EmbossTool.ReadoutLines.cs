/*
 * Builds the readout rows that describe an emboss tool instance and warms its evaluation in the
 * background. WarmEmbossTool makes a key from the evaluator cache key, the result version and the
 * instance id, and starts at most one warm per distinct key. When the warm succeeds and the
 * project owner is unchanged, it refreshes the viewport, the item card, the output labels and the
 * preview. The static row builders read parameter values and an optional evaluation, and yield
 * nothing for sections that are switched off or have no data. Each row's third argument is a key
 * string from fixed prefixes plus an index, line, role, pose or kind where rows repeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.EmbossTool;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Key of the warm now in flight, or null when none is pending; a repeat call with the same key
    /// is dropped.
    /// </summary>
    private string? _emtWarmKey;

    /// <summary>
    /// Uses the current device, so a device change alone gives a new key.
    /// </summary>
    private void WarmEmbossTool(CadPartSetTemplateInstance instance) =>
        WarmEmbossTool(instance, EmbossToolCurrentDevice());

    private void WarmEmbossTool(CadPartSetTemplateInstance instance, EmbossToolDevice device)
    {
        // The result version and the instance id (format "N", no hyphens) are part of the key, so
        // a new result or another instance warms again even when inputs and device match.
        var key = EmbossToolEvaluator.CacheKey(EmbossToolSavedInputs(instance), device)
            + "|" + instance.ResultVersion + "|" + instance.InstanceId.ToString("N");
        // Same key already pending: skip, to avoid a second evaluation of identical inputs.
        if (key == _emtWarmKey)
        {
            return;
        }
        _emtWarmKey = key;
        // The task is discarded; the listed exception types are handled inside the async method.
        _ = WarmEmbossToolAsync(instance, device, key);
    }

    private async Task WarmEmbossToolAsync(CadPartSetTemplateInstance instance, EmbossToolDevice device, string key)
    {
        // Captured before the await so the refresh can be skipped if the project owner changes
        // during evaluation.
        var owner = CadProjectOwner;
        var ok = true;
        try
        {
            // Only success or failure matters here; the evaluation result is not kept.
            await EmbossToolEvaluator.EvaluateAsync(EmbossToolSavedInputs(instance), device);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Only these three types count as a failed warm; any other exception ends the task
            // without the refresh below.
            ok = false;
        }

        // Clear only if no newer warm has replaced the key, so a later call with this same key can
        // warm again.
        if (_emtWarmKey == key)
        {
            _emtWarmKey = null;
        }
        // No refresh after a failed warm or after the owner changed while evaluating.
        if (!ok || owner != CadProjectOwner)
        {
            return;
        }

        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();
        // Output labels are refreshed only when the preview is open and one of its choices is an
        // output of this instance.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c =>
                instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }
        // Without an active edit the observation is refreshed before the preview is scheduled;
        // during an edit the preview is scheduled first and the panel refreshed after.
        if (_emtEdit == null)
        {
            RefreshEmbossToolObservation();
            SchedulePreviewRefresh(true);
        }
        else
        {
            SchedulePreviewRefresh(true);
            RefreshEmbossToolPanel();
        }
    }
    /// <summary>
    /// Returns a message key when switching o.src or i.src to svg or draw would find no source,
    /// else null. Example: i.src to draw with no item in namespace "draw" gives NoArtDraw; null
    /// items count as none.
    /// </summary>
    private static string? EmbossToolEmptySource(IReadOnlyDictionary<string, TemplateParameterValue> values, string field, string to) =>
        field == "o.src" && to == "svg" && EmbossToolParameterResolver.SvgOutline(values) == null ? "Design.EmbossTool.Source.NoOuterSvg"
        : field == "o.src" && to == "draw" && EmbossToolParameterResolver.Drawing(values) == null ? "Design.EmbossTool.Source.NoOuterDraw"
        : field == "i.src" && to == "svg" && EmbossToolParameterResolver.SvgReference(values) == null ? "Design.EmbossTool.Source.NoArtSvg"
        : field == "i.src" && to == "draw" && !(EmbossToolParameterResolver.Items(values) ?? []).Any(i => i.Namespace == "draw") ? "Design.EmbossTool.Source.NoArtDraw"
        : null;

    private static IEnumerable<DeskPlateLine> EmbossToolPolarityLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? source)
    {
        var neg = EmbossToolParameterResolver.Polarity(values) == "neg";
        // The "k.a" value rounded to two decimals, shown with the tool polarity.
        var k = EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "k.a"), 2);
        yield return new(EmtT("Design.EmbossTool.Pol.Tool"), EmtF(neg ? "Design.EmbossTool.Pol.ToolNeg" : "Design.EmbossTool.Pol.ToolPos", k), "Design.EmbossTool.Pol.Tool");
        yield return new(EmtT("Design.EmbossTool.Pol.Ideal"), EmtT(neg ? "Design.EmbossTool.Pol.IdealNeg" : "Design.EmbossTool.Pol.IdealPos"), "Design.EmbossTool.Pol.Ideal");
        // The wall row needs a roller, evaluated dims and a finite wall; NaN or infinity skips it.
        if (EmbossToolParameterResolver.IsRoller(values) && source?.Dims is { } d && double.IsFinite(d.Wall))
        {
            yield return new(EmtT("Design.EmbossTool.Pol.Wall"), EmtF("Design.EmbossTool.Pol.WallValue", EmtMm3(d.Wall)), "Design.EmbossTool.Pol.Wall");
        }
    }

    private static IEnumerable<DeskPlateLine> EmbossToolMarginLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? source)
    {
        // Roller tools, a missing evaluation or one that is not drawable give no margin rows.
        if (EmbossToolParameterResolver.IsRoller(values) || source is not { Drawable: true })
        {
            yield break;
        }

        // The row shows the width and height of the bounds of the allowed face domain; a failed
        // domain or null bounds yields nothing.
        var faces = EmbossToolFace.Domains(source.Spec);
        if (faces.Ok && CookieCutterPlanar.Bounds(faces.Allowed) is { } b)
        {
            yield return new(EmtT("Design.EmbossTool.Margin.Domain"), EmtF("Design.EmbossTool.Margin.DomainValue", EmtMm(b.Width), EmtMm(b.Height)), "Design.EmbossTool.Margin.Domain");
        }
    }

    private static IEnumerable<DeskPlateLine> EmbossToolItemLines(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var items = EmbossToolParameterResolver.Items(values) ?? [];
        var global = EmbossToolParameterResolver.N(values, "k.w");
        // Counts by namespace: prefix "lib:", exactly "draw", prefix "svg:". Example: lib:a, draw,
        // svg:b, other gives total 4 with 1, 1, 1; "other" counts only in the total.
        var lib = items.Count(i => i.Namespace.StartsWith("lib:", StringComparison.Ordinal));
        var draw = items.Count(i => i.Namespace == "draw");
        var svg = items.Count(i => i.Namespace.StartsWith("svg:", StringComparison.Ordinal));
        // The dormant note is appended only when art is off; concatenating null adds nothing.
        yield return new(EmtT("Design.EmbossTool.Art.Items"), EmtF("Design.EmbossTool.Art.ItemsValue", items.Count, lib, draw, svg) + (EmbossToolParameterResolver.ArtOn(values) ? null : EmtT("Design.EmbossTool.Art.ItemsDormant")), "Design.EmbossTool.Art.Items");
        // Only the first eight items get rows; the zero-based index keeps each row key distinct.
        foreach (var (item, index) in items.Take(8).Select((x, i) => (x, i)))
        {
            // Anything not "draw" and not "lib:" is labelled Svg, including unknown namespaces.
            var origin = item.Namespace == "draw" ? "Draw" : item.Namespace.StartsWith("lib:", StringComparison.Ordinal) ? "Graphic" : "Svg";
            // Line items show the effective width with the global "k.w" as fallback, and say
            // whether it is the item's own width or the global one.
            var value = item.IsLine
                ? EmtF("Design.EmbossTool.Art.Row.Line", item.Name, EmtT(item.Closed ? "Design.EmbossTool.2D.Kind.ClosedLine" : "Design.EmbossTool.2D.Kind.OpenLine"), EmbossToolParameterResolver.R(item.EffectiveWidth(global), 2), EmtT(item.Width == null ? "Design.EmbossTool.Art.Row.WidthGlobal" : "Design.EmbossTool.Art.Row.WidthItem"))
                : EmtF("Design.EmbossTool.Art.Row.Fill", item.Name, item.EvenOdd ? EmtT("Design.EmbossTool.Art.Row.EvenOdd") : "", item.Rings.Count > 1 ? EmtF("Design.EmbossTool.Art.Row.Rings", item.Rings.Count) : "");
            yield return new(EmtT("Design.EmbossTool.Art.Row." + origin), value, "Design.EmbossTool.Art.Row." + index.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static IEnumerable<DeskPlateLine> EmbossToolWidthLines(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        foreach (var (item, index) in (EmbossToolParameterResolver.Items(values) ?? [])
            .Where(i => i.IsLine).Take(6).Select((x, i) => (x, i)))
        {
            var width = item.Width ?? double.NaN;
            var source = item.SourceWidth is { } v ? EmtF("Design.EmbossTool.Stroke.RowSource", EmbossToolParameterResolver.R(v, 3)) : "";
            var how = item.WidthSource switch { "user" => EmtT("Design.EmbossTool.Stroke.RowUser"), "src" => EmtT("Design.EmbossTool.Stroke.RowFromSource"), _ => "" };
            // The threshold sits just under 0.6 so a width of 0.6 with rounding error is not
            // flagged. Example: 0.55 gets the thin note, 0.6 does not, and NaN never does because
            // the comparison is false.
            var thin = width < 0.5999999 ? EmtF("Design.EmbossTool.Stroke.RowThin", EmbossToolParameterResolver.R(0.6, 2)) : "";
            // The index counts only line items, at most six.
            yield return new(EmbossToolParameterResolver.ItemName(item), EmtF("Design.EmbossTool.Stroke.Row", EmbossToolParameterResolver.R(width, 3), source, how, thin), "Design.EmbossTool.Stroke.Row." + index.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static DeskPlateLine? EmbossToolGlyphBox(EmbossToolEvaluation? source, int line)
    {
        // Uses the first text entry for this line that has a non-empty region; no match or null
        // bounds returns null.
        if (source?.Model?.Text.FirstOrDefault(t => t.Line == line) is { Region.Count: > 0 } t
            && CookieCutterPlanar.Bounds(t.Region) is { } b)
        {
            return new(EmtT("Design.EmbossTool.Text.Size"), EmtF("Design.EmbossTool.Text.SizeValue", EmtMm3(b.Width), EmtMm3(b.Height)), "Design.EmbossTool.Text" + line.ToString(CultureInfo.InvariantCulture) + ".Size");
        }
        return null;
    }

    private static IEnumerable<DeskPlateLine> EmbossToolArrayLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? source)
    {
        if (!EmbossToolParameterResolver.ArOn(values))
        {
            yield break;
        }

        var spec = EmbossToolParameterResolver.Resolve(values);
        // The unit count comes from the resolved spec, shown next to "ar.nx" and "ar.ny" rounded
        // to whole numbers.
        yield return new(EmtT("Design.EmbossTool.Array.Units"), EmtF("Design.EmbossTool.Array.UnitsValue", spec.Units.Count, EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "ar.nx"), 0), EmbossToolParameterResolver.R(EmbossToolParameterResolver.N(values, "ar.ny"), 0)), "Design.EmbossTool.Array.Units");
        var model = source?.Model;
        if (model == null)
        {
            yield break;
        }
        yield return new(EmtT("Design.EmbossTool.Array.Union"), EmtF("Design.EmbossTool.Array.UnionValue", EmtMm(model.AreaArt)), "Design.EmbossTool.Array.Union");
        // The clipped row appears only for a positive clipped area.
        if (model.ClippedArea > 0)
        {
            yield return new(EmtT("Design.EmbossTool.Array.Clipped"), EmtF("Design.EmbossTool.Array.ClippedValue", EmtMm3(model.ClippedArea)), "Design.EmbossTool.Array.Clipped");
        }
    }

    private static IEnumerable<DeskPlateLine> EmbossToolCycleLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        EmbossToolEvaluation? source)
    {
        if (!EmbossToolParameterResolver.CyOn(values))
        {
            yield break;
        }

        if (source?.Dims is { } d)
        {
            // The relation row needs evaluated dims and shows C0 to six decimals; the unit count
            // row follows regardless.
            yield return new(EmtT("Design.EmbossTool.Cycle.Relation"), EmtF("Design.EmbossTool.Cycle.RelationValue", EmbossToolParameterResolver.R(d.C0, 6)), "Design.EmbossTool.Cycle.Relation");
        }
        yield return new(EmtT("Design.EmbossTool.Cycle.Units"), EmtF("Design.EmbossTool.Cycle.UnitsValue", EmbossToolParameterResolver.Resolve(values).Units.Count), "Design.EmbossTool.Cycle.Units");
    }

    private static IEnumerable<DeskPlateLine> EmbossToolChainLines(EmbossToolEvaluation? source)
    {
        // Needs an assembly with a chain and a model; otherwise no rows.
        if (source?.Assembly is not { Chain: { } c } || source.Model == null)
        {
            yield break;
        }

        yield return new(EmtT("Design.EmbossTool.Hw.HeadFace"), EmtF("Design.EmbossTool.Hw.AtX", EmtMm3(c.Xh)), "Design.EmbossTool.Hw.HeadFace");
        // The second value is half of the model chain's B; Yes is shown when Smooth is zero or
        // more.
        yield return new(EmtT("Design.EmbossTool.Hw.SmoothEnd"), EmtF("Design.EmbossTool.Hw.SmoothEndValue", EmtMm3(c.Xs), EmtMm(source.Model.Chain.B / 2), EmtT(source.Assembly.Smooth >= 0 ? "Design.EmbossTool.Hw.Yes" : "Design.EmbossTool.Hw.No")), "Design.EmbossTool.Hw.SmoothEnd");
        yield return new(EmtT("Design.EmbossTool.Hw.End"), EmtF("Design.EmbossTool.Hw.AtX", EmtMm3(c.Xe)), "Design.EmbossTool.Hw.End");
        yield return new(EmtT("Design.EmbossTool.Hw.NutSpan"), EmtF("Design.EmbossTool.Hw.NutSpanValue", EmtMm3(c.Nut.Lo), EmtMm3(c.Nut.Hi)), "Design.EmbossTool.Hw.NutSpan");
        // Remaining length is end minus nut top. Example: Xe 40 and Nut.Hi 32.5 give "7.5 mm"; the
        // unit is appended here, not by the key.
        yield return new(EmtT("Design.EmbossTool.Hw.Rest"), EmtMm3(c.Xe - c.Nut.Hi) + " mm", "Design.EmbossTool.Hw.Rest");
    }

    private static string EmbossToolFitRowText(EmbossToolFitRow row)
    {
        var text = EmtF("Design.EmbossTool.Fit.RowValue", EmbossToolArgumentText(row.Label), EmbossToolParameterResolver.GI(row.Lo, row.Hi), EmbossToolRelationName(row.Class));
        // An empty or null note adds no separator.
        if (row.Note is { Length: > 0 } note)
        {
            text += EmtT("Design.EmbossTool.Arg.ReadingSeparator") + EmbossToolArgumentText(note);
        }
        // The face area is appended only for touching (face-producing) relations, as 016's axTouch phrase with a positive face area.
        if (row.Class == EmbossToolRelationClass.Touch && row.Face is { Area: > 0 } face)
        {
            text += EmtF("Design.EmbossTool.Fit.RowFace", EmtMm(face.Area));
        }
        return text;
    }

    private static IReadOnlyList<EmbossToolPoseAdvice> EmbossToolAdviceOf(EmbossToolEvaluation model, string role)
        => EmbossToolAdviceMemo.GetOrCreateValue(model).GetOrAdd(role, r => EmbossToolOutput.Advice(model, r));

    private static IEnumerable<DeskPlateLine> EmbossToolAdviceLines(EmbossToolEvaluation source, string role)
    {
        foreach (var c in EmbossToolAdviceOf(source, role))
        {
            var value = EmtF("Design.EmbossTool.Pose.RowValue", EmbossToolParameterResolver.R(c.Overhang, 1), EmbossToolParameterResolver.R(c.Bed, 1))
                + (c.NoBed ? EmtT("Design.EmbossTool.Pose.RowNoBed") : "")
                + (c.Recommended ? EmtT("Design.EmbossTool.Pose.RowRec") : "");
            // Recommended poses get a star prefix and a suffix; role and pose make the row key
            // unique.
            yield return new(
                (c.Recommended ? "★ " : "") + EmbossToolPoseName(role, c.Pose),
                value,
                "Design.EmbossTool.Pose.Row." + role + "." + c.Pose);
        }
    }

    private static IEnumerable<DeskPlateLine> EmbossToolRecordLines(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        var label = EmbossToolParameterResolver.T(values, kind + ".lk");
        // Link info appears only with a non-empty label and the kind's ".st" enum set to "rec".
        if (label is { Length: > 0 } && values.GetValueOrDefault(kind + ".st") is TemplateEnumValue s && s.Value == "rec")
        {
            yield return new(EmtT("Design.EmbossTool.Record.LinkInfo"), label, "Design.EmbossTool.Record." + kind + ".LinkInfo");
        }
        var previous = EmbossToolParameterResolver.T(values, kind + ".prev");
        if (previous is { Length: > 0 })
        {
            // The previous record is '|'-separated: the first part names it, and the last part is
            // a reason only with three or more parts. Example: "a|b|why" shows reason "why", "a|b"
            // shows none.
            var parts = previous.Split('|');
            // The name falls back to the phrase table and then to the raw first part.
            var name = EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("rec." + kind + "." + parts[0]), EmbossToolParameterResolver.Phrases.GetValueOrDefault("rec." + kind + "." + parts[0], parts[0]));
            var why = parts.Length > 2 ? parts[^1] : "";
            yield return new(EmtT("Design.EmbossTool.Record.Previous"), EmtF("Design.EmbossTool.Record.PreviousValue", name) + (why.Length > 0 ? EmtF("Design.EmbossTool.Record.PreviousWhy", EmbossToolArgumentText(why)) : ""), "Design.EmbossTool.Record." + kind + ".Previous");
        }
        // The scope row is always emitted, even when the previous rows were skipped.
        yield return new(EmtT("Design.EmbossTool.Record.Scope"), EmtT("Design.EmbossTool.Record.Scope." + kind), "Design.EmbossTool.Record." + kind + ".Scope");
    }
}
