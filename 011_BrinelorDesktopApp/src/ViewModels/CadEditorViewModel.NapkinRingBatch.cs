using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // Selection is by stable design-item identity (INV-E2), not by tree index.
    private Guid? _selectedDesignItemId;
    // The napkin-ring design space — spec/napkin-ring-refact.md, later supplemented by
    // specs/napkin-ring-design-list.md. The design owns a snapshot of its source settings; the
    // list is session-only and generates the real deck items only on confirmation.
    private NapkinRingBatch? _nkrBatch;
    private NapkinRingBatchViewModel? _nkrBatchWindow;
    private long _nkrBatchToken;
    private System.Threading.CancellationTokenSource? _nkrBatchCancel;
    private IReadOnlyDictionary<string, NapkinRingBatchRowResult>? _nkrBatchProgress;
    // Sources captured when the batch opens — which part set it restyles, and its SVG and trace art.
    private Guid? _nkrBatchStyleSource;
    private IReadOnlyDictionary<string, string>? _nkrBatchSvgSources;
    private IReadOnlyDictionary<string, byte[]>? _nkrBatchTraceImages;
    private string? _nkrBatchNotice;
    private bool _nkrBatchCommitting;
    // spec/napkin-ring-design-list.md §10.3 — the two gates.  Ack is bound to the specific
    // evaluation it acknowledges; KeepOnce only waives one save against one evaluation, and
    // nothing persists it (a restart must re-acknowledge).
    private (string Bid, long ListRev, long RawRev)? _nkrBatchAck;
    private (string Bid, long ListRev, long RawRev)? _nkrBatchKeepOnce;
    // The import in progress: its generation, file name, notice group and current stage.
    private (long Generation, string File, string Group, string Stage)? _nkrImport;
    private (Brinelor.Desktop.App.Controls.PpNoticeKind Kind, Func<string> Message, string Group)? _nkrImportNote;
    // The note that tells the user WHY a waiting action is unavailable — e.g. the art still being
    // read, or the art having not been read at all.  Distinct from _nkrImportNote (judged outcomes)
    // and from the busy notice (work in progress).
    private (Brinelor.Desktop.App.Controls.PpNoticeKind Kind, Func<string> Message, string Group)? _nkrWaitNote;

    private IEnumerable<DeskPlateNotice> NapkinRingImportNotices(string group)
    {
        var notices = new List<DeskPlateNotice>();
        // Notices come in a fixed order: busy first, then the judged note, then the wait note.
        // Each is shown only for its own group.
        if (_nkrImport is { } import && import.Group == group)
        {
            // status.working.detail — the name, then the stage ("reading" / "making").
            var stageLabel = NkrT($"Design.NapkinRing.Import.Stage.{import.Stage}");
            notices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                NkrF("Design.NapkinRing.Import.Busy", import.File, stageLabel),
                $"Design.NapkinRing.Import.Busy.{group}"));
        }
        if (_nkrImportNote is { } note && note.Group == group)
            notices.Add(new DeskPlateNotice(note.Kind, note.Message(), $"Design.NapkinRing.Import.Note.{group}"));
        if (_nkrWaitNote is { } waitNote && waitNote.Group == group)
            notices.Add(new DeskPlateNotice(waitNote.Kind, waitNote.Message(), $"Design.NapkinRing.Import.Wait.{group}"));
        return notices;
    }

    private IEnumerable<DeskPlateAction> NapkinRingImportActions(
        string group, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var actions = new List<DeskPlateAction>();
        if (_nkrImport is { } import && import.Group == group)
            actions.Add(new DeskPlateAction(NkrT("Design.NapkinRing.Import.Cancel"), new RelayCommand(CancelNapkinRingImport),
                $"Design.NapkinRing.Import.Cancel.{group}", "ghost", ""));
        // The trace group offers only Cancel. The keep toggle applies to the SVG art alone.
        if (group == "trace") return actions;
        var reference = NapkinRingParameterResolver.SvgReference(values);
        if (reference is not null)
        {
            bool inList = _nkrSvgSources.ContainsKey(reference.Resource);
            // Toggling needs the art in the source list, a draft without errors and no import
            // pending. Otherwise the action is shown without a command, together with its reason.
            bool canToggle = inList && _nkrEdit is { DraftErrors.Count: 0 } && !IsNapkinRingImportPending;
            actions.Add(new DeskPlateAction(
                NkrT(reference.Keep ? "Design.NapkinRing.Import.KeepOff" : "Design.NapkinRing.Import.KeepOn"),
                canToggle ? new RelayCommand(ToggleNapkinRingSvgKeep) : null,
                "Design.NapkinRing.Import.Keep.Art", "ghost",
                inList ? NkrT("Design.NapkinRing.Panel.DraftFirst") : NkrT("Design.NapkinRing.Import.KeepMissing")));
        }
        return actions;
    }

    internal void ImportNapkinRingSvg(string? role) => ImportNapkinRingSvgAsync();
    internal void ImportNapkinRingTrace() => _ = ImportNapkinRingTraceAsync();

    /// <summary>The independent design window — napkinRing.js gs.win. Null until first opened.</summary>
    public NapkinRingBatchViewModel NapkinRingBatchWindow => _nkrBatchWindow ??= new NapkinRingBatchViewModel(this);

    /// <summary>napkinRing.js gs.b. Null means no design window exists — the editor still draws.</summary>
    internal NapkinRingBatch? NapkinRingBatchState => _nkrBatch;

    /// <summary>gs.cm — a §29.11 write is refusing input for its whole duration.</summary>
    internal bool IsNapkinRingBatchCommitting => _nkrBatchCommitting;

    /// <summary>napkinRing.js gs.nt — the notice line's own wording.</summary>
    internal string? NapkinRingBatchNotice => _nkrBatchNotice;

    /// <summary>napkinRing.js Sf — the last assignment actually written, write or rejection alike.</summary>
    internal string? NapkinRingBatchLastSave { get; private set; }

    /// <summary>napkinRing.js Ca's `hold` — a test seam for the in-flight mutation gate (C4, C5).</summary>
    internal Func<string, Task>? NapkinRingBatchHoldForTests { get; set; }
    internal Func<Task>? NapkinRingBatchRebuildHoldForTests { get; set; }

    private long NapkinRingBatchGeneration => _session.ProjectLoadGeneration;

    /// <inheritdoc cref="TemplateSettingsViewModel.SetBatchText"/>
    internal Task OpenNapkinRingBatchAsync(string text)
    {
        var current = _nkrBatch;
        // A pending batch is reused only within the project load it was made in. After a project
        // change, or once it is no longer pending, a new batch is seeded from the current source.
        if (current is null || !current.Pending || current.ProjectGeneration != NapkinRingBatchGeneration)
        {
            ClearNapkinRingBatch();
            // The style source and the SVG and trace sources are captured once here. Later edits
            // in the editor do not reach an open batch.
            var (values, label, sourceId, svgSources, traceImages) = NapkinRingBatchSource();
            _nkrBatchStyleSource = sourceId;
            _nkrBatchSvgSources = svgSources;
            _nkrBatchTraceImages = traceImages;
            var bid = NewNapkinRingBatchId();
            SetNapkinRingBatch(NapkinRingBatch.Create(bid, NapkinRingBatchGeneration, values, label, text));
        }
        // The window is shown whether the batch was reused or rebuilt.
        NapkinRingBatchWindow.Show();
        return Task.CompletedTask;
    }

    /// <summary>A fresh batch id that no part set in either document already carries.</summary>
    private string NewNapkinRingBatchId()
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var canvas in new[] { _session.Document, _session.PreviewDocument })
        {
            foreach (var partSet in CadDesignSession.LocatePartSets(canvas))
            {
                var origin = NapkinRingBatchOrigin.Of(partSet.Instance.Parameters);
                if (origin is not null) taken.Add(origin.Bid);
            }
        }
        string candidate;
        // The id is "B" plus the first 7 hex digits of a new GUID in upper case, 8 characters in
        // all. A collision with any batch id already in the document or preview document causes a
        // retry.
        do { candidate = "B" + Guid.NewGuid().ToString("N")[..7].ToUpperInvariant(); }
        while (taken.Contains(candidate));
        return candidate;
    }

    private (IReadOnlyDictionary<string, TemplateParameterValue> Values, string Label, Guid? SourceId, IReadOnlyDictionary<string, string>? SvgSources, IReadOnlyDictionary<string, byte[]>? TraceImages) NapkinRingBatchSource()
    {
        if (_nkrEdit is { } edit && _nkrPanel is not null)
        {
            var draft = edit.DraftErrors.Count > 0 || _nkrDeferredDrafts.Count > 0;
            // With draft errors or deferred drafts pending, the last valid input seeds the batch.
            // Only when there is none do the current (possibly invalid) values seed it.
            var values = draft ? NapkinRingLastValidInput ?? NapkinRingValues() : NapkinRingValues();
            var label = NapkinRingParameterResolver.Phrase(
                draft ? "batch.from.draftValid" : "batch.from.draft", NapkinRingBatchShortName(_nkrName));
            return (values, label, null, new Dictionary<string, string>(_nkrSvgSources, StringComparer.Ordinal),
                    new Dictionary<string, byte[]>(_nkrTraceImages, StringComparer.Ordinal));
        }
        if (_selectedDesignItemId is { } itemId)
        {
            // A part set with its OWN parameters — the boat, the wall hook — is not a napkin
            // ring, so it may never seed this design; fall through to the factory default.
            if (_session.FindPartSetByItem(itemId)?.Instance is { TemplateId: "kitchen-bath.napkin-ring" } instance)
                return (instance.Parameters, NapkinRingParameterResolver.Phrase(
                    "batch.from.instance", NapkinRingBatchShortName(instance.SuiteName)), instance.InstanceId, instance.PatternSources, instance.ImageSources);
        }
        return (NapkinRingTemplateDefinition.CreatePreset("P01"),
                NapkinRingParameterResolver.Phrase("batch.from.default"), null, null, null);
    }

    /// <summary>
    /// Only the text before the first " · " is kept. A name without that separator is returned
    /// whole.
    /// </summary>
    private static string NapkinRingBatchShortName(string name) => name.Split(" · ")[0];

    /// <summary>napkinRing.js wb — one axis; a raw-only edit keeps every judgment, napkinRing.js kf.</summary>
    internal void SetNapkinRingBatchRaw(string? value)
    {
        var current = _nkrBatch;
        // Every batch edit is refused while a write-back is committing. A no-op edit that returns
        // the same record triggers no refresh.
        if (current is null || _nkrBatchCommitting) return;
        var next = current.SetRaw(value);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    internal void ParseNapkinRingBatch()
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        SetNapkinRingBatch(current.Parse());
    }

    internal void RevertNapkinRingBatchRaw()
    {
        var current = _nkrBatch;
        if (current is null || !current.RawDirty || _nkrBatchCommitting) return;
        // Reverting applies only when the raw text differs from its last parse. The notice reports
        // the row count from before the revert.
        SetNapkinRingBatch(current.RevertRaw(), NkrF("Design.NapkinRing.Batch.Notice.Reverted", current.Rows.Count));
    }

    /// <summary>napkinRing.js Re — a row edit keeps the record's rev and the parse result, since it
    /// neither reads the lines again nor invalidates an earlier parse.</summary>
    internal void SetNapkinRingBatchRow(string rid, string? name = null, bool? selected = null)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.SetRow(rid, name, selected);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    /// <summary>napkinRing.js hn — inserts a row and moves the focus to it.</summary>
    internal void InsertNapkinRingBatchRow(string afterRid)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.InsertRow(afterRid);
        SetNapkinRingBatch(next);
        // Focus moves only when the new record names a focused row.
        if (next.Focus is { } rid) NapkinRingBatchWindow.RequestFocus(rid);
    }

    /// <summary>napkinRing.js KC — the last row stays, its text cleared (napkinRing.js HC).</summary>
    internal void DeleteNapkinRingBatchRow(string rid)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.DeleteRow(rid);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    internal void MoveNapkinRingBatchRow(string rid, int delta)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.MoveRow(rid, delta);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    internal void SetNapkinRingBatchStyle(IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        SetNapkinRingBatch(current.SetStyle(changes));
    }

    internal void SetNapkinRingBatchMode(string mode)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.SetMode(mode);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    internal void SetNapkinRingBatchManualHeight(string? raw)
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        var next = current.SetManualHeight(raw);
        if (!ReferenceEquals(next, current)) SetNapkinRingBatch(next);
    }

    /// <summary>napkinRing.js pn — acknowledges the current batch.</summary>
    internal void AckNapkinRingBatch()
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        SetNapkinRingBatch(current.WithAck(true));
    }

    /// <summary>napkinRing.js bp — locates the row's input without changing the batch.</summary>
    internal void FocusNapkinRingBatchRow(string rid) => LocateNapkinRingBatchRow(rid);

    internal void CloseNapkinRingBatchWindow() => NapkinRingBatchWindow.Hide();

    /// <summary>spec/napkin-ring-design-list.md §30.10 — cancel the generation, not the design.</summary>
    internal void CancelNapkinRingBatchGenerate()
    {
        var current = _nkrBatch;
        // Cancelling applies only while generating and leaves the batch itself in place.
        if (current is null || current.Status != "gen") return;
        SetNapkinRingBatch(
            current.CancelGenerate(),
            NkrT("Design.NapkinRing.Batch.Notice.Cancelled"));
    }

    /// <summary>napkinRing.js yp — discards the batch and reports it.</summary>
    internal void DiscardNapkinRingBatch()
    {
        // INV-G1 — gs.cm: a design being written back may not be discarded underfoot.
        if (_nkrBatchCommitting) return;
        ClearNapkinRingBatch();
        SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Raw(
            NkrT("Design.NapkinRing.Batch.Notice.Discarded")));
    }

    private void ClearNapkinRingBatch()
    {
        // Ack and keep-once belong to the batch being cleared, so they must not carry over to a
        // new one.
        _nkrBatchAck = null;
        _nkrBatchKeepOnce = null;
        _nkrBatchStyleSource = null;
        _nkrBatchSvgSources = null;
        _nkrBatchTraceImages = null;
        SetNapkinRingBatch(null);
        NapkinRingBatchWindow.Hide();
    }

    private void SetNapkinRingBatch(NapkinRingBatch? next, string? notice = null)
    {
        var previous = _nkrBatch;
        _nkrBatch = next;
        // A cancelled run truly stops — its late tokens are filed, never applied.
        if (next?.Status != "gen")
        {
            // Leaving "gen" for any reason (complete, cancel, clear) cancels the run's token. Its
            // later awaits then end in OperationCanceledException and write nothing.
            _nkrBatchCancel?.Cancel();
            _nkrBatchCancel = null;
            _nkrBatchProgress = null;
        }
        // A fresh entry to editing is a fresh pass — its earlier judgments no longer describe
        // these lines, and row counts (and so row keys) are a fact of those lines.
        if (next is null || next.Status == "edit")
            _nkrBatchEvaluations = new Dictionary<string, NapkinRingBatchRowEvaluation>(StringComparer.Ordinal);
        // The notice is replaced only when a notice is given or the line order changes (raw rev,
        // list rev or batch id). A row rename or selection keeps the current notice, because it
        // leaves the lines as they were.
        bool orderChanged = previous?.RawRev != next?.RawRev
            || previous?.ListRev != next?.ListRev
            || previous?.Bid != next?.Bid;
        if (notice is not null || orderChanged)
            _nkrBatchNotice = notice;
        NapkinRingBatchWindow.Refresh();
        NotifyNapkinRingBatchBadge();
        // spec/napkin-ring-design-list.md §29.5 — an open preview that the current batch no
        // longer acknowledges is marked stale and may not be confirmed.
        if (_nkrPanel is { } executor) RefreshNapkinRingBatchBlock(executor);
        // An open output preview that the current batch no longer acknowledges cannot be
        // confirmed. This is checked on every replacement, so any edit after an ack invalidates
        // the preview.
        if (IsCadOutputPreviewOpen && !NapkinRingBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
        }
    }

    /// <summary>A notice line may say what nothing else can — it reads no record field, unlike a
    /// heading, which must follow every replacement of _nkrBatch (napkinRing.js gs.nt).</summary>
    private void SetNapkinRingBatchNotice(string notice)
    {
        _nkrBatchNotice = notice;
        NapkinRingBatchWindow.Refresh();
    }

    /// <summary>napkinRing.js Bn — the two gates in their order, then the generation itself.</summary>
    internal async Task GenerateNapkinRingBatchAsync()
    {
        var current = _nkrBatch;
        if (current is null || _nkrBatchCommitting) return;
        if (current.ProjectGeneration != NapkinRingBatchGeneration)
        {
            // A batch made under an earlier project load is refused before any other gate.
            SetNapkinRingBatchNotice(NapkinRingArgumentText(NapkinRingParameterResolver.Phrase("batch.reject.gen")));
            return;
        }
        if (current.GenerateBlockMessage() is { } message)
        {
            SetNapkinRingBatchNotice(NapkinRingArgumentText(message));
            return;
        }
        // Each run takes a new token, so a later settle can tell whether the running record is
        // still this run's. The old source is cancelled before the running record is stored.
        var begun = current.BeginGenerate(++_nkrBatchToken);
        var cts = new System.Threading.CancellationTokenSource();
        var results = new Dictionary<string, NapkinRingBatchRowResult>(StringComparer.Ordinal);
        var evaluations = new Dictionary<string, NapkinRingBatchRowEvaluation>(StringComparer.Ordinal);
        _nkrBatchCancel?.Cancel();
        SetNapkinRingBatch(begun);
        // The new source is stored only after SetNapkinRingBatch(begun) has run. Because begun has
        // status "gen", that call does not cancel, and any earlier source has already been
        // cancelled by hand.
        _nkrBatchCancel = cts;
        // The live results map is exposed as progress while the run fills it. SetNapkinRingBatch
        // drops it again once the status leaves "gen".
        _nkrBatchProgress = results;
        var context = begun.Context;
        var token = cts.Token;
        var device = NapkinRingCurrentDevice();
        var selected = begun.SelectedRows;
        var textOff = begun.TextOff;

        // One row at the given height (null = its own content height): the built per-row step
        // (NapkinRingBatchRowAsync) writes the row's result and evaluation, and returns false once
        // the run is no longer live.
        Task<bool> ClassifyAsync(NapkinRingBatchRow row, double? uniform) =>
            NapkinRingBatchRowAsync(context, begun, token, device, results, textOff, evaluations, row, uniform);

        try
        {
            double? uniform = null;
            // In manual mode the height is fixed up front, so each row is judged once against it
            // and the free pass is skipped.
            if (begun.Mode == "man")
            {
                uniform = begun.ManualHeightValue;
                foreach (var row in selected)
                    if (!await ClassifyAsync(row, uniform)) { SettleNapkinRingBatchGenerate(context); return; }
            }
            else
            {
                foreach (var row in selected)
                    if (!await ClassifyAsync(row, null)) { SettleNapkinRingBatchGenerate(context); return; }
                // Uniform mode derives one height from all free results. When text is off there is
                // no name to fit, so no second pass runs.
                if (begun.Mode == "uni" && !textOff)
                {
                    uniform = NapkinRingBatch.UniformHeightOf(selected.Select(row => results[row.Rid]));
                    if (uniform is { } height)
                    {
                        // napkinRing.js bo — the fitting rows only (a row that already failed is
                        // reported as what it is, not half-fitted); still one boundary for all.
                        foreach (var row in selected)
                            if (results[row.Rid].FitOk.GetValueOrDefault() && !await ClassifyAsync(row, height))
                            { SettleNapkinRingBatchGenerate(context); return; }
                    }
                }
            }

            // The generation CHANGED while the work awaited → annul toward Rejected
            // (napkinRing.js qa's own belt, before its draw).
            if (!IsNapkinRingBatchLive(context))
            {
                SettleNapkinRingBatchGenerate(context);
                return;
            }
            // Evaluations are swapped in whole only when the run completes, so a cancelled run
            // never leaves part of them behind.
            _nkrBatchEvaluations = evaluations;
            SetNapkinRingBatch(_nkrBatch!.Complete(context, NapkinRingBatchGeneration, results, uniform));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            SettleNapkinRingBatchGenerate(context);
        }
    }

    /// <summary>
    /// The termination door — spec/napkin-ring-design-list.md §6.5.1 (napkinRing.js Ec being the original).
    /// </summary>
    private void SettleNapkinRingBatchGenerate(NapkinRingBatchContext context)
    {
        var current = _nkrBatch;
        // gs.g's two numbers — a `running` that is not this one was already settled (the
        // token is the task's own); a same-token one whose generation ALSO differs was
        // whatever a project change left, so Cancel (napkinRing.js qp).
        if (current is not null && current.Status == "gen"
            && current.Bid == context.Bid && current.Token == context.Token
            && current.ProjectGeneration != NapkinRingBatchGeneration)
            SetNapkinRingBatch(current.CancelGenerate());
    }

    private TorviNia.Geometry.Templates.NapkinRing.NapkinRingInputs NapkinRingBatchInputs(
        IReadOnlyDictionary<string, TemplateParameterValue> values, NapkinRingTextBundle? text)
    {
        var inputs = new TorviNia.Geometry.Templates.NapkinRing.NapkinRingInputs(
            values, Name: text?.Name);
        // The SVG source is null when the values carry no reference or the captured map lacks that
        // resource.
        string? svgSource = NapkinRingParameterResolver.SvgReference(values) is { } svgRef
            ? _nkrBatchSvgSources?.GetValueOrDefault(svgRef.Resource) : null;
        // The trace flag is null when there is no trace reference, and false when the captured
        // images lack the resource.
        bool? trace = NapkinRingParameterResolver.Trace(values) is { } traceRef
            ? _nkrBatchTraceImages?.ContainsKey(traceRef.Resource) ?? false : null;
        // With neither set, the inputs are returned unchanged.
        return (svgSource is null && trace is null) ? inputs : inputs with { SvgSource = svgSource, TraceAvailable = trace };
    }

    private static NapkinRingBatchRowResult NapkinRingBatchRowResultOf(
        string name, bool textOff, TorviNia.Geometry.Templates.NapkinRing.NapkinRingEvaluation evaluation)
    {
        var issues = evaluation.Issues.Select(i => (i.Code, i.Level, i.Message)).ToList();
        // An invalid evaluation that reports no error issue gets a "meshInvalid" error added, so
        // an invalid row never reads as issue-free.
        if (!evaluation.IsValid && !evaluation.Issues.Any(i => i.IsError))
            issues.Add(("meshInvalid", "error", TorviNia.Geometry.Templates.NapkinRing.NapkinRingGenerator.Fail()));
        var fit = evaluation.Model?.Content.Name.Fit;
        return NapkinRingBatch.RowResult(
            name, textOff, issues, evaluation.Dims?.ActualHeight,
            evaluation.Drawable ? [.. evaluation.EnvelopeSize] : null, evaluation.Signature,
            fit?.Height, fit?.Ok, [.. evaluation.Warnings.Select(i => i.Tag)]);
    }
}
