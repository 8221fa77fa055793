/*
 * Hosts the desk-tray template editor inside the CAD editor view model. It recomputes which
 * output, save and apply actions are allowed while a tray edit is open, and builds the card that
 * explains why a tray item cannot be output. It keeps the editor attached to its document entity
 * as the session document changes, and decides whether the user may leave the tray for another
 * selection. The methods share _trayEdit, _trayPanel and the tray item id. Synchronization first
 * uses document reference equality to skip work, then compares the fingerprint and version to
 * choose between a plain refresh and a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Design item the tray edit works on; output-block, locate, leave and dimension-target checks
    /// compare requested ids against it.
    /// </summary>
    private Guid _trayItemId;
    /// <summary>
    /// While set, SynchronizeDeskTraySession returns at once without touching the tray.
    /// </summary>
    private bool _trayCommitting;
    /// <summary>
    /// Last session document seen by synchronization; reference equality lets repeated calls with
    /// the same document return early.
    /// </summary>
    private CadDocument _trayObservedDocument;

    private void UpdateDeskTrayEligibility()
    {
        // When the tray cannot output, the nameplate output token source is cancelled and
        // replaced, so work bound to the old token is abandoned.
        if (_trayEdit is { CanOutput: false })
        {
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                var restored = false;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        // Revalidates the items shown in an open output preview; an
                        // InvalidOperationException counts as failure rather than propagating.
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        restored = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                // If revalidation failed or there were no items, the preview is marked stale and
                // its confirm action is disabled.
                if (!restored)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_trayPanel is { } panel && _trayEdit is { } edit)
        {
            panel.CanApply = edit.CanUseCurrentResult;
            panel.CanDuplicate = edit.CanOutput;
            var finish = panel.CanFinishAfterBuild(edit);
            // Finish is enabled when the current result can be applied, or when the panel reports
            // it can finish after a build.
            panel.CanFinish = panel.CanApply || finish;
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
        }
        // Notifications are raised even when no tray is open, so bindings re-query after the tray
        // closes.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
        OnPropertyChanged(nameof(IsDeskTrayOpen));
    }

    // Tray failures carry the source field as typed data, so the header can say which setting to
    // amend and the viewport can point at the same dimension the field editor is editing.
    private TemplateOutputBlock DeskTrayOutputBlock(Guid itemId)
    {
        var edit = _trayEdit;
        // Only a tray that is open, has a panel and cannot output produces a card; every other
        // case returns null.
        if (edit == null || edit.CanOutput || _trayPanel == null) return null;
        // This card follows the tray entity.
        var target = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // The item must be one of the tray instance's outputs or the tray's own item; otherwise
        // there is no card.
        if (target?.Outputs.Any(o => o.ItemId == itemId) != true && itemId != _trayItemId) return null;
        // Badge the tray's display name (user-renamable), not the fixed template label.
        var itemName = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _trayName;
        string message;
        var focusTray = false;
        var draft = edit.DraftErrors.ToArray();
        // Message order: nothing committed or instance gone, then draft errors, then a recorded
        // build failure while Invalid, else building or not generated.
        if (edit.Committed == null || target == null)
        {
            message = CadTexts["DeskTray.Host.OutputNoSaved"];
        }
        else if (draft.Length != 0)
        {
            message = TemplateDraftCauses(_trayPanel!, draft);
            // Focuses the tray only when the first draft error names a field.
            focusTray = draft[0].Key != null;
        }
        else
        {
            if (edit.State == TemplateEditState.Invalid && _trayFailure is (var field, var failure))
            {
                // The failure is stored as a delegate and invoked here, so its text is produced
                // when the card is built.
                message = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_trayPanel!, field), TemplateTrimSentence(failure())));
                focusTray = field != null;
            }
            else
            {
                message = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
            }
        }
        // The committed result version is passed as null when nothing has been committed.
        return TemplateOutputBlockFor(itemId, itemName, "DeskTray", edit.Committed?.ResultVersion, message, message, focusTray);
    }

    /// <summary>
    /// Each name helper resolves the localized choice key and passes the template definition's own
    /// name as the second argument.
    /// </summary>
    private static string DeskTrayShapeName(string shape) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DeskTray", "shape", shape), TorviNia.Core.Templates.DeskTrayTemplateDefinition.ShapeName(shape));

    private static string DeskTrayLayoutName(string layout) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DeskTray", "layout", layout), TorviNia.Core.Templates.DeskTrayTemplateDefinition.LayoutName(layout));

    private static string DeskTrayBasisName(string basis) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DeskTray", "basis", basis), TorviNia.Core.Templates.DeskTrayTemplateDefinition.BasisName(basis));

    private static string DeskTrayRimName(string rim) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DeskTray", "rim", rim), TorviNia.Core.Templates.DeskTrayTemplateDefinition.RimName(rim));

    private static string DeskTrayEdgeName(string edge) =>
        TemplateUiText.Resolve(TemplateUiText.ChoiceKey("Design.DeskTray", "ntEdge", edge), TorviNia.Core.Templates.DeskTrayTemplateDefinition.EdgeName(edge));

    private bool LocateDeskTrayOutputProblem(Guid itemId)
    {
        // Returns false only for a different item or a missing tray; for the tray item it returns
        // true even if no field gets located.
        if (_trayEdit is not { } edit || _trayPanel is not { } panel || itemId != _trayItemId)
            return false;
        // Uses the first draft error key, otherwise the failure field when Invalid, and locates it
        // only if the panel has that field.
        if ((edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid ? _trayFailure?.Field : null))
            is { } name && panel.Fields.ContainsKey(name))
            panel.LocateError(name);
        return true;
    }

    // Keep the editor attached to its document entity.
    private void SynchronizeDeskTraySession()
    {
        if (_trayCommitting || _trayEdit is not { } edit || _trayPanel is not { } panel)
            return;
        var document = _session.Document;
        // A document from another project closes the tray.
        if (document.ProjectId != edit.ProjectId)
        {
            CloseDeskTray();
            return;
        }
        if (ReferenceEquals(document, _trayObservedDocument))
        {
            return;
        }
        var previous = _trayObservedDocument;
        _trayObservedDocument = document;
        // Same object, procedural and item collections mean only non-structural data changed, so
        // only dimensions refresh. The first observation has no previous document and falls
        // through to the full check.
        if (previous != null && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var target = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is reanchored only when its instance has disappeared; otherwise
        // nothing is done.
        if (!edit.IsApplied)
        {
            if (target == null) ReanchorDeskTrayPreviewAsync(edit);
            return;
        }
        if (target == null)
        {
            // Captured before closing, because closing discards the edit whose output state
            // chooses the message.
            var pending = !edit.CanOutput;
            CloseDeskTray();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending ? CadTexts["DeskTray.Host.RemovedPending"] : CadTexts["DeskTray.Host.Removed"]));
            return;
        }
        var committed = edit.Committed;
        // Matching fingerprint and version mean the committed result is still current, so the tray
        // refreshes in place instead of reloading.
        if (committed != null && target.InputFingerprint == committed.InputFingerprint && target.ResultVersion == committed.ResultVersion)
        {
            UpdateDeskTrayEligibility();
            RefreshDeskTrayPanel();
            RefreshViewportDimensions();
            return;
        }
        var restored = !edit.CanOutput;
        // Otherwise the tray reloads from the instance, and the message says the draft was dropped
        // when the edit could not output.
        ReloadDeskTrayFrom(target, restored ? "DeskTray.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    // Not-applied preview is a private token view. Do not switch or clear the owner's selection in
    // order to hide its gizmo; an unrelated selection is an explicit leave gesture.
    private bool TryLeaveDeskTrayForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_trayEdit is not { } edit)
        {
            return true;
        }
        // Selecting only the tray's item keeps the tray; an empty collection does not pass this
        // check.
        if (itemIds.Count > 0 && itemIds.All(id => id == _trayItemId)) return true;
        if (!edit.IsApplied)
        {
            _trayPanel!.SetStatusResource("DeskTray.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseDeskTray();
            return true;
        }
        // Pending changes start the dialog without awaiting it and refuse the selection now; the
        // dialog applies the selection later if the user discards.
        _ = AskLeaveDeskTrayAsync(itemIds.ToArray());
        return false;
    }

    private async System.Threading.Tasks.Task AskLeaveDeskTrayAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.DeskTray"], CadTexts["DeskTray.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"], [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Only "discard" proceeds; "continue" or dismissing the dialog keeps the tray open.
        if (choice != "discard") return;
        CloseDeskTray();
        // The requested items are reselected only if every one still exists; otherwise the
        // selection is cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh();
    }

    private static ViewportDimensionGroupOption[] DeskTrayDimensionGroups => DimensionGroups("desktray",
        ("auto", "Template.Dim.Group.AutoShort"), ("outline", "Template.Dim.Group.Outline"), ("space", "Template.Dim.Group.Space"),
        ("zone", "Template.Dim.Group.Zone"), ("detail", "Template.Dim.Group.Detail"));

    /// <summary>
    /// An open tray edit yields its item; any other open template editor yields null. Otherwise a
    /// single selected item whose part set uses the desk-tray template is the target.
    /// </summary>
    private Guid? DeskTrayDimensionTarget() =>
        _trayEdit is { } ? _trayItemId
        : _pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null || _sdhEdit is not null || _hphEdit is not null || _windEdit is not null || _clipEdit is not null || _standEdit is not null || _lidEdit is not null || _penEdit is not null || _boxEdit is not null || _doorEdit is not null || _labelEdit is not null || _deskEdit is not null || _nameplateEdit is not null ? null
        : _selectedDesignItemIds is [var singleId] && _session.FindPartSetByItem(singleId)?.Instance.TemplateId == "containers.desk-tray" ? singleId
        : null;

    /// <summary>
    /// With no tray open the auto group is outline; otherwise it follows the last field group
    /// edited.
    /// </summary>
    private string DeskTrayAutoGroup => _trayEdit is null ? "outline" : _trayLastFieldGroup;

    private string? DeskTrayDimensionBanner()
    {
        // No banner without a tray or when the current result is usable. Otherwise: building, then
        // the committed version, then a preview notice if a result exists, else none.
        if (_trayEdit is not { } edit || edit.CanUseCurrentResult) return null;
        if (edit.State == TemplateEditState.Building) return CadTexts["Template.Dim.Banner.TrayBuilding"];
        return edit.Committed is { ResultVersion: var version }
            ? CadTexts.Format("Template.Dim.Banner.TrayCommitted", version)
            : _trayResult == null ? null : CadTexts["Template.Dim.Banner.TrayPreview"];
    }
}
