/*
 * Keeps a cable-organizer edit in step with the CAD editor. It works out which output, save and
 * apply actions are allowed, explains why output is blocked, and reacts when the session document
 * changes under an open edit. Shared state sits in fields such as _clipEdit, _clipPanel,
 * _clipItemId, _clipFailure and _clipObservedDocument, and most methods return early when no edit
 * or panel is open. Leaving for other items goes through TryLeaveCableOrganizerForItems, which
 * either closes the edit or hands off to an async dialog that can restore the route count,
 * discard, or stay. Dimension helpers map schema fields and settings tabs onto viewport dimension
 * groups.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Resources;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// While set, SynchronizeCableOrganizerSession ignores every document change.
    /// </summary>
    private bool _clipCommitting;
    /// <summary>
    /// Holds the last session document seen by SynchronizeCableOrganizerSession. A reference
    /// comparison against it skips repeated notifications for the same document.
    /// </summary>
    private CadDocument _clipObservedDocument;
    /// <summary>
    /// Recomputes the panel flags and raises change notifications for the dependent editor
    /// properties. Call it after any change to the edit state or to the pending route count.
    /// </summary>
    private void UpdateCableOrganizerEligibility()
    {
        // When the draft can't be output, the nameplate output token source is cancelled and
        // replaced. Work holding the old token sees the cancellation, and later work gets a fresh,
        // uncancelled token.
        if (_clipEdit?.CanOutput == false)
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // An open output preview stays valid only if its item ids pass
                // EnsureSelectedTemplateDraftAllowed. A null or empty id list, or an
                // InvalidOperationException, marks the preview stale.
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
                    }
                }
                if (stale)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_clipPanel is not null && _clipEdit is not null)
        {
            // Apply needs a usable current result and no pending count change. Finish is allowed
            // when Apply is, or when the panel reports that a build could finish and no count
            // change is pending.
            _clipPanel.CanApply = _clipEdit.CanUseCurrentResult && !CableOrganizerCountPending;
            _clipPanel.CanDuplicate = _clipEdit.CanOutput;
            var canRun = _clipPanel.CanFinishAfterBuild(_clipEdit);
            _clipPanel.CanFinish = _clipPanel.CanApply || (canRun && !CableOrganizerCountPending);
            _clipPanel.FinishLabel = CadTexts[_clipPanel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            var count = CableOrganizerRoutes.Count(CableOrganizerValues());
            // The footer offers the restore-count action only while a count change is pending,
            // with the current route count in its label.
            _clipPanel.FooterAction = CableOrganizerCountPending
                ? new DeskPlateAction(CadTexts.Format("CableOrganizer.Gate.RestoreCountShort", count),
                    new RelayCommand(() => RestoreCableOrganizerCount(null)),
                    "Design.CableOrganizer.Footer.RestoreCount", "soft", "") : null;
            _clipPanel.RefreshDisplayStatus();
        }
        // These notifications are raised even when no organizer is open.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsCableOrganizerOpen));
    }

    /// <summary>
    /// Returns null when there is nothing to explain: no edit, the edit can output, no panel, or a
    /// different item. Otherwise the first matching reason wins: no committed result or placed
    /// instance, then a pending count, then draft errors, then a build failure in the Invalid
    /// state, else building or not generated. "interactive" marks reasons that point at a field.
    /// </summary>
    private TemplateOutputBlock CableOrganizerOutputBlock(Guid itemId)
    {
        var edit = _clipEdit;
        if (edit is null || edit.CanOutput || _clipPanel is null || itemId != _clipItemId) return null;
        var instance = _session.PartSets.FirstOrDefault(item => item.Instance.InstanceId == edit.InstanceId)?.Instance;
        var name = _session.Items.FirstOrDefault(item => item.Id == itemId)?.Name ?? _clipName;
        string reason;
        var interactive = false;
        var errors = edit.DraftErrors.ToArray();
        if (edit.Committed is null || instance is null) reason = CadTexts["CableOrganizer.Host.OutputNoSaved"];
        else if (CableOrganizerCountPending)
        {
            reason = CableOrganizerCountReason();
            interactive = true;
        }
        else if (errors.Length > 0)
        {
            reason = TemplateDraftCauses(_clipPanel, errors);
            // A draft error is interactive only if the first error carries a field key.
            interactive = errors[0].Key is not null;
        }
        else
        {
            if (edit.State == TemplateEditState.Invalid && _clipFailure is { } failure)
            {
                reason = CadTexts.Format("Template.Host.OutputBlock.FailureFull",
                    CadTexts.Format("Template.Host.OutputBlock.FieldCause",
                        TemplateFieldPlace(_clipPanel, failure.Parameter), TemplateTrimSentence(failure.Detail())));
                interactive = failure.Parameter is not null;
            }
            else reason = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building"
                : "Template.Host.OutputBlock.NotGenerated"];
        }
        // The same reason text fills both message arguments.
        return TemplateOutputBlockFor(itemId, name, "CableOrganizer", edit.Committed?.ResultVersion, reason, reason, interactive);
    }

    /// <summary>
    /// Returns true for the organizer's own item even when no field is found, so the request counts
    /// as handled. The first draft-error key wins; the failure parameter is used only in the
    /// Invalid state.
    /// </summary>
    private bool LocateCableOrganizerOutputProblem(Guid itemId)
    {
        var edit = _clipEdit;
        if (edit is null || _clipPanel is null || itemId != _clipItemId) return false;
        var key = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _clipFailure?.Parameter : null);
        if (key is not null) CableOrganizerLocate(key);
        return true;
    }

    private void SynchronizeCableOrganizerSession()
    {
        if (_clipCommitting || _clipEdit is not { } edit || _clipPanel is null) return;
        var project = _session.Document;
        // A document from another project means the edit no longer belongs here, so the organizer
        // closes.
        if (project.ProjectId != edit.ProjectId)
        {
            CloseCableOrganizer();
            return;
        }
        if (ReferenceEquals(project, _clipObservedDocument)) return;
        var previousDocument = _clipObservedDocument;
        _clipObservedDocument = project;
        // When the object, procedural and item collections are the same references as before, the
        // change is treated as not touching the organizer, and only the viewport dimensions
        // refresh.
        if (previousDocument is not null && ReferenceEquals(previousDocument.Objects, project.Objects)
            && ReferenceEquals(previousDocument.Procedural, project.Procedural)
            && ReferenceEquals(previousDocument.Items, project.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var target = _session.PartSets.FirstOrDefault(item => item.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is only re-anchored, and only when its instance has vanished.
        if (!edit.IsApplied)
        {
            if (target is null) ReanchorCableOrganizerPreviewAsync(edit);
            return;
        }
        if (target is null)
        {
            // Whether an unsaved draft existed is read before CloseCableOrganizer, so the status
            // message can say whether pending work was lost.
            var hasPending = !edit.CanOutput;
            CloseCableOrganizer();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(hasPending ? CadTexts["CableOrganizer.Host.RemovedPending"] : CadTexts["CableOrganizer.Host.Removed"]));
            return;
        }
        var committed = edit.Committed;
        // A matching fingerprint and result version mean the instance still reflects the committed
        // result, so only flags, panel and dimensions refresh.
        if (committed is not null && target.InputFingerprint == committed.InputFingerprint && target.ResultVersion == committed.ResultVersion)
        {
            UpdateCableOrganizerEligibility();
            RefreshCableOrganizerPanel();
            RefreshViewportDimensions();
            return;
        }
        // The instance was otherwise changed elsewhere. Pending steps are dropped and the edit
        // reloads from it, and the message notes whether a draft was discarded.
        var dropped = !edit.CanOutput;
        DropCableOrganizerPendingSteps();
        ReloadCableOrganizerFrom(target, dropped ? "CableOrganizer.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returns true when navigation may go ahead. If only the organizer's own item is requested,
    /// for example {_clipItemId}, it returns true without closing. An empty collection goes on to
    /// the checks below.
    /// </summary>
    private bool TryLeaveCableOrganizerForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _clipEdit;
        if (edit is null) return true;
        if (itemIds.Count > 0 && itemIds.All(id => id == _clipItemId)) return true;
        // An unapplied preview blocks switching entirely and only sets a status message.
        if (!edit.IsApplied)
        {
            _clipPanel.SetStatusResource("CableOrganizer.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseCableOrganizer();
            return true;
        }
        // Returns false now; if the user agrees, the dialog closes the editor and performs the
        // selection later.
        AskLeaveCableOrganizerAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// The buttons are, in order: restore-count if a count change is pending, then discard, then a
    /// disabled finish if pending. The default "continue" keeps editing.
    /// </summary>
    private async Task AskLeaveCableOrganizerAsync(Guid[] targetItems)
    {
        var actions = new List<(string Key, string Label, string Style)>();
        if (CableOrganizerCountPending) actions.Add(("restore-count", CadTexts.Format("CableOrganizer.Gate.RestoreCount",
            CableOrganizerRoutes.Count(CableOrganizerValues()), CadTexts["CableOrganizer.Gate.Switch"]), "soft"));
        actions.Add(("discard", CadTexts["Template.Host.DiscardSwitch"], "danger"));
        var body = CableOrganizerCountPending
            ? CadTexts.Format("CableOrganizer.Host.SwitchBodyCount", CableOrganizerCountReason())
            : CadTexts["CableOrganizer.Host.SwitchBody"];
        if (CableOrganizerCountPending) actions.Add(("finish", CadTexts.Format("CableOrganizer.Gate.FinishDisabled", CadTexts["CableOrganizer.Gate.Switch"]), "disabled"));
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.CableOrganizer"], body,
            "continue", CadTexts["Template.Host.ContinueFix"], actions);
        if (choice == "restore-count")
        {
            // Restoring can still leave output blocked, for example after a failed rebuild. In
            // that case the dialog is shown again while the edit remains unable to output.
            if (!await RestoreCableOrganizerCountAndSettleAsync())
            {
                // The setting is still blocked. Do not navigate away; ask again instead.
                if (_clipEdit is { CanOutput: false })
                    AskLeaveCableOrganizerAsync(targetItems);
                return;
            }
        }
        else if (choice != "discard") return;
        CloseCableOrganizer();
        // Selects the requested items only if every one of them still exists; otherwise the
        // selection clears.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns true only if the same edit is still open and can output after the restore and any
    /// rebuild. If the edit was closed or replaced meanwhile, it returns false.
    /// </summary>
    private async Task<bool> RestoreCableOrganizerCountAndSettleAsync()
    {
        var edit = _clipEdit;
        RestoreCableOrganizerCount(null);
        if (edit is null || edit != _clipEdit) return false;
        // Rebuilds only when the restore left no draft errors and the current result is not
        // usable.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult) await RebuildCableOrganizerAsync();
        return edit == _clipEdit && edit.CanOutput;
    }

    /// <summary>
    /// Maps "layout" to "arrange" and "mount" to "mount"; every other tab id falls back to "route".
    /// </summary>
    private static string CableOrganizerTabGroup(string tab)
        => tab switch { "layout" => "arrange", "mount" => "mount", _ => "route" };

    /// <summary>Finest group owning one schema parameter; anything unknown keeps <paramref name="current"/>.</summary>
    private static string CableOrganizerFieldGroup(string field, string current) => field switch
    {
        "Dp" or "rb" or "H" or "W" => "overall",
        "tb" or "bs" or "es" or "lenMode" or "routes" or "b" or "e" or "n" => "arrange",
        "te" or "td" or "mh" or "ms" or "mo" or "mi" or "me" or "hd" or "hh" or "mount" or "mpos" => "mount",
        _ when field.StartsWith("pad.", StringComparison.Ordinal) => "mount",
        _ when field.StartsWith("eq.", StringComparison.Ordinal)
            || TorviNia.Core.Templates.CableOrganizerParameterResolver.SlotOf(field) > 0
            || field is "expr" or "entry" or "re" or "ci" or "dmode" => "route",
        _ => current,
    };

    /// <summary>
    /// Reacts only to SelectedTab changes on the current panel. It records the tab's group so the
    /// auto dimension group follows the tab being edited.
    /// </summary>
    private void CableOrganizerPanelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab) || !ReferenceEquals(sender, _clipPanel)
            || _clipPanel?.SelectedTab is not { } tab) return;
        _clipLastFieldGroup = CableOrganizerTabGroup(tab.Id);
        RefreshViewportDimensions();
    }

    private static ViewportDimensionGroupOption[] CableOrganizerDimensionGroups
        => DimensionGroups("cableorganizer",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("overall", "CableOrganizer.Dim.Group.Overall"),
            ("route", "CableOrganizer.Dim.Group.Route"),
            ("arrange", "CableOrganizer.Dim.Group.Arrange"),
            ("mount", "CableOrganizer.Dim.Group.Mount"));

    /// <summary>
    /// While the organizer edit is open, its item is the target. Otherwise null is returned when
    /// any other template editor is open or the selection is not exactly one item. A single
    /// selected item qualifies only if its part set uses the cable-organizer template id.
    /// </summary>
    private Guid? CableOrganizerDimensionTarget()
    {
        if (_clipEdit is not null) return _clipItemId;
        if (_pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null
            || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null
            || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null
            || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null || _sdhEdit is not null
            || _hphEdit is not null || _windEdit is not null || _standEdit is not null || _lidEdit is not null
            || _penEdit is not null || _trayEdit is not null || _boxEdit is not null || _doorEdit is not null
            || _labelEdit is not null || _deskEdit is not null || _nameplateEdit is not null
            || _selectedDesignItemIds is not { Length: 1 } selected) return null;
        return _session.FindPartSetByItem(selected[0])?.Instance.TemplateId == "stands-holders.cable-organizer" ? selected[0] : null;
    }

    /// <summary>
    /// With no edit open, auto shows the overall group; otherwise it shows the last group touched.
    /// </summary>
    private string CableOrganizerAutoGroup => _clipEdit is null ? "overall" : _clipLastFieldGroup;

    private string CableOrganizerDimensionBanner()
    {
        // No banner when no edit is open or the current result is usable.
        if (_clipEdit is not { CanUseCurrentResult: false } edit) return null;
        // The count-pending banner appears only when the count change is the single draft error
        // and the current values match the last result according to CableOrganizerSameInput.
        if (CableOrganizerCountPending && edit.DraftErrors.Count == 1 && _clipResult is not null
            && CableOrganizerSameInput(CableOrganizerValues(), _clipResult))
            return CadTexts.Format("CableOrganizer.Dim.Banner.CountPending", CableOrganizerRoutes.Count(CableOrganizerValues()));
        var state = edit.State;
        return state switch
        {
            TemplateEditState.Building => CadTexts["CableOrganizer.Dim.Banner.Building"],
            _ => edit.Committed is { } committed
                ? CadTexts.Format("CableOrganizer.Dim.Banner.Committed", committed.ResultVersion)
                : _clipResult is not null ? CadTexts["CableOrganizer.Dim.Banner.Preview"]
                    : null,
        };
    }
}
