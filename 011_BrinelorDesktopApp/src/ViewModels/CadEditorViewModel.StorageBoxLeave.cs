/*
 * Keeps an open storage box edit consistent with the CAD session document and with selection
 * changes, and supplies the box's dimension overlay settings. SynchronizeStorageBoxSession
 * compares the current document with the last one it saw, then closes the box, re-anchors an
 * unapplied preview, refreshes the panel, or reloads from the changed part instance.
 * TryLeaveStorageBoxForItems gates selection changes and hands pending edits to an async
 * confirmation dialog. The dimension helpers derive their target item, auto group and banner from
 * the same box state fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
namespace Brinelor.Desktop.App.ViewModels;
/// <summary>Desktop CAD design and preview orchestration.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{

    private void SynchronizeStorageBoxSession()
    {
        // Acts only when a box edit and its panel both exist and _boxCommitting is not set.
        if (!_boxCommitting && _boxEdit is { } edit && _boxPanel is not null)
        {
            var document = _session.Document;
            // A document from a different project ends the box session outright.
            if (document.ProjectId != edit.ProjectId)
            {
                CloseStorageBox();
                return;
            }
            // The same document instance as last time means nothing changed, so work is skipped.
            if (ReferenceEquals(document, _boxObservedDocument))
                return;
            var oldDocument = _boxObservedDocument;
            _boxObservedDocument = document;
            // When the objects, procedural data and items all compare equal to the previous
            // document, only the viewport dimensions are refreshed.
            if (oldDocument is not null
                && oldDocument.Objects == document.Objects
                && oldDocument.Procedural == document.Procedural
                && oldDocument.Items == document.Items)
            {
                RefreshViewportDimensions();
                return;
            }
            // Null here means the edited part instance no longer exists in the session.
            var instance = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
            // For an unapplied preview, only a vanished host matters: the preview is re-anchored
            // without awaiting the returned task.
            if (!edit.IsApplied)
            {
                if (instance is null)
                    ReanchorStorageBoxPreviewAsync(edit);
                return;
            }
            if (instance is null)
            {
                // CanOutput is read before CloseStorageBox so the message can still tell whether
                // changes were pending.
                var dirty = !edit.CanOutput;
                CloseStorageBox();
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(
                    dirty ? CadTexts["StorageBox.Host.RemovedPending"] : CadTexts["StorageBox.Host.Removed"]));
            }
            else if (edit.Committed is { } committed
                     && instance.InputFingerprint == committed.InputFingerprint
                     && instance.ResultVersion == committed.ResultVersion)
            {
                UpdateStorageBoxEligibility();
                RefreshStorageBoxPanel();
                RefreshViewportDimensions();
            }
            else
            {
                // The instance changed elsewhere; reloading drops the draft, and the message says
                // so when it had pending changes.
                var dirty = !edit.CanOutput;
                ReloadStorageBoxFrom(instance, dirty ? "StorageBox.Host.SyncedDraftDropped" : "Template.Host.Synced");
            }
        }
    }

    /// <summary>Decides whether the selection may move away from the open storage box: selecting only the box
    /// keeps it, a preview blocks, sessions without pending changes close silently and pending changes
    /// ask to continue or discard.</summary>
    private bool TryLeaveStorageBoxForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_boxEdit is not { } edit)
            return true;
        // A selection made up only of the box's own item keeps the box open; an empty selection
        // does not count.
        if (itemIds.Count > 0 && itemIds.All(id => id == _boxItemId))
            return true;
        if (!edit.IsApplied)
        {
            // An unapplied preview blocks every other selection change.
            _boxPanel!.SetStatusResource("StorageBox.Host.PreviewSwitchBlocked");
            return false;
        }
        if (edit.CanOutput)
        {
            CloseStorageBox();
            return true;
        }
        // The dialog is started without awaiting, and false keeps the current selection until the
        // user decides.
        AskLeaveStorageBoxAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveStorageBoxAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.StorageBox"],
            CadTexts["StorageBox.Host.SwitchBody"], "continue",
            CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Any answer other than discard, including continue, leaves the box open.
        if (choice != "discard")
            return;
        CloseStorageBox();
        // The targets are reselected only if every one still exists; otherwise the selection is
        // cleared.
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }
    private static ViewportDimensionGroupOption[] StorageBoxDimensionGroups =>
        DimensionGroups("storagebox",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("outline", "Template.Dim.Group.Outline"),
            ("inner", "Template.Dim.Group.Inner"),
            ("cells", "Template.Dim.Group.Cells"),
            ("detail", "Template.Dim.Group.Detail"),
            ("space", "Template.Dim.Group.Space"));

    /// <summary>
    /// An open box targets its own item, and any other open template edit yields null. Otherwise
    /// the target is a single selected item whose part set uses the storage box template.
    /// </summary>
    private Guid? StorageBoxDimensionTarget() => _boxEdit is not null
        ? _boxItemId
        : _pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null || _sdhEdit is not null || _hphEdit is not null || _windEdit is not null || _clipEdit is not null || _standEdit is not null || _lidEdit is not null || _doorEdit is not null || _labelEdit is not null || _deskEdit is not null || _nameplateEdit is not null || _trayEdit is not null || _penEdit is not null
            ? null
            : _selectedDesignItemIds is { Length: 1 } selected
              && _session.FindPartSetByItem(selected[0])?.Instance.TemplateId == "containers.storage-box"
                ? selected[0]
                : null;

    internal static TemplateWorldMapping StorageBoxWorldMap(CadDocument document, Guid itemId, bool assemblyView)
        => TemplateWorldMapping.Create(document, itemId, assemblyView, "containers.storage-box");

    /// <summary>
    /// Falls back to "outline" when no box is open; otherwise it uses the last field group, which
    /// may be null.
    /// </summary>
    private string? StorageBoxAutoGroup => _boxEdit is null ? "outline" : _boxLastFieldGroup;

    private string? StorageBoxDimensionBanner()
    {
        // A banner is shown only while a box edit exists and its current result cannot be used.
        if (_boxEdit is not { CanUseCurrentResult: false } edit)
            return null;
        if (edit.State == TorviNia.Core.Templates.TemplateEditState.Building)
            return CadTexts["Template.Dim.Banner.BoxBuilding"];
        // The committed version is named when there is one; a preview banner is shown only if a
        // box result exists.
        return edit.Committed is { } committed
            ? CadTexts.Format("Template.Dim.Banner.BoxCommitted", committed.ResultVersion)
            : _boxResult is null ? null : CadTexts["Template.Dim.Banner.BoxPreview"];
    }
}
