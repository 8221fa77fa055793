/*
 * Moves the active group's members, or the current selection when no group is active, into the
 * chosen transfer target, then activates the returned item and refreshes the tree and preview;
 * frozen-restriction blocks and the listed exception types become a status message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    public async Task TransferSelectedContentToSelectedItemAsync()
    {
        if (!CanModifyFormalDocument || SelectedTransferTarget is not { } target) return;
        // An active group takes precedence over the document selection.
        var ids = ActiveGroup?.MemberObjectIds ?? _session.Document.SelectedObjectIds.ToArray();
        try
        {
            var activated = await _session.TransferContentToItemAsync(ids, target.ItemId);
            _session.ActivateItem(activated);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        catch (PartSetBlockedException exception) when (exception.Code == "B-FROZEN-RESTRICTION-TRANSFER")
        {
            // The owner is the item of the first document object among the ids; with no match,
            // owner and item stay null and the name is empty.
            var owner = _session.Document.Objects.FirstOrDefault(o => ids.Contains(o.Id))?.ItemId;
            var item = _session.Document.Items?.FirstOrDefault(i => i.Id == owner);
            var itemName = item?.Name ?? string.Empty;
            // A null template or restriction list makes the lifted comparison false, selecting the
            // engineering message.
            var stage = item?.FrozenTemplate?.ManufacturingRestrictions?.Count > 0
                ? "Cad.Status.FrozenRestrictionTransfer" : "Cad.Status.EngineeringRestrictedTransfer";
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopDisplayMessage.Resource(stage, itemName)));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Exceptions of any other type propagate to the caller.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", DesktopErrorPresentation.CreateMessage(exception)));
        }
    }
}
