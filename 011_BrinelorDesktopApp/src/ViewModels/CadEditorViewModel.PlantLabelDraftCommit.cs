/*
 * Runs the edit lifecycle of a plant-label template part set inside the CAD editor view model.
 * Field drafts from the settings panel are applied at once, or deferred, and then lead to a
 * debounced rebuild. That rebuild evaluates and generates a candidate off the UI thread, then
 * commits it to the session or shows it as an isolated preview. The shared `_plt*` fields hold the
 * state, and each asynchronous step re-checks `_pltEdit` and `_pltPanel` by reference after its
 * awaits, so work begun for a replaced or closed session is dropped. Reverting and reloading
 * rebuild all panel and edit state from one committed instance, and `_pltUpdating` makes the draft
 * handler ignore events raised while drafts are discarded here.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Localization;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PlantLabel;
using Avalonia.Input;
using Avalonia.Layout;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Kinds outside `PlantLabelTemplateDefinition.EvidenceKinds` and calls without an open edit
    /// and panel are ignored. Any draft error stops the relink with a status message, so the
    /// resolver never works from values that disagree with the panel text.
    /// </summary>
    public void RelinkPlantLabelRecord(string kind)
    {
        var edit = _pltEdit;
        var panel = _pltPanel;
        if (edit == null || panel == null || !PlantLabelTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        if (edit.DraftErrors.Count > 0)
        {
            panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceDraft"]);
            return;
        }
        var values = PlantLabelValues();
        var facts = PlantLabelCurrentFacts(values);
        // The resolver runs only when current facts exist. A null fact set and a null repair both
        // end in the same "relink none" status.
        var repaired = facts == null ? null : PlantLabelParameterResolver.RecordRelink(
            values, facts, kind, PlantLabelLinkInfo(), geometry: PlantLabelOfficialGeometry());
        if (repaired == null)
        {
            panel.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.EvidenceRelinkNone"]);
            return;
        }
        // The repaired values are set before the note is stored. `PlantLabelStepChanged` gets the
        // values captured before the repair as the prior state.
        SetPlantLabelValues(repaired);
        panel.RefreshResolution();
        _pltNote = () => CadTexts["PlantLabel.Host.EvidenceRelinked"];
        PlantLabelStepChanged("evidence", values);
    }

    /// <summary>
    /// Unlinking applies the same session and kind checks as relinking, but it is not blocked by
    /// draft errors.
    /// </summary>
    public void UnlinkPlantLabelRecord(string kind)
    {
        if (_pltEdit == null || _pltPanel == null
            || !PlantLabelTemplateDefinition.EvidenceKinds.Contains(kind)) return;
        var values = PlantLabelValues();
        // When the `.st` entry for this kind already reads "none", nothing is changed and no
        // evidence step is recorded.
        if (PlantLabelParameterResolver.E(values, kind + ".st") == "none")
            return;
        SetPlantLabelValues(PlantLabelParameterResolver.RecordUnlink(kind));
        _pltPanel!.RefreshResolution();
        _pltNote = () => CadTexts["PlantLabel.Host.EvidenceUnlinked"];
        PlantLabelStepChanged("evidence", values);
    }

    /// <summary>
    /// Handles raw text from a panel field. A changed text is either queued for a deferred apply or
    /// passed to the edit at once. A settled text ends a deferral, or resolves a field that carried
    /// a draft error.
    /// </summary>
    private void PlantLabelDraftChanged(object? sender, (string Field, bool Changed, string Text) draft)
    {
        // While `_pltUpdating` is set, these events come from this code discarding drafts and are
        // ignored.
        if (_pltUpdating || _pltEdit is not { } edit) return;
        if (draft.Changed)
        {
            // A field that is already deferred only gets its queued text replaced. The running
            // timer then sees a mismatch and restarts for the newer text.
            if (_pltDeferredDrafts.ContainsKey(draft.Field)) _pltDeferredDrafts[draft.Field] = draft.Text;
            else if (edit.IsApplied && !edit.DraftErrors.ContainsKey(draft.Field)
                && PlantLabelStepPending(edit, PlantLabelValues()))
            {
                // Deferral happens only when the result is applied, the field has no draft error
                // and a step is still pending for the current values.
                _pltDeferredDrafts[draft.Field] = draft.Text;
                _ = DeferPlantLabelDraftAsync(edit, draft.Field);
            } else {
                edit.ChangeDraft(draft.Field, draft.Text);
                // Cancelling `_pltDelay` stops a debounced build from starting on values that this
                // draft is about to change.
                _pltDelay?.Cancel();
                if (_pltPanel is { } panel) panel.IsBuilding = false;
                ShowPlantLabelLastValidForRawInput(edit);
            }
        }
        else if (!_pltDeferredDrafts.Remove(draft.Field) && edit.DraftErrors.ContainsKey(draft.Field))
        {
            edit.ResolveDraft(draft.Field);
            // When the resolved values do not restore the committed state, a debounced build is
            // scheduled instead.
            if (!RestoreCommittedIfUnchanged(edit, PlantLabelValues(), edit.Committed?.Parameters))
                SchedulePlantLabelBuild();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
        }
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshObjectTree();
    }

    /// <summary>
    /// Applies a queued draft text after the shared change delay, unless a newer state has replaced
    /// it.
    /// </summary>
    private async Task DeferPlantLabelDraftAsync(TemplateEditSession<CadPartSetTemplateInstance> edit, string field)
    {
        // The text is captured before the delay, so comparing it afterwards detects any typing
        // that happened meanwhile.
        string text = _pltPanel!.Fields[field].Text;
        await Task.Delay(TemplateSettingsViewModel.DefaultChangeDelay);
        // The deferred text is applied only if the same edit session is open and the queued text
        // and the panel text both still equal the text captured before the delay. The field must
        // also not have gained a draft error meanwhile; otherwise the newer state wins. When only
        // the queued text moved on, the delay starts again for the newer text.
        if (ReferenceEquals(edit, _pltEdit) && _pltDeferredDrafts.TryGetValue(field, out var queued)
            && queued == text && _pltPanel is { } panel
            && panel.Fields.TryGetValue(field, out var current) && current.Text == text
            && !edit.DraftErrors.ContainsKey(field))
        {
            // Removing the queue entry first ends the deferral, so later edits of this field take
            // the ordinary branches of `PlantLabelDraftChanged`.
            _pltDeferredDrafts.Remove(field);
            edit.ChangeDraft(field, text);
            ShowPlantLabelLastValidForRawInput(edit);
        }
        else if (ReferenceEquals(edit, _pltEdit) && _pltDeferredDrafts.TryGetValue(field, out var latest)
            && latest != text)
            _ = DeferPlantLabelDraftAsync(edit, field);
    }

    private void ShowPlantLabelLastValidForRawInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        // Calls for an edit session that is no longer current do nothing.
        if (!ReferenceEquals(edit, _pltEdit)) return;
        DropPlantLabelDiagnosticForRawInput();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    private void DropPlantLabelDiagnosticForRawInput()
    {
        // The view only needs normalizing when a diagnostic was shown. It falls back in order to
        // the instance observed in the preview document, then the last result, then the committed
        // instance.
        if (_pltDiagnostic == null || _pltEdit is not {} edit) return;
        _pltDiagnostic = null;
        NormalizePlantLabelView(PlantLabelObservedInstance(_session.PreviewDocument)
            ?? _pltResult ?? edit.Committed!);
    }

    /// <summary>
    /// When editing ends, a draft without errors in Draft or Stale state is rebuilt.
    /// `RebuildPlantLabelAsync` runs synchronously up to its first await, so its early checks see
    /// the edit before `EndEdit` is called.
    /// </summary>
    private void PlantLabelEditEnded(object? sender, EventArgs args)
    {
        if (_pltEdit is not { } edit) return;
        bool needsCommit = edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (needsCommit) _ = RebuildPlantLabelAsync();
        edit.EndEdit();
    }

    /// <summary>
    /// Debounces builds. Every call cancels and disposes the previous token source, so two calls
    /// 100 ms apart leave only the second, which builds 400 ms after it.
    /// </summary>
    private void SchedulePlantLabelBuild()
    {
        _pltDelay?.Cancel();
        _pltDelay?.Dispose();
        _pltDelay = new CancellationTokenSource();
        _pltPanel?.RefreshResolution();
        // The waiting status is shown only when the panel's resolution is valid. Otherwise the
        // status says the conflict is kept.
        if (_pltPanel is { } panel) panel.SetStatusResource(
            panel.Resolution.IsValid ? "Template.Host.Waiting.PlantLabel" : "Template.Host.ConflictKept");
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        _ = DelayedPlantLabelBuildAsync(_pltDelay.Token);
    }

    private async Task DelayedPlantLabelBuildAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            await RebuildPlantLabelAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Returns true only for an applied edit without draft errors whose committed parameters differ
    /// from `prior`. It then also requires that `prior` has no cached text, or that `prior`
    /// evaluates to a valid model with the cached text.
    /// </summary>
    private bool NeedsPlantLabelPriorCommit(TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        if (!edit.IsApplied || edit.DraftErrors.Count > 0 || edit.Committed is not { } committed
            || PlantLabelSameInput(prior, committed)) return false;
        return PlantLabelTextCached(prior) is not { } written
            || PlantLabelEvaluator.EvaluateCached(prior, written).IsValid;
    }

    /// <summary>
    /// The count check makes extra committed keys count as a difference. For example, values {a=1}
    /// against committed {a=1, b=2} gives false even though every value matches.
    /// </summary>
    private static bool PlantLabelSameInput(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed)
        => values.Count == committed.Parameters.Count && values.All(p
            => committed.Parameters.TryGetValue(p.Key, out var value) && Equals(p.Value, value));

    private async Task RebuildPlantLabelAsync(IReadOnlyDictionary<string, TemplateParameterValue>? input = null,
        string? migration = null)
    {
        TemplateSettingsViewModel? vm = this._pltPanel;
        var edit = this._pltEdit;
        // No build starts without a panel and an edit, with draft errors, or while
        // `_pltConfirming` is set.
        if (vm is null || edit is null || edit.DraftErrors.Count != 0 || this._pltConfirming)
        {
            return;
        }
        // Without explicit input, queued step tasks are awaited one after another. `_pltStepQueue`
        // is re-read on each pass because a finished step may have queued another. The build is
        // abandoned if the edit or panel was replaced during the wait.
        if (input is null && this.PlantLabelQueueBusy)
        {
            while (this._pltStepQueue is { IsCompleted: false } pending)
            {
                await pending;
                if ((object)edit != this._pltEdit || (object)vm != this._pltPanel)
                {
                    return;
                }
            }
            // Draft errors and confirmation can appear while waiting, so they are checked again
            // here.
            if (edit.DraftErrors.Count != 0 || this._pltConfirming)
            {
                return;
            }
        }
        // Cancelling the debounce keeps a scheduled delayed build from starting a second build for
        // the same values.
        this._pltDelay?.Cancel();
        // The values are copied into a new dictionary, so the background lambdas below read a
        // fixed set even if the panel changes.
        Dictionary<string, TemplateParameterValue> values =
            new(input ?? this.PlantLabelValues(), StringComparer.Ordinal);

        // When nothing differs from the committed input and no migration is requested, the
        // committed instance is reloaded instead of regenerated, and any pending note is appended
        // once.
        if (migration is null && edit.IsApplied &&
            edit.Committed is { } preserveEdits && PlantLabelSameInput(values, preserveEdits))
        {
            this.ReloadPlantLabelFrom(preserveEdits, "PlantLabel.Host.SameInput");
            if (this._pltNote is { } pltComputed)
            {
                vm.AppendLocalizedStatus(pltComputed);
            }

            this._pltNote = null;
            return;
        }

        (TemplateBuildTicket ticket, CancellationToken token) = edit.BeginBuild(CadTemplateInstance.Hash(values));
        vm.IsBuilding = true;
        vm.SetStatusResource("Template.Host.Building.PlantLabel");
        this.UpdatePlantLabelEligibility();
        this._pltBlocked = null;
        try
        {
            (PlantLabelTextInput text, IReadOnlyDictionary<string, TemplateTextOutline> carried) =
                await this.PlantLabelTextAsync(values, token);

            PlantLabelModel model = await Task.Run(() => PlantLabelEvaluator.EvaluateCached(values, text, token), token);
            // The model is stored only while the same panel is open, so a replaced panel never
            // shows an older model.
            if (ReferenceEquals(vm, this._pltPanel))
            {
                this._pltLastModel = model;
                vm.RefreshResolution();
            }

            // For an invalid model, a drawable model with a status gets diagnostic meshes with
            // print frames. The `insert` role always uses "back", and other roles use the `o.pb`
            // value. The method then throws, so that reporting runs in the catch block below.
            if (!model.IsValid)
            {
                bool composed = model.Drawable && model.Status is not null;
                IReadOnlyDictionary<string, CadMeshData>? compositionMeshes = composed
                    ? await Task.Run(() => PlantLabelGenerator.BuildDiagnostic(model, token), token) : null;
                Dictionary<string, CadRigidPose>? compositionFrames = compositionMeshes?.ToDictionary(p => p.Key,
                    p => PlantLabelGenerator.PrintFrame(model, p.Key,
                        p.Key == "insert" ? "back" : PlantLabelParameterResolver.E(values, "o.pb")), StringComparer.Ordinal);
                // A diagnostic built from meshes is shown only if no newer build has started.
                // Without meshes, the diagnostic is cleared for the current edit whatever the
                // revision.
                if (ReferenceEquals(edit, this._pltEdit) && (!composed || edit.Revision == ticket.Revision))
                {
                    this._pltDiagnostic = compositionMeshes is not null && compositionFrames is not null
                        ? (model, compositionMeshes, compositionFrames) : null;
                    this.NormalizePlantLabelView(this.PlantLabelObservedInstance(this._session.PreviewDocument)
                        ?? this._pltResult ?? edit.Committed);
                    this.SchedulePreviewRefresh(true);
                }

                // With no issues, a fallback issue is used. Its code starts with "B-PLT-", so the
                // catch block attaches no field to it.
                TemplateValidationIssue see = model.Issues.Count > 0 ? model.Issues[0] : new(
                    "s.L", "B-PLT-MESH", PlantLabelGenerator.Fail());
                throw new PlantLabelGenerationException(see.ParameterId, see.Code, see.Message);
            }

            IReadOnlyList<string> roles = model.Members;
            // Roles that already had an item keep their id, and only new roles get a fresh `Guid`.
            Dictionary<string, Guid> itemIds = roles.ToDictionary(r => r, r => this._pltItemIds.TryGetValue(r, out var id) ? id : Guid.NewGuid(), StringComparer.Ordinal);
            // A single member is named after the suite. With several members, each name is the
            // suite name, " · " and the role name for the model's style.
            Dictionary<string, string> texts = roles.ToDictionary(r => r, r => roles.Count == 1 ? this._pltName!
                : this._pltName + " · " + PlantLabelRoleName(r, model.Style), StringComparer.Ordinal);
            // An unapplied edit always produces version 1. An applied one at `_pltResultVersion` 4
            // gives 5 when the committed instance has an input fingerprint, and stays 4 when it
            // has none.
            int resultVersion = edit.IsApplied
                ? this._pltResultVersion + (edit.Committed?.InputFingerprint is not null ? 1 : 0) : 1;
            CadPartSetTemplateInstance? previous = edit.IsApplied ? edit.Committed : null;
            // When no migration was asked for but the committed instance needs one, the accepted
            // candidate is only held in `_pltAwait` and shown as a diagnostic, not committed.
            bool settled = migration is null && previous is not null
                && PlantLabelNeedsMigration(this.PlantLabelIdentityOf(previous));

            PlantLabelGenerationRequest request = new(
                InstanceId: edit.InstanceId,
                Parameters: values,
                ItemIds: itemIds,
                Names: texts,
                Origin: this._pltOrigin, SuiteName: this._pltName!, ResultVersion: resultVersion, carried!, text!)
            {
                Previous = previous,
                Model = model,
                MigrationHow = previous is null ? null : migration,
                MigrationAt = migration is null ? null : DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
            token.ThrowIfCancellationRequested();
            CadPartSetTemplateInstance candidate = await Task.Run(
                () => PlantLabelGenerator.Generate(request, token), token);

            (CadDocument basis, CadDocument prepared) = await this.PreparePlantLabelCandidateAsync(candidate, token);
            // A new, unapplied candidate is placed first. If placement returns another instance,
            // its origin is adopted and the document is prepared again for the new placement.
            if (!edit.IsApplied)
            {
                // a fresh candidate appears in the canvas already posed
                CadPartSetTemplateInstance placed = this.PlaceNewPartSet(candidate, prepared);
                if (!ReferenceEquals(placed, candidate))
                {
                    candidate = placed;
                    this._pltOrigin = placed.Origin;
                    (basis, prepared) = await this.PreparePlantLabelCandidateAsync(candidate, token);
                }
            }
            // The prepare step may return a basis that is no longer the session document. For the
            // current edit, that fails the build instead of committing against an older project.
            if (!ReferenceEquals(basis, this._session.Document)
                && ReferenceEquals(edit, this._pltEdit))
            {
                throw new TemplateHostFailureException(null, "Template.Host.ProjectChangedDuringBuild");
            }

            // A replaced edit, or a ticket that `TryAccept` refuses, ends the build without any
            // status change.
            if (!ReferenceEquals(edit, this._pltEdit) || !edit.TryAccept(ticket, candidate, true,
                    new TemplateResultCapabilities(true, true)))
            {
                return;
            }
            this._pltSwitchDraftNote = null;
            this._pltFailure = null;
            // The held candidate's own meshes and print frames are shown while the view stays on
            // the committed instance.
            if (settled)
            {
                this._pltDiagnostic = (model, candidate.Outputs.ToDictionary(o => o.Role, o => o.Mesh,
                    StringComparer.Ordinal), candidate.Outputs.ToDictionary(o => o.Role, o => o.PrintFrame,
                    StringComparer.Ordinal));
                this._pltAwait = (candidate, prepared, ticket, values);
                this.NormalizePlantLabelView(edit.Committed);
                vm.SetLocalizedStatus(() => this.CadTexts["Template.Host.Pending.Draft"]);
                if (this._pltNote is { } pltLost)
                {
                    vm.AppendLocalizedStatus(pltLost);
                    this._pltNote = null;
                }
                vm.ClearGenerationIssues();
                return;
            }

            this._pltDiagnostic = null;
            this._pltAwait = null;
            this._pltResult = candidate;
            this._pltCandidate = prepared;
            this._pltTicket = ticket;
            this._pltItemIds = itemIds;
            this._pltSavedOutlines = candidate.TextOutlines;
            if (!this._pltItemIds.ContainsKey(this._pltFocusRole)) // never a stale scoped role
            {
                this._pltFocusRole = "body";
                this.OnPropertyChanged(nameof(this.PlantLabelFocusRole));
            }
            // An applied panel commits the candidate at once. An unapplied one only shows it as a
            // preview framed on this instance.
            if (vm.IsApplied)
            {
                this.CommitPlantLabel(candidate, prepared, ticket, previous);
            }
            else
            {
                this._session.ShowPartSetPreview(candidate, prepared); // the ISOLATED GENERATION PREVIEW
                this.FrameNewTemplatePreview(edit.InstanceId);
            }
            // the result the viewport now shows — committed or the candidate
            this.NormalizePlantLabelView(candidate);
            // When the generator's `id.log` differs from the panel field, only that key is written
            // back, so the panel matches the result.
            if (!Equals(candidate.Parameters.GetValueOrDefault("id.log"),
                    this._pltPanel!.Fields["id.log"].Parameter.ToContractValue()))
            {
                this.SetPlantLabelValues(new Dictionary<string, TemplateParameterValue> { ["id.log"] = candidate.Parameters["id.log"] });
            }
            // The prior input is recorded after the write-back, so it already contains the
            // generated `id.log`.
            this._pltPriorInput = this.PlantLabelValues();

            // The version and applied flag are copied into locals, so the status lambda keeps
            // describing this build however the fields change later.
            long displayVersion = candidate.ResultVersion;
            bool displayWasApplied = vm.IsApplied;
            vm.SetLocalizedStatus(
                () => displayWasApplied ? this.CadTexts.Format("PlantLabel.Host.Updated", displayVersion)
                : this.CadTexts["Template.Host.PreviewValid.PlantLabel"]);

            if (displayWasApplied && this._pltMembersNote is { } pltPartial)
            {
                vm.AppendLocalizedStatus(pltPartial);
            }
            if (this._pltNote is { } pltSystem)
            {
                vm.AppendLocalizedStatus(pltSystem);
                this._pltNote = null;
            }
            vm.ClearGenerationIssues();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // superseded / discarded / reverted — nothing to show
        }
        catch (Exception ex)
        {
            // A failure is reported only when this edit is still current and `TryFail` accepts its
            // ticket. Failures of superseded builds stay silent.
            if (!ReferenceEquals(edit, this._pltEdit) || !edit.TryFail(ticket))
            {
                return;
            }
            CadFailureDiagnostics.ReportTemplateFailure("PlantLabel", ex);
            // Host failures carry their field. Generation failures carry theirs only when their
            // code does not start with "B-PLT-", and all other exceptions get no field.
            string? field = ex is TemplateHostFailureException snapped ? snapped.Field
                : ex is PlantLabelGenerationException coded && !coded.Code.StartsWith("B-PLT-", StringComparison.Ordinal) ? coded.Field : null;
            string? correction = (ex as TemplateHostFailureException)?.Correction;
            // Only a blocked part set sets the block text. Any other failure leaves the null value
            // assigned when this build began.
            this._pltBlocked = ex is PartSetBlockedException ? PlantLabelFailureText(ex) : this._pltBlocked;
            // A field whose base is not a panel field is dropped, so the failure applies to the
            // whole build.
            if (field is not null && !vm.Fields.ContainsKey(PlantLabelTemplateDefinition.BaseOf(field)))
            {
                field = null;
            }
            this._pltFailure = (field, () => PlantLabelFailureText(ex), correction is null ? [] : [correction]);
            this._pltNote = null;
            // The panel moves to the field only when it reports the failure against a known field.
            if (vm.ReportBuildFailure(field) && field is not null)
            {
                this.PlantLabelLocate(field);
            }
            vm.ReportGenerationIssues([new TemplateGenerationIssueReport(field, ex.Message, correction,
                "Template.Host.MeshFailed.PlantLabel") { PresentationMessage = (ex as TemplateHostFailureException)?.Presentation,
                Code = (ex as PlantLabelGenerationException)?.Code ?? (ex as PartSetBlockedException)?.Code }],
                true);
            long? keptVersion = edit.Committed?.ResultVersion;
            // Blocked part sets and failures without a field show the kept version with the full
            // reason. Field failures use the panel's issue summary.
            bool wholeReason = ex is PartSetBlockedException || field is null;
            vm.SetLocalizedStatus(() =>
            {
                string keep = keptVersion.HasValue ? this.CadTexts.Format("Template.Host.KeptVersion", keptVersion.GetValueOrDefault())
                    : this.CadTexts["Template.Host.NoNewPreview"];
                return wholeReason ? this.CadTexts.Format("Template.Host.KeptWithReason", keep, PlantLabelFailureText(ex))
                    : vm.GenerationIssueStatus(keep);
            });
            // The switch note is appended only when it was recorded for the same hash of these
            // values.
            if (this._pltSwitchDraftNote is { } pltSwitch && pltSwitch.Item1 == CadTemplateInstance.Hash(values))
            {
                vm.AppendLocalizedStatus(pltSwitch.Item2);
            }
        }
        finally
        {
            // Only the newest build of the current edit clears `IsBuilding`, so an older build
            // that finishes late cannot hide the indicator of a newer one.
            if (ReferenceEquals(edit, this._pltEdit) && edit.Revision == ticket.Revision)
            {
                vm.IsBuilding = false;
            }
            this.UpdatePlantLabelEligibility();
            this.RefreshPlantLabelPanel();
            this.RefreshViewportDimensions();
            this.RefreshObjectTree();
        }
    }

    // Generation errors keep their own code and message, blocked part sets get their block text, any other
    // exception the shared mesh failure text (477's PlantLabelFailureScope.FailureText).
    private string PlantLabelFailureText(Exception exception) => exception switch
    {
        PlantLabelGenerationException e => TemplateGenerationText(e.Code, e.Message),
        PartSetBlockedException e2 => PartSetBlockText(e2.Message, e2.Code),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.PlantLabel")
    };

    /// <summary>
    /// Prepares the candidate against the current session document and retries while the document
    /// changes underneath. If it changes during attempts 0, 1 and 2, attempt 3 returns anyway with
    /// its basis, and callers detect that by comparing the basis with `_session.Document`.
    /// </summary>
    private async Task<(CadDocument Base, CadDocument Candidate)> PreparePlantLabelCandidateAsync(
        CadPartSetTemplateInstance result, CancellationToken token)
    {
        for (int attempt = 0; ; attempt++)
        {
            var source = _session.Document;
            try
            {
                var document = await _session.PreparePartSetAsync(result, token, true);
                if (ReferenceEquals(source, _session.Document) || attempt >= 3) return (source, document);
            }
            catch (InvalidOperationException) when (!ReferenceEquals(source, _session.Document) && attempt < 3
                && !token.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Re-prepares an unapplied preview against the current document. The new candidate is dropped
    /// if the edit was replaced or applied, the document changed again, or another result arrived
    /// meanwhile.
    /// </summary>
    private async Task ReanchorPlantLabelPreviewAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (_pltResult is not { } result || _pltCandidate == null || !edit.CanUseCurrentResult) return;
        try
        {
            var (source, candidate) = await PreparePlantLabelCandidateAsync(result, CancellationToken.None);
            if (!ReferenceEquals(edit, _pltEdit) || edit.IsApplied || !ReferenceEquals(source, _session.Document)
                || !ReferenceEquals(result, _pltResult)) return;
            _pltCandidate = candidate;
            _session.ShowPartSetPreview(result, candidate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Preparation failures reach the panel status only for the edit that is still current.
            if (ReferenceEquals(edit, _pltEdit)) _pltPanel?.SetFailureStatus(ex, true);
        }
    }

    /// <summary>
    /// Commits the result held by the edit together with the prepared candidate document, then
    /// marks the panel applied and ends the edit. It selects the focus role's item, or the first
    /// output's item when that role has no output.
    /// </summary>
    private void ApplyPlantLabel()
    {
        if (_pltCandidate == null || _pltTicket == null || _pltEdit == null) return;
        var result = _pltEdit.RequireCurrentResult(false);
        CommitPlantLabel(result, _pltCandidate, _pltTicket);
        _pltPanel.IsApplied = true;
        _pltEdit.EndEdit();
        SelectDesignItems([result.Output(_pltFocusRole)?.ItemId ?? result.Outputs[0].ItemId]);
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
    }

    private void CommitPlantLabel(CadPartSetTemplateInstance result, CadDocument document,
        TemplateBuildTicket ticket, CadPartSetTemplateInstance? previous = null)
    {
        _pltCommitting = true;
        try
        {
            // A changed `style` value or a different set of roles counts as a style change. For
            // example, roles {body, insert} becoming {body} differ after ordinal sorting.
            bool styleChanged = previous != null && (PlantLabelParameterResolver.E(previous.Parameters, "style")
                != PlantLabelParameterResolver.E(result.Parameters, "style")
                || !previous.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)
                    .SequenceEqual(result.Outputs.Select(o => o.Role).Order(StringComparer.Ordinal)));
            // A new generator version or a changed `id.log` also counts as an update.
            bool updateIntent = previous != null && (previous.GeneratorVersion != result.GeneratorVersion
                || !Equals(previous.Parameters.GetValueOrDefault("id.log"),
                    result.Parameters.GetValueOrDefault("id.log")));
            // Either change commits under a new `Guid` instead of the ticket's `EditIdentity`. The
            // predicate lets the session check at commit time whether the current result is still
            // usable.
            _session.CommitPartSet(result, document, styleChanged || updateIntent ? Guid.NewGuid() : ticket.EditIdentity,
                () => _pltEdit?.CanUseCurrentResult == true);
            _pltEdit!.ConfirmCommitted(result);
            _pltResultVersion = result.ResultVersion;
            _pltMembersNote = previous == null ? null : PlantLabelMembersNote(previous, result);
        }
        finally { _pltObservedDocument = _session.Document; _pltCommitting = false; }
        RefreshDeskPlateItemCard();
    }

    /// <summary>
    /// Builds a deferred summary of member changes. Each output in `after` is either added, changed
    /// or identity-only, and roles present only in `before` are retired under the old style's role
    /// name.
    /// </summary>
    internal static Func<string?>? PlantLabelMembersNote(CadPartSetTemplateInstance before,
        CadPartSetTemplateInstance after)
    {
        string style = PlantLabelParameterResolver.E(after.Parameters, "style");
        string oldStyle = PlantLabelParameterResolver.E(before.Parameters, "style");
        var parts = new List<Func<string?>>();
        foreach (var output in after.Outputs)
        {
            var old = before.Output(output.Role);
            string role = PlantLabelRoleName(output.Role, style);
            // A missing revision counts as 1 on both sides.
            int revision = output.Revision ?? 1;
            if (old == null)
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Added", role, revision));
            }
            else if (old.GeometryFingerprint is { } oldFingerprint
                && output.GeometryFingerprint is { } newFingerprint
                ? oldFingerprint != newFingerprint
                : old.MeshFingerprint != output.MeshFingerprint)
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Changed", role, revision));
            }
            else if (revision > (old.Revision ?? 1))
            {
                parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.IdentityOnly", role, revision));
            }
        }
        foreach (var old in before.Outputs.Where(o => after.Output(o.Role) == null))
        {
            string role = PlantLabelRoleName(old.Role, oldStyle);
            parts.Add(() => UiTexts.Format("PlantLabel.Host.Member.Retired", role));
        }
        // Role names are computed now, but the texts are formatted when the returned function
        // runs. With no parts, it reports the same members at `after.ResultVersion`.
        int version = after.ResultVersion;
        return () => parts.Count > 0
            ? string.Join(UiTexts["PlantLabel.Arg.ClauseSeparator"], parts.Select(p => p()!))
            : UiTexts.Format("PlantLabel.Host.Member.Same", version);
    }

    private void DropPlantLabelPendingSteps()
    {
        // Besides clearing the queue, the queue generation counter is advanced.
        _pltQueueGeneration++;
        _pltQueuedSteps.Clear();
        _pltStepQueue = null;
        _pltLastStepStructural = false;
        // The keys are copied before clearing, because the discards below need them afterwards.
        string[] drafts = _pltDeferredDrafts.Keys.ToArray();
        _pltDeferredDrafts.Clear();
        if (drafts.Length == 0 || _pltPanel is not { } panel) return;
        // Discarding drafts raises draft events, which `_pltUpdating` makes the draft handler
        // ignore.
        _pltUpdating = true;
        try { foreach (string draft in drafts) panel.DiscardDraft(draft); }
        finally { _pltUpdating = false; }
    }

    public void RevertPlantLabelToCommitted()
    {
        // Requires a committed instance and a panel. Pending steps are dropped first, so no queued
        // step or deferred draft applies on top of the reload.
        if (_pltEdit is not { Committed: { } committed } || _pltPanel == null) return;
        DropPlantLabelPendingSteps();
        ReloadPlantLabelFrom(committed, "Template.Host.DraftDiscarded");
        RefreshObjectTree();
    }

    /// <summary>The Discard Draft command: revert changed values to the applied text, or close this
    /// if nothing was ever applied (there is nothing committed to revert to).</summary>
    private void DiscardPlantLabelDraft()
    {
        // With nothing committed, discarding closes the plant label.
        if (_pltEdit is { Committed: not null }) RevertPlantLabelToCommitted();
        else ClosePlantLabel();
    }

    /// <summary>
    /// Resets the edit to an already built instance. It loads its parameters, resolves every draft
    /// error and runs `BeginBuild`, `TryAccept` and `ConfirmCommitted`, so the session treats it as
    /// the current committed result.
    /// </summary>
    private void ReloadPlantLabelFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
    {
        if (_pltEdit is not { } edit || _pltPanel is not { } panel) return;
        _pltDelay?.Cancel();
        edit.Invalidate();
        // The font is reloaded when `tx.f` differs or an earlier font restore has not finished.
        // Incrementing `_pltFontRequest` makes any older restore ignore its result.
        bool fontChanged = PlantLabelParameterResolver.T(PlantLabelValues(), "tx.f")
            != PlantLabelParameterResolver.T(instance.Parameters, "tx.f") || !_pltFontTask.IsCompleted;
        long fontRequest = ++_pltFontRequest;
        SetPlantLabelValues(instance.Parameters);
        _pltUpdating = true;
        try
        {
            foreach (var message in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(message);
                panel.DiscardDraft(message);
            }
        }
        finally { _pltUpdating = false; }
        var (ticket, _) = edit.BeginBuild(instance.InputFingerprint);
        edit.TryAccept(ticket, instance, checksPassed: true, new TemplateResultCapabilities(true, true));
        edit.ConfirmCommitted(instance);
        _pltResult = instance;
        _pltResultVersion = instance.ResultVersion;
        _pltItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
        if (!_pltItemIds.ContainsKey(_pltFocusRole))
        {
            _pltFocusRole = "body";
            OnPropertyChanged(nameof(PlantLabelFocusRole));
        }
        _pltSavedOutlines = instance.TextOutlines;
        _pltCandidate = null;
        _pltTicket = null;
        _pltBlocked = null;
        _pltFailure = null;
        _pltDiagnostic = null;
        _pltAwait = null;
        _pltPriorInput = PlantLabelValues();
        NormalizePlantLabelView(instance);
        FillPlantLabelStyleChoices(panel);
        if (fontChanged) _pltFace = null;
        RefreshPlantLabelFontField(panel);
        panel.IsApplied = true;
        panel.IsBuilding = false;
        panel.ShowDiscardDraft = false;
        panel.SetStatusResource(statusResourceKey, instance.ResultVersion);
        panel.RefreshResolution();
        panel.ClearGenerationIssues();
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
        RefreshViewportDimensions();
        if (fontChanged) _pltFontTask = RestorePlantLabelFontAsync(edit, panel, instance, fontRequest);
    }

    private async Task RestorePlantLabelFontAsync(TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm, CadPartSetTemplateInstance instance, long request)
    {
        // The resolved face is kept only if the edit, panel and request are still the newest and
        // `tx.f` still matches the instance.
        var face = await ResolvePlantLabelFaceAsync(instance, instance.Parameters, CancellationToken.None);
        if (!ReferenceEquals(edit, _pltEdit) || !ReferenceEquals(vm, _pltPanel) || request != _pltFontRequest
            || PlantLabelParameterResolver.T(PlantLabelValues(), "tx.f")
                != PlantLabelParameterResolver.T(instance.Parameters, "tx.f")) return;
        _pltFace = face;
        RefreshPlantLabelFontField(vm);
        UpdatePlantLabelEligibility();
        RefreshPlantLabelPanel();
    }

    private string? PlantLabelReadinessReason(Guid instanceId)
    {
        // A reason is given only for the instance being edited, and only while it cannot output.
        return _pltEdit is { } edit && edit.InstanceId == instanceId && !edit.CanOutput
            ? CadTexts.Format("Template.Host.NotReadyReason", _pltName!) : null;
    }

    private async Task<bool> ConfirmPlantLabelDraftBeforeHistoryAsync(bool undo)
    {
        // History moves go ahead without asking when there is no applied committed instance with a
        // pending draft, or no panel.
        if (_pltEdit is not { Committed: { } committed } edit || !edit.IsApplied || edit.CanOutput
            || _pltPanel == null) return true;
        string decision = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.PlantLabel",
            _pltName!, committed.ResultVersion, undo);
        // Only the two discard answers, given while the same edit is still open, revert the draft
        // and allow the move. Every other answer blocks it.
        if (decision is not ("discard-undo" or "discard-redo") || !ReferenceEquals(edit, _pltEdit)) return false;
        RevertPlantLabelToCommitted();
        return true;
    }

    private async Task DuplicatePlantLabelAsync()
    {
        // Only an instance that can output and has a committed version is duplicated. The copy
        // gets the next free default name and opens with the same focus role.
        if (_pltEdit is not { CanOutput: true, Committed: { } committed }) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(CadTexts["Template.DefaultName.PlantLabel"]));
            await EditPlantLabelAsync(copy, _pltFocusRole);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("PlantLabel.Host.Copied", copy.SuiteName));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Copy and load failures of these two types are shown in the panel status when a panel
            // is open.
            if (_pltPanel != null) _pltPanel.SetFailureStatus(ex);
        }
    }
}
