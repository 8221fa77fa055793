/*
 * Turns the active group into a design item when the user gives the command. It refuses when no
 * group is active, when the formal document cannot be modified, or when the group is the one
 * loading as a preview. Every outcome is reported as a CAD display status.
 */
using System.IO;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.Measure.cs.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The CommunityToolkit generator exposes this method as TransferActiveGroupToItemCommand,
    /// dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task TransferActiveGroupToItemAsync()
    {
        if (_session.ActiveGroupId is not { } groupId)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Group.SelectFirst"));
            return;
        }
        // A group that is currently loading as a preview cannot be turned into an item, so this
        // reports it as an import in progress.
        if (!CanModifyFormalDocument || _previewGroupId == groupId)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Group.MutateBlocked", CadText("Cad.Status.ImportBusy")));
            return;
        }

        try
        {
            // On success the new item becomes the only selection, and the object tree, undo state
            // and preview are refreshed before the success message is shown.
            var item = await _session.TransferGroupToItemAsync(groupId);
            SelectDesignItems([item.Id], null);
            RefreshObjectTree();
            RefreshUndoRedoState();
            SchedulePreviewRefresh(true);
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Group.TransferSucceeded", item.Name));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as an import cancel. Only the four listed exception types
            // become a failure message; any other exception propagates out of the command.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ImportCanceled"), true);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or InvalidDataException or
            ArgumentException or NotSupportedException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                "Cad.Group.TransferFailed",
                DesktopErrorPresentation.CreateMessage(exception)));
        }
    }
}
