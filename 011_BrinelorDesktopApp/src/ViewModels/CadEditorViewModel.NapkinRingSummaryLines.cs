/*
 * Builds the localized summary rows (DeskPlateLine) that a napkin ring template instance shows in
 * its card, bore and record sections, summary, art list and confirmation dialogs, and runs two
 * asynchronous workflows. WarmNapkinRingAsync evaluates the saved inputs in the background and
 * refreshes the views only if the project owner captured before the await is unchanged.
 * FitNapkinRingArtAsync computes a fit off the UI thread, asks for confirmation and applies the
 * new scale only if the edit session, the panel and the canonical parameter values are all the
 * same as before. Two fields hold state across calls: a cache for the style-selector figure and a
 * guard that opens the batch groups once. The row builders that yield are iterators, so their rows
 * are rebuilt each time the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // The style-selector figure, keyed by the body-input key + style; null means "not computed yet".
    private (string Key, Geometry? Figure, Geometry? FigureAccent)? _nkrStyleFigure;

    // The panel and batch id whose batch group was last expanded.
    private (TemplateSettingsViewModel Vm, string Key)? _nkrBatchGroupOpened;

    /// <summary>Background warm compile; once finished it refreshes the views only while the
    /// same scene/document is still open.</summary>
    private async Task WarmNapkinRingAsync(CadPartSetTemplateInstance instance, TorviNia.Geometry.Templates.NapkinRing.NapkinRingDevice device, string key)
    {
        // A warm of an old scene/document must not touch the new one.
        var epoch = CadProjectOwner;
        // Stays true unless evaluation throws one of the three filtered exception types; any other
        // exception escapes and faults the returned task.
        bool ok = true;
        try
        {
            await TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluator
                .EvaluateAsync(NapkinRingSavedInputs(instance), device);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // The filtered failure is swallowed: the warm key is still cleared below, but no view
            // is refreshed.
            ok = false;
        }

        // Clears the marker only while it still names this warm, so a warm started later for
        // another key keeps its marker. This runs before the failure and epoch checks, so the key
        // is cleared in every case.
        if (_nkrWarmKey == key)
        {
            _nkrWarmKey = null;
        }

        // If CadProjectOwner changed during the await, the result belongs to a scene or document
        // that is no longer open, and refreshing would show stale data.
        if (!ok || epoch != CadProjectOwner)
        {
            return;
        }

        // Dimensions and the desk plate card are refreshed first because they depend only on the
        // warmed evaluation, not on whether an editor is open.
        RefreshViewportDimensions();
        RefreshDeskPlateItemCard();

        // Relabel the output choices when the open preview lists one of this instance's outputs.
        if (IsCadOutputPreviewOpen && _cadOutputChoices.Any(c =>
                instance.Outputs.Any(o => o.ItemId == c.Id)))
        {
            RefreshCadOutputChoiceLabels();
        }

        // Without an open editor there is no panel to rebuild, so only the observation and the 3D
        // preview are refreshed.
        if (_nkrEdit is null)
        {
            RefreshNapkinRingObservation();
            // No editor open — still refresh the 3D preview so the warmed member shows
            // without a manual update.
            SchedulePreviewRefresh(true);
            return;
        }

        // With an editor open, the preview is rescheduled and the panel rebuilt so it picks up the
        // warmed result.
        SchedulePreviewRefresh(true);
        RefreshNapkinRingPanel();
    }

    private static IEnumerable<DeskPlateLine> NapkinRingItemRowLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null item list becomes empty, so no rows are yielded.
        var items = NapkinRingParameterResolver.Items(values) ?? Array.Empty<TorviNia.Core.Templates.CookieCutterItem>();
        // This global width is used by any line item that has no Width of its own.
        var global = NapkinRingParameterResolver.N(values, "k.w");
        // Only the first eight items get rows; the index pairs with each item so every row gets
        // its own key, Row.0 through Row.7.
        foreach (var (item, i) in items.Take(8).Select((x, i) => (x, i)))
        {
            // The namespace "draw" maps to Draw, any namespace starting with "lib:" (ordinal,
            // case-sensitive) to Graphic, and any other to Svg; the result also picks the row's
            // label key.
            var kind = item.Namespace switch { "draw" => "Draw", var n when n.StartsWith("lib:", StringComparison.Ordinal) => "Graphic", _ => "Svg" };
            // Line items show open or closed, the width (item width, else global) and where that
            // width came from; fill items pass an empty string for the even-odd marker unless it
            // is set, and for the ring count unless there is more than one ring.
            var detail = item.IsLine
                ? NkrF("Design.NapkinRing.Art.Row.Line", item.Name,
                    NkrT(item.Closed ? "Design.NapkinRing.Art.Row.ClosedLine" : "Design.NapkinRing.Art.Row.OpenLine"),
                    NapkinRingParameterResolver.R(item.Width ?? global, 2),
                    NkrT(item.Width is null ? "Design.NapkinRing.Art.Row.WidthGlobal" : "Design.NapkinRing.Art.Row.WidthItem"))
                : NkrF("Design.NapkinRing.Art.Row.Fill", item.Name,
                    item.EvenOdd ? NkrT("Design.NapkinRing.Art.Row.EvenOdd") : "",
                    item.Rings.Count > 1 ? NkrF("Design.NapkinRing.Art.Row.Rings", item.Rings.Count) : "");
            // The key suffix is formatted with the invariant culture, so it reads the same under
            // any UI locale.
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Art.Row." + kind), detail,
                "Design.NapkinRing.Art.Row." + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Fits the art to its zone; the new scale is applied only after the user
    /// confirms it and while the values are unchanged.</summary>
    internal async Task FitNapkinRingArtAsync()
    {
        // The editor and panel are captured so that after each await the method can tell whether
        // the session was closed or replaced.
        var edit = _nkrEdit;
        var vm = _nkrPanel;
        // Fitting is refused while the draft has errors, because the inputs could not be built
        // reliably.
        if (edit is null || vm is null || edit.DraftErrors.Count > 0)
        {
            return;
        }

        // This snapshot feeds the fit and is compared again after the dialog to detect edits made
        // meanwhile.
        var before = NapkinRingValues();
        var text = await NapkinRingTextAsync(before);
        var inputs = NapkinRingInputsFor(before, text);
        // The fit runs on the thread pool; the check below discards the result if the editor or
        // panel changed while it ran.
        var fit = await Task.Run(() => TorviNia.Geometry.Templates.NapkinRing.NapkinRingFit.ToZone(inputs));
        if (edit != _nkrEdit || vm != _nkrPanel)
        {
            return;
        }

        if (!fit.Ok)
        {
            // The status key is built from the fit's reason, so each reason needs a matching
            // resource entry.
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Art.FitNone." + fit.Why));
            return;
        }

        // Three fixed rows: the scale change from FromPercent to ScalePercent, the offset handling
        // and what is kept.
        var lines = new List<DeskPlateLine>
        {
            new(NkrT("Design.NapkinRing.Art.FitScale"),
                NkrF("Design.NapkinRing.Art.FitScaleValue",
                    NapkinRingParameterResolver.R(fit.FromPercent, 2),
                    NapkinRingParameterResolver.R(fit.ScalePercent, 2)),
                "Design.NapkinRing.Art.FitAsk.Scale"),
            new(NkrT("Design.NapkinRing.Art.FitOffset"),
                NkrT("Design.NapkinRing.Art.FitOffsetValue"), "Design.NapkinRing.Art.FitAsk.Offset"),
            new(NkrT("Design.NapkinRing.Art.FitKeep"),
                NkrT("Design.NapkinRing.Art.FitKeepValue"), "Design.NapkinRing.Art.FitAsk.Keep")
        };
        // An unresolved fit adds a verify row so the user sees the caveat before confirming.
        if (!fit.Resolved)
        {
            lines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.FixAsk.Verify"),
                NkrT("Design.NapkinRing.Art.FitUnresolved"), "Design.NapkinRing.Art.FitAsk.Unresolved"));
        }

        // The dialog passes "confirm" as its answer id and no extra buttons; any other answer,
        // including closing it, counts as a refusal.
        var answered = await AskNapkinRingAsync(NkrT("Design.NapkinRing.Art.FitTitle"),
            NkrF("Design.NapkinRing.Art.FitBody", _nkrName), "confirm",
            NkrT("Design.NapkinRing.Art.FitConfirm"),
            Array.Empty<(string, string, string)>(), lines);
        // The session is checked again because the dialog awaited the user.
        if (answered != "confirm" || edit != _nkrEdit || vm != _nkrPanel)
        {
            return;
        }

        // Values changed while the dialog was open.
        if (NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before))
        {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Stale"));
            return;
        }

        // Only the scale percentage feeds the applied set; the offset and other values in the fit
        // result are not passed.
        ApplyNapkinRingSet(TorviNia.Geometry.Templates.NapkinRing.NapkinRingFit.Set(fit.ScalePercent));
    }

    private void ApplyNapkinRingStyleFigure(
        DeskPlateBlockViewModel block, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var style = NapkinRingParameterResolver.Style(values);
        // Example: body key "b1" and style "s2" give "b1|s2"; a change to either forces the
        // figures to be rebuilt.
        var key = NapkinRingParameterResolver.BodyInputKey(values) + "|" + style;
        // A matching key reuses the cached geometries, so a style figure is computed once per body
        // input and style.
        if (_nkrStyleFigure is not { } entry || entry.Key != key)
        {
            // One figure per style, side by side; the selected style goes into the accent rings.
            var solidRings = new List<Vector2[]>();
            var accent = new List<Vector2[]>();
            // Figures are laid left to right with an 8-unit gap. Example: a cover with MinX 5 and
            // width 20 gets dx = 0 - 5 = -5 so it starts at 0, and the cursor moves to 28 for the
            // next figure.
            const double spacing = 8;
            var cursor = 0f;
            foreach (var styleOption in TorviNia.Core.Templates.NapkinRingTemplateDefinition.Styles)
            {
                var cover = Brinelor.Desktop.App.Services.NapkinRingCoverGeometry.OfStyle(values, styleOption);
                // Styles with no cover geometry are skipped and take no horizontal space.
                if (cover is null)
                {
                    continue;
                }
                var dx = cursor - (float)cover.MinX;
                // Each figure is shifted so that its lowest Y sits at 0, aligning all bases.
                var dy = -(float)cover.MinY;
                // The selected style's rings go to the accent list and all others to the solid
                // list.
                var target = styleOption == style ? accent : solidRings;
                target.AddRange(System.Linq.Enumerable.Select(cover.Solid, ring =>
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ring, p => new Vector2(
                        p.X + dx, p.Y + dy)))));
                cursor += (float)(cover.Width + spacing);
            }
            // An empty result is cached too, as a null pair, so the same key is not recomputed.
            if (solidRings.Count + accent.Count == 0)
            {
                _nkrStyleFigure = (key, null, null);
            }
            else
            {
                // Both figures share one frame so they stay aligned.
                var frame = StcFrame([.. solidRings, .. accent]);
                // One frame spanning all rings keeps the solid and accent geometries aligned; a
                // geometry is built only when its list is non-empty.
                _nkrStyleFigure = (key,
                    solidRings.Count > 0 ? FigureGeometry(solidRings, frame.Item1, frame.Item2) : null,
                    accent.Count > 0 ? FigureGeometry(accent, frame.Item1, frame.Item2) : null);
            }
            // The entry is read back from the field so both branches end with the same cached
            // value.
            entry = _nkrStyleFigure!.Value;
        }
        // With nothing to draw the block is left untouched, including any figure it already had.
        if (entry.Figure is null && entry.FigureAccent is null)
        {
            return;
        }
        block.Figure = entry.Figure;
        block.FigureAccent = entry.FigureAccent;
        block.FigureCaption = NkrT("Design.NapkinRing.Style.FigureCaption");
    }

    private IEnumerable<DeskPlateLine> NapkinRingSummaryExtraLines(
        CadPartSetTemplateInstance shown, TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation? model)
    {
        // The size row needs an envelope of exactly three components and a volume.
        if (model?.Dims is { Envelope.Count: 3 } dims && dims.Volume is { } volume)
        {
            yield return new DeskPlateLine(
                NkrT("Design.NapkinRing.Summary.MemberSize"),
                NkrF("Design.NapkinRing.Summary.MemberSizeValue", NkrT3(dims.Envelope),
                    NapkinRingParameterResolver.R(volume, 1)),
                "Design.NapkinRing.Summary.Size");
        }

        var preset = NapkinRingParameterResolver.T(shown.Parameters, "preset");
        // Only a budget with exactly three entries produces a row; other presets show none.
        if (NapkinRingTemplateDefinition.PresetBudget(preset) is { Count: 3 } budget)
        {
            yield return new DeskPlateLine(
                NkrF("Design.NapkinRing.Summary.Budget", preset), NkrF("Design.NapkinRing.Summary.BudgetValue", NkrT3(budget)),
                "Design.NapkinRing.Summary.Budget");
        }

        // Which of the two texts is used depends on Default90; the number 90 is passed as a format
        // argument.
        if (model is not null)
        {
            yield return new DeskPlateLine(
                NkrT("Design.NapkinRing.Summary.Default"),
                NkrF(model.Default90 ? "Design.NapkinRing.Summary.DefaultOver" : "Design.NapkinRing.Summary.DefaultIn", NapkinRingParameterResolver.R(90d, 2)),
                "Design.NapkinRing.Summary.Default");
        }

        // The device row needs a drawable model with a mesh, since FitsDevice checks it against
        // the current device at the stored pose and "out.rot" rotation.
        if (model is { Drawable: true, Mesh: not null })
        {
            var device = NapkinRingCurrentDevice();
            var pose = NapkinRingParameterResolver.Pose(shown.Parameters);
            var rot = NapkinRingParameterResolver.N(shown.Parameters, "out.rot");
            yield return new DeskPlateLine(
                NkrT("Design.NapkinRing.Summary.Device"),
                NkrF(model.FitsDevice(device, pose, rot) ? "Design.NapkinRing.Summary.DeviceFits" : "Design.NapkinRing.Summary.DeviceOut",
                    NkrT3(device.Size), device.Id),
                "Design.NapkinRing.Summary.Device");
        }
    }

    private IEnumerable<DeskPlateLine> NapkinRingSummaryBoreLines(TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation? model)
    {
        // Without dimensions no bore row is yielded at all.
        if (model?.Dims is not { } dims)
        {
            yield break;
        }

        // An elliptical bore shows both bore values and the "r.t" parameter; a circular one shows
        // only the first bore value.
        var ell = NapkinRingParameterResolver.IsEllipse(model.Values);
        yield return new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Design"),
            ell ? NkrF("Design.NapkinRing.Bore.DesignEllipse", NkrMm3(dims.Bore.Item1), NkrMm3(dims.Bore.Item2),
                    NkrMm(NapkinRingParameterResolver.N(model.Values, "r.t")))
                : NkrF("Design.NapkinRing.Bore.DesignCircle", NkrMm3(dims.Bore.Item1)),
            "Design.NapkinRing.Summary.Bore.Design");

        // The net row appears only for a drawable model.
        if (model.Drawable)
        {
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Net"), NapkinRingNetText(model, dims),
                "Design.NapkinRing.Summary.Bore.Net");
        }

        // The entrance row appears only with a positive fillet; a circle's entrance is prefixed
        // with ⌀.
        if (dims.Fillet > 0)
        {
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Entrance"),
                NkrF("Design.NapkinRing.Bore.EntranceValue", ell
                        ? NkrT2(dims.Entrance.Item1, dims.Entrance.Item2)
                        : "⌀" + NkrMm3(dims.Entrance.Item1), NkrMm(dims.Fillet)),
                "Design.NapkinRing.Summary.Bore.Entrance");
        }

        // The outer row is yielded whenever dimensions exist.
        yield return new DeskPlateLine(NkrT("Design.NapkinRing.Bore.Outer"), NkrT2(dims.Outer.Item1, dims.Outer.Item2),
            "Design.NapkinRing.Summary.Bore.Outer");
    }

    private static string NapkinRingNetText(TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation model,
        TorviNia.Geometry.Templates.NapkinRing.NapkinRingDims dims)
    {
        // Any error coded "boreHit" replaces the measured net value with the hit text.
        if (model.Errors.Any(e => e.Code == "boreHit"))
        {
            return NkrT("Design.NapkinRing.Bore.NetHit");
        }

        return NkrF("Design.NapkinRing.Bore.NetValue", NkrMm3(dims.NetMeasured));
    }

    private static IEnumerable<DeskPlateLine> NapkinRingRecordLines(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        // The record counts as linked only when kind + ".st" holds the enum value "rec"; for kind
        // "x" the key is "x.st".
        var linked = values.GetValueOrDefault(kind + ".st") is TemplateEnumValue { Value: "rec" };
        // The link row also needs a non-empty link text; the conditions row below needs only the
        // link.
        if (linked && NapkinRingParameterResolver.T(values, kind + ".lk") is { Length: > 0 } link)
        {
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Record.Link"), link,
                "Design.NapkinRing.Record." + kind + ".LinkInfo");
        }

        if (linked)
        {
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Record.Conditions"),
                NapkinRingArgumentText(NapkinRingParameterResolver.RecordConditionText(values, kind)),
                "Design.NapkinRing.Record." + kind + ".Conditions");
        }

        // The previous result is pipe-separated. Example: "a|b|c" gives status "a" and reason "c";
        // "a|b" has only two segments, so no reason is shown.
        if (NapkinRingParameterResolver.T(values, kind + ".prev") is { Length: > 0 } previous)
        {
            // Status sentence first; the reason, when present, is the last segment.
            var segments = previous.Split('|');
            // The status falls back to the phrase table entry and then to the raw first segment.
            var status = NapkinRingResolve(
                NapkinRingParameterResolver.ResourceKey("rec." + kind + "." + segments[0]),
                NapkinRingParameterResolver.Phrases.GetValueOrDefault("rec." + kind + "." + segments[0],
                    segments[0]));
            var why = segments.Length > 2 ? segments[^1] : "";
            yield return new DeskPlateLine(NkrT("Design.NapkinRing.Record.Previous"),
                NkrF("Design.NapkinRing.Record.PreviousValue", status)
                + (why.Length > 0 ? NkrF("Design.NapkinRing.Record.PreviousWhy", NapkinRingArgumentText(why)) : ""),
                "Design.NapkinRing.Record." + kind + ".Previous");
        }

        // The scope row is always yielded, even without a link or previous result.
        yield return new DeskPlateLine(NkrT("Design.NapkinRing.Record.Scope"),
            NkrT("Design.NapkinRing.Record.Scope." + kind), "Design.NapkinRing.Record." + kind + ".Scope");
    }

    private static IEnumerable<DeskPlateLine> NapkinRingCardContentLines(CadPartSetTemplateInstance instance)
    {
        var values = instance.Parameters;
        // Since && binds tighter than ||, the source counts as kept when the SVG reference has
        // Keep set, or when "tr.keep" (default false) is set and a trace exists.
        var traceKept = (NapkinRingParameterResolver.SvgReference(values)?.Keep ?? false)
            || NapkinRingParameterResolver.Flag(values, "tr.keep", false)
            && NapkinRingParameterResolver.Trace(values) is not null;
        yield return new DeskPlateLine(NkrT("Design.NapkinRing.Card.Content"),
            NkrF("Design.NapkinRing.Card.ContentValue", NapkinRingArgumentText(NapkinRingParameterResolver.ArtLabel(values)),
                traceKept ? NkrT("Design.NapkinRing.Card.SourceKept") : NkrT("Design.NapkinRing.Card.SourceNotKept")),
            "Design.NapkinRing.Card.Content");
        // A source name is shown only when the "nk" reference is on; otherwise the not-used text
        // fills the slot.
        var source = NapkinRingParameterResolver.RefOn(values, "nk")
            ? NapkinRingChoiceName("nk.src", NapkinRingParameterResolver.Source(values, "nk"))
            : NkrT("Design.NapkinRing.Group.NotUsed");
        // The plain form omits polarity and depth; otherwise the number shown comes from "k.d"
        // when Neg is true, else from "k.h".
        yield return new DeskPlateLine(NkrT("Design.NapkinRing.Card.Structure"),
            NapkinRingParameterResolver.IsPlain(values)
                ? NkrF("Design.NapkinRing.Card.StructurePlain", NapkinRingStyleName(NapkinRingParameterResolver.Style(values)), source)
                : NkrF("Design.NapkinRing.Card.StructureValue",
                    NapkinRingStyleName(NapkinRingParameterResolver.Style(values)),
                    NapkinRingChoiceName("k.pol", NapkinRingParameterResolver.Polarity(values)),
                    NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(values,
                        NapkinRingParameterResolver.Neg(values) ? "k.d" : "k.h"), 3), source),
            "Design.NapkinRing.Card.Structure");
    }

    private static IReadOnlyList<DeskPlateLine> NapkinRingDetachDetails() =>
    [
        new DeskPlateLine(NkrT("Design.NapkinRing.Card.DetachOutput"),
            NkrT("Design.NapkinRing.Card.DetachOutputValue"), "Design.NapkinRing.Card.DetachOutput"),
        new DeskPlateLine(NkrT("Design.NapkinRing.Card.DetachSource"),
            NkrT("Design.NapkinRing.Card.DetachSourceValue"), "Design.NapkinRing.Card.DetachSource")
    ];

    /// <summary>
    /// Each member reads as its role name plus the first eight hex digits of its ItemId in the
    /// hyphen-free "N" format, joined with the localized separator.
    /// </summary>
    private static IReadOnlyList<DeskPlateLine> NapkinRingDeleteDetails(CadPartSetTemplateInstance instance) =>
    [
        new DeskPlateLine(NkrT("Design.NapkinRing.Card.DeleteMembers"),
            string.Join(NkrT("Design.NapkinRing.Arg.ListSeparator"), instance.Outputs.Select(
                o => NapkinRingRoleName(o.Role) + " " + o.ItemId.ToString("N")[..8])),
            "Design.NapkinRing.Card.DeleteMembers"),
        new DeskPlateLine(NkrT("Design.NapkinRing.Card.DeleteKeeps"),
            NkrT("Design.NapkinRing.Card.DeleteKeepsValue"), "Design.NapkinRing.Card.DeleteKeeps")
    ];

    // Expands the batch groups once per panel and pending batch id.
    private void RevealNapkinRingBatchGroupOnce(TemplateSettingsViewModel vm,
        TorviNia.Core.Templates.NapkinRingBatch? pending)
    {
        // No pending batch resets the guard, so the next pending batch expands the groups again
        // even if it reuses an earlier id.
        if (pending is null)
        {
            _nkrBatchGroupOpened = null;
            return;
        }
        // The same panel and batch id returns early, so groups the user has collapsed stay
        // collapsed.
        if (_nkrBatchGroupOpened is { } opened && opened.Vm == vm && opened.Key == pending.Bid)
        {
            return;
        }
        _nkrBatchGroupOpened = (vm, pending.Bid);
        // Every group whose BlockId is "batch", in every tab, is expanded.
        foreach (var group in vm.Tabs.SelectMany(t => t.Groups).Where(g => g.BlockId == "batch"))
        {
            group.IsExpanded = true;
        }
    }

}
