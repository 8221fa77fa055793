/*
 * Handles the end of a holiday pendant editing session on the CAD editor view model: finishing,
 * closing, reloading from a stored instance, duplicating, applying field corrections, and keeping
 * output eligibility in step with the document. The session's state is held in the shared _hpd*
 * fields: the edit, the panel, the result, the role-to-item map, queued steps and cancellation
 * sources. Most methods take a snapshot of _hpdEdit and _hpdPanel first, and after each await they
 * check by reference that the same session is still open. CloseHolidayPendant resets this state
 * and detaches the panel. SynchronizeHolidayPendantSession reacts to outside document changes by
 * closing the session, reloading it, or only refreshing, and the output checks explain why a draft
 * blocks output and point the panel at the failing field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PriraFen.Modeling;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using Avalonia.Win32;
using Brinelor.Desktop.Jobs;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Markup.Xaml.Styling;
using TorviNia.HostContracts;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;
using HolidayPendantTemplateDefinition = TorviNia.Core.Templates.HolidayPendantTemplateDefinition;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        // Replaces the session's state with a stored instance; open drafts are discarded.
        private void ReloadHolidayPendantFrom(CadPartSetTemplateInstance instance, string statusResourceKey)
        {
            // Both the edit and the panel are needed; without either there is no open session to
            // reload, so the call does nothing.
            var edit = _hpdEdit;
            var panel = _hpdPanel;
            if (edit is null || panel is null)
            {
                return;
            }
            // Pending delayed work and the import state are dropped first, so nothing queued can
            // act on the values about to be replaced.
            _hpdDelay?.Cancel();
            edit.Invalidate();
            InvalidateHolidayPendantImport();
            _hpdImportNote = null;
            LoadHolidayPendantResources(instance);
            SetHolidayPendantValues(instance.Parameters);
            // The flag is held only while drafts are discarded, and the finally block restores it
            // even if a discard throws, so code that reads _hpdUpdating sees these changes as part
            // of the reload.
            _hpdUpdating = true;
            try
            {
                // The keys are copied first so the loop does not enumerate DraftErrors while
                // ResolveDraft changes it.
                foreach (var field in edit.DraftErrors.Keys.ToArray())
                {
                    edit.ResolveDraft(field);
                    panel.DiscardDraft(field);
                }
            }
            finally
            {
                _hpdUpdating = false;
            }
            // A build ticket is opened for the stored fingerprint, the stored instance is accepted
            // as its result at once, and it is then confirmed as committed. The edit therefore
            // treats the stored instance as both current and committed without running generation.
            var ticket = edit.BeginBuild(instance.InputFingerprint).Item1;
            edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(true, true));
            edit.ConfirmCommitted(instance);
            _hpdResult = instance;
            _hpdResultVersion = instance.ResultVersion;
            // Maps each output role to its item id with ordinal keys; ToDictionary throws if two
            // outputs share a role.
            _hpdItemIds = instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal);
            // If the focused role is not among the reloaded outputs, focus falls back to "body"
            // and bindings are told about the change.
            if (!_hpdItemIds.ContainsKey(_hpdFocusRole))
            {
                _hpdFocusRole = "body";
                OnPropertyChanged("HolidayPendantFocusRole");
            }
            _hpdCandidate = null;
            _hpdTicket = null;
            _hpdBlocked = null;
            _hpdFailure = null;
            _hpdDiagnostic = null;
            _hpdAwait = null;
            // The reloaded values become the baseline input, after the transient build, failure
            // and migration state above has been cleared.
            _hpdPriorInput = HolidayPendantValues();
            NormalizeHolidayPendantView(instance);
            panel.IsApplied = true;
            panel.IsBuilding = false;
            panel.ShowDiscardDraft = false;
            // The status message receives the stored ResultVersion as its format argument.
            panel.SetStatusResource(statusResourceKey, new object[] { instance.ResultVersion });
            panel.RefreshResolution();
            panel.ClearGenerationIssues();
            UpdateHolidayPendantEligibility();
            RefreshHolidayPendantPanel();
            RefreshViewportDimensions();
        }

        /// <summary>
        /// Returns null when no session is open, when the session belongs to another instance, or
        /// when it can already output. Otherwise it returns a localized not-ready reason that names
        /// the pendant.
        /// </summary>
        private string? HolidayPendantReadinessReason(Guid instanceId)
        {
            var edit = _hpdEdit;
            if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
            {
                return null;
            }
            return CadTexts.Format("Template.Host.NotReadyReason", new object[] { _hpdName });
        }

        /// <summary>
        /// Returns true when an undo or redo may go ahead. There is nothing to guard unless an
        /// applied session with a committed result currently cannot output; in that case the user
        /// is asked first.
        /// </summary>
        private async Task<bool> ConfirmHolidayPendantDraftBeforeHistoryAsync(bool undo)
        {
            var edit = _hpdEdit;
            if (edit is null || !edit.IsApplied || edit.CanOutput || edit.Committed is not { } committed || _hpdPanel is null)
            {
                return true;
            }
            var choice = await AskTemplateHistoryDraftAsync("Template.Host.PendingTitle.HolidayPendant", _hpdName, committed.ResultVersion, undo);
            // Only the two discard answers allow the history step; any other answer cancels it.
            // The check after the await makes sure the prompt's answer is applied only to the
            // session it was asked for.
            var discard = choice is "discard-undo" or "discard-redo";
            if (!discard || !ReferenceEquals(edit, _hpdEdit))
            {
                return false;
            }
            RevertHolidayPendantToCommitted();
            return true;
        }

        /// <summary>
        /// Runs only when the current result can output and a committed instance exists. The stored
        /// part set is copied under the next free default name and opened for editing with the same
        /// focus role. InvalidOperationException and InvalidDataException appear on the panel, and
        /// other exceptions propagate.
        /// </summary>
        private async Task DuplicateHolidayPendantAsync()
        {
            if (_hpdEdit is not { CanOutput: true } || _hpdEdit.Committed is not { } committed)
            {
                return;
            }
            try
            {
                var copy = await _session.CopyPartSetAsync(committed.InstanceId, _session.NextPartSetName(CadTexts["Template.DefaultName.HolidayPendant"]), CancellationToken.None);
                await EditHolidayPendantAsync(copy, _hpdFocusRole, CancellationToken.None);
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("HolidayPendant.Host.Copied", new object[] { copy.SuiteName }), false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                _hpdPanel?.SetFailureStatus(ex, false);
            }
        }

        private async Task FinishHolidayPendantAsync()
        {
            var edit = _hpdEdit;
            var panel = _hpdPanel;
            if (edit is null || panel is null)
            {
                return;
            }
            // Waits for queued steps to drain. It loops because another step may be queued while
            // one is awaited, and it stops if the session was replaced in the meantime.
            while (_hpdStepQueue is { IsCompleted: false } pending)
            {
                await pending;
                if (!ReferenceEquals(edit, _hpdEdit) || !ReferenceEquals(panel, _hpdPanel))
                {
                    return;
                }
            }
            // Unresolved drafts block finishing; the panel is sent to the first draft field
            // instead.
            if (edit.DraftErrors.Count != 0)
            {
                HolidayPendantLocate(edit.DraftErrors.Keys.First());
                return;
            }
            // The request number and revision are captured here. CloseHolidayPendant and any later
            // finish both increment _hpdFinishRequest, so if either happens during the rebuild,
            // this call stops at the check below.
            var request = ++_hpdFinishRequest;
            var revision = edit.Revision;
            // Error location is requested only around the rebuild, and the finally block ends it
            // even if the rebuild throws.
            panel.RequestErrorLocation();
            try
            {
                if (!edit.CanUseCurrentResult)
                {
                    await RebuildHolidayPendantAsync(null, null);
                }
            }
            finally
            {
                panel.CancelErrorLocation();
            }
            if (request != _hpdFinishRequest || !ReferenceEquals(edit, _hpdEdit) || edit.Revision != revision)
            {
                return;
            }
            // The rebuild did not produce a result the edit can use, so the panel stays open.
            if (!edit.CanUseCurrentResult)
            {
                return;
            }
            // If an applied session is waiting on a migration for the current candidate, the user
            // must confirm it. A refusal, a replaced session, or a result that can no longer
            // output stops the finish.
            if (edit.IsApplied && _hpdAwait is { } awaiting && ReferenceEquals(edit.Candidate, awaiting.Item1))
            {
                if (!await ConfirmHolidayPendantMigrationAsync("edit", awaiting.Item4, false) || !ReferenceEquals(edit, _hpdEdit) || !edit.CanOutput)
                {
                    return;
                }
            }
            if (!edit.IsApplied)
            {
                ApplyHolidayPendant();
            }
            // The members note and the committed instance are read before closing, because
            // CloseHolidayPendant clears _hpdMembersNote. A pending identity migration message
            // takes priority over the members note.
            if (edit.CanOutput)
            {
                var membersNote = _hpdMembersNote;
                var committed = edit.Committed;
                var migrationPending = committed is not null && HolidayPendantNeedsMigration(HolidayPendantIdentityOf(committed));
                CloseHolidayPendant();
                if (migrationPending)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("HolidayPendant.Identity.UnchangedPending", Array.Empty<object>()), false);
                }
                else if (membersNote is not null)
                {
                    SetCadDisplayStatus(DesktopDisplayMessage.Raw(membersNote()), false);
                }
            }
        }

        private void HolidayPendantLocate(string field)
        {
            // Drafts may be keyed by a derived field name; BaseOf maps it to the panel field, and
            // fields the panel does not know are ignored.
            field = HolidayPendantTemplateDefinition.BaseOf(field);
            var panel = _hpdPanel;
            if (panel is null || !panel.Fields.ContainsKey(field))
            {
                return;
            }
            panel.RefreshResolution();
            panel.LocateError(field);
            RefreshHolidayPendantPanel();
        }

        private void CorrectHolidayPendant(string? action)
        {
            if (action is null || _hpdPanel is not { } panel || _hpdEdit is not { } edit)
            {
                return;
            }
            try
            {
                // The values before the correction are kept so the changed fields can be found and
                // passed on as the prior state of the step.
                var clickBefore = HolidayPendantValues();
                var corrected = HolidayPendantCorrect(clickBefore, action);
                // Lists the keys whose corrected value differs by Equals from the current one.
                // Only base fields among these that still have a draft are resolved, so drafts on
                // untouched fields survive.
                var changed = corrected.Keys.Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected[k])).ToArray();
                _hpdUpdating = true;
                try
                {
                    foreach (var field in changed.Select(HolidayPendantTemplateDefinition.BaseOf).Where(edit.DraftErrors.ContainsKey).Distinct())
                    {
                        edit.ResolveDraft(field);
                        panel.DiscardDraft(field);
                    }
                }
                finally
                {
                    _hpdUpdating = false;
                }
                SetHolidayPendantValues(corrected);
                HolidayPendantStepChanged("correction", clickBefore);
            }
            catch (Exception ex) when (ex is NotSupportedException or FormatException or InvalidOperationException or ArgumentException)
            {
                // Parse, format and unsupported-action errors from HolidayPendantCorrect are shown
                // on the panel instead of propagating.
                panel.SetFailureStatus(ex, false);
            }
        }

        // Applies a correction of the form "set:field=value;field=value" to a copy of the values.
        internal static Dictionary<string, TemplateParameterValue> HolidayPendantCorrect(IReadOnlyDictionary<string, TemplateParameterValue> values, string action)
        {
            // Example: for values {a: number 1} and the action "set:a=2.5", the result is {a:
            // number 2.5}. The input dictionary is never modified.
            if (!action.StartsWith("set:", StringComparison.Ordinal))
            {
                throw new NotSupportedException("未知的修正动作。");
            }
            var result = new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal);
            // Empty entries, such as those from ";;" or a trailing ";", are skipped.
            foreach (var assignment in action.Substring(4).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the first '=' only lets a value contain '='. A missing '=' or a
                // field name not already present throws FormatException.
                var parts = assignment.Split('=', 2);
                if (parts.Length != 2 || !result.TryGetValue(parts[0], out var current))
                {
                    throw new FormatException("修正动作格式无效。");
                }
                // The new value keeps the existing value's type. Numbers are parsed with the
                // invariant culture, so "2.5" works in any locale. A boolean is true only for
                // exactly "true", and any other text gives false.
                result[parts[0]] = current switch
                {
                    TemplateNumberValue => new TemplateNumberValue(double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture)),
                    TemplateIntegerValue => new TemplateIntegerValue(int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture)),
                    TemplateEnumValue => new TemplateEnumValue(parts[1]),
                    TemplateBooleanValue => new TemplateBooleanValue(parts[1] == "true"),
                    TemplateTextValue => new TemplateTextValue(parts[1]),
                    _ => throw new FormatException("修正动作参数类型无效。"),
                };
                // Setting an optional field also switches on its companion flag, so the assigned
                // value takes effect.
                if (HolidayPendantTemplateDefinition.IsOptional(parts[0]))
                {
                    result[HolidayPendantTemplateDefinition.SetId(parts[0])] = new TemplateBooleanValue(true);
                }
            }
            return result;
        }

        private void CloseHolidayPendant()
        {
            var edit = _hpdEdit;
            if (edit is not null)
            {
                _session.ForgetAutomaticTemplateName(edit.InstanceId);
            }
            // Incrementing the finish counter makes any finish still in progress stop at its
            // request check.
            _hpdFinishRequest++;
            _hpdFailure = null;
            _hpdQueuedSteps.Clear();
            _hpdStepQueue = null;
            _hpdDeferredDrafts.Clear();
            _hpdLastStepStructural = false;
            _hpdDelay?.Cancel();
            _hpdDelay?.Dispose();
            _hpdDelay = null;
            _hpdEvalCancel?.Cancel();
            _hpdEvalCancel = null;
            _hpdEvalKey = null;
            _hpdFixCancel?.Cancel();
            _hpdFixCancel = null;
            InvalidateHolidayPendantImport();
            // Bumping the confirm serial marks pending confirmations as outdated. A dialog that is
            // still open for an unfinished confirm task is cancelled.
            _hpdConfirmSerial++;
            _hpdConfirming = false;
            if (_hpdConfirmTask is { IsCompleted: false })
            {
                DeskPlateDialog.Cancel();
            }
            _hpdConfirmTask = null;
            // The edit is disposed before its reference is cleared.
            _hpdEdit?.Dispose();
            _hpdEdit = null;
            var panel = _hpdPanel;
            if (panel is not null)
            {
                // Handlers are removed before the panel is disposed, so it can no longer call back
                // into this view model.
                panel.FieldChanged -= HolidayPendantFieldChanged;
                panel.DraftChanged -= HolidayPendantDraftChanged;
                panel.EditEnded -= HolidayPendantEditEnded;
                panel.PropertyChanged -= HolidayPendantPanelPropertyChanged;
                panel.Dispose();
            }
            // TemplateSettings is cleared only while it still shows this session's panel, leaving
            // any other settings view in place.
            if (ReferenceEquals(TemplateSettings, _hpdPanel))
            {
                TemplateSettings = null;
            }
            _hpdPanel = null;
            _hpdCandidate = null;
            _hpdTicket = null;
            _hpdResult = null;
            _hpdPriorInput = null;
            _hpdMembersNote = null;
            _hpdLastModel = null;
            _hpdFixes = null;
            _hpdDiagnostic = null;
            _hpdAwait = null;
            ClearHolidayPendantResources();
            ResetHolidayPendantView();
            // Output eligibility and any template proposal are reset on the session, and the bound
            // output and open-state properties are refreshed.
            _session.TemplateOutputEligibility = null;
            _session.DiscardTemplateProposal();
            OnPropertyChanged("IsHolidayPendantOpen");
            OnPropertyChanged("CanUseDocumentOutput");
            OnPropertyChanged("CanUseManufacturingOutput");
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
            RefreshObjectTree();
        }

        private void UpdateHolidayPendantEligibility()
        {
            // When _hpdEdit is null, the comparison null == false is false, so this block runs
            // only for an open session that cannot output.
            if (_hpdEdit?.CanOutput == false)
            {
                // Replacing the nameplate output token cancels any work tied to the old token.
                _nameplateOutputEpoch.Cancel();
                _nameplateOutputEpoch.Dispose();
                _nameplateOutputEpoch = new CancellationTokenSource();
                if (IsCadOutputPreviewOpen)
                {
                    // An open output preview counts as stale unless its items are non-empty and
                    // EnsureSelectedTemplateDraftAllowed accepts them without throwing
                    // InvalidOperationException.
                    var stale = true;
                    if (_cadOutputItemIds is { Length: > 0 })
                    {
                        try
                        {
                            EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                            stale = false;
                        }
                        catch (InvalidOperationException)
                        {
                            // A blocked draft leaves the preview stale.
                        }
                    }
                    if (stale)
                    {
                        MarkCadOutputStale();
                        CanConfirmCadOutputPreview = false;
                    }
                }
            }
            if (_hpdPanel is { } panel && _hpdEdit is { } edit)
            {
                panel.CanApply = edit.CanUseCurrentResult;
                panel.CanDuplicate = edit.CanOutput;
                // Finish is offered when the current result is usable now or the panel reports
                // that finishing can go ahead after a build. The label depends on whether the
                // session was already applied.
                var canFinishAfterBuild = panel.CanFinishAfterBuild(edit);
                panel.CanFinish = panel.CanApply || canFinishAfterBuild;
                panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
                panel.RefreshDisplayStatus();
            }
            OnPropertyChanged("CanUseDocumentOutput");
            OnPropertyChanged("CanSaveProject");
            OnPropertyChanged("CanUseManufacturingOutput");
            OnPropertyChanged("CanApplyTemplatePreview");
            OnPropertyChanged("HasPendingTemplateChanges");
            OnPropertyChanged("IsHolidayPendantOpen");
        }

        private TemplateOutputBlock? HolidayPendantOutputBlock(Guid itemId)
        {
            var edit = _hpdEdit;
            // Output is blocked only while an open session cannot output; otherwise, or without a
            // panel, there is no block.
            if (edit is null || edit.CanOutput || _hpdPanel is null)
            {
                return null;
            }
            var stored = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
            // An item belongs to the session if the stored instance lists it as an output or the
            // session's role map contains it.
            var owned = (stored is not null && stored.Outputs.Any(o => o.ItemId == itemId)) || _hpdItemIds.ContainsValue(itemId);
            if (!owned)
            {
                return null;
            }
            var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _hpdName;
            string cause;
            var locatable = false;
            var drafts = edit.DraftErrors.ToArray();
            // The cause is chosen by priority: no saved instance, then drafts, then a recorded
            // failure in the Invalid state, then building or not yet generated. Only the draft and
            // failure causes can be located.
            if (edit.Committed is null || stored is null)
            {
                cause = CadTexts["HolidayPendant.Host.OutputNoSaved"];
            }
            else if (drafts.Length != 0)
            {
                cause = TemplateDraftCauses(_hpdPanel, drafts);
                // Locating is possible when the first draft, or the failure, names a field.
                locatable = drafts[0].Key != null;
            }
            else if (edit.State == TemplateEditState.Invalid && _hpdFailure is { } failure)
            {
                cause = CadTexts.Format("Template.Host.OutputBlock.FailureFull", new object[]
                {
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause", new object[] { TemplateFieldPlace(_hpdPanel, failure.Item1), TemplateTrimSentence(failure.Item2()) }),
                });
                locatable = failure.Item1 != null;
            }
            else
            {
                cause = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
            }
            return TemplateOutputBlockFor(itemId, name, "HolidayPendant", edit.Committed?.ResultVersion, cause, cause, locatable);
        }

        private bool LocateHolidayPendantOutputProblem(Guid itemId)
        {
            var edit = _hpdEdit;
            // Returns true for any item of the session, even when there is no field to jump to.
            if (edit is null || _hpdPanel is null || !_hpdItemIds.ContainsValue(itemId))
            {
                return false;
            }
            // The first draft field is used first; the recorded failure field is used only while
            // the edit is Invalid.
            var field = edit.DraftErrors.Keys.FirstOrDefault()
                ?? (edit.State == TemplateEditState.Invalid ? _hpdFailure?.Item1 : null);
            if (field is not null)
            {
                HolidayPendantLocate(field);
            }
            return true;
        }

        // Follows document changes made outside the open session (undo, redo, other edits).
        private void SynchronizeHolidayPendantSession()
        {
            // Changes are ignored while the session is committing, because they come from the
            // session itself.
            if (_hpdCommitting || _hpdEdit is not { } edit || _hpdPanel is null)
            {
                return;
            }
            var document = _session.Document;
            // A different project means the session's document is gone, so the session closes.
            if (document.ProjectId != edit.ProjectId)
            {
                CloseHolidayPendant();
                return;
            }
            if (ReferenceEquals(document, _hpdObservedDocument))
            {
                return;
            }
            var previous = _hpdObservedDocument;
            _hpdObservedDocument = document;
            // If objects, procedural data and items are all the same references as before, only
            // dimensions may have changed, so only the viewport dimensions are refreshed.
            if (previous is not null
                && ReferenceEquals(previous.Objects, document.Objects)
                && ReferenceEquals(previous.Procedural, document.Procedural)
                && ReferenceEquals(previous.Items, document.Items))
            {
                RefreshViewportDimensions();
                return;
            }
            var stored = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
            // For a preview that was never applied, nothing is reloaded. The preview is
            // re-anchored only when no stored instance exists, and the method returns in both
            // cases.
            if (!edit.IsApplied)
            {
                if (stored is null)
                {
                    ReanchorHolidayPendantPreviewAsync(edit);
                }
                return;
            }
            if (stored is null)
            {
                // Whether a draft was pending is read before closing, because closing disposes the
                // edit; the message says whether unsaved changes were lost.
                var hadDraft = !edit.CanOutput;
                CloseHolidayPendant();
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(hadDraft ? CadTexts["HolidayPendant.Host.RemovedPending"] : CadTexts["HolidayPendant.Host.Removed"]), false);
                return;
            }
            var committed = edit.Committed;
            // If the stored fingerprint and version match the committed ones, the session is still
            // in step and only the displays are refreshed.
            if (committed is not null && stored.InputFingerprint == committed.InputFingerprint && stored.ResultVersion == committed.ResultVersion)
            {
                UpdateHolidayPendantEligibility();
                RefreshHolidayPendantPanel();
                RefreshViewportDimensions();
                return;
            }
            // Otherwise the stored instance wins: pending steps are dropped, the session reloads
            // from it, and the status says whether a draft was discarded.
            var draftDropped = !edit.CanOutput;
            DropHolidayPendantPendingSteps();
            ReloadHolidayPendantFrom(stored, draftDropped ? "HolidayPendant.Host.SyncedDraftDropped" : "Template.Host.Synced");
        }

        /// <summary>
        /// Returns true when a selection change to the given items may proceed.
        /// </summary>
        private bool TryLeaveHolidayPendantForItems(IReadOnlyCollection<Guid> itemIds)
        {
            var edit = _hpdEdit;
            if (edit is null)
            {
                return true;
            }
            // Selecting only items of this session keeps it open, and a single item also moves
            // focus to its role. An empty selection does not match this case.
            if (itemIds.Count > 0 && itemIds.All(_hpdItemIds.ContainsValue))
            {
                if (itemIds.Count == 1)
                {
                    var role = _hpdItemIds.FirstOrDefault(p => p.Value == itemIds.First()).Key;
                    if (role is not null)
                    {
                        FocusHolidayPendantRole(role);
                    }
                }
                return true;
            }
            // An unapplied preview blocks switching to other items.
            if (!edit.IsApplied)
            {
                _hpdPanel!.SetStatusResource("HolidayPendant.Host.PreviewSwitchBlocked", Array.Empty<object>());
                return false;
            }
            // An applied session that can output closes without asking.
            if (edit.CanOutput)
            {
                CloseHolidayPendant();
                return true;
            }
            // Otherwise the leave prompt is started without waiting for it, and the selection
            // change is refused for now.
            AskLeaveHolidayPendantAsync(itemIds.ToArray());
            return false;
        }
    }
}
