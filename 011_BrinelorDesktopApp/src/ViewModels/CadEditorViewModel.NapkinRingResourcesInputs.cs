/*
 * Builds the napkin-ring process readout block from an evaluation: chips, text lines, view-mode
 * actions, a progress slider, a two-part figure and notices. The percentage in _nkrProgress drives
 * both the readout and the figure. The file also keeps the per-project SVG sources and trace
 * images, which LoadNapkinRingResources fills. NapkinRingInputsWith reads them into input records,
 * and NapkinRingStorage reads them to choose what is stored with the project. Finally, it works
 * out whether the napkin-ring edit session counts as saved and raises the related property
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Created lazily at the first drawable refresh and then reused, so its callback to
    /// SetNapkinRingProgress is bound only once.
    /// </summary>
    private DeskPlateProgress? _nkrPathProgress;
    private long _nkrDraftGeneration;
    /// <summary>
    /// Progress along the process as a whole percentage; divided by 100 it gives the path fraction
    /// s (40 gives 0.4), and the figure uses it directly as an X coordinate because the figure
    /// scale is also 100.
    /// </summary>
    private int _nkrProgress;

    private void RefreshNapkinRingProcessBlock(TemplateSettingsViewModel vm, NapkinRingEvaluation? source)
    {
        var rows = NkrBlock("proc-readout");
        // The block is reused, so it is cleared before each refresh to keep nothing from a
        // previous evaluation.
        NkrClear(rows, true);
        // The rule notice is always the first notice, whatever the evaluation holds.
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info,
                NkrT("Design.NapkinRing.Proc.Rule"),
                AutomationId: "Design.NapkinRing.Proc.Rule"),
        };
        // Only a drawable evaluation with relations gets the full readout; anything else goes to
        // the else branch.
        if (source is { Drawable: true, Relations: { } rel })
        {
            var reading = source.PathAt(_nkrProgress / 100.0);
            var brief = NapkinRingBrief(source, _nkrProgress);
            // One chip per path stop; clicking it jumps progress to that stop's percent, and it is
            // highlighted only in "thread" view mode when the current reading is in that phase.
            rows.Chips = [.. NapkinRingPathStops(rel).Select(a => new DeskPlateChip(
                NapkinRingPhaseName(a.Phase),
                a.Percent.ToString(CultureInfo.InvariantCulture) + "%",
                "Design.NapkinRing.Proc.Step." + a.Phase,
                new RelayCommand(() => SetNapkinRingProgress(a.Percent)),
                _nkrViewMode == "thread" && reading?.Phase == a.Phase))];
            var lines = new List<DeskPlateLine>
            {
                new(NkrT("Design.NapkinRing.Proc.Summary"),
                    NapkinRingArgumentText(source.ProcText()),
                    "Design.NapkinRing.Proc.Summary"),
            };
            // The move line appears only when the relations carry a position.
            if (rel.Position is { } position)
            {
                lines.Add(new DeskPlateLine(
                    NkrT("Design.NapkinRing.Proc.Move"),
                    NkrF("Design.NapkinRing.Proc.MoveValue", NkrMm3(position.Start.X), NkrMm3(position.Start.Y), NkrMm3(position.Target.X), NkrMm3(position.Target.Y), NkrMm3(position.Move)),
                    "Design.NapkinRing.Proc.Move"));
            }
            lines.Add(new DeskPlateLine(NkrT("Design.NapkinRing.Proc.Current"), brief.Head, "Design.NapkinRing.Proc.Current"));
            if (reading is not null)
            {
                // Rows in the Out or Off state are left out of the current-reading lines.
                lines.AddRange(reading.Rows
                    .Where(r => r.State is not (NapkinRingPathState.Out or NapkinRingPathState.Off))
                    .Select(r => new DeskPlateLine(
                        NapkinRingArgumentText(r.Name),
                        NapkinRingRowText(r),
                        "Design.NapkinRing.Proc.Row." + r.Id)));
                if (reading.Away.Count > 0)
                {
                    lines.Add(new DeskPlateLine(
                        NkrT("Design.NapkinRing.Proc.Away"),
                        string.Join(NkrT("Design.NapkinRing.Arg.ListSeparator"), reading.Away.Select(a =>
                            NapkinRingArgumentText(NapkinRingRelationText.T("nkr.read.awayItem", a.Name)))),
                        "Design.NapkinRing.Proc.Away"));
                }
                // The mover line depends on both a reading and a position.
                if (rel.Position is not null)
                {
                    lines.Add(new DeskPlateLine(
                        NkrT("Design.NapkinRing.Proc.Mover"),
                        NapkinRingResolve(NapkinRingParameterResolver.ResourceKey("mover." + reading.Phase), NapkinRingParameterResolver.PhaseMover(reading.Phase)),
                        "Design.NapkinRing.Proc.Mover"));
                }
            }
            // Timeline lines are added for every relation row, whether or not a reading exists.
            lines.AddRange(rel.Rows.Select(row => new DeskPlateLine(
                NkrF("Design.NapkinRing.Proc.RowLabel", NapkinRingArgumentText(row.Name)),
                NapkinRingRowRuns(row),
                "Design.NapkinRing.Proc.Timeline." + row.Id)));
            // Collects distinct, non-empty bases with ordinal comparison, keeping first-seen
            // order; for example "a", "", "a", "b" gives "a", "b".
            var bases = rel.Rows.Select(r => r.Basis).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
            if (bases is { Length: > 0 })
            {
                lines.Add(new DeskPlateLine(
                    NkrT("Design.NapkinRing.Proc.Basis"),
                    string.Join(NkrT("Design.NapkinRing.Arg.ClauseSeparator"), bases.Select(NapkinRingArgumentText)),
                    "Design.NapkinRing.Proc.Basis"));
            }
            rows.Lines = lines;
            // The button for the active view mode is styled "soft" and the other "ghost".
            rows.Actions =
            [
                new(NkrT("Design.NapkinRing.Proc.ShowThread"),
                    new RelayCommand(() => SetNapkinRingViewMode("thread")),
                    "Design.NapkinRing.Proc.ShowThread",
                    _nkrViewMode == "thread" ? "soft" : "ghost"),
                new(NkrT("Design.NapkinRing.Proc.ShowUse"),
                    new RelayCommand(() => SetNapkinRingViewMode("use")),
                    "Design.NapkinRing.Proc.ShowUse",
                    _nkrViewMode == "use" ? "soft" : "ghost"),
            ];
            var slider = _nkrPathProgress ??= new DeskPlateProgress("Design.NapkinRing.Proc.Progress", SetNapkinRingProgress);
            slider.Show(_nkrProgress, NkrF("Design.NapkinRing.Proc.ProgressLabel", _nkrProgress));
            rows.Progress = slider;
            // The figure and its caption need at least one row; without rows the block keeps no
            // figure from this pass.
            if (rel.Rows.Count > 0)
            {
                NapkinRingPathFigure(rel, rows);
                rows.FigureCaption = NkrF("Design.NapkinRing.Proc.FigureCaption", string.Join(
                    NkrT("Design.NapkinRing.Arg.ListSeparator"),
                    rel.Rows.Select(r => NapkinRingArgumentText(r.Name))));
            }
            // With no position, the full brief is shown as an info notice instead of the move
            // line.
            if (rel.Position is null)
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    NapkinRingArgumentText(brief.Full),
                    AutomationId: "Design.NapkinRing.Proc.NoPose"));
            }
            if (reading?.Away is { Count: > 0 })
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Warning,
                    NkrT("Design.NapkinRing.Proc.AwayHit"),
                    AutomationId: "Design.NapkinRing.Proc.AwayHit"));
            }
        }
        else
        {
            // The slider is removed; a "none" notice is added only when an evaluation exists but
            // is not drawable, so a null source adds no notice here.
            rows.Progress = null;
            if (source is not null)
            {
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info,
                    NkrT("Design.NapkinRing.Proc.None"),
                    AutomationId: "Design.NapkinRing.Proc.None"));
            }
        }
        // The reference-off notice needs the napkin-ring panel to be present and the "nk"
        // reference to be off in the current values.
        if (_nkrPanel is not null &&
            !NapkinRingParameterResolver.RefOn(NapkinRingValues(), "nk"))
        {
            notices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                NkrT("Design.NapkinRing.Ref.Off"),
                AutomationId: "Design.NapkinRing.Proc.RefOff"));
        }
        // Notices built here come before the read notices.
        rows.Notices = [..notices, .. NapkinRingReadNotices()];
        vm.SetBlock("proc-readout", rows);
    }

    // Overview of all rows over the whole process on top, and a zoomed strip of the leading row within the current phase below it.
    private void NapkinRingPathFigure(NapkinRingRelationResult rel, DeskPlateBlockViewModel block)
    {
        // Four geometry layers indexed by severity: 0 is the base figure, then notice, warning and
        // danger, which map to FigureNotice, FigureWarning and FigureDanger at the end.
        var layers = new[] { new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>(), new List<Vector2[]>() };
        var stem = new List<Vector2[]>();
        // scale maps a time fraction in 0..1 to 0..100 figure units; band is the vertical space
        // each row takes.
        const double scale = 100d, band = 3.8;
        // ground is the bottom of the overview, with at least one band; for example 3 rows give
        // -11.4, while start = 3.8 is its top.
        double ground = -Math.Max(1, rel.Rows.Count) * band, start = band;
        foreach (var (stage, index) in rel.Phases.Select((p, i) => (p, i)))
        {
            // Even-indexed phases get a muted background stem above the rows, so adjacent phases
            // alternate.
            if (index % 2 == 0)
            {
                stem.Add(StcRect(stage.T0 * scale, 1.04, stage.T1 * scale, start));
            }
            // Every phase after the first gets a thin divider 0.16 units wide at its start,
            // running from ground up to start.
            if (index > 0)
            {
                layers[0].Add(StcRect(stage.T0 * scale - .08d, ground, stage.T0 * scale + .08d, start));
            }
        }
        foreach (var bar in NapkinRingBars(rel))
        {
            // Row i sits in the band below -(i+1)*band; for example index 0 spans -3.8 to -1.2 for
            // full bars.
            var mat = -(bar.Index + 1) * band;
            if (bar.Point)
            {
                // Point events become hollow markers on layer 1 or higher, so they never fall into
                // the base layer.
                layers[Math.Max(bar.Layer, 1)].AddRange(StcHollow(bar.T0 * scale, mat + 1.3d, 1d));
            }
            else if (bar.Layer == 0)
            {
                // Base-layer bars are drawn as a thin 0.52-high line in the middle of the band,
                // and other layers as full 2.6-high bars.
                layers[0].Add(StcRect(bar.T0 * scale, mat + 1.04, bar.T1 * scale, mat + 1.56));
            }
            else
            {
                layers[bar.Layer].Add(StcRect(bar.T0 * scale, mat, bar.T1 * scale, mat + 2.6));
            }
        }
        var s = _nkrProgress / 100d;
        // Picks the phase whose half-open range [T0, T1) holds s; if none matches, such as s equal
        // to the last T1, the first phase is used.
        var phase = rel.Phases.FirstOrDefault(p => p.T0 <= s && s < p.T1) ?? rel.Phases[0];
        // The floor keeps zoom from dividing by zero on a zero-length phase.
        var span = Math.Max(phase.T1 - phase.T0, 1e-12d);
        // Maps the chosen phase onto 0..100; for example phase 0.2..0.6 and t = 0.4 give 50.
        double zoom(double t) => (t - phase.T0) / span * scale;
        // The zoomed strip shows the first row with any run that is not Idle or Off, or else the
        // first row.
        var head = rel.Rows.FirstOrDefault(r =>
            r.Runs.Any(q => q.Class is not (NapkinRingRelationClass.Idle or NapkinRingRelationClass.Off))) ??
            rel.Rows.FirstOrDefault();
        // The strip sits 0.7 band below the overview and is 2.6 high, from "from" down to "until".
        var from = ground - band * .7;
        var until = from - 2.6;
        // A baseline spans the whole strip width, so the strip is visible even with no runs.
        layers[0].Add(StcRect(0, until + 1.04, scale, until + 1.56));
        if (head is not null)
        {
            // Takes runs that overlap the phase, with both ends inclusive.
            foreach (var r in head.Runs.Where(r => r.T1 >= phase.T0 && r.T0 <= phase.T1))
            {
                var layer = NapkinRingClassLayer(r.Class);
                if (r.Point)
                {
                    layers[Math.Max(layer, 1)].AddRange(StcHollow(zoom(r.T0), until + 1.3, .9d));
                }
                else if (layer > 0)
                {
                    layers[layer].Add(StcRect(zoom(r.T0), until, zoom(r.T1), until + 2.6));
                }
            }
        }
        // One frame covering -1..101 across and strip bottom to overview top gives the same shift
        // and fit to every geometry below, so they overlay.
        var (shiftX, fit) = StcFrame([StcRect(-1d, until - .6d, 101d, start + .6d)]);
        var marker = zoom(s);
        block.Figure = FigureGeometry(layers[0].ToArray(), shiftX, fit);
        block.FigureMuted = FigureGeometry(stem, shiftX, fit);
        // Two cursors: one across the overview at _nkrProgress, and one across the strip at the
        // zoomed s.
        block.FigureAccent = FigureGeometry(new[]
        {
            StcRect(_nkrProgress - .2d, ground - .4d, _nkrProgress + .2d, start + .4d),
            StcRect(marker - .25d, until - .4d, marker + .25d, from + .4d),
        }, shiftX, fit);
        // An empty severity layer yields null rather than an empty geometry.
        block.FigureDanger = layers[3].Count > 0 ? FigureGeometry(layers[3], shiftX, fit) : null;
        block.FigureWarning = layers[2].Count > 0 ? FigureGeometry(layers[2], shiftX, fit) : null;
        block.FigureNotice = layers[1].Count > 0 ? FigureGeometry(layers[1], shiftX, fit) : null;
    }

    /// <summary>Generation of the last napkin-ring draft build.</summary>
    internal long NapkinRingDraftGeneration => _nkrDraftGeneration;
    /// <summary>Stamp SVG sources loaded for the currently open project, keyed by content id; the project's payload is authoritative, so never seeded globally.</summary>
    internal IReadOnlyDictionary<string, string> NapkinRingSvgSources => _nkrSvgSources;
    internal IReadOnlyDictionary<string, byte[]> NapkinRingTraceImages => _nkrTraceImages;
    // Never seed globally; a project's own records are authoritative.
    private void LoadNapkinRingResources(CadPartSetTemplateInstance? existing, bool keepSession = false)
    {
        // With keepSession, the caches already loaded stay and project entries are merged over
        // them; otherwise they start empty.
        if (!keepSession)
        {
            _nkrSvgSources.Clear();
            _nkrTraceImages.Clear();
        }
        if (existing?.PatternSources is { } sources)
        {
            foreach (var (contentId, source) in sources)
            {
                // A forged id labels bytes it never controls; such a pair does not enter the renderer cache at all.
                if (NapkinRingParameterResolver.IsSvgContentId(contentId) &&
                    !string.IsNullOrEmpty(source) &&
                    NapkinRingParameterResolver.SvgContentId(source) == contentId)
                {
                    _nkrSvgSources[contentId] = source;
                }
            }
        }
        if (existing?.ImageSources is { } traces)
        {
            // Trace images are checked only for id form and non-empty bytes, not against their
            // content.
            foreach (var (contentId, source) in traces)
            {
                if (CookieCutterTraceReference.IsContentId(contentId) && source is { Length: > 0 })
                {
                    _nkrTraceImages[contentId] = source;
                }
            }
        }
        // Saved outlines are always replaced, with null when there is no instance.
        SetNapkinRingSavedOutlines(existing?.TextOutlines);
    }

    /// <summary>There is no global library to fall back on; a new project has no resource until its user imports one.</summary>
    private void ClearNapkinRingResources()
    {
        _nkrSvgSources.Clear();
        _nkrTraceImages.Clear();
        SetNapkinRingSavedOutlines(null);
        // Unlike loading, clearing also resets the import state.
        ClearNapkinRingImportState();
    }

    private NapkinRingDevice NapkinRingCurrentDevice()
    {
        // The device comes from the preview build volume; a missing printer name becomes an empty
        // string.
        var b = _previewBuildVolume;
        return new(PreviewPrinterDisplayName ?? "", b.Width, b.Depth, b.Height);
    }

    /// <summary>Without text the inputs are built at once; with text they need the cached text bundle and are null until it is ready.</summary>
    private NapkinRingInputs? NapkinRingInputsCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        // With text off, the inputs never wait on the text bundle.
        if (!NapkinRingParameterResolver.TextOn(values))
        {
            return NapkinRingInputsWith(new(values, NapkinRingRawOrNull(raw)), values);
        }
        // A null bundle makes the whole result null, so callers either wait or use the fallback in
        // NapkinRingInputsSync.
        var text = NapkinRingTextCached(values);
        return text is null
            ? null
            : NapkinRingInputsWith(new(values, NapkinRingRawOrNull(raw), text.Name), values);
    }

    /// <summary>Falls back to inputs without text glyphs when the cached text bundle is not ready.</summary>
    private NapkinRingInputs NapkinRingInputsSync(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The fallback builds from values alone, without raw inputs or a text name.
        return NapkinRingInputsCached(values) ?? NapkinRingInputsWith(new(values), values);
    }

    private NapkinRingInputs NapkinRingInputsFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        NapkinRingTextBundle? text,
        IReadOnlyDictionary<string, string>? raw = null) =>
        NapkinRingInputsWith(new(values, NapkinRingRawOrNull(raw), text?.Name), values);

    private NapkinRingInputs NapkinRingInputsWith(NapkinRingInputs inputs, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Supplies the embedded SVG source and whether the trace image is available when the parameters reference them.
        string? svg = null;
        var svgReference = NapkinRingParameterResolver.SvgReference(values);
        // svg stays null when the reference is missing or that resource is not cached.
        var hasSvg = svgReference is not null && _nkrSvgSources.TryGetValue(svgReference.Resource, out svg);
        // Three states: null when the parameters reference no trace, false when the trace is
        // referenced but not loaded, and true when it is loaded.
        bool? trace = NapkinRingParameterResolver.Trace(values) is { } traceReference
            ? _nkrTraceImages.ContainsKey(traceReference.Resource)
            : null;
        // A copy is made with "with" only when there is something to set; otherwise the given
        // inputs are returned as they are.
        return hasSvg || trace.HasValue ? inputs with { SvgSource = svg, TraceAvailable = trace } : inputs;
    }

    /// <summary>null only when nothing was supplied; an empty gate map would spell "every gate fails" instead of "no data at all".</summary>
    private static IReadOnlyDictionary<string, string>? NapkinRingRawOrNull(IReadOnlyDictionary<string, string>? raw)
    {
        return raw is { Count: > 0 } ? raw : null;
    }

    private static NapkinRingInputs NapkinRingSavedInputs(CadPartSetTemplateInstance instance)
    {
        // Uses the stored text outlines and no raw inputs, so saved inputs do not need the live
        // text bundle.
        return NapkinRingInputs.FromOutlines(instance.Parameters, null, instance.TextOutlines);
    }

    /// <summary>The resources to store with the project: only those the parameters reference and mark as kept.</summary>
    private (IReadOnlyDictionary<string, string>? Sources, IReadOnlyDictionary<string, byte[]>? Images) NapkinRingStorage(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Retained only when the form still selects that embedded resource.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        var svg = NapkinRingParameterResolver.SvgReference(values);
        // The SVG is stored when its reference is marked Keep; the trace image is stored only when
        // the "tr.keep" flag is true, and that flag defaults to false.
        if (svg is not null && svg.Keep && _nkrSvgSources.TryGetValue(svg.Resource, out var source))
        {
            sources[svg.Resource] = source;
        }
        Dictionary<string, byte[]>? images = null;
        if (NapkinRingParameterResolver.Flag(values, "tr.keep", false) &&
            NapkinRingParameterResolver.Trace(values) is { } trace &&
            _nkrTraceImages.TryGetValue(trace.Resource, out var pixels))
        {
            images = new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                [trace.Resource] = pixels,
            };
        }
        // An empty source map becomes null, so nothing is written for it.
        return (sources.Count > 0 ? sources : null, images);
    }

    private bool NapkinRingOutputPending => IsNapkinRingImportPending || NapkinRing2DHasContent;
    private bool NapkinRingLifecyclePending => NapkinRingOutputPending;

    /// <summary>Passes the 2D gate, then the import gate; stops at the first that declines.</summary>
    private async Task<bool> PassNapkinRingLifecycleGateAsync(string target)
    {
        // The import gate runs only when the 2D gate returns true, because && short-circuits.
        var decided = await PassNapkinRing2DGateAsync(target);
        return decided && await PassNapkinRingImportGateAsync(target);
    }

    /// <summary>
    /// Saved means both the document is not dirty and the napkin-ring session has nothing unsaved.
    /// </summary>
    internal bool IsNapkinRingSaved => !IsDirty && !NapkinRingHasUnsavedSession;

    private bool NapkinRingHasUnsavedSession
    {
        get
        {
            // With no edit or no panel, there is no napkin-ring session to be unsaved.
            if (_nkrEdit is not { } edit || _nkrPanel is null)
            {
                return false;
            }
            // A session can count as saved only when it is applied, has a committed snapshot and
            // has no pending output; every other case returns true.
            if (edit.IsApplied && edit.Committed is { } saved && !NapkinRingOutputPending)
            {
                // Draft errors, deferred drafts, a draft state or an outstanding await each mark
                // the session unsaved without comparing values.
                if (edit.DraftErrors.Count > 0 || _nkrDeferredDrafts.Count > 0 || edit.State == TemplateEditState.Draft ||
                    _nkrAwait is not null)
                {
                    return true;
                }
                // Compares the canonical form of the current values plus raw inputs with that of
                // the committed parameters; any difference means unsaved.
                var rawNow = NapkinRingRawInputs();
                return NapkinRingParameterResolver.Canonical(NapkinRingValues(), rawNow) !=
                    NapkinRingParameterResolver.Canonical(saved.Parameters);
            }
            return true;
        }
    }

    private void RefreshNapkinRingSavedState()
    {
        // Raises change notifications for every property that depends on the saved state, then
        // updates the batch badge.
        OnPropertyChanged(nameof(IsNapkinRingSaved));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(CanSaveProject));
        NotifyNapkinRingBatchBadge();
    }
}
