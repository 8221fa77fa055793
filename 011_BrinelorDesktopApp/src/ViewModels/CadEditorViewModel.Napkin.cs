/*
 * Runs the napkin-ring template's editor interactions and builds its read-only panel blocks inside
 * the CAD editor view model. The async flows (bore suggestion, graphic pick, text flow) capture
 * the current edit, await a dialog or a yield, and then check that the same edit is still active
 * before they change parameters. Static helpers turn an evaluation's path readings and relation
 * results into progress text, path stops, bar segments and run summaries. The refresh methods
 * rebuild the art-view, process and status blocks from one evaluation source, and the art-view
 * block is skipped when its cache key has not changed.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    /// <summary>
    /// Cancelled when a graphic pick dialog opens, so any pending delayed work tied to this token
    /// stops while the confirm is shown.
    /// </summary>
    private CancellationTokenSource? _nkrDelay;
    /// <summary>
    /// Set to true just before the graphic pick dialog is started.
    /// </summary>
    private bool _nkrConfirming;
    /// <summary>
    /// Holds the pending pick dialog task, which resolves to the chosen graphic key or null.
    /// </summary>
    private Task<string?>? _nkrConfirmTask;
    /// <summary>
    /// When set, live blocks use this evaluation instead of the displayed model (the diagnostic one
    /// first, then the saved one).
    /// </summary>
    private NapkinRingEvaluation? _nkrBlockSource;

    /// <summary>A diagnostic model takes precedence over the saved one (HandStampDisplayedModel form).</summary>
    private NapkinRingEvaluation? NapkinRingDisplayedModel(CadPartSetTemplateInstance? instance) =>
        _nkrDiagnostic?.Evaluation ?? (instance is null ? null : NapkinRingSavedModel(instance));
    /// <summary>
    /// At most one notice, which is appended after the layout rule notice in the art-view block.
    /// </summary>
    private DeskPlateNotice? _nkrBlockNotice;
    /// <summary>
    /// Cache key for the art-view block: panel, source evaluation, layout view, notice message and
    /// whether layout mode is on. The panel and source are compared by reference.
    /// </summary>
    private (TemplateSettingsViewModel?, NapkinRingEvaluation?, string, string?, bool) _nkrArtBlockKey;

    /// <summary>
    /// Offers one bore fix. It snapshots the current values, shows each changed parameter as old to
    /// new, and applies the set only if the user confirms and the values are still the same.
    /// </summary>
    internal async Task AskNapkinRingBoreSuggestionAsync() {
        // A draft with errors gets no suggestion at all, not even the "none" status.
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm || edit.DraftErrors.Count > 0) return;
        var before = NapkinRingValues();
        var suggestion = NapkinRingFixes.BoreSuggest(before);
        if (suggestion is null) {
            vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Ref.BoreSuggestNone")); return;
        }
        var rows = new List<DeskPlateLine> {
            new(NkrT("Design.NapkinRing.Bore.SuggestBasis"), NapkinRingArgumentText(suggestion.Label), "Design.NapkinRing.Bore.SuggestBasis"),
            new(NkrT("Design.NapkinRing.Bore.SuggestSource"),
                 NapkinRingChoiceName("nk.src", NapkinRingParameterResolver.Source(before)), "Design.NapkinRing.Bore.SuggestSource"),
        };
        // Ordinal key order keeps the rows in a stable order. A suggested value that is not a
        // number is shown as "—" in place of a new value.
        foreach (var (key, value) in suggestion.Set.OrderBy(p => p.Key, StringComparer.Ordinal))
            rows.Add(new DeskPlateLine(NapkinRingFieldLabel(key),
                NkrF("Design.NapkinRing.FixAsk.Change",
                     NapkinRingParameterResolver.R(NapkinRingParameterResolver.N(before, key)), value is TemplateNumberValue v ? NapkinRingParameterResolver.R(v.Value) : "—"),
                 "Design.NapkinRing.Bore.Suggest." + key));
        if (await AskNapkinRingAsync(NkrT("Design.NapkinRing.Bore.SuggestTitle"), NkrT("Design.NapkinRing.Bore.SuggestBody"), "confirm",
                NkrT("Design.NapkinRing.Bore.SuggestConfirm"), Array.Empty<(string, string, string)>(), rows) != "confirm")
            return;
        // The await may outlast the edit session or panel, so a different edit or panel drops the
        // result.
        if (edit != _nkrEdit || vm != _nkrPanel) return;
        // Values edited while the dialog was open make the suggestion stale. Comparing canonical
        // forms ignores differences that canonicalization removes.
        if (NapkinRingParameterResolver.Canonical(NapkinRingValues())
            != NapkinRingParameterResolver.Canonical(before)) { vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Preset.Stale")); return; }
        ApplyNapkinRingSet(suggestion.Set);
    }

    internal async Task PickNapkinRingGraphicAsync() {
        if (_nkrEdit is not { } edit || _nkrPanel is null) return;
        if (!await PassNapkinRing2DGateAsync(NkrT("Design.NapkinRing.Target.Graphic"))
            || edit != _nkrEdit) return;
        // The current graphic is marked only when the art source is the library. Any other source
        // gives an empty key, so no row is marked current.
        string currentKey = NapkinRingParameterResolver.ArtSource(NapkinRingValues()) == "lib"
            ? NapkinRingParameterResolver.GraphicKey(NapkinRingValues()) : "";
        var rows = NapkinRingTemplateDefinition.Graphics.Select(g => new DeskPlatePickRow(g.Key, NapkinRingGraphicName(g.Key),
            NkrF("Design.NapkinRing.Graphic.RowDetail",
                NkrT(g.Asymmetric ? "Design.NapkinRing.Graphic.Asym" : "Design.NapkinRing.Graphic.Sym"),
                g.Key == currentKey ? NkrT("Design.NapkinRing.Graphic.Current") : ""),
            "Design.NapkinRing.Graphic.Row." + g.Key) { CoverId = NapkinRingCoverGeometry.GraphicCoverId(g.Key), CoverTone = "blue" }).ToList();
        // The serial passed to EndNapkinRingConfirm ties the cleanup to this dialog instance.
        var serial = ++_nkrConfirmSerial;
        _nkrConfirming = true;
        _nkrDelay?.Cancel();
        _nkrConfirmTask = DeskPlateDialog.AskPickAsync(NkrT("Design.NapkinRing.Graphic.Title"),
            NkrT("Design.NapkinRing.Graphic.PickBody"), rows, NkrT("Design.NapkinRing.Graphic.PickFirst"),
            row => NkrF("Design.NapkinRing.Graphic.Use", row.Title),
            Array.Empty<(string RefKind, string Ref, string Label)>(),
            new[] { new DeskPlateLine(NkrT("Design.NapkinRing.Graphic.Source"), NkrT("Design.NapkinRing.Graphic.SourceValue"), "Design.NapkinRing.Graphic.Source") },
            null);
        string? key;
        // The finally block makes sure the confirm is ended even when the dialog task throws.
        try { key = await _nkrConfirmTask; }
        finally { EndNapkinRingConfirm(serial); }
        // A null key means the pick was dismissed. A changed edit means the result no longer
        // applies.
        if (edit != _nkrEdit || key is null) return;
        await ChangeNapkinRingGraphicAsync(key);
    }

    private async Task StartNapkinRingTextFlowAsync() {
        if (_nkrEdit is not { } edit || _nkrPanel is not { } vm) return;
        // Turns on the first text line if it is off, then yields so the change can take effect
        // before the text size field is located.
        if (!NapkinRingParameterResolver.NameEnabled(NapkinRingValues()) && vm.Fields.TryGetValue("t1.on", out var onField)) {
            onField.Parameter.BooleanValue = true;
            await Task.Yield();
        }
        if (edit == _nkrEdit) NapkinRingLocate("t1.s");
    }

    /// <summary>
    /// Builds the progress readout at a percent (0 to 100 maps to 0 to 1 on the path). The head
    /// goes into the title, the remainder becomes the tail, and a short text is kept as well.
    /// </summary>
    internal static NapkinRingBriefText NapkinRingBrief(NapkinRingEvaluation model, int progress) {
        var reading = model.PathAt(progress / 100d);
        if (reading is null) {
            string none = NapkinRingArgumentText(NapkinRingReadout.PathAtText(reading, false));
            return new NapkinRingBriefText(NkrF("Design.NapkinRing.Proc.ProgressHead", progress, none), "", none, false);
        }
        string full = NapkinRingReadout.PathAtText(reading, true);
        string head = NapkinRingParameterResolver.Head(full);
        // The tail skips the head plus one separator character. If the full text is no longer than
        // the head, the tail is empty.
        string tail = full.Length <= head.Length ? "" : full.Substring(head.Length + 1);
        // The flag is set when the reading's state is the default value or when it has any away
        // entries. A missing reading always gives false.
        return new NapkinRingBriefText(NkrF("Design.NapkinRing.Proc.ProgressHead", progress, NapkinRingArgumentText(head)),
            NapkinRingArgumentText(tail), NapkinRingArgumentText(NapkinRingReadout.PathAtText(reading, false)),
            reading.State == default || reading.Away.Count > 0);
    }

    private static string NapkinRingPhaseName(string phase) =>
        NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("phase." + phase), NapkinRingParameterResolver.PhaseName(phase));

    /// <summary>
    /// Each phase stop is the first whole percent after the phase start, and a phase starting at or
    /// before 0 maps to 0. For example, T0 = 0.25 gives floor(25 + tolerance) + 1 = 26 when the
    /// tolerance is below 1. The tolerance also lifts values like 24.9999 up to 25.
    /// </summary>
    internal static IReadOnlyList<(string Phase, int Percent)> NapkinRingPathStops(NapkinRingRelationResult rel) {
        var list = new List<(string Phase, int Percent)>();
        list.AddRange(rel.Phases.Select(s => (s.Phase, Percent: s.T0 <= 0 ? 0 : (int)Math.Floor(s.T0 * 100 + SplitCollarAxisRotationTolerance) + 1)));
        return list;
    }

    /// <summary>
    /// Maps a relation class to a drawing layer: Pen 3, Unconf or PossTouch 2, Touch 1, anything
    /// else 0.
    /// </summary>
    internal static int NapkinRingClassLayer(NapkinRingRelationClass c) =>
        c switch {
            NapkinRingRelationClass.Pen => 3,
            NapkinRingRelationClass.Unconf or NapkinRingRelationClass.PossTouch => 2,
            NapkinRingRelationClass.Touch => 1,
            _ => 0
        };

    /// <summary>
    /// Полоски ленты: каждый участок ряда, кроме пустых и покрытых, — одна полоска.
    /// </summary>
    internal static IReadOnlyList<NapkinRingBar> NapkinRingBars(NapkinRingRelationResult rel) {
        // Flattens every row's runs into bars, dropping Sep and Off runs. Each bar keeps its row
        // id, its row index in rel.Rows, its layer, its span and its point flag.
        var list = new List<NapkinRingBar>();
        list.AddRange(rel.Rows.SelectMany((row, i) => row.Runs.Where(r => r.Class is not (NapkinRingRelationClass.Sep or NapkinRingRelationClass.Off /* covered = not checked, Bookmark CadEditorViewModel.BookmarkGroupHints.cs bar form */)).Select(r
            => new NapkinRingBar(row.Id, i, NapkinRingClassLayer(r.Class), r.T0, r.T1, r.Point))));
        return list;
    }

    private void RefreshNapkinRingLiveBlocksOf(TemplateSettingsViewModel vm, NapkinRingEvaluation? source) {
        RefreshNapkinRingArtViewBlock(vm, source);
        RefreshNapkinRingProcessBlock(vm, source);
        RefreshNapkinRingNowLines(source);
    }

    private void RefreshNapkinRingLiveBlocks() {
        // Refreshes only while the napkin-ring panel is the active template settings and an edit
        // is open.
        if (_nkrPanel is not { } vm || !ReferenceEquals(vm, TemplateSettings) || _nkrEdit is null) return;
        RefreshNapkinRingLiveBlocksOf(vm, _nkrBlockSource ?? NapkinRingDisplayedModel(NapkinRingObservedInstance(_session.Document)));
    }

    private DeskPlateNotice[] NapkinRingReadNotices() =>
        _nkrBlockNotice is { } n ? [n] : [];

    private void RefreshNapkinRingNowLines(NapkinRingEvaluation? source) {
        // There is a now text only for a drawable source with relations. With none, the status
        // line is removed and the reference line keeps its old value.
        string? now = source is { Drawable: true, Relations: { } }
            ? NapkinRingArgumentText(source.PathAtText(_nkrProgress / 100d, false))
            : null;
        var nowBlock = NkrBlock("ref-readout");
        // The reference readout only updates an existing Now line. It never adds one.
        if (now is not null && nowBlock.Lines.Any(l => l.AutomationId == "Design.NapkinRing.Ref.Now"))
            nowBlock.Lines = nowBlock.Lines.Select(l => l.AutomationId == "Design.NapkinRing.Ref.Now" ? l with { Value = now } : l).ToList();
        var d = NkrBlock("status-readout");
        // Any old Now line is removed first and then reinserted just after the target line, or at
        // the end if there is no target line.
        var next = d.Lines.Where(l => l.AutomationId != "Design.NapkinRing.Check.Now").ToList();
        if (now is not null) {
            int at = next.FindIndex(l => l.AutomationId == "Design.NapkinRing.Check.tgt");
            next.Insert(at >= 0 ? at + 1 : next.Count, new DeskPlateLine(NkrT("Design.NapkinRing.Ref.Now"), now, "Design.NapkinRing.Check.Now"));
        }
        // The lines are records compared by value, so the block is left untouched when nothing
        // changed.
        if (!next.SequenceEqual(d.Lines)) d.Lines = next;
    }

    private void RefreshNapkinRingArtViewBlock(TemplateSettingsViewModel vm, NapkinRingEvaluation? source) {
        string view = NapkinRingLayoutNow;
        var key = (vm, source, view, _nkrBlockNotice?.Message, _nkrViewMode == "layout");
        // All five key parts unchanged means the block is already current. The key is stored
        // before the drawable checks, so a removed block is cached as well.
        if (ReferenceEquals(vm, _nkrArtBlockKey.Item1) && ReferenceEquals(source, _nkrArtBlockKey.Item2)
            && view == _nkrArtBlockKey.Item3 && _nkrBlockNotice?.Message == _nkrArtBlockKey.Item4
            && _nkrViewMode == "layout" == _nkrArtBlockKey.Item5) return;
        _nkrArtBlockKey = key;
        // A source that is not drawable, has no chain, or has a plain chain removes the art-view
        // block.
        if (source?.Drawable != true || source.Model?.Chain is not { Plain: false }) { vm.SetBlock("art-view", null); return; }
        var d = NkrBlock("art-view");
        NkrClear(d);
        d.Chips = NapkinRingLayoutChips("Design.NapkinRing.Layout.Chip.");
        var lines = new List<DeskPlateLine>();
        if (view == "src") lines.AddRange(NapkinRingItemSourceLines(source));
        else {
            lines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Layout.Compose"), NapkinRingChoiceName("lay", source.Spec.Layout), "Design.NapkinRing.Layout.Compose"));
            // The height line appears only when an actual height exists. A missing ink width or
            // height is passed as NaN.
            if (source.Model!.Dims.ActualHeight is { } h)
                lines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Layout.ActualHeight"), NkrF("Design.NapkinRing.Layout.ActualHeightValue",
                    NkrMm(h), NkrMm(source.Model!.Dims.InkWidth ?? double.NaN), NkrMm(source.Model!.Dims.InkHeight ?? double.NaN)), "Design.NapkinRing.Layout.ActualHeight"));
        }
        d.Lines = lines;
        d.Figure = NapkinRingLayoutFigure(source, view, out var accent, out var muted, out var warning);
        d.FigureAccent = accent; d.FigureMuted = muted; d.FigureWarning = warning;
        d.FigureCaption = NapkinRingLayoutCaption(source, view);
        // The button shows the "soft" style while layout mode is on and "ghost" otherwise.
        d.Actions = [new DeskPlateAction(NkrT("Design.NapkinRing.Layout.ShowInViewport"), new RelayCommand(() => SetNapkinRingLayoutView(view)),
            "Design.NapkinRing.Layout.ShowInViewport", _nkrViewMode == "layout" ? "soft" : "ghost")];
        // The fixed layout rule notice always comes first, followed by the optional read notice.
        d.Notices = [new DeskPlateNotice(PpNoticeKind.Info, NkrT("Design.NapkinRing.Layout.Rule"), "Design.NapkinRing.Layout.Rule"), ..NapkinRingReadNotices()];
        vm.SetBlock("art-view", d);
    }

    /// <summary>
    /// Joins the class name, margin, optional reason and optional witness. The witness is preceded
    /// by the reading separator only when its text is not empty.
    /// </summary>
    private static string NapkinRingRowText(NapkinRingRowReading r) {
        string w = NapkinRingReadout.WitnessText(r.Witness);
        return NapkinRingArgumentText(NapkinRingRelationClassifier.Name(r.Class))
            + NapkinRingArgumentText(NapkinRingReadout.Margin(r))
            + (string.IsNullOrEmpty(r.Why) ? "" : NapkinRingArgumentText(NapkinRingRelationText.T("nkr.read.why", r.Why)))
            + (w.Length > 0 ? NkrT("Design.NapkinRing.Arg.ReadingSeparator") + NapkinRingArgumentText(w) : "");
    }

    /// <summary>Не больше 6 участков подряд: начало, диапазон и класс; остальные — числом.</summary>
    private static string NapkinRingRowRuns(NapkinRingRelationRow row) {
        // Point runs show only their start percent, and other runs show start and end. Both are
        // scaled from 0–1 fractions to percents.
        var parts = row.Runs.Take(6).Select(run => run.Point
            ? NkrF("Design.NapkinRing.Proc.RunPoint", NapkinRingParameterResolver.G(run.T0 * 100), NapkinRingArgumentText(NapkinRingRelationClassifier.Name(run.Class)))
            : NkrF("Design.NapkinRing.Proc.Run", NapkinRingParameterResolver.G(run.T0 * 100), NapkinRingParameterResolver.G(run.T1 * 100), NapkinRingArgumentText(NapkinRingRelationClassifier.Name(run.Class))));
        // With more than six runs, the more-text gets the total run count, not the number left
        // out. For example, 9 runs show 6 and pass 9.
        string runs = string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), parts) + (row.Runs.Count > 6 ? NkrF("Design.NapkinRing.Proc.RunMore", row.Runs.Count) : "");
        // A null or empty tier is shown as "—".
        return NkrF("Design.NapkinRing.Proc.RowValue", NapkinRingArgumentText(NapkinRingRelationClassifier.Name(row.Worst)), row.Tier is { Length: > 0 } t ? NapkinRingArgumentText(t) : "—", runs);
    }
}
