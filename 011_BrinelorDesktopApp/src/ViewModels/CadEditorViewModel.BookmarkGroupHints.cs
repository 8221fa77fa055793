/*
 * Keeps the CAD editor's bookmark template panel in step with the current parameter values and
 * evaluation, and runs two dialogs plus a text-editing flow. RefreshBookmarkGroupHints writes one
 * status string per block key. The live-block refresh updates the art view, the process block and
 * the current-position lines, using _bmkBlockSource or else the evaluation of the instance
 * observed in the session document. The async flows capture _bmkEdit, and where used the panel,
 * before each await and compare them afterwards, dropping the result when the session changed. The
 * static helpers turn a BookmarkRelationResult into the progress bar's text, phase stops and
 * layered marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>Bookmark template editing in the CAD editor: panel readouts, gap suggestions, graphic pick, and the progress bar's text, stops and marks.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, RefreshBookmarkLiveBlocks uses this evaluation in preference to the one it derives
    /// from the observed instance in the session document.
    /// </summary>
    BookmarkEvaluation? _bmkBlockSource;

    /// <summary>
    /// Writes each block's one-line readout from the parameter values. A null source leaves
    /// slot-readout and every evidence record empty, and a null shown instance leaves the summary
    /// empty.
    /// </summary>
    private void RefreshBookmarkGroupHints(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BookmarkEvaluation? source,
        CadPartSetTemplateInstance? shown)
    {
        // IsS01 picks the thin-readout format: one number for the ThinSlip text, or two numbers
        // ("b.ts" and "q.th") for the Thin text.
        var tagged = BookmarkParameterResolver.IsS01(values);
        vm.SetBlockStatus("style-readout", BookmarkStyleName(BookmarkParameterResolver.Style(values)));
        vm.SetBlockStatus("len-readout", BmkF("Design.Bookmark.Group.Len", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "b.L"))));
        // The end phrase falls back to the raw End value when Phrases has no "end.short." entry
        // for it, so an unknown end still shows something.
        vm.SetBlockStatus("slip-readout", BmkF("Design.Bookmark.Group.Slip",
            BookmarkResolve(BookmarkParameterResolver.ResourceKey("end.short." + BookmarkParameterResolver.End(values)),
                BookmarkParameterResolver.Phrases.GetValueOrDefault("end.short." + BookmarkParameterResolver.End(values), BookmarkParameterResolver.End(values))),
            BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "b.W"))));
        vm.SetBlockStatus("plaque-readout", BmkF("Design.Bookmark.Group.Plaque",
            BookmarkChoiceName("q.sh", BookmarkParameterResolver.Head(values)),
            BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "q.W")),
            BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "q.H"))));
        vm.SetBlockStatus("rod-readout", BmkF("Design.Bookmark.Group.Rod", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "s.W"))));
        // With no matching preset, the Custom text is shown.
        vm.SetBlockStatus("preset", BookmarkMatchingPreset(values) ?? BmkT("Design.Bookmark.Panel.Custom"));
        // Three cases: name off, name on with text shown in the readout, and name on but empty.
        vm.SetBlockStatus("name-readout",
            !BookmarkParameterResolver.NameEnabled(values) ? BmkT("Design.Bookmark.Group.NameOff")
            : BookmarkParameterResolver.NameText(values).Length > 0 ? BmkF("Design.Bookmark.Group.NameOn", BookmarkParameterResolver.NameText(values))
            : BmkT("Design.Bookmark.Group.NameEmpty"));
        vm.SetBlockStatus("lay-readout", BookmarkLayoutChoiceName(BookmarkSlipAlongAxis(values), BookmarkParameterResolver.Layout(values)));
        vm.SetBlockStatus("art-source",
            BookmarkParameterResolver.ArtOn(values)
            ? BmkF("Design.Bookmark.Group.Items", (BookmarkParameterResolver.Items(values) ?? []).Count)
            : BmkT("Design.Bookmark.Group.Off"));
        vm.SetBlockStatus("trace-readout", BmkT(BookmarkParameterResolver.Flag(values, "tr.use", false) ? "Design.Bookmark.Group.TraceShown" : "Design.Bookmark.Group.TraceHidden"));
        vm.SetBlockStatus("thin-readout",
            tagged
            ? BmkF("Design.Bookmark.Group.ThinSlip", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "b.ts")))
            : BmkF("Design.Bookmark.Group.Thin", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "b.ts")), BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "q.th"))));
        // The slot readout appears only when the derived A value exists and is finite; NaN or
        // infinity leaves the block empty.
        vm.SetBlockStatus("slot-readout",
            source?.Derived.A is { } a && double.IsFinite(a) ? BmkF("Design.Bookmark.Group.Slot", BmkMm(a)) : "");
        vm.SetBlockStatus("hole-readout",
            BookmarkParameterResolver.HoleOn(values) ? BmkF("Design.Bookmark.Group.Hole", BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, "hl.d"))) : BmkT("Design.Bookmark.Group.Off"));
        // The depth shown depends on Neg: "k.d" when it is true, "k.h" otherwise; R gets 3 as its
        // second argument for this value.
        vm.SetBlockStatus("relief-readout", BmkF("Design.Bookmark.Group.Relief",
            BookmarkChoiceName("k.pol", BookmarkParameterResolver.Polarity(values)),
            BookmarkParameterResolver.R(BookmarkParameterResolver.N(values, BookmarkParameterResolver.Neg(values) ? "k.d" : "k.h"), 3)));
        vm.SetBlockStatus("ref-readout",
            !BookmarkParameterResolver.RefOn(values, "pg") ? BmkT("Design.Bookmark.Group.NotUsed") : BookmarkChoiceName("pg.src", BookmarkParameterResolver.Source(values, "pg")));
        vm.SetBlockStatus("proc-readout", BookmarkResolve(BookmarkParameterResolver.ResourceKey("proc.insert"), BookmarkTemplateDefinition.ProcessName("insert")));
        vm.SetBlockStatus("pose-readout", BookmarkPoseName(BookmarkParameterResolver.Pose(values)));
        // Each evidence kind gets a "<kind>-record" block. It is empty when there is no source or
        // no evidence for that kind, and otherwise falls back to the raw state when no phrase
        // exists.
        foreach (var kind in BookmarkTemplateDefinition.EvidenceKinds)
        {
            var ev = source is null ? null : source.Evidence.GetValueOrDefault(kind);
            vm.SetBlockStatus(kind + "-record",
                ev is null ? "" : BookmarkResolve(BookmarkParameterResolver.ResourceKey("rec.hint." + ev.State), BookmarkParameterResolver.Phrases.GetValueOrDefault("rec.hint." + ev.State, ev.State)));
        }
        // The summary is built from the env.x, env.y and env.z measurements; a missing key passes
        // its default value to BmkT3.
        vm.SetBlockStatus("summary", shown is null ? ""
            : BmkT3([shown.Measurements.GetValueOrDefault("env.x"), shown.Measurements.GetValueOrDefault("env.y"), shown.Measurements.GetValueOrDefault("env.z")]));
    }

    /// <summary>Asks the user to apply the suggested gap settings. Does nothing without an editing session and panel or with draft errors; applies nothing when the values changed while asking.</summary>
    internal async Task AskBookmarkGapSuggestionAsync()
    {
        // The session and panel are captured before the dialog await so that the identity checks
        // after it detect a switch while the user was deciding.
        var edit = _bmkEdit;
        if (edit is null || _bmkPanel is not { } vm || edit.DraftErrors.Count > 0)
        {
            return;
        }
        // This snapshot serves both as the basis for the suggestion and as the reference for the
        // stale check after the dialog.
        var before = BookmarkValues();
        var suggestion = BookmarkFixes.GapSuggest(before, BookmarkRawInputs());
        // No suggestion means no dialog, only a status message.
        if (suggestion is null)
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Ref.GapSuggestNone"));
            return;
        }
        // The first two rows state the basis and the source; then comes one row per changed key.
        var rows = new List<DeskPlateLine>
        {
            new(BmkT("Design.Bookmark.Gap.SuggestBasis"), BookmarkArgumentText(suggestion.Label), "Design.Bookmark.Gap.SuggestBasis"),
            new(BmkT("Design.Bookmark.Gap.SuggestSource"), BookmarkChoiceName("pg.src", BookmarkParameterResolver.Source(before, "pg")), "Design.Bookmark.Gap.SuggestSource"),
        };
        // Ordinal key order gives the dialog a fixed row order whatever the dictionary's own order
        // is.
        foreach (var (key, value) in suggestion.Set.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Each row shows the old value and the new one, both through R with 3; a suggested
            // value that is not a number is shown as a dash.
            rows.Add(new DeskPlateLine(BookmarkFieldLabel(key),
                BmkF("Design.Bookmark.Gap.SuggestChange", BookmarkParameterResolver.R(BookmarkParameterResolver.N(before, key), 3),
                    value is TemplateNumberValue n ? BookmarkParameterResolver.R(n.Value, 3) : "—"),
                "Design.Bookmark.Gap.Suggest." + key));
        }
        var pick = await AskBookmarkAsync(
            BmkT("Design.Bookmark.Gap.SuggestTitle"),
            BmkT("Design.Bookmark.Gap.SuggestBody"),
            "confirm", BmkT("Design.Bookmark.Gap.SuggestConfirm"), [], rows);
        // Anything but "confirm", or a changed session or panel, ends the flow without applying.
        if (pick != "confirm" || edit != _bmkEdit || vm != _bmkPanel)
        {
            return;
        }
        var current = BookmarkValues();
        // If the canonical form of the values differs from the one taken before asking, the user
        // edited meanwhile. The suggestion was computed from the old values, so it is not applied.
        if (BookmarkParameterResolver.Canonical(current, null) != BookmarkParameterResolver.Canonical(before, null))
        {
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Preset.Stale"));
            return;
        }
        ApplyBookmarkSet(suggestion.Set);
    }

    /// <summary>Lets the user pick the inserted line-art graphic from the library, marking the current one.</summary>
    internal async Task PickBookmarkGraphicAsync()
    {
        // Both checks are needed: the gate await and the pick dialog await can each outlast the
        // session.
        var edit = _bmkEdit;
        if (edit is null || _bmkPanel is null)
        {
            return;
        }
        if (!await PassBookmark2DGateAsync(BmkT("Design.Bookmark.Target.Graphic")) || edit != _bmkEdit)
        {
            return;
        }
        // The current key is read only when the art source is "lib", so only a library graphic can
        // get the Current mark.
        var currentKey = BookmarkParameterResolver.ArtSource(BookmarkValues()) == "lib"
            ? BookmarkParameterResolver.GraphicKey(BookmarkValues())
            : "";
        var rows = BookmarkTemplateDefinition.Graphics.Select(g => new DeskPlatePickRow(g.Key, BookmarkGraphicName(g.Key),
            BmkF("Design.Bookmark.Graphic.RowDetail", BmkT(g.Asymmetric ? "Design.Bookmark.Graphic.Asym" : "Design.Bookmark.Graphic.Sym"), g.Key == currentKey ? BmkT("Design.Bookmark.Graphic.Current") : ""), "Design.Bookmark.Graphic.Row." + g.Key)
        { CoverId = Brinelor.Desktop.App.Services.BookmarkCoverGeometry.GraphicCoverId(g.Key), CoverTone = "blue" }).ToList();

        // A fresh serial marks this confirmation; the finally block below hands it to
        // EndBookmarkConfirm even when the dialog task throws.
        var serial = ++_bmkConfirmSerial;
        _bmkConfirming = true;
        _bmkDelay?.Cancel();
        var confirmTask = DeskPlateDialog.AskPickAsync(BmkT("Design.Bookmark.Graphic.Title"), BmkT("Design.Bookmark.Graphic.PickBody"),
            rows, BmkT("Design.Bookmark.Graphic.PickFirst"), r => BmkF("Design.Bookmark.Graphic.Use", r.Title),
            [],
            [new DeskPlateLine(BmkT("Design.Bookmark.Graphic.Source"), BmkT("Design.Bookmark.Graphic.SourceValue"), "Design.Bookmark.Graphic.Source")]);
        // The task is kept in a field before it is awaited.
        _bmkConfirmTask = confirmTask;
        string? graphicKey;
        try { graphicKey = await confirmTask; }
        finally { EndBookmarkConfirm(serial); }
        // A null key means the dialog closed without a pick.
        if (edit != _bmkEdit || graphicKey is null)
        {
            return;
        }
        await ChangeBookmarkGraphicAsync(graphicKey);
    }

    /// <summary>Opens the plaque name text for editing: turns the name on if it is off, then locates its text field.</summary>
    async Task StartBookmarkTextFlowAsync()
    {
        var edit = _bmkEdit;
        if (edit is null || _bmkPanel is not { } vm)
        {
            return;
        }
        // The name is switched on only when it is off and the panel has a "t1.on" field; otherwise
        // the flow goes straight to locating.
        if (!BookmarkParameterResolver.NameEnabled(BookmarkValues()) && vm.Fields.TryGetValue("t1.on", out var field))
        {
            field.Parameter.BooleanValue = true;
            // Yields once after the change; the session is checked again afterwards because it may
            // have changed across the await.
            await Task.Yield();
        }
        if (edit == _bmkEdit)
        {
            BookmarkLocate("t1.s");
        }
    }

    /// <summary>Head, detail and path text of the progress bar at the given percent; the last flag marks a reading that needs attention.</summary>
    internal static BookmarkBriefText BookmarkBrief(BookmarkEvaluation model, int progress)
    {
        // Percent becomes a path fraction, for example 40 becomes 0.4.
        var t = progress / 100.0;
        var rel = model.Relations;
        // Three outcomes: no relations, relations not evaluated yet, or evaluated; only the last
        // can set the attention flag.
        if (rel is null)
        {
            var arg0 = BookmarkArgumentText(BookmarkReadout.PathAtText(null, false));
            return new BookmarkBriefText(BmkF("Design.Bookmark.Proc.ProgressHead", progress, arg0), "", arg0, false);
        }
        var reading = BookmarkReadout.PathAt(rel, t);
        if (!rel.Evaluated)
        {
            // Not evaluated yet: the head line shows progress and no fit verdict.
            var arg0 = BookmarkArgumentText(BookmarkReadout.ProgressText(rel, t));
            var arg1 = BookmarkArgumentText(BookmarkReadout.ProcText(rel));
            return new BookmarkBriefText(BmkF("Design.Bookmark.Proc.ProgressHead", progress, arg0), arg1, BookmarkArgumentText(BookmarkReadout.PathAtText(reading, false)), false);
        }
        var at = BookmarkReadout.PathAtText(reading, true);
        // Head is taken from the start of the evaluated text. The rest, after one separator
        // character, becomes the detail line; for example, a 20-character text with an 8-character
        // head gives at[9..].
        var head = BookmarkParameterResolver.Head(at);
        var when = at.Length > head.Length ? at[(head.Length + 1)..] : "";
        return new BookmarkBriefText(BmkF("Design.Bookmark.Proc.ProgressHead", progress, BookmarkArgumentText(head)), BookmarkArgumentText(when),
            BookmarkArgumentText(BookmarkReadout.PathAtText(reading, false)),
            reading.State == BookmarkPathState.Hit || reading.Away.Count > 0);
    }

    static string BookmarkPhaseName(string phase) => BookmarkResolve(BookmarkParameterResolver.ResourceKey("phase." + phase), BookmarkParameterResolver.PhaseName(phase));

    /// <summary>Phase boundaries on the bar as progress percentages; a phase starting at 0 stays at 0.</summary>
    internal static IReadOnlyList<(string Key, int Percent)> BookmarkPathStops(BookmarkRelationResult rel)
    {
        var list = new List<(string, int)>();
        // A phase starting at T0 = 0.25 gives Floor(25 + tolerance) + 1, which is 26 while the
        // tolerance stays under one. A T0 at or below 0 gives 0.
        list.AddRange(rel.Phases.Select(p => (p.Key, p.T0 <= 0 ? 0 : (int)Math.Floor(p.T0 * 100 + SplitCollarAxisRotationTolerance) + 1)));
        return list;
    }

    /// <summary>Relation class → bar layer: the more severe the class, the higher the layer.</summary>
    internal static int BookmarkClassLayer(BookmarkRelationClass c) => c switch
    {
        BookmarkRelationClass.Pen => 3,
        BookmarkRelationClass.Touch or BookmarkRelationClass.PossTouch or BookmarkRelationClass.Unconf => 2,
        BookmarkRelationClass.Out => 1,
        _ => 0, // normal and unknown classes
    };

    /// <summary>Bar marks for every row's runs, leaving out runs still under review or unresolved; runs too narrow for the track are flagged.</summary>
    internal static IReadOnlyList<BookmarkBar> BookmarkBars(BookmarkRelationResult rel)
    {
        // Narrow runs are measured against BookmarkTrackPixels with 3.0 as the threshold. They are
        // keyed by (row id, T0, T1), so a bar is flagged only when its run matches exactly.
        var narrow = BookmarkReadout.NarrowRuns(rel, BookmarkTrackPixels, 3.0).Select(n => (n.RowId, n.T0, n.T1)).ToHashSet();
        var bars = new List<BookmarkBar>();
        // Off and Unk runs get no bar; point runs are never flagged as narrow, and the row's index
        // is passed to each bar.
        bars.AddRange(rel.Rows.SelectMany((row, i) => row.Runs.Where(r => r.Class is not (BookmarkRelationClass.Off /* not checked: under review */ or BookmarkRelationClass.Unk)).Select(r => new BookmarkBar(row.Id, i, BookmarkClassLayer(r.Class), r.T0, r.T1, r.Point, !r.Point && narrow.Contains((row.Id, r.T0, r.T1))))));
        return bars;
    }

    /// <summary>Note on the runs too narrow to show on the track.</summary>
    internal static string BookmarkNarrowText(BookmarkRelationResult rel) =>
        BookmarkArgumentText(BookmarkReadout.NarrowNote(BookmarkReadout.NarrowRuns(rel, BookmarkTrackPixels, 3.0)));

    /// <summary>Refresh only the live blocks of the panel.</summary>
    void RefreshBookmarkLiveBlocksOf(TemplateSettingsViewModel vm, BookmarkEvaluation? source)
    {
        // The current-position lines are refreshed last, after the art view and process blocks.
        RefreshBookmarkArtViewBlock(vm, source);
        RefreshBookmarkProcessBlock(vm, source);
        RefreshBookmarkNowLines(source);
    }
    void RefreshBookmarkLiveBlocks()
    {
        // Refreshes only when this panel is the settings currently shown and an editing session
        // exists.
        var vm = _bmkPanel;
        if (vm is null || !ReferenceEquals(vm, TemplateSettings) || _bmkEdit is null)
        {
            return;
        }
        RefreshBookmarkLiveBlocksOf(vm, _bmkBlockSource ?? BookmarkDisplayedModel(BookmarkObservedInstance(_session.Document)));
    }
    /// <summary>
    /// Yields zero or one notice.
    /// </summary>
    DeskPlateNotice[] BookmarkReadNotices() => _bmkBlockNotice is { } n ? [n] : [];

    /// <summary>Updates the current-position line in the reference and status blocks, or removes it when there is no drawable evaluation.</summary>
    void RefreshBookmarkNowLines(BookmarkEvaluation? source)
    {
        // The position text exists only for a drawable evaluation with relations, at _bmkProgress
        // percent.
        var now = source is { Drawable: true, Relations: not null }
            ? BookmarkArgumentText(source.PathAtText(_bmkProgress / 100.0, false)) : null;
        var property = BmkBlock("ref-readout");
        // The reference block is only updated in place: its Now line is never added, and it keeps
        // its old value when there is no position text.
        if (now is not null && property.Lines.Any(l => l.AutomationId == "Design.Bookmark.Ref.Now"))
        {
            property.Lines = property.Lines.Select(l => l.AutomationId == "Design.Bookmark.Ref.Now" ? l with { Value = now } : l).ToList();
        }
        // In the status block, the Now line is always removed first and then inserted again only
        // when there is position text.
        var status = BmkBlock("status-readout");
        // The current-position line goes right after the target line, or at the end.
        var kept = new List<DeskPlateLine>(status.Lines.Where(l => l.AutomationId != "Design.Bookmark.Check.Now"));
        if (now is not null)
        {
            var anchor = kept.FindIndex(l => l.AutomationId == "Design.Bookmark.Check.tgt");
            kept.Insert(anchor >= 0 ? anchor + 1 : kept.Count, new DeskPlateLine(BmkT("Design.Bookmark.Ref.Now"), now, "Design.Bookmark.Check.Now"));
        }
        // The list is assigned only when its content changed, so an unchanged status block is left
        // as it is.
        if (!kept.SequenceEqual(status.Lines))
        {
            status.Lines = kept;
        }
    }
}
