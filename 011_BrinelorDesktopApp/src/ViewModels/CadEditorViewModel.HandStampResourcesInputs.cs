/*
 * Builds the hand-stamp preview figures, runs the user flows for the hand stamp (picking a library
 * graphic, starting text or free draw, fitting to the printer) and keeps its imported SVG sources
 * and trace images. _hstEdit and _hstPanel mark the open session. Each async flow here captures
 * them before awaiting and compares them by reference afterwards, stopping if the session was
 * replaced. LoadHandStampResources fills the two resource dictionaries, and HandStampStorage picks
 * from them what a design keeps. HandStampHasUnsavedSession combines pending output, drafts,
 * builds and parameter differences into the saved state that RefreshHandStampSavedState announces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // Current panel values, or null when no session is open.
    internal System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? HandStampDraftValues
        => _hstPanel is null ? null : HandStampValues();

    /// <summary>
    /// Returns the live dictionary rather than a copy, so a later Clear or load in
    /// LoadHandStampResources shows through to callers; the next line does the same for trace
    /// images.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyDictionary<string, string> HandStampSvgSources => _hstSvgSources;
    internal System.Collections.Generic.IReadOnlyDictionary<string, byte[]> HandStampTraceImages => _hstTraceImages;
    /// <summary>
    /// Holds the pick dialog task while the graphic chooser is open; it is assigned in
    /// PickHandStampGraphicAsync and nothing in this part clears it.
    /// </summary>
    private Task<string?>? _hstConfirmTask;

    /// <summary>
    /// Any non-null value makes HandStampHasUnsavedSession report the session as unsaved.
    /// </summary>
    private (CadPartSetTemplateInstance Instance, TorviNia.Core.Models.CadDocument Document, TemplateBuildTicket Ticket,
        IReadOnlyDictionary<string, TemplateParameterValue> Parameters)? _hstAwait;

    internal long HandStampDraftGeneration => _hstDraftGeneration;

    // Progress marker position along the path figure, in percent.
    private int _hstProgress;

    // Section view of the stamp: the returned figure holds the body cells,
    // accent the contact/highlight cells and muted the muted cells.
    internal static Avalonia.Media.Geometry HandStampSectionFigure(HandStampEvaluation model, HandStampSectionPlane plane,
        out Avalonia.Media.Geometry accent, out Avalonia.Media.Geometry muted)
    {
        // Maps a cell's U range and Z range to rectangle corners through HstRect.
        static Vector2[] Rect(HandStampSectionCell c) => HstRect(c.U0, c.Z0, c.U1, c.Z1);

        var cells = HandStampSection.Cells(model, plane);
        // Handle cells are muted whatever their tone, so they are excluded here and from the body.
        // Non-handle cells with a tone other than WorkFace, Fixture or Base land in no group and
        // are not drawn.
        var accentCells = cells
            .Where(c => !IsHandleCell(c) && c.Tone is HandStampSectionTone.WorkFace or HandStampSectionTone.Fixture)
            .Select(Rect).ToArray();
        var bodyCells = cells
            .Where(c => !IsHandleCell(c) && c.Tone == HandStampSectionTone.Base)
            .Select(Rect).ToArray();
        var mutedCells = cells.Where(IsHandleCell).Select(Rect).ToArray();
        // With no cells at all, accent and muted are empty, and the body gets a 0.01 square at the
        // origin in place of nothing.
        if (accentCells.Length + bodyCells.Length + mutedCells.Length == 0)
        {
            accent = FigureGeometry([], 0, 0);
            muted = FigureGeometry([], 0, 0);
            return FigureGeometry([HstRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        // The frame is taken from all three groups together, so the three geometries share one
        // offset and overlay exactly.
        var (frameX, frameY) = HstFrame([.. accentCells, .. bodyCells, .. mutedCells]);
        accent = FigureGeometry(accentCells, frameX, frameY);
        muted = FigureGeometry(mutedCells, frameX, frameY);
        return FigureGeometry(bodyCells, frameX, frameY);
    }

    // Path strip of the stamp: each segment is coloured by the worst
    // contact state sampled along it; bridges and the progress marker
    // are drawn on top.
    private void HandStampPathFigure(HandStampRelationResult rel, DeskPlateBlockViewModel block)
    {
        // Higher rank means worse contact, and the Math.Max below keeps the worst of the samples:
        // Hit 4, Possible 3, either touch state 2, anything else 0.
        static int Rank(HandStampContactState state) => state switch
        {
            HandStampContactState.Hit => 4,
            HandStampContactState.Possible => 3,
            HandStampContactState.Touch or HandStampContactState.PossibleTouch => 2,
            _ => 0,
        };

        var clear = new List<Vector2[]>();
        var danger = new List<Vector2[]>();
        var warning = new List<Vector2[]>();
        var notice = new List<Vector2[]>();
        var marker = new List<Vector2[]>();
        // The 200 steps of 0.5 cover 0 to 100 percent. Each segment is 0.43 wide, leaving a 0.07
        // gap. For step 10: start 5, end 5.43, and samples at 5.05, 5.25 and 5.45 percent.
        for (var step = 0; step < 200; step++)
        {
            var start = step * 0.5;
            var end = start + 0.43;
            var rank = 0;
            foreach (var sample in new[] { 0.1, 0.5, 0.9 })
                rank = Math.Max(rank, Rank(HandStampProcess.PathAt(rel, (start + 0.5 * sample) / 100d).State));
            // Ranked segments fill the full strip height from 0 to 3, and continue skips the clear
            // band. Rank 0 falls through to a thin band from 1.2 to 1.8.
            switch (rank)
            {
                case 4:
                    danger.Add(HstRect(start, 0, end, 3));
                    continue;
                case 3:
                    warning.Add(HstRect(start, 0, end, 3));
                    continue;
                case 2:
                    notice.Add(HstRect(start, 0, end, 3));
                    continue;
            }
            clear.Add(HstRect(start, 3 * 0.4, end, 3 * 0.6));
        }
        // Bridge ticks sit below the strip at 40 and 60 percent, each twice
        // Stencil2DBridgeWidthStep wide.
        foreach (var bridge in new[] { 40d, 60d })
            clear.Add(HstRect(bridge - Stencil2DBridgeWidthStep, -1.4, bridge + Stencil2DBridgeWidthStep, -0.5));
        // The marker is 0.3 wide at _hstProgress and is taller than the strip, spanning -1.6 to
        // 3.6.
        marker.Add(HstRect(_hstProgress - 0.15, -1.6, _hstProgress + 0.15, 3.6));
        // The frame comes from a fixed box rather than the drawn segments, so the scale does not
        // change with which categories are present.
        var (frameX, frameY) = HstFrame([HstRect(-1, -1.6, 101, 3.6)]);
        block.Figure = FigureGeometry([.. clear], frameX, frameY);
        block.FigureAccent = FigureGeometry(marker, frameX, frameY);
        // Empty categories become null instead of empty geometry; the muted layer is always null
        // for the path strip.
        block.FigureDanger = danger.Count > 0 ? FigureGeometry(danger, frameX, frameY) : null;
        block.FigureWarning = warning.Count > 0 ? FigureGeometry(warning, frameX, frameY) : null;
        block.FigureNotice = notice.Count > 0 ? FigureGeometry(notice, frameX, frameY) : null;
        block.FigureMuted = null;
    }

    /// <summary>Lets the user pick a library graphic for the hand stamp.</summary>
    internal async Task PickHandStampGraphicAsync()
    {
        // Captured before any await so that a session replaced during the gate or dialog can be
        // detected.
        var edit = _hstEdit;
        if (edit is null || _hstPanel is null)
            return;
        // Returns if the 2D gate refuses, or if the session changed while the gate was shown.
        if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Graphic"]) || !ReferenceEquals(edit, _hstEdit))
            return;
        var values = HandStampValues();
        // currentKey decides which row carries the Current tag. It is read from the values only
        // when the art source is "lib".
        var currentKey = TorviNia.Core.Templates.HandStampParameterResolver.ArtSource(values) == "lib"
            ? TorviNia.Core.Templates.HandStampParameterResolver.GraphicKey(values) : "";
        var rows = TorviNia.Core.Templates.HandStampTemplateDefinition.Graphics.Select(g => new DeskPlatePickRow(g.Key,
                HandStampGraphicName(g.Key),
                CadTexts.Format("Design.HandStamp.Graphic.RowDetail",
                    CadTexts[g.Asymmetric ? "Design.HandStamp.Graphic.Asym" : "Design.HandStamp.Graphic.Sym"],
                    g.Key == currentKey ? CadTexts["Design.HandStamp.Graphic.Current"] : ""), "Design.HandStamp.Graphic.Row." + g.Key)
            { CoverId = Services.HandStampCoverGeometry.GraphicCoverId(g.Key), CoverTone = "blue" }).ToList();
        // The serial ties this dialog to its EndHandStampConfirm call, and the finally block ends
        // the confirm state even if the dialog throws. A pending _hstDelay is cancelled before the
        // dialog opens.
        var serial = ++_hstConfirmSerial;
        _hstConfirming = true;
        _hstDelay?.Cancel();
        var pick = DeskPlateDialog.AskPickAsync(CadTexts["Design.HandStamp.Graphic.Title"],
            CadTexts["Design.HandStamp.Graphic.PickBody"], rows, CadTexts["Design.HandStamp.Graphic.PickFirst"],
            row => CadTexts.Format("Design.HandStamp.Graphic.Use", row.Title),
            [], [new DeskPlateLine(CadTexts["Design.HandStamp.Graphic.Source"],
                CadTexts["Design.HandStamp.Graphic.SourceValue"], "Design.HandStamp.Graphic.Source")]);
        _hstConfirmTask = pick;
        string? chosen;
        try
        {
            chosen = await pick;
        }
        finally
        {
            EndHandStampConfirm(serial);
        }
        // A null choice means the dialog was dismissed; nothing changes.
        if (!ReferenceEquals(edit, _hstEdit) || chosen is null)
            return;
        await ChangeHandStampGraphicAsync(chosen);
    }

    private async Task StartHandStampTextFlowAsync()
    {
        var edit = _hstEdit;
        var vm = _hstPanel;
        if (edit is null || vm is null)
            return;
        var values = HandStampValues();
        if (!TorviNia.Core.Templates.HandStampParameterResolver.LineEnabled(values, 1) && vm.Fields.TryGetValue("t1.on", out var first))
        {
            first.Parameter.BooleanValue = true;
            // Let this boolean's subscriber make t1.s visible before focus.
            await Task.Yield();
        }
        // The session may have been replaced while awaiting.
        if (!ReferenceEquals(edit, _hstEdit))
            return;
        // Moves focus to the first text line's string field.
        HandStampLocate("t1.s");
    }

    // Selects the free-draw art source and opens the 2D composition modal.
    private async Task StartHandStampFreeDrawAsync()
    {
        var edit = _hstEdit;
        var vm = _hstPanel;
        if (edit is null || vm is null)
            return;
        // The art source is set to "draw" only when it differs and an i.src field exists. The
        // yield gives its subscribers a turn before the modal opens.
        if (TorviNia.Core.Templates.HandStampParameterResolver.ArtSource(HandStampValues()) != "draw" && vm.Fields.TryGetValue("i.src", out var source))
        {
            source.Parameter.SelectedOption = "draw";
            await Task.Yield();
        }

        if (ReferenceEquals(edit, _hstEdit))
            OpenHandStamp2D("art");
    }

    internal async Task FitHandStampToDomainAsync()
    {
        var edit = _hstEdit;
        var vm = _hstPanel;
        // Fitting is skipped while any draft has errors.
        if (edit is null || vm is null || edit.DraftErrors.Count > 0)
            return;
        var values = HandStampValues();
        // Text is built without cancellation, and Fit then runs on the thread pool; both panel and
        // session are rechecked after.
        var text = await HandStampTextAsync(values, CancellationToken.None);
        var inputs = HandStampInputsFor(values, text);
        var device = HandStampCurrentDevice();
        var fix = await Task.Run(() => HandStampFixes.Fit(inputs, device));
        if (!ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel))
            return;
        // A null fix means no fitting change was found, which is reported as a status message
        // only.
        if (fix is null)
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Place.FitNone"]);
            return;
        }
        // Changes are listed in ordinal key order. Each shows the old and new value through
        // HstMm3, with an em dash when either side is not a number.
        var changes = fix.Set.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new DeskPlateLine(HandStampFieldLabel(pair.Key),
                CadTexts.Format("Design.HandStamp.FixAsk.Change",
                    values.TryGetValue(pair.Key, out var before) && before is TorviNia.Core.Templates.TemplateNumberValue p ? HstMm3(p.Value) : "\u2014",
                    pair.Value is TorviNia.Core.Templates.TemplateNumberValue q ? HstMm3(q.Value) : "\u2014"), "Design.HandStamp.Place.Fit." + pair.Key)).ToList();
        // Anything but the "confirm" answer, or a replaced session or panel, abandons the fix.
        if (await AskHandStampAsync(CadTexts["Design.HandStamp.Place.FitTitle"],
                CadTexts.Format("Design.HandStamp.Place.FitBody", HandStampArgumentText(fix.Verify)),
                "confirm", CadTexts["Design.HandStamp.Place.FitConfirm"], [], changes) != "confirm"
            || !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel))
            return;
        // The fix was computed from the values snapshot. If the panel was edited during the
        // dialog, the canonical forms differ and the fix is refused as stale rather than applied.
        if (TorviNia.Core.Templates.HandStampParameterResolver.Canonical(HandStampValues())
            != TorviNia.Core.Templates.HandStampParameterResolver.Canonical(values))
        {
            vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Stale"]);
            return;
        }
        CorrectHandStamp(HandStampFixAction(fix));
    }

    // Loads the saved instance's imported SVG sources and trace images;
    // only entries whose content id matches are kept.
    private void LoadHandStampResources(CadPartSetTemplateInstance? existing, bool keepSession = false)
    {
        // With keepSession the saved entries are merged into the current dictionaries, and an id
        // already present is overwritten.
        if (!keepSession)
        {
            _hstSvgSources.Clear();
            _hstTraceImages.Clear();
        }
        if (existing?.PatternSources is { } patterns)
        {
            foreach (var (id, svg) in patterns)
            {
                // An SVG is kept only when its id has the SVG content id form and recomputing the
                // id from the text gives the same id.
                if (TorviNia.Core.Templates.HandStampParameterResolver.IsSvgContentId(id) && !string.IsNullOrEmpty(svg)
                    && TorviNia.Core.Templates.HandStampParameterResolver.SvgContentId(svg) == id)
                    _hstSvgSources[id] = svg;
            }
        }
        if (existing?.ImageSources is { } images)
        {
            foreach (var (id, image) in images)
            {
                // Trace images are checked only for id form and non-empty bytes; the bytes are not
                // compared against the id.
                if (CookieCutterTraceReference.IsContentId(id) && image is { Length: > 0 })
                    _hstTraceImages[id] = image;
            }
        }
        // Saved outlines are set even when existing is null, which passes null.
        SetHandStampSavedOutlines(existing?.TextOutlines);
    }

    /// <summary>
    /// Unlike LoadHandStampResources, this also resets the import state.
    /// </summary>
    private void ClearHandStampResources()
    {
        _hstSvgSources.Clear();
        _hstTraceImages.Clear();
        SetHandStampSavedOutlines(null);
        ClearHandStampImportState();
    }

    private HandStampDevice HandStampCurrentDevice()
    {
        var volume = _previewBuildVolume;
        // A missing printer name becomes an empty string; the size comes from the preview build
        // volume's width, depth and height.
        return new HandStampDevice(PreviewPrinterDisplayName ?? "", volume.Width, volume.Depth, volume.Height);
    }

    // Null while the text glyphs for these values are not cached yet.
    private HandStampInputs? HandStampInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // With text off, the inputs never depend on the cache, so this branch never returns null.
        if (!TorviNia.Core.Templates.HandStampParameterResolver.TextOn(values))
            return new HandStampInputs(values, null, null, null);
        var text = HandStampTextCached(values);
        if (text is null)
            return null;
        return new HandStampInputs(values, null, text.Line1, text.Line2);
    }

    /// <summary>
    /// Falls back to inputs without text lines when glyphs are not cached, so the result may lack
    /// text that the async path would include.
    /// </summary>
    private HandStampInputs HandStampInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HandStampInputsCached(values) ?? new HandStampInputs(values, null, null, null);

    private static HandStampInputs HandStampInputsFor(IReadOnlyDictionary<string, TemplateParameterValue> values, HandStampTextBundle? text) =>
        new(values, null, text?.Line1, text?.Line2);

    private static HandStampInputs HandStampSavedInputs(CadPartSetTemplateInstance instance) =>
        HandStampInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);

    // The imported sources the values ask to keep with the design.
    private (IReadOnlyDictionary<string, string>? Sources, IReadOnlyDictionary<string, byte[]>? Images) HandStampStorage(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only resources marked Keep and present in _hstSvgSources are stored. An empty result
        // becomes null.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        if (TorviNia.Core.Templates.HandStampParameterResolver.SvgOutline(values) is { Keep: true } outline
            && _hstSvgSources.TryGetValue(outline.Resource, out var outlineSvg))
            sources[outline.Resource] = outlineSvg;
        if (TorviNia.Core.Templates.HandStampParameterResolver.SvgReference(values) is { Keep: true } reference
            && _hstSvgSources.TryGetValue(reference.Resource, out var referenceSvg))
            sources[reference.Resource] = referenceSvg;
        Dictionary<string, byte[]>? images = null;
        // The trace image is stored only when tr.keep is set, which defaults to false.
        if (TorviNia.Core.Templates.HandStampParameterResolver.Flag(values, "tr.keep", false)
            && TorviNia.Core.Templates.HandStampParameterResolver.Trace(values) is { } trace
            && _hstTraceImages.TryGetValue(trace.Resource, out var image))
            images = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [trace.Resource] = image };
        return (sources.Count > 0 ? sources : null, images);
    }

    private bool HandStampOutputPending => IsHandStampImportPending || HandStamp2DHasContent;
    private bool HandStampLifecyclePending => HandStampOutputPending;

    /// <summary>
    /// The import gate is asked only after the 2D gate passes.
    /// </summary>
    private async Task<bool> PassHandStampLifecycleGateAsync(string target)
    {
        var passed = await PassHandStamp2DGateAsync(target);
        if (passed)
            passed = await PassHandStampImportGateAsync(target);
        return passed;
    }

    internal bool IsHandStampSaved => !IsDirty && !HandStampHasUnsavedSession;

    private bool HandStampHasUnsavedSession
    {
        get
        {
            var edit = _hstEdit;
            if (edit is null || _hstPanel is null)
                return false;
            // Unsaved while output or drafts are pending, a build runs,
            // or the panel values differ from the applied ones.
            if (!edit.IsApplied || edit.Committed is not { } committed || HandStampOutputPending)
                return true;
            if (edit.DraftErrors.Count > 0
                || _hstDeferredDrafts.Count > 0
                || edit.State == TorviNia.Core.Templates.TemplateEditState.Building
                || _hstAwait is not null)
                return true;
            // Raw inputs take part only on the panel side, and that is compared with the committed
            // parameters' canonical form.
            return TorviNia.Core.Templates.HandStampParameterResolver.Canonical(
                    HandStampValues(), HandStampRawInputs())
                != TorviNia.Core.Templates.HandStampParameterResolver.Canonical(committed.Parameters);
        }
    }

    /// <summary>
    /// Raises change notifications for the three properties derived from the saved state.
    /// </summary>
    private void RefreshHandStampSavedState()
    {
        OnPropertyChanged(nameof(IsHandStampSaved));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(CanSaveProject));
    }

    internal bool WriteHandStampContent(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> changes,
        string kind = "content")
    {
        // Only the "content" and "import" kinds are accepted; any other kind, or no open session,
        // returns false.
        if (_hstEdit is null || _hstPanel is null || kind is not ("content" or "import"))
            return false;
        var current = HandStampValues();
        // Changes that leave the canonical form unchanged are a no-op and return false, so no step
        // is recorded.
        if (TorviNia.Core.Templates.HandStampParameterResolver.Canonical(
                TorviNia.Core.Templates.HandStampParameterResolver.Apply(current, changes)) == TorviNia.Core.Templates.HandStampParameterResolver.Canonical(current))
            return false;
        SetHandStampValues(changes);
        _hstPanel.RefreshResolution();
        // The step receives the values from before the change.
        HandStampStepChanged(kind, current);
        return true;
    }
}
