/*
 * Commits a pending napkin ring batch and guards other actions while one is pending.
 * ConfirmNapkinRingBatchAsync validates the batch and snapshots its inputs. It builds the part-set
 * instances on a background thread, rechecks after each await that the batch and project are
 * unchanged, then commits them in one session call and restores any open single-ring edit session.
 * Before save, print or export, the gate asks Keep, Discard or Back and records a Keep
 * acknowledgment keyed by the revision triple (Bid, ListRev, RawRev). EnsureNapkinRingBatchAllowed
 * later checks that acknowledgment; a save acknowledgment is used up by one save. The remaining
 * members build panel status text and raise the badge properties together.
 */
namespace Brinelor.Desktop.App.ViewModels;

using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.NapkinRing;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Pomocný ViewModel editoru CAD dílu/návrhu.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    // Rozpracovaný Apply, který čeká na kandidátní dokument.
    private (CadPartSetTemplateInstance Result, CadDocument? Source, TemplateBuildTicket Ticket,
        IReadOnlyDictionary<string, TemplateParameterValue> Values)? _nkrAwait;
    /// <summary>
    /// While true, the gate returns true without asking, EnsureNapkinRingBatchAllowed returns
    /// without throwing, and InterceptForNapkinRingBatch does not intercept.
    /// </summary>
    private bool _nkrBatchResuming;

    // ---- Napkin ring · dávka dílů ----

    // Commit dávky: preflight, sestavení instancí na pozadí, revalidace
    // a vložení všech vybraných dílů jedním krokem.
    internal async Task<NapkinRingBatchCommitCheck> ConfirmNapkinRingBatchAsync(long token)
    {
        // A second confirm during a running commit returns a "busy" check at once and changes no
        // state.
        if (_nkrBatchCommitting)
            return new(false, "busy", NkrT("Design.NapkinRing.Batch.Notice.Busy"), null, []);
        NapkinRingBatchCommitCheck check = NapkinRingBatch.ValidateCommit(
            _nkrBatch, NapkinRingBatchGeneration, token);
        if (!check.Ok)
        {
            // On a failed check the message goes to the status bar if there is no batch, otherwise
            // to the panel, focusing the offending row when the check names one.
            string beforeText = NapkinRingArgumentText(check.Message);
            if (_nkrBatch is null)
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(beforeText));
            else if (check.FocusRid is { } quarantined)
            { // vadný řádek: zaměřit ho v panelu
                SetNapkinRingBatch(_nkrBatch.WithFocus(quarantined), beforeText);
                NapkinRingBatchWindow.RequestFocus(quarantined);
            }
            else SetNapkinRingBatchNotice(beforeText);
            return check;
        }
        NapkinRingBatch batch = _nkrBatch!;
        // Another template proposal preview blocks the commit, unless the proposal belongs to a
        // napkin ring edit session that is still unapplied.
        if (_session.TemplateProposal != null
            && (_nkrEdit is null || _nkrEdit.IsApplied))
        {
            string previewText = NkrT("Design.NapkinRing.Batch.Notice.OtherPreview");
            SetNapkinRingBatchNotice(previewText);
            return new NapkinRingBatchCommitCheck(false, "preview", previewText, null, []);
        }
        // The evaluations, edit session, generation, project, sources, device and origin are
        // copied into locals before any await. Background work then sees values from the start,
        // and Revalidate compares against them.
        IReadOnlyDictionary<string, NapkinRingBatchRowEvaluation> evaluations = _nkrBatchEvaluations!;
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _nkrEdit;
        // Zdroj stylu platí jen, pokud jeho sada dílů v session ještě existuje.
        long startGeneration = NapkinRingBatchGeneration;
        Guid startProject = _session.Document.ProjectId;
        // The style source is kept only while a part set with that instance id is still in the
        // session; otherwise null is passed to the commit.
        Guid? source = _nkrBatchStyleSource is Guid sty && _session.PartSets.Any(p => p.Instance.InstanceId == sty)
            ? sty : (Guid?)null;
        IReadOnlyDictionary<string, string>? svg = _nkrBatchSvgSources;
        IReadOnlyDictionary<string, byte[]>? images = _nkrBatchTraceImages;
        var device = NapkinRingCurrentDevice();
        var origin = _session.PlatformOrigin;
        // RunContinuationsAsynchronously keeps code awaiting _nkrBatchCommitDone from running
        // inline inside TrySetResult in the finally block.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _nkrBatchCommitDone = done.Task;
        // The busy flags are set before the first await so the batch window refresh already shows
        // the commit as running.
        _nkrBatchCommitting = true;
        IsBusy = true;
        NapkinRingBatchWindow.Refresh();
        if (_nkrEdit is not null) UpdateNapkinRingEligibility();
        try
        {
            // Instanciace a plné vyhodnocení vybraných řádků běží na pozadí.
            List<CadPartSetTemplateInstance> instances = await Task.Run(() => BuildNapkinRingBatchInstances(
                batch, check.Selected, evaluations, device, origin, svg, images));
            // While the build was awaited, the batch or project may have been replaced; a stale
            // check is returned and nothing is placed or committed.
            if (Revalidate() is { } staleAfterBuild) return staleAfterBuild;
            // Instances are placed against the preview document; the returned set is what is
            // validated and committed.
            var warm = _session.PlaceNapkinRingBatch(instances, _session.PreviewDocument);
            // Validate and Identity run for every placed instance off the UI thread. An exception
            // of a type named in the catch filter below ends the commit with a "failed" check.
            await Task.Run(() =>
            {
                foreach (var instance in warm)
                {
                    instance.Validate();
                    NapkinRingGenerator.Identity(instance);
                }
            });
            // Revalidace před commitem: dávka i projekt musí být pořád tytéž.
            if (Revalidate() is { } staleBeforeCommit) return staleBeforeCommit;
            // _nkrCommitting is true only around the session commit. On failure it is reset and
            // the session resynchronized before rethrowing, so the outer catch or caller sees the
            // original exception.
            _nkrCommitting = true;
            IReadOnlyList<CadPartSetTemplateInstance> placed;
            try
            {
                var committed = await _session.CommitNapkinRingBatchAsync(
                    warm, default, source);
                placed = committed;
            }
            catch
            {
                _nkrCommitting = false;
                SynchronizeNapkinRingSession();
                throw;
            }
            _nkrCommitting = false;
            // The observed document is updated only if the edit session captured at the start is
            // still the current one.
            if (edit == _nkrEdit && edit != null)
                _nkrObservedDocument = _session.Document;
            // The batch is cleared only if the current batch has the same Bid as the committed
            // one; a newer batch opened meanwhile stays.
            if (_nkrBatch != null && _nkrBatch.Bid == batch.Bid) ClearNapkinRingBatch();
            if (NapkinRingBatchRebuildHoldForTests != null)
                await NapkinRingBatchRebuildHoldForTests();
            await RestoreNapkinRingSessionAfterBatchAsync(edit);
            // When no template edit is active, the first output of the first placed instance
            // becomes the selection.
            if (ActiveTemplateEdit is null)
                SelectDesignItems([placed[0].Outputs[0].ItemId]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                NkrF("Design.NapkinRing.Batch.Notice.Inserted", placed.Count)));
            // Success returns the original passing check, whose Selected rows were the ones built.
            return check; // ok
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException
            or OperationCanceledException)
        {
            // The failure text depends on the exception: blocked part sets and generation errors
            // are mapped by their code, anything else uses its message.
            string text = ex is PartSetBlockedException blocked
                ? PartSetBlockText(blocked.Message, blocked.Code)
                : ex is NapkinRingGenerationException generation
                    ? NapkinRingIssueTextOf(generation.Code, generation.Message)
                    : ex.Message;
            string failed = NkrF("Design.NapkinRing.Batch.Notice.Failed", text);
            // The failure goes to the panel while a batch exists, otherwise to the status bar.
            if (_nkrBatch != null) SetNapkinRingBatchNotice(failed);
            else SetCadDisplayStatus(DesktopDisplayMessage.Raw(failed));
            return new(false, "failed", failed, null, []);
        }
        finally
        {
            // This runs on every exit, including the early stale returns: flags are cleared, the
            // completion task is finished, and the panels refresh.
            _nkrBatchCommitting = false;
            IsBusy = false;
            done.TrySetResult();
            NapkinRingBatchWindow.Refresh();
            if (_nkrEdit is not null)
            {
                UpdateNapkinRingEligibility();
                RefreshNapkinRingPanel();
                RefreshViewportDimensions();
            }
            RefreshDeskPlateItemCard();
            NotifyNapkinRingBatchBadge();
        }

        // Fast path: the same batch object in the same project is still valid. Otherwise
        // ValidateCommit runs again with the starting generation. A changed project passes null as
        // the batch, so that check cannot pass. A replaced batch in the same project is judged by
        // ValidateCommit; a null result lets the commit go on with the snapshot.
        NapkinRingBatchCommitCheck? Revalidate()
        {
            if (ReferenceEquals(_nkrBatch, batch) && _session.Document.ProjectId == startProject)
                return null;
            NapkinRingBatchCommitCheck stale = NapkinRingBatch.ValidateCommit(
                _session.Document.ProjectId == startProject ? _nkrBatch : null, startGeneration, token);
            return stale.Ok ? null : stale;
        }
    }

    // Instanciace a vyhodnocení dávky mimo hlavní vlákno. Zdroje SVG a obrázků
    // se předávají tabulkou podle klíče zdroje.
    private static List<CadPartSetTemplateInstance> BuildNapkinRingBatchInstances(
        NapkinRingBatch batch, IReadOnlyList<NapkinRingBatchRow> rows,
        IReadOnlyDictionary<string, NapkinRingBatchRowEvaluation> evaluations,
        NapkinRingDevice device, CadVector3 origin,
        IReadOnlyDictionary<string, string>? svg,
        IReadOnlyDictionary<string, byte[]>? images)
    {
        // Runs on a background thread and reads only its arguments. Each row must have an entry in
        // evaluations under its Rid.
        var instances = new List<CadPartSetTemplateInstance>(rows.Count);
        foreach (var row in rows)
        {
            var evaluation = evaluations[row.Rid];
            // Parameters and suite name come from the batch for this row; the suite name is passed
            // twice to the request.
            var parameters = batch.CommitParameters(row);
            string suiteName = batch.SuiteName(row);
            var cc = NapkinRingParameterResolver.SvgReference(parameters);
            // A one-entry ordinal SVG table is built only when the SVG reference has Keep set and
            // the shared table holds text for its resource key; otherwise null.
            var patternSources = cc is { Keep: true }
                && svg?.GetValueOrDefault(cc.Resource) is { } svgText
                    ? new Dictionary<string, string>(StringComparer.Ordinal) { [cc.Resource] = svgText }
                    : null;
            // A trace is resolved only when the "tr.keep" flag is set; a missing flag counts as
            // false.
            var tr = NapkinRingParameterResolver.Flag(parameters, "tr.keep", false)
                ? NapkinRingParameterResolver.Trace(parameters) : null;
            var imageSources = tr is not null
                && images?.GetValueOrDefault(tr.Resource) is { } trimText
                    ? new Dictionary<string, byte[]>(StringComparer.Ordinal) { [tr.Resource] = trimText }
                    : null;
            // Each instance gets two fresh GUIDs. The evaluation computed earlier is passed as
            // Result, so generation reuses it together with the row's text outlines.
            instances.Add(NapkinRingGenerator.Generate(new NapkinRingGenerationRequest(
                Guid.NewGuid(), parameters, Guid.NewGuid(), suiteName, origin, suiteName, 1)
            {
                Result = evaluation.Evaluation,
                Device = device,
                TextOutlines = evaluation.Text?.Outlines,
                PatternSources = patternSources,
                ImageSources = imageSources }));
        }
        return instances;
    }

    private async Task RestoreNapkinRingSessionAfterBatchAsync(
        TemplateEditSession<CadPartSetTemplateInstance>? edit)
    {
        // Only the edit session that was open when the batch commit started is restored; a
        // different or closed session is left alone.
        if (edit is null || edit != _nkrEdit) return;
        try
        {
            if (!edit.IsApplied)
            {
                // There are three paths. An unapplied session that can reuse its result just
                // rebuilds the preview. An unapplied session that cannot reuse it prepares a new
                // candidate from the last result. An applied session only refreshes the source of
                // its pending Apply.
                if (edit.CanUseCurrentResult)
                {
                    await RebuildNapkinRingPreviewAsync();
                    return;
                }
                if (_nkrResult is not { } last || _nkrPanel is null) return;
                var (current, candidate) = await PrepareNapkinRingCandidateAsync(last, CancellationToken.None);
                // After the await, the candidate is dropped if the session, its applied state, the
                // document or the last result changed meanwhile.
                if (edit != _nkrEdit || edit.IsApplied
                    || !ReferenceEquals(current, _session.Document)
                    || !ReferenceEquals(last, _nkrResult)) return;
                _nkrCandidate = candidate;
                _nkrCandidateSource = current;
                _session.ShowPartSetPreview(last, candidate);
                return;
            }
            if (_nkrAwait is not { } wait) return;
            var (latest, followupDocument) = await PrepareNapkinRingCandidateAsync(wait.Result, CancellationToken.None);
            // The pending Apply gets the follow-up document only if it still waits on the same
            // result and the document has not changed.
            if (edit != _nkrEdit || !ReferenceEquals(latest, _session.Document)
                || _nkrAwait is not { } still || !ReferenceEquals(still.Result, wait.Result)) return;
            _nkrAwait = wait with { Source = followupDocument };
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Failures are shown only if the panel still belongs to the same session.
            if (edit == _nkrEdit) _nkrPanel?.SetFailureStatus(ex);
        }
    }

    // Po uložení: jednorázové potvrzení propadá, stav uložení se zaznamená
    // a rozpracovaná dávka se ohlásí.
    internal void NoteNapkinRingBatchAfterSave()
    {
        // A save uses up the one-time Keep acknowledgment, so the next save is gated again.
        _nkrBatchKeepOnce = null;
        // "partial" means the document was saved while a batch was still pending.
        NapkinRingBatchLastSave = NapkinRingBatchPending ? "partial" : "saved";
        if (NapkinRingBatchPending)
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(NkrT("Design.NapkinRing.Batch.Saved.Partial")));
        NotifyNapkinRingBatchBadge();
    }

    // Řádky stavu dávky pro panel.
    internal IReadOnlyList<NapkinRingBatchLine> NapkinRingBatchLines(NapkinRingBatch b)
    {
        // Lines are added in a fixed order: Raw (only when raw is dirty), Source (always),
        // OverMax, TextOff, then one of Progress, Bad/Ready or State.
        var lines = new List<NapkinRingBatchLine>();
        int total = b.Rows.Count, sel = b.SelectedRows.Count;
        if (b.RawDirty) Line("Raw", b.Rows.Count > 0 ? NkrF("Design.NapkinRing.Batch.Line.RawDirty", b.RawRev) : NkrT("Design.NapkinRing.Batch.Line.RawUnparsed"));
        // The style label shown is the first segment of the outer label before " · ".
        string styleLabel = NapkinRingArgumentText(NapkinRingParameterResolver.OuterLabel(b.Style).Split(" · ")[0]);
        string blank = b.BlankCount > 0 ? NkrF("Design.NapkinRing.Batch.Line.Blank", b.BlankCount) : "";
        Line("Source", NkrF("Design.NapkinRing.Batch.Line.Source", NapkinRingArgumentText(b.From), NapkinRingStyleName(NapkinRingParameterResolver.Style(b.Style)),
            styleLabel, b.ListRev, total, sel, blank));
        // With 60 selected rows this adds an OverMax line with 60 and 50.
        if (sel > 50)
            Line("OverMax", NkrF("Design.NapkinRing.Batch.Line.OverMax", sel, 50));
        if (b.TextOff) Line("TextOff", NkrT("Design.NapkinRing.Batch.Line.TextOff"));
        // "ready" counts selected rows that failed: any failure gives a Bad line, otherwise Ready,
        // with the uniform-height variant only in "uni" mode with a height set.
        if (b.Status == "gen")
            Line("Progress", NkrF("Design.NapkinRing.Batch.Line.Generating", b.Done, sel));
        else if (b.Status == "ready")
        {
            int bad = b.SelectedRows.Count(r => NapkinRingBatchRowFailed(b, r));
            if (bad > 0) Line("Bad", NkrF("Design.NapkinRing.Batch.Line.Bad", bad));
            else Line("Ready", b.Mode == "uni" && b.UniformHeight is { } h
                ? NkrF("Design.NapkinRing.Batch.Line.ReadyUniform", sel, NapkinRingParameterResolver.R(h, 2)) : NkrF("Design.NapkinRing.Batch.Line.Ready", sel));
        }
        else if (!b.RawDirty)
            Line("State", NkrT(total == 0 ? "Design.NapkinRing.Batch.Line.Empty"
                : "Design.NapkinRing.Batch.Line.Stale"));
        return lines;

        void Line(string kind, string text) => AddNapkinRingBatchInfo(lines, kind, text);
    }

    // Stav jednoho řádku — výsledek řádku nebo průběh generování.
    internal string NapkinRingBatchRowStatus(NapkinRingBatch b, NapkinRingBatchRow row)
    {
        var r = b.Results.GetValueOrDefault(row.Rid);
        // During generation a row reads Done once its Rid is in the progress table, else Waiting
        // or Excluded by selection.
        if (b.Status == "gen")
            return NkrT((_nkrBatchProgress?.ContainsKey(row.Rid) ?? false) ? "Design.NapkinRing.Batch.Row.Done"
                : row.Selected ? "Design.NapkinRing.Batch.Row.Waiting" : "Design.NapkinRing.Batch.Row.Excluded");
        if (!row.Selected) return NkrT("Design.NapkinRing.Batch.Row.Excluded");
        if (r is null) return NkrT("Design.NapkinRing.Batch.Row.NotGenerated");
        // A failed row shows its first error, or the generator's Fail text when the error list is
        // empty; an OK row shows only its first warning.
        if (!r.Ok) return NapkinRingArgumentText(r.Errors.Count == 0
            ? NapkinRingGenerator.Fail() : r.Errors[0].Message);
        return r.Warnings.Count == 0 ? NkrT("Design.NapkinRing.Batch.Row.Ok") : NkrF("Design.NapkinRing.Batch.Row.OkWarn", NapkinRingArgumentText(r.Warnings[0]));
    }

    internal static string NapkinRingBatchStyleLabel(string style) => NapkinRingStyleName(style);

    public bool NapkinRingBatchPending => NapkinRingBatch.IsPending(_nkrBatch); // indikátor panelu

    // Dokument je uložený, ale rozpracovaná dávka drží odznak.
    public bool IsSavedWithoutBatch => !IsDirty && !AnyTemplateBatchPending;
    /// <summary>
    /// The saved flags derive from IsDirty and the batch state, so they must be raised together
    /// through NotifyNapkinRingBatchBadge.
    /// </summary>
    public bool IsSavedBatchPending => !IsDirty && AnyTemplateBatchPending;
    public string NapkinRingSavedBatchPendingText
        => NapkinRingArgumentText(NapkinRingParameterResolver.Phrase("batch.saved.pending"));

    /// <summary>
    /// Raises every badge-related property, since each depends on whether a batch is pending.
    /// </summary>
    internal void NotifyNapkinRingBatchBadge()
    {
        OnPropertyChanged(nameof(NapkinRingBatchPending));
        OnPropertyChanged(nameof(IsSavedWithoutBatch));
        OnPropertyChanged(nameof(IsSavedBatchPending));
        OnPropertyChanged(nameof(AnyTemplateBatchPending));
        OnPropertyChanged(nameof(TemplateBatchSavedPendingText));
    }

    // Dávkový strážce před akcí (uložení, tisk, export): dialog Keep / Discard / Back.
    // true = smí se pokračovat · false = zůstat (Zpět, zavřený dialog nebo změněná revize).
    public async Task<bool> PassNapkinRingBatchGateAsync(string target, bool allowKeep = true)
    {
        if (_nkrBatchResuming) return true;
        // A save acknowledgment from an earlier gate is cleared before asking, so it cannot pass a
        // new action.
        _nkrBatchKeepOnce = null; // minulý pokus nesmí prosáknout do nového dotazu
        var batch = _nkrBatch;
        if (batch is null || !batch.Pending) return true;
        // Potvrzená revize při otevřeném náhledu výstupu se znovu neptá.
        if (IsCadOutputPreviewOpen && target == NkrT("Design.NapkinRing.Target.Output") && NapkinRingBatchAckValid())
            return true;
        var actions = new List<(string, string, string)>();
        // Keep is offered only when allowKeep; Discard is always offered and Back is the default
        // choice.
        if (allowKeep) actions.Add(("keep", NkrT("Design.NapkinRing.Batch.Gate.KeepAction"), "soft"));
        actions.Add(("discard", NkrT("Design.NapkinRing.Batch.Gate.DiscardAction"), "danger"));
        string keepVerb = !allowKeep
            ? NkrF("Design.NapkinRing.Batch.Gate.NoKeep", target)
            : NkrT(target == NkrT("Design.NapkinRing.Target.Save") ? "Design.NapkinRing.Batch.Gate.KeepSave" : "Design.NapkinRing.Batch.Gate.Keep");
        string body = NkrF("Design.NapkinRing.Batch.Gate.Body", batch.Rows.Count, batch.ListRev, batch.RawDirty ? NkrT("Design.NapkinRing.Batch.Gate.RawExtra") : "")
            + Environment.NewLine + keepVerb;
        // Null means the dialog was closed, so the action stays blocked.
        string? choice = await DeskPlateDialog.AskAsync(
            NkrF("Design.NapkinRing.Batch.Gate.Title", target), body,
            "back", NkrT("Design.NapkinRing.Batch.Gate.Back"), actions);
        if (choice is null) return false; // dialog zavřen → zůstat
        // Back opens the batch panel and blocks the action.
        if (choice == "back") { await OpenNapkinRingBatchAsync(); return false; }
        // The batch is read again after the dialog, since the panel may have committed, discarded
        // or edited it meanwhile.
        var b = _nkrBatch;
        if (b is null || !b.Pending) return true; // mezitím commit/zahození (panel)
        // Any change of Bid, ListRev or RawRev makes the answer refer to an old revision, so the
        // action stays blocked.
        if (b.Bid != batch.Bid || b.ListRev != batch.ListRev || b.RawRev != batch.RawRev)
            return false; // revize se mezitím změnila → zůstat
        if (choice == "discard") { DiscardNapkinRingBatch(); return true; }
        // "Keep": potvrzení platí jen pro tuhle revizi.
        var rev = (b.Bid, b.ListRev, b.RawRev);
        // Keep for output stores a lasting acknowledgment for this revision; Keep for save stores
        // a one-time one. Keep for other targets records nothing.
        if (target == NkrT("Design.NapkinRing.Target.Output")) _nkrBatchAck = rev;
        else if (target == NkrT("Design.NapkinRing.Target.Save")) _nkrBatchKeepOnce = rev;
        return true;
    }

    // Pojistka výstupu/uložení: rozpracovaná dávka projde jen s potvrzením
    // aktuální revize; potvrzení uložení platí jednou.
    internal void EnsureNapkinRingBatchAllowed(string target)
    {
        // Output checks _nkrBatchAck; every other target checks the one-time save acknowledgment.
        // Example: Keep for save at revision (b, 3, 1) lets one save through and clears it, so a
        // second save at the same revision throws.
        var b = _nkrBatch;
        if (_nkrBatchResuming || b is null || !b.Pending) return;
        var rev = (b.Bid, b.ListRev, b.RawRev);
        if (target == NkrT("Design.NapkinRing.Target.Output") ? _nkrBatchAck == rev : _nkrBatchKeepOnce == rev)
        {
            if (target != NkrT("Design.NapkinRing.Target.Output")) _nkrBatchKeepOnce = null;
            return;
        }
        throw new TemplateOutputBlockedException(
            _selectedDesignItemIds.FirstOrDefault(),
            NkrF("Design.NapkinRing.Batch.Gate.Blocked", target));
    }

    // Zachytí akci při rozpracované dávce; true = dotaz vede hostitel a akci případně obnoví.
    internal bool InterceptForNapkinRingBatch(string target, bool allowKeep, Action resume)
    {
        // The gate task is started without awaiting; true tells the caller to stop, and the host's
        // action is handed over as resume.
        if (_nkrBatchResuming || !NapkinRingBatchPending) return false;
        _ = ResumeNapkinRingBatchAfterGateAsync(target, allowKeep, resume);
        return true;
    }
    internal bool NapkinRingBatchAckValid()
    {
        var b = _nkrBatch;
        return b is null || !b.Pending
            || _nkrBatchAck is var ack && ack != null
                && ack.Value.Bid == b.Bid && ack.Value.ListRev == b.ListRev && ack.Value.RawRev == b.RawRev;
    }

    // Náhrada modelu nebo konec session: rozpracovaná dávka by jinak prosákla dál.
    internal void NapkinRingBatchBeforeReplacement(bool discard)
    {
        // A pending batch blocks replacement unless discard is true; a batch that is not pending
        // is always cleared.
        if (_nkrBatch is null) return;
        if (_nkrBatch.Pending && !discard)
            throw new TemplateOutputBlockedException(
                _selectedDesignItemIds.FirstOrDefault(),
                NkrF("Design.NapkinRing.Batch.Gate.Blocked", NkrT("Design.NapkinRing.Batch.Target.Reopen")));
        ClearNapkinRingBatch();
    }
}
