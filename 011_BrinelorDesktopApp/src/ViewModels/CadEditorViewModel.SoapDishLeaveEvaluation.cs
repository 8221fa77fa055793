/*
 * Keeps the soap dish template edit in step with the rest of the CAD editor. It finds the source
 * of output problems and reconciles the edit with each new session document. It also decides
 * whether the user may leave the edit, asking before pending changes are discarded. Model
 * evaluation and fix search run on worker tasks keyed by an input key; their results are cached
 * and trigger panel and viewport refreshes, and results for a replaced panel or a superseded key
 * are dropped. The dimension target, auto group and banner supply the viewport dimension display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Geometry;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels {
    public sealed partial class CadEditorViewModel : ObservableObject {
        /// <summary>
        /// Returns false when no edit and panel are open or the item belongs to none of the edit's
        /// roles. Otherwise it focuses that role, tries to locate a parameter, and returns true
        /// even when no parameter is found.
        /// </summary>
        private bool LocateSoapDishOutputProblem(Guid itemId) {
            TemplateEditSession<CadPartSetTemplateInstance>? edit = _sdhEdit;
            if (edit == null || _sdhPanel == null) return false;
            // On a miss, FirstOrDefault yields a default pair whose Key is null, so a foreign item
            // ends here.
            string? role = _sdhItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
            if (role == null) return false;
            FocusSoapDishRole(role);
            // Draft errors win. The failure's field is consulted only when the edit state is
            // Invalid.
            string? parameter = edit.DraftErrors.Keys.FirstOrDefault()
                ?? (edit.State == TemplateEditState.Invalid ? _sdhFailure?.Field : null);
            if (parameter != null) SoapDishLocate(parameter);
            return true;
        }
        /// <summary>
        /// Does nothing while _sdhCommitting is set, or unless both an edit and its panel are open.
        /// </summary>
        private void SynchronizeSoapDishSession() {
            if (_sdhCommitting
                || _sdhEdit is not { } edit
                || _sdhPanel == null) return;
            var document = _session.Document;
            // A document from another project always ends the edit.
            if (document.ProjectId != edit.ProjectId) {
                CloseSoapDish();
                return;
            }
            // The same document reference was already handled on the last call.
            if (ReferenceEquals(document, _sdhObservedDocument)) return;
            var previousDocument = _sdhObservedDocument;
            _sdhObservedDocument = document;
            // When the objects, procedural data and items are the same references as before, only
            // the dimensions need refreshing.
            if (previousDocument != null
                && ReferenceEquals(previousDocument.Objects, document.Objects)
                && ReferenceEquals(previousDocument.Procedural, document.Procedural)
                && ReferenceEquals(previousDocument.Items, document.Items)) {
                RefreshViewportDimensions();
                return;
            }
            var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
            // An unapplied edit only reacts when its instance has left the document; its preview
            // is then reanchored.
            if (!edit.IsApplied) {
                if (instance == null) ReanchorSoapDishPreviewAsync(edit);
                return;
            }
            // An applied edit whose instance vanished is closed. The status text tells whether
            // pending changes (CanOutput false) were lost with it.
            if (instance == null) {
                bool dropped = !edit.CanOutput;
                CloseSoapDish();
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(dropped
                    ? CadTexts["SoapDish.Host.RemovedPending"]
                    : CadTexts["SoapDish.Host.Removed"]), false);
                return;
            }
            // The instance still matches the committed input fingerprint and result version, so
            // the draft is kept and only the panel and eligibility refresh.
            if (edit.Committed is { } kept
                && instance.InputFingerprint == kept.InputFingerprint
                && instance.ResultVersion == kept.ResultVersion) {
                UpdateSoapDishEligibility();
                RefreshSoapDishPanel();
                RefreshViewportDimensions();
                return;
            }
            // The instance changed some other way: pending steps are dropped and the edit reloads
            // from it, naming whether a draft was discarded.
            bool keptHadPreview = !edit.CanOutput;
            DropSoapDishPendingSteps();
            ReloadSoapDishFrom(instance, keptHadPreview ? "SoapDish.Host.SyncedDraftDropped" : "Template.Host.Synced");
        }
        /// <summary>
        /// Returns true when the caller may switch the selection now. When all targets belong to
        /// the edit's roles, the edit stays open with the first target's role focused. An unapplied
        /// edit blocks the switch. An applied edit without pending changes closes. An applied edit
        /// with pending changes returns false, and the dialog then performs the switch itself. An
        /// empty collection skips the role check.
        /// </summary>
        private bool TryLeaveSoapDishForItems(IReadOnlyCollection<Guid> itemIds) {
            if (_sdhEdit is not { } edit) return true;
            bool applied = edit.IsApplied, hasPreview = !edit.CanOutput;

            // Builds a reverse map from item to role; ToDictionary throws if two roles share one
            // item id.
            Dictionary<Guid, string> roles = _sdhItemIds.ToDictionary(p => p.Value, p => p.Key);
            if (itemIds.Count > 0 && itemIds.All(roles.ContainsKey)) {
                FocusSoapDishRole(roles[itemIds.First()]);
                return true;
            }
            if (!applied) {
                _sdhPanel!.SetStatusResource("SoapDish.Host.PreviewSwitchBlocked");
                return false;
            }
            if (!hasPreview) {
                CloseSoapDish();
                return true;
            }
            // Not awaited. The false result stops the caller, and AskLeaveSoapDishAsync selects
            // the targets if the user discards.
            AskLeaveSoapDishAsync(itemIds.ToArray());
            return false;
        }
        /// <summary>
        /// Every answer other than "discard" keeps the edit open unchanged.
        /// </summary>
        private async Task AskLeaveSoapDishAsync(Guid[] targetItems) {
            if (await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.SoapDish"],
                    CadTexts["SoapDish.Host.SwitchBody"],
                    "continue", CadTexts["Template.Host.ContinueFix"],
                    [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
                return;
            CloseSoapDish();
            // The targets are selected only if every one still exists in the session; otherwise
            // the selection is cleared.
            if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
                SelectDesignItems(targetItems);
            else ClearDesignItemSelection();
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        /// <summary>
        /// Asks only when the edit has pending changes and a panel is open; otherwise it closes
        /// straight away and returns true. The target text appears in the body and on the discard
        /// button.
        /// </summary>
        private async Task<bool> LeaveSoapDishAsync(string target) {
            if (_sdhEdit is { } edit && !edit.CanOutput && _sdhPanel != null) {
                string choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.SoapDish"],
                    CadTexts.Format("Template.Host.LeaveBody", _sdhName, TemplatePendingText(edit),
                        TemplateKeptText("Template.Host.Kept.SoapDish", edit.Committed), target),
                    "continue", CadTexts["Template.Host.ContinueFix"],
                    [("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
                // While the dialog was open the edit may have been replaced or closed. In that
                // case the result is true only if no edit is open now.
                if (!ReferenceEquals(edit, _sdhEdit)) return _sdhEdit == null;
                if (choice != "discard") return false;
                CloseSoapDish();
                return true;
            }
            CloseSoapDish();
            return true;
        }
        /// <summary>
        /// Maps a panel tab id to a dimension group, e.g. "tray" gives "water" and any unknown tab
        /// gives "overall".
        /// </summary>
        private static string SoapDishTabGroup(string tab) => tab switch {
            "support" => "support",
            "tray" => "water",
            _ => "overall",
        };
        /// <summary>
        /// Checks ordinal prefixes in order, so the first match wins; the single names after "s."
        /// must match exactly. For example "env.x" gives "drain", "tb" gives "overall", and "foo"
        /// returns current unchanged.
        /// </summary>
        private static string SoapDishFieldGroup(string field, string current) {
            if (field.StartsWith("rb.", StringComparison.Ordinal) || field.StartsWith("g.", StringComparison.Ordinal)) return "support";
            if (field.StartsWith("dr.", StringComparison.Ordinal) || field.StartsWith("env.", StringComparison.Ordinal)) return "drain";
            if (field.StartsWith("t.", StringComparison.Ordinal) || field.StartsWith("w.", StringComparison.Ordinal)) return "water";
            if (field.StartsWith("s.", StringComparison.Ordinal) || field is "style" or "dimBy"
                or "ex" or "ey" or "tw" or "tb" or "D" or "H" or "W" or "r")
                return "overall";
            return current;
        }
        private void SoapDishPanelPropertyChanged(object? sender, PropertyChangedEventArgs args) {
            // Only a SelectedTab change on the current panel with a tab selected counts. The group
            // it stores feeds SoapDishAutoGroup.
            if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
                || !ReferenceEquals(sender, _sdhPanel)
                || _sdhPanel?.SelectedTab is not { } tab) return;
            _sdhLastFieldGroup = SoapDishTabGroup(tab.Id);
            RefreshViewportDimensions();
        }
        /// <summary>
        /// The cached model when there is one. A cold result is computed on a
        /// worker and the refresh repeats once it lands; until then the last
        /// model is returned with the computing flag set.
        /// </summary>
        private (SoapDishModel? model, bool computing) SoapDishModelFor(
            IReadOnlyDictionary<string, TemplateParameterValue> values) {
            // A cache hit also becomes the fallback model for later cold calls.
            if (SoapDishParameterResolver.TryCached(values) is { } model) {
                _sdhLastModel = model;
                return (model, false);
            }

            string key = SoapDishParameterResolver.InputKey(values);
            // A worker starts only for a new key, so repeated calls during one evaluation just
            // return the last model. Without a panel, no worker starts but computing is still
            // reported.
            if (key != _sdhEvalKey) {
                if (_sdhPanel is { } vm) {
                    _sdhEvalCancel?.Cancel();
                    var cancel = _sdhEvalCancel = new CancellationTokenSource();
                    _sdhEvalKey = key;
                    // The snapshot is a separate dictionary, so later changes to the caller's
                    // values do not reach the worker.
                    var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    _sdhEvaluation = EvaluateSoapDishInBackgroundAsync(vm, snapshot, key, cancel.Token);
                }
            }
            // On the first cold call this model is null.
            return (_sdhLastModel, true);
        }
        private async Task EvaluateSoapDishInBackgroundAsync(
            TemplateSettingsViewModel vm,
            Dictionary<string, TemplateParameterValue> values,
            string key,
            CancellationToken token) {
            try {
                var model = await Task.Run(
                    () => SoapDishParameterResolver.EvaluateCached(values, token), token);
                // Results for a cancelled token, a replaced panel or a superseded key are
                // discarded.
                if (token.IsCancellationRequested || !ReferenceEquals(vm, _sdhPanel) || _sdhEvalKey != key)
                    return;
                _sdhLastModel = model;
                // Clearing the key lets a later cache miss start a new evaluation, even for the
                // same input.
                _sdhEvalKey = null;
                vm.RefreshResolution();
                RefreshSoapDishPanel();
                RefreshViewportDimensions();
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            }
        }
        /// <summary>
        /// Fix suggestions for the current values. They are searched on a worker,
        /// and only when an issue or a warning note offers a fix.
        /// </summary>
        private (IReadOnlyList<SoapDishFix> diagnosis, IReadOnlyList<SoapDishFix> notes, bool computing)
            SoapDishFixesFor(IReadOnlyDictionary<string, TemplateParameterValue> values, SoapDishModel model) {
            // The search is skipped unless some context or a warn-level note carries a fix
            // generator.
            if (!model.Contexts.Any(c => c.FixGen != null)
                && !model.Notes.Any(n => n.Level == "warn" && n.FixGen != null))
                return ([], [], false);

            string key = SoapDishParameterResolver.InputKey(values);
            if (_sdhFixes is { key: var cached } && cached == key)
                return (_sdhFixes.Value.diag, _sdhFixes.Value.notes, false);

            // A search starts when none is in flight (_sdhFixCancel is null) or the key changed;
            // the previous search is cancelled.
            if (_sdhPanel is { } vm && (_sdhFixCancel == null || _sdhFixKey != key)) {
                _sdhFixCancel?.Cancel();
                var cancel = _sdhFixCancel = new CancellationTokenSource();
                _sdhFixKey = key;
                var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _sdhFixTask = FindSoapDishFixesAsync(vm, snapshot, model, key, cancel.Token);
            }
            return ([], [], true);
        }
        private async Task FindSoapDishFixesAsync(
            TemplateSettingsViewModel vm,
            Dictionary<string, TemplateParameterValue> values,
            SoapDishModel model,
            string key,
            CancellationToken token) {
            try {
                var computed = await Task.Run<(IReadOnlyList<SoapDishFix>, IReadOnlyList<SoapDishFix>)>(() => {
                    var diagnosis = new List<SoapDishFix>();
                    // Issues are walked until three fixes are collected, but one issue can add
                    // several. Example: 2 fixes then 4 gives 6, the loop stops, and Take(3) keeps
                    // the first three.
                    for (int i = 0; i < model.Issues.Count && diagnosis.Count < 3; i++)
                        diagnosis.AddRange(SoapDishParameterResolver.Fixes(values, model, i, token));
                    var notes = new List<SoapDishFix>();
                    for (int i = 0; i < model.Notes.Count && notes.Count < 3; i++)
                        notes.AddRange(SoapDishParameterResolver.FixesForNote(values, model, i, token));
                    return ([.. diagnosis.Take(3)], [.. notes.Take(3)]);
                }, token);
                var (diag, notes) = computed;
                if (token.IsCancellationRequested || !ReferenceEquals(vm, _sdhPanel) || _sdhFixKey != key)
                    return;
                // Storing the key with both lists serves later calls from cache; clearing
                // _sdhFixCancel marks no search in flight.
                _sdhFixes = (key, diag, notes);
                _sdhFixCancel = null;
                RefreshSoapDishPanel();
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            }
        }
        internal async Task WaitSoapDishBackgroundAsync() {
            // Returns once both task references stay unchanged across a wait, or after eight
            // rounds regardless.
            for (int attempt = 0; attempt < 8; attempt++) {
                var evaluation = _sdhEvaluation;
                var fixes = _sdhFixTask;
                // The empty continuation means faulted or cancelled workers do not throw here.
                await Task.WhenAll(evaluation, fixes).ContinueWith(static _ => { },
                    TaskScheduler.Default);
                await Task.Yield();
                // A completion can start a fresh worker; only stable task
                // references mean the background work has settled.
                if (ReferenceEquals(evaluation, _sdhEvaluation) && ReferenceEquals(fixes, _sdhFixTask))
                    return;
            }
        }
        /// <summary>
        /// "auto" comes first, followed by the four explicit groups used by SoapDishTabGroup and
        /// SoapDishFieldGroup.
        /// </summary>
        private static ViewportDimensionGroupOption[] SoapDishDimensionGroups =>
            DimensionGroups("soapdish",
                ("auto", "Template.Dim.Group.AutoShort"),
                ("overall", "SoapDish.Dim.Group.Overall"),
                ("support", "SoapDish.Dim.Group.Support"),
                ("drain", "SoapDish.Dim.Group.Drain"),
                ("water", "SoapDish.Dim.Group.Water"));

        // While editing, the focused role's item; otherwise a single selected
        // soap dish item when no other template edit is open.
        private Guid? SoapDishDimensionTarget() {
            if (_sdhEdit != null) {
                // The fallback chain is: the focused role's item, then the observed preview
                // instance's pose output item, then the first role item. It yields null when there
                // are no role items.
                return _sdhItemIds.TryGetValue(_sdhFocusRole, out var focused)
                    ? focused
                    : SoapDishObservedInstance(_session.PreviewDocument) is { } instance
                    ? TemplateDraftPoseOutput(_session.PreviewDocument, instance).ItemId
                    : _sdhItemIds.Values.Cast<Guid?>().FirstOrDefault();
            }
            // Outside an edit, every other template edit must be closed and exactly one selected
            // item must belong to a soap dish part set.
            return _pcoEdit == null && _plqEdit == null && _hpdEdit == null && _pfrEdit == null
                   && _ffgEdit == null && _pclEdit == null && _plnEdit == null && _pltEdit == null
                   && _shwEdit == null && _tcapEdit == null && _kplEdit == null && _lhkEdit == null
                   && _bgcEdit == null && _tbrEdit == null && _srkEdit == null && _hphEdit == null
                   && _windEdit == null && _clipEdit == null && _standEdit == null && _lidEdit == null
                   && _penEdit == null && _trayEdit == null && _boxEdit == null && _doorEdit == null
                   && _labelEdit == null && _deskEdit == null && _nameplateEdit == null
                   && _selectedDesignItemIds is { Length: 1 } selection
                   && _session.FindPartSetByItem(selection[0], true)?.Instance.TemplateId == "kitchen-bath.soap-dish"
                ? selection[0]
                : null;
        }
        /// <summary>
        /// Without an edit this is "overall", and in the "clean" view mode it is "water". Otherwise
        /// it follows the last tab or field group.
        /// </summary>
        private string SoapDishAutoGroup => _sdhEdit == null ? "overall"
                                            : _sdhViewMode == "clean" ? "water"
                                            : _sdhLastFieldGroup;
        private string? SoapDishDimensionBanner() {
            // No banner appears without an edit or while the current result is usable. After that
            // the order is: conflict diagnostic, building, committed version, and finally a
            // preview note only when a result exists.
            if (_sdhEdit is not { } edit || edit.CanUseCurrentResult) return null;
            if (_sdhDiagnostic != null) return CadTexts["SoapDish.Dim.Banner.Conflict"];
            if (edit.State == TemplateEditState.Building) return CadTexts["SoapDish.Dim.Banner.Building"];
            if (edit.Committed is { } committed)
                return CadTexts.Format("SoapDish.Dim.Banner.Committed", committed.ResultVersion);
            return _sdhResult == null ? null : CadTexts["SoapDish.Dim.Banner.Preview"];
        }
    }
}
