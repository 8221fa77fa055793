/*
 * Builds the shim wedge settings panel's read-only blocks (groove readout, print and use record
 * evidence, status, section planes, summary), fills the style picker thumbnails, and draws a
 * side-profile figure of the solid. Each refresh fetches a block by id, clears it, fills its
 * lines, notices and actions, and hands it to the settings view model with SetBlock. The style
 * picker and its background warm-up share _shwStyleWarmKey, so only one warm-up runs per input
 * key. When a warm-up finishes, the picker is refilled only if the same panel is still open and
 * the inputs are unchanged. The profile helpers build polygons in model x and scaled z, and
 * SwFigure places the main outline and the accent in one padded frame.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Input key of the style warm-up in flight, or null when none is running; it stops a second
    /// warm-up from starting for the same inputs.
    /// </summary>
    private string? _shwStyleWarmKey;
    private void RefreshShimWedgeGrooveBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel? current,
        bool pending,
        ShimWedgeModel? source,
        CadPartSetTemplateInstance? shown)
    {
        // The source notice, if there is one, is appended as a tail to the groove, status and
        // section notices, so all three show it consistently.
        var slabNotice = ShimWedgeSourceNotice(current, pending, source, shown, "groove");
        var slabTail = (IReadOnlyList<DeskPlateNotice>)(slabNotice is null ? Array.Empty<DeskPlateNotice>() : new[] { slabNotice });

        var groove = ShwBlock("groove-readout");
        ShwClear(groove);
        // All three of geometry, layout and groove input must be present; otherwise the else
        // branch shows only a notice.
        if (source is { HasGeometry: true, Layout: { } layout, GrooveInput: { } input })
        {
            var watched = source;
            // The count line lists each slot's width as X2 - X1. The residual line adds 1 to
            // MinResidualAt, turning the zero-based index into a one-based position for display.
            groove.Lines =
            [
                new DeskPlateLine(CadTexts["ShimWedge.Groove.Count"], CadTexts.Format("ShimWedge.Groove.CountValue", layout.Count, string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], layout.Slots.Select(q => SwMm(q.X2 - q.X1)))), "Design.ShimWedge.Groove.Count"),
                new DeskPlateLine(CadTexts["ShimWedge.Groove.Size"], CadTexts.Format("ShimWedge.Groove.SizeValue", SwMm(input.width), SwMm(layout.Length), SwMm(input.depth), SwMm(layout.Rib), SwMm3(layout.EndMargin)), "Design.ShimWedge.Groove.Size"),
                new DeskPlateLine(CadTexts["ShimWedge.Groove.Residual"], CadTexts.Format("ShimWedge.Groove.ResidualValue", string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], layout.Residuals.Select(SwMm3)), SwMm3(layout.MinResidual), layout.MinResidualAt + 1), "Design.ShimWedge.Groove.Residual"),
                new DeskPlateLine(CadTexts["ShimWedge.Groove.Area"], CadTexts.Format("ShimWedge.Groove.AreaValue", SwArea(watched.Areas.TopNominal), SwArea(watched.Areas.GrooveOpen), SwArea(watched.Areas.TopMaterial)), "Design.ShimWedge.Groove.Area"),
            ];
            // The accent geometry comes back through the out parameter and is stored next to the
            // main figure.
            groove.Figure = ShimWedgeGrooveFigure(watched, out var figureAccent);
            groove.FigureAccent = figureAccent;
            groove.FigureCaption = CadTexts["ShimWedge.Groove.FigureCaption"];
            groove.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Groove.Rule"], "Design.ShimWedge.Groove.Rule"),
                .. slabTail
            ];
        }
        else
        {
            // With style S03 the groove is offered but produced no geometry, so the Off text is
            // shown; any other style gets the NotStyle text.
            groove.Notices =
            [
                new DeskPlateNotice(PpNoticeKind.Info, CadTexts[ShimWedgeParameterResolver.E(values, "style") == "S03" ? "ShimWedge.Groove.Off" : "ShimWedge.Groove.NotStyle"], "Design.ShimWedge.Groove.Off"),
                .. slabTail
            ];
        }

        vm.SetBlock("groove-readout", groove);

        // When raw inputs or official geometry exist, both record states are recomputed against
        // them; otherwise the model's own PrintRecord and UseRecord are reused.
        var rawInputs = ShimWedgeRawInputs();
        var officialGeometry = ShimWedgeOfficialGeometry();
        var printRecord =
            source is null ? null
            : rawInputs.Count > 0 || officialGeometry is not null
                ? ShimWedgeParameterResolver.RecordState(values, source, "pr", rawInputs, officialGeometry)
                : source.PrintRecord;
        var useRecord =
            source is null ? null
            : rawInputs.Count > 0 || officialGeometry is not null
                ? ShimWedgeParameterResolver.RecordState(values, source, "ev", rawInputs, officialGeometry)
                : source.UseRecord;
        // Linking needs geometry, no pending raw inputs and an empty draft error list. A null
        // _shwEdit or DraftErrors makes the comparison with 0 false, so linking stays disabled.
        var canLink = source is { HasGeometry: true } && rawInputs.Count == 0 && _shwEdit?.DraftErrors?.Count == 0;

        // The "pr" and "ev" record kinds are rendered by the same code; kind selects the parameter
        // keys and the text prefix, and id names the block.
        foreach (var (kind, found, id) in new (string Kind, ShimWedgeEvidence? Evidence, string BlockId)[]
        {
            ("pr", printRecord, "pr-record"),
            ("ev", useRecord, "ev-record")
        })
        {
            var block = ShwBlock(id);
            ShwClear(block);
            // A record counts as linked only when its "<kind>.st" parameter equals "rec".
            var linked = ShimWedgeParameterResolver.E(values, kind + ".st") == "rec";
            // With no evidence found, a placeholder is built: "incomplete" when linked,
            // "unverified" otherwise, with no changes or arguments.
            var evidence = found ?? new ShimWedgeEvidence(kind, linked ? "incomplete" : "unverified", Array.Empty<ShimWedgeEvidenceChange>(), Array.Empty<(string, string, string)>(), "", "");

            var prefix = kind == "pr" ? "ShimWedge.PrintRecord." : "ShimWedge.Evidence.";
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts[prefix + "Label"], ShimWedgeEvidenceText(evidence, true), "Design." + prefix + "State")
            };
            // The link text line appears only for linked records that have non-empty text.
            if (linked)
            {
                var assuranceText = ShimWedgeParameterResolver.T(values, kind + ".lk");
                if (assuranceText is { Length: > 0 })
                {
                    lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Evidence.Link"], assuranceText, "Design." + prefix + "LinkInfo"));
                }
            }
            // The snapshot line shows the record conditions stored for this kind, only while
            // linked.
            if (linked)
            {
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Evidence.Snapshot"], ShimWedgeArgumentText(ShimWedgeParameterResolver.RecordConditionText(values, kind)), "Design." + prefix + "Snapshot"));
            }
            // A non-empty "<kind>.prev" adds a fixed notice line; the stored text itself is not
            // displayed.
            var priorRecognition = ShimWedgeParameterResolver.T(values, kind + ".prev");
            if (priorRecognition is { Length: > 0 })
            {
                lines.Add(new DeskPlateLine(CadTexts["ShimWedge.Evidence.Prev"], CadTexts["ShimWedge.Evidence.PrevValue"], "Design." + prefix + "Prev"));
            }

            block.Lines = lines;
            var actions = new List<DeskPlateAction>();
            // Unlinked records get Link, and linked stale or incomplete ones get Relink. When
            // canLink is false the command is null, so the button is shown disabled with the
            // LinkDisabled hint.
            if (!linked)
            {
                actions.Add(new DeskPlateAction(CadTexts[prefix + "LinkAction"], canLink ? new RelayCommand(() => LinkShimWedgeRecord(kind)) : null, "Design." + prefix + "Link", "soft", CadTexts["ShimWedge.Evidence.LinkDisabled"]));
            }
            else if (evidence.State == "stale" || evidence.State == "incomplete")
            {
                actions.Add(new DeskPlateAction(CadTexts["ShimWedge.Evidence.Relink"], canLink ? new RelayCommand(() => RelinkShimWedgeRecord(kind)) : null, "Design." + prefix + "Relink", "soft", CadTexts["ShimWedge.Evidence.LinkDisabled"]));
            }
            // Unlink is always listed but has a command only while linked.
            actions.Add(new DeskPlateAction(CadTexts["ShimWedge.Evidence.Unlink"], linked ? new RelayCommand(() => UnlinkShimWedgeRecord(kind)) : null, "Design." + prefix + "Unlink", "ghost", CadTexts["ShimWedge.Evidence.UnlinkDisabled"]));
            block.Actions = actions;
            var notices = new List<DeskPlateNotice>
            {
                new(PpNoticeKind.Info, CadTexts[prefix + "Rule"], "Design." + prefix + "Rule")
            };
            // Stale and incomplete records also get a warning suggesting relinking, matching the
            // Relink action offered above.
            if (evidence.State == "stale" || evidence.State == "incomplete")
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, CadTexts["ShimWedge.Evidence.RelinkHint"], "Design." + prefix + "RelinkHint"));
            }
            block.Notices = notices;
            vm.SetBlock(id, block);
        }

        var status = ShwBlock("status-readout");
        ShwClear(status);
        // Status lines take both record states computed above, so they agree with the evidence
        // blocks.
        status.Lines = new List<DeskPlateLine>(ShimWedgeStatusLines(source, shown, printRecord, useRecord, "Design.ShimWedge.Check"));
        status.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Status.Rule"], "Design.ShimWedge.Check.Rule"),
            .. slabTail
        ];
        vm.SetBlock("status-readout", status);

        var section = ShwBlock("section-readout");
        ShwClear(section);
        if (source is { HasGeometry: true })
        {
            var watched = source;
            // One button per section plane. The lambda captures each plane's Id, and the button is
            // styled "soft" only when it is the current section and the view is in section mode.
            section.Actions = new List<DeskPlateAction>(ShimWedgeParameterResolver.SectionPlanes(watched).Select(p =>
                new DeskPlateAction(ShimWedgeSectionName(p), new RelayCommand(() => SetShimWedgeSection(p.Id)), "Design.ShimWedge.Section." + p.Id, p.Id == _shwSection && _shwViewMode == "section" ? "soft" : "ghost", "")));
        }
        section.Notices =
        [
            new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Section.Rule"], "Design.ShimWedge.Section.Rule"),
            .. slabTail
        ];
        vm.SetBlock("section-readout", section);
    }

    private void RefreshShimWedgeSummary(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        ShimWedgeModel? model,
        bool pending,
        CadPartSetTemplateInstance? shown)
    {
        var summary = ShwBlock("summary");
        // Without a displayed instance the summary has no lines, though its notices are still set.
        summary.Lines = shown is null ? (IReadOnlyList<DeskPlateLine>)Array.Empty<DeskPlateLine>() : ShimWedgeSummaryLines(shown);
        var notices = new List<DeskPlateNotice>();
        // The expected-result notice appears only when the shown instance was built from inputs
        // other than the current values after derived fields are synced.
        if (shown is not null && !ShimWedgeSameInput(ShimWedgeParameterResolver.SyncDerived(values), shown))
        {
            // It is a warning with the Conflict text only when an invalid model exists and nothing
            // is pending. The expected envelope and result version are appended only for a valid
            // model with a three-component envelope and no pending work.
            notices.Add(new DeskPlateNotice((model is not null && model.IsValid) || pending ? PpNoticeKind.Info : PpNoticeKind.Warning, CadTexts[model is not null && !model.IsValid && !pending ? "PenHolder.Panel.Expected.Conflict" : "PenHolder.Panel.Expected.Pending"] + (model is { HasGeometry: true, IsValid: true, EnvelopeSize.Length: 3 } && !pending ? CadTexts.Format("PenHolder.Panel.Expected.Value", SwT3(model.EnvelopeSize), shown.ResultVersion) : ""), "Design.ShimWedge.Summary.Expected"));
        }
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts.Format("PenHolder.Panel.DefaultRule", ShimWedgeParameterResolver.R(90d, 2)), "Design.ShimWedge.Summary.DefaultRule"));
        notices.Add(new DeskPlateNotice(PpNoticeKind.Info, CadTexts["ShimWedge.Panel.ReferenceNote"], "Design.ShimWedge.Summary.Reference"));
        summary.Notices = notices;
        // Clearing the caption stops a stale caption from staying on the reused block.
        summary.Caption = "";
        vm.SetBlock("summary", summary);
    }

    private void FillShimWedgeStyleChoices(TemplateSettingsViewModel vm)
    {
        // Panels without a style field are left untouched.
        if (!vm.Fields.TryGetValue("style", out var field)) return;
        var values = vm.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        // Each style gets its own draft: the current values with style overridden. Styles other
        // than S03 also have "bev" forced to "off".
        var drafts = ShimWedgeTemplateDefinition.Styles.ToDictionary(style => style, style =>
        {
            var input = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal) { ["style"] = new TemplateEnumValue(style) };
            if (style != "S03") input["bev"] = new TemplateEnumValue("off");
            return input;
        }, StringComparer.Ordinal);

        // Styles whose preview is not cached yet are solved in the background.
        var pending = drafts.Values.Where(d => ShimWedgeParameterResolver.TryCached(d) is null).ToArray();
        // The thumbnails below are still built straight away; only the uncached drafts are sent to
        // be warmed.
        if (pending.Length > 0)
        {
            var key = ShimWedgeParameterResolver.InputKey(values);
            // The same input key is not warmed twice while a warm-up for it is running.
            if (_shwStyleWarmKey != key)
            {
                _shwStyleWarmKey = key;
                _shwStyleWarm = WarmShimWedgeStyleChoicesAsync(vm, pending, key);
            }
        }

        field.GraphicOptions = [.. ShimWedgeTemplateDefinition.Styles.Select(value => new TemplateSettingsGraphicOption(value, ShimWedgeChoiceName("style", value),
            ShimWedgeStyleFigure(drafts[value]), field.AutomationId + "." + value))];
        field.RefreshResources();
    }

    private async Task WarmShimWedgeStyleChoicesAsync(
        TemplateSettingsViewModel vm,
        IReadOnlyList<Dictionary<string, TemplateParameterValue>> drafts,
        string key)
    {
        try
        {
            // Drafts are evaluated on a worker thread, and EvaluateCached fills the cache that
            // TryCached reads.
            await Task.Run(() =>
            {
                foreach (var draft in drafts)
                {
                    ShimWedgeParameterResolver.EvaluateCached(draft);
                }
            });
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // The value stays uncached.
        }
        // Clearing the key lets a later fill start a new warm-up; the check keeps a newer
        // warm-up's key in place.
        if (_shwStyleWarmKey == key) _shwStyleWarmKey = null;
        // The refill runs only if every draft is now cached. A draft that failed above therefore
        // does not cause a refill that would immediately start another warm-up.
        if (ReferenceEquals(vm, _shwPanel) && ShimWedgeParameterResolver.InputKey(ShimWedgeValues()) == key &&
            drafts.All(d => ShimWedgeParameterResolver.TryCached(d) is not null))
        {
            FillShimWedgeStyleChoices(vm);
        }
    }

    // ---- Profile figure: side section of the built solid -------------------
    //
    // The `x` scale is the model's; `z` is stretched by `scale`.
    private static Vector2 SwV(double x, double y)
        => new((float)x, (float)y);

    /// <summary>
    /// Corners in order (x0,y0), (x1,y0), (x1,y1), (x0,y1), giving a closed quad.
    /// </summary>
    private static Vector2[] SwRect(double x0, double y0, double x1, double y1)
        => new[] { SwV(x0, y0), SwV(x1, y0), SwV(x1, y1), SwV(x0, y1) };

    // Accent outline: the merged marks, drawn in the same frame as the main figure.
    private static Geometry SwFigure(
        Vector2[][] main, IReadOnlyList<Vector2[]> marks, out Geometry accent)
    {
        // Bounds cover the main outline and the marks together, so both are drawn with the same
        // left and top origin.
        var all = main.Concat(marks).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(all);
        // Padding is 1/60 of the larger extent, but at least 0.5: a 120-wide figure gets 2, a
        // 12-wide one gets 0.5.
        var pad = Math.Max(0.5d, Math.Max(bounds.Width, bounds.Height) / 60d);
        var left = bounds.Left - pad;
        var top = bounds.Top + pad;
        // Overlapping marks are merged into one outline; with no marks the accent is empty.
        var merged = marks.Count > 0 ? NameplatePlanarGeometry.Union(marks) : Array.Empty<Vector2[]>();
        accent = FigureGeometry(merged, left, top);
        return FigureGeometry(main, left, top);
    }

    private static Geometry? ShimWedgeProfileFigure(ShimWedgeModel model, out Geometry? accent, out double scale)
    {
        var body = model.Body;
        var y = model.Foot.Y is { } fy && Math.Abs(fy) < model.W / 2 ? fy : 0d;
        var maxHeight = Math.Max(model.H0, model.H1);
        // Vertical exaggeration is 0.25·L/maxHeight clamped to [1, 6]. For L=100 and maxHeight=5
        // it is 5; for maxHeight=2 it would be 12.5 and is capped at 6. The 1e-6 floor avoids
        // dividing by zero.
        scale = Math.Max(1d, Math.Min(6d, 0.25d * model.L / Math.Max(maxHeight, 1e-6)));
        // Verticals at every cell breakpoint.
        var xs = body.Cells.SelectMany(c => c.Polygon.Select(p => p.X)).Append(0d).Append(model.L)
            .Where(x => x >= 0d && x <= model.L).Distinct().OrderBy(x => x).ToList();
        var lower = new List<Vector2>();
        // Breakpoints are walked from right to left, so after the bottom edge from 0 to L the
        // outline returns along the top and closes.
        for (var i = xs.Count - 1; i >= 0; i--)
        {
            // Heights are sampled just right and just left of each breakpoint. When they differ
            // beyond the tolerance, both points are kept, drawing a vertical step instead of a
            // slope.
            var zHigh = model.HeightAt(xs[i] + 1e-6);
            var zLow = model.HeightAt(xs[i] - 1e-6);
            lower.Add(SwV(xs[i], zHigh * scale));
            if (Math.Abs(zHigh - zLow) > SplitCollarAxisRotationTolerance) lower.Add(SwV(xs[i], zLow * scale));
        }
        // The bottom edge from (0,0) to (L,0) runs first, followed by the top edge traced back to
        // x=0.
        var main = new[] { new[] { SwV(0d, 0d), SwV(model.L, 0d) }.Concat(lower).ToArray() };
        var marks = new List<Vector2[]>();
        var foot = model.Foot;
        // The foot mark is drawn only when the foot is used and both its X and H are set.
        if (foot.Use && foot.X is { } fx && foot.H is { } fh)
        {
            var beta = (foot.Beta ?? 0d) * Math.PI / 180;
            // Half-length is projected by cos(beta): a rect foot uses A, otherwise D is used, and
            // when neither is set a fixed fraction of L.
            var reach = foot.Shape == "rect" && foot.A is { } fa ? fa * Math.Cos(beta) / 2 : foot.D is { } fd ? fd * Math.Cos(beta) / 2 : model.L * Stencil2DBridgeWidthStep;
            // Each end is raised or lowered by tan(beta)·reach about the foot height, then scaled
            // like the body heights.
            var z0 = (fh + Math.Tan(beta) * -reach) * scale;
            var z1 = (fh + Math.Tan(beta) * reach) * scale;
            // Mark thickness is a quarter of the scaled maximum height, but at least 0.4, so it
            // stays visible on flat wedges.
            var thickness = Math.Max(0.4, maxHeight * scale * 0.25);
            marks.Add(new[] { SwV(fx - reach, z0), SwV(fx + reach, z1), SwV(fx + reach, z1 + thickness), SwV(fx - reach, z0 + thickness) });
        }
        return SwFigure(main, marks, out accent);
    }
}
